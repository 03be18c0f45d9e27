/*
 * Per-player store of constellation witnessing, keyed by code: register reveals against a night id
 * and witnesses with their conditions, set rungs, and read one state, all states, or tonight's
 * revealed codes.
 */
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace RenteVo.Celestial;

public interface IAstralWitnessStore
{
    void RegisterReveal(IServerPlayer player, string code, int nightId);
    void RegisterWitness(IServerPlayer player, string code, WitnessConditions conditions);
    void SetRung(IServerPlayer player, string code, WitnessRung rung);
    ConstellationWitnessState GetState(IServerPlayer player, string code);
    IReadOnlyCollection<ConstellationWitnessState> GetAllStates(IServerPlayer player);
    IReadOnlyCollection<string> GetRevealedTonight(IServerPlayer player);
}
