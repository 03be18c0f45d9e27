using System;
using ProtoBuf;
using Seamarks.Beacon.Client;
using Seamarks.Beacon.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon;

/// <summary>
/// Fuel is stored as a pool plus a lighting timestamp rather than being drained each tick, so burn
/// state is derived from the calendar whenever it is read.
/// </summary>
public class BlockEntityBeacon : BlockEntity
{
    public static readonly Vec3f ModelPivot = new(0.5f, 0.125f, 0.5625f);

    /// <summary>
    /// The reflector's own plinth parts, left out of the reflector mesh.
    /// </summary>
    private static readonly string[] ReflectorExcludedRoots = ["Burner", "ChimneyBase", "Base"];

    private BeaconTier tier;

    private float fuelPoolHours;

    /// <summary>
    /// When the wick last lit, in total game hours, or -1 while unlit.
    /// </summary>
    private double litAtTotalHours = -1d;

    /// <summary>
    /// The ~1 Hz burn-expiry reconciliation listener, alive only while
    /// IsBurning holds. 0 = none registered.
    /// </summary>
    private long expiryCheckListenerId;

    public BeaconTier Tier => tier;

    /// <summary>
    /// Client-only renderer for the reflector.
    /// </summary>
    private ReflectorRenderer reflectorRenderer;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        tier = BeaconArchetypeData.TierFromVariantCode(Block.Variant["tier"]);
        if (api is ICoreClientAPI capi)
        {
            reflectorRenderer = new ReflectorRenderer(capi, this, BuildReflectorMesh(capi), BuildPrismMesh(capi));
        }
        // State loaded from the save: a burn that ran out meanwhile is settled, and a live one gets
        // its expiry check and burn listeners back.
        if (api.Side == EnumAppSide.Server)
        {
            CheckBurnExpiry(0f);
        }
        SyncState();
    }

    /// <summary>
    /// Adds to the pool; while burning this lengthens the burn, since the pool counts from ignition.
    /// </summary>
    public void AddFuel(float hours)
    {
        fuelPoolHours += hours;
        MarkStateChanged();
    }

    /// <summary>
    /// The reflector turns with the beam: its set heading, swept round while mechanically driven.
    /// </summary>
    public float CurrentReflectorHeadingRad() => BeamState.CurrentHeadingRad(BuildInfo(), NowHours);

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        reflectorRenderer?.Dispose();
        reflectorRenderer = null;
        if (Api is { Side: EnumAppSide.Server })
        {
            Api.ModLoader.GetModSystem<SeamarksModSystem>(true).Server?.Registry.Remove(Pos);
        }
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        reflectorRenderer?.Dispose();
        reflectorRenderer = null;
    }

    /// <summary>
    /// Tesselates the whole reflector, excluding the plinth parts.
    /// </summary>
    private MeshData BuildReflectorMesh(ICoreClientAPI capi)
    {
        CompositeShape shape = new()
        {
            Base = new AssetLocation("seamarks", "block/argandbeacon"),
            IgnoreElements = ReflectorExcludedRoots
        };
        capi.Tesselator.TesselateShape(
            "seamarks:argandbeacon-reflector",
            shape.Base,
            shape,
            out MeshData mesh,
            capi.Tesselator.GetTextureSource(Block));
        return mesh;
    }

    /// <summary>
    /// Tesselates the fitted prism, or null if the lens shape is unusable.
    /// </summary>
    private MeshData BuildPrismMesh(ICoreClientAPI capi)
    {
        AssetLocation loc = new("seamarks", "shapes/block/argandlens.json");
        Shape shape = Shape.TryGet(capi, loc);
        if (shape == null)
        {
            capi.Logger.Warning("[seamarks] No usable lens shape at {0}, so beacons will draw without a fitted lens.", loc);
            return null;
        }
        try
        {
            capi.Tesselator.TesselateShape("seamarks:argandbeacon-lens", shape, out MeshData mesh, capi.Tesselator.GetTextureSource(Block));
            return mesh;
        }
        catch (Exception ex)
        {
            capi.Logger.Warning("[seamarks] Could not tesselate the lens shape, drawing without one. {0}", ex);
            return null;
        }
    }

    /// <summary>
    /// Whether a prism is fitted to this beacon.
    /// </summary>
    public bool HasPrism => GetBehavior<BEBehaviorBeaconReflector>()?.HasPrism ?? false;

    /// <summary>The current total game hours.</summary>
    private double NowHours => Api.World.Calendar.TotalHours;

    /// <summary>
    /// Burning lasts from lighting until the pool runs out: lit at hour 100 with 6 h of fuel, it
    /// burns until hour 106.
    /// </summary>
    public bool IsBurning => litAtTotalHours >= 0d && NowHours - litAtTotalHours < fuelPoolHours;

    public float RemainingFuelHours
        => litAtTotalHours < 0d
            ? fuelPoolHours
            : MathF.Max(0f, fuelPoolHours - (float)(NowHours - litAtTotalHours));

    public float MaxRangeAtSeaLevel(float seaLevel)
    {
        return BeaconVisibility.MaxRange(BuildInfo(), seaLevel);
    }

    public bool TryIgnite()
    {
        // Lighting again while burning would reset the timestamp and give back fuel already
        // burned.
        if (IsBurning || RemainingFuelHours <= 0f)
        {
            return false;
        }

        litAtTotalHours = NowHours;
        MarkDirty(true);
        SyncState();
        SyncLitBlockVariant();
        GetBehavior<BEBehaviorBeaconSound>()?.PlayIgnite();
        return true;
    }

    public void Extinguish()
    {
        bool wasBurning = IsBurning;
        // Folds burned time into the pool before clearing the timestamp, so the remaining fuel
        // survives being put out.
        fuelPoolHours = RemainingFuelHours;
        litAtTotalHours = -1d;
        MarkDirty(true);
        SyncState();
        SyncLitBlockVariant();
        if (wasBurning)
        {
            GetBehavior<BEBehaviorBeaconSound>()?.PlayExtinguish();
        }
    }

    /// <summary>
    /// Runs about once a second on the server; only a burn that has expired causes the save, sync
    /// and sound.
    /// </summary>
    private void CheckBurnExpiry(float dt)
    {
        if (!SettleIfBurnedOut())
        {
            return;
        }
        MarkDirty(true);
        SyncState();
        SyncLitBlockVariant();
        GetBehavior<BEBehaviorBeaconSound>()?.PlayExtinguish();
    }

    /// <summary>
    /// Converts an expired burn into the unlit state: empties the fuel pool
    /// and clears the wick timestamp. Returns true if it transitioned.
    /// </summary>
    private bool SettleIfBurnedOut()
    {
        // Being unlit with a timestamp still set means the fuel ran out; a beacon with no
        // timestamp was already settled.
        if (IsBurning || litAtTotalHours < 0d)
        {
            return false;
        }
        fuelPoolHours = 0f;
        litAtTotalHours = -1d;
        return true;
    }

    private void SyncState()
    {
        bool burning = IsBurning;

        if (Api is { Side: EnumAppSide.Server })
        {
            // The expiry check runs only on the server and only while burning, so an unlit beacon
            // costs nothing per tick.
            ReconcileListener(ref expiryCheckListenerId, burning, CheckBurnExpiry);
        }

        NotifyBurnListeners(burning);
        PushToRegistry();
    }

    /// <summary>
    /// Fans the current burn state out to every behaviour that wants it.
    /// </summary>
    private void NotifyBurnListeners(bool burning)
    {
        foreach (BlockEntityBehavior behavior in Behaviors)
        {
            if (behavior is IBeaconBurnListener listener)
            {
                listener.OnBurnStateChanged(burning);
            }
        }
    }

    /// <summary>
    /// Starts or stops a periodic listener so exactly one runs while
    /// shouldRun holds and none while it does not.
    /// </summary>
    private void ReconcileListener(ref long id, bool shouldRun, Action<float> callback)
    {
        if (shouldRun && id == 0L)
        {
            // Ids are treated as nonzero once registered; zero is reserved to mean no listener.
            id = RegisterGameTickListener(callback, 1000);
            return;
        }
        if (!shouldRun && id != 0L)
        {
            UnregisterGameTickListener(id);
            id = 0L;
        }
    }

    public void MarkStateChanged()
    {
        MarkDirty(true);
        PushToRegistry();
    }

    /// <summary>
    /// Keeps the visibility registry in step with actual burn state, so only
    /// a lit beacon is listed. Server-side only.
    /// </summary>
    private void PushToRegistry()
    {
        if (Api is not { Side: EnumAppSide.Server })
        {
            return;
        }
        BeaconRegistry registry = Api.ModLoader.GetModSystem<SeamarksModSystem>(true).Server?.Registry;
        if (registry == null)
        {
            return;
        }
        if (IsBurning)
        {
            registry.Upsert(BuildInfo());
        }
        else
        {
            registry.Remove(Pos);
        }
    }

    /// <summary>
    /// Keeps the block model in step with the wick: the lit variant while
    /// burning, the unlit one otherwise. ExchangeBlock swaps the block in
    /// place without disturbing this block entity. Server-side; the exchange
    /// syncs to clients.
    /// </summary>
    private void SyncLitBlockVariant()
    {
        if (Api is not { Side: EnumAppSide.Server })
        {
            return;
        }
        string want = IsBurning ? "lit" : "unlit";
        if (Block.Variant["lit"] == want)
        {
            return;
        }
        Block target = Api.World.GetBlock(Block.CodeWithVariant("lit", want));
        if (target == null)
        {
            return;
        }
        Api.World.BlockAccessor.ExchangeBlock(target.Id, Pos);
        // Block is updated by hand so later variant checks see the exchanged block.
        Block = target;
    }

    /// <summary>
    /// The beacon's broadcast snapshot: identity, burn state, and whatever
    /// each behaviour chooses to contribute.
    /// </summary>
    private BeaconInfo BuildInfo()
    {
        // The position is copied so registry entries do not share a mutable BlockPos with this
        // entity.
        BeaconInfo info = new()
        {
            Pos = Pos.Copy(),
            Tier = tier,
            IgnitedAtTotalHours = litAtTotalHours,
            FuelHoursAtIgnition = fuelPoolHours
        };
        foreach (BlockEntityBehavior behavior in Behaviors)
        {
            if (behavior is IBeaconInfoContributor contributor)
            {
                contributor.Contribute(info);
            }
        }
        return info;
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        // The pool is saved as-is with the timestamp; remaining fuel is recomputed from the
        // calendar on load.
        tree.SetDouble("ignitedAtTotalHours", litAtTotalHours);
        tree.SetFloat("fuelHoursAtIgnition", fuelPoolHours);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        litAtTotalHours = tree.GetDouble("ignitedAtTotalHours", -1d);
        fuelPoolHours = tree.GetFloat("fuelHoursAtIgnition", 0f);
        // Api is null during the first load, before Initialize; listeners are only told about
        // state that arrives later.
        if (Api != null)
        {
            // On a client this starts or stops the burn sound when the server's state arrives.
            NotifyBurnListeners(IsBurning);
        }
    }
}
