/*
 * Tells a quick click on the canning bench apart from a held click by elapsed time and by which
 * side runs the code. While the button is held, the server starts packing once 0.12 s have passed,
 * the entity allows it and it is not already packing, and it forwards every step to the entity. On
 * release, the server forwards the stop. The client opens the bench GUI only when the release
 * comes before 0.25 s, Shift is not held and no bench dialog is open. A release at 0.2 s does
 * both: packing started on the server at 0.12 s, and the GUI opens on the client.
 */
using GardaRio.BlockEntities;
using GardaRio.Gui;
using GardaRio.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace GardaRio.Blocks;

/// <summary>
/// Block class for the canning bench. A quick right-click opens the GUI; holding right-click packs.
/// Packing starts after holding right-click for HoldToStartSeconds (0.12 s).
/// </summary>
public class BlockCanningBench : Block
{
    /// <summary>Up to this elapsed time, a quick right-click still opens the GUI.</summary>
    private const float ClickOpenThresholdSeconds = 0.25f;
    /// <summary>Hold right-click this long to start packing.</summary>
    private const float HoldToStartSeconds = 0.12f;
    /// <summary>Delay before the GUI opens after the right-click is released.</summary>
    private const int GuiOpenDelayMs = 10;

    /// <summary>
    /// A missing player, entity or controls counts as Shift not held.
    /// </summary>
    private static bool IsShiftHeld(IPlayer? byPlayer) => byPlayer?.Entity?.Controls?.ShiftKey ?? false;

    private static bool IsBenchGuiAlreadyOpen(ICoreClientAPI capi) =>
        GuiDialogGardaRioBase.IsGuiOpen<GuiDialogCanningBench>(capi);

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection? blockSel)
    {
        if (byPlayer is null || blockSel is null)
            return false;

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCanningBench be)
            return false;

        // Returning true for any bench with its entity keeps the engine calling the step and stop
        // handlers while the button stays held.
        return true;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection? blockSel)
    {
        if (byPlayer is null || blockSel is null)
            return false;

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCanningBench be)
            return false;

        // Holding Shift makes the step return false, which ends the hold before any packing step
        // runs.
        if (IsShiftHeld(byPlayer))
            return false;

        if (world.Api.Side == EnumAppSide.Server)
        {
            // With the IsPackingServer guard, packing starts once per hold. A step at 0.10 s does
            // nothing here, and the first step at or after 0.12 s starts packing.
            if (secondsUsed >= HoldToStartSeconds && !be.IsPackingServer && be.CanStartPacking(byPlayer))
                be.OnPackingStart(byPlayer);

            // Every server step reaches the entity, even before the threshold and when packing did
            // not start.
            be.OnPackingStep(secondsUsed, byPlayer);
        }

        return true;
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection? blockSel)
    {
        if (byPlayer is null || blockSel is null)
            return;

        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCanningBench be)
            return;

        if (world.Api.Side == EnumAppSide.Server)
        {
            // Returning here keeps the server out of the GUI branch below.
            be.OnPackingStop(secondsUsed, byPlayer);
            return;
        }

        if (world.Api.Side == EnumAppSide.Client && world.Api is ICoreClientAPI capi)
        {
            if (IsShiftHeld(byPlayer))
                return;

            if (IsBenchGuiAlreadyOpen(capi))
                return;

            // A release at 0.3 s, for example, opens no GUI, because that hold counts as packing.
            if (secondsUsed >= ClickOpenThresholdSeconds)
                return;

            // The open request and dialog are deferred by GuiOpenDelayMs (10 ms). Inside the
            // callback, the packet goes out before the dialog is built and opened.
            capi.Event.RegisterCallback(_ =>
            {
                ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(
                    new CanningBenchGuiPacket { X = blockSel.Position.X, Y = blockSel.Position.Y, Z = blockSel.Position.Z, Open = true }
                );
                var dialog = new GuiDialogCanningBench(
                    Lang.Get("Canning Bench"),
                    be.Inventory,
                    blockSel.Position,
                    capi
                );
                dialog.TryOpen();
            }, GuiOpenDelayMs);
        }
    }
}
