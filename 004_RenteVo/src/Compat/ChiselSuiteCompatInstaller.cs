using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Idol;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Compat;

/// <summary>
/// Cross-mod chisel-tool protection layer. RenteVo has no dependency on the
/// eschisel32 and chiseltools mods; this installer targets their types by string type name
/// and only patches what resolves.
///
/// Two kinds of patches:
///   • Vetoes — conversion entry points (eschisel32 FineChiselConverter.TryConvertTarget,
///     the ladder/path makers, the pantograph's LOCK mode, the door-data handler) are
///     refused when the target cell carries active RenteVo state.
///   • Bridges — edit paths (pantograph data, paste, chiseled-block restore, held edit
///     tools) get postfixes that mark the edited position dirty; the edit itself runs untouched.
/// </summary>
public static class ChiselSuiteCompatInstaller
{
    /// <summary>
    /// Harmony owner id for this layer; Uninstall passes it to UnpatchAll so only the patches
    /// registered under this id are removed.
    /// </summary>
    public const string HarmonyId = "rentevo.chiselsuitecompat";

    /// <summary>Lang key for the player veto error.</summary>
    public const string VetoLangKey = "rentevo:chiselsuite-idol-protected";

    // Third-party type names, resolved at install time.
    private const string EsConverterTypeName = "ESChisel32.Compatibility.FineChiselConverter";
    /// <summary>
    /// The loader type is the chiseltools presence probe; if it does not resolve, none of the
    /// chiseltools patches below are attempted.
    /// </summary>
    private const string CtLoaderTypeName = "chisel.src.ChiselToolLoader";
    private const string CtPantographTypeName = "chisel.src.ItemPantograph";
    private const string CtLadderMakerTypeName = "chisel.src.ItemLadderMaker";
    private const string CtPathMakerTypeName = "chisel.src.ItemPathMaker";
    private const string CtHandPlanerTypeName = "chisel.src.ItemHandPlaner";
    private const string CtWedgeTypeName = "chisel.src.ItemWedge";
    private const string CtPaintBrushTypeName = "chisel.src.ItemPaintBrush";
    private const string CtPaintScraperTypeName = "chiseltools.src.ItemPaintScraper";
    private const string CtTrueChiselTypeName = "chiseltools.src.TrueChisel";
    private const string CtDoorDataTypeName = "chisel.src.DoorData";
    private const string CtPantographDataTypeName = "chisel.src.PantographData";

    /// <summary>
    /// Non-null means Install already ran for this process; the second and later Install calls
    /// return early so no patch is applied twice.
    /// </summary>
    private static Harmony? _harmony;
    private static MethodInfo? _pantographGetToolMode;
    private static FieldInfo? _doorDataPosField;
    private static FieldInfo? _pantographDataPosField;

    /// <summary>Number of vetoed player chisel actions this session (diagnostic).</summary>
    public static long Diag_ChiselVetoes = 0;

    /// <summary>Patches successfully installed by this side; diagnostic only — logged once at boot.</summary>
    public static int InstalledPatchCount { get; private set; }

    /// <summary>
    /// Runs once per side. The config check comes before type lookup, so a disabled layer never
    /// touches the third-party mods.
    /// </summary>
    public static void Install(ICoreAPI api)
    {
        // Guard against double install: every patch would otherwise be stacked a second time under
        // the same id.
        if (_harmony != null) return;
        if (!RenteVoModSystem.Config.ChiselSuiteCompatEnabled)
        {
            api.Logger.Notification("[RenteVo] ChiselSuiteCompat disabled via config; skipping install (idol cells are NOT protected from eschisel32/chiseltools conversions).");
            return;
        }

        Type? converterType = AccessTools.TypeByName(EsConverterTypeName);
        Type? loaderType = AccessTools.TypeByName(CtLoaderTypeName);

        // Nothing to patch when neither mod is loaded.
        if (converterType == null && loaderType == null) return;

        // The Harmony instance is only created when at least one mod resolved; with neither mod
        // present, _harmony stays null and a later Install tries again.
        _harmony = new Harmony(HarmonyId);
        // The counter is reset here because TryPatch increments it; the boot log line reports this
        // install's total.
        InstalledPatchCount = 0;

        // Each half is independent, so either mod alone gets its own patches.
        if (converterType != null) InstallEschiselHalf(converterType, api);
        if (loaderType != null) InstallChiseltoolsHalf(loaderType, api);

        api.Logger.Notification(
            $"[RenteVo] ChiselSuiteCompat installed " +
            $"({InstalledPatchCount} patches; eschisel32={(converterType != null ? "yes" : "no")}, " +
            $"chiseltools={(loaderType != null ? "yes" : "no")}, side={api.Side}).");
    }

