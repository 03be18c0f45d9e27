using System.Text;
using RenteVo.Commands;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// <c>/ra ship debug-selection</c> — diagnostic. Reports what
    /// <see cref="Vintagestory.API.Common.IPlayer.CurrentBlockSelection"/> currently
    /// holds, plus the running count of RayTraceForSelection patch invocations
    /// since startup. Helps diagnose why a ship-interaction sneak-probe is
    /// reporting "player not aiming at a ship deck" despite the player visibly
    /// clicking on deck voxels.
    ///
    /// <para>Three possible failure modes the output disambiguates:</para>
    /// <list type="number">
    ///   <item>Patch invocations = 0: the Harmony postfix isn't firing. Either
    ///         the patch wasn't installed (Harmony version skew) or the bytecode
    ///         doesn't match.</item>
    ///   <item>Patch invocations &gt; 0, ship-hit-taken = 0: postfix fires but
    ///         <c>Position.dimension</c> is never 1. Either the ray couldn't
    ///         reach the mini-dim wrapper or GetBlock returned air for every
    ///         candidate.</item>
    ///   <item>CurrentBlockSelection.Position.dimension == 0 when player is
    ///         aiming at deck: postfix didn't substitute. Re-trigger with player
    ///         aiming at a chisel voxel and re-invoke this command.</item>
    /// </list>
    /// </summary>
    public static class ShipDebugSelectionCommand
    {
        /// <summary>
        /// Snapshot of the caller's current block selection plus the patch's counters. Changes no
        /// state.
        /// </summary>
        public static TextCommandResult HandleDebugSelection(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return TestOutput.Error("Must be called by a player.");
            }

            BlockSelection sel = player.CurrentBlockSelection;
            // These counters are read at the moment the command runs, with no reset.
            long totalPost = RenteVo.Shipwright.Patches.RayTraceForSelectionShipPatch.TotalInvocations;
            long shipHits = RenteVo.Shipwright.Patches.RayTraceForSelectionShipPatch.ShipHitsTakenThisProcess;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[/ra ship debug-selection]");
            sb.AppendLine($"  RayTrace postfix invocations (this thread): {totalPost}");
            sb.AppendLine($"  RayTrace ship hits taken (this thread):     {shipHits}");
            sb.AppendLine();
            if (sel == null)
            {
                sb.AppendLine("  CurrentBlockSelection: null");
                sb.AppendLine("  Interpretation: player not aiming at any block. If you're");
                sb.AppendLine("  aiming at a ship deck and this still says null, check that");
                sb.AppendLine("  postfix invocations > 0 above; if it's 0, the Harmony patch");
                sb.AppendLine("  did not install correctly.");
                // A null selection ends the report early. None of the later fields can be read
                // without a selection.
                return TestOutput.Success(sb.ToString());
            }

            sb.AppendLine("  CurrentBlockSelection:");
            // A null block code shows as "?" rather than throwing.
            sb.AppendLine($"    Block.Code:       {sel.Block?.Code ?? new AssetLocation("?")}");
            sb.AppendLine($"    Position:         X={sel.Position.X} Y={sel.Position.Y} Z={sel.Position.Z}");
            // Dimension 1 is treated as a mini-dim hit. Any other value is labelled as a world
            // block.
            sb.AppendLine($"    Position.dim:     {sel.Position.dimension}{(sel.Position.dimension == 1 ? "  <-- MINI-DIM (ship hit)" : "  (world block)")}");
            sb.AppendLine($"    Position.Internal Y: {sel.Position.InternalY}");
            sb.AppendLine($"    HitPosition:      ({sel.HitPosition.X:F3}, {sel.HitPosition.Y:F3}, {sel.HitPosition.Z:F3})");
            sb.AppendLine($"    Face:             {sel.Face?.Code ?? "?"}");
            sb.AppendLine($"    SelectionBoxIndex: {sel.SelectionBoxIndex}");
            sb.AppendLine($"    SelectionBoxId:   {sel.SelectionBoxId ?? "(none)"}");
            sb.AppendLine($"    DidOffset:        {sel.DidOffset}");
            sb.AppendLine();
            // FullPosition is read without a null check.
            Vec3d ftp = sel.FullPosition;
            sb.AppendLine($"    FullPosition:     ({ftp.X:F2}, {ftp.Y:F2}, {ftp.Z:F2})");
            // Eye position is the entity position plus LocalEyePos, which gives the world-space
            // point the ray starts from.
            sb.AppendLine($"    Player eye pos:   ({player.Entity.Pos.X + player.Entity.LocalEyePos.X:F2}, {player.Entity.Pos.Y + player.Entity.LocalEyePos.Y:F2}, {player.Entity.Pos.Z + player.Entity.LocalEyePos.Z:F2})");
            if (sel.Position.dimension == 1)
            {
                sb.AppendLine("  Note: For mini-dim selections, FullPosition includes the +8192 X/Z");
                sb.AppendLine("  origin offset and the +32768 InternalY dim shift -- the ~8 km");
                sb.AppendLine("  delta you see vs. the player eye is the sub-finding 4 trap that");
                sb.AppendLine("  Shard C is patching. Shard A's only job is to populate the");
                sb.AppendLine("  selection correctly; downstream consumers must convert FullPosition");
                sb.AppendLine("  through the ship's pose if they care about world-space coords.");
            }

            return TestOutput.Success(sb.ToString());
        }
    }
}
