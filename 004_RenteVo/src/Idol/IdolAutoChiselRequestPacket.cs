using ProtoBuf;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// Protobuf field numbers must stay fixed so both sides of the wire agree.
    /// </summary>
    [ProtoContract]
    public sealed class IdolAutoChiselRequestPacket
    {
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        [ProtoMember(4)] public string TargetTier { get; set; } = "";
    }

    public static class IdolAutoChiselPolicy
    {
        // Quality ladder, lowest first.
        private static readonly string[] _qualityLadder =
        {
            "novice",
            "practiced",
            "skilled",
            "master",
        };

        // Quality tier an auto-chisel aims for at the given mastery tier,
        // or null when the mastery tier has no auto-chisel target.
        public static string? GetAutoChiselTargetTier(string masteryTier)
        {
            // Match is case-sensitive and exact; the target is always below the mastery name, and
            // mastery tiers not listed get no auto-chisel.
            return masteryTier switch
            {
                "skilled" => "novice",
                "master" => "practiced",
                "devoted" => "skilled",
                "elder" => "master",
                _ => null,
            };
        }

        // Position of a quality tier on the ladder, or -1 when unknown/empty.
        public static int QualityTierIndex(string? qualityTier)
        {
            if (string.IsNullOrEmpty(qualityTier)) return -1;
            for (int i = 0; i < _qualityLadder.Length; i++)
            {
                if (string.Equals(_qualityLadder[i], qualityTier, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        // Reject lateral / downgrade auto-chisels: the target tier must be a
        // higher index on the ladder than the existing tier.
        public static bool TargetIsAdvance(string? existingTier, string? targetTier)
        {
            int target = QualityTierIndex(targetTier);
            if (target < 0) return false;
            int existing = QualityTierIndex(existingTier);
            // existing = -1 (no tier yet) accepts any tier; otherwise
            // require a strict increase.
            return target > existing;
        }

        // Validate that the consumer holds every required material
        // before a formation chisel runs. Required materials are
        // matched on normalized code; empty or null lists always pass.
        // Returns the missing list using the ORIGINAL (un-normalized)
        // entry names.
        public static List<string> MissingRequiredMaterials(string[]? requiredMaterials, HashSet<string>? presentCodes)
        {
            var missing = new List<string>();
            if (requiredMaterials == null || requiredMaterials.Length == 0) return missing;
            // Both sides are normalized so differently written codes for one material still match.
            var present = MaterialNormalization.NormalizeSet(presentCodes ?? new HashSet<string>());
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < requiredMaterials.Length; i++)
            {
                string code = requiredMaterials[i];
                if (string.IsNullOrEmpty(code)) continue;
                string normalized = MaterialNormalization.Normalize(code);
                if (present.Contains(normalized)) continue;
                // Duplicates that normalize alike are reported once, by the first spelling seen.
                if (seen.Add(normalized)) missing.Add(code);
            }
            return missing;
        }
    }
}
