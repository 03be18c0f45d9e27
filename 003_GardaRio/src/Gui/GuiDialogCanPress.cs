/*
 * Client dialog for a can press: two stacked slots on the left (inventory indices 0 and 1), one
 * slot on the right (index 2), and a vertical progress bar drawn with Cairo between them. The bar
 * reads ClientProgress from the BlockEntityCanPress at bePos each time it is drawn. After the
 * dialog opens, a tick listener compares that value and IsPressingClient with cached copies every
 * 30 ms and redraws the bar. Closing sends a CanPressGuiPacket with Open set to false before the
 * base close runs.
 */
using System;
using Cairo;
using GardaRio.BlockEntities;
using GardaRio.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace GardaRio.Gui;

public class GuiDialogCanPress : GuiDialogGardaRioBase
{
    private const int DialogWidth = 240;
    private const int DialogHeight = 170;
    private const int SlotSize = 50;
    private const int Gap = 10;

    private const string ProgressBarKey = "canpressProgress";

    /// <summary>
    /// Cached values from the previous tick. -1 differs from any normal progress, so the first tick
    /// after opening registers a change.
    /// </summary>
    private bool lastPressing;
    private float lastProgress = -1f;

    public GuiDialogCanPress(string dialogTitle, IInventory inv, BlockPos pos, ICoreClientAPI capi)
        : base(dialogTitle, inv, pos, capi)
    {
        SetupDialog();
    }

    private void SetupDialog()
    {
        ElementBounds dialog = ElementStdBounds.AutosizedMainDialog
            .WithFixedSize(DialogWidth, DialogHeight)
            .WithAlignment(EnumDialogArea.RightTop);

        ElementBounds background = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);

        double titleBarY = GuiStyle.TitleBarHeight + 1;

        ElementBounds panel = ElementBounds.Fixed(8, titleBarY, DialogWidth - 16, (DialogHeight - titleBarY) - 10);

        double centerY = panel.fixedY + panel.fixedHeight / 2;

        double topPadX = 12;
        // Centers the two 50-unit slots on the panel's middle with a 10-unit gap: the top slot
        // ends 5 above centerY and the bottom slot starts 5 below it.
        double topSlotY = centerY - (SlotSize + Gap / 2.0);
        double bottomSlotY = centerY + (Gap / 2.0);

        ElementBounds slotTop = ElementBounds.Fixed(panel.fixedX + topPadX, topSlotY, SlotSize, SlotSize);
        ElementBounds slotBottom = ElementBounds.Fixed(panel.fixedX + topPadX, bottomSlotY, SlotSize, SlotSize);

        double rightPad = 12;
        ElementBounds progressSlot = ElementBounds.Fixed(
            panel.fixedX + panel.fixedWidth - rightPad - SlotSize,
            centerY - (SlotSize / 2.0),
            SlotSize,
            SlotSize
        );

        int barW = 24;
        int barH = 108;
        // Centers the 24-wide, 108-high bar horizontally in the panel and vertically on centerY.
        double barX = panel.fixedX + panel.fixedWidth / 2 - barW / 2.0;
        double barY = centerY - barH / 2.0;

        ElementBounds progressBarBounds = ElementBounds.Fixed(barX, barY, barW, barH);

        SingleComposer = clientApi.Gui
            .CreateCompo("gardario:canpress-" + bePos, dialog)
            .AddShadedDialogBG(background)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
            .AddInset(panel, 2)

            .AddItemSlotGrid(inv, SendInventoryPacket, 1, new[] { 0 }, slotTop)
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, new[] { 1 }, slotBottom)
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, new[] { 2 }, progressSlot)

            .AddDynamicCustomDraw(progressBarBounds, DrawVerticalProgressBar, ProgressBarKey)
            .Compose();
    }

    private void DrawVerticalProgressBar(Context ctx, ImageSurface surface, ElementBounds b)
    {
        float progress = 0f;

        // If the block entity is gone or is another type, progress stays 0 and the bar draws
        // empty.
        if (clientApi.World.BlockAccessor.GetBlockEntity(bePos) is BlockEntityCanPress be)
            progress = GameMath.Clamp(be.ClientProgress, 0f, 1f);

        double width = surface.Width;
        double height = surface.Height;

        double borderWidth = 4.0;
        double innerPad = 2.0;

        ctx.Save();

        // The 4-wide stroke is centered on the surface edge, so only 2 units fall inside, which
        // matches innerPad.
        ctx.Rectangle(0, 0, width, height);
        ctx.SetSourceRGBA(0, 0, 0, 0.6);
        ctx.LineWidth = borderWidth;
        ctx.Stroke();

        double innerX = innerPad;
        double innerY = innerPad;
        double innerW = Math.Max(0, width - innerPad * 2);
        double innerH = Math.Max(0, height - innerPad * 2);

        ctx.Rectangle(innerX, innerY, innerW, innerH);
        ctx.SetSourceRGBA(0, 0, 0, 0.22);
        ctx.Fill();

        // The fill grows downward from the top of the track. For a 108-high surface, innerH is 104
        // and progress 0.5 fills 52.
        double fillH = innerH * progress;
        // Fills under half a unit are skipped to avoid a faint sliver at near-zero progress.
        if (fillH > 0.5)
        {
            ctx.Rectangle(innerX, innerY, innerW, fillH);
            ctx.SetSourceRGBA(0.15, 0.85, 0.25, 0.75);
            ctx.Fill();
        }

        // The 0.5 offset puts the 1-wide line on pixel centers so it renders sharp.
        ctx.Rectangle(innerX + 0.5, innerY + 0.5, Math.Max(0, innerW - 1), Math.Max(0, innerH - 1));
        ctx.SetSourceRGBA(1, 1, 1, 0.12);
        ctx.LineWidth = 1.0;
        ctx.Stroke();

        ctx.Restore();
    }

    private void OnTitleBarClose()
    {
        TryClose();
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();

        inv?.Open(clientApi.World.Player);

        lastProgress = -1f;
        lastPressing = false;

        // redrawListenerId is nonzero once a listener is registered, so reopening does not add a
        // second one.
        if (redrawListenerId == 0)
        {
            redrawListenerId = clientApi.Event.RegisterGameTickListener(_ =>
            {
                if (SingleComposer == null) return;

                if (clientApi.World.BlockAccessor.GetBlockEntity(bePos) is not BlockEntityCanPress be)
                    return;

                float now = be.ClientProgress;
                bool pressingNow = be.IsPressingClient;

                bool changed = Math.Abs(now - lastProgress) > 0.0001f || pressingNow != lastPressing;

                // While pressing, the bar redraws on every tick even if the values did not move;
                // otherwise it redraws only on a change.
                bool force = pressingNow || changed;

                lastProgress = now;
                lastPressing = pressingNow;

                if (!force) return;

                RedrawElement(ProgressBarKey);
            }, 30);
        }
    }

    public override void OnGuiClosed()
    {
        // The packet goes out before base.OnGuiClosed and carries the block position so the
        // receiver can tell which press closed.
        ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(new CanPressGuiPacket
        {
            X = bePos.X,
            Y = bePos.Y,
            Z = bePos.Z,
            Open = false
        });

        base.OnGuiClosed();
    }
}
