using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Client;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches;


/// <summary>
/// Harmony Postfix on the <c>BlockEntityBed.SeatPosition</c> property getter.
/// For beds on a chunky ship the vanilla getter returns block-local coords; this
/// Postfix translates the result to world coords using the resolved ship.
/// On the server the ship's position is used; on the client the visual-smoothing
/// behaviour's lerped position is applied when available.
///
/// On any guard failure (non-chunky-ship BlockPos, no resolved ship or dimension)
/// the Postfix is a no-op and vanilla behaviour is preserved.
/// </summary>
[HarmonyPatch(typeof(BlockEntityBed), "SeatPosition", MethodType.Getter)]
public static class ShipBedSeatPositionPatch
{
    public static long PostfixInvocations;
    public static long BailedNotChunkyShip;
    public static long BailedNoShip;
    public static long TranslatedServer;
    public static long TranslatedClient;

    private const int MiniDimSubIdThreshold = 1000000;
    private const double Dim1InternalYShift = 32768d;

    [HarmonyPostfix]
    public static void Postfix(BlockEntityBed __instance, EntityPos __result)
    {
        PostfixInvocations++;
        if (__result is null) return;

        var bedPos = __instance?.Pos;
        if (bedPos is null) return;

        int bedSubDimId = Dimensions.SubDimensionIdForPos(bedPos.X, bedPos.Z);
        // Beds outside the ship sub-dimension range keep the vanilla seat position.
        if (bedSubDimId < MiniDimSubIdThreshold)
        {
            BailedNotChunkyShip++;
            return;
        }

        var api = __instance?.Api;
        if (api is null) return;
        var world = api.World;
        if (world is null) return;

        if (!BlockPosShipResolver.TryGetShipBySubDimId(world, bedSubDimId,
            out EntityChunkyShip? ship) || ship is null || ship.Dimension is null)
        {
            BailedNoShip++;
            return;
        }

        // Shift the seat Y into the dimension's internal frame before translating.
        double lx = __result.X;
        // The vanilla seat Y is in block-local coords; the ship dimension's internal frame sits
        // 32768 higher, and OffsetToWorld expects that frame.
        double ly = __result.Y + Dim1InternalYShift;
        double lz = __result.Z;

        bool isServer = api.Side == EnumAppSide.Server;
        Vec3d translated;
        float yawAnchor;
        if (isServer)
        {
            // The server anchors to the ship entity's authoritative position, so seat positions
            // agree with the respawn transform.
            translated = MiniDimCoords.OffsetToWorld(lx, ly, lz, ship.Dimension, ((Entity)ship).Pos);
            yawAnchor = ((Entity)ship).Pos.Yaw;
        }
        else
        {
            // The client first transforms with the dimension's own position, then corrects by how
            // far the smoothed position differs from the entity position. This keeps the seated
            // player aligned with the rendered hull.
            translated = MiniDimCoords.OffsetToWorld(lx, ly, lz, ship.Dimension);
            var behavior = ((Entity)ship).GetBehavior<EntityBehaviorShipVisualSmoothing>();
            if (behavior is not null
                && api is ICoreClientAPI capi
                && behavior.TryGetLerpedPos(capi.World.ElapsedMilliseconds,
                    out Vec3d crlrLerpPos, out float yaw))
            {
                var shipDelta = new Vec3d(
                    crlrLerpPos.X - ((Entity)ship).Pos.X,
                    crlrLerpPos.Y - ((Entity)ship).Pos.Y,
                    crlrLerpPos.Z - ((Entity)ship).Pos.Z);
                translated = new Vec3d(
                    translated.X + shipDelta.X,
                    translated.Y + shipDelta.Y,
                    translated.Z + shipDelta.Z);
            }
            // The client yaw comes from the dimension's current pose even when no lerped position
            // is available.
            yawAnchor = ship.Dimension.CurrentPos.Yaw;
        }

        __result.X = translated.X;
        __result.Y = translated.Y;
        __result.Z = translated.Z;
        // The bed's own seat yaw is kept and rotated by the ship's heading.
        __result.Yaw = __result.Yaw + yawAnchor;

        if (isServer) TranslatedServer++; else TranslatedClient++;
    }
}
