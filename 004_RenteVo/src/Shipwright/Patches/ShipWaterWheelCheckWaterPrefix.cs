/*
 * Replaces CheckWater for water wheels whose block lies in a mini-dimension ship. It maps the
 * wheel centre into world coordinates using the ship pose, samples a yaw-rotated ring of world
 * cells around it, and sums a moment from flowing water and from still water the ship is moving
 * through. The results are written into the wheel's private fields through reflection. Public
 * counters record each branch taken and ResetDiagnostics zeroes them. A weak table keeps each
 * wheel's previous ship position so motion can be estimated between calls. Wheels outside
 * mini-dims, or with fields that cannot be read, defer to vanilla.
 */
using HarmonyLib;
using RenteVo.Shipwright.Util;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Patches
{
    [HarmonyPatch(typeof(BEBehaviorMPWaterWheel), "CheckWater")]
    public static class ShipWaterWheelCheckWaterPrefix
    {
        public static long TotalChecks;
        public static long MiniDimHits;
        public static long ShipResolveFailed;
        public static long WorldFrameWaterFound;
        public static long VelocityContributionApplied;
        public static long BlockedByBypassed;
        public static long PrefixThrew;

        /// <summary>
        /// Damps the still-water moment relative to moments from flowing push vectors.
        /// </summary>
        private const float VelocityToMomentScale = 0.2f;
        /// <summary>
        /// A perpendicular ship displacement at or below this adds no still-water moment.
        /// </summary>
        private const double VelocityDeadZoneBlocksPerSec = 0.05;

        public static void ResetDiagnostics()
        {
            TotalChecks = 0;
            MiniDimHits = 0;
            ShipResolveFailed = 0;
            WorldFrameWaterFound = 0;
            VelocityContributionApplied = 0;
            BlockedByBypassed = 0;
            PrefixThrew = 0;
        }

        /// <summary>
        /// FieldRef delegates return the private field by ref, so assigning through them writes the
        /// wheel's own state.
        /// </summary>
        private static readonly AccessTools.FieldRef<BEBehaviorMPWaterWheel, float> FlowRateRef =
            AccessTools.FieldRefAccess<BEBehaviorMPWaterWheel, float>("flowRate");
        private static readonly AccessTools.FieldRef<BEBehaviorMPWaterWheel, float> DirRef =
            AccessTools.FieldRefAccess<BEBehaviorMPWaterWheel, float>("dir");
        private static readonly AccessTools.FieldRef<BEBehaviorMPWaterWheel, bool> BlockedRef =
            AccessTools.FieldRefAccess<BEBehaviorMPWaterWheel, bool>("blocked");
        private static readonly AccessTools.FieldRef<BEBehaviorMPWaterWheel, int> SuitableCountRef =
            AccessTools.FieldRefAccess<BEBehaviorMPWaterWheel, int>("suitablePowerSourceBlockCount");

        /// <summary>
        /// Plain FieldInfo lookups may be null; every use goes through ?. with a fallback.
        /// </summary>
        private static readonly FieldInfo BebConstructableField =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "bebconstructable");
        private static readonly FieldInfo FacingField =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "facing");
        private static readonly FieldInfo DiameterField =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "diameter");
        private static readonly FieldInfo RequiresMinFlowField =
            AccessTools.Field(typeof(BEBehaviorMPWaterWheel), "requiresMinFlowSpeed");
        private static readonly PropertyInfo IsCompleteProp =
            AccessTools.Property(AccessTools.TypeByName("Vintagestory.GameContent.Mechanics.BEBehaviorRightClickConstructable"), "IsComplete");

        /// <summary>
        /// Counts every call, and an exception from the implementation is logged and answered with
        /// true so vanilla CheckWater runs instead.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(BEBehaviorMPWaterWheel __instance)
        {
            TotalChecks++;
            try
            {
                return PrefixImpl(__instance);
            }
            catch (Exception ex)
            {
                PrefixThrew++;
                try { __instance?.Blockentity?.Api?.Logger?.Warning("[shipwright] M5.20 waterwheel prefix threw, falling back to vanilla: {0}", ex); } catch { }
                return true;
            }
        }

        /// <summary>
        /// Returning true lets vanilla run; returning false means the values written here stand.
        /// </summary>
        private static bool PrefixImpl(BEBehaviorMPWaterWheel __instance)
        {
            BlockPos? holderPos = __instance.Blockentity?.Pos;
            if (holderPos == null) return true;

            int subDimId = Dimensions.SubDimensionIdForPos(holderPos.X, holderPos.Z);
            if (subDimId < 1000000) return true;
            MiniDimHits++;

            ICoreAPI? api = __instance.Blockentity?.Api;
            if (api == null) return true;

            // If the ship cannot be resolved, flow is zeroed and vanilla is skipped, so the wheel
            // stops.
            if (!BlockPosShipResolver.TryGetShipBySubDimId(api.World, subDimId, out var ship) || ship == null || ship.Dimension == null)
            {
                ShipResolveFailed++;
                FlowRateRef(__instance) = 0f;
                return false;
            }

            object? bebConstructableInstance = BebConstructableField?.GetValue(__instance);
            if (bebConstructableInstance == null) return true;

            if (IsCompleteProp != null)
            {
                object? completeVal = IsCompleteProp.GetValue(bebConstructableInstance);
                // Only an explicit false stops the wheel; a missing property or a non-bool value
                // carries on.
                if (completeVal is bool isComplete && !isComplete)
                {
                    FlowRateRef(__instance) = 0f;
                    return false;
                }
            }

            BlockFacing? localFacingNullable = FacingField?.GetValue(__instance) as BlockFacing;
            if (localFacingNullable == null) return true;

            // Diameter defaults to 3, and integer halving gives the radius: 3→1, 5→2, 1→0, and
            // radius 0 zeroes the flow.
            int diameterVal = (DiameterField?.GetValue(__instance) as int?) ?? 3;
            int radius = diameterVal / 2;
            if (radius < 1)
            {
                FlowRateRef(__instance) = 0f;
                return false;
            }
            float minFlow = (RequiresMinFlowField?.GetValue(__instance) as float?) ?? 1.5f;

            // The cell centre uses InternalY and is then mapped into the world by the ship's
            // dimension and pose.
            Vec3d centerWorld = MiniDimCoords.OffsetToWorld(
                holderPos.X + 0.5, holderPos.InternalY + 0.5, holderPos.Z + 0.5,
                ship.Dimension, ship.Pos);

            // On the first call for a wheel the velocity stays zero. After that it is the ship's
            // displacement since this wheel's previous check, e.g. X moving 10.0→10.3 gives 0.3,
            // so its size depends on the call interval.
            ShipWaterWheelCheckWaterPrefix.PrevPoseHolder prev = PrevPose.GetOrCreateValue(__instance);
            Vec3d shipVel = new Vec3d(0, 0, 0);
            if (prev.Initialized)
            {
                shipVel.X = ship.Pos.X - prev.X;
                shipVel.Y = ship.Pos.Y - prev.Y;
                shipVel.Z = ship.Pos.Z - prev.Z;
            }
            prev.X = ship.Pos.X;
            prev.Y = ship.Pos.Y;
            prev.Z = ship.Pos.Z;
            prev.Initialized = true;

            // The clockwise neighbour of the axis facing is the horizontal direction the ring
            // spreads along.
            BlockFacing turn = localFacingNullable.GetCW();
            int turnNX = turn.Normali.X;
            int turnNZ = turn.Normali.Z;

            FastVec3f axialVecWorld = new FastVec3f(localFacingNullable.Normalf);
            float yaw = ship.Pos.Yaw;
            float cosYaw = (float)Math.Cos(yaw);
            float sinYaw = (float)Math.Sin(yaw);
            // Rotates the local axis by the ship yaw: x' = x·cos + z·sin, z' = -x·sin + z·cos; yaw
            // 0 leaves it unchanged.
            FastVec3f worldAxis = new FastVec3f(
                axialVecWorld.X * cosYaw + axialVecWorld.Z * sinYaw,
                axialVecWorld.Y,
                -axialVecWorld.X * sinYaw + axialVecWorld.Z * cosYaw);

            bool hasWater = false;
            // Radius 1 gives 8 samples around the ring, and radius 2 gives 12.
            int maxAngles = 4 + radius * 4;
            float totalMoment = 0f;
            int suitable = 0;
            BlockPos scratch = new BlockPos(0);

            for (int i = 0; i < maxAngles; i++)
            {
                // The int casts truncate toward zero. For i=0 at radius 1, hOff = 0 and yOff =
                // (int)1.5 = 1, the cell directly above the centre.
                int hOff = (int)(GameMath.Sin((float)(Math.PI * 2.0 * i) / maxAngles) * (radius + 0.5f));
                int yOff = (int)(GameMath.Cos((float)(Math.PI * 2.0 * i) / maxAngles) * (radius + 0.5f));
                int dfOZ = hOff * turnNZ;
                int dfOX = hOff * turnNX;

                // The same yaw rotation as the axis, applied to the horizontal sample offset.
                float sampleOffX = dfOX * cosYaw + dfOZ * sinYaw;
                float sampleOffZ = -dfOX * sinYaw + dfOZ * cosYaw;
                int worldX = (int)Math.Floor(centerWorld.X + sampleOffX);
                int worldY = (int)Math.Floor(centerWorld.Y + yOff);
                int worldZ = (int)Math.Floor(centerWorld.Z + sampleOffZ);

                scratch.Set(worldX, worldY, worldZ);

                Block blockIn = api.World.BlockAccessor.GetBlock(scratch, 4);
                BlockFacing fullFace = BlockFacing.UP;
                int fOffsetManhattan = Math.Abs(dfOX) + Math.Abs(dfOZ);
                // The face checked for solidity points back toward the wheel. A dominant
                // horizontal offset picks a side (dfOX>0 gives WEST), a cell above picks DOWN, and
                // otherwise it stays UP. The i=0 sample above gets DOWN.
                if (Math.Abs(yOff) < fOffsetManhattan)
                {
                    fullFace = dfOX != 0
                        ? (dfOX > 0 ? BlockFacing.WEST : BlockFacing.EAST)
                        : (dfOZ > 0 ? BlockFacing.NORTH : BlockFacing.SOUTH);
                }
                else if (yOff > 0)
                {
                    fullFace = BlockFacing.DOWN;
                }

                // A solid face toward the wheel excludes that sample from every contribution.
                if (blockIn.SideIsSolid(scratch, fullFace.Index))
                {
                    BlockedByBypassed++;
                    continue;
                }

                // A non-fluid block is re-read from the fluid layer so water sharing the cell is
                // still found.
                if (!blockIn.ForFluidsLayer)
                {
                    blockIn = api.World.BlockAccessor.GetBlock(scratch, BlockLayersAccess.Fluid);
                }

                // Flowing water counts only if it is not still and its flowspeed attribute exceeds
                // minFlow; still water is matched by liquid code or by IsStill.
                bool inWater = (blockIn is IBlockFlowing flowingMoving && !flowingMoving.IsStill && GetFlowSpeed(blockIn) > minFlow);
                bool stillWater = (blockIn.LiquidCode == "water");
                if (!stillWater && blockIn is IBlockFlowing flowingStill)
                {
                    stillWater = flowingStill.IsStill;
                }

                // Flowing water takes precedence: the moment is the normalised radial offset
                // crossed with the world axis, dotted with the block's push vector.
                if (inWater)
                {
                    FastVec3f local = ((IBlockFlowing)blockIn).GetPushVector(scratch);
                    totalMoment += new FastVec3f(sampleOffX, yOff, sampleOffZ).Normalize().Cross(worldAxis)
                        .Dot(local);
                    suitable++;
                    hasWater = true;
                    continue;
                }

                if (!stillWater) continue;

                hasWater = true;
                // Only ship motion perpendicular to the axis turns the wheel; the water is treated
                // as moving opposite to the ship.
                double speed = ComputePerpVelMagnitude(shipVel, worldAxis);
                if (speed > VelocityDeadZoneBlocksPerSec)
                {
                    FastVec3f sourceDir = new FastVec3f(-(float)shipVel.X, 0f, -(float)shipVel.Z);
                    totalMoment += new FastVec3f(sampleOffX, yOff, sampleOffZ).Normalize().Cross(worldAxis)
                        .Dot(sourceDir) * VelocityToMomentScale;
                    suitable++;
                }
            }

            totalMoment *= radius;

            if (hasWater) WorldFrameWaterFound++;
            if (hasWater && ComputePerpVelMagnitude(shipVel, worldAxis) > VelocityDeadZoneBlocksPerSec)
                VelocityContributionApplied++;

            // The wheel counts as blocked only when no sample found water of any kind.
            BlockedRef(__instance) = !hasWater && suitable == 0;
            SuitableCountRef(__instance) = suitable;

            // The magnitude becomes flowRate and the sign picks dir: a positive moment gives dir
            // -1.
            float outFlow = Math.Abs(totalMoment * 750f);
            FlowRateRef(__instance) = outFlow;
            if (outFlow > 0f)
            {
                float oldDir = DirRef(__instance);
                float moment = Math.Sign(totalMoment) * -1;
                DirRef(__instance) = moment;
                // Propagation is reset only when dir changes; dir -1 (clockwise) propagates from
                // the opposite of the wheel's facing.
                if (moment != oldDir)
                {
                    bool cw = moment < 0f;
                    __instance.SetPropagationDirection(new MechPowerPath((cw ? localFacingNullable.Opposite : localFacingNullable), 1f, holderPos, false));
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the component along the axis in the XZ plane. For axis (1,0,0) and velocity
        /// (0.3,0,0.4), dot = 0.3, leaving (0,0.4) and magnitude 0.4.
        /// </summary>
        private static double ComputePerpVelMagnitude(Vec3d shipVel, FastVec3f axialVecWorld)
        {
            double dot = shipVel.X * axialVecWorld.X + shipVel.Z * axialVecWorld.Z;
            double projX = shipVel.X - axialVecWorld.X * dot;
            double projZ = shipVel.Z - axialVecWorld.Z * dot;
            return Math.Sqrt(projX * projX + projZ * projZ);
        }

        private static float GetFlowSpeed(Block block)
        {
            // A missing Attributes tree yields 0, which never beats a positive minFlow.
            return block.Attributes?["flowspeed"].AsFloat(0f) ?? 0f;
        }

        /// <summary>
        /// Entries are dropped when their wheel is garbage-collected, so there is no explicit
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<BEBehaviorMPWaterWheel, PrevPoseHolder> PrevPose = new ConditionalWeakTable<BEBehaviorMPWaterWheel, PrevPoseHolder>();

        private sealed class PrevPoseHolder
        {
            public double X, Y, Z;
            public bool Initialized;
        }
    }
}
