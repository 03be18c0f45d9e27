using ProtoBuf;

namespace rustboundmagic.src.system;

/// <summary>The login sync packet RMHelpers.SendPacketSyncConfigsAtLoginGateway sends: a field per setting it carries.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PCSyncConfigsAtLoginSettingsGateway
{
    public float GATEWAY_ESSENCECOST_GLOBALMODIFIER;
}
