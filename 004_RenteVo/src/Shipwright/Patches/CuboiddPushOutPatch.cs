using HarmonyLib;
using System.Threading;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Diagnostic postfix on <c>Cuboidd.pushOutX</c>: counts and logs push-outs
    /// where the incoming box already overlaps the wall while a player with ships
    /// nearby is being simulated.
    /// </summary>
    [HarmonyPatch(typeof(Cuboidd), "pushOutX",
                  new[] { typeof(Cuboidd), typeof(double), typeof(EnumPushDirection) },
                  new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
    public static class PushOutXPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Cuboidd __instance, Cuboidd from, double motx,
                                   ref EnumPushDirection direction, double __result)
        {
            // Filters out every call except those made while a player with ships nearby is
            // simulated and the box is near that player.
            EntityPlayer player = CuboiddPushOutDiagnostics.GatePlayerWithShipsNearby(from);
            if (player == null) return;
            CuboiddPushOutDiagnostics.Diag_PushOutInspectedDuringPlayerPhysics++;

            // Only logs the case where pushOut left the direction unset while the boxes already
            // overlap.
            if (!CuboiddPushOutDiagnostics.IsBailoutInsideWall(__instance, from, direction)) return;

            CuboiddPushOutDiagnostics.Diag_PushOutBailoutX++;
            CuboiddPushOutDiagnostics.MaybeLogBailout("X", __instance, from, motx, player);
        }
    }

    [HarmonyPatch(typeof(Cuboidd), "pushOutY",
                  new[] { typeof(Cuboidd), typeof(double), typeof(EnumPushDirection) },
                  new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
    public static class PushOutYPatch
    {
        // Unlike pushOutX, this does not add to the inspected counter. That counter only reflects
        // X calls.
        [HarmonyPostfix]
        public static void Postfix(Cuboidd __instance, Cuboidd from, double moty,
                                   ref EnumPushDirection direction, double __result)
        {
            EntityPlayer player = CuboiddPushOutDiagnostics.GatePlayerWithShipsNearby(from);
            if (player == null) return;

            if (!CuboiddPushOutDiagnostics.IsBailoutInsideWall(__instance, from, direction)) return;

            CuboiddPushOutDiagnostics.Diag_PushOutBailoutY++;
            CuboiddPushOutDiagnostics.MaybeLogBailout("Y", __instance, from, moty, player);
        }
    }

    [HarmonyPatch(typeof(Cuboidd), "pushOutZ",
                  new[] { typeof(Cuboidd), typeof(double), typeof(EnumPushDirection) },
                  new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
    public static class PushOutZPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Cuboidd __instance, Cuboidd from, double motz,
                                   ref EnumPushDirection direction, double __result)
        {
            EntityPlayer player = CuboiddPushOutDiagnostics.GatePlayerWithShipsNearby(from);
            if (player == null) return;

            if (!CuboiddPushOutDiagnostics.IsBailoutInsideWall(__instance, from, direction)) return;

            CuboiddPushOutDiagnostics.Diag_PushOutBailoutZ++;
            CuboiddPushOutDiagnostics.MaybeLogBailout("Z", __instance, from, motz, player);
        }
    }

    /// <summary>
    /// Shared counters, gating and logging for the three pushOut patches.
    /// </summary>
    internal static class CuboiddPushOutDiagnostics
    {
        /// <summary>Count of pushOutX bailouts that fired during a player-physics gated call.</summary>
        public static long Diag_PushOutBailoutX = 0;
        /// <summary>Count of pushOutY bailouts that fired during a player-physics gated call.</summary>
        public static long Diag_PushOutBailoutY = 0;
        /// <summary>Count of pushOutZ bailouts that fired during a player-physics gated call.</summary>
        public static long Diag_PushOutBailoutZ = 0;
        /// <summary>Count of pushOutX calls that reached the gated path (player-physics with ship nearby).</summary>
        public static long Diag_PushOutInspectedDuringPlayerPhysics = 0;

        /// <summary>
        /// Logger reference, set at patch install via
        /// <see cref="CuboiddPushOutPatchInstaller.Install"/>. When null nothing is logged.
        /// </summary>
        public static ILogger Logger;

        /// <summary>
        /// Per-thread bailout log budget. Once spent, bailouts are still counted in
        /// Diag_PushOutBailout{X,Y,Z} but no longer logged.
        /// </summary>
        [System.ThreadStatic] private static LogBudget _bailoutBudget;

        private const int  BailoutLogBudget       = 20;
        private const long BailoutLogMinIntervalMs = 1_000L;
        private const double MaxFromBoxPlayerOffset = 4.0;

        /// <summary>
        /// Returns <c>true</c> iff no push direction has been set yet and the
        /// <paramref name="from"/> box overlaps the <paramref name="wall"/> box.
        /// </summary>
        public static bool IsBailoutInsideWall(Cuboidd wall, Cuboidd from, EnumPushDirection direction)
        {
            // A direction that is already set means pushOut resolved a push. default is the enum's
            // zero value.
            if (direction != default) return false;
            // Strict comparisons mean that boxes which only touch faces do not count as
            // overlapping.
            return from.X2 > wall.X1 && from.X1 < wall.X2
                && from.Y2 > wall.Y1 && from.Y1 < wall.Y2
                && from.Z2 > wall.Z1 && from.Z1 < wall.Z2;
        }

        /// <summary>
        /// Logs the bailout if the thread's budget still admits it; when the budget
        /// is first exhausted a single notice is logged instead.
        /// </summary>
        public static void MaybeLogBailout(string axis, Cuboidd wall, Cuboidd from,
                                           double motVal, EntityPlayer player)
        {
            if (Logger == null) return;

            // The budget is created lazily per thread. The ThreadStatic field only runs its
            // initializer on the first thread, so it cannot be initialised inline.
            LogVerdict verdict = (_bailoutBudget ?? (_bailoutBudget = new LogBudget(BailoutLogBudget, BailoutLogMinIntervalMs))).Next();

            if (verdict == LogVerdict.Suppress) return;
            if (verdict == LogVerdict.Announce)
            {
                ModLog.Debug(
                    Logger,
                    $"[RA:ship/pushout-bailout] thread={Thread.CurrentThread.ManagedThreadId} " +
                    $"geometry budget of {BailoutLogBudget} lines spent; further bailouts are " +
                    "counted only in Diag_PushOutBailout{X,Y,Z}. Read them with /ra ship carry-counters.");
                return;
            }

            long frameId = ClientRenderFrameCounter.Counter;
            double wallW = wall.X2 - wall.X1;
            double wallH = wall.Y2 - wall.Y1;
            double wallL = wall.Z2 - wall.Z1;
            double wallX1Frac = wall.X1 - System.Math.Floor(wall.X1);
            // Block walls are 1×1 in X and Z and start on a whole-number X. Any other width,
            // length or fractional start is flagged as a likely ship collider.
            bool wallLikelyShip = System.Math.Abs(wallW - 1.0) > 1e-3
                || System.Math.Abs(wallL - 1.0) > 1e-3
                || wallX1Frac > 1e-3;
            EntityPos p = player.Pos;
            ModLog.Debug(
                Logger,
                $"[RA:ship/pushout-bailout-{axis}] thread={Thread.CurrentThread.ManagedThreadId} " +
                $"render_frame_id={frameId} " +
                $"likely_ship_wall={wallLikelyShip} " +
                $"player.Pos=({p.X:F3},{p.Y:F3},{p.Z:F3}) " +
                $"mot{axis.ToLowerInvariant()}={motVal:F4} " +
                $"from=({from.X1:F3},{from.Y1:F3},{from.Z1:F3})-({from.X2:F3},{from.Y2:F3},{from.Z2:F3}) " +
                $"wall=({wall.X1:F3},{wall.Y1:F3},{wall.Z1:F3})-({wall.X2:F3},{wall.Y2:F3},{wall.Z2:F3}) " +
                $"wall_size=({wallW:F3},{wallH:F3},{wallL:F3}) " +
                $"wall_x1_frac={wallX1Frac:F3} " +
                $"counts(X={Diag_PushOutBailoutX},Y={Diag_PushOutBailoutY},Z={Diag_PushOutBailoutZ}," +
                $"inspected={Diag_PushOutInspectedDuringPlayerPhysics})");
        }

        public static void ResetDiagnostics()
        {
            Diag_PushOutBailoutX = 0;
            Diag_PushOutBailoutY = 0;
            Diag_PushOutBailoutZ = 0;
            Diag_PushOutInspectedDuringPlayerPhysics = 0;
        }

        /// <summary>
        /// Returns the current player entity if ships are nearby and its Pos lies
        /// within MaxFromBoxPlayerOffset of the centre of the incoming box on every axis, else null.
        /// </summary>
        public static EntityPlayer GatePlayerWithShipsNearby(Cuboidd from)
        {
            var nearby = ShipwrightPatchState.NearbyShips;
            if (nearby == null || nearby.Count == 0) return null;
            if (!(ShipwrightPatchState.CurrentEntity is EntityPlayer ep)) return null;
            EntityPos p = ep.Pos;
            double cx = (from.X1 + from.X2) * 0.5;
            double cy = (from.Y1 + from.Y2) * 0.5;
            double cz = (from.Z1 + from.Z2) * 0.5;
            // The box centre must lie within 4 blocks of the player on each axis, a cube check
            // rather than a sphere check. This filters out boxes that belong to other entities.
            if (System.Math.Abs(cx - p.X) > MaxFromBoxPlayerOffset) return null;
            if (System.Math.Abs(cy - p.Y) > MaxFromBoxPlayerOffset) return null;
            if (System.Math.Abs(cz - p.Z) > MaxFromBoxPlayerOffset) return null;
            return ep;
        }
    }

    public static class CuboiddPushOutPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.cuboiddpushout";

        private static Harmony harmony;

        /// <param name="logger">
        /// Optional logger. When supplied, logs a notification on success and an
        /// error on failure; null stays silent.
        /// </param>
        public static void Install(ILogger logger = null)
        {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            // The logger is set before patching, so the postfixes can log as soon as they are
            // live.
            CuboiddPushOutDiagnostics.Logger = logger;
            try
            {
                harmony.CreateClassProcessor(typeof(PushOutXPatch)).Patch();
                harmony.CreateClassProcessor(typeof(PushOutYPatch)).Patch();
                harmony.CreateClassProcessor(typeof(PushOutZPatch)).Patch();
                // Count the methods patched under this Harmony id.
                int patched = 0;
                // Counts every method patched under this id, which should be 3 after a full
                // success.
                foreach (System.Reflection.MethodBase original in harmony.GetPatchedMethods())
                {
                    patched++;
                }
                if (logger != null)
                {
                    logger.Notification(
                        "[Shipwright] CuboiddPushOutPatchInstaller: patched "
                        + $"pushOutX/Y/Z (postfixes). Total Harmony patched methods (this id): {patched}");
                }
            }
            catch (System.Exception ex)
            {
                // A failed patch is only logged. harmony stays non-null, so a later Install will
                // not retry until Uninstall has run.
                if (logger != null)
                {
                    logger.Error($"[Shipwright] CuboiddPushOutPatchInstaller failed to apply patches: {ex.Message}\n{ex.StackTrace}");
                }
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
