using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar;

/// <summary>
/// Per-altar watcher. Maintains an in-memory model of which of the 225 floor
/// cells inside the DIAS-anchored 15x15 zone hold Sand, and fires the altar
/// completion callback once all three gates are simultaneously satisfied:
///
///   1. Floor bitmap is full (FilledCount == TotalPositions, i.e. 225).
///   2. Ley line is active (isLeyLineActive delegate returns true).
///   3. Key altar vertices are present (areVerticesPresent delegate returns true).
///
/// Once fired, HasFired becomes true and subsequent events are ignored.
///
/// The zone is one block beneath DIAS: FloorY = diasPos.Y - 1. The zone X/Z
/// bounds are DIAS X/Z plus or minus HalfZone.
///
/// All validation delegates are injected, so this class has no dependency on
/// the block entity that hosts it.
/// </summary>
public class AltarZoneWatcher
{
    // -------------------------------------------------------------------------
    // Zone constants
    // -------------------------------------------------------------------------

    /// <summary>Side length of the DIAS-anchored zone (15 blocks, -7..+7 inclusive).</summary>
    public const int ZoneSize = 15;

    /// <summary>Half-width used to compute zone min/max from DIAS X/Z.</summary>
    private const int HalfZone = 7; // (ZoneSize - 1) / 2

    /// <summary>Total number of floor positions in the zone (15x15).</summary>
    public const int TotalPositions = ZoneSize * ZoneSize; // 225

    // -------------------------------------------------------------------------
    // Deferred-detection constants
    // -------------------------------------------------------------------------

    /// <summary>
    /// Watchdog sweep interval in milliseconds.
    /// </summary>
    public const int SweepIntervalMs = 30_000;

    // -------------------------------------------------------------------------
    // Zone geometry (computed at construction from DIAS position)
    // -------------------------------------------------------------------------

    /// <summary>Absolute min corner of the floor zone (inclusive).</summary>
    public BlockPos MinCorner { get; private set; }

    /// <summary>Absolute max corner of the floor zone (inclusive).</summary>
    public BlockPos MaxCorner { get; private set; }

    /// <summary>Absolute Y of all floor bitmap cells (diasPos.Y - 1).</summary>
    public int FloorY { get; private set; }

    // -------------------------------------------------------------------------
    // Bitmap state
    // -------------------------------------------------------------------------

    /// <summary>
    /// Flat bitmap indexed as localX * ZoneSize + localZ.
    /// True = Sand is present at that floor cell.
    /// Initialised to all-false; populated by FullSweep() and OnBlockChanged().
    /// </summary>
    private readonly bool[] _floorBitmap = new bool[TotalPositions];

    // -------------------------------------------------------------------------
    // Fire guards
    // -------------------------------------------------------------------------

    /// <summary>Cached count of filled cells. Avoids O(225) scan on every event.</summary>
    private int _filledCount;

    /// <summary>
    /// True once the completion callback has fired. Prevents double-firing.
    /// Once set, all further block-change events are silently ignored.
    /// </summary>
    private bool _completionFired;

    // -------------------------------------------------------------------------
    // Injected dependencies (delegate pattern)
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns true if the block at pos is Sand-family.
    /// </summary>
    private readonly System.Func<BlockPos, bool> _isValidSand;

    /// <summary>
    /// Returns true if a ley line segment is currently active.
    /// </summary>
    private readonly System.Func<bool> _isLeyLineActive;

    /// <summary>
    /// Called once when all three gates pass simultaneously.
    /// </summary>
    private readonly System.Action _onFloorComplete;

    /// <summary>
    /// Returns true when at least one player is near the DIAS position.
    /// Used by TrySweepIfPlayerNearby.
    /// </summary>
    private readonly System.Func<bool> _isPlayerNearby;

    /// <summary>
    /// Returns true when the key altar vertices are present in the world.
    /// Queried by the completion gate so that a full floor without vertices does not fire.
    /// </summary>
    private readonly System.Func<bool> _areVerticesPresent;

    // -------------------------------------------------------------------------
    // Construction
    // -------------------------------------------------------------------------