    /// <summary>Test seam: remove all patches.</summary>
    public static void Uninstall()
    {
        // Only the patches under this id are removed; patches by other mods on the same methods
        // stay.
        if (_harmony != null) _harmony.UnpatchAll(HarmonyId);
        _harmony = null;
        _pantographGetToolMode = null;
        _doorDataPosField = null;
        _pantographDataPosField = null;
        InstalledPatchCount = 0;
    }

    // ===================== ESChisel32 half ==============================

    private static void InstallEschiselHalf(Type converterType, ICoreAPI api)
    {
        // FineChiselConverter.TryConvertTarget — the eschisel32 entry point that converts
        // an existing world block.
        TryPatch(api,
            AccessTools.DeclaredMethod(converterType, "TryConvertTarget"),
            "ESChisel32.Compatibility.FineChiselConverter.TryConvertTarget",
            prefix: nameof(FineChiselConvertVetoPrefix));
    }

    // ===================== chiseltools half =============================

    private static void InstallChiseltoolsHalf(Type loaderType, ICoreAPI api)
    {
        // The data types are only resolved to read their `pos` field; the handlers themselves
        // receive them as plain object arguments.
        Type? doorDataType = AccessTools.TypeByName(CtDoorDataTypeName);
        Type? pantographDataType = AccessTools.TypeByName(CtPantographDataTypeName);
        // A null field disables every patch that depends on it, vetoes and bridges alike, so no
        // prefix or postfix has to read a missing member.
        _doorDataPosField = doorDataType != null ? AccessTools.Field(doorDataType, "pos") : null;
        _pantographDataPosField = pantographDataType != null ? AccessTools.Field(pantographDataType, "pos") : null;

        if (_doorDataPosField == null)
            api.Logger.Warning("[RenteVo] ChiselSuiteCompat: could not resolve chisel.src.DoorData.pos — door-conversion veto and door-restore bridge will be skipped.");
        if (_pantographDataPosField == null)
            api.Logger.Warning("[RenteVo] ChiselSuiteCompat: could not resolve chisel.src.PantographData.pos — TrueChisel/paste dirty-bridges will be skipped.");

        // --- ItemLadderMaker / ItemPathMaker: whole held interaction is a conversion tool ---
        foreach ((string typeName, string productName) in new[]
        {
            (CtLadderMakerTypeName, "ladder-maker"),
            (CtPathMakerTypeName, "path-maker"),
        })
        {
            Type? makerType = AccessTools.TypeByName(typeName);
            // DeclaredMethod only finds methods declared on the type itself, so an override
            // inherited from a base class does not match and the patch is skipped.
            MethodInfo? makerStart = makerType != null ? AccessTools.DeclaredMethod(makerType, "OnHeldInteractStart") : null;
            TryPatch(api, makerStart, typeName + ".OnHeldInteractStart (" + productName + " veto)",
                prefix: nameof(HeldConversionVetoPrefix));
        }

        // --- ItemPantograph: only the LOCK mode is vetoed ---
        Type? pantographType = AccessTools.TypeByName(CtPantographTypeName);
        // Tool mode comes from the pantograph's own method, invoked by reflection, because the
        // type is unknown at compile time.
        _pantographGetToolMode = pantographType != null
            ? AccessTools.Method(pantographType, "GetToolModeFromSlot")
            : null;
        // If the type exists but the mode reader is missing, the veto is deliberately not
        // installed, since the prefix could not tell LOCK apart from edit modes.
        if (pantographType != null && _pantographGetToolMode == null)
            api.Logger.Warning("[RenteVo] ChiselSuiteCompat: could not resolve chisel.src.ItemPantograph.GetToolModeFromSlot — the LOCK veto is skipped (cannot distinguish LOCK from allowed edit modes; refusing them all would break legitimate pantograph use on idols).");
        else
        {
            // A null pantographType passes null here, so TryPatch only logs a skipped target.
            MethodInfo? pantographStart = pantographType != null ? AccessTools.DeclaredMethod(pantographType, "OnHeldInteractStart") : null;
            TryPatch(api, pantographStart, "chisel.src.ItemPantograph.OnHeldInteractStart (LOCK veto)",
                prefix: nameof(PantographLockVetoPrefix));
        }

        // --- ChiselToolLoader.DoorDataHandler: server-side refusal ---
        if (_doorDataPosField != null)
        {
            // The door handler is vetoed on the server, where the request arrives with the sending
            // player.
            TryPatch(api, AccessTools.DeclaredMethod(loaderType, "DoorDataHandler"),
                "chisel.src.ChiselToolLoader.DoorDataHandler (door veto)",
                prefix: nameof(DoorDataVetoPrefix));
        }

        // --- Conversion-bypass bridges: postfixes resolve `.pos` via reflection and mark
        //     the position dirty. Marking is additive — the edit still happens.
        if (_pantographDataPosField != null)
        {
            // Both handlers carry PantographData as their second argument, so one postfix reads
            // `.pos` for both.
            TryPatch(api, AccessTools.DeclaredMethod(loaderType, "PantographDataToBlockEntity"),
                "chisel.src.ChiselToolLoader.PantographDataToBlockEntity (bridge)",
                postfix: nameof(ChannelWriteDirtyPostfix));

            TryPatch(api, AccessTools.DeclaredMethod(loaderType, "PasteNetHandler"),
                "chisel.src.ChiselToolLoader.PasteNetHandler (bridge)",
                postfix: nameof(ChannelWriteDirtyPostfix));
        }

        // ChiselToolLoader.MakeNewChiseledBlock — position taken from the DoorData `.pos` field.
        if (_doorDataPosField != null)
        {
            // The restore path receives DoorData as its first argument, hence the separate postfix
            // that reads `_doorDataPosField` from __0.
            TryPatch(api, AccessTools.DeclaredMethod(loaderType, "MakeNewChiseledBlock"),
                "chisel.src.ChiselToolLoader.MakeNewChiseledBlock (restore bridge)",
                postfix: nameof(RestoredBlockDirtyPostfix));
        }

        // Held edit tools: one dirty postfix per held-interaction method.
        foreach ((string fqName, string[] methodNames) in new[]
        {
            (CtPantographTypeName, new[] { "OnHeldInteractStart", "OnHeldAttackStart" }),
            (CtHandPlanerTypeName, new[] { "OnHeldInteractStart", "OnHeldAttackStart" }),
            (CtWedgeTypeName, new[] { "OnHeldInteractStart", "OnHeldAttackStart" }),
            (CtPaintBrushTypeName, new[] { "OnHeldInteractStart" }),
            (CtPaintScraperTypeName, new[] { "OnHeldInteractStart" }),
            (CtTrueChiselTypeName, new[] { "OnHeldInteractStart", "OnHeldAttackStart" }),
        })
        {
            // The pantograph appears again here: it already has a LOCK veto prefix, and this adds
            // a dirty postfix on the same method.
            Type? type = AccessTools.TypeByName(fqName);
            if (type == null)
            {
                api.Logger.Warning($"[RenteVo] ChiselSuiteCompat: type {fqName} did not resolve — its edit-bridge patches are skipped.");
                continue;
            }
            // Each method is patched separately, so one that fails to resolve does not stop the
            // others.
            foreach (string m in methodNames)
            {
                TryPatch(
                    api, AccessTools.DeclaredMethod(type, m), $"{fqName}.{m} (edit bridge)",
                    postfix: nameof(HeldEditDirtyPostfix));
            }
        }
    }

