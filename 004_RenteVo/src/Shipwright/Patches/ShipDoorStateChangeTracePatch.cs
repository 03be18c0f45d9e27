using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

// Source-correlated door-state-change trace (/ra ship
// trace-events close-out instrumentation). Pairs with the
// ShipDoorCollisionPatches per-collision probe: this one explains WHY
// collision state shifts (door toggled open/closed by player or
// auto-close timer); the collision probe explains WHAT the
// resulting state means (does the player get blocked).
//
// Event "door_state_change". Detail fields:
// deck_subdim, door_pos_{x,y,z}, was_opened, is_opened,
// door_kind, block_code.
//
// ## Target methods
//
// Two vanilla methods universally route through ToggleDoorState:
//   * BEBehaviorDoor.ToggleDoorState — wooden doors.
//     BEDoor in vanilla code is a thin wrapper delegating
//     to BEBehaviorDoor.
//   * BEBehaviorTrapDoor.ToggleDoorState — trapdoors.
//     BETrapDoor wraps BEBehaviorTrapDoor.
//
// ## Prefix + Postfix to recover both states
//
// ToggleDoorState only computes the new opened value inside
// (`opened = !Opened`). The pre/post delta therefore lives
// at the call site, not in the method body. Prefix captures
// `__instance.Opened` BEFORE; postfix reads after and emits
// per row. `__state` is just a bool stash carrier.
//
// ## __instance.Pos vs BlockAccessor.GetBlockEntity(pos)
//
// On a chunky-ship deck the BlockAccessor returns null due to
// chunk-grid mismatch. __instance.Pos
// is the BE's own stored position (set at BlockEntity.Init time)
// and remains valid — that's why this patch emits reliably
// without BlockAccessor pathology.

/// <summary>
/// Harmony postfix on
/// <see cref="BEBehaviorDoor.ToggleDoorState"/>: emits a
/// <c>door_state_change</c> trace row when the door's
/// <c>Opened</c> flag flipped during this call, and the door is
/// on a chunky-ship mini-dim deck (subDimId &gt;= 1000000).
/// </summary>
[HarmonyPatch(typeof(BEBehaviorDoor), "ToggleDoorState")]
public static class ShipDoorStateChangeTracePatch
{
    [HarmonyPrefix]
    public static void Prefix(BEBehaviorDoor __instance, out bool __state)
    {
        // The value is captured before the toggle runs, since after it only the new state is
        // visible.
        __state = __instance.Opened;
    }

    [HarmonyPostfix]
    public static void Postfix(BEBehaviorDoor __instance, bool __state, bool opened)
    {
        ShipDoorStateChangeTraceEmit.MaybeEmit(
            __instance?.Api,
            __instance?.Blockentity,
            wasOpened: __state,
            isOpenedNow: __instance?.Opened ?? __state,
            doorKind: "door");
    }
}

/// <summary>
/// Harmony postfix on
/// <see cref="BEBehaviorTrapDoor.ToggleDoorState"/>: same shape as
/// <see cref="ShipDoorStateChangeTracePatch"/> with
/// <c>door_kind = "trapdoor"</c>.
/// </summary>
[HarmonyPatch(typeof(BEBehaviorTrapDoor), "ToggleDoorState")]
public static class ShipTrapDoorStateChangeTracePatch
{
    [HarmonyPrefix]
    public static void Prefix(BEBehaviorTrapDoor __instance, out bool __state)
    {
        __state = __instance.Opened;
    }

    [HarmonyPostfix]
    public static void Postfix(BEBehaviorTrapDoor __instance, bool __state, bool opened)
    {
        ShipDoorStateChangeTraceEmit.MaybeEmit(
            __instance?.Api,
            __instance?.Blockentity,
            wasOpened: __state,
            isOpenedNow: __instance?.Opened ?? __state,
            doorKind: "trapdoor");
    }
}

