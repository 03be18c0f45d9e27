/*
 * Shows a canning pot's inventory with four jar slots, a fuel slot and a water slot. It adds a
 * temperature line, a cook progress bar, a flame that fills with the remaining fuel burn and a
 * water drop that fills with the water held. Each drawing routine reads the pot's block entity
 * through GetBE and uses zero when there is none. A tick listener, registered when the dialog
 * opens, compares the entity's client values with the last ones seen. Only when one moves past a
 * small tolerance does it update the temperature text and redraw all three custom elements.
 */
using System;
using Cairo;
using GardaRio.BlockEntities;
using GardaRio.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace GardaRio.Gui;

public class GuiDialogCanningPot : GuiDialogGardaRioBase
{
    /// <summary>
    /// Inventory indices: 0 is fuel, 1 is water, and 2 to 5 are jars.
    /// </summary>
    private static readonly int[] FuelSlot = [0];
    private static readonly int[] WaterSlot = [1];
    private static readonly int[] JarSlots = [2, 3, 4, 5];

    private const int DialogWidth = 310;
    private const int DialogHeight = 300;
    private const int SlotSize = 48;
    private const int SlotPad = 3;

    private const string ProgressBarKey = "cpProgressBar";
    private const string FuelBarKey = "cpFuelBar";
    private const string TempTextKey = "cpTempText";
    private const string WaterIconKey = "cpWaterIcon";

    /// <summary>
    /// Last values seen by the tick listener. A value of -1 means nothing has been seen yet.
    /// </summary>
    private bool lastCooking;
    private float lastTemp = -1f;
    private float lastCookProgress = -1f;
    private float lastFuelProgress = -1f;
    private float lastWaterLitres = -1f;
    private float lastWaterRequired = -1f;

    public GuiDialogCanningPot(string dialogTitle, IInventory inv, BlockPos pos, ICoreClientAPI capi)
        : base(dialogTitle, inv, pos, capi)
    {
        SetupDialog();
    }

    private void SetupDialog()
    {
        var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithFixedSize(DialogWidth, DialogHeight).WithAlignment(EnumDialogArea.CenterMiddle).WithFixedOffset(280, 0);
        var bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);

        double y = GuiStyle.TitleBarHeight + 1;
        var panel = ElementBounds.Fixed(8, y, DialogWidth - 16, DialogHeight - y - 10);

        // Four 48 pixel slots with 3 pixel gaps take 201 pixels. Centered in the 294 pixel panel
        // that starts at x 8, the row begins at x 54.
        int jarSlotsWidth = SlotSize * 4 + SlotPad * 3;
        int jarSlotsXStart = (int)(panel.fixedX + (panel.fixedWidth - jarSlotsWidth) / 2);

        // The bottom row uses the same 51 pixel step, so its four 48 pixel cells (fuel slot,
        // flame, water slot, drop) span the same 201 pixels as the jar row.
        int iconStep = SlotSize + SlotPad;

        int topPad = 16;
        int tempTextY = (int)panel.fixedY + topPad;
        var tempTextBounds = ElementBounds.Fixed(panel.fixedX + 12, tempTextY, panel.fixedWidth - 24, 20);

        int jarSlotsY = tempTextY + 30;
        var jarSlotsBounds = ElementBounds.Fixed(jarSlotsXStart, jarSlotsY, jarSlotsWidth, SlotSize);

        int barY = jarSlotsY + SlotSize + 8;
        var cookBarBounds = ElementBounds.Fixed(jarSlotsXStart, barY, jarSlotsWidth, 20);

        // The icon row starts below the 20 pixel cook bar plus an 8 pixel gap.
        int iconsY = barY + 20 + 8;

