/*
 * Protobuf-serialised records of each constellation's witness progress, and the packet that
 * carries them as either a full snapshot or an incremental update. Static server-side events
 * announce witness credits, rung advances and satisfied recipes.
 */
using ProtoBuf;
using System.Collections.Generic;
using Vintagestory.API.Server;
namespace RenteVo.Celestial;
[ProtoContract] public sealed class ConstellationWitnessState {
    [ProtoMember(1)] public string Code { get; set; } = "";
    [ProtoMember(2)] public int RevealCount { get; set; }
    [ProtoMember(3)] public int WitnessCount { get; set; }
    [ProtoMember(4)] public int DistinctNightCount { get; set; }
    /// <summary>
    /// int.MinValue marks that no witness or reveal night has been recorded.
    /// </summary>
    [ProtoMember(5)] public int LastWitnessNightId { get; set; } = int.MinValue;
    [ProtoMember(6)] public int LastRevealNightId { get; set; } = int.MinValue;
    [ProtoMember(7)] public int RungValue { get; set; }
    /// <summary>
    /// Rung is exposed as an enum over the serialised int in member 7. ConditionsMask works the
    /// same way over member 8.
    /// </summary>
    public WitnessRung Rung { get => (WitnessRung)RungValue; set => RungValue=(int)value;}
    [ProtoMember(8)] public int ConditionsMaskValue { get; set; }
    public WitnessConditions ConditionsMask { get => (WitnessConditions)ConditionsMaskValue; set => ConditionsMaskValue=(int)value;}}
[ProtoContract] public sealed class WitnessStateSyncPacket {
    [ProtoMember(1)] public List<ConstellationWitnessState> States { get; set; } = new();
    /// <summary>
    /// The client treats a packet without FullSnapshot as a live change, and only such packets can
    /// trigger the witness flourish.
    /// </summary>
    [ProtoMember(2)] public bool FullSnapshot { get; set; }}
public static class AstralWitnessEvents {
    public static event System.Action<IServerPlayer,ConstellationWitnessState>? WitnessRegistered;
    public static event System.Action<IServerPlayer,ConstellationWitnessState,WitnessRung>? RungAdvanced;
    public static event System.Action<IServerPlayer,string>? RecipeSatisfied;
    /// <summary>
    /// Each subscriber is called separately and its exceptions are swallowed, so a throwing handler
    /// does not stop the others. The handler is copied to a local first.
    /// </summary>
    public static void RaiseWitnessRegistered(IServerPlayer p,ConstellationWitnessState s){var h=WitnessRegistered; if(h is null) return; foreach(System.Delegate d in h.GetInvocationList()) try{((System.Action<IServerPlayer,ConstellationWitnessState>)d)(p,s);}catch{}}
    public static void RaiseRungAdvanced(IServerPlayer p,ConstellationWitnessState s,WitnessRung o){var h=RungAdvanced; if(h is null) return; foreach(System.Delegate d in h.GetInvocationList()) try{((System.Action<IServerPlayer,ConstellationWitnessState,WitnessRung>)d)(p,s,o);}catch{}}
    public static void RaiseRecipeSatisfied(IServerPlayer p,string r){var h=RecipeSatisfied; if(h is null) return; foreach(System.Delegate d in h.GetInvocationList()) try{((System.Action<IServerPlayer,string>)d)(p,r);}catch{}}}
