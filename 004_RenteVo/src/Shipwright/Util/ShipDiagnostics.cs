using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Where ship diagnostic lines go: the logger of each side the start bound. The client bind
    /// also hands the door-collision recovery its client world.
    /// </summary>
    public static class ShipDiagnostics
    {
        private static ILogger serverLogger, clientLogger;

        public static void BindServer(ICoreServerAPI sapi) => serverLogger = sapi?.Logger;

        public static void BindClient(ICoreClientAPI capi)
        {
            clientLogger = capi?.Logger;
            RenteVo.Shipwright.Patches.ShipDoorCollisionPatches.BindDiagnosticSurfaces(capi, clientLogger);
        }

        public static void Unbind() => serverLogger = clientLogger = null;

        public static void Emit(string message) => (clientLogger ?? serverLogger)?.Notification(message);
    }
}
