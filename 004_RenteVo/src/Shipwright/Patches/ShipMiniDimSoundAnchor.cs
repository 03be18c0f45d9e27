using System;
using System.Collections.Concurrent;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using RenteVo.Util;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Mini-dim sound positional anchor.
    ///
    /// Sounds emitted from blocks inside a mini-dim carry the block's
    /// mini-dim coordinates, which lie far from the ship's actual world
    /// position, so the sound is heard from the wrong place.
    ///
    /// Fix: a prefix on ClientMain.PlaySoundAtInternal and on
    /// ClientMain.LoadSound rewrites (x, y, z) from mini-dim coords to the
    /// ship's world coords (offset by the ship's position and rotated by its
    /// yaw) when the source maps to a mini-dim (subDimId ≥ 1,000,000).
    /// Other positions pass through unchanged.
    /// </summary>
    public static class ShipMiniDimSoundAnchor
    {
        private const int MiniDimSubIdThreshold = 1_000_000;
        private const int OriginShift = 8192;
        /// <summary>
        /// Width of one subdimension slot along X and Z, in blocks; OriginShift is the offset
        /// inside the slot that counts as local zero.
        /// </summary>
        private const int SubDimensionSlotWidth = 16384;
        private const int InternalYOrigin = 8192;
        private const int DimensionBoundary = 32768;

        // Diagnostics.
        public static long TotalSoundCalls;
        public static long SoundsRemapped;
        public static long SoundsMiniDimResolveFailed;
        public static long LoadedSoundsRemapped;

        // Most recent remap sample.
        public static double LastPlayInX, LastPlayInY, LastPlayInZ;
        public static double LastPlayOutX, LastPlayOutY, LastPlayOutZ;
        public static string LastPlayAssetName;
        public static double LastLoadInX, LastLoadInY, LastLoadInZ;
        public static double LastLoadOutX, LastLoadOutY, LastLoadOutZ;
        public static string LastLoadAssetName;

        // Cached at install time; the prefixes need the capi for MiniDimensions access.
        internal static ICoreClientAPI CachedCapi;

        // -------------------------------------------------------------- Diag

        public static void ResetDiagnostics()
        {
            TotalSoundCalls = 0;
            SoundsRemapped = 0;
            SoundsMiniDimResolveFailed = 0;
            LoadedSoundsRemapped = 0;
            LastPlayInX = LastPlayInY = LastPlayInZ = 0d;
            LastPlayOutX = LastPlayOutY = LastPlayOutZ = 0d;
            LastPlayAssetName = null;
            LastLoadInX = LastLoadInY = LastLoadInZ = 0d;
            LastLoadOutX = LastLoadOutY = LastLoadOutZ = 0d;
            LastLoadAssetName = null;
        }

        // -------------------------------------------------------------- Remap

        /// <summary>
        /// In-place remap of (x, y, z) from mini-dim free-void coordinates to
        /// ship-row-vector world coordinates. On overworld coords, no-op.
        /// Returns true if remapping fired.
        /// </summary>
        private static bool TryRemapMiniDimCoord(ref double x, ref double y, ref double z, ICoreClientAPI capi)
        {
            // The cast truncates toward zero rather than flooring, which differs from the particle
            // patch for negative coordinates.
            int ix = (int)x;
            int iz = (int)z;

            int subDimId = Dimensions.SubDimensionIdForPos(ix, iz);
            if (subDimId < MiniDimSubIdThreshold)
            {
                return false;
            }

            // Returns false without changing the coordinates, so an unresolved mini-dim plays the
            // sound at its raw mini-dim position.
            if (!capi.World.MiniDimensions.TryGetValue(subDimId, out IMiniDimension miniDim) || miniDim == null)
            {
                SoundsMiniDimResolveFailed++;
                return false;
            }

            // Splits the id into a column and a row. For example, subDimId 1,000,000 gives
            // edgeClass 576 and gridZ 244, so shippedX = x - (8192 + 576*16384).
            int edgeClass = subDimId % 4096;
            int gridZ = subDimId / 4096;
            double shippedX = x - (OriginShift + edgeClass * SubDimensionSlotWidth);
            // The modulo drops the dimension band from y before shifting. For example, y = 32768 +
            // 8200 gives shippedInternalY = 8.
            double shippedInternalY = (y % DimensionBoundary) - InternalYOrigin;
            double shippedZ = z - (OriginShift + gridZ * SubDimensionSlotWidth);

            double shipWorldX = miniDim.CurrentPos.X;
            double shipWorldY = miniDim.CurrentPos.Y;
            double shipWorldZ = miniDim.CurrentPos.Z;
            double yaw = miniDim.CurrentPos.Yaw;
            double cosY = Math.Cos(yaw);
            double sinY = Math.Sin(yaw);

            // This is a rotation about the Y axis by yaw. At yaw 0 the offsets pass through
            // unchanged; at yaw π/2, (1, 0) maps to (0, -1).
            double rotatedX = cosY * shippedX + sinY * shippedZ;
            double rotatedZ = -sinY * shippedX + cosY * shippedZ;

            x = shipWorldX + rotatedX;
            // Y is shifted only and not rotated, so the ship's pitch and roll are ignored.
            y = shipWorldY + shippedInternalY;
            z = shipWorldZ + rotatedZ;

            SoundsRemapped++;
            return true;
        }

        // ============================================================
        //  HOOK A — ClientMain.PlaySoundAtInternal
        // ============================================================

        [HarmonyPatch(typeof(ClientMain), "PlaySoundAtInternal")]
        public static class PlaySoundAtInternalPrefix
        {
            /// <summary>
            /// Remaps the play position in place.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(AssetLocation location, ref double x, ref double y, ref double z)
            {
                TotalSoundCalls++;
                // Before Install, or after Uninstall or a failed Install, sounds are counted but
                // never remapped.
                if (CachedCapi == null) return;

                // The original values are kept because x, y and z are overwritten in place by the
                // remap.
                double ox = x, oy = y, oz = z;
                if (TryRemapMiniDimCoord(ref x, ref y, ref z, CachedCapi))
                {
                    LastPlayInX = ox;
                    LastPlayInY = oy;
                    LastPlayInZ = oz;
                    LastPlayOutX = x;
                    LastPlayOutY = y;
                    LastPlayOutZ = z;
                    LastPlayAssetName = location?.ToString();
                }
            }
        }

        // ============================================================
        //  HOOK B — ClientMain.LoadSound
        // ============================================================

        [HarmonyPatch(typeof(ClientMain), "LoadSound")]
        public static class LoadSoundPrefix
        {
            /// <summary>
            /// Signature: LoadSound(SoundParams sound) — sound.Position is Vec3f.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(SoundParams sound)
            {
                if (sound?.Position == null) return;
                if (CachedCapi == null) return;

                // Widened to double so the shared remap helper can be used. The result is narrowed
                // back to float, losing precision at large world coordinates.
                double x = sound.Position.X;
                double y = sound.Position.Y;
                double z = sound.Position.Z;
                double ox = x, oy = y, oz = z;
                if (TryRemapMiniDimCoord(ref x, ref y, ref z, CachedCapi))
                {
                    // Writing into the Position instance mutates the caller's SoundParams, so
                    // anything else holding it sees the remapped position.
                    sound.Position.X = (float)x;
                    sound.Position.Y = (float)y;
                    sound.Position.Z = (float)z;
                    // A sound remapped here also increments SoundsRemapped inside the helper, so
                    // the two counters overlap.
                    LoadedSoundsRemapped++;
                    LastLoadInX = ox;
                    LastLoadInY = oy;
                    LastLoadInZ = oz;
                    LastLoadOutX = x;
                    LastLoadOutY = y;
                    LastLoadOutZ = z;
                    LastLoadAssetName = sound.Location?.ToString();
                }
            }
        }
    }

    /// <summary>
    /// Installs the mini-dim sound anchor patches on the client.
    /// </summary>
    public static class ShipMiniDimSoundAnchorInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.minidimsoundanchor.m5_19";
        private static Harmony harmony;

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony != null) return;

            try
            {
                // The capi is set before patching so that a prefix firing right after Patch()
                // already has it.
                ShipMiniDimSoundAnchor.CachedCapi = capi;
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipMiniDimSoundAnchor.PlaySoundAtInternalPrefix)).Patch();
                harmony.CreateClassProcessor(typeof(ShipMiniDimSoundAnchor.LoadSoundPrefix)).Patch();
                capi.Logger.Notification(
                    "[shipwright] M5.19 mini-dim sound anchor patch installed: ClientMain.PlaySoundAtInternal + " +
                    "ClientMain.LoadSound now remap mini-dim source coords to the ship's world position before " +
                    "OpenAL anchors. Helve hammer + quern audible on launched ships.");
            }
            catch (Exception ex)
            {
                capi.Logger.Error(
                    "[shipwright] M5.19 install failed: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                harmony = null;
                // Cleared so the prefixes become no-ops even if one of the two patches did get
                // applied before the failure.
                ShipMiniDimSoundAnchor.CachedCapi = null;
            }
        }

        public static void Uninstall()
        {
            if (harmony == null) return;
            try
            {
                harmony.UnpatchAll(HarmonyId);
            }
            catch (Exception)
            {
                // Best-effort, never throw from uninstall.
            }
            harmony = null;
            ShipMiniDimSoundAnchor.CachedCapi = null;
        }
    }
}
