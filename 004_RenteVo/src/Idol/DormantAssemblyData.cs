/*
 * Saves a multiblock assembly's per-cell chiseled voxel data into an item stack's attributes and
 * reads it back. It also finds and repairs the anchor of a dormant multiblock that is placed in
 * the world. BuildConsolidatedDrop reads each roster cell through ReadAssemblyCanonical, which
 * calls ReadCell and undoes the placement rotation, resolves the block to drop, and writes the
 * segments with Stash; TryRead reverses Stash. ResolveAssemblyValidated first trusts the anchor's
 * stored roster. If that fails, it tries all four rotations of the manifest layout around the
 * calling cell and rewrites every member's anchor state when one rotation matches.
 * TearDownAssembly clears the roster's cells to block id 0, optionally sparing one cell.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    public static class DormantAssemblyData
    {
        /// <summary>
        /// The count key bounds the read: segments sit at indices 0 to count-1, and TryRead never
        /// looks past the count.
        /// </summary>
        private const string KEY_COUNT = "raMbSegCount";
        /// <summary>
        /// Per-segment keys are built from the index, so segment 2's offset is stored under
        /// raMbSeg2Off; Stash and TryRead must use these same builders.
        /// </summary>
        private static string OffKey(int i) => "raMbSeg" + i + "Off";
        private static string CubKey(int i) => "raMbSeg" + i + "Cub";
        private static string MatKey(int i) => "raMbSeg" + i + "Mat";
        private static string SubKey(int i) => "raMbSeg" + i + "Sub";

        /// <summary>
        /// Writes the count first, then four keys for each segment. A null stack, null attributes
        /// or a null list writes nothing. Keys left by an earlier, longer stash are not removed,
        /// but TryRead ignores them because of the new count.
        /// </summary>
        public static void Stash(ItemStack stack, IReadOnlyList<DormantSegment> segments)
        {
            if (stack?.Attributes == null || segments == null) return;
            var attrs = stack.Attributes;
            attrs.SetInt(KEY_COUNT, segments.Count);
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                attrs[OffKey(i)] = new IntArrayAttribute(new[] { s.Dx, s.Dy, s.Dz });
                // The uint cuboids are stored bit-for-bit as an int array through UintToInt, and
                // TryRead recovers them with AsUint.
                attrs[CubKey(i)] = new IntArrayAttribute(UintToInt(s.Cuboids));
                attrs[MatKey(i)] = new StringArrayAttribute(s.MaterialCodes ?? Array.Empty<string>());
                attrs.SetString(SubKey(i), s.SubcomponentId ?? "");
            }
        }

        /// <summary>
        /// Returns null when there is no count or the count is zero or less. It also returns null,
        /// not a partial list, when any segment lacks cuboids or has an offset shorter than three
        /// values. Missing materials become an empty array and a missing subcomponent id becomes
        /// "".
        /// </summary>
        public static List<DormantSegment> TryRead(ItemStack stack)
        {
            if (stack?.Attributes == null) return null;
            int count = stack.Attributes.GetInt(KEY_COUNT, 0);
            if (count <= 0) return null;

            var attrs = stack.Attributes;
            var list = new List<DormantSegment>(count);
            for (int i = 0; i < count; i++)
            {
                int[] off = (attrs[OffKey(i)] as IntArrayAttribute)?.value;
                uint[] cub = (attrs[CubKey(i)] as IntArrayAttribute)?.AsUint;
                if (off == null || off.Length < 3 || cub == null) return null;
                string[] mats = (attrs[MatKey(i)] as StringArrayAttribute)?.value ?? Array.Empty<string>();
                list.Add(new DormantSegment
                {
                    Dx = off[0],
                    Dy = off[1],
                    Dz = off[2],
                    Cuboids = cub,
                    MaterialCodes = mats,
                    SubcomponentId = attrs.GetString(SubKey(i), "") ?? ""
                });
            }

            return list;
        }

        /// <summary>
        /// Returns null unless the cell holds a microblock entity with cuboids. The offset is the
        /// cell minus the anchor, so anchor (10,64,20) and cell (11,64,19) give (1,0,-1).
        /// </summary>
        public static DormantSegment ReadCell(IWorldAccessor world, BlockPos anchorPos, BlockPos cellPos, string subcomponentId)
        {
            if (world == null || anchorPos == null || cellPos == null) return null;
            var micro = world.BlockAccessor.GetBlockEntity(cellPos) as BlockEntityMicroBlock;
            if (micro == null || micro.VoxelCuboids == null) return null;

            uint[] cuboids = micro.VoxelCuboids.ToArray();
            int[] blockIds = micro.BlockIds ?? Array.Empty<int>();
            string[] mats = new string[blockIds.Length];
            for (int b = 0; b < blockIds.Length; b++)
                mats[b] = world.GetBlock(blockIds[b])?.Code?.ToString() ?? "game:rock-granite";

            return new DormantSegment
            {
                Dx = cellPos.X - anchorPos.X,
                Dy = cellPos.Y - anchorPos.Y,
                Dz = cellPos.Z - anchorPos.Z,
                Cuboids = cuboids,
                MaterialCodes = mats,
                SubcomponentId = subcomponentId ?? ""
            };
        }

        /// <summary>
        /// An anchor returns itself. Otherwise the member behavior at AnchorPos is returned, or
        /// null when there is no pointer or no behavior. The multiblock id is not checked here;
        /// callers compare it.
        /// </summary>
        public static BEBehaviorDormantMultiblockMember ResolveAnchorMember(IWorldAccessor world, BEBehaviorDormantMultiblockMember member)
        {
            if (world == null || member == null) return null;
            if (member.IsAnchor) return member;
            if (member.AnchorPos == null) return null;
            return world.BlockAccessor.GetBlockEntity(member.AnchorPos)?.GetBehavior<BEBehaviorDormantMultiblockMember>();
        }

        /// <summary>
        /// The &amp; 3 keeps the inverse rotation in 0 to 3, so q=0 maps to 0 rather than 4, and
        /// q=1 maps to 3.
        /// </summary>
        public static (int dx, int dz) RotatePlacementOffset(int dx, int dz, int q)
        {
            // Forward transform of a placement-candidate offset by rotation q.
            // Equivalent integer rotation: CanonicalOffsetToWorld(dx, dz, 4 - q).
            return MultiblockIdolValidator.CanonicalOffsetToWorld(dx, dz, (4 - q) & 3);
        }

        // Forward (unflipped) transform of an arbitrary fractional offset by rotation q.
        public static (float dx, float dz) RotatePlacementOffsetF(float dx, float dz, int q)
        {
            // Normalizes any integer rotation, so q=-1 gives ((-1 % 4) + 4) % 4 = 3 and q=5 gives
            // 1.
            int qq = ((q % 4) + 4) % 4;
            switch (qq)
            {
                case 0: return (dx, dz);
                // One quarter turn maps (1,0) to (0,1), and applying it twice gives case 2's
                // negation.
                case 1: return (-dz, dx);
                case 2: return (-dx, -dz);
                case 3: return (dz, -dx);
                // qq is always 0 to 3, so this branch only satisfies the requirement that every
                // path returns.
                default: return (dx, dz);
            }
        }

        /// <summary>
        /// The fast path returns the stored anchor with no writes when four things hold: it has the
        /// same multiblock id (ignoring case), its roster includes this cell, the roster is
        /// non-empty, and every roster cell is still a live member of that id. Otherwise the
        /// assembly is rebuilt from the manifest.
        /// </summary>
        public static BEBehaviorDormantMultiblockMember ResolveAssemblyValidated(IWorldAccessor world, BEBehaviorDormantMultiblockMember member)
        {
            if (world == null || member == null || !member.IsMember) return null;

            var selfPos = member.Blockentity?.Pos;
            if (selfPos == null) return null;

            var resolvedAnchor = ResolveAnchorMember(world, member);
            if (resolvedAnchor != null
                && resolvedAnchor.IsMember
                && string.Equals(resolvedAnchor.MultiblockId, member.MultiblockId, StringComparison.OrdinalIgnoreCase))
            {
                var anchorPositions = resolvedAnchor.GetMemberPositions();
                if (anchorPositions != null
                    && anchorPositions.Count > 0
                    && ContainsPos(anchorPositions, selfPos)
                    && AllCellsAreLiveMembers(world, anchorPositions, member.MultiblockId))
                {
                    return resolvedAnchor;
                }
            }

            var manifest = RenteVoModSystem.MultiblockManifests?.Get(member.MultiblockId);
            var selfSpec = manifest?.GetSubcomponent(member.SubcomponentId);
            // The manifest entry for this member's own subcomponent is needed, because its offset
            // is what locates the anchor.
            if (manifest == null || selfSpec == null) return null;

            // Rotations are tried in order 0 to 3, and the first one whose every slot matches
            // wins.
            for (int q = 0; q < 4; q++)
            {
                var (selfRx, selfRz) = RotatePlacementOffset(selfSpec.Dx, selfSpec.Dz, q);
                // The candidate anchor is this cell minus its rotated offset. For example, self at
                // (100,64,50) with a rotated offset of (2,1) and Dy 0 gives (98,64,49).
                var candidateAnchor = new BlockPos(selfPos.X - selfRx, selfPos.Y - selfSpec.Dy, selfPos.Z - selfRz, selfPos.dimension);

                var scratch = new List<BlockPos>(manifest.Subcomponents.Count);
                BEBehaviorDormantMultiblockMember anchorMember = null;
                bool ok = true;

                foreach (var spec in manifest.Subcomponents)
                {
                    var (rx, rz) = RotatePlacementOffset(spec.Dx, spec.Dz, q);
                    var posP = new BlockPos(candidateAnchor.X + rx, candidateAnchor.Y + spec.Dy, candidateAnchor.Z + rz, candidateAnchor.dimension);
                    var beP = world.BlockAccessor.GetBlockEntity(posP)?.GetBehavior<BEBehaviorDormantMultiblockMember>();

                    // A slot must hold a member with the same multiblock id and the expected
                    // subcomponent id, both compared ignoring case. The first mismatch abandons
                    // this rotation.
                    if (beP == null
                        || !beP.IsMember
                        || !string.Equals(beP.MultiblockId, member.MultiblockId, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(beP.SubcomponentId, spec.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        ok = false;
                        break;
                    }

                    scratch.Add(posP);
                    // The subcomponent at offset (0,0,0) is the anchor. If the manifest has none,
                    // no rotation can succeed and null is returned.
                    if (spec.Dx == 0 && spec.Dy == 0 && spec.Dz == 0) anchorMember = beP;
                }

                if (ok && anchorMember != null)
                {
                    // Heal every live member's anchor pointer + PlacementRotation + IsAnchor, then
                    // stamp the canonical roster once on the resolved anchor.
                    foreach (var pos in scratch)
                    {
                        var be = world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDormantMultiblockMember>();
                        if (be == null) continue;
                        // Copy gives each member its own BlockPos instance, so later changes to
                        // one do not affect another.
                        be.AnchorPos = candidateAnchor.Copy();
                        be.PlacementRotation = q;
                        be.IsAnchor = (be == anchorMember);
                        be.Blockentity.MarkDirty(false, null);
                    }

                    // Only the anchor stores the roster, in manifest order, which makes the fast
                    // path succeed on the next call.
                    anchorMember.SetMemberPositions(scratch);
                    return anchorMember;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear scan that compares with BlockPos.Equals.
        /// </summary>
        private static bool ContainsPos(IReadOnlyList<BlockPos> list, BlockPos pos)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Equals(pos)) return true;
            return false;
        }

        /// <summary>
        /// Checks only presence, membership and multiblock id, not subcomponent ids. An empty list
        /// returns true, which is why the caller also requires a non-zero count.
        /// </summary>
        private static bool AllCellsAreLiveMembers(IWorldAccessor world, IReadOnlyList<BlockPos> positions, string multiblockId)
        {
            foreach (var pos in positions)
            {
                var be = world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDormantMultiblockMember>();
                if (be == null || !be.IsMember || !string.Equals(be.MultiblockId, multiblockId, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        public static ItemStack BuildConsolidatedDrop(IWorldAccessor world, BEBehaviorDormantMultiblockMember anchorMember)
        {
            if (world == null || anchorMember == null) return null;
            var anchorPos = anchorMember.Blockentity?.Pos;
            if (anchorPos == null) return null;

            var positions = anchorMember.GetMemberPositions();
            // With no roster, the anchor cell alone is read.
            IReadOnlyList<BlockPos> cellList = (positions != null && positions.Count > 0) ? positions : new[] { anchorPos };
            var segments = ReadAssemblyCanonical(world, anchorMember, anchorPos, cellList);
            // Null is returned when no cell yields a segment or no dormant block resolves, so the
            // caller gets no partial drop.
            if (segments == null || segments.Count == 0) return null;

            var block = ResolveDormantBlock(world, anchorMember.MultiblockId);
            if (block == null) return null;

            var stack = new ItemStack(block, 1);
            stack.Attributes.SetString("multiblockTemplateId", anchorMember.MultiblockId);
            stack.Attributes.SetString("multiblockState", "dormant");
            Stash(stack, segments);
            return stack;
        }

        /// <summary>
        /// Converts world-space cells back to the canonical unrotated layout by applying the
        /// inverse rotation to cuboids and offsets; placement rotation 1 is undone with inv 3.
        /// Cells with no microblock are skipped, so the list can be shorter than cells. Cells with
        /// no member behavior get an empty subcomponent id.
        /// </summary>
        public static List<DormantSegment> ReadAssemblyCanonical(IWorldAccessor world, BEBehaviorDormantMultiblockMember anchorMember, BlockPos anchorPos, IReadOnlyList<BlockPos> cells)
        {
            if (world == null || anchorMember == null || anchorPos == null || cells == null || cells.Count == 0) return null;

            int q = anchorMember.PlacementRotation & 3;
            int inv = (4 - q) & 3;

            var list = new List<DormantSegment>(cells.Count);
            foreach (var cellPos in cells)
            {
                var beCell = world.BlockAccessor.GetBlockEntity(cellPos)?.GetBehavior<BEBehaviorDormantMultiblockMember>();
                string subId = beCell?.SubcomponentId ?? "";
                var seg = ReadCell(world, anchorPos, cellPos, subId);
                if (seg != null)
                {
                    if (inv != 0)
                    {
                        seg.Cuboids = IdolValidator.RotateCuboidsY(seg.Cuboids, inv);
                        var (rx, rz) = RotatePlacementOffset(seg.Dx, seg.Dz, inv);
                        seg.Dx = rx;
                        seg.Dz = rz;
                    }
                    list.Add(seg);
                }
            }

            return list;
        }

        /// <summary>
        /// Only cells in the anchor's roster are cleared, and nothing happens without a roster.
        /// skipPos lets the caller leave one cell untouched.
        /// </summary>
        public static void TearDownAssembly(IWorldAccessor world, BEBehaviorDormantMultiblockMember anchorMember, BlockPos skipPos)
        {
            if (world == null || anchorMember == null) return;
            var positions = anchorMember.GetMemberPositions();
            if (positions == null) return;

            foreach (var pos in positions)
            {
                if (skipPos != null && pos.Equals(skipPos)) continue;
                world.BlockAccessor.SetBlock(0, pos);
            }
        }

        /// <summary>
        /// The manifest's DormantItemCode is used first, then the naming convention, and null is
        /// returned when neither gives a code.
        /// </summary>
        private static Block ResolveDormantBlock(IWorldAccessor world, string multiblockId)
        {
            if (string.IsNullOrEmpty(multiblockId)) return null;
            var manifest = RenteVoModSystem.MultiblockManifests?.Get(multiblockId);
            string code = manifest?.DormantItemCode;
            if (string.IsNullOrEmpty(code)) code = ConventionDormantCode(multiblockId);
            if (string.IsNullOrEmpty(code)) return null;
            return world.GetBlock(new AssetLocation(code));
        }

        private static string ConventionDormantCode(string multiblockId)
        {
            // Checked in this order with case-sensitive Contains, so an id containing both "wheel"
            // and "sail" resolves to the wheel block.
            if (multiblockId.Contains("wheel")) return "rentevo:shipwright-dormant-wheel";
            if (multiblockId.Contains("sail")) return "rentevo:shipwright-dormant-sails";
            if (multiblockId.Contains("oar")) return "rentevo:shipwright-dormant-oars";
            return null;
        }

        private static int[] UintToInt(uint[] src)
        {
            if (src == null) return Array.Empty<int>();
            int[] dst = new int[src.Length];
            // The unchecked cast keeps the bit pattern, so 0xFFFFFFFF becomes -1 and converts back
            // unchanged.
            for (int i = 0; i < src.Length; i++) dst[i] = unchecked((int)src[i]);
            return dst;
        }
    }
}
