using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using System;


namespace RenteVo.Shipwright.Behaviors;

/// <summary>
/// Client-side renderer behavior that writes seat poses to passenger entities
/// on every rendered frame, so seated passengers stay on their seats while the
/// ship moves instead of snapping back between engine ticks.
/// <para>
/// Refuses to construct on the server side, and fails loudly if no client API
/// is available at initialization.
/// </para>
/// </summary>
public class EntityBehaviorShipSeatSnap : EntityBehavior, IRenderer
{
    /// <summary>
    /// This key must match the behavior name used in the entity's client behavior list.
    /// </summary>
    public const string PropertyNameStr = "shipseatsnap";

    private ICoreClientAPI? _capi;
    private EntityBehaviorSeatable? _seatable;

    public EntityBehaviorShipSeatSnap(Entity entity) : base(entity)
    {
        // Loud construction-time guard against accidental server attachment:
        // throwing here is safer than a silent no-op server-side.
        if (entity.World.Side == EnumAppSide.Server)
        {
            throw new InvalidOperationException(
                $"EntityBehaviorShipSeatSnap is client-only; remove from server.behaviors " +
                $"on {entity.Code.Path}.");
        }
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        _capi = entity.Api as ICoreClientAPI;
        if (_capi is null)
        {
            // Fail loudly rather than silently skip the whole pose pipeline.
            throw new InvalidOperationException(
                $"EntityBehaviorShipSeatSnap could not resolve ICoreClientAPI from entity.Api " +
                $"on {entity.Code.Path}. Expected client-side instantiation only.");
        }
        // The Before stage writes poses ahead of the frame's drawing, so passengers render at the
        // seat this frame.
        _capi.Event.RegisterRenderer(this, EnumRenderStage.Before, "ra-shipseatsnap");
    }

    public double RenderOrder => 0;

    /// <summary>
    /// Chosen large so the renderer is effectively never culled by distance.
    /// </summary>
    public int RenderRange => 9999;

    public override string PropertyName() => PropertyNameStr;

    /// <summary>
    /// For every occupied seat: start the seat's suggested animation if the
    /// passenger has none yet, then copy the seat position onto the passenger.
    /// The local player's motion is zeroed; other passengers on seats with a
    /// fixating angle mode take the whole seat pose, including orientation.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (_capi is null) return;

        // Paused game means no seat motion, so there is nothing to write.
        if (_capi.IsGamePaused) return;

        var seat = ResolveSeatable();
        if (seat is null) return;
        var seats = seat.Seats;
        if (seats is null || seats.Length == 0) return;

        var localPlayer = _capi.World.Player?.Entity;
        for (int i = 0; i < seats.Length; i++)
        {
            var mountSeat = seats[i];
            if (mountSeat is null) continue;
            var passenger = mountSeat.Passenger;
            if (passenger is null) continue;
            var seatPos = mountSeat.SeatPosition;
            if (seatPos is null) continue;

            EnsureSeatedPose(passenger, mountSeat);
            // The local player's motion is zeroed too, so client-side movement does not pull them
            // off the seat between frames.
            if (passenger == localPlayer)
            { passenger.Pos.SetPos(seatPos.X, seatPos.Y, seatPos.Z); passenger.Pos.Motion.X = passenger.Pos.Motion.Y = passenger.Pos.Motion.Z = 0.0; }
            else
            {
                var mt = mountSeat.AngleMode;
                // Fixating seats copy the full pose with orientation; other angle modes keep the
                // passenger's own facing and take only the position.
                if (mt == EnumMountAngleMode.Fixate || mt == EnumMountAngleMode.FixateYaw) passenger.Pos.SetFrom(seatPos);
                else passenger.Pos.SetPos(seatPos.X, seatPos.Y, seatPos.Z);
            }
        }
    }

    /// <summary>
    /// Start the seat's suggested animation on the unseated-to-seated
    /// transition only (no mounted animation set yet), not every frame.
    /// </summary>
    private static void EnsureSeatedPose(Entity passenger, IMountableSeat seat)
    {
        if (passenger is not EntityAgent ua) return;
        // A mounted animation already set means the pose was started before, so it is not
        // restarted every frame.
        if (ua.curMountedAnim is not null) return;

        var seatAnim = seat.SuggestedAnimation;
        if (seatAnim is null) return;
        ua.curMountedAnim = seatAnim;
        ua.AnimManager?.StartAnimation(seatAnim);
    }

    /// <summary>
    /// Lazy resolve of the ship's seat behavior, cached once found.
    /// </summary>
    private EntityBehaviorSeatable? ResolveSeatable()
    {
        // Only a found behavior is cached; a null result is looked up again next frame.
        if (_seatable != null) return _seatable;
        _seatable = entity.GetBehavior<EntityBehaviorSeatable>();
        return _seatable;
    }

    /// <summary>
    /// Unregisters the renderer when the entity despawns on the client.
    /// </summary>
    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        base.OnEntityDespawn(despawn);
        Dispose();
    }

    /// <summary>
    /// Also called from despawn; without it the render loop would keep a reference to a dead
    /// entity.
    /// </summary>
    public void Dispose()
    {
        if (_capi is not null)
            _capi.Event.UnregisterRenderer(this, EnumRenderStage.Before);
    }
}
