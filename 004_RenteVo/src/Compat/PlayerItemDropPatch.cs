using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Compat
{
    /// <summary>
    /// Detect player-item drops for the ra:clue/itemdrop event. Patches
    /// OnItemSlotModified on InventoryPlayerGround (resolved by name) so the
    /// patch only fires for the ground inventory, then attributes the drop
    /// to the owning player and a nearby EntityItem.
    /// </summary>
    [HarmonyPatch]
    public static class PlayerItemDropPatch
    {
        /// <summary>Number of times the postfix ran.</summary>
        public static long Diag_DropPostfixInvocations;

        /// <summary>Number of drops attributed to a player and an entity.</summary>
        public static long Diag_DropsAttributed;

        /// <summary>
        /// Fired on the server thread after a drop has been attributed to a
        /// player and a nearby item entity. Publishes the ra:clue/itemdrop
        /// event.
        /// </summary>
        public static event Action<IServerPlayer, ItemStack, Entity> OnPlayerItemDropped;

        /// <summary>
        /// Drop-instrumentation gate — reuses the verboseLogging config flag.
        /// </summary>
        private static bool DropTraceOn => RenteVoModSystem.Config.VerboseLogging;

        /// <summary>
        /// Drop-trace budget: 12 lines per 500ms, announced when the cap is
        /// hit. The Diag_* counters run regardless.
        /// </summary>
        private static readonly LogBudget DropTraceBudget = new LogBudget(12, 500L);

        /// <summary>
        /// Outcome of the last target resolution, echoed by the installer.
        /// </summary>
        internal static string installLog = "TargetMethod: not yet called";

        /// <summary>
        /// Emits a trace line through the patched inventory's Api logger when
        /// verbose logging is on.
        /// </summary>
        private static void LogPostfix(object __instance, string msg)
        {
            // The whole body is guarded because it runs inside a Harmony postfix, where an
            // exception would reach the patched inventory call.
            try
            {
                if (!DropTraceOn) return;
                var slotType = __instance.GetType();
                // The Api field is looked up on the runtime type, so a subclass that declares it
                // is also found; a miss yields null and no line is written.
                var logger = AccessTools.Field(slotType, "Api")?.GetValue(__instance) as ICoreAPI;
                if (logger?.Logger != null) EmitDropTrace(logger.Logger, msg);
            }
            catch { /* trace must never throw */ }
        }

        private static string DropCode(ItemStack stack)
            => stack?.Collectible?.Code?.ToShortString() ?? "<no-state>";

        private static void EmitDropTrace(ILogger log, string msg)
        {
            // Silence and Emit are the only outcomes that matter here; once the budget refuses,
            // nothing is logged until the window resets.
            switch (DropTraceBudget.Next())
            {
                case LogVerdict.Emit:
                    ModLog.Debug(log, $"[RA:clue/itemdrop] {msg}");
                    break;
                // Announce is written once when the cap is reached, so the log says why trace
                // lines stopped while the counters keep going.
                case LogVerdict.Announce:
                    ModLog.Debug(log, $"[RA:clue/itemdrop] budget of {DropTraceBudget.Budget} lines spent; " +
                        "further ground-inventory events counted only in " +
                        "Diag_DropPostfixInvocations / Diag_DropsAttributed.");
                    break;
            }
        }

        /// <summary>
        /// Target resolution. Records the matched signature (or the reason
        /// for a miss) in <c>installLog</c> so the install log shows whether
        /// the method was found.
        /// </summary>
        public static MethodBase TargetMethod()
        {
            Type ground = AccessTools.TypeByName("Vintagestory.Common.InventoryPlayerGround");
            if (ground == null)
            {
                installLog = "TargetMethod: TypeByName returned null for Vintagestory.Common.InventoryPlayerGround";
                return null;
            }

            // DeclaredOnly first, so an override on InventoryPlayerGround wins over a base-class
            // method of the same name.
            foreach (MethodInfo m in ground.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly))
            {
                if (m.Name != "OnItemSlotModified") continue;
                // Only the single-parameter overload matches, because Prefix and Postfix bind a
                // parameter named slot.
                if (m.GetParameters().Length != 1) continue;
                installLog = $"TargetMethod: matched declared {m.DeclaringType?.FullName}.{m.Name}";
                return m;
            }

            // Fall back to a non-DeclaredOnly scan before declaring the
            // patch dead.
            foreach (MethodInfo m in ground.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "OnItemSlotModified") continue;
                if (m.GetParameters().Length != 1) continue;
                installLog = $"TargetMethod: matched inherited {m.DeclaringType?.FullName}.{m.Name}";
                return m;
            }

            // Returning null from TargetMethod makes Harmony skip this patch; installLog keeps the
            // reason for the installer to print.
            installLog = "TargetMethod: type resolved but no OnItemSlotModified method found with 1 param";
            return null;
        }

        /// <summary>
        /// Snapshot the pre-modification slot stack for the Postfix.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(ItemSlot slot, out ItemStack __state)
        {
            // Clone pre-state so the object reference can't be mutated in the
            // wake of OnItemSlotModified.
            __state = slot?.Itemstack?.Clone();
        }

        /// <summary>
        /// Resolves the owning player from the ground inventory's playerUID
        /// and Api fields, finds the nearest freshly spawned EntityItem and
        /// fires <see cref="OnPlayerItemDropped"/>.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(object __instance, ItemSlot slot, ItemStack __state)
        {
            // Counted before any bail, so invocations minus attributions shows how many ground
            // events were dropped on the way.
            Diag_DropPostfixInvocations++;
            bool verbose = DropTraceOn;
            // A null snapshot means the slot was empty before the change, so there was no stack to
            // drop.
            if (__state == null) { if (verbose) LogPostfix(__instance, "bail=null-state"); return; }

            // Resolve the player via the InventoryPlayerGround instance's
            // playerUID field.
            var groundType = __instance.GetType();
            var playerUidField = AccessTools.Field(groundType, "playerUID");
            if (playerUidField == null) { if (verbose) LogPostfix(__instance, $"bail=playerUID-field-missing code={DropCode(__state)} stack={__state.StackSize}"); return; }
            var uid = playerUidField.GetValue(__instance) as string;
            // The as-cast gives null both for a missing value and for a non-string one, so this
            // branch covers both.
            if (uid == null) { if (verbose) LogPostfix(__instance, $"bail=playerUID-not-string code={DropCode(__state)} stack={__state.StackSize}"); return; }
            if (string.IsNullOrEmpty(uid)) { if (verbose) LogPostfix(__instance, $"bail=playerUID-empty code={DropCode(__state)} stack={__state.StackSize}"); return; }

            // Api must be the server API; on any other side the cast fails and the drop is
            // ignored.
            var ai = AccessTools.Field(groundType, "Api")?.GetValue(__instance) as ICoreServerAPI;
            if (ai == null) { if (verbose) LogPostfix(__instance, $"bail=Api-not-ICoreServerAPI uid={uid} code={DropCode(__state)}"); return; }

            // PlayerByUid returns IPlayer; cast defensively so anything other
            // than an IServerPlayer is a no-op rather than a crash.
            var player = ai.World.PlayerByUid(uid) as IServerPlayer;
            if (player == null) { if (verbose) LogPostfix(__instance, $"bail=player-not-found uid={uid} code={DropCode(__state)}"); return; }

            // Bind the drop to the freshest EntityItem near the player.
            var entity = FindRecentEntityItem(player);
            // Here and below the budgeted trace goes straight to the server logger, since ai is
            // already resolved.
            if (entity == null) { if (verbose) EmitDropTrace(ai.Logger, $"fired but no EntityItem near player={player.PlayerName} code={DropCode(__state)} stack={__state.StackSize}"); return; }

            Diag_DropsAttributed++;
            if (verbose) EmitDropTrace(ai.Logger, $"player={player.PlayerName} code={DropCode(__state)} stack={__state.StackSize} entity={entity.EntityId}");

            try
            {
                // Subscribers receive the cloned pre-change stack, not the live slot content.
                OnPlayerItemDropped?.Invoke(player, __state, entity);
            }
            catch (Exception)
            {
                // Must never propagate out of a Harmony postfix. Swallow
                // silently — publish nothing rather than crash.
            }
        }

        /// <summary>
        /// Find the EntityItem within a 3-block radius of the player with the
        /// latest "spawnTime" watched attribute.
        /// </summary>
        private static Entity FindRecentEntityItem(IServerPlayer player)
        {
            // Positions are read from the player entity, so the search centres on where the player
            // stands, not where the item lands.
            var world = player.Entity.World;
            var pos = player.Entity.Pos;
            // Tight radius to bind to the drag-source position. A larger
            // radius would grab unrelated drops the player walked past.
            Entity best = null;
            // Starting at zero with a best == null test means an item with no spawnTime is still
            // picked when it is the only one in range.
            long bestSpawn = 0L;
            var ents = world.GetEntitiesAround(pos.XYZ, 3f, 3f,
                e => e is EntityItem);
            foreach (var e in ents)
            {
                // Pick the freshest one we find within the radius, read from
                // the "spawnTime" watched attribute.
                long spawnMs = (long)(e.WatchedAttributes?.GetDouble("spawnTime", 0d) ?? 0d);
                // Strictly greater keeps the first entity found on a tie.
                if (best == null || spawnMs > bestSpawn)
                {
                    best = e;
                    bestSpawn = spawnMs;
                }
            }
            return best;
        }
    }
}
