/*
 * Contract that delivers an answer from a pool code to a server player at Minor or Major magnitude
 * and returns a bool result.
 */
using Vintagestory.API.Common;
using static RenteVo.Systems.Probes.JourneyStringKeys;
using RenteVo.Systems;
using RenteVo.Systems.Probes;
using Vintagestory.API.Server;

namespace RenteVo.Celestial;

public enum TriggerMagnitude { Minor, Major }

public interface IAstralAnswerDeliverer
{
    bool Deliver(IServerPlayer player, string poolCode, TriggerMagnitude magnitude);
}
