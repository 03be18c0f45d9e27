/*
 * Names skill tiers and maps them to numeric levels; both arrays list tiers highest first, and the
 * idol list stops at master.
 */
namespace RenteVo.Util;

public static class IdolTiers
{
    public const string NOVICE = "novice";
    public const string PRACTICED = "practiced";
    public const string SKILLED = "skilled";
    public const string MASTER = "master";
    public const string DEVOTED = "devoted";
    public const string ELDER = "elder";

    public static readonly string[] IDOL_ORDER =
        [MASTER, SKILLED, PRACTICED, NOVICE];

    public static readonly string[] MASTERY_ORDER =
        [ELDER, DEVOTED, MASTER, SKILLED, PRACTICED, NOVICE];

    /// <summary>
    /// Matching ignores case, and null or unknown names give 0, the same level as novice.
    /// </summary>
    public static int TierToLevel(string tier) => tier?.ToLowerInvariant() switch
    {
        NOVICE => 0,
        PRACTICED => 1,
        SKILLED => 2,
        MASTER => 3,
        DEVOTED => 4,
        ELDER => 5,
        _ => 0
    };
}
