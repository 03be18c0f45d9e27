/*
 * Keeps a per-player usage count and a mastery band (0 to 3) for each of three fixture templates,
 * both stored in the player's world mod data under separate keys. AddCount and SetCount write the
 * count and then call RecomputeBand, which maps the count onto that template's threshold table.
 * When the band changes, RecomputeBand stores it and pushes idol state to the player, and on a
 * rise it also sends a chat notice. The read methods accept a null player and return zero or
 * Novice. ResetAll deletes both keys for every known template.
 */
using System;
using System.Collections.Generic;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Mastery
{
    public static class ShipwrightMasteryTracker
    {
        /// <summary>
        /// Band numbers index the threshold arrays, and BAND_COUNT equals their length; GetBand
        /// uses it as the upper clamp.
        /// </summary>
        public const int BAND_NOVICE = 0;
        public const int BAND_PRACTICED = 1;
        public const int BAND_SKILLED = 2;
        public const int BAND_MASTER = 3;
        public const int BAND_COUNT = 4;

        public const string TEMPLATE_WHEEL = "shipwright-wheel";
        public const string TEMPLATE_OARS = "shipwright-oars";
        public const string TEMPLATE_SAILS = "shipwright-sails";

        /// <summary>
        /// The count and the band are kept under separate keys, so the stored band changes only
        /// through RecomputeBand or ResetAll.
        /// </summary>
        private const string COUNT_KEY_PREFIX = "ra_swmastery_v1_count_";
        private const string BAND_KEY_PREFIX = "ra_swmastery_v1_band_";

        public static readonly IReadOnlyList<string> KnownTemplates = new[] { TEMPLATE_WHEEL, TEMPLATE_OARS, TEMPLATE_SAILS };

        /// <summary>
        /// Each index is a band and its value is the minimum count for it. For example, a wheel
        /// count of 250_000 is at least 240_000 but below 360_000, so it gives band 2.
        /// </summary>
        private static readonly long[] _wheelThresholds = { 0L, 120_000L, 240_000L, 360_000L };
        private static readonly long[] _sailsThresholds = { 0L, 1_800_000L, 3_600_000L, 5_400_000L };
        private static readonly long[] _oarsThresholds = { 0L, 33_333L, 66_666L, 100_000L };

        /// <summary>
        /// Writers check this first, because GetThresholds, which RecomputeBand calls, throws for
        /// any other id.
        /// </summary>
        private static bool IsKnownTemplate(string templateId)
        {
            return templateId == TEMPLATE_WHEEL
                || templateId == TEMPLATE_OARS
                || templateId == TEMPLATE_SAILS;
        }

        /// <summary>
        /// Returns the static array itself, so a caller that changes its contents changes banding
        /// for every player.
        /// </summary>
        public static long[] GetThresholds(string templateId)
        {
            switch (templateId)
            {
                case TEMPLATE_WHEEL: return _wheelThresholds;
                case TEMPLATE_OARS:  return _oarsThresholds;
                case TEMPLATE_SAILS: return _sailsThresholds;
                default: throw new ArgumentException("Unknown Shipwright fixture template: " + templateId, nameof(templateId));
            }
        }

        /// <summary>
        /// Does not check IsKnownTemplate, so any non-empty id reads whatever is stored under its
        /// key, or 0 when the key is absent.
        /// </summary>
        public static long GetCount(IServerPlayer player, string templateId)
        {
            if (player == null || string.IsNullOrEmpty(templateId)) return 0L;
            return player.WorldData.GetModData<long>(CountKey(templateId), 0L);
        }

        /// <summary>
        /// Negative values are stored as 0. The band may go down here with no notice, and idol
        /// state is pushed again even if RecomputeBand already pushed it.
        /// </summary>
        public static void SetCount(IServerPlayer player, string templateId, long value)
        {
            if (player == null || string.IsNullOrEmpty(templateId)) return;
            if (!IsKnownTemplate(templateId)) return;
            long clamped = Math.Max(0L, value);
            player.WorldData.SetModData(CountKey(templateId), clamped);
            RecomputeBand(player, templateId);
            RenteVoModSystem.PushIdolStateToPlayer(player);
        }

        private static string CountKey(string templateId) => COUNT_KEY_PREFIX + templateId;
        private static string BandKey(string templateId) => BAND_KEY_PREFIX + templateId;

        /// <summary>
        /// Clamps the stored value into range, so a stored 7 reads as Master and -1 reads as
        /// Novice.
        /// </summary>
        public static int GetBand(IServerPlayer player, string templateId)
        {
            if (player == null || string.IsNullOrEmpty(templateId)) return BAND_NOVICE;
            int raw = player.WorldData.GetModData<int>(BandKey(templateId), 0);
            if (raw < BAND_NOVICE) return BAND_NOVICE;
            if (raw >= BAND_COUNT) return BAND_MASTER;
            return raw;
        }

        /// <summary>
        /// bandBefore is read before validation so that the rejection path reports equal bands and
        /// Advanced is false. Only positive deltas are applied.
        /// </summary>
        public static RecordResult AddCount(IServerPlayer player, string templateId, long delta)
        {
            int bandBefore = GetBand(player, templateId);
            if (player == null || string.IsNullOrEmpty(templateId) || !IsKnownTemplate(templateId) || delta <= 0L)
            {
                long unchangedCount = player == null ? 0L : GetCount(player, templateId);
                return new RecordResult { NewCount = unchangedCount, BandBefore = bandBefore, BandAfter = bandBefore };
            }

            long before = GetCount(player, templateId);
            long after = before + delta;
            // If the addition wraps negative, the count saturates. For example, long.MaxValue - 1
            // plus 5 becomes long.MaxValue.
            if (after < before) after = long.MaxValue;
            player.WorldData.SetModData(CountKey(templateId), after);
            int bandAfter = RecomputeBand(player, templateId);
            return new RecordResult { NewCount = after, BandBefore = bandBefore, BandAfter = bandAfter };
        }

        /// <summary>
        /// Scans from the highest threshold down, and the first one the count meets gives the band.
        /// Index 0 is 0, so any non-negative count is at least Novice. The comparison uses the raw
        /// stored band, not the clamped GetBand value.
        /// </summary>
        private static int RecomputeBand(IServerPlayer player, string templateId)
        {
            long count = GetCount(player, templateId);
            long[] thresholds = GetThresholds(templateId);
            int band = BAND_NOVICE;
            for (int i = thresholds.Length - 1; i >= 0; i--)
            {
                if (count >= thresholds[i]) { band = i; break; }
            }
            int previous = player.WorldData.GetModData<int>(BandKey(templateId), 0);
            if (band != previous)
            {
                player.WorldData.SetModData(BandKey(templateId), band);
                if (band > previous) NotifyBandAdvance(player, templateId, band);
                RenteVoModSystem.PushIdolStateToPlayer(player);
            }
            return band;
        }

        private static void NotifyBandAdvance(IServerPlayer player, string templateId, int newBand)
        {
            // The format string takes the template label as {0} and the tier label as {1}, and
            // falls back to English when the lang key is missing.
            string name = TemplateLabel(templateId);
            string tier = BandLabel(newBand);
            string fmt = Lang.GetIfExists("rentevo:shipwright-mastery-advance") ?? "Mastery advanced: {0} -> {1}";
            string message = string.Format(fmt, name, tier);
            player.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);

            // Logging happens only when a server API can be reached through the player's entity;
            // the chat message is sent either way.
            var sapi = player.Entity?.World?.Api as ICoreServerAPI;
            var logger = sapi?.Logger;
            if (logger != null)
            {
                ModLog.RitualEvent(logger, "sw-mastery-band",
                    $"player={player.PlayerName} ({player.PlayerUID}) " +
                    $"template={templateId} advanced -> band={newBand} ({tier})");
            }
        }

        /// <summary>
        /// Values outside 0 to 3 return the literal "Unknown".
        /// </summary>
        public static string BandLabel(int band)
        {
            switch (band)
            {
                case BAND_NOVICE: return Lang.GetIfExists("rentevo:mastery-tier-novice") ?? "Novice";
                case BAND_PRACTICED: return Lang.GetIfExists("rentevo:mastery-tier-practiced") ?? "Practiced";
                case BAND_SKILLED: return Lang.GetIfExists("rentevo:mastery-tier-skilled") ?? "Skilled";
                case BAND_MASTER: return Lang.GetIfExists("rentevo:mastery-tier-master") ?? "Master";
                default: return "Unknown";
            }
        }

        public static string TemplateLabel(string templateId)
        {
            switch (templateId)
            {
                case TEMPLATE_WHEEL: return Lang.GetIfExists("rentevo:shipwright-mastery-wheel") ?? "Helmsmanship";
                case TEMPLATE_OARS: return Lang.GetIfExists("rentevo:shipwright-mastery-oars") ?? "Oarsmanship";
                case TEMPLATE_SAILS: return Lang.GetIfExists("rentevo:shipwright-mastery-sails") ?? "Sailcraft";
                // An unknown id is shown as the raw id.
                default: return templateId;
            }
        }

        public struct MasterySnapshot
        {
            public string TemplateId;
            public long Count;
            public int Band;
        }

        public static MasterySnapshot GetSnapshot(IServerPlayer player, string templateId)
        {
            return new MasterySnapshot
            {
                TemplateId = templateId,
                Count = GetCount(player, templateId),
                Band = GetBand(player, templateId),
            };
        }

        /// <summary>
        /// Entries follow KnownTemplates order: wheel, oars, sails. A null player gives an empty
        /// list.
        /// </summary>
        public static List<MasterySnapshot> GetAllSnapshots(IServerPlayer player)
        {
            var list = new List<MasterySnapshot>(KnownTemplates.Count);
            if (player == null) return list;
            foreach (string t in KnownTemplates)
            {
                list.Add(GetSnapshot(player, t));
            }
            return list;
        }

        /// <summary>
        /// Removes the keys rather than writing zeros, so later reads return the defaults of 0 and
        /// Novice. No band notice is sent.
        /// </summary>
        public static void ResetAll(IServerPlayer player)
        {
            if (player == null) return;
            foreach (string t in KnownTemplates)
            {
                player.WorldData.RemoveModdata(CountKey(t));
                player.WorldData.RemoveModdata(BandKey(t));
            }
            RenteVoModSystem.PushIdolStateToPlayer(player);
        }

        public readonly struct RecordResult
        {
            public long NewCount { get; init; }
            public int BandBefore { get; init; }
            public int BandAfter { get; init; }
            /// <summary>
            /// True only when the band strictly rose, so a SetCount-style drop never counts as an
            /// advance.
            /// </summary>
            public bool Advanced => BandAfter > BandBefore;
        }
    }
}
