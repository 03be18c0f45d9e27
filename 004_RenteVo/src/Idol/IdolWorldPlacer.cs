using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    /// <summary>
    /// Materialises a tier-idol block at a world position: writes the native
    /// chiseledblock into the world, seeds its voxel data with the
    /// template's canonical geometry, and tags the BEBehaviorIdolTier
    /// behavior with the template and tier.
    /// </summary>
    public static class IdolWorldPlacer
    {
        /// <summary>
        /// Place an idol block at <paramref name="pos"/>. Returns true on
        /// success. The block is seeded with the template's voxels for the
        /// requested <paramref name="qualityTier"/>.
        /// </summary>
        public static bool PlaceIdolBlock(
            ICoreServerAPI sapi,
            IdolTemplate template,
            string qualityTier,
            BlockPos pos,
            System.Action<string, string> log = null)
        {
            // Failures go to the caller's log when one is given, and otherwise to the server log
            // as warnings.
            void Report(string tag, string message)
            {
                if (log != null) log(tag, message);
                else sapi.Logger.Warning($"[RenteVo][IdolWorldPlacer] {tag}: {message}");
            }

            var chiseledBlock = sapi.World.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (chiseledBlock == null)
            {
                Report("idol-place-fail", "could not resolve game:chiseledblock -- cannot place idol");
                return false;
            }

            // The message below assumes that this call already falls back to the master tier.
            var voxels = template.GetCanonicalVoxelsForTier(qualityTier);
            if (voxels == null || voxels.Length == 0)
            {
                Report("idol-place-fail", $"template '{template.TemplateId}' has no canonical voxels for " +
                    $"tier '{qualityTier}' AND no master-tier fallback -- " +
                    $"template shape is empty");
                return false;
            }

            // Palette comes from the template's RequiredMaterials.
            var blockIds = ResolveMaterialBlockIds(sapi, template);
            // Materials are resolved before any world change, so a failing template never touches
            // the block.
            if (blockIds == null || blockIds.Length == 0)
            {
                Report("idol-place-fail", "template '" + template.TemplateId + "' has no resolvable materials (RequiredMaterials may be empty or reference unknown block codes)");
                return false;
            }

            // The block entity is created as a side effect of SetBlock and has to be fetched
            // afterwards.
            sapi.World.BlockAccessor.SetBlock(chiseledBlock.BlockId, pos);
            var be = sapi.World.BlockAccessor.GetBlockEntity(pos);
            if (be is not BlockEntityMicroBlock beMicro)
            {
                // Roll back rather than leave a block without voxel data.
                sapi.World.BlockAccessor.SetBlock(0, pos);
                const string tag = "idol-place-fail";
                Report(tag, $"placed chiseledblock at ({pos.X},{pos.Y},{pos.Z}) but got " +
                    $"unexpected BE type: {be?.GetType().Name ?? "<null>"} -- rolled back to air");
                return false;
            }

            // Replace whatever voxel data the freshly-created BE has with the
            // template's canonical geometry.
            beMicro.VoxelCuboids.Clear();
            foreach (var it in voxels)
            {
                beMicro.VoxelCuboids.Add(it);
            }
            // Each cuboid's top-byte material indexes into this array, so its order follows
            // RequiredMaterials, with unresolved codes held as air (id 0).
            beMicro.BlockIds = blockIds;

            var displayName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
            var qualityTierLabel = IdolItem.FormatQualityTierPlain(qualityTier);
            beMicro.BlockName = qualityTierLabel + " " + displayName;

            var beHeh = beMicro.GetBehavior<BEBehaviorIdolTier>();
            if (beHeh != null)
            {
                beHeh.TemplateId = template.TemplateId;
                // Seed LastPopOffTier to the requested qualityTier.
                beHeh.LastPopOffTier = qualityTier;

                beHeh.RaiseActivated(Systems.IdolActivationReason.Placed);

                beHeh.ForceRelightAtPosition();
            }
            else
            {
                Report("idol-place-warn", $"placed idol at ({pos.X},{pos.Y},{pos.Z}) but the chiseled " +
                    "block has no BEBehaviorIdolTier attached -- pop-off and glow systems will not recognise this idol. Check that AttachIdolTierBehaviorToChiseledBlock ran in AssetsFinalize.");
            }

            // Passing true also redraws the mesh, and this happens even when the behavior is
            // missing.
            beMicro.MarkDirty(true);
            return true;
        }

        /// <summary>
        /// Resolve the template's RequiredMaterials to block IDs. Codes that
        /// do not resolve are logged and kept as air (id 0); returns null if none resolve.
        /// </summary>
        private static int[] ResolveMaterialBlockIds(ICoreServerAPI sapi, IdolTemplate template)
        {
            if (template.RequiredMaterials == null || template.RequiredMaterials.Length == 0)
            {
                return null;
            }

            var ids = new System.Collections.Generic.List<int>(template.RequiredMaterials.Length);
            int resolved = 0;
            foreach (var mat in template.RequiredMaterials)
            {
                // A code with no domain is resolved by AssetLocation's default domain rules.
                var b = sapi.World.GetBlock(new AssetLocation(mat));
                ids.Add(b?.BlockId ?? 0);
                if (b != null) resolved++;
                else sapi.Logger.Warning(
                    $"[RenteVo][IdolWorldPlacer] Could not resolve " +
                    $"material code '{mat}' to block ID (template " +
                    $"'{template.TemplateId}').");
            }

            // Unresolved codes keep their slot, so cuboid material indices still line up with
            // RequiredMaterials.
            return resolved > 0 ? ids.ToArray() : null;
        }
    }
}
