using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Prefix on VS's WeatherDataReader.GetWindSpeed that
    /// rewrites *pos* in place for mini-dimension positions to the
    /// mini-dimension's CurrentPos, so wind is sampled at the ship's
    /// world location instead of the mini-dim's internal coordinates.
    ///
    /// Installed on both client and server.
    /// </summary>
    [HarmonyPatch(typeof(WeatherDataReader), nameof(WeatherDataReader.GetWindSpeed),
        new[] { typeof(Vec3d) })]
    public static class WeatherDataReaderGetWindSpeedPrefix
    {
        // If the api field is not found, this stays null and the prefix leaves pos unchanged.
        private static readonly FieldInfo? ApiField =
            AccessTools.Field(typeof(WeatherDataReaderBase), "api");

        // Diagnostic counters.
        public static long TotalCalls = 0;
        public static long MiniDimDetectedCalls = 0;
        public static long MiniDimRewritten = 0;
        public static long MiniDimResolveFailed = 0;

        [HarmonyPrefix]
        public static void Prefix(WeatherDataReader __instance, Vec3d pos)
        {
            TotalCalls++;
            // Counted before the null check, so TotalCalls includes calls with a null pos.
            if (pos == null) return;

            int posDim = Dimensions.SubDimensionIdForPos((int)pos.X, (int)pos.Z);
            // Sub-dimension IDs below 1,000,000 are treated as ordinary world positions and pass
            // through untouched.
            if (posDim < 1000000) return;
            MiniDimDetectedCalls++;

            if (ApiField == null) return;
            var api = ApiField.GetValue(__instance) as ICoreAPI;
            if (api == null) return;

            IMiniDimension? ship = null;
            if (api is ICoreClientAPI capi)
            {
                // The client resolves the mini-dimension from its own table, and the server asks
                // the server instance; any other API side leaves ship null.
                capi.World.MiniDimensions.TryGetValue(posDim, out ship);
            }
            else if (api is ICoreServerAPI sapi)
            {
                ship = sapi.Server.GetMiniDimension(posDim);
            }
            if (ship == null) { MiniDimResolveFailed++; return; }

            // This overwrites the caller's Vec3d, so the caller also sees the rewritten position
            // after GetWindSpeed returns. All three axes are taken from CurrentPos, so any offset
            // within the ship is dropped.
            pos.X = ship.CurrentPos.X;
            pos.Y = ship.CurrentPos.Y;
            pos.Z = ship.CurrentPos.Z;
            MiniDimRewritten++;
        }
    }
}
