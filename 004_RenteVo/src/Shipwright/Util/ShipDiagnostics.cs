using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>Where ship diagnostic lines go: the logger of the side the start bound last
/// (server, else client); nothing is written while unbound.</summary>
public static class ShipDiagnostics
{
    private static ILogger? serverLogger, clientLogger;

    public static void BindServer(ICoreServerAPI sapi) => serverLogger = sapi.Logger;

    public static void BindClient(ICoreClientAPI capi) => clientLogger = capi.Logger;

    public static void Unbind() { serverLogger = null; clientLogger = null; }

    public static void Emit(string line) => (serverLogger ?? clientLogger)?.Notification("{0}", line);
}
