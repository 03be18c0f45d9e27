using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using RenteVo.Systems;
using RenteVo.Util;

namespace RenteVo.Celestial
{
    public sealed partial class AstralPocPickupProbe
    {
        /// <summary>
        /// The "onitemcollected" event bus message (a tree with the collected "itemstack" and the
        /// collector's "byentityid"): a temporal gear picked up by a player not yet latched reveals the
        /// best visible constellation of the 'temporal' pool to that player, after TraceDelayMs, and
        /// latches the player. Nothing happens while no constellation of the pool is eligible (e.g. by day).
        /// </summary>
        private void OnEventBusEvent(string eventName, ref EnumHandling handling, IAttribute data)
        {
            if (_disposed || !Enabled || data is not ITreeAttribute tree) return;
            ItemStack stack = tree.GetItemstack("itemstack");
            if (stack?.Collectible?.Code?.Path != TargetItemPath) return;
            if (_sapi.World.GetEntityById(tree.GetLong("byentityid")) is not EntityPlayer entity) return;
            if (_sapi.World.PlayerByUid(entity.PlayerUID) is not IServerPlayer player) return;
            if (_revealedUids.Contains(player.PlayerUID)) return;

            var report = CelestialPicker.PickFromPool(_sapi, entity.Pos.XYZ, PoolCode);
            if (report?.Winner == null)
            {
                ModLog.Debug(_sapi.Logger, $"[RA Astral] PoC: {player.PlayerName} picked up a temporal gear; nothing eligible in '{PoolCode}'.");
                return;
            }
            _revealedUids.Add(player.PlayerUID);
            _network.SendConstellationReveal(player, new ConstellationRevealPacket
            {
                Code = report.Winner.Code,
                Animate = true,
                WithGuideFx = true,
                DelayMs = TraceDelayMs,
                OriginX = entity.Pos.X,
                OriginY = entity.Pos.Y,
                OriginZ = entity.Pos.Z,
            });
            ModLog.Info(_sapi.Logger, $"[RA Astral] PoC: revealed '{report.Winner.Code}' to {player.PlayerName}.");
        }
    }
}