    // ==================================================================
    // Patch helpers
    // ==================================================================

    private static void TryPatch(ICoreAPI api, MethodBase? target, string targetLabel,
        string? prefix = null, string? postfix = null)
    {
        // TryPatch does nothing until Install has created the Harmony instance.
        if (_harmony == null) return;
        if (target == null)
        {
            api.Logger.Warning($"[RenteVo] ChiselSuiteCompat: target method not found: {targetLabel} — patch skipped (third-party mod version drift? see docs/VERSION_SURFACE.md).");
            return;
        }
        // A Harmony failure on one target is logged and swallowed, so the other patches still
        // install.
        try
        {
            _harmony.Patch(target,
                prefix: prefix != null ? new HarmonyMethod(typeof(ChiselSuiteCompatInstaller), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(ChiselSuiteCompatInstaller), postfix) : null);
            // Counted only after Patch returns, so failed or skipped targets are not included.
            InstalledPatchCount++;
            ModLog.Debug(api.Logger, $"ChiselSuiteCompat: patched {targetLabel}.");
        }
        catch (Exception ex)
        {
            api.Logger.Warning($"[RenteVo] ChiselSuiteCompat: patching {targetLabel} failed: {ex.Message} — that protection/bridge is absent " + "this session.");
        }
    }

    // ==================================================================
    // Player-veto core: does this position carry active RenteVo state?
    // Checks the block entity at the position for an active idol, a dormant or
    // committed multiblock member, or a battle totem.
    // ==================================================================
    internal static bool CarriesActiveRaState(IWorldAccessor world, BlockPos pos, out string kind)
    {
        // kind is always assigned, even on a false result, to satisfy the out parameter.
        kind = "";
        // Null-conditional access: a null world or block accessor reads as "no state" instead of
        // throwing.
        BlockEntity? be = world?.BlockAccessor?.GetBlockEntity(pos);
        if (be == null) return false;
        BEBehaviorIdolTier? tier = be.GetBehavior<BEBehaviorIdolTier>();
        // Checks run in a fixed order and the first match names the kind; a cell with several
        // behaviors reports only the earliest.
        if (tier != null && tier.IsRitualIdol)
        {
            kind = "idol '" + tier.TemplateId + "'";
            return true;
        }
        BEBehaviorDormantMultiblockMember? dormant = be.GetBehavior<BEBehaviorDormantMultiblockMember>();
        if (dormant != null && dormant.IsMember)
        {
            kind = "dormant multiblock '" + dormant.MultiblockId + "'";
            return true;
        }
        BEBehaviorMultiblockSubcomponent? sub = be.GetBehavior<BEBehaviorMultiblockSubcomponent>();
        if (sub != null && sub.IsCommitted)
        {
            kind = "multiblock segment '" + sub.MultiblockTemplateId + "'";
            return true;
        }
        RenteVo.Totem.BEBehaviorTotem? totem = be.GetBehavior<RenteVo.Totem.BEBehaviorTotem>();
        if (totem != null && totem.IsTotem)
        {
            kind = "battle totem '" + totem.TotemTypeId + "'";
            return true;
        }
        return false;
    }

