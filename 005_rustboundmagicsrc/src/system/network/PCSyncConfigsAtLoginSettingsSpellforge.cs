using ProtoBuf;

namespace rustboundmagic.src.system;

/// <summary>The login sync packet RMHelpers.SendPacketSyncConfigsAtLoginSpellforge sends: a field per setting it carries.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PCSyncConfigsAtLoginSettingsSpellforge
{
    public int SPELLFORGE_CIPHERSUCCESSRATE_TIER1;
    public int SPELLFORGE_CIPHERSUCCESSRATE_TIER2;
    public int SPELLFORGE_CIPHERSUCCESSRATE_TIER3;
}