    /// <summary>
    /// Create an AltarZoneWatcher anchored to the given DIAS block position.
    ///
    /// The bitmap starts all-false. Call FullSweep() to populate it from the world.
    /// </summary>
    /// <param name="diasPos">World-space position of the DIAS block.</param>
    /// <param name="isValidSand">
    /// Delegate: returns true if the block at pos is Sand.
    /// </param>
    /// <param name="isLeyLineActive">
    /// Delegate: returns true if the ley line is currently active.
    /// </param>
    /// <param name="onFloorComplete">
    /// Delegate: called once when all three gates pass simultaneously.
    /// </param>
    /// <param name="isPlayerNearby">
    /// Delegate: returns true when any player is near DIAS.
    /// </param>
    /// <param name="areVerticesPresent">
    /// Delegate: returns true when the key altar vertices are present.
    /// </param>
    public AltarZoneWatcher(
        BlockPos diasPos,
        System.Func<BlockPos, bool> isValidSand,
        System.Func<bool> isLeyLineActive,
        System.Action onFloorComplete,
        System.Func<bool> isPlayerNearby,
        System.Func<bool> areVerticesPresent)
    {
        // Every delegate is required; a null fails at construction time rather than on the first
        // event or sweep.
        _isValidSand = isValidSand ?? throw new System.ArgumentNullException(nameof(isValidSand));
        _isLeyLineActive = isLeyLineActive ?? throw new System.ArgumentNullException(nameof(isLeyLineActive));
        _onFloorComplete = onFloorComplete ?? throw new System.ArgumentNullException(nameof(onFloorComplete));
        _isPlayerNearby = isPlayerNearby ?? throw new System.ArgumentNullException(nameof(isPlayerNearby));
        _areVerticesPresent = areVerticesPresent ?? throw new System.ArgumentNullException(nameof(areVerticesPresent));

        // Floor is one block below DIAS.
        FloorY = diasPos.Y - 1;

        // Zone corners: DIAS X/Z offset by HalfZone.
        MinCorner = new BlockPos(diasPos.X - HalfZone, FloorY, diasPos.Z - HalfZone);
        // With HalfZone 7 the span is 7 + 1 + 7 = 15 cells per axis. For example, DIAS X 100 gives
        // X from 93 to 107 inclusive.
        MaxCorner = new BlockPos(diasPos.X + HalfZone, FloorY, diasPos.Z + HalfZone);

        // Bitmap is all-false by default from array allocation.
    }

    // -------------------------------------------------------------------------
    // Zone membership helper
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns true if pos is within the 15x15 floor zone.
    /// Checks all three axes: Y must equal FloorY, X and Z must be within bounds.
    /// </summary>
    public bool IsInZone(BlockPos pos)
    {
        // Y is compared exactly, so changes above or below the floor layer, including the DIAS
        // layer itself, are ignored.
        return pos.Y == FloorY
            && pos.X >= MinCorner.X && pos.X <= MaxCorner.X
            && pos.Z >= MinCorner.Z && pos.Z <= MaxCorner.Z;
    }

    // -------------------------------------------------------------------------
    // Primary event handler
    // -------------------------------------------------------------------------

    /// <summary>
    /// Handles a single block-change event.
    ///
    /// Guards (in order):
    ///   1. Fire-once gate: returns immediately if completion already fired.
    ///   2. Zone membership: ignores blocks outside the 15x15 floor zone.
    ///   3. No-change check: returns if the cell's sand state did not change.
    ///   4. Update bitmap and filled count.
    ///   5. Run the completion gate check.
    /// </summary>
    public void OnBlockChanged(BlockPos pos)
    {
        // The fire check comes before the zone check, so a watcher that has fired does no delegate
        // calls at all.
        if (_completionFired)
        {
            // Fire already happened. Nothing to do.
            return;
        }

        if (!IsInZone(pos))
        {
            // Block is outside the 15x15 floor zone. Not our concern.
            return;
        }

        // Safe only after IsInZone, which keeps localX and localZ within 0..14 and so the index
        // within 0..224.
        int idx = ToLocalIndex(pos);

        // Update cached count BEFORE we overwrite the bitmap value.
        bool wasFilled = _floorBitmap[idx];
        // Queries the world as it is now, so events that repeat or arrive out of order still
        // converge on the real state of the cell.
        bool nowFilled = _isValidSand(pos);

        // Returning here keeps _filledCount matching the bitmap; counting every event would let
        // duplicate notifications drift the count.
        if (wasFilled == nowFilled)
        {
            // No actual change - this is a same-type-to-same-type event.
            return;
        }

        // Update bitmap.
        _floorBitmap[idx] = nowFilled;

        // Update filled count.
        _filledCount += nowFilled ? 1 : -1;

        // Also runs on a cell emptying; that is harmless because gate 1 then fails.
        TryFireCompletion();
    }

