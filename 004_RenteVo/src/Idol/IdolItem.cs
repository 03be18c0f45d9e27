using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using RenteVo.Systems;

namespace RenteVo.Idol;

/// <summary>
/// An Idol stone: a chiseled shape carried as a handheld item. The item's
/// <see cref="ItemStack.Attributes"/> carry the voxel payload (<c>cuboids</c>),
/// material block IDs (<c>materials</c>), and metadata (<c>idolTemplateId</c>,
/// <c>idolQualityTier</c>).
///
/// Held interaction places a <c>game:chiseledblock</c> built from that
/// snapshot via <c>SetBlock</c> + <c>VoxelCuboids</c>.
/// </summary>
public class IdolItem : Item
{
    #region Attribute Keys

    public const string ATTR_TEMPLATE_ID = "idolTemplateId";
    public const string ATTR_QUALITY_TIER = "idolQualityTier";
    public const string ATTR_CUBOIDS = "cuboids";
    public const string ATTR_MATERIALS = "materials";

    /// <summary>
    /// Battle-totem charge, seeded from the configured maximum when the stack is created.
    /// </summary>
    public const string ATTR_TOTEM_CHARGE = "totemCharge";

    /// <summary>Shipyard corner totem: bool - true when the idol is charged.</summary>
    public const string ATTR_SHIPYARD_CHARGED = "shipyardCharged";

    /// <summary>Template id of the shipyard corner totem.</summary>
    public const string TEMPLATE_ID_SHIPYARD_CORNER = "shipyard-corner-totem";

    #endregion

    #region Idol collection event

    /// <summary>
    /// Fired on the server whenever a player picks an Idol stack up.
    /// </summary>
    public static event Action<IServerPlayer, ItemStack> OnIdolCollected;

    /// <summary>
    /// Runs the base handling first, then raises the collection event only on the server and only
    /// when the collecting entity is a player. Client calls and non-player pickups return early
    /// without notifying subscribers.
    /// </summary>
    public override void OnCollected(ItemStack stack, Entity entity)
    {
        base.OnCollected(stack, entity);
        if (stack == null) return;
        if (entity?.World?.Side != EnumAppSide.Server) return;

        var player = (entity as EntityPlayer)?.Player as IServerPlayer;
        if (player == null) return;

        // Subscriber exceptions are caught and logged as a warning, so a failing listener cannot
        // abort the pickup or stop later code in this call.
        try
        {
            OnIdolCollected?.Invoke(player, stack);
        }
        catch (Exception ex)
        {
            (entity.World.Api as ICoreServerAPI)?.Logger?.Warning(
                $"[RenteVo] IdolItem.OnIdolCollected subscriber threw: {ex.Message}");
        }
    }

    #endregion

    #region Durability display

    /// <summary>Show the damage bar for battle totems and shipyard idols.</summary>
    public override bool ShouldDisplayItemDamage(ItemStack itemstack)
    {
        // Either totem marker shows the bar whatever its value, so a shipyard idol still shows it
        // while its charged flag is false.
        if (itemstack == null) return base.ShouldDisplayItemDamage(itemstack);
        if (itemstack.Attributes?.HasAttribute(ATTR_TOTEM_CHARGE) == true) return true;
        if (itemstack.Attributes?.HasAttribute(ATTR_SHIPYARD_CHARGED) == true) return true;
        return base.ShouldDisplayItemDamage(itemstack);
    }

    #endregion

    #region Item Rendering

    /// <summary>
    /// Render the item with the mesh from MicroBlockModelCache.
    /// </summary>
    public override void OnBeforeRender(
        ICoreClientAPI capi,
        ItemStack itemstack,
        EnumItemRenderTarget target,
        ref ItemRenderInfo renderinfo)
    {
        // When the cache system is missing or returns no mesh, the item keeps its default model;
        // the base call still runs in every case.
        var microModelCache = capi.ModLoader.GetModSystem<MicroBlockModelCache>(true);
        if (microModelCache != null)
        {
            var meshRef = microModelCache.GetOrCreateMeshRef(itemstack);
            if (meshRef != null)
            {
                renderinfo.ModelRef = meshRef;
            }
        }

        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
    }

    #endregion

    #region Hover Info

