using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Behaviors
{
    /// <summary>
    /// Client-side pose interpolation for ships. Every server position update is pushed
    /// into a per-entity snapshot buffer; positions are then sampled from that buffer
    /// at a fixed lag of SmoothingLagMs both on receive and on every render frame.
    ///
    /// Client-only: the constructor throws when instantiated on the server.
    /// </summary>
    public class EntityBehaviorShipPoseSmoothing_PathTwo : EntityBehavior, IRenderer, System.IDisposable
    {
        public const string PropertyNameStr = "shipposesmoothingpathtwo";

        /// <summary>
        /// Render-time lag for buffer sampling, in milliseconds.
        /// </summary>
        public const long SmoothingLagMs = 100L;

        private ICoreClientAPI _capi;
        private IRemotePhysics _physics;
        private ShipPoseSmoothingBuffer _buffer;

        private long _totalRenderFrames;
        public long TotalRenderFrames => _totalRenderFrames;
        private long _totalSamples;
        public long TotalSamples => _totalSamples;
        private long _totalSamplesValid;
        public long TotalSamplesValid => _totalSamplesValid;
        private long _totalSamplesUnderrun;
        public long TotalSamplesUnderrun => _totalSamplesUnderrun;
        private long _totalPosWrites;
        public long TotalPosWrites => _totalPosWrites;

        public double RenderOrder => 0.0;
        public int RenderRange => 9999;

        /// <summary>Rejects server-side instantiation; heavy work belongs in Initialize.</summary>
        public EntityBehaviorShipPoseSmoothing_PathTwo(Entity entity) : base(entity)
        {
            // Throwing here fails loudly if the behavior is listed among server behaviors; the
            // client API it needs is missing on the server.
            if (entity.World.Side == EnumAppSide.Server)
            {
                throw new System.InvalidOperationException(
                    "EntityBehaviorShipPoseSmoothing_PathTwo is client-only; remove from server.behaviors on " +
                    entity.Code.Path + ".");
            }
        }

        /// <summary>VS calls this after construction; resolves client API, registers renderer, captures IRemotePhysics iface, prefills buffer.</summary>
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);

            _capi = entity.Api as ICoreClientAPI;
            if (_capi == null)
            {
                throw new System.InvalidOperationException(
                    "EntityBehaviorShipPoseSmoothing_PathTwo could not resolve ICoreClientAPI from entity.Api on " +
                    entity.Code.Path + ". Expected client-side instantiation only.");
            }

            // Rendering in the Before stage means the sampled pose is written before this frame's
            // draw.
            _capi.Event.RegisterRenderer(this, EnumRenderStage.Before, PropertyNameStr);

            foreach (var behavior in entity.SidedProperties.Behaviors)
            {
                if (behavior is IRemotePhysics rp)
                {
                    _physics = rp;
                    break;
                }
            }

            // The buffer comes from a shared registry keyed by entity ID, so it is released there
            // in OnEntityDespawn.
            _buffer = ShipPoseSmoothingBuffers.GetOrCreate(entity.EntityId);

            var entityPos = entity.Pos;
            long currentTime = entity.World.ElapsedMilliseconds;
            // The buffer is seeded with the spawn pose so that sampling has data before the first
            // server update.
            _buffer.PushSnapshot(currentTime, new Vec3d(entityPos.X, entityPos.Y, entityPos.Z), entityPos.Yaw);
        }

        /// <summary>VS calls this whenever a server position arrives; pushes a snapshot, applies a lagged sample and forwards to remote physics.</summary>
        public override void OnReceivedServerPos(bool isTeleport, ref EnumHandling handled)
        {
            if (_buffer == null)
            {
                return;
            }

            // A teleport clears the history first, so the buffer never interpolates across the
            // jump. The raw teleport position is kept, unsampled.
            if (isTeleport)
            {
                _buffer.Clear();
            }

            long currentTime = entity.World.ElapsedMilliseconds;
            _buffer.PushSnapshot(
                currentTime,
                new Vec3d(entity.ServerPos.X, entity.ServerPos.Y, entity.ServerPos.Z),
                entity.ServerPos.Yaw);

            if (!isTeleport)
            {
                // Sample at (now - SmoothingLagMs).
                (Vec3d newPos, float newYaw, bool valid) = _buffer.SampleAtTime(currentTime, SmoothingLagMs);
                // On an underrun the raw server position stays in Pos.
                if (valid)
                {
                    entity.Pos.X = newPos.X;
                    entity.Pos.Y = newPos.Y;
                    entity.Pos.Z = newPos.Z;
                    _totalPosWrites++;
                }
            }

            // The fixed step assumes server updates arrive at about 15 per second.
            _physics?.HandleRemotePhysics(1f / 15f, isTeleport);
        }

        // -------- Event --------
        /// <summary>Per-frame render tick; samples the buffer at the stable lag, writes Pos/Yaw and syncs the mini-dim CurrentPos.</summary>
        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            if (_capi == null || _buffer == null) return;
            // Skipping while paused keeps the counters and the pose frozen.
            if (_capi.IsGamePaused) return;

            _totalRenderFrames++;

            long currentTime = entity.World.ElapsedMilliseconds;
            (Vec3d sampleRes, float yawRes, bool valid) = _buffer.SampleAtTime(currentTime, SmoothingLagMs);

            _totalSamples++;
            if (valid) _totalSamplesValid++;
            else _totalSamplesUnderrun++;

            if (!valid) return;

            entity.Pos.X = sampleRes.X;
            entity.Pos.Y = sampleRes.Y;
            entity.Pos.Z = sampleRes.Z;
            entity.Pos.Yaw = yawRes;
            _totalPosWrites++;

            if (ShipwrightPoseConfig.Mode == ShipwrightPoseConfig.PoseMode.Lerped
                && entity is EntityChunkyShip csship
                && csship.Dimension?.CurrentPos != null)
            {
                try
                {
                    // Only the Interpolated mode copies the smoothed pose into the mini-dimension,
                    // so its blocks render where the entity is drawn.
                    csship.Dimension.CurrentPos.SetFrom(entity.Pos);
                }
                catch
                {
                    // Mini-dim pose sync is best-effort.
                }
            }
        }

        /// <summary>Called by the engine when the entity despawns; unregisters renderer and clears the buffer.</summary>
        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            _capi?.Event.UnregisterRenderer(this, EnumRenderStage.Before);
            if (_buffer != null)
            {
                _buffer.Clear();
                _buffer = null;
            }
            // Forget removes the registry entry; otherwise a respawn with the same ID would get
            // the cleared old buffer back.
            ShipPoseSmoothingBuffers.Forget(entity.EntityId);
        }

        /// <summary>No-op — cleanup happens in OnEntityDespawn.</summary>
        public void Dispose()
        {
        }

        /// <summary>Returns the behavior's property name string (always "shipposesmoothingpathtwo").</summary>
        public override string PropertyName()
        {
            return PropertyNameStr;
        }
    }
}
