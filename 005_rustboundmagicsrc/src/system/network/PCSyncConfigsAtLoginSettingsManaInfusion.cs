/*
 * Carries the mana infusion creation time and per-item creation costs at login. The client copies
 * each field into the RustboundMagicConfig field of the same name and type.
 */
using ProtoBuf;

namespace rustboundmagic.src.system;

/// <summary>The login sync packet RMHelpers.SendPacketSyncConfigsAtLoginManaInfusion sends: a field per setting it carries.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PCSyncConfigsAtLoginSettingsManaInfusion
{
    public int MANAINFUSION_ITEMCREATIONTIME;
    public int MANAINFUSION_ITEMCREATIONCOST_WANDTIER1_STICK;
    public int MANAINFUSION_ITEMCREATIONCOST_WANDTIER1_BAMBOO;
    public int MANAINFUSION_ITEMCREATIONCOST_WANDTIER1_BONE;
    public int MANAINFUSION_ITEMCREATIONCOST_WANDTIER2_WOODVARIANT;
    public int MANAINFUSION_ITEMCREATIONCOST_WANDTIER3_METALVARIANT;
    public int MANAINFUSION_ITEMCREATIONCOST_PRIMORDIALFRAGMENT;
}