    /// <summary>
    /// Runs a FullSweep() (which includes the completion gate check) when a
    /// player is nearby.
    ///
    /// Returns false if completion already fired or no player is nearby.
    /// Returns true if the sweep was performed.
    /// </summary>
    public bool TrySweepIfPlayerNearby()
    {
        if (_completionFired)
        {
            return false;
        }

        // The sweep costs 225 sand checks, so it runs only when a player is nearby.
        if (!_isPlayerNearby())
        {
            return false;
        }

        FullSweep();
        return true;
    }

    /// <summary>
    /// Full O(225) zone re-scan. Resets all bitmap entries to match actual block state,
    /// recomputes the filled count, then runs the completion gate check.
    /// </summary>
    public void FullSweep()
    {
        if (_completionFired)
        {
            return;
        }

        // Rebuilt from scratch rather than adjusted, which also corrects any drift in the count
        // left by RestoreState or missed events.
        _filledCount = 0;

        // One reused position for all 225 probes; the isValidSand delegate must not keep the
        // reference, because X and Z change on every iteration.
        BlockPos scratch = new BlockPos(0, FloorY, 0);

        for (int lx = 0; lx < ZoneSize; lx++)
        {
            for (int lz = 0; lz < ZoneSize; lz++)
            {
                scratch.X = MinCorner.X + lx;
                scratch.Z = MinCorner.Z + lz;

                // Same layout as ToLocalIndex, X-major, so sweep and event updates address the
                // same cells.
                int idx = lx * ZoneSize + lz;
                bool filled = _isValidSand(scratch);
                _floorBitmap[idx] = filled;
                if (filled) _filledCount++;
            }
        }

        TryFireCompletion();
    }

    // -------------------------------------------------------------------------
    // State accessors
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns the cached filled count without performing a scan.
    /// </summary>
    public int FilledCount => _filledCount;

    /// <summary>
    /// Returns true if all 225 floor positions are currently filled (cached count).
    /// O(1). This is the floor-bitmap portion of gate 1 -- the ley line and
    /// vertex checks are separate (see TryFireCompletion for full gate).
    /// </summary>
    public bool IsFloorFull => _filledCount >= TotalPositions;

    /// <summary>
    /// True once the completion callback has fired.
    /// </summary>
    public bool HasFired => _completionFired;

    // -------------------------------------------------------------------------
    // State restoration
    // -------------------------------------------------------------------------

    /// <summary>
    /// Restores the cached filled count and fire state from a previous session
    /// without running a sweep. The bitmap itself is not restored.
    /// </summary>
    /// <param name="filledCount">Saved _filledCount value from the previous sweep.</param>
    /// <param name="completionFired">Saved _completionFired value from the previous session.</param>
    public void RestoreState(int filledCount, bool completionFired)
    {
        // After a restore the bitmap stays all-false while the count may be non-zero, so the next
        // event on a filled cell compares against false and can raise the count above 225.
        // FullSweep resets both.
        _filledCount = filledCount;
        _completionFired = completionFired;
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Convert an absolute BlockPos to the flat bitmap index.
    /// Index = localX * ZoneSize + localZ where localX = pos.X - MinCorner.X,
    /// localZ = pos.Z - MinCorner.Z. Y is not stored in the bitmap -- all
    /// floor positions are at FloorY, so Y is implicitly constant.
    /// </summary>
    private int ToLocalIndex(BlockPos pos)
    {
        // No bounds check here; callers must first confirm the position with IsInZone.
        int localX = pos.X - MinCorner.X;
        int localZ = pos.Z - MinCorner.Z;
        return localX * ZoneSize + localZ;
    }

    /// <summary>
    /// Internal gate check. Checks all three fire conditions and, if all pass,
    /// calls _onFloorComplete and sets _completionFired = true.
    ///
    /// Gate conditions:
    ///   1. _filledCount == TotalPositions (floor bitmap full)
    ///   2. _isLeyLineActive() == true (ley line segment active)
    ///   3. _areVerticesPresent() == true (key vertices present)
    ///
    /// Gate 3 ensures a full floor with no key vertices does not fire the
    /// completion callback.
    ///
    /// Idempotent: if _completionFired is already true, returns immediately.
    /// </summary>
    private void TryFireCompletion()
    {
        // Already fired - exit immediately. Ensures one-shot semantics.
        if (_completionFired)
        {
            return;
        }

        // Gate 1: floor must be full.
        if (_filledCount < TotalPositions)
        {
            return;
        }

        // Gate 2: ley line must be currently active.
        if (!_isLeyLineActive())
        {
            return;
        }

        // Gate 3: key vertices must be present.
        if (!_areVerticesPresent())
        {
            return;
        }

        // All three gates passed. Fire exactly once.
        _completionFired = true;
        _onFloorComplete();
    }
}