        var fuelSlotBounds = ElementBounds.Fixed(jarSlotsXStart, iconsY, SlotSize, SlotSize);
        var fuelBarBounds = ElementBounds.Fixed(jarSlotsXStart + iconStep, iconsY, SlotSize, SlotSize);
        var waterSlotBounds = ElementBounds.Fixed(jarSlotsXStart + iconStep * 2, iconsY, SlotSize, SlotSize);
        var waterIconBounds = ElementBounds.Fixed(jarSlotsXStart + iconStep * 3, iconsY, SlotSize, SlotSize);

        SingleComposer = clientApi.Gui
            .CreateCompo($"gardario:canningpot-{bePos}", dialogBounds)
            .AddShadedDialogBG(bgBounds)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
            .AddInset(panel, 2)
            .AddDynamicText("Temperature: 20°C", CairoFont.WhiteDetailText(), tempTextBounds, TempTextKey)
            .AddItemSlotGrid(inv, SendInventoryPacket, 4, JarSlots, jarSlotsBounds)
            .AddDynamicCustomDraw(cookBarBounds, DrawCookProgressBar, ProgressBarKey)
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, FuelSlot, fuelSlotBounds)
            .AddDynamicCustomDraw(fuelBarBounds, DrawFuelBar, FuelBarKey)
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, WaterSlot, waterSlotBounds)
            .AddDynamicCustomDraw(waterIconBounds, DrawWaterIcon, WaterIconKey)
            .Compose();
    }

    private BlockEntityCanningPot? GetBE()
    {
        return clientApi.World.BlockAccessor.GetBlockEntity(bePos) as BlockEntityCanningPot;
    }

    private void DrawFuelBar(Context ctx, ImageSurface surface, ElementBounds b)
    {
        // The share of the current fuel item still burning, or 0 when there is no block entity.
        float fuelRatio = GetBE()?.ClientFuelBurnProgress ?? 0f;
        double w = surface.Width, h = surface.Height;

        ctx.Save();
        var m = ctx.Matrix;
        const double flameW = 200.0, flameH = 210.0;
        // The flame is drawn in a 200 by 210 unit space. It is scaled the same on both axes to fit
        // the cell and centered horizontally only, so it sits at the top of the cell.
        double scale = Math.Min(w / flameW, h / flameH);
        m.Translate((w - flameW * scale) / 2, 0);
        m.Scale(scale, scale);
        ctx.Matrix = m;

        IGuiAPI guiAPI = clientApi.Gui;

        // This first pass draws the flame outline with a faint dark fill, which shows when there
        // is no fuel.
        guiAPI.Icons.DrawFlame(ctx, 3, true, true);
        ctx.SetSourceRGBA(0.0, 0.0, 0.0, 0.5);
        ctx.LineWidth = 3;
        ctx.StrokePreserve();
        ctx.SetSourceRGBA(0.0, 0.0, 0.0, 0.15);
        ctx.Fill();

        if (fuelRatio > 0)
        {
            ctx.Save();
            // Clips to the lower part of the flame in proportion to fuelRatio. At 0.4 the clip
            // starts at 210 - 84 = 126 and covers 84 units.
            ctx.Rectangle(0, flameH - flameH * fuelRatio, flameW, flameH * fuelRatio);
            ctx.Clip();

            // The gradient runs from yellow at y 250 to red at y 0, so the lower part of the flame
            // is more yellow.
            using var gradient = new LinearGradient(0, 250, 0, 0);
            gradient.AddColorStop(0.0, new Color(1.0, 1.0, 0.0));
            gradient.AddColorStop(1.0, new Color(1.0, 0.0, 0.0));
            ctx.SetSource(gradient);
            guiAPI.Icons.DrawFlame(ctx);
            ctx.Fill();
            ctx.Restore();
        }

        ctx.Restore();
    }

    private void DrawWaterIcon(Context ctx, ImageSurface surface, ElementBounds b)
    {
        var be = GetBE();
        float litresHeld = be?.ClientWaterLitres ?? 0f;
        float litresReq = be?.ClientWaterLitresRequired ?? 0f;
        float cookProgress = be?.ClientCookProgress ?? 0f;
        bool cooking = be?.ClientIsCooking ?? false;

        double held;
        // A full drop stands for 4 litres. While cooking, the drop drains from the water held
        // toward what will be left once the required litres are used, in step with cook progress.
        // For example, 3 litres held, 1 required and progress 0.5 give a start of 0.75, an end of
        // 0.5 and a shown level of 0.625.
        if (cooking && litresReq > 0 && litresHeld > 0)
        {
            double startFill = GameMath.Clamp(litresHeld / 4.0, 0, 1);
            double endFill = GameMath.Clamp((litresHeld - litresReq) / 4.0, 0, 1);
            held = startFill + (endFill - startFill) * cookProgress;
        }
        else
        {
            held = GameMath.Clamp(litresHeld / 4.0, 0, 1);
        }

        double w = surface.Width, h = surface.Height;

        ctx.Save();
        const double dropW = 200.0, dropH = 200.0, dropX = 0, dropY = 0;
        // Scales the 200 unit drop the same on both axes to fit the cell and centers it both ways.
        double scale = Math.Min(w / dropW, h / dropH);
        ctx.Translate((w - dropW * scale) / 2, (h - dropH * scale) / 2);
        ctx.Scale(scale, scale);

        DrawDropPath(ctx, dropX, dropY, dropW, dropH);
        ctx.SetSourceRGBA(0.0, 0.0, 0.0, 0.8);
        ctx.LineWidth = 3;
        ctx.StrokePreserve();
        ctx.SetSourceRGBA(0.0, 0.0, 0.0, 0.1);
        ctx.Fill();

        if (held > 0.001)
        {
            ctx.Save();
            // The water level runs from y 181 when empty up to y 10, the tip of the drop, when
            // full. A level of 0.625 gives 181 - 171 * 0.625, about 74.1.
            double fillTop = dropY + 181 - (181 - 10) * held;
            ctx.Rectangle(dropX, fillTop, dropW, (dropY + dropH) - fillTop);
            ctx.Clip();
            using var gradient = new LinearGradient(0, 250, 0, 0);
            gradient.AddColorStop(0.00, new Color(0.05, 0.28, 0.75, 0.95));
            gradient.AddColorStop(0.55, new Color(0.12, 0.52, 0.95, 0.95));
            gradient.AddColorStop(1.00, new Color(0.40, 0.85, 1.00, 0.95));
            ctx.SetSource(gradient);
            // The drop path is drawn again inside the clip, so the blue fill keeps the drop's
            // shape.
            DrawDropPath(ctx, dropX, dropY, dropW, dropH);
            ctx.Fill();
            ctx.Restore();
        }

        ctx.Restore();
    }

    private static void DrawDropPath(Context ctx, double x, double y, double w, double h)
    {
        // Traces a teardrop in a 200 by 200 box. It starts at the tip (100, 10), and three cubic
        // curves run down the right side, across the rounded bottom near y 190 and back up the
        // left side.
        ctx.NewPath();
        ctx.MoveTo(x + 100, y + 10);
        ctx.CurveTo(x + 145, y + 60, x + 170, y + 110, x + 150, y + 155);
        ctx.CurveTo(x + 135, y + 190, x + 65, y + 190, x + 50, y + 155);
        ctx.CurveTo(x + 30, y + 110, x + 55, y + 60, x + 100, y + 10);
        ctx.ClosePath();
    }

    private void DrawCookProgressBar(Context ctx, ImageSurface surface, ElementBounds b)
    {
        float progress = GetBE()?.ClientCookProgress ?? 0f;
        double w = surface.Width, h = surface.Height;
        double borderW = 6, pad = 3;

        ctx.Save();

        // The 6 pixel border is centered on the surface edge, so its visible inner half matches
        // the 3 pixel pad.
        ctx.Rectangle(0, 0, w, h);
        ctx.SetSourceRGBA(0, 0, 0, 0.60);
        ctx.LineWidth = borderW;
        ctx.Stroke();

        double innerW = Math.Max(0, w - pad * 2);
        double innerH = Math.Max(0, h - pad * 2);

        ctx.Rectangle(pad, pad, innerW, innerH);
        ctx.SetSourceRGBA(0, 0, 0, 0.22);
        ctx.Fill();

        double fillW = innerW * progress;
        // Fills narrower than half a pixel are not drawn.
        if (fillW > 0.5)
        {
            ctx.Rectangle(pad, pad, fillW, innerH);
            ctx.SetSourceRGBA(0.15, 0.85, 0.25, 0.75);
            ctx.Fill();
        }

        ctx.Rectangle(pad + 0.5, pad + 0.5, Math.Max(0, innerW - 1), Math.Max(0, innerH - 1));
        ctx.SetSourceRGBA(1, 1, 1, 0.12);
        ctx.LineWidth = 1;
        ctx.Stroke();

        ctx.Restore();
    }

    private void OnTitleBarClose() => TryClose();

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        inv?.Open(clientApi.World.Player);

        // Setting every value to -1 makes the first tick update. The exception is when all values
        // already sit within their tolerance of -1 and cooking is false.
        lastTemp = lastCookProgress = lastFuelProgress = lastWaterLitres = lastWaterRequired = -1f;
        lastCooking = false;
        // Shows the current temperature right away instead of waiting for the first tick.
        UpdateTempText();

        // Registers the 50 ms listener only when no listener id is stored.
        if (redrawListenerId == 0)
        {
            redrawListenerId = clientApi.Event.RegisterGameTickListener(_ =>
            {
                if (SingleComposer == null) return;
                var be = GetBE();
                if (be == null) return;

                float temp = be.ClientTemperature;
                float cookProgress = be.ClientCookProgress;
                float fuelProgress = be.ClientFuelBurnProgress;
                bool cooking = be.ClientIsCooking;
                float litres = be.ClientWaterLitres;
                float req = be.ClientWaterLitresRequired;

                // The tick is skipped unless something moves past its tolerance: half a degree,
                // 0.001 of cook progress, 0.01 of fuel burn, 0.05 litres, or a change in cooking
                // state.
                if (Math.Abs(temp - lastTemp) <= 0.5f
                    && Math.Abs(cookProgress - lastCookProgress) <= 0.001f
                    && Math.Abs(fuelProgress - lastFuelProgress) <= 0.01f
                    && cooking == lastCooking
                    && Math.Abs(litres - lastWaterLitres) <= 0.05f
                    && Math.Abs(req - lastWaterRequired) <= 0.05f)
                    return;

                lastTemp = temp;
                lastCookProgress = cookProgress;
                lastFuelProgress = fuelProgress;
                lastCooking = cooking;
                lastWaterLitres = litres;
                lastWaterRequired = req;

                // Any change redraws all three custom elements together, because the drop also
                // depends on cook progress and cooking state.
                UpdateTempText();
                RedrawElement(ProgressBarKey);
                RedrawElement(FuelBarKey);
                RedrawElement(WaterIconKey);
            }, 50);
        }
    }

    private void UpdateTempText()
    {
        // Uses 20 when there is no block entity. The cast to int cuts off the fraction, so 85.9
        // shows as 85.
        float temp = GetBE()?.ClientTemperature ?? 20f;
        var txt = SingleComposer?.GetDynamicText(TempTextKey);
        txt?.SetNewText(Lang.Get("Temperature: {0}°C", (int)temp));
    }

    public override void OnGuiClosed()
    {
        // Tells the server over the client channel that the pot dialog at this position closed,
        // then lets the base class finish closing.
        ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(new CanningPotGuiPacket
        {
            X = bePos.X,
            Y = bePos.Y,
            Z = bePos.Z,
            Open = false
        });
        base.OnGuiClosed();
    }
}