    /// <summary>
    /// Show quality tier and effect description in the item hover tooltip.
    /// </summary>
    public override void GetHeldItemInfo(
        ItemSlot inSlot,
        StringBuilder dsc,
        IWorldAccessor world,
        bool withDebugInfo)
    {
        // The base tooltip must be written before the durability line below can be found and
        // rewritten.
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

        // Battle totems: replace the vanilla durability line with the totem charge line.
        var templateId = inSlot.Itemstack?.Attributes?.GetString(ATTR_TEMPLATE_ID);
        if (!string.IsNullOrEmpty(templateId))
        {
            var tpl = RenteVoModSystem.IdolTemplates?.Get(templateId);
            if (tpl != null && tpl.IsBattleTotem)
            {
                int maxDur = GetMaxDurability(inSlot.Itemstack);
                int curDur = GetRemainingDurability(inSlot.Itemstack);
                // The replacement matches only when this string is identical to the line the base
                // wrote. If the base text or its numbers differ, Replace changes nothing and the
                // vanilla line stays.
                string vanillaKey = Lang.Get("Durability: {0} / {1}", curDur, maxDur);
                string customKey = Lang.Get("rentevo:totem-charge-display", curDur, maxDur);
                dsc.Replace(vanillaKey, customKey);
            }
        }

        // This checks for the presence of the key, not its value, so an uncharged shipyard idol
        // also has its durability line swapped for the uncharged text.
        if (inSlot.Itemstack?.Attributes?.HasAttribute(ATTR_SHIPYARD_CHARGED) == true)
        {
            int maxDur = GetMaxDurability(inSlot.Itemstack);
            int curDur = GetRemainingDurability(inSlot.Itemstack);
            string vanillaKey = Lang.Get("Durability: {0} / {1}", curDur, maxDur);
            bool charged = inSlot.Itemstack.Attributes.GetBool(ATTR_SHIPYARD_CHARGED, false);
            string extraKey = charged
                ? Lang.Get("rentevo:shipyard-idol-charged")
                : Lang.Get("rentevo:shipyard-idol-uncharged");
            dsc.Replace(vanillaKey, extraKey);
        }

        string tier = inSlot.Itemstack?.Attributes?.GetString(ATTR_QUALITY_TIER);

        // Show template info
        if (!string.IsNullOrEmpty(templateId))
        {
            var info = RenteVoModSystem.IdolTemplates?.Get(templateId);
            if (info != null)
            {
                // A missing translation falls back to the raw template id, so the tooltip never
                // shows an empty name.
                string displayName = Lang.GetIfExists(info.DisplayNameLangKey) ?? info.TemplateId;
                // An absent tier prints as "Unknown" ahead of the name, for example "Unknown Fire
                // Temple Basin".
                string tierDisplay = FormatQualityTierPlain(tier);
                dsc.AppendLine($"\n{tierDisplay} {displayName}");

                // Show effect radius
                if (!string.IsNullOrEmpty(tier))
                {
                    // The radius line is left out when no tier is set or the template reports a
                    // radius of zero or less.
                    float radius = info.GetEffectRadius(tier);
                    if (radius > 0)
                    {
                        dsc.AppendLine(Lang.Get("rentevo:idol-effect-radius", radius));
                    }
                }

                // Show ritual association
                if (!string.IsNullOrEmpty(info.RitualAssociation))
                {
                    dsc.AppendLine(Lang.Get(
                        "rentevo:idol-ritual-association", info.RitualAssociation));
                }
            }
        }

        // Debug info
        if (withDebugInfo && !string.IsNullOrEmpty(templateId))
        {
            dsc.AppendLine($"\n[Debug] Template: {templateId}, Tier: {tier}");
        }
    }

    /// <summary>
    /// Override the item tooltip name to include the quality tier prefix.
    /// e.g. "Practiced Fire Temple Basin"
    /// </summary>
    public override string GetHeldItemName(ItemStack itemStack)
    {
        // Stacks without a template id, or whose id is not in the registry, keep the base item
        // name.
        string templateId = itemStack?.Attributes?.GetString(ATTR_TEMPLATE_ID);
        string tier = itemStack?.Attributes?.GetString(ATTR_QUALITY_TIER);

        if (!string.IsNullOrEmpty(templateId))
        {
            var info = RenteVoModSystem.IdolTemplates?.Get(templateId);
            if (info != null)
            {
                string displayName = Lang.GetIfExists(info.DisplayNameLangKey)
                    ?? info.TemplateId;
                string tierDisplay = FormatQualityTierPlain(tier);
                return $"{tierDisplay} {displayName}";
            }
        }

        return base.GetHeldItemName(itemStack);
    }

