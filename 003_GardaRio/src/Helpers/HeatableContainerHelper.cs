/*
 * Static helpers that move item temperatures in given inventory slots toward a cap while a heat
 * source is hotter than 30 degrees. The jar and can methods choose stacks by their item code path,
 * and KeepHot takes any stack warmer than 25 degrees. Each step runs through ChangeTemperature,
 * and the stack's "temperature" attribute tree gets the given cooldownSpeed. ApplyHeatToOutput
 * sets a finished stack to a fixed temperature. ScheduleSealPops queues delayed sound callbacks on
 * a block entity.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GardaRio.Helpers;

/// <summary>
/// Shared container heat handling for both Can Press and Pressure Cooker.
/// </summary>
public static class HeatableContainerHelper
{
    /// <summary>
    /// Apply heat to output container and set its cooldown speed.
    /// </summary>
    public static void ApplyHeatToOutput(IWorldAccessor world, ItemStack stack, float outputTemperature, float cooldownSpeed)
    {
        if (stack?.Collectible == null) return;
        stack.Collectible.SetTemperature(world, stack, outputTemperature);
        // cooldownSpeed is written only when the stack's "temperature" attribute is a tree.
        if (stack.Attributes["temperature"] is ITreeAttribute tempTree)
            tempTree.SetFloat("cooldownSpeed", cooldownSpeed);
    }

    private static float ChangeTemperature(float fromTemp, float toTemp, float dt)
    {
        // The step grows with distance from the target. From 20 toward 100 with dt 1, diff is 80
        // and dt becomes 1 + 80/28 ≈ 3.86, so the result is ≈ 23.86. From 99.5 toward 100, diff
        // 0.5 is below the enlarged dt, so it snaps to 100.
        float diff = Math.Abs(fromTemp - toTemp);
        dt += dt * (diff / 28f);
        if (diff < dt) return toTemp;
        if (fromTemp > toTemp) dt = -dt;
        return Math.Abs(fromTemp - toTemp) < 1f ? toTemp : fromTemp + dt;
    }

    /// <summary>
    /// Heat any jarred/woodsealed containers in cooking/output slots while cooking.
    /// Does not add heat capacity - just heats toward target.
    /// </summary>
    public static void HeatJarsWhileCooking(InventoryBase inventory, int[] slotIndices, IWorldAccessor world, float furnaceTemperature, float targetTemperature, float cooldownSpeed, float dt)
    {
        if (furnaceTemperature <= 30f) return;
        // The cap is the lower of the two values. A target of 100 with a furnace at 80 heats only
        // to 80.
        float maxTemp = Math.Min(targetTemperature, furnaceTemperature);
        foreach (int i in slotIndices)
        {
            // Indices at or past the inventory size are skipped rather than throwing.
            if (i >= inventory.Count) continue;
            ItemStack jarStack = inventory[i]?.Itemstack;
            if (jarStack?.Collectible == null) continue;
            string jarPath = jarStack.Collectible.Code?.Path ?? "";
            // Contains matches these markers anywhere in the path, not only at its end.
            if (!jarPath.Contains("-woodsealed") && !jarPath.Contains("-metalsealed") && !jarPath.Contains("-woodpreserved") && !jarPath.Contains("-metalpreserved")) continue;
            var temp = jarStack.Collectible.GetTemperature(world, jarStack);
            // Stacks already at or above the cap are left alone, so these methods only heat and
            // never cool.
            if (temp >= maxTemp) continue;
            // Half the tick time is passed, which slows heating compared with ChangeTemperature on
            // the full dt.
            var newTemp = ChangeTemperature(temp, maxTemp, dt * 0.5f);
            if (newTemp != temp)
            {
                jarStack.Collectible.SetTemperature(world, jarStack, newTemp, false);
                if (jarStack.Attributes["temperature"] is ITreeAttribute tree)
                    tree.SetFloat("cooldownSpeed", cooldownSpeed);
            }
        }
    }

    /// <summary>
    /// Heat any sealed or preserved cans in cooking/output slots toward furnace temp while cooking.
    /// </summary>
    public static void HeatCansWhileCooking(InventoryBase inventory, int[] slotIndices, IWorldAccessor world, float furnaceTemperature, float targetTemperature, float cooldownSpeed, float dt)
    {
        if (furnaceTemperature <= 30f) return;
        float maxTemp = Math.Min(targetTemperature, furnaceTemperature);
        foreach (int i in slotIndices)
        {
            if (i >= inventory.Count) continue;
            ItemStack slot = inventory[i]?.Itemstack;
            if (slot?.Collectible == null) continue;
            string canPath = slot.Collectible.Code?.Path ?? "";
            // Cans are matched by path prefix, unlike jars, which are matched by substring.
            bool canIsSealed = canPath.StartsWith("can-sealed") || canPath.StartsWith("can-preserved");
            if (!canIsSealed) continue;
            var temp = slot.Collectible.GetTemperature(world, slot);
            if (temp >= maxTemp) continue;
            var newTemp = ChangeTemperature(temp, maxTemp, dt * 0.5f);
            if (newTemp != temp)
            {
                slot.Collectible.SetTemperature(world, slot, newTemp, false);
                if (slot.Attributes["temperature"] is ITreeAttribute tree)
                    tree.SetFloat("cooldownSpeed", cooldownSpeed);
            }
        }
    }

    /// <summary>
    /// Keep cans warm after cooking completes (sealed container persistence).
    /// </summary>
    public static void KeepHot(InventoryBase inventory, int[] slotIndices, IWorldAccessor world, float furnaceTemperature, float cooldownSpeed, float outputTemperature)
    {
        if (furnaceTemperature <= 30f) return;

        foreach (int i in slotIndices)
        {
            if (i >= inventory.Count) continue;
            ItemStack outputStack = inventory[i]?.Itemstack;
            if (outputStack?.Collectible == null) continue;

            var tempNow = outputStack.Collectible.GetTemperature(world, outputStack);
            // Stacks at or below 25 degrees are not warmed, so only stacks that are already hot
            // are kept hot.
            if (tempNow <= 25f) continue;

            // Cap at output temp and furnace temp to prevent perpetual heat
            float maxKeepHot = Math.Min(outputTemperature, furnaceTemperature);
            if (tempNow >= maxKeepHot) continue;

            // A fixed step of 2 is used whatever the tick length. From 60 toward a cap of 90, diff
            // is 30 and the step becomes 2 + 2·30/28 ≈ 4.14, giving ≈ 64.14.
            var newTemp = ChangeTemperature(tempNow, maxKeepHot, 2f);
            outputStack.Collectible.SetTemperature(world, outputStack, newTemp, false);
            if (outputStack.Attributes["temperature"] is ITreeAttribute tree)
            {
                tree.SetFloat("cooldownSpeed", cooldownSpeed);
            }
        }
    }

    /// <summary>
    /// Schedule seal-pop sounds for jar/woodsealed items that were heated during canning.
    /// The first pop plays after 1.8s, each further one 0.7s to 1.5s after the previous.
    /// </summary>
    public static void ScheduleSealPops(BlockEntity be, int count, BlockPos pos, IWorldAccessor world)
    {
        if (count <= 0) return;
        int baseDelayMs = 1800;

        for (int i = 0; i < count; i++)
        {
            // The delay is copied before baseDelayMs grows, so each callback keeps its own delay.
            int delay = baseDelayMs;
            // Each callback gets its own copy of the position.
            var capturedPos = pos.Copy();
            be.RegisterDelayedCallback((dt) =>
            {
                // On the client the callback does nothing, so the sound is played only from the
                // server.
                if (world.Side != EnumAppSide.Server) return;
                world.PlaySoundAt(
                    new AssetLocation("gardario", "sounds/blocks/jarsealed"),
                    capturedPos.X + 0.5, capturedPos.Y + 0.5, capturedPos.Z + 0.5,
                    null, true, 12f, 0.35f);
            }, delay);
            // NextDouble lies in [0, 1), so the gap to the next pop is 700 to 1499 ms.
            baseDelayMs += 700 + (int)(world.Rand.NextDouble() * 800);
        }
    }
}
