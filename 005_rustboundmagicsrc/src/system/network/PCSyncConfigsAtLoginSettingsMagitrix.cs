/*
 * Carries six Magitrix runestone settings from server to client at login. Protobuf sends every
 * public field, and NetworkHandlerRM.ApplyToConfig looks up the config field by each field's name,
 * so a field renamed here alone breaks that copy.
 */
using ProtoBuf;

namespace rustboundmagic.src.system;

/// <summary>The login sync packet RMHelpers.SendPacketSyncConfigsAtLoginMagitrix sends: a field per setting it carries.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PCSyncConfigsAtLoginSettingsMagitrix
{
    public int MAGITRIX_RUNESTONETIER1_SMALLELEMENTALCRYSTAL_DESTRUCTION;
    public int MAGITRIX_RUNESTONETIER1_LARGEELEMENTALCRYSTAL_DESTRUCTION;
    public int MAGITRIX_RUNESTONETIER2_SMALLELEMENTALCRYSTAL_DESTRUCTION;
    public int MAGITRIX_RUNESTONETIER2_LARGEELEMENTALCRYSTAL_DESTRUCTION;
    public int MAGITRIX_RUNESTONETIER3_SMALLELEMENTALCRYSTAL_DESTRUCTION;
    public int MAGITRIX_RUNESTONETIER3_LARGEELEMENTALCRYSTAL_DESTRUCTION;
}
