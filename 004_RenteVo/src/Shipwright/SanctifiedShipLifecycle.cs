using System.Linq;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright
{
    /// <summary>Keeps the ship position index in step with the sanctified ships the server runs:
    /// every loaded ship's position is recorded every few seconds, not only at world save.</summary>
    public sealed class SanctifiedShipLifecycle
    {
        private readonly ICoreServerAPI sapi;
        private long listenerId;

        public SanctifiedShipLifecycle(ICoreServerAPI sapi) => this.sapi = sapi;

        public void Start() => listenerId = sapi.Event.RegisterGameTickListener(_ =>
        {
            foreach (var ship in sapi.World.LoadedEntities.Values.OfType<EntityChunkyShip>())
                ShipPositionIndex.Record(ship.EntityId, ship.Pos.X, ship.Pos.Y, ship.Pos.Z, ship.WatchedAttributes.GetInt("dim", 0));
        }, 5000);

        public void Dispose() => sapi.Event.UnregisterGameTickListener(listenerId);
    }
}
