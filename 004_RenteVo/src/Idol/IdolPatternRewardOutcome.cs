using System.Collections.Generic;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// Per-player idol pattern unlock state. Stored under a
    /// <c>ra_idolpattern_{templateId}</c> key in the player's
    /// <c>WorldData</c>; non-empty value means "known".
    /// One row per pattern keeps the unlock check O(1) (a single
    /// <c>WorldData.GetModData</c> read) without serialising a list
    /// back into a string for every grant.
    /// </summary>
    public static class IdolPatternRewardOutcome
    {
        private const string KNOWLEDGE_KEY_PREFIX = "ra_idolpattern_";

        /// <summary>
        /// Mark a pattern as known and send the player a notification.
        /// Idempotent — re-granting a known pattern silently no-ops at
        /// the ModData layer and skips the chat notification too.
        /// </summary>
        public static void GrantPattern(ICoreServerAPI sapi, IServerPlayer player, string templateId)
        {
            if (player == null || string.IsNullOrEmpty(templateId)) return;

            string key = KNOWLEDGE_KEY_PREFIX + templateId;
            string existing = player.WorldData.GetModData<string>(key, null);
            if (!string.IsNullOrEmpty(existing))
            {
                // Already known — silent no-op so a player who already
                // has the pattern isn't notified twice.
                return;
            }

            // The row is written before the name lookup and the message, so a missing template or
            // language entry still leaves the pattern granted.
            player.WorldData.SetModData(key, "1");

            // IdolTemplates may be null, and Lang.GetIfExists may find no entry for the display
            // name key; either way the raw template id is shown, so the notification always names
            // something.
            IdolTemplate template = RenteVoModSystem.IdolTemplates?.Get(templateId);
            string name = template == null
                ? templateId
                : Lang.GetIfExists(template.DisplayNameLangKey) ?? templateId;

            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                "A new pattern has been revealed to you: " + name,
                EnumChatType.Notification
            );

            ModLog.Debug(sapi.Logger,
                $"Granted idol pattern '{templateId}' " +
                $"to player {player.PlayerName}.");

            // Runs only on a fresh grant. GrantAllPatterns therefore pushes once per newly
            // unlocked pattern: with 12 templates and 3 already known, that is 9 pushes and 9
            // messages.
            RenteVoModSystem.PushIdolStateToPlayer(player);
        }

        /// <summary>
        /// True iff the player has been granted this pattern. Goes through
        /// here rather than touching WorldData directly so the key prefix
        /// stays a single source of truth.
        /// </summary>
        public static bool PlayerKnowsPattern(IServerPlayer player, string templateId)
        {
            if (player == null || string.IsNullOrEmpty(templateId)) return false;
            string key = KNOWLEDGE_KEY_PREFIX + templateId;
            string value = player.WorldData.GetModData<string>(key, null);
            // Any non-empty value counts as known, not only the "1" that GrantPattern writes.
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Return the set of template ids this player has unlocked,
        /// scoped to the supplied registry. WorldData persists per-key so
        /// we walk the registry rather than enumerating the player's full
        /// WorldData (which would also pick up unrelated mod state).
        /// </summary>
        public static HashSet<string> GetKnownPatterns(
            IServerPlayer player,
            IdolTemplateRegistry registry)
        {
            // Ids go into a case-insensitive set, but each one is checked against a key built from
            // the id exactly as the registry stores it, so the storage lookup keeps the registry's
            // casing.
            var result = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (player == null || registry == null) return result;
            foreach (string id in registry.AllTemplates.Keys)
            {
                if (PlayerKnowsPattern(player, id)) result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Grant every known template to a player in one call.
        /// </summary>
        public static void GrantAllPatterns(
            ICoreServerAPI sapi,
            IServerPlayer player,
            IdolTemplateRegistry registry)
        {
            // There is no null guard here, unlike RevokeAllPatterns: a null registry fails on
            // AllTemplates, while a null player is dropped inside GrantPattern.
            foreach (string id in registry.AllTemplates.Keys)
            {
                GrantPattern(sapi, player, id);
            }
        }

        /// <summary>
        /// Revoke every template from a player's known set. Removes
        /// the WorldData rows so a fresh grant later restarts cleanly.
        /// </summary>
        public static void RevokeAllPatterns(IServerPlayer player, IdolTemplateRegistry registry)
        {
            if (player == null || registry == null) return;
            foreach (string id in registry.AllTemplates.Keys)
            {
                string key = KNOWLEDGE_KEY_PREFIX + id;
                // Only ids still in the registry are removed; a row for an id that has since left
                // the registry stays in WorldData.
                player.WorldData.RemoveModdata(key);
            }
            // One push after all the removals, rather than one per pattern as in the grant path.
            RenteVoModSystem.PushIdolStateToPlayer(player);
        }
    }
}