/// <summary>
/// Shared emit helper. Resolves the BE position, gates on
/// chunky-ship deck subDimId, and calls
/// <see cref="ShipEventLog.EmitDoorStateChange"/>. Internal so the
/// Harmony patches above can reach it; not part of the public
/// surface.
/// </summary>
internal static class ShipDoorStateChangeTraceEmit
{
    internal static void MaybeEmit(
        ICoreAPI api,
        BlockEntity be,
        bool wasOpened,
        bool isOpenedNow,
        string doorKind)
    {
        // The IsActive gate is checked first to keep the
        // overhead-when-inactive path minimal — Harmony postfixes
        // fire on every door toggle, so the cost has to be paid
        // even when the buffer is quiet. The Harmony patch fires
        // on client and server alike; ShipEventLog.Emit* are
        // server-only, so client invocations no-op early.
        if (!ShipEventLog.IsActive) return;
        if (api == null) return;
        // Client-side toggles stop here; only the server writes rows.
        if (api.Side != EnumAppSide.Server) return;

        try
        {
            // A toggle that leaves the flag unchanged produces no row, so every row records a real
            // flip.
            if (wasOpened == isOpenedNow) return; // no state change
            if (be == null) return;
            BlockPos pos = be.Pos;
            if (pos == null) return;

            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Same threshold as MiniDimSubIdThreshold in the collision patches; if one changes,
            // the other must change with it.
            if (subDimId < 1000000) return; // mainland door — out of trace scope

            // Paired resolve: the matching trace rows fire on the
            // carrier entity id (ship.EntityId), not the dim
            // chunk-factory id. Resolve through the shared helper so the
            // door-state-change rows share the same xref key as
            // offset_loaded / clump_sidecar rows. No carrier -> no emit.
            if (!BlockPosShipResolver.TryGetShipForOffsetPos(api.World, pos,
                                                             out EntityChunkyShip ship)
                || ship == null)
            {
                return;
            }

            string blockCode = be.Block?.Code?.ToShortString() ?? "unknown";

            // Trace correlation: this event lands as a discrete row in the
            // structured ship event stream ("door_state_change") so a
            // later /ra ship trace-events replay can answer "what
            // triggered the door state change" alongside the
            // existing "what was the door state after" row from the
            // collision probe.
            ShipEventLog.EmitDoorStateChange(
                ship.EntityId,
                subDimId,
                pos.X, pos.InternalY, pos.Z,
                wasOpened: wasOpened,
                isOpenedNow: isOpenedNow,
                doorKind: doorKind,
                blockCode: blockCode);
        }
        catch
        {
            // Trace emission must never break the toggle
            // pipeline; the door state machine is core gameplay
            // and a tracker bug should not gate it.
        }
    }
}

/// <summary>
/// Server-side Harmony install for the door-state-change
/// trace postfixes. Mirrors the install pattern used by
/// <see cref="ShipDoorCollisionPatchServerInstaller"/>: a single
/// install call patches both <see cref="ShipDoorStateChangeTracePatch"/>
/// and <see cref="ShipTrapDoorStateChangeTracePatch"/> so they
/// land under one host Harmony id.
/// </summary>
public static class ShipDoorStateChangeTracePatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.doorstatechangetrace";

    private static Harmony harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            // Both classes are patched under one id so a single UnpatchAll removes both; if either
            // throws, the field is reset and neither is kept as installed.
            harmony.CreateClassProcessor(typeof(ShipDoorStateChangeTracePatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipTrapDoorStateChangeTracePatch)).Patch();
            sapi.Logger.Notification(
                "[shipwright] Door-state-change trace patches installed "
                + "(Shard E): door + trapdoor toggles on chunky-ship decks "
                + "now emit door_state_change rows when /ra ship "
                + "trace-events is active.");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error(
                "[shipwright] Door-state-change trace patches failed to install: {0}\n"
                + "Door toggle events will not appear in trace output. "
                + "Other Shipwright features unaffected.\n{1}",
                ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        // Removes both door and trapdoor trace patches, since both were applied under this one id.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
