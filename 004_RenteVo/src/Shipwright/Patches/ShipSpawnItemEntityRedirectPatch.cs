using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Patches;

// SpawnItemEntity redirect for item drops from block entities on ship decks.
//
// Block entities on a ship (firepit, barrel, quern, ...) drop their
// contents at Pos.ToVec3d(), which is the offset coord of the mini-dim slab
// far outside the rendered ship. This prefix on
// ServerMain.SpawnItemEntity(ItemStack, Vec3d, Vec3d) detects mini-dim drop
// positions (SubDimensionIdForPos >= 1 000 000), resolves the ship via
// BlockPosShipResolver, converts the position to world coordinates with
// MiniDimCoords.OffsetToWorld, logs the anchor via ShipEventLog and moves
// the spawn position there.
[HarmonyPatch]
public static class ShipSpawnItemEntityRedirectPatch
{
    [HarmonyTargetMethod]
    public static MethodBase TargetMethod()
    {
        // Pinned to the three-argument overload; other SpawnItemEntity overloads are not
        // redirected unless they call this one.
        MethodInfo mi = AccessTools.Method(typeof(ServerMain), nameof(ServerMain.SpawnItemEntity),
            new Type[] { typeof(ItemStack), typeof(Vec3d), typeof(Vec3d) });
        if (mi == null)
        {
            // Throwing makes Patch fail; the installer catches it and logs that drops stay at the
            // offset coordinate.
            throw new InvalidOperationException(
                "[shipwright] ServerMain.SpawnItemEntity(ItemStack, Vec3d, Vec3d) not found -- VS API drift. Mini-dim drop redirect cannot install. Re-survey the chokepoint per M5.8.3 Shard A spec.");
        }
        return mi;
    }

    [HarmonyPrefix]
    public static void Prefix(ItemStack itemstack, Vec3d position, Vec3d velocity, ServerMain __instance)
    {
        if (position == null) return;        // null-position caller; vanilla handles it
        if (__instance == null) return;

        // Mini-dim discriminator: XZ-only.
        int subDimId = Dimensions.SubDimensionIdForPos((int)Math.Floor(position.X), (int)Math.Floor(position.Z));
        if (subDimId < 1_000_000) return;     // main-world drop; vanilla handles correctly
        // Drops in a mini-dim column with no resolvable ship are spawned at the raw offset
        // position.
        if (!BlockPosShipResolver.TryGetShipBySubDimId(__instance, subDimId, out EntityChunkyShip ship)) return;
        if (ship?.Dimension == null) return;

        // Convert the mini-dim offset position to world coordinates.
        Vec3d worldPos = MiniDimCoords.OffsetToWorld(position.X, position.Y, position.Z, ship.Dimension);
        // Logs both the entity pose and the mini-dimension pose, so any gap between the two is
        // visible next to the computed anchor.
        ShipEventLog.EmitItemSpawnAnchor(
            ship.EntityId, subDimId,
            position.X, position.Y, position.Z,
            worldPos,
            ship.Pos.XYZ, ship.Pos.Yaw,
            ship.Dimension.CurrentPos.XYZ, ship.Dimension.CurrentPos.Yaw);

        // Vec3d is a reference type: mutating its fields in place moves the
        // position the original method spawns the item at.
        position.X = worldPos.X;
        position.Y = worldPos.Y;
        position.Z = worldPos.Z;
    }
}
