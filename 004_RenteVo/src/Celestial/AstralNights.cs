/*
 * Drives the client-side "astral witness" effect, where looking steadily at a shown constellation
 * at night warms its brightness. A 100 ms tick listener measures how long the player's view stays
 * on each constellation and keeps a smoothed progress value for each. Two cached delegates hand
 * that state to the shared constellation sky: one gives a brightness multiplier and one gives gaze
 * progress. Witness-state packets from the network set which constellations were already credited
 * tonight. When a live update shows a higher witness count, it triggers a flare, a sound and a
 * chat message.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using RenteVo.Systems;
namespace RenteVo.Celestial;
/// <summary>
/// Rounds totalDays to the nearest whole number, so the id changes at each half-day point. For
/// example, 10.8 and 11.2 both give night 11, while 11.5 gives 12.
/// </summary>
public static class AstralNights { public static int NightIdOf(double totalDays)=>(int)Math.Floor(totalDays+0.5);}
public sealed class AstralWitnessFx : IDisposable {
    private static readonly AssetLocation FlourishSound=new("game","sounds/effect/deepbell");
    /// <summary>
    /// At full gaze progress the brightness multiplier reaches WarmPeak. Above 70% progress a 0.5
    /// Hz pulse of up to ±0.08 is added on top.
    /// </summary>
    private const float WarmPeak=1.5f,PulseStartProgress=0.7f,PulseAmplitude=0.08f,PulseHz=0.5f;
    private const float SpikeAmplitude=0.9f,SpikeSeconds=1.5f,WarmSmoothRate=6.0f,MinRisenY=0.25f,FlourishVolume=0.25f;
    private const int TickIntervalMs=100;
    /// <summary>
    /// _byCode and _targets hold the same GazeTarget instances. The list is for per-tick iteration
    /// and the dictionary is for per-code lookups from the sky.
    /// </summary>
    private readonly ICoreClientAPI _capi; private readonly RitualNetwork _network; private readonly Dictionary<string,GazeTarget> _byCode=new(StringComparer.Ordinal); private readonly List<GazeTarget> _targets=new();
    private readonly float[] _skyMatrix=Mat4f.Create(); private readonly float[] _axisScratch=new float[3]; private readonly Vec3f _worldDirScratch=new();
    /// <summary>
    /// The delegates are created once so that ReferenceEquals can recognise them when attaching and
    /// detaching. A fresh method-group conversion would produce a different delegate instance.
    /// </summary>
    private readonly Func<string,float> _modulator; private readonly Func<string,float> _gazeProgress;
    private long _tickListenerId; private bool _disposed;
    /// <summary>
    /// The field defaults are sentinels. SpikeStartMs at long.MinValue means no flare yet,
    /// LastCreditNightId at int.MinValue means never credited, and KnownWitnessCount at -1 means no
    /// packet seen yet.
    /// </summary>
    private sealed class GazeTarget{public ConstellationDef Def=null!;public float DwellSeconds,GraceLeftSeconds,SmoothedProgress;public long SpikeStartMs=long.MinValue;public int LastCreditNightId=int.MinValue;public int KnownWitnessCount=-1;}
    public AstralWitnessFx(ICoreClientAPI capi,RitualNetwork network){_capi=capi??throw new ArgumentNullException(nameof(capi));_network=network??throw new ArgumentNullException(nameof(network));_modulator=ModulateBrightness;_gazeProgress=GetGazeProgress;BuildTargets();network.WitnessStateReceived+=OnWitnessState;_tickListenerId=capi.Event.RegisterGameTickListener(OnClientTick,TickIntervalMs);TryAttachModulator();}
    /// <summary>
    /// The "calibration" entry is never a gaze target. If the registry is still empty at
    /// construction, the tick rebuilds the targets later.
    /// </summary>
    private void BuildTargets(){_byCode.Clear();_targets.Clear();foreach(var kv in ConstellationRegistry.All){if(kv.Key=="calibration")continue;var g=new GazeTarget{Def=kv.Value};_byCode[kv.Key]=g;_targets.Add(g);}}
    /// <summary>
    /// This runs every tick, so the delegates get attached once the sky exists and are reassigned
    /// if another value has replaced them.
    /// </summary>
    private void TryAttachModulator(){var sky=RenteVoModSystem.ConstellationSky;if(sky is null)return;if(!ReferenceEquals(sky.BrightnessModulator,_modulator))sky.BrightnessModulator=_modulator;if(!ReferenceEquals(sky.GazeProgressProvider,_gazeProgress))sky.GazeProgressProvider=_gazeProgress;}
    private void OnClientTick(float dt){
        if(_disposed)return; if(_targets.Count==0&&ConstellationRegistry.All.Count>0)BuildTargets(); TryAttachModulator();
        var sky=RenteVoModSystem.ConstellationSky; var cfg=RenteVoModSystem.Config.AstralWitness; var player=_capi.World?.Player?.Entity; var cal=_capi.World?.Calendar;
        // Gaze is only measured at night, meaning daylight at or below NightDaylightMax, and only
        // when the feature, sky, player and calendar are all available.
        bool gating=cfg.Enabled&&sky is not null&&player is not null&&cal is not null&&cal.DayLightStrength<=(float)cfg.NightDaylightMax;
        // Dwell is at least 0.5 s, which keeps the later division safe. Grace is never negative.
        float dwellSec=(float)Math.Max(0.5,cfg.GazeDwellSeconds); float graceSec=(float)Math.Max(0.0,cfg.GazeGraceSeconds); float margin=(float)cfg.GazeMarginDeg;
        float aimX=0f,aimY=0f,aimZ=0f; int nightId=int.MinValue;
        if(gating){
            SkyMath.BuildSkyMatrix(cal!,player!.Pos.Z,_skyMatrix,_axisScratch);
            float pitch=player.Pos.Pitch,yaw=player.Pos.Yaw;
            float cp=GameMath.Cos(pitch);
            // This is the unit look vector. For example, yaw 0 and pitch 0 give (0, 0, -1).
            aimX=-cp*GameMath.Sin(yaw); aimY=GameMath.Sin(pitch); aimZ=-cp*GameMath.Cos(yaw);
            nightId=AstralNights.NightIdOf(cal.TotalDays);}
        for(int i=0;i<_targets.Count;i++){
            var t=_targets[i]; bool gazed=false;
            // When only one credit per night is allowed, a constellation already credited tonight
            // is skipped, so its dwell only decays.
            if(gating&&!(cfg.WitnessCreditsPerNight<=1&&t.LastCreditNightId==nightId)&&sky!.IsShowing(t.Def.Code)){
                Vec3f dir=SkyMath.WorldDirOf(_skyMatrix,t.Def.CenterDir[0],t.Def.CenterDir[1],t.Def.CenterDir[2],_worldDirScratch);
                // The constellation must be risen to Y ≥ 0.25. The aim must also fall within
                // MaxStarAngleDeg plus the margin of its centre. For example, 20° + 5° needs a dot
                // product of at least cos 25° ≈ 0.906.
                if(dir.Y>=MinRisenY){float cosCap=GameMath.Cos((t.Def.MaxStarAngleDeg+margin)*GameMath.DEG2RAD);gazed=(aimX*dir.X+aimY*dir.Y+aimZ*dir.Z)>=cosCap;}}
            // Dwell is capped at dwellSec and grace is refilled while gazing. When the gaze
            // leaves, grace counts down, and dwell drops to zero only once grace runs out.
            if(gazed){t.DwellSeconds=Math.Min(t.DwellSeconds+dt,dwellSec);t.GraceLeftSeconds=graceSec;}
            else if(t.DwellSeconds>0f){t.GraceLeftSeconds-=dt;if(t.GraceLeftSeconds<=0f){t.DwellSeconds=0f;t.GraceLeftSeconds=0f;}}
            float progress=GameMath.Clamp(t.DwellSeconds/dwellSec,0f,1f);
            // This is exponential smoothing. At dt 0.1, it moves 60% of the way toward the raw
            // progress each tick.
            t.SmoothedProgress+=(progress-t.SmoothedProgress)*Math.Min(1f,dt*WarmSmoothRate);
        }
    }
    private float ModulateBrightness(string code){
        if(_disposed||!_byCode.TryGetValue(code,out var t))return 1f;
        float p=t.SmoothedProgress; long now=_capi.ElapsedMilliseconds;
        float multiplier=1f+p*(WarmPeak-1f);
        // The pulse strength k ramps from 0 at 70% progress to 1 at full. At p 0.85, k is 0.5.
        if(p>PulseStartProgress){float k=(p-PulseStartProgress)/(1f-PulseStartProgress);double phase=now/1000.0*(2f*GameMath.PI*PulseHz);multiplier+=PulseAmplitude*k*(float)Math.Sin(phase);}
        // The flare bonus decays quadratically over 1.5 s. At 0.75 s it adds 0.9 × 0.5² = 0.225.
        if(t.SpikeStartMs!=long.MinValue){float f=(now-t.SpikeStartMs)/(SpikeSeconds*1000f);if(f<1f){float decay=1f-f;multiplier+=SpikeAmplitude*decay*decay;}}
        return multiplier;
    }
    private float GetGazeProgress(string code){if(_disposed||!_byCode.TryGetValue(code,out var t))return 0f;return t.SmoothedProgress;}
    private void OnWitnessState(WitnessStateSyncPacket packet){
        if(_disposed||packet?.States is null)return; var cal=_capi.World?.Calendar; int nightId=cal is not null?AstralNights.NightIdOf(cal.TotalDays):int.MinValue;
        // A flourish needs an incremental packet, a previously known count and a rise in that
        // count. The first packet a target receives therefore never flourishes.
        foreach(var s in packet.States){if(string.IsNullOrEmpty(s?.Code)||!_byCode.TryGetValue(s.Code,out var t))continue;int prev=t.KnownWitnessCount;t.KnownWitnessCount=s.WitnessCount;if(nightId!=int.MinValue&&s.LastWitnessNightId==nightId)t.LastCreditNightId=nightId;if(!packet.FullSnapshot&&prev>=0&&s.WitnessCount>prev)Flourish(t);}
    }
    private void Flourish(GazeTarget target){
        target.SpikeStartMs=_capi.ElapsedMilliseconds; RenteVoModSystem.ConstellationSky?.FlareAllStars(target.Def.Code);
        // Clearing dwell and grace lets the warm glow fade back after a credit.
        target.DwellSeconds=0f;target.GraceLeftSeconds=0f;
        // The sound plays at the player with a range of 24 blocks.
        var player=_capi.World?.Player?.Entity; if(!(_capi.World is null)&&player is not null)_capi.World.PlaySoundAt(FlourishSound,player,null,false,24f,FlourishVolume);
        // The chat line is shown only if the language key has a translation.
        string msg=Lang.GetIfExists("rentevo:astral-witness-registered"); if(!string.IsNullOrEmpty(msg))_capi.ShowChatMessage(msg);
    }
    public void Dispose(){
        // Repeated calls do nothing.
        if(_disposed)return;_disposed=true;
        _capi.Event.UnregisterGameTickListener(_tickListenerId);_network.WitnessStateReceived-=OnWitnessState;
        var sky=RenteVoModSystem.ConstellationSky;
        // The sky slots are cleared only if they still hold this instance's delegates, so a newer
        // owner is left attached.
        if(sky is not null){if(ReferenceEquals(sky.BrightnessModulator,_modulator))sky.BrightnessModulator=null;if(ReferenceEquals(sky.GazeProgressProvider,_gazeProgress))sky.GazeProgressProvider=null;}
    }
}