    // ==================================================================
    // eschisel32: FineChisel conversion of non-chiseled existing block
    // ==================================================================

    /// <summary>
    /// FineChiselConverter.TryConvertTarget prefix. On a protected cell: sets the message,
    /// reports failure and skips the original. Any exception lets the original run.
    /// </summary>
    public static bool FineChiselConvertVetoPrefix(IWorldAccessor world, BlockPos pos, ref string message, ref bool __result)
    {
        try
        {
            // Every early `return true` lets the original conversion run unchanged.
            if (world == null || pos == null) return true;
            if (!CarriesActiveRaState(world, pos, out string kind)) return true;

            // The original's out message and result are overwritten so the caller sees a normal
            // failed conversion.
            message = Lang.Get(VetoLangKey);
            __result = false;
            LogVetoServerSide(world, "eschisel32 fine-chisel convert", kind, pos);
            // false skips TryConvertTarget entirely.
            return false;
        }
        catch { return true; } // protection failure → open it
    }

    // ==================================================================
    // chiseltools: ladder/path makers (whole held interaction vetoed)
    // ==================================================================

    /// <summary>
    /// ItemLadderMaker / ItemPathMaker OnHeldInteractStart prefix. On a protected cell the
    /// start method is skipped and the player is notified.
    /// </summary>
    public static bool HeldConversionVetoPrefix(EntityAgent byEntity, BlockSelection blockSel, ref EnumHandHandling handling)
    {
        try
        {
            // The prefix runs on both sides; the client shows the error and the server logs it,
            // through NotifyVeto.
            IWorldAccessor? world = byEntity?.World;
            if (world == null || blockSel?.Position == null) return true;
            if (!CarriesActiveRaState(world, blockSel.Position, out string kind)) return true;

            // PreventDefaultAction is also written back to the caller, so the held interaction is
            // not continued by the engine default.
            handling = EnumHandHandling.PreventDefaultAction; // skip the whole start method
            // byEntity cannot be null here: a null entity gives a null world and an earlier
            // return.
            NotifyVeto(world, byEntity!, "chiseltools convert", kind, blockSel.Position);
            return false;
        }
        catch { return true; }
    }

