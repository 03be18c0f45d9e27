using System;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Behaviors
{
    /// <summary>
    /// Client-side inter-tick interpolation behavior for generated ra_ship_* entities.
    ///
    /// Lifecycle:
    ///   1. Initialize seeds the buffer with the spawn position so the first frame
    ///      has a valid snapshot before any server pos packet arrives.
    ///   2. OnReceivedServerPos pushes the latest server position and yaw into the
    ///      buffer. A teleport clears the buffer first.
    ///   3. Consumers sample the buffer per render frame through GetRenderOffset,
    ///      TryGetLerpedPos or GetRenderYawOffset.
    /// </summary>
    public class EntityBehaviorShipVisualSmoothing : EntityBehavior
    {
        public const string PropertyNameStr = "shipvisualsmoothing";

        // Delay applied when sampling the buffer.
        public const long SmoothingLagMs = 100L;

        private readonly ShipPoseSmoothingBuffer _buffer = new ShipPoseSmoothingBuffer(16);
        private ICoreClientAPI _capi;

        // Diagnostic counters.
        public long TotalPushes { get; private set; }
        public long TotalOffsetSamples { get; private set; }
        public long TotalOffsetSamplesValid { get; private set; }
        public long TotalOffsetSamplesUnderrun { get; private set; }

        public EntityBehaviorShipVisualSmoothing(Entity entity) : base(entity)
        {
            // Throwing here makes a wrong server-side registration fail at entity creation rather
            // than later on a missing client API.
            if (entity.World.Side == EnumAppSide.Server)
            {
                throw new System.InvalidOperationException(
                    "EntityBehaviorShipVisualSmoothing is client-only; remove from server.behaviors on "
                    + entity.Code.Path + ".");
            }
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            _capi = entity.Api as ICoreClientAPI;
            if (_capi == null)
            {
                throw new System.InvalidOperationException(
                    "EntityBehaviorShipVisualSmoothing could not resolve ICoreClientAPI from entity.Api on "
                    + entity.Code.Path + ". Expected client-side instantiation only.");
            }

            // Seed the buffer with the spawn position so the very first render frame
            // has a valid bracket to interpolate against.
            long nowMs = entity.World.ElapsedMilliseconds;
            // Without this seed the buffer is empty until the first server packet and every sample
            // in between underruns.
            _buffer.PushSnapshot(nowMs, new Vec3d(entity.Pos.X, entity.Pos.Y, entity.Pos.Z), entity.Pos.Yaw);
            TotalPushes++;
        }

        public override void OnReceivedServerPos(bool isTeleport, ref EnumHandling handled)
        {
            if (isTeleport)
            {
                // Clearing before the push leaves the teleport target as the only snapshot, so the
                // render never interpolates across the jump.
                _buffer.Clear();
            }

            long nowMs = entity.World.ElapsedMilliseconds;
            _buffer.PushSnapshot(
                nowMs,
                new Vec3d(entity.ServerPos.X, entity.ServerPos.Y, entity.ServerPos.Z),
                entity.ServerPos.Yaw);
            TotalPushes++;
        }

        /// <summary>
        /// Sample the buffer at the given render-time and return the visual offset
        /// from the physics position (entity.Pos). Returns a zero offset when the
        /// buffer cannot be sampled.
        /// </summary>
        public Vec3d GetRenderOffset(long renderTimeMs)
        {
            TotalOffsetSamples++;
            // Snapping the render time to the shared frame clock keeps every sample taken in one
            // frame on the same instant, so offset and yaw agree.
            renderTimeMs = ShipRenderFrameClock.Quantise(renderTimeMs);
            (Vec3d renderPos, float _yaw, bool ok) = _buffer.SampleAtTime(renderTimeMs, SmoothingLagMs);
            if (!ok)
            {
                TotalOffsetSamplesUnderrun++;
                // With no valid bracket the ship draws at its physics position instead of at a
                // stale or invalid sample.
                return Vec3d.Zero;
            }
            TotalOffsetSamplesValid++;
            // Offset is the smoothed position minus entity.Pos, so adding it back to entity.Pos
            // gives the smoothed world position.
            return new Vec3d(
                renderPos.X - entity.Pos.X,
                renderPos.Y - entity.Pos.Y,
                renderPos.Z - entity.Pos.Z);
        }

        /// <summary>
        /// Sample the smoothing buffer at the given render-time and return the
        /// raw interpolated world position plus the interpolated yaw. Unlike
        /// GetRenderOffset(), this returns a direct world position rather than
        /// an offset from entity.Pos.
        ///
        /// pos and yaw are always set to the sampled values; returns false when
        /// the sample is not valid.
        /// </summary>
        public bool TryGetLerpedPos(long renderTimeMs, out Vec3d pos, out float yaw)
        {
            TotalOffsetSamples++;
            renderTimeMs = ShipRenderFrameClock.Quantise(renderTimeMs);
            (Vec3d renderPos, float renderYaw, bool ok) = _buffer.SampleAtTime(renderTimeMs, SmoothingLagMs);
            // The outputs are assigned before the validity check, so callers get whatever the
            // buffer returned even on failure and must check the result.
            pos = renderPos;
            yaw = renderYaw;
            if (!ok)
            {
                TotalOffsetSamplesUnderrun++;
                return false;
            }
            TotalOffsetSamplesValid++;
            return true;
        }

        /// <summary>
        /// Convenience: signed yaw delta from physics yaw to smoothed yaw, in
        /// radians, using shortest-arc normalization (range fits [-pi, pi]).
        /// Returns 0 when the buffer cannot be sampled.
        /// </summary>
        public float GetRenderYawOffset(long renderTimeMs)
        {
            renderTimeMs = ShipRenderFrameClock.Quantise(renderTimeMs);
            (Vec3d _, float renderYaw, bool ok) = _buffer.SampleAtTime(renderTimeMs, SmoothingLagMs);
            // Unlike the other samplers this one does not touch the diagnostic counters.
            if (!ok) return 0f;
            return ShortestArcDelta(entity.Pos.Yaw, renderYaw);
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            // Dropping the snapshots on despawn keeps a reused behaviour from interpolating
            // against positions from before the despawn.
            _buffer.Clear();
        }

        public override string PropertyName() => PropertyNameStr;

        private static float ShortestArcDelta(float a, float b)
        {
            const float TwoPi = 2f * MathF.PI;
            // Shifting by pi before the modulo and back after maps the raw difference into [-pi,
            // pi). C# % keeps the sign of the dividend, so negative results get 2pi added first.
            // Example: a=0.1, b=6.2 gives a raw 6.1 and a result of about -0.18.
            float d = (b - a + MathF.PI) % TwoPi;
            if (d < 0f) d += TwoPi;
            return d - MathF.PI;
        }
    }
}
