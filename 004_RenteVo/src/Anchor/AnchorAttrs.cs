/*
 * Holds two attribute key strings: one for an anchor's signature and one for its owner UID.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Anchor;

public static class AnchorAttrs
{
    public const string ATTR_SIGNATURE = "anchorSignature";
    public const string ATTR_OWNER_UID = "anchorOwnerUid";
}