    // ==================================================================
    // chiseltools: pantograph LOCK mode only
    // ==================================================================

    /// <summary>
    /// ItemPantograph.OnHeldInteractStart prefix — vetoed only when the slot's active tool
    /// mode is LOCK and the target cell is protected; every other mode passes through.
    /// </summary>
    public static bool PantographLockVetoPrefix(
        Item __instance, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        ref EnumHandHandling handling)
    {
        try
        {
            // Without the mode reader the prefix never vetoes, matching the install-time rule.
            if (_pantographGetToolMode == null) return true;
            IWorldAccessor? world = byEntity?.World;
            if (world == null || blockSel?.Position == null) return true;
            // With no itemstack there is no tool mode to read, so the original runs.
            if (slot?.Itemstack == null) return true;
            string? mode = _pantographGetToolMode.Invoke(__instance, new object[] { slot }) as string;
            // An exact, case-sensitive string compare; any other mode, or a non-string result,
            // passes through.
            if (mode == null || mode != "LOCK") return true; // only LOCK substitutes
            if (!CarriesActiveRaState(world, blockSel.Position, out string kind)) return true;

            handling = EnumHandHandling.PreventDefaultAction; // skip start method → no substitution
            NotifyVeto(world, byEntity!, "pantograph LOCK", kind, blockSel.Position);
            return false;
        }
        catch { return true; }
    }

    // ==================================================================
    // chiseltools: door-conversion request handler veto
    // ==================================================================

    /// <summary>
    /// ChiselToolLoader.DoorDataHandler prefix. Reads `.pos` from the door data; on a
    /// protected cell the sending player gets the veto error and the handler is skipped.
    /// </summary>
    public static bool DoorDataVetoPrefix(object __0, object __1)
    {
        try
        {
            // Harmony positional args: __0 is the sender and __1 the DoorData packet.
            if (__1 == null || _doorDataPosField == null) return true;
            // Only a server player can receive SendIngameError, so any other sender is let
            // through.
            if (__0 is not IServerPlayer player) return true;
            IWorldAccessor? world = player.Entity?.World;
            if (world == null) return true;
            BlockPos? pos = _doorDataPosField.GetValue(__1) as BlockPos;
            if (pos == null) return true;
            if (!CarriesActiveRaState(world, pos, out string kind)) return true;

            // The player is told, then the veto is logged; skipping the handler means no door
            // conversion takes place.
            player.SendIngameError("ra-idol-protected", Lang.Get(VetoLangKey));
            LogVetoServerSide(world, "chiseltools door convert", kind, pos);
            return false;
        }
        catch { return true; } // protection failure → open it
    }

    // ==========================================================================
    // Conversion-bypass bridges (dirty marks — additive, Chisel runs untouched)
    // ==========================================================================

    /// <summary>
    /// PantographDataToBlockEntity / PasteNetHandler postfix: resolves `.pos` from the second
    /// argument and marks that position dirty, attributed to the player argument if any.
    /// </summary>
    public static void ChannelWriteDirtyPostfix(object __0, object __1)
    {
        try
        {
            // The handler is read at call time, so bridges are no-ops until the mod system sets
            // PopOffHandler.
            IdolPopOffHandler? handler = RenteVoModSystem.PopOffHandler;
            if (handler == null || __1 == null || _pantographDataPosField == null) return;
            BlockPos? pos = _pantographDataPosField.GetValue(__1) as BlockPos;
            if (pos == null) return;
            // A null sender gives a null UID: the mark is made but not attributed to a player.
            handler.MarkPositionDirty(pos, (__0 as IPlayer)?.PlayerUID);
        }
        catch { } // bridge failure → open it
    }

