using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace rustboundmagic.src.system;

/// <summary>
/// The mod's network channel on each side. The server sends the nine login sync packets on
/// serverChannel; the client copies each one it receives into RustboundMagic.config, field by field
/// under the same names.
/// </summary>
public static class NetworkHandlerRM
{
    public const string ChannelName = "rustboundmagic";
    public static IServerNetworkChannel serverChannel;
    public static IClientNetworkChannel clientChannel;
    static readonly Type[] LoginSyncPackets = {
        typeof(PCSyncConfigsAtLoginSettingsItemBlock), typeof(PCSyncConfigsAtLoginSettingsRustMage),
        typeof(PCSyncConfigsAtLoginSettingsRitualWorldMagic), typeof(PCSyncConfigsAtLoginSettingsSpellforge),
        typeof(PCSyncConfigsAtLoginSettingsOculus), typeof(PCSyncConfigsAtLoginSettingsMagitrix),
        typeof(PCSyncConfigsAtLoginSettingsGateway), typeof(PCSyncConfigsAtLoginSettingsManaInfusion),
        typeof(PCSyncSpellConfigsAtLoginSettingsInnate)
    };

    public static void InitServer(ICoreServerAPI sapi)
    {
        serverChannel = sapi.Network.RegisterChannel(ChannelName);
        foreach (Type packet in LoginSyncPackets) serverChannel.RegisterMessageType(packet);
    }

    public static void InitClient(ICoreClientAPI capi)
    {
        clientChannel = capi.Network.RegisterChannel(ChannelName);
        foreach (Type packet in LoginSyncPackets) clientChannel.RegisterMessageType(packet);
        clientChannel
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsItemBlock>(ApplyToConfig)
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsRustMage>(ApplyToConfig)
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsRitualWorldMagic>(ApplyToConfig)
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsSpellforge>(ApplyToConfig)
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsOculus>(ApplyToConfig)
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsMagitrix>(ApplyToConfig)
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsGateway>(ApplyToConfig)
            .SetMessageHandler<PCSyncConfigsAtLoginSettingsManaInfusion>(ApplyToConfig)
            .SetMessageHandler<PCSyncSpellConfigsAtLoginSettingsInnate>(ApplyToConfig);
    }

    /// <summary>Copies every field of a received packet into the client's config field of the same name.</summary>
    static void ApplyToConfig<T>(T packet)
    {
        foreach (var field in typeof(T).GetFields())
            typeof(RustboundMagicConfig).GetField(field.Name).SetValue(RustboundMagic.config, field.GetValue(packet));
    }
}
