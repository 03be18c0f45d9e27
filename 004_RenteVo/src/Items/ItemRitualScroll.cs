using System;
using System.Linq;
using System.Text;
using RenteVo.Config;
using RenteVo.Gui;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Items
{
    /// <summary>
    /// Ritual Scroll — a single unified ritual blueprint. Carries a "ritualClueId"
    /// ItemStack attribute that identifies its ScrollClueDefinition. Right-click
    /// opens the clue dialog at the player's current stage.
    /// The stage advances with time since discovery, computed by ClueProgressionTracker:
    ///     fresh    — stage 0
    ///     readable — elapsed time ≥ PassiveDecodeHours; stage 1+
    /// </summary>
    public class ItemRitualScroll : Item
    {
        // ─────────────────────────────────────────────────────────────────────
        //  Tier-identifying ItemStack attribute key
        // ─────────────────────────────────────────────────────────────────────

        public const string ATTR_CLUE_ID = "ritualClueId";

        // ─────────────────────────────────────────────────────────────────────
        //  Right-click reading
        // ─────────────────────────────────────────────────────────────────────

        public override void OnHeldInteractStart(
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel,
            bool firstEvent,
            ref EnumHandHandling handling)
        {
            // Shift+right-click falls through to the default handling.
            if (byEntity.Controls.ShiftKey)
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            // A scroll without a clue id behaves like a plain item and falls through to the
            // default handling.
            string clueId = slot.Itemstack?.Attributes?.GetString(ATTR_CLUE_ID);
            if (string.IsNullOrEmpty(clueId))
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            ScrollClueDefinition clueDef = RenteVoModSystem.ScrollClues.Get(clueId);
            if (clueDef == null)
            {
                api.Logger.Warning($"[RenteVo] Scroll has clueId '{clueId}' but no matching ScrollClueDefinition is registered. Ignoring read.");
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            RitualConfig config = RenteVoModSystem.Config;
            double currentGameHours = byEntity.World.Calendar.TotalHours;
            // A non-player reader gets an empty UID, which skips the server recording below while
            // still computing a stage.
            string playerUid = (byEntity as EntityPlayer)?.PlayerUID ?? "";

            // A definition with no stages gives -1 here, and ComputeCurrentStage receives that as
            // its upper bound.
            int maxStage = clueDef.Stages.Count - 1;

            // Server: record the discovery and sync it to the client.
            if (api.Side == EnumAppSide.Server && !string.IsNullOrEmpty(playerUid))
            {
                // Discovery is recorded before the stage is computed, so a first read starts its
                // timer at the current hour and gets stage 0.
                RecordDiscoveryAndSync(playerUid, clueId, currentGameHours, byEntity);

                // Seed the probe registry so the reader knows which sites they can walk to.
                if (byEntity is EntityPlayer serverEp && serverEp.Player is IServerPlayer probeSp)
                {
                    RenteVoModSystem.ProbeManager?.OnScrollRead(probeSp, clueId, currentGameHours);
                }
            }

            // Stage index from elapsed time since first discovery (fresh=0, readable=1).
            int currentStage = RenteVoModSystem.ClueProgression.ComputeCurrentStage(
                playerUid, clueId, currentGameHours, config.PassiveDecodeHours, maxStage);

            if (api.Side == EnumAppSide.Server && config.AlertOnStageChange)
            {
                // Runs on every server read with alerts on; the message is sent only when this
                // call reports a change.
                bool fired = RenteVoModSystem.ClueProgression.CheckAndUpdateLastSeen(
                    playerUid, clueId, currentStage);

                if (fired && byEntity is EntityPlayer notifyEp)
                {
                    // Notify the reading player in chat that the clue advanced.
                    if (notifyEp.Player is IServerPlayer sp)
                    {
                        sp.SendMessage(GlobalConstants.GeneralChatGroup,
                            Lang.Get("rentevo:clue-advance"), EnumChatType.Notification);
                    }
                }
            }

            if (api.Side == EnumAppSide.Client)
            {
                if (api is ICoreClientAPI capi)
                {
                    OpenScrollDialog(capi, clueDef, currentStage);
                }
            }

            // Both sides set PreventDefault, so a valid scroll never reaches the base interaction.
            handling = EnumHandHandling.PreventDefault;
        }

        /// <summary>
        /// Opens the scroll-clue dialog on the given client API, closing any existing
        /// dialog of the same type first.
        /// </summary>
        private void OpenScrollDialog(ICoreClientAPI capi, ScrollClueDefinition clueDef, int stageIndex)
        {
            // Close any already-open clue dialog (don't pile up dialogs).
            foreach (GuiDialog d in capi.Gui.OpenedGuis)
            {
                // Only the first open clue dialog is closed, since the loop stops after one match.
                if (d is GuiDialogScrollClue existing)
                {
                    existing.TryClose();
                    break;
                }
            }

            var dlg = new GuiDialogScrollClue(capi, clueDef, stageIndex, clueDef.ClueId);
            dlg.TryOpen();
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Display
        // ─────────────────────────────────────────────────────────────────────

        public override string GetHeldItemName(ItemStack itemStack)
        {
            string clueId = itemStack?.Attributes?.GetString(ATTR_CLUE_ID);
            if (!string.IsNullOrEmpty(clueId))
            {
                ScrollClueDefinition def = RenteVoModSystem.ScrollClues.Get(clueId);
                if (def != null)
                {
                    string langKey = "rentevo:scrollclue-" + clueId + "-title";
                    // A missing translation falls back to the definition's Title.
                    return Lang.GetIfExists(langKey) ?? def.Title;
                }
            }
            // Scrolls with no id or an unknown id all show this fixed name.
            return "Cryptic Diagram";
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // Only the read-hint lives here.
            dsc.AppendLine(Lang.Get("ritualscroll-hint-rightclick"));
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Collection hook: inventory pickup
        //  We record the discovery server-side and sync it to the client.
        // ─────────────────────────────────────────────────────────────────────

        public override void OnCollected(ItemStack stack, Entity entity)
        {
            base.OnCollected(stack, entity);

            // Only process server-side; the client receives the sync packet.
            if (api.Side != EnumAppSide.Server) return;

            string clueId = stack?.Attributes?.GetString(ATTR_CLUE_ID);
            if (string.IsNullOrEmpty(clueId)) return;

            // Only if a valid clue definition exists for this clueId.
            if (RenteVoModSystem.ScrollClues.Get(clueId) == null) return;

            string playerUid = (entity as EntityPlayer)?.PlayerUID ?? "";
            if (string.IsNullOrEmpty(playerUid)) return;

            double currentGameHours = entity.World.Calendar.TotalHours;
            RecordDiscoveryAndSync(playerUid, clueId, currentGameHours, entity);
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Shared server-side helper
        //  Records the discovery and sends the sync packet to the client.
        //  Called from both OnCollected and OnHeldInteractStart.
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Records the clue as discovered for the player, syncs the full clue-state
        /// to the client, and updates the uniqueness tracker so subsequent
        /// ScrollFindEvents for this clue become flavour-only (copy events).
        /// </summary>
        private void RecordDiscoveryAndSync(string playerUid, string clueId,
                                             double currentGameHours, Entity entity)
        {
            if (api.Side != EnumAppSide.Server) return;
            if (string.IsNullOrEmpty(playerUid) || string.IsNullOrEmpty(clueId)) return;

            RenteVoModSystem.ClueProgression.RecordDiscovery(playerUid, clueId, currentGameHours);

            // Spirit-journey totem scrolls: also mark the journey totem as discovered,
            // push the journey state to the player and show the entry toast.
            ScrollClueDefinition journeyClueDef = RenteVoModSystem.ScrollClues.Get(clueId);
            if (journeyClueDef != null
                && !string.IsNullOrEmpty(journeyClueDef.RitualId)
                && journeyClueDef.RitualId.StartsWith("totem-journey-",
                    StringComparison.Ordinal))
            {
                // The totem key is whatever follows the prefix. Example: "totem-journey-wolf"
                // gives "wolf".
                string totemKey = journeyClueDef.RitualId.Substring("totem-journey-".Length);
                SpiritJourneyManager journeyMgr = RenteVoModSystem.JourneyManager;
                // The toast and journey push happen only on the first discovery of a totem, so
                // re-reading a scroll does not repeat them.
                if (journeyMgr != null && !journeyMgr.HasDiscovered(playerUid, totemKey))
                {
                    journeyMgr.RecordDiscovery(playerUid, totemKey, currentGameHours);
                    if (entity is EntityPlayer serverEp && serverEp.Player is IServerPlayer sp)
                    {
                        RenteVoModSystem.PushJourneyStateToPlayer(sp);
                        string toast = Lang.GetIfExists(
                            SpiritJourneyManager.BuildLangKey(totemKey,
                                0, "toast"));
                        if (!string.IsNullOrEmpty(toast))
                        {
                            sp.SendMessage(GlobalConstants.GeneralChatGroup, toast, EnumChatType.Notification);
                        }
                    }
                }
            }

            // Mark seen so the next ScrollFindEvent for this player+clue pair
            // fires as a flavour-only copy event.
            RenteVoModSystem.ScrollUniqueness.MarkSeen(playerUid, clueId);

            // Record acquisition cooldown: clue drop for this ritual starts the cooldown window.
            RitualConfig config = RenteVoModSystem.Config;
            // A cooldown of zero or less skips recording entirely.
            if (config != null && config.ClueAcquisitionCooldownHours > 0f)
            {
                ScrollClueDefinition def = RenteVoModSystem.ScrollClues.Get(clueId);
                string ritualId = def?.RitualId;
                if (!string.IsNullOrEmpty(ritualId))
                {
                    RenteVoModSystem.ClueCooldown.RecordDrop(playerUid, ritualId, currentGameHours);
                }
            }

            if (!(entity is EntityPlayer ep)) return;
            if (!(ep.Player is IServerPlayer sp2)) return;
            RitualNetwork net = RenteVoModSystem.RitualNet;
            if (net == null) return;

            // A failed sync is logged and swallowed, so the discovery, uniqueness and cooldown
            // records above stay in place.
            try
            {
                ClueStateSyncPacket pkt = RenteVoModSystem.BuildClueStateSyncPacket(playerUid, currentGameHours);
                net.SendClueStateTo(sp2, pkt);
            }
            catch (Exception ex)
            {
                api.Logger.Warning($"[RenteVo] Failed to sync clue '{clueId}' to {sp2.PlayerName}: {ex.Message}");
            }
        }
    }
}