    /// <summary>
    /// ChiselToolLoader.MakeNewChiseledBlock postfix: position-only dirty mark from the
    /// DoorData `.pos` field.
    /// </summary>
    public static void RestoredBlockDirtyPostfix(object __0)
    {
        try
        {
            IdolPopOffHandler? handler = RenteVoModSystem.PopOffHandler;
            if (handler == null || __0 == null || _doorDataPosField == null) return;
            BlockPos? pos = _doorDataPosField.GetValue(__0) as BlockPos;
            if (pos == null) return;
            // No player argument is available on this path, so the mark is always unattributed.
            handler.MarkPositionDirty(pos, null);
        }
        catch { } // bridge failure → open it
    }

    /// <summary>
    /// Held edit tool postfix: marks the selected position dirty when it holds a chiseled
    /// micro-block entity.
    /// </summary>
    public static void HeldEditDirtyPostfix(EntityAgent byEntity, BlockSelection blockSel)
    {
        try
        {
            IWorldAccessor? world = byEntity?.World;
            // Client side only; a server-side call of the same held method adds no mark.
            if (world == null || world.Side != EnumAppSide.Client) return;
            if (blockSel?.Position == null) return;
            IdolPopOffHandler? handler = RenteVoModSystem.PopOffHandler;
            if (handler == null) return;
            // Only micro-block entities are marked; plain blocks the tool touches are ignored.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityMicroBlock) return;
            handler.MarkPositionDirty(blockSel.Position, (byEntity as EntityPlayer)?.Player?.PlayerUID);
        }
        catch { } // bridge failure → open it
    }

    // ==================================================================
    // Notification + logging
    // ==================================================================

    private static void NotifyVeto(IWorldAccessor world, EntityAgent byEntity, string tool, string kind, BlockPos pos)
    {
        // On the client, the veto is shown and not logged; server logging happens only on the
        // server-side call.
        if (world.Side == EnumAppSide.Client && world.Api is ICoreClientAPI capi)
        {
            // Only the local player is shown the error.
            if (byEntity is EntityPlayer player &&
                player.PlayerUID == capi.World.Player?.PlayerUID)
            {
                // The error code string lets the client de-duplicate repeated messages of the same
                // kind.
                capi.TriggerIngameError(capi.World, "ra-idol-protected", Lang.Get(VetoLangKey));
            }
            return;
        }
        LogVetoServerSide(world, tool, kind, pos);
    }

    // Budget for veto trace lines; vetoes themselves are always counted.
    private static readonly LogBudget VetoTraceBudget = new(10, 1000);

    /// <summary>
    /// Counting happens before the verbose check, so Diag_ChiselVetoes counts vetoes even when
    /// tracing is off.
    /// </summary>
    private static void LogVetoServerSide(IWorldAccessor world, string tool, string kind, BlockPos pos)
    {
        // Called from client paths too; only the server counts and logs.
        if (world.Side != EnumAppSide.Server) return;
        ILogger? logger = world.Api?.Logger;
        if (logger == null) return;
        Diag_ChiselVetoes++;
        if (!RenteVoModSystem.Config.VerboseLogging) return;
        // The budget decides Emit for up to its quota, then a single Announce, then Drop.
        LogVerdict verdict = VetoTraceBudget.Next();
        switch (verdict)
        {
            case LogVerdict.Emit:
                ModLog.Debug(logger, $"[RA:idol/chiselveto] vetoed {tool} on {kind} at {pos}.");
                break;
            case LogVerdict.Announce:
                ModLog.Debug(logger,
                    $"[RA:idol/chiselveto] budget of {VetoTraceBudget.Budget} lines spent; " +
                    "the veto itself is unaffected. Further vetoes are counted only in Diag_ChiselVetoes.");
                break;
            default:
                // A dropped line is still counted above.
                break; // Drop: counted, not spammed
        }
    }
}
