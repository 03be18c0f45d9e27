/*
 * Client dialog for a pressure cooker. It shows a temperature line, a horizontal cook progress
 * bar, a row of four can slots (inventory indices 2–5), a fuel slot (0) with a flame gauge, and a
 * water slot (1) with a droplet gauge. Every draw callback reads live values from the
 * BlockEntityPressureCooker at bePos through GetBE and falls back to zero or false when that
 * entity is missing. After the dialog opens, a 50 ms tick listener compares six client-side values
 * against cached copies. When any of them moves past its threshold, it updates the text and
 * redraws all three custom-drawn elements. Closing sends a PressureCookerGuiPacket with Open set
 * to false.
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

public class GuiDialogPressureCooker : GuiDialogGardaRioBase
{
    private const int DialogWidth  = 310;
    private const int DialogHeight = 300;
    private const int SlotSize     = 48;
    private const int SlotPad      = 3;

    private const string ProgressBarKey = "pcProgressBar";
    private const string FuelBarKey     = "pcFuelBar";
    private const string TempTextKey    = "pcTempText";
    private const string WaterIconKey   = "pcWaterIcon";

    /// <summary>
    /// Inventory slot indices passed to the slot grids; the inventory must hold at least six slots.
    /// </summary>
    private static readonly int[] FuelSlot  = new[] { 0 };
    private static readonly int[] WaterSlot = new[] { 1 };
    private static readonly int[] CanSlots  = new[] { 2, 3, 4, 5 };

    /// <summary>
    /// Values seen when the last redraw happened. -1 ensures the first tick after opening counts as
    /// a change.
    /// </summary>
    private bool  lastCooking;
    private float lastTemp           = -1f;
    private float lastCookProgress   = -1f;
    private float lastFuelProgress   = -1f;
    private float lastWaterLitres    = -1f;
    private float lastWaterRequired  = -1f;

    public GuiDialogPressureCooker(string dialogTitle, IInventory inv, BlockPos pos, ICoreClientAPI capi)
        : base(dialogTitle, inv, pos, capi)
    {
        SetupDialog();
    }

    // ── Dialog setup ────────────────────────────────────────────────────────

    private void SetupDialog()
    {
        ElementBounds dialog = ElementStdBounds.AutosizedMainDialog
            .WithFixedSize(DialogWidth, DialogHeight)
            .WithAlignment(EnumDialogArea.RightTop)
            .WithFixedOffset(280, 0);

        ElementBounds background = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);

        double titleBarY = GuiStyle.TitleBarHeight + 1;
        ElementBounds panel = ElementBounds.Fixed(8, titleBarY, DialogWidth - 16, DialogHeight - titleBarY - 10);

        // 4 cans in a row: 4×(48+3) - 3 = 201
        int cansWidth = CanSlots.Length * SlotSize + (CanSlots.Length - 1) * SlotPad;
        // Centers the can row in the panel. With panel width 294 (310 − 16), cansLeft = 8 + (294 −
        // 201) / 2 = 54.5, which is truncated to 54.
        int cansLeft  = (int)(panel.fixedX + (panel.fixedWidth - cansWidth) / 2);

        // Temperature text at top of panel
        int tempTextY = (int)panel.fixedY + 16;
        // Vertical layout runs top to bottom: the text sits 16 below the panel top, the cook bar
        // 30 below that, the can row 28 below the bar, and the bottom row 56 below the cans.
        ElementBounds tempTextBounds = ElementBounds.Fixed(
            panel.fixedX + 12, tempTextY, panel.fixedWidth - 24, 20);

        // Cook progress bar below the temp text
        int barY = tempTextY + 20 + 10;

        // Can slots row
        int slotRowY = barY + 20 + 8;

        // Bottom row: fuel (left), water (right)
        int bottomY = slotRowY + SlotSize + 8;

        // The fuel slot lines up under the first can slot.
        ElementBounds fuelSlot = ElementBounds.Fixed(cansLeft, bottomY, SlotSize, SlotSize);

        // Water icon drawn in the bottom row beside the fuel slot
        ElementBounds dripBounds = ElementBounds.Fixed(
            cansLeft + SlotSize + 8, bottomY, 40, SlotSize).WithFixedPadding(2, 2);

        // The water slot lines up under the last can: 54 + 201 − 48 = 207.
        ElementBounds waterSlot = ElementBounds.Fixed(
            cansLeft + cansWidth - SlotSize, bottomY, SlotSize, SlotSize);

        // Horizontal span between the fuel slot and the water slot
        int colStartX = cansLeft + SlotSize + 8;
        // With cansLeft 54, the span runs from 110 to 199, which gives the fuel gauge a width of
        // 89.
        int colEndX   = cansLeft + cansWidth - SlotSize - 8;

        // Fuel flame drawn as one element
        int fuelBarWidth = colEndX - colStartX;
        // The 36-high gauge starts 4 below the row top, so it sits inside the 48-high slot row.
        ElementBounds fuelBarBounds = ElementBounds.Fixed(colStartX, bottomY + 4, fuelBarWidth, 36);

        // The composer key includes bePos, so dialogs for different cookers get distinct
        // composers.
        SingleComposer = clientApi.Gui
            .CreateCompo("gardario:pressurecooker-" + bePos, dialog)
            .AddShadedDialogBG(background)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
            .AddInset(panel, 2)
            .AddDynamicText("Temperature: 20°C", CairoFont.WhiteDetailText(), tempTextBounds, TempTextKey)
            .AddDynamicCustomDraw(ElementBounds.Fixed(panel.fixedX + 12 , barY, panel.fixedWidth - 24, 20),
                DrawCookProgressBar, ProgressBarKey)

            // Can slots (4 in a row)
            .AddItemSlotGrid(inv, SendInventoryPacket, CanSlots.Length, CanSlots,
                ElementBounds.Fixed(cansLeft, slotRowY, cansWidth, SlotSize))

            // Bottom: fuel slot + fuel bar
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, FuelSlot, fuelSlot)
            .AddDynamicCustomDraw(fuelBarBounds, DrawFuelBar, FuelBarKey)

            // Bottom: water slot + icon
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, WaterSlot, waterSlot)
            .AddDynamicCustomDraw(dripBounds, DrawWaterIcon, WaterIconKey)

            .Compose();
    }

    // ── Accessors ───────────────────────────────────────────────────────────

    private BlockEntityPressureCooker? GetBE()
    {
        // Returns null when the block entity is gone or of another type. Every caller handles that
        // with ?. and defaults.
        return clientApi.World.BlockAccessor.GetBlockEntity(bePos) as BlockEntityPressureCooker;
    }

    // ── Draw helpers ─────────────────────────────────────────────────────────

    private void DrawFuelBar(Context ctx, ImageSurface surface, ElementBounds b)
    {
        float fuelProgress = GetBE()?.ClientFuelBurnProgress ?? 0f;

        double w = surface.Width;
        double h = surface.Height;
        ctx.Save();

        // The flame is drawn in a 200×210 design space and scaled uniformly to fit. For an 89×36
        // surface, scale = min(0.445, 0.171) ≈ 0.171 and dx ≈ (89 − 34.3) / 2 ≈ 27.3.
        Matrix m = ctx.Matrix;
        // trim some of the bitmap as otherwise image has blank space that doesnt lign up with where the bar will appear
        double scale = Math.Min(w / 200, h / 210);
        double dx = (w - 200 * scale) / 2;
        // hard code the items on the x axis as the fuel receptacle does not eco center / not got more info on how to do this
        m.Translate(dx, 0);
        m.Scale(scale, scale);
        ctx.Matrix = m;

        // Draw the baseline flame
        clientApi.Gui.Icons.DrawFlame(ctx, 3, true, true);
        // StrokePreserve keeps the flame path, so the same outline also receives the faint fill
        // that forms the empty gauge.
        ctx.SetSourceRGBA(0, 0, 0, 0.5);
        ctx.LineWidth = 3;
        ctx.StrokePreserve();
        ctx.SetSourceRGBA(0, 0, 0, 0.15);
        ctx.Fill();

        if (fuelProgress > 0)
        {
            ctx.Save();

            // Clip to the portion that is still "filled"
            double currentFlameHeight = 210 * fuelProgress;
            // The clip keeps the bottom 210 × progress units, so the flame fills from the bottom
            // up. Progress 0.25 clips y from 157.5 to 210.
            double filledYStart = 210 - currentFlameHeight;
            ctx.Rectangle(0, filledYStart, 200, currentFlameHeight);
            ctx.Clip();

            // Define the Vertical Gradient
            // Point 0 is top (Red), Point 250 is bottom (Yellow)
            using (LinearGradient gradient = new LinearGradient(0, 250, 0, 0))
            {
                // The gradient spans y 250 to 0, past the flame's 210-unit height. The flame's
                // bottom edge therefore sits at offset (250 − 210) / 250 = 0.16, already slightly
                // toward red.
                gradient.AddColorStop(0, new Color(1, 1, 0, 1));
                gradient.AddColorStop(1, new Color(1, 0, 0, 1));

                // Draw the gradient inside the clipped area
                ctx.SetSource(gradient);
                clientApi.Gui.Icons.DrawFlame(ctx, 0, false, false);
                ctx.Fill();
                // This inner Restore drops the clip and gradient source before the outer Restore
                // undoes the transform.
                ctx.Restore();
            }
        }

        ctx.Restore();
    }

    private void DrawWaterIcon(Context ctx, ImageSurface surface, ElementBounds b)
    {
        BlockEntityPressureCooker? be = GetBE();
        // waterPercent holds the litre value itself. Dividing by 4 maps 0–4 or more onto a 0–1
        // fill level.
        float waterPercent    = be?.ClientWaterLitres         ?? 0f;
        float requiredWater   = be?.ClientWaterLitresRequired ?? 0f;
        float cookProgress    = be?.ClientCookProgress        ?? 0f;
        bool  isCooking       = be?.ClientIsCooking           ?? false;
        double interpolatedWaterPercent;
        // During cook, blend water down toward the post-transaction amount.
        // At cookProgress=0 → full water; at cookProgress=1 → water minus required.
        if (isCooking && requiredWater > 0f && waterPercent > 0f)
        {
            double fromWaterLitres = GameMath.Clamp(waterPercent / 4, 0, 1);
            double toWaterLitres = GameMath.Clamp((waterPercent - requiredWater) / 4, 0, 1);
            // The level moves linearly from the current amount toward the amount left after the
            // cook. For 3 litres with 2 required at cookProgress 0.5: from 0.75, to 0.25, result
            // 0.5.
            interpolatedWaterPercent = fromWaterLitres + (toWaterLitres - fromWaterLitres) * cookProgress;
        }
        else
        {
            interpolatedWaterPercent = GameMath.Clamp(waterPercent / 4, 0, 1);
        }

        double w = surface.Width;
        double h = surface.Height;
        ctx.Save();

        // The droplet uses a 200×200 design space, centered on both axes of the surface.
        double scale = Math.Min(w / 200.0, h / 200.0);
        double dx = (w - 200 * scale) / 2;
        double dy = (h - 200 * scale) / 2;
        ctx.Translate(dx, dy);
        ctx.Scale(scale, scale);

        DrawDropPath(ctx);
        ctx.SetSourceRGBA(0, 0, 0, 0.8);
        ctx.LineWidth = 3;
        ctx.StrokePreserve();
        ctx.SetSourceRGBA(0, 0, 0, 0.1);
        ctx.Fill();

        if (interpolatedWaterPercent > 0.001)
        {
            ctx.Save();

            // Maps a fill level of 0–1 onto y 181 (the droplet's lowest point) up to y 10 (its
            // tip). A level of 0.5 gives fillTopY 95.5.
            double fillTopY = 181 - 171 * interpolatedWaterPercent;
            double fillH    = 200 - fillTopY;

            ctx.Rectangle(0, fillTopY, 200, fillH);
            ctx.Clip();

            double gradTopY    = 0;
            double gradBottomY = 250;

            using (LinearGradient gradient = new LinearGradient(0, gradBottomY, 0, gradTopY))
            {
                gradient.AddColorStop(0.00, new Cairo.Color(0.05, 0.28, 0.75, 0.95));
                gradient.AddColorStop(0.55, new Cairo.Color(0.12, 0.52, 0.95, 0.95));
                gradient.AddColorStop(1.00, new Cairo.Color(0.40, 0.85, 1.00, 0.95));

                ctx.SetSource(gradient);
                // The droplet path is rebuilt here because the earlier Fill and the clip rectangle
                // consumed the previous path.
                DrawDropPath(ctx);
                ctx.Fill();
            }

            ctx.Restore();
        }

        ctx.Restore();
    }

    /// <summary>
    /// Builds a closed teardrop with its tip at (100, 10). The bottom curve reaches y ≈ 181 at x =
    /// 100, which is the base that fillTopY uses.
    /// </summary>
    private static void DrawDropPath(Context ctx)
    {
        ctx.NewPath();
        ctx.MoveTo(100, 10);
        ctx.CurveTo(145, 60, 170, 110, 150, 155);
        ctx.CurveTo(135, 190, 65, 190, 50, 155);
        ctx.CurveTo(30, 110, 55, 60, 100, 10);
        ctx.ClosePath();
    }
    private void DrawCookProgressBar(Context ctx, ImageSurface surface, ElementBounds b)
    {
        // Positive-going bar: empty (dark) → filled with cook progress (green sweep left→right).
        float totalProgress = GetBE()?.ClientCookProgress ?? 0f;

        double width        = surface.Width;
        double height       = surface.Height;
        // The 6-wide border is centered on the edge, leaving 3 units inside, which matches
        // innerPad.
        double borderWidth  = 6.0;
        double innerPad     = 3.0;

        ctx.Save();

        // Background border
        ctx.Rectangle(0, 0, width, height);
        ctx.SetSourceRGBA(0, 0, 0, 0.6);
        ctx.LineWidth = borderWidth;
        ctx.Stroke();

        double innerX = innerPad;
        double innerY = innerPad;
        double innerW = Math.Max(0, width  - innerPad * 2);
        double innerH = Math.Max(0, height - innerPad * 2);

        // Dark inner track
        ctx.Rectangle(innerX, innerY, innerW, innerH);
        ctx.SetSourceRGBA(0, 0, 0, 0.22);
        ctx.Fill();

        // The fill grows left to right. For a 270-wide surface, innerW is 264 and progress 0.5
        // fills 132.
        double fillW = innerW * totalProgress;
        if (fillW > 0.5)
        {
            ctx.Rectangle(innerX, innerY, fillW, innerH);
            ctx.SetSourceRGBA(0.15, 0.85, 0.25, 0.75);
            ctx.Fill();
        }

        // Inner border for crispness
        ctx.Rectangle(innerX + 0.5, innerY + 0.5, Math.Max(0, innerW - 1), Math.Max(0, innerH - 1));
        ctx.SetSourceRGBA(1, 1, 1, 0.12);
        ctx.LineWidth = 1.0;
        ctx.Stroke();

        ctx.Restore();
    }

    private void OnTitleBarClose() { TryClose(); }

    // ── Lifecycle ────────────────────────────────────────────────────────────

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        inv?.Open(clientApi.World.Player);
        lastTemp           = -1f;
        lastCookProgress   = -1f;
        lastFuelProgress   = -1f;
        lastCooking        = false;
        lastWaterLitres    = -1f;
        lastWaterRequired  = -1f;
        // Sets the text right away, so it is correct before the first tick.
        UpdateTempText();

        if (redrawListenerId == 0)
        {
            redrawListenerId = clientApi.Event.RegisterGameTickListener(_ =>
            {
                if (SingleComposer == null) return;
                var be = GetBE();
                if (be == null) return;

                float now        = be.ClientTemperature;
                float cookNow    = be.ClientCookProgress;
                float fuelNow    = be.ClientFuelBurnProgress;
                bool  cookingNow = be.ClientIsCooking;
                float waterNow   = be.ClientWaterLitres;
                float waterReqNow = be.ClientWaterLitresRequired;

                // The cached values update only when something passes its threshold. Slow drift
                // therefore builds up against the last drawn value and eventually triggers a
                // redraw instead of being lost.
                bool changed =
                    Math.Abs(now      - lastTemp)          > 0.5f  ||
                    Math.Abs(cookNow  - lastCookProgress)  > 0.001f ||
                    Math.Abs(fuelNow  - lastFuelProgress)  > 0.01f  ||
                    cookingNow != lastCooking ||
                    Math.Abs(waterNow    - lastWaterLitres)   > 0.05f ||
                    Math.Abs(waterReqNow - lastWaterRequired) > 0.05f;

                // Unlike the can press dialog, nothing forces a redraw while cooking; only
                // threshold changes do.
                if (!changed) return;

                lastTemp          = now;
                lastCookProgress  = cookNow;
                lastFuelProgress  = fuelNow;
                lastCooking       = cookingNow;
                lastWaterLitres   = waterNow;
                lastWaterRequired = waterReqNow;

                UpdateTempText();
                RedrawElement(ProgressBarKey);
                RedrawElement(FuelBarKey);
                RedrawElement(WaterIconKey);
            }, 50);
        }
    }

    private void UpdateTempText()
    {
        float temp = GetBE()?.ClientTemperature ?? 20f;
        // The temperature is truncated, not rounded: 99.7 shows as 99. Without a block entity, it
        // shows 20.
        string text = Lang.Get("Temperature: {0}°C", (int)temp);
        GuiComposer? composer = SingleComposer;
        if (composer == null) return;
        composer.GetDynamicText(TempTextKey)?.SetNewText(text, true);
    }

    public override void OnGuiClosed()
    {
        // The close packet goes out before the base close, carrying the cooker's position.
        ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(new PressureCookerGuiPacket
        {
            X    = bePos.X,
            Y    = bePos.Y,
            Z    = bePos.Z,
            Open = false
        });
        base.OnGuiClosed();
    }
}
