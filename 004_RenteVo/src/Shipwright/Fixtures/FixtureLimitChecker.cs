using System;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Enforces per-ship fixture-count limits at placement time. Counts wheels / sails / oars
    /// across the ship's whole subdim: native anchor BEs plus baked chiseled wheels and oars.
    /// Failure sends the placing server player an in-game error.
    /// </summary>
    public static class FixtureLimitChecker
    {
        public const int MaxWheelsPerShip = 1;
        public const int MaxSailsPerShip = 4;
        public const int MaxOarsPerShip = 4;

        public enum FixtureType
        {
            Wheel,
            Sails,
            Oar
        }

        public static bool CanPlace(IWorldAccessor world, IPlayer placingPlayer,
            BlockPos anchorPos, FixtureType fixtureType)
        {
            if (world == null || anchorPos == null) return false;
            // A call with no player, such as one not triggered by a player, is not limited.
            if (placingPlayer == null) return true;

            // The ship is found from X/Z alone, because the position's column selects its
            // subdimension.
            int subDimId = Dimensions.SubDimensionIdForPos(anchorPos.X, anchorPos.Z);
            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out EntityChunkyShip ship))
                return true; // No ship (e.g. outside a ship subdim) → no counting, allow.

            int count = 0;
            // The fallback max of int.MaxValue means any type not listed here is never limited.
            int max = fixtureType switch
            {
                FixtureType.Wheel => MaxWheelsPerShip,
                FixtureType.Sails => MaxSailsPerShip,
                FixtureType.Oar => MaxOarsPerShip,
                _ => int.MaxValue
            };

            // Native anchors across the ship's whole subdim.
            foreach (BlockEntityFixtureAnchor anchor in ShipFixtureRegistry.GetAnchors(subDimId))
            {
                bool match = fixtureType switch
                {
                    FixtureType.Wheel => anchor is BlockEntityWheelAnchor,
                    FixtureType.Sails => anchor is BlockEntitySailAnchor,
                    FixtureType.Oar => anchor is BlockEntityOarAnchor,
                    _ => false
                };
                if (match) count++;
            }

            // Baked chiseled fixtures from the chiseled registries.
            int chiseled = fixtureType switch
            {
                FixtureType.Wheel => ShipChiseledWheelRegistry.GetWheels(subDimId).Count,
                FixtureType.Oar => ShipChiseledFixtureRegistry.GetOars(subDimId).Count,
                _ => 0
            };
            count += chiseled;

            // The check is count >= max. With one wheel already present, a second wheel is
            // refused.
            if (count >= max)
            {
                // Non-server players are refused silently, without an error message.
                if (placingPlayer is IServerPlayer sp)
                {
                    string key = "shipfixturelimit";
                    sp.SendIngameError(key,
                        $"This ship already has the maximum of {max} {fixtureType.ToString().ToLowerInvariant()}" +
                        $" fixture{(max == 1 ? "" : "s")}. Break an existing one first.");
                }
                return false;
            }
            return true;
        }
    }
}