    /// <summary>
    /// Prevent Idol stacks with different template IDs, quality tiers, or voxel
    /// data from merging.
    /// </summary>
    public override int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority)
    {
        // Two stacks that both lack an id and a tier compare equal here, because two nulls are
        // equal.
        string sinkId = sinkStack?.Attributes?.GetString(ATTR_TEMPLATE_ID);
        string sourceId = sourceStack?.Attributes?.GetString(ATTR_TEMPLATE_ID);
        string sinkTier = sinkStack?.Attributes?.GetString(ATTR_QUALITY_TIER);
        string sourceTier = sourceStack?.Attributes?.GetString(ATTR_QUALITY_TIER);
        // Template and tier must match exactly. The comparison is case-sensitive, so "Novice" and
        // "novice" never merge.
        if (sinkId != sourceId || sinkTier != sourceTier) return 0;
        // Also prevent merging if voxel data (shrunk shape) differs.
        // Two stacks can share template/tier but have different shapes.
        if (!IntArrayAttrsEqual(sinkStack, sourceStack, ATTR_CUBOIDS)) return 0;
        if (!IntArrayAttrsEqual(sinkStack, sourceStack, ATTR_MATERIALS)) return 0;
        return base.GetMergableQuantity(sinkStack, sourceStack, priority);
    }

    /// <summary>
    /// Two missing arrays count as equal, but one missing and one present do not. Matching arrays
    /// must have the same length and the same values in order.
    /// </summary>
    private static bool IntArrayAttrsEqual(ItemStack a, ItemStack b, string key)
    {
        int[] va = (a?.Attributes?[key] as IntArrayAttribute)?.value;
        int[] vb = (b?.Attributes?[key] as IntArrayAttribute)?.value;
        if (va == null && vb == null) return true;
        if (va == null || vb == null) return false;
        if (va.Length != vb.Length) return false;
        for (int i = 0; i < va.Length; i++)
            if (va[i] != vb[i]) return false;
        return true;
    }

    #endregion

    #region Quality Tier Display

    /// <summary>Tier label for display.</summary>
    public static string FormatQualityTier(string tier)
    {
        // Unlisted tiers are shown with only the first letter upper-cased, so "devoted" becomes
        // "Devoted".
        return tier switch
        {
            "novice" => "Novice",
            "practiced" => "Practiced",
            "skilled" => "Skilled",
            "master" => "Master",
            _ => string.IsNullOrEmpty(tier) ? "Unknown"
                : $"{char.ToUpper(tier[0])}{tier.Substring(1)}"
        };
    }

    /// <summary>Plain-text tier label.</summary>
    public static string FormatQualityTierPlain(string tier)
    {
        // Gives the same result as FormatQualityTier for every input.
        return tier switch
        {
            "novice" => "Novice",
            "practiced" => "Practiced",
            "skilled" => "Skilled",
            "master" => "Master",
            _ => string.IsNullOrEmpty(tier) ? "Unknown"
                : $"{char.ToUpper(tier[0])}{tier.Substring(1)}"
        };
    }

    #endregion

    #region Factory Methods

    /// <summary>
    /// Create an Idol ItemStack from a template with specific quality tier.
    /// </summary>
    /// <param name="api">Core API.</param>
    /// <param name="template">The Idol template.</param>
    /// <param name="qualityTier">Quality tier string.</param>
    /// <param name="materialBlockIds">Resolved block IDs for materials.</param>
    /// <param name="stackSize">Stack size (1 for Idols).</param>
    /// <param name="actualVoxels">Actual shape; the template's canonical shape when null.</param>
    /// <returns>ItemStack with idol attributes set.</returns>
    public static ItemStack CreateIdolStack(
        ICoreAPI api,
        IdolTemplate template,
        string qualityTier,
        int[] materialBlockIds,
        int stackSize = 1,
        uint[]? actualVoxels = null)
    {
        // Returns null when the idol item is not registered, so callers must null-check the
        // result.
        var itemClass = api.World.GetItem(
            new AssetLocation("rentevo", "idol"));
        if (itemClass == null) return null;

        var stack = new ItemStack(itemClass, stackSize);
        stack.Attributes.SetString(ATTR_TEMPLATE_ID, template.TemplateId);
        stack.Attributes.SetString(ATTR_QUALITY_TIER, qualityTier);

        // Store the actual shape, falling back to the catalog default.
        uint[] voxels = actualVoxels ?? template.GetCanonicalVoxelsForTier(qualityTier);
        // Each uint is stored as an int bit for bit, because attributes hold int arrays.
        // GetCuboidsFromStack casts the values back. For example, 0xFFFFFFFF is stored as -1.
        var intVoxels = new int[voxels.Length];
        for (int i = 0; i < voxels.Length; i++) intVoxels[i] = (int)voxels[i];
        stack.Attributes[ATTR_CUBOIDS] = new IntArrayAttribute(intVoxels);
        // The material array is stored as passed and is not validated. An empty array makes
        // placement fall back to the template's materials.
        stack.Attributes[ATTR_MATERIALS] = new IntArrayAttribute(materialBlockIds);

        // Seed full charge for battle totems from the configured cap.
        if (template.IsBattleTotem)
        {
            // A new totem starts at the configured maximum charge.
            stack.Attributes.SetFloat(
                ATTR_TOTEM_CHARGE,
                RenteVoModSystem.Config.TotemMaxCharge);
        }

        if (template.TemplateId == TEMPLATE_ID_SHIPYARD_CORNER)
        {
            // A shipyard corner idol is always created uncharged. The key is also what turns on
            // its damage bar and tooltip line.
            stack.Attributes.SetBool(ATTR_SHIPYARD_CHARGED, false);
        }

        return stack;
    }

    #endregion

    #region Placement

    /// <summary>
    /// Place the Idol as a chiseled block on the targeted face. Default handling
    /// is suppressed once the targeted position is accepted.
    /// </summary>
    public override void OnHeldInteractStart(
        ItemSlot slot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        EntitySelection entitySel,
        bool firstEvent,
        ref EnumHandHandling handling)
    {
        // Only a block target triggers placement; any other use keeps the default item behaviour.
        if (blockSel == null)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }
        // The client cancels the default action without placing anything. The server does the
        // placement, so both sides suppress the default action.
        if (api.Side != EnumAppSide.Server)
        {
            // Client-side: suppress vanilla placement, server does real work.
            handling = EnumHandHandling.PreventDefault;
            return;
        }

        // 1. Resolve template from item attributes.
        string templateId = slot.Itemstack?.Attributes?.GetString(ATTR_TEMPLATE_ID);
        string qualityTier = slot.Itemstack?.Attributes?.GetString(ATTR_QUALITY_TIER);

        if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(qualityTier))
        {
            api.Logger.Warning("[RenteVo] IdolItem held interaction: missing template or quality attributes.");
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }

        var template = RenteVoModSystem.IdolTemplates?.Get(templateId);
        if (template == null)
        {
            api.Logger.Warning(
                $"[RenteVo] IdolItem placement: template '{templateId}' not found in registry. " +
                "Item may be from an older mod version.");
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }

        // 2. Determine placement position.
        var placePos = blockSel.Position.AddCopy(blockSel.Face);

        // Check the placement position is air or replaceable.
        var existingBlock = api.World.BlockAccessor.GetBlock(placePos);
        // Only air (id 0) or a replaceable block can be overwritten. Any other block returns to
        // the default handling without using up the idol.
        if (existingBlock.Id != 0 && !existingBlock.IsReplacableBy(api.World.GetBlock(new AssetLocation("game", "chiseledblock"))))
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }

        // 3. Place the chiseled block with stored shape + materials.
        if (PlaceAsChiseledBlock(slot, placePos, template, qualityTier, byEntity))
        {
            // Consume one idol item.
            slot.Itemstack.StackSize--;
            // One idol is removed per successful placement. An emptied slot is cleared to null
            // rather than left holding a zero-size stack.
            if (slot.Itemstack.StackSize <= 0)
            {
                slot.Itemstack = null;
            }
            slot.MarkDirty();
        }
        // Suppress default handling.
        handling = EnumHandHandling.PreventDefault;
    }

    /// <summary>
    /// Place the chiseled block with the Idol's stored shape and materials.
    /// </summary>
    private bool PlaceAsChiseledBlock(
        ItemSlot slot,
        BlockPos placePos,
        IdolTemplate template,
        string qualityTier,
        EntityAgent byEntity)
    {
        // Server-side write.
        if (api is not ICoreServerAPI)
        {
            return false;
        }

        // Resolve the chiseledblock block ID (game:chiseledblock — NOT microblock).
        var chiseledBlock = api.World.GetBlock(new AssetLocation("game", "chiseledblock"));
        if (chiseledBlock == null)
        {
            api.Logger.Error("[RenteVo] Cannot find game:chiseledblock for idol placement.");
            return false;
        }

        // Extract stored cuboids — fallback to catalog default if not stored.
        uint[] cuboids = GetCuboidsFromStack(slot.Itemstack)
            ?? template.GetCanonicalVoxelsForTier(qualityTier);

        // Extract stored material block IDs — fallback to template materials if not stored.
        int[] materialBlockIds = GetMaterialBlockIds(slot.Itemstack, template);
        if (materialBlockIds == null || materialBlockIds.Length == 0)
        {
            api.Logger.Warning("[RenteVo] Could not resolve material block IDs for idol placement.");
            return false;
        }

        // Place as a real chiseledblock first.
        api.World.BlockAccessor.SetBlock(chiseledBlock.BlockId, placePos);

        // Get the BlockEntityMicroBlock that VS creates on SetBlock.
        var be = api.World.BlockAccessor.GetBlockEntity(placePos) as BlockEntityMicroBlock;
        if (be == null)
        {
            // An unexpected block entity type sets the position back to air, so no half-built
            // block is left behind.
            api.World.BlockAccessor.SetBlock(0, placePos);
            api.Logger.Error("[RenteVo] Placed chiseledblock but got wrong BE type -- rolled back to air.");
            return false;
        }

        // Write stored shape into the BE.
        be.VoxelCuboids.Clear();
        foreach (uint cuboid in cuboids)
            be.VoxelCuboids.Add(cuboid);

        be.BlockIds = materialBlockIds;

        // Set AvailMaterialQuantities so the chisel knows how many voxels of each material exist.
        if (be is BlockEntityChisel chiselBe)
        {
            chiselBe.AvailMaterialQuantities = new ushort[materialBlockIds.Length];
            var cmat = new CuboidWithMaterial();
            foreach (uint cuboid in cuboids)
            {
                // Cuboids whose material index falls outside the material array are skipped when
                // counting.
                BlockEntityMicroBlock.FromUint(cuboid, cmat);
                if (cmat.Material < materialBlockIds.Length)
                {
                    // The sum is capped at 65535 so it fits in a ushort. For example, 65000 + 1000
                    // gives 65535 rather than wrapping around.
                    chiselBe.AvailMaterialQuantities[cmat.Material] =
                        (ushort)Math.Min(65535, chiselBe.AvailMaterialQuantities[cmat.Material] + cmat.SizeXYZ);
                }
            }
            // Floor each material quantity at 4096.
            for (int i = 0; i < chiselBe.AvailMaterialQuantities.Length; i++)
                chiselBe.AvailMaterialQuantities[i] = Math.Max(chiselBe.AvailMaterialQuantities[i], (ushort)4096);
        }

        // Display name = tier label + template name.
        string tplName = Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
        string tierLabel = FormatQualityTierPlain(qualityTier);
        be.BlockName = $"{tierLabel} {tplName}";

        // Record template and tier on the block's tier behavior.
        var tierBehavior = be.GetBehavior<RenteVo.Idol.BEBehaviorIdolTier>();
        if (tierBehavior != null)
        {
            tierBehavior.TemplateId = template.TemplateId;
            tierBehavior.LastPopOffTier = qualityTier;

            // Battle totems: stamp totem type, max charge and placer onto the
            // placed chiseled block.
            if (template.IsBattleTotem && !string.IsNullOrEmpty(template.TotemTypeId))
            {
                var totemBehavior = be.GetBehavior<RenteVo.Totem.BEBehaviorTotem>();
                if (totemBehavior != null)
                {
                    var cfg = RenteVoModSystem.Config;
                    // With no player placing it, the placer uid is an empty string.
                    string playerUid = (byEntity as Vintagestory.API.Common.EntityPlayer)?.PlayerUID ?? "";
                    totemBehavior.StampTotemData(template.TotemTypeId, cfg.TotemMaxCharge, playerUid);
                }
            }

            if (template.TemplateId == TEMPLATE_ID_SHIPYARD_CORNER)
            {
                var charge = be.GetBehavior<BEBehaviorShipwrightIdolCharge>();
                if (charge != null)
                {
                    // The block is charged only when the stack's flag is true; a missing flag
                    // means uncharged.
                    charge.IsCharged = slot.Itemstack?.Attributes?.GetBool(ATTR_SHIPYARD_CHARGED, false) == true;
                    string placerUid = (byEntity as EntityPlayer)?.PlayerUID ?? "";
                    // An empty placer uid leaves the behaviour's existing PlacerUid untouched.
                    if (!string.IsNullOrEmpty(placerUid))
                        charge.PlacerUid = placerUid;
                    charge.PlacementGameHours = api.World.Calendar.TotalHours;
                }
            }

            // Anchor: stamp signature + owner + tier + channel onto the
            // BEBehaviorAnchor.
            if (template.IsAnchor)
            {
                var anchorBehavior = be.GetBehavior<RenteVo.Anchor.BEBehaviorAnchor>();
                if (anchorBehavior != null)
                {
                    string signature = slot.Itemstack?.Attributes?.GetString("anchorSignature", "") ?? "";
                    string ownerUid  = slot.Itemstack?.Attributes?.GetString("anchorOwnerUid", "") ?? "";
                    // The owner stored on the stack takes priority; the placing player is used
                    // only when the stack has none.
                    if (string.IsNullOrEmpty(ownerUid))
                        ownerUid = (byEntity as Vintagestory.API.Common.EntityPlayer)?.PlayerUID ?? "";
                    int anchorLevel = RenteVo.Util.IdolTiers.TierToLevel(qualityTier);
                    anchorBehavior.StampAnchorData(signature, ownerUid, anchorLevel, "");
                }
            }

            // Activation is raised only after every stamp is written, so listeners see the
            // finished data.
            tierBehavior.RaiseActivated(RenteVo.Systems.IdolActivationReason.Placed);

            // Refresh lighting at the placed position.
            tierBehavior.ForceRelightAtPosition();
        }
        else
        {
            api.Logger.Warning(
                "[RenteVo] Placed chiseled block has no BEBehaviorIdolTier; " +
                "v3 pop-off will rely on legacy BlockName parsing. Check that " +
                "AttachIdolTierBehaviorToChiseledBlock ran in AssetsFinalize.");
        }

        // Runs on both paths so the written shape and materials are saved and sent to clients.
        be.MarkDirty(true);
        return true;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Extract voxel cuboid data from ItemStack attributes.
    /// Cuboids are stored as an IntArrayAttribute.
    /// </summary>
    private static uint[] GetCuboidsFromStack(ItemStack stack)
    {
        var intArrays = stack?.Attributes?[ATTR_CUBOIDS] as IntArrayAttribute;
        int[] asInt = intArrays?.value;
        // A missing or empty array gives null, which makes the caller use the canonical shape.
        if (asInt == null || asInt.Length == 0) return null;

        var result = new uint[asInt.Length];
        for (int i = 0; i < asInt.Length; i++)
            result[i] = (uint)asInt[i];
        return result;
    }

    /// <summary>
    /// Extract material block IDs from ItemStack attributes.
    /// Fallback: resolve raw material block names from template.
    /// </summary>
    private int[] GetMaterialBlockIds(ItemStack stack, IdolTemplate template)
    {
        // Try to get from stack attributes (stored as IntArrayAttribute)
        var matIntArrays = stack?.Attributes?[ATTR_MATERIALS] as IntArrayAttribute;
        int[] matInts = matIntArrays?.value;
        // Stored IDs are returned as-is, with no check that they still resolve to blocks.
        if (matInts != null && matInts.Length > 0)
            return matInts;

        // Fallback: resolve raw material block names from template
        var blockIds = new List<int>();
        // Unresolvable names are logged and kept as air (id 0), so cuboid material indices still
        // line up. If none resolve, the result is null and placement is refused.
        foreach (string matName in template.RequiredMaterials)
        {
            var block = api.World.GetBlock(new AssetLocation(matName));
            blockIds.Add(block?.BlockId ?? 0);
            if (block == null)
                api.Logger.Warning($"[RenteVo] Cannot resolve material '{matName}' to block ID.");
        }
        // Null rather than an empty array is returned, which the caller treats as a failure.
        return blockIds.Exists(id => id != 0) ? blockIds.ToArray() : null;
    }

    #endregion
}
