using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Patches;
using RenteVo.Shipwright.Util;
using RenteVo.Util;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Resolves a fixture block's transform into the main-world frame for a client
    /// renderer. A ship block's internal coordinates are only meaningful relative to the
    /// ship's mini-dimension. When the host ship carries
    /// <see cref="EntityBehaviorShipVisualSmoothing"/>, the anchor is read from its
    /// smoothed position; otherwise it falls back to the ship's own position.
    /// </summary>
    public static class MiniDimRenderAnchor
    {
        /// <summary>
        /// World-frame anchor and full orientation for a fixture block. Returns
        /// false when the host ship or its mini-dim is not yet available — the
        /// caller should skip rendering this frame.
        /// </summary>
        public static bool TryResolve(ICoreClientAPI capi, BlockPos pos,
            out Vec3d anchor, out float yaw, out float pitch, out float roll,
            string rendererLabel = "MiniDimRenderAnchor")
            => TryResolve(capi, pos, out anchor, out yaw, out pitch, out roll,
                out _, rendererLabel);

        public static bool TryResolve(ICoreClientAPI capi, BlockPos pos,
            out Vec3d anchor, out float yaw, out float pitch, out float roll,
            out EntityChunkyShip hostShip,
            string rendererLabel = "MiniDimRenderAnchor")
        {
            anchor = null;
            yaw = pitch = roll = 0f;
            hostShip = null;
            if (capi?.World == null || pos == null) return false;

            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            BlockPosShipResolver.TryGetShipBySubDimId(capi.World, subDimId, out var ship);
            var mini = ship?.Dimension;

            // No ship was found, or its dimension is not loaded yet.
            if (ship == null || mini == null)
            {
                // Subdim 0 is the real shared dimension — genuine direct-world
                // coordinates, not an unresolved mini-dim block. Only positions that
                // were meant to live inside a ship subdim are suppressed.
                if (subDimId > 0) return false;
                // Main-world blocks are anchored at their block centre with zero rotation.
                anchor = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
                return true;
            }

            hostShip = ship;
            var tr = mini.CurrentPos;
            yaw = tr.Yaw;
            pitch = tr.Pitch;
            roll = tr.Roll;

            // Centre of the fixture block in mini-dim-local coordinates.
            var smoothing = ShipRenderAnchorRegistry.LookupSmoothing(subDimId)
                ?? ship.GetBehavior<EntityBehaviorShipVisualSmoothing>();
            string anchorPath;
            float anchorLagMs = float.NaN;
            Vec3d visualOffsetFromShipPos =
                new Vec3d(double.NaN, double.NaN, double.NaN);
            if (smoothing != null
                && smoothing.TryGetLerpedPos(capi.World.ElapsedMilliseconds,
                    out var visualPos, out float visualLagMs))
            {
                // InternalY is used rather than Y, so the offset is within the mini-dimension and
                // not the encoded dimension height.
                anchor = MiniDimCoords.OffsetToWorld(
                    pos.X + 0.5, pos.InternalY + 0.5, pos.Z + 0.5, mini,
                    new EntityPos(
                        visualPos.X, visualPos.Y, visualPos.Z,
                        0f, 0f, 0f)
                    {
                        Yaw = yaw,
                        Pitch = pitch,
                        Roll = roll
                    });
                anchorPath = "smoothed";
                anchorLagMs = visualLagMs;
                visualOffsetFromShipPos = new Vec3d(
                    visualPos.X - ship.Pos.X,
                    visualPos.Y - ship.Pos.Y,
                    visualPos.Z - ship.Pos.Z);
            }
            else
            {
                anchor = MiniDimCoords.OffsetToWorld(
                    pos.X + 0.5, pos.InternalY + 0.5, pos.Z + 0.5, mini, ship.Pos);
                anchorPath = "fallback-shippos";
            }

            // The NaN values mark that fields are not available on the fallback path.
            RendererFrameAnchorTrace.EmitFixtureAnchor(
                rendererLabel, pos, anchor, anchorPath, anchorPath == "smoothed",
                ship.EntityId, ClientRenderFrameCounter.Counter,
                yaw, anchorLagMs,
                ship.Pos.X, ship.Pos.Y, ship.Pos.Z,
                tr.X, tr.Y, tr.Z,
                visualOffsetFromShipPos.X, visualOffsetFromShipPos.Y,
                visualOffsetFromShipPos.Z);

            // A world Y beyond ±30000 cannot be a real pose. Such an anchor is rejected so nothing
            // is drawn far off the map.
            if (Math.Abs(anchor.Y) > 30000.0)
            {
                // Only the first three such events are logged per process, so a repeating bad
                // transform does not flood the log.
                if (_saneYWarnBudget > 0)
                {
                    _saneYWarnBudget--;
                    ModLog.Warn(capi.Logger,
                        $"Fixture renderer: anchor transform is out of range: " +
                        $"pos=({pos.X},{pos.Y},{pos.Z}) dim={pos.dimension} " +
                        $"internalY={pos.InternalY} -> worldY={anchor.Y:F1}. " +
                        $"This is a coordinate-space bug, not a ship pose; the mesh " +
                        $"is being suppressed rather than drawn outside the map.");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// This count is static and shared across all renderers, and it is never refilled.
        /// </summary>
        private static int _saneYWarnBudget = 3;
    }
}
