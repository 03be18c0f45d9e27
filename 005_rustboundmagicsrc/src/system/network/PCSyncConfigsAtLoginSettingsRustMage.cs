using ProtoBuf;

namespace rustboundmagic.src.system;

/// <summary>The login sync packet RMHelpers.SendPacketSyncConfigsAtLoginRustMage sends: a field per setting it carries.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PCSyncConfigsAtLoginSettingsRustMage
{
    public bool LOCK_ALL_MAGIC_TO_RUSTMAGE_ONLY;
    public int ENTITYBEHAVIOR_MAXEXPTONEXTMAXMANALEVEL_MULTIPLIER_RUSTMAGE;
    public bool ITEMSPELLSCROLL_RESTRICTEDTOMAGES;
}
