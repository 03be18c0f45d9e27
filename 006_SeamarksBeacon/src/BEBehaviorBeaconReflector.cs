/*
 * Tracks the reflector plates and the prism lens fitted to a beacon, passes them to BeaconInfo and
 * saves them to tree attributes. Plates stack one at a time up to the limit set by the beacon's
 * tier, all of one metal, and each successful change calls MarkStateChanged. The prism can be
 * attached or removed only when that changes something.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Seamarks.Beacon;

public class BEBehaviorBeaconReflector : BEBehaviorBeacon, IBeaconInfoContributor
{
    private int plateCount;
    private PlateMetal plateMetal;
    private bool hasPrism;

    public int PlateCount => plateCount;
    public PlateMetal PlateMetal => plateMetal;
    public bool HasPrism => hasPrism;

    public BEBehaviorBeaconReflector(BlockEntity blockentity) : base(blockentity) { }

    public void Contribute(BeaconInfo info)
    {
        info.PlateCount = plateCount;
        info.PlateMetal = plateMetal;
        info.HasPrism = hasPrism;
    }

    public bool TryRemovePlate(out PlateMetal removedMetal)
    {
        // The out value is set before the check, so on failure it still reports the current metal.
        removedMetal = plateMetal;
        if (plateCount <= 0) return false;
        plateCount--;
        // Once the last plate is gone, the stored metal goes back to Gold.
        if (plateCount == 0) plateMetal = PlateMetal.Gold;
        Beacon.MarkStateChanged();
        return true;
    }

    /// <summary>
    /// Plates of one metal only, up to the tier's MaxPlates; the first plate sets the metal.
    /// </summary>
    public PlateAddResult TryAddPlate(PlateMetal metal)
    {
        // The limit comes from the tier's archetype data, and a full stack is reported before any
        // metal mismatch.
        if (plateCount >= BeaconArchetypeData.ByTier[(int)Beacon.Tier].MaxPlates) return PlateAddResult.Full;
        // With zero plates any metal is accepted and replaces the stored one.
        if (plateCount > 0 && metal != plateMetal) return PlateAddResult.MetalMismatch;
        plateMetal = metal;
        plateCount++;
        Beacon.MarkStateChanged();
        return PlateAddResult.Added;
    }

    public bool TryAttachPrism()
    {
        if (hasPrism) return false;
        hasPrism = true;
        Beacon.MarkStateChanged();
        return true;
    }

    public bool TryDetachPrism()
    {
        if (!hasPrism) return false;
        hasPrism = false;
        Beacon.MarkStateChanged();
        return true;
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        tree.SetInt("plateCount", plateCount);
        tree.SetInt("plateMetal", (int)plateMetal);
        tree.SetBool("hasPrism", hasPrism);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        plateCount = tree.GetInt("plateCount", 0);
        // The metal is stored as its enum integer value.
        plateMetal = (PlateMetal)tree.GetInt("plateMetal", 0);
        hasPrism = tree.GetBool("hasPrism", false);
    }
}
