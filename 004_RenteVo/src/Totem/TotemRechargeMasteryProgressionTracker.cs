/*
 * Tracks per-player, per-totem-type mastery in a tree stored under one root key in the player
 * entity's WatchedAttributes. Each type keeps a tier, a running credit count and a
 * wireframe-unlocked tier. Each recharge credit adds one credit and may move the wireframe tier up
 * one step once the config threshold for the next tier is reached. The current tier changes only
 * through SetMasteryTier. Readers never create nodes and fall back to novice or 0. Every writer
 * marks the root dirty after changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RenteVo.Totem
{
    /// <summary>
    /// Protobuf-serialized view of one totem type's mastery. The ProtoMember numbers are the wire
    /// field ids, so renumbering them breaks compatibility with already-encoded data.
    /// </summary>
    [ProtoContract]
    public sealed class TotemMasteryEntry
    {
        [ProtoMember(1)]
        public string TotemTypeId { get; set; } = "";

        [ProtoMember(2)]
        public string CurrentTier { get; set; } = "novice";

        [ProtoMember(3)]
        public int CreditsEarned { get; set; }

        /// <summary>
        /// Defaults to int.MaxValue, the same value GetCreditsRequired returns when there is no
        /// further tier.
        /// </summary>
        [ProtoMember(4)]
        public int CreditsNeeded { get; set; } = int.MaxValue;

        [ProtoMember(5)]
        public string WireframeUnlocked { get; set; } = "novice";
    }

    /// <summary>
    /// Carries a list of per-type entries plus a fingerprint string, for sending mastery state as
    /// one message.
    /// </summary>
    [ProtoContract]
    public sealed class TotemMasterySyncPacket
    {
        [ProtoMember(1)]
        public List<TotemMasteryEntry> Entries { get; set; } = new();

        [ProtoMember(2)]
        public string Fingerprint { get; set; } = "";
    }

    /// <summary>
    /// Has no fields; only its type identifies the message.
    /// </summary>
    [ProtoContract]
    public sealed class TotemMasterySyncRequest { }

    /// <summary>
    /// Stateless helpers; all persistent state lives in the player's WatchedAttributes, so every
    /// call reads or writes the live tree.
    /// </summary>
    public static class TotemMasteryTracker
    {
        public const string TIER_NOVICE   = "novice";
        public const string TIER_PRACTICED = "practiced";
        public const string TIER_SKILLED   = "skilled";
        public const string TIER_MASTER    = "master";

        private const string ROOT_KEY = "ra_totemMastery";
        private const string ATTR_TIER = "tier";
        private const string ATTR_CREDITS = "credits";
        private const string ATTR_WIREFRAME_UNLOCKED = "wireframeUnlocked";

        /// <summary>
        /// Order matters: array position defines rank, and GetNextTierAbove steps through it.
        /// Novice is index 0 and master is the last index.
        /// </summary>
        private static readonly string[] _tiersInOrder = { TIER_NOVICE, TIER_PRACTICED, TIER_SKILLED, TIER_MASTER };

        public static IReadOnlyList<string> GetTierOrder() => _tiersInOrder;

        /// <summary>
        /// Matches case-insensitively, so "Skilled" passes. Null and empty are rejected.
        /// </summary>
        public static bool IsValidTier(string tier)
        {
            if (string.IsNullOrEmpty(tier)) return false;
            foreach (var t in _tiersInOrder)
                if (string.Equals(t, tier, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns -1 for unknown or null tiers, which callers treat as "no next tier".
        /// </summary>
        private static int TierIndex(string tier)
        {
            for (int i = 0; i < _tiersInOrder.Length; i++)
                if (string.Equals(_tiersInOrder[i], tier, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static string GetNextTierAbove(string tier)
        {
            int idx = TierIndex(tier);
            // Both unknown tiers and master (the last index) give null, which ends progression.
            if (idx < 0 || idx >= _tiersInOrder.Length - 1) return null;
            return _tiersInOrder[idx + 1];
        }

        /// <summary>
        /// Matching is exact against the lowercase constants. Novice, unknown tiers and a null
        /// config all return int.MaxValue, which callers read as "no threshold".
        /// </summary>
        public static int GetCreditsRequired(string targetTier, RitualConfig config)
        {
            if (config == null) return int.MaxValue;
            return targetTier switch
            {
                TIER_PRACTICED => config.TotemMasteryCreditsForPracticed,
                TIER_SKILLED   => config.TotemMasteryCreditsForSkilled,
                TIER_MASTER    => config.TotemMasteryCreditsForMaster,
                _              => int.MaxValue,
            };
        }

        /// <summary>
        /// Creates the per-type subtree on first write. Read paths use GetTreeAttribute directly so
        /// they never add empty nodes.
        /// </summary>
        private static ITreeAttribute GetOrCreateTypeTree(ITreeAttribute root, string totemType)
        {
            var existing = root.GetTreeAttribute(totemType);
            if (existing == null)
            {
                existing = new TreeAttribute();
                root[totemType] = existing;
            }
            return existing;
        }

        /// <summary>
        /// Lazily creates the root under ROOT_KEY. It is used only by writers, so a player who was
        /// never credited has no root at all.
        /// </summary>
        private static ITreeAttribute GetOrCreateRoot(IServerPlayer player)
        {
            var watched = player.Entity.WatchedAttributes;
            var root = watched.GetTreeAttribute(ROOT_KEY);
            if (root == null)
            {
                root = new TreeAttribute();
                watched[ROOT_KEY] = root;
            }
            return root;
        }

        /// <summary>
        /// Missing player, root or type subtree all mean novice. A stored string that fails
        /// IsValidTier is also reported as novice instead of being passed on.
        /// </summary>
        public static string GetMasteryTier(IServerPlayer player, string totemType)
        {
            if (player?.Entity == null || string.IsNullOrEmpty(totemType)) return TIER_NOVICE;
            var root = player.Entity.WatchedAttributes.GetTreeAttribute(ROOT_KEY);
            if (root == null) return TIER_NOVICE;
            var tree = root.GetTreeAttribute(totemType);
            if (tree == null) return TIER_NOVICE;
            var tier = tree.GetString(ATTR_TIER, TIER_NOVICE);
            return IsValidTier(tier) ? tier : TIER_NOVICE;
        }

        public static int GetCredits(IServerPlayer player, string totemType)
        {
            if (player?.Entity == null || string.IsNullOrEmpty(totemType)) return 0;
            var root = player.Entity.WatchedAttributes.GetTreeAttribute(ROOT_KEY);
            if (root == null) return 0;
            var tree = root.GetTreeAttribute(totemType);
            if (tree == null) return 0;
            return tree.GetInt(ATTR_CREDITS, 0);
        }

        public static string GetWireframeUnlocked(IServerPlayer player, string totemType)
        {
            if (player?.Entity == null || string.IsNullOrEmpty(totemType)) return TIER_NOVICE;
            var root = player.Entity.WatchedAttributes.GetTreeAttribute(ROOT_KEY);
            if (root == null) return TIER_NOVICE;
            var tree = root.GetTreeAttribute(totemType);
            if (tree == null) return TIER_NOVICE;
            var wf = tree.GetString(ATTR_WIREFRAME_UNLOCKED, TIER_NOVICE);
            return IsValidTier(wf) ? wf : TIER_NOVICE;
        }

        /// <summary>
        /// Throws ArgumentException for an unrecognised tier, but returns silently for a missing
        /// player or empty type. It also overwrites the wireframe tier with the same value, which
        /// can move the wireframe tier down as well as up.
        /// </summary>
        public static void SetMasteryTier(IServerPlayer player, string totemType, string tier, RitualConfig config = null, bool syncCredits = false)
        {
            if (player?.Entity == null || string.IsNullOrEmpty(totemType)) return;
            if (!IsValidTier(tier))
                throw new ArgumentException("Unknown totem mastery tier: " + tier, ATTR_TIER);
            var root = GetOrCreateRoot(player);
            var tree = GetOrCreateTypeTree(root, totemType);
            tree.SetString(ATTR_TIER, tier);
            tree.SetString(ATTR_WIREFRAME_UNLOCKED, tier);
            // With syncCredits set, credits are raised to at least the target tier's requirement
            // but never lowered. For example, setting skilled with a requirement of 25 moves 10
            // credits to 25 and leaves 40 as it is. Novice has no requirement, so credits stay
            // unchanged.
            if (syncCredits && config != null)
            {
                int min = GetCreditsRequired(tier, config);
                if (min != int.MaxValue)
                {
                    var cur = tree.GetInt(ATTR_CREDITS, 0);
                    if (cur < min) tree.SetInt(ATTR_CREDITS, min);
                }
            }
            // Flags the root path as changed so the engine resends the watched attribute.
            player.Entity.WatchedAttributes.MarkPathDirty(ROOT_KEY);
        }

        /// <summary>
        /// Return value of RecordRechargeCredit. NewWireframeUnlocked is true only when this very
        /// call raised the wireframe tier.
        /// </summary>
        public readonly struct CreditResult
        {
            public int NewCreditCount { get; init; }
            public string CurrentTier { get; init; }
            public string WireframeUnlocked { get; init; }
            public bool NewWireframeUnlocked { get; init; }
            public string TotemType { get; init; }
        }

        /// <summary>
        /// Adds exactly one credit per call and advances the wireframe tier at most one step.
        /// Credits are cumulative and never reset on unlock, so thresholds are totals. With
        /// practiced at 10 and skilled at 25, the 10th credit unlocks practiced and the 25th
        /// unlocks skilled.
        /// </summary>
        public static CreditResult RecordRechargeCredit(IServerPlayer player, string totemType, RitualConfig config)
        {
            // These readers handle a null player or empty type themselves, so calling them before
            // the guard below is fine.
            var curTier = GetMasteryTier(player, totemType);
            var curWf = GetWireframeUnlocked(player, totemType);
            if (player?.Entity == null || string.IsNullOrEmpty(totemType) || config == null)
                return new CreditResult {
                    NewCreditCount = 0,
                    CurrentTier = curTier,
                    WireframeUnlocked = curWf,
                    NewWireframeUnlocked = false,
                    TotemType = totemType ?? ""
                };
            var root = GetOrCreateRoot(player);
            var tree = GetOrCreateTypeTree(root, totemType);
            var oldCredits = tree.GetInt(ATTR_CREDITS, 0);
            var newCredits = oldCredits + 1;
            tree.SetInt(ATTR_CREDITS, newCredits);
            bool wireframeChanged = false;
            string newWireframe = curWf;
            // The next step is computed from the wireframe tier, not the current tier. The two can
            // differ after recharges until SetMasteryTier aligns them.
            var next = GetNextTierAbove(curWf);
            if (next != null)
            {
                var need = GetCreditsRequired(next, config);
                if (need != int.MaxValue && newCredits >= need)
                {
                    tree.SetString(ATTR_WIREFRAME_UNLOCKED, next);
                    newWireframe = next;
                    wireframeChanged = true;
                    // Sends a chat notification only when a threshold is crossed, after the new
                    // tier is written.
                    NotifyWireframeUnlock(player, totemType, next);
                }
            }
            player.Entity.WatchedAttributes.MarkPathDirty(ROOT_KEY);
            return new CreditResult {
                NewCreditCount = newCredits,
                CurrentTier = curTier,
                WireframeUnlocked = newWireframe,
                NewWireframeUnlocked = wireframeChanged,
                TotemType = totemType
            };
        }

        /// <summary>
        /// Returns null when nothing has been recorded yet. Unlike the writers, this never creates
        /// a root.
        /// </summary>
        public static ITreeAttribute ToTreeAttributes(IServerPlayer player)
        {
            if (player?.Entity == null) return null;
            return player.Entity.WatchedAttributes.GetTreeAttribute(ROOT_KEY);
        }

        /// <summary>
        /// Replaces the per-player mastery tree with a sanitized copy of <paramref name="source"/>.
        /// </summary>
        public static void FromTreeAttributes(IServerPlayer player, ITreeAttribute source)
        {
            if (player?.Entity == null || source == null) return;
            var cleaned = new TreeAttribute();
            foreach (var entry in source)
            {
                // Skips entries that are not subtrees. Only tier, credits and wireframe are
                // copied, so any other keys in a subtree are dropped.
                if (entry.Value is not ITreeAttribute sub) continue;
                var key = entry.Key;
                var next = new TreeAttribute();
                var t = sub.GetString(ATTR_TIER, TIER_NOVICE);
                next.SetString(ATTR_TIER, IsValidTier(t) ? t : TIER_NOVICE);
                var c = sub.GetInt(ATTR_CREDITS, 0);
                // Clamps negative credits to 0. Invalid tier or wireframe strings fall back to
                // novice.
                next.SetInt(ATTR_CREDITS, Math.Max(0, c));
                var w = sub.GetString(ATTR_WIREFRAME_UNLOCKED, TIER_NOVICE);
                next.SetString(ATTR_WIREFRAME_UNLOCKED, IsValidTier(w) ? w : TIER_NOVICE);
                cleaned[key] = next;
            }
            // Replaces the whole root, so any type that is absent from the source is erased from
            // the player.
            player.Entity.WatchedAttributes[ROOT_KEY] = cleaned;
            player.Entity.WatchedAttributes.MarkPathDirty(ROOT_KEY);
        }

        public struct MasterySnapshot
        {
            public string TotemType;
            public string Tier;
            public int Credits;
            public string WireframeUnlocked;
            /// <summary>
            /// Holds int.MaxValue when the wireframe tier is already master or no threshold is
            /// configured.
            /// </summary>
            public int CreditsForNextUnlock;
        }

        public static MasterySnapshot GetSnapshot(IServerPlayer player, string totemType, RitualConfig config)
        {
            var wireframe = GetWireframeUnlocked(player, totemType);
            var nextTier = GetNextTierAbove(wireframe);
            // The requirement is based on the wireframe tier, the same tier RecordRechargeCredit
            // steps from. At master, nextTier is null and the value is int.MaxValue.
            var need = nextTier != null ? GetCreditsRequired(nextTier, config) : int.MaxValue;
            return new MasterySnapshot
            {
                TotemType = totemType,
                Tier = GetMasteryTier(player, totemType),
                Credits = GetCredits(player, totemType),
                WireframeUnlocked = wireframe,
                CreditsForNextUnlock = need,
            };
        }

        public static List<MasterySnapshot> GetFullReport(IServerPlayer player, IEnumerable<string> knownTotemTypes, RitualConfig config)
        {
            var list = new List<MasterySnapshot>();
            if (player == null || knownTotemTypes == null || config == null) return list;
            foreach (var t in knownTotemTypes)
                list.Add(GetSnapshot(player, t, config));
            return list;
        }

        /// <summary>
        /// Lists only keys whose values are subtrees. Types that were never credited or set do not
        /// appear.
        /// </summary>
        public static List<string> GetTrackedTypes(IServerPlayer player)
        {
            var list = new List<string>();
            if (player?.Entity == null) return list;
            var root = player.Entity.WatchedAttributes.GetTreeAttribute(ROOT_KEY);
            if (root == null) return list;
            foreach (var kv in root)
                if (kv.Value is ITreeAttribute) list.Add(kv.Key);
            return list;
        }

        /// <summary>
        /// Removes the entire root. Later reads then report novice and 0 credits for every type.
        /// </summary>
        public static void ResetAll(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            player.Entity.WatchedAttributes.RemoveAttribute(ROOT_KEY);
            player.Entity.WatchedAttributes.MarkPathDirty(ROOT_KEY);
        }

        public static void ResetType(IServerPlayer player, string totemType)
        {
            if (player?.Entity == null || string.IsNullOrEmpty(totemType)) return;
            var root = player.Entity.WatchedAttributes.GetTreeAttribute(ROOT_KEY);
            if (root == null) return;
            // Removes only this type's subtree. The root remains even if it ends up empty.
            root.RemoveAttribute(totemType);
            player.Entity.WatchedAttributes.MarkPathDirty(ROOT_KEY);
        }

        private static void NotifyWireframeUnlock(IServerPlayer player, string totemType, string newTier)
        {
            // Falls back to the raw type id and tier id when no language entry exists.
            var totemName = Lang.GetIfExists("rentevo:totem-" + totemType) ?? totemType;
            var tierName  = Lang.GetIfExists("rentevo:mastery-tier-" + newTier) ?? newTier;
            player.SendMessage(GlobalConstants.GeneralChatGroup, $"Totem mastery: {totemName} {tierName} wireframe unlocked!", Vintagestory.API.Common.EnumChatType.Notification);
        }
    }
}
