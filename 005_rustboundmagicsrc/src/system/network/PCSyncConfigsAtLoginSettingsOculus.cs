/*
 * Carries the Oculus grimoire settings at login: essence amounts per tier, a synthesis flag and
 * the low and high bounds of five rolled values. Each field is copied by name into the client
 * config, so names must match there.
 */
using ProtoBuf;

namespace rustboundmagic.src.system;

/// <summary>The login sync packet RMHelpers.SendPacketSyncConfigsAtLoginOculus sends: a field per setting it carries.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PCSyncConfigsAtLoginSettingsOculus
{
    public int OCULUS_CREATION_ESSENCE_AMOUNT_GRIMOIRE_TIER1;
    public int OCULUS_CREATION_ESSENCE_AMOUNT_GRIMOIRE_TIER2;
    public int OCULUS_CREATION_ESSENCE_AMOUNT_GRIMOIRE_TIER3;
    /// <summary>
    /// This is the only bool in the packet. All other fields are ints.
    /// </summary>
    public bool OCULUS_GRIMOIRE_CREATION_ENABLERANDOMATTRIBUTESFROMSYNTHESIS;
    /// <summary>
    /// Each _LOWRNG and _HIGHRNG pair travels as two separate ints. Nothing here relates one to the
    /// other.
    /// </summary>
    public int OCULUS_GRIMOIRE_CREATION_MANACOST_LOWRNG;
    public int OCULUS_GRIMOIRE_CREATION_MANACOST_HIGHRNG;
    public int OCULUS_GRIMOIRE_CREATION_CASTTIME_LOWRNG;
    public int OCULUS_GRIMOIRE_CREATION_CASTTIME_HIGHRNG;
    public int OCULUS_GRIMOIRE_CREATION_DURATION_LOWRNG;
    public int OCULUS_GRIMOIRE_CREATION_DURATION_HIGHRNG;
    public int OCULUS_GRIMOIRE_CREATION_DAMAGE_LOWRNG;
    public int OCULUS_GRIMOIRE_CREATION_DAMAGE_HIGHRNG;
    public int OCULUS_GRIMOIRE_CREATION_STATS_LOWRNG;
    public int OCULUS_GRIMOIRE_CREATION_STATS_HIGHRNG;
}
