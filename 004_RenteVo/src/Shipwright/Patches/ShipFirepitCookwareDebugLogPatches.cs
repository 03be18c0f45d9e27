using System.Linq;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Diagnostics for firepit cookware behaviour on ships: a
    /// shared diagnostic log written to <c>firepit-cookware-debug.log</c>.
    /// </summary>
    public static class ShipFirepitCookwareDebugLogPatches
    {
        /// <summary>
        /// The 200000 is a size argument passed to DiagFileLog.
        /// </summary>
        internal static readonly DiagFileLog DiagLog = new DiagFileLog("firepit-cookware-debug.log", 200000);
        internal static string LogFilePath { get { return DiagLog.ResolvedPath; } }

        /// <summary>
        /// The path is resolved from the API, so this should be called before relying on
        /// LogFilePath.
        /// </summary>
        internal static void EnsureLogFilePath(ICoreAPI api) { DiagLog.EnsurePath(api); }
        internal static void AppendLine(string line) { DiagLog.Append(null, line); }
    }
}
