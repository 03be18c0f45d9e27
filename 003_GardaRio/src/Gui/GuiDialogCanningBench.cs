/*
 * Shows a canning bench's inventory in a dialog with four ingredient slots, a can slot, an output
 * slot, a progress bar and a line of text naming the meal the ingredients would make.
 * GetDetectedOutputText supplies that text, and it reruns the recipe search in
 * ComputeDetectedOutputText only when the ingredient or can stacks change by reference or size. A
 * game tick listener, registered when the dialog opens, reads progress and packing state from the
 * bench's block entity, refreshes the text and redraws the bar. Closing the dialog sends a packet
 * with Open set to false for the bench position.
 */
using System;
using System.Linq;
using Cairo;
using GardaRio.BlockEntities;
using GardaRio.Networking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GardaRio.Gui;

public class GuiDialogCanningBench : GuiDialogGardaRioBase
{
    /// <summary>
    /// Inventory indices: slot 0 holds the can, slots 1 to 4 the ingredients and slot 5 the output.
    /// </summary>
    private static readonly int[] IngredientSlots = [1, 2, 3, 4];
    private static readonly int[] CanSlot = [0];
    private static readonly int[] OutputSlot = [5];

    private const int DialogWidth = 270;
    private const int DialogHeight = 232;
    private const int SlotSize = 50;
    private const int SlotPad = 4;
    private const int OutputXAlignFix = -8;

    private const string ProgressBarElementKey = "canningProgressBar";
    private const string OutputTextKey = "outputText";

    private bool lastPacking;
    private bool hasCachedOutput;
    /// <summary>
    /// Starts at -1 so the first tick after opening sees a progress change and draws the bar.
    /// </summary>
    private float lastProgress = -1f;
    private string lastOutputText = "";

    /// <summary>
    /// Snapshot of the five input stacks used to detect changes. Indices 0 to 3 mirror slots 1 to
    /// 4, and index 4 mirrors the can in slot 0. Sizes are kept separately because a stack can
    /// change size without being replaced.
    /// </summary>
    private readonly ItemStack[] cachedOutputInputs = new ItemStack[5];
    private readonly int[] cachedOutputSizes = new int[5];
    private string cachedOutputText = "";

    public GuiDialogCanningBench(string dialogTitle, IInventory inv, BlockPos pos, ICoreClientAPI capi) : base(dialogTitle, inv, pos, capi)
    {
        SetupDialog();
    }

    private void SetupDialog()
    {
        var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithFixedSize(DialogWidth, DialogHeight).WithAlignment(EnumDialogArea.CenterMiddle).WithFixedOffset(280, 0);
        var bgBounds = ElementBounds.Fixed(0, 0, DialogWidth, DialogHeight);

        double y = GuiStyle.TitleBarHeight + 1;
        var panel = ElementBounds.Fixed(8, y, DialogWidth - 16, DialogHeight - y - 10);

        int topPad = 12;
        int ty = (int)panel.fixedY + topPad;
        var tb = ElementBounds.Fixed(panel.fixedX + 12, ty, panel.fixedWidth - 24, 54);

        int ingSection = (SlotSize * 4) + (SlotPad * 3);
        // Centers the 212 pixel row of four slots in the panel. The panel starts at x 8 and is 254
        // wide, so 8 + 127 - 106 puts the row at x 29.
        int ingX = (int)Math.Round(panel.fixedX + panel.fixedWidth / 2 - ingSection / 2);
        int ingY = ty + (int)tb.fixedHeight + 6;

        var ingBounds = ElementBounds.Fixed(ingX, ingY, ingSection, SlotSize);
        int cyRow = ingY + SlotSize + 10;

        var cb = ElementBounds.Fixed(ingBounds.fixedX, cyRow, SlotSize, SlotSize);
        // With the row at x 29, the output slot lands at 29 + 162 - 8 = 183, which is 8 pixels
        // left of the fourth ingredient slot at 191.
        var ob = ElementBounds.Fixed(ingBounds.fixedX + 162 + OutputXAlignFix, cyRow, SlotSize, SlotSize);

        int barH = 28;
        // Centers the 28 pixel bar against the 50 pixel slots, 11 pixels down.
        int barY = cyRow + (SlotSize - barH) / 2;
        int barX = (int)(cb.fixedX + SlotSize + 10);
        // The bar fills the gap between the can slot and the output slot, with 10 pixels on each
        // side. It runs from 89 to 173, which gives 84 pixels. The 52 pixel floor applies only if
        // the slots sit closer together.
        int barW = (int)(ob.fixedX - 10) - barX;
        if (barW < 52) barW = 52;

        var barBounds = ElementBounds.Fixed(barX, barY, barW, barH);

        SingleComposer = clientApi.Gui
            .CreateCompo($"gardario:canningbench-{bePos}", dialogBounds)
            .AddShadedDialogBG(bgBounds)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
            .AddInset(panel, 2)
            .AddDynamicText("", CairoFont.WhiteDetailText(), tb, OutputTextKey)
            .AddItemSlotGrid(inv, SendInventoryPacket, 4, IngredientSlots, ingBounds)
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, CanSlot, cb)
            .AddItemSlotGrid(inv, SendInventoryPacket, 1, OutputSlot, ob)
            .AddDynamicCustomDraw(barBounds, DrawCanningProgressBar, ProgressBarElementKey)
            .Compose();
    }

    private string GetDetectedOutputText()
    {
        // The first call always computes, because nothing is cached yet.
        var contentsChanged = !hasCachedOutput;

        if (!contentsChanged)
        {
            for (int i = 0; i < 5; i++)
            {
                // Maps a cache index to a slot: indices 0 to 3 become slots 1 to 4, and index 4
                // becomes the can slot 0.
                int slot = i < 4 ? i + 1 : 0;
                var stack = inv[slot].Itemstack;

                // The reference check catches a stack being swapped or emptied. The size check
                // below catches the same stack object gaining or losing items.
                if (!ReferenceEquals(stack, cachedOutputInputs[i]))
                {
                    contentsChanged = true;
                    break;
                }

                int stackSize = stack?.StackSize ?? 0;
                if (stackSize != cachedOutputSizes[i])
                {
                    contentsChanged = true;
                    break;
                }
            }
        }

        if (!contentsChanged)
        {
            return cachedOutputText;
        }

        for (int i = 0; i < 5; i++)
        {
            int slot = i < 4 ? i + 1 : 0;
            var stack = inv[slot].Itemstack;
            cachedOutputInputs[i] = stack;
            cachedOutputSizes[i] = stack?.StackSize ?? 0;
        }

        hasCachedOutput = true;
        cachedOutputText = ComputeDetectedOutputText();
        return cachedOutputText;
    }

    private string ComputeDetectedOutputText()
    {
        var ingredients = new ItemStack[4];
        bool any = false;

        for (int i = 0; i < 4; i++)
        {
            // Matching runs on clones of the slot stacks, not on the stacks the slots hold.
            var st = inv[1 + i].Itemstack?.Clone();
            ingredients[i] = st;
            any |= (st != null);
        }

        // When all ingredient slots are empty, the text is empty rather than a no-recipe message.
        // A can on its own does not count.
        if (!any)
        {
            return "";
        }

        var recipes = clientApi.GetCookingRecipes();
        if (recipes == null)
        {
            return "";
        }

        CookingRecipe? match = null;
        int quantity = 0;

        foreach (var recipe in recipes)
        {
            if (recipe?.Ingredients == null) continue;

            quantity = 0;
            // Takes the first recipe that matches, or the first that reports quantity -1. The -1
            // case is kept and later turned into the recipe error message.
            if (recipe.Matches(ingredients, ref quantity) || quantity == -1)
            {
                match = recipe;
                break;
            }
        }

        if (match == null)
        {
            return Lang.Get("mealcreation-norecipe");
        }

        string? outputName;
        try
        {
            var safeIngredients = ingredients.Where(s => s != null).ToArray()!;
            outputName = match.GetOutputName(clientApi.World, safeIngredients!);
        }
        catch (Exception ex)
        {
            // If naming the output throws, a warning is logged and the recipe code, or the
            // localized "unknown", is used as the name instead.
            clientApi.Logger.Warning("[ICG] GetOutputName failed: " + ex.Message);
            outputName = match.Code?.ToString() ?? Lang.Get("unknown");
        }

        string outLower = (outputName ?? Lang.Get("unknown")).ToLowerInvariant();

        var recipeCode = match.Code?.ToString()?.ToLowerInvariant();
        // If the recipe code contains "jam" and the can slot holds a gardario item whose path
        // starts with "can-", the jar message is shown instead of a meal name. Any other item in
        // the can slot falls through to the normal text.
        if (recipeCode != null && recipeCode.Contains("jam"))
        {
            var canCode = inv[0].Itemstack?.Collectible?.Code;
            if (canCode != null && canCode.Domain == "gardario" && canCode.Path.StartsWith("can-"))
            {
                return Lang.Get("gardario:jam-requires-jar");
            }
        }

        if (quantity == -1)
        {
            return Lang.Get("mealcreation-recipeerror", outLower);
        }

        // A quantity of 1 picks the singular string and anything else picks the plural. For
        // example, 3 gives the plural form with 3 and the lowercased name.
        return Lang.Get(
            quantity == 1 ? "mealcreation-makesingular" : "mealcreation-makeplural",
            quantity, outLower
        );
    }

    private void DrawCanningProgressBar(Context ctx, ImageSurface surface, ElementBounds b)
    {
        float progress = 0f;
        // Progress is read from the block entity on every draw and clamped to 0..1. If no bench
        // entity exists at the position, the bar stays empty.
        if (clientApi.World.BlockAccessor.GetBlockEntity(bePos) is BlockEntityCanningBench be)
        {
            progress = GameMath.Clamp(be.ClientProgress, 0f, 1f);
        }

        double w = surface.Width;
        double h = surface.Height;
        double borderW = 6;
        double pad = 3;

        ctx.Save();

        // The 6 pixel stroke is centered on the surface edge, so only its inner 3 pixels show,
        // matching the 3 pixel pad of the inner area.
        ctx.Rectangle(0, 0, w, h);
        ctx.SetSourceRGBA(0, 0, 0, 0.60);
        ctx.LineWidth = borderW;
        ctx.Stroke();

        double innerX = pad;
        double innerY = pad;
        double innerW = Math.Max(0, w - pad * 2);
        double innerH = Math.Max(0, h - pad * 2);

        ctx.Rectangle(innerX, innerY, innerW, innerH);
        ctx.SetSourceRGBA(0, 0, 0, 0.22);
        ctx.Fill();

        double fillW = innerW * progress;
        // Fills narrower than half a pixel are skipped, so progress near zero draws no green.
        if (fillW > 0.5)
        {
            ctx.Rectangle(innerX, innerY, fillW, innerH);
            ctx.SetSourceRGBA(0.15, 0.85, 0.25, 0.75);
            ctx.Fill();
        }

        // The half-pixel offsets put the 1 pixel highlight on whole pixels.
        ctx.Rectangle(innerX + 0.5, innerY + 0.5, Math.Max(0, innerW - 1), Math.Max(0, innerH - 1));
        ctx.SetSourceRGBA(1, 1, 1, 0.12);
        ctx.LineWidth = 1;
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

        // The inventory is opened for the local player before the first text update reads its
        // slots.
        inv?.Open(clientApi.World.Player);

        // Resets the state the tick listener compares against, so its first tick redraws the bar.
        lastProgress = -1f;
        lastPacking = false;
        lastOutputText = "";

        var dyn = SingleComposer?.GetDynamicText(OutputTextKey);
        if (dyn != null)
        {
            // Sets the text at once instead of waiting for the first tick.
            var t = GetDetectedOutputText();
            lastOutputText = t;
            dyn.SetNewText(t);
        }

        // Registers the 30 ms listener only when no listener id is stored.
        if (redrawListenerId == 0)
        {
            redrawListenerId = clientApi.Event.RegisterGameTickListener((dt) =>
            {
                if (SingleComposer == null) return;

                if (clientApi.World.BlockAccessor.GetBlockEntity(bePos) is not BlockEntityCanningBench be) return;

                float p = be.ClientProgress;
                bool pack = be.IsPackingClient;
                // Progress counts as changed when it moves by more than 0.0001 or when packing
                // turns on or off.
                bool progressChanged = Math.Abs(p - lastProgress) > 0.0001f || pack != lastPacking;

                // While packing is on, the bar is redrawn on every tick even if progress has not
                // changed.
                bool redraw = pack || progressChanged;

                lastProgress = p;
                lastPacking = pack;

                var txt = GetDetectedOutputText();
                // The text element is updated only when the string differs from the last one
                // shown.
                if (txt != lastOutputText)
                {
                    lastOutputText = txt;
                    SingleComposer?.GetDynamicText(OutputTextKey)?.SetNewText(txt);
                }

                if (!redraw) return;

                RedrawElement(ProgressBarElementKey);
            }, 30);
        }
    }



    public override void OnGuiClosed()
    {
        // Tells the server over the mod's client channel that this bench's dialog closed, then
        // lets the base class finish closing.
        ModSystemCannedGoodsNetworking.ClientChannel?.SendPacket(new CanningBenchGuiPacket
        {
            X = bePos.X,
            Y = bePos.Y,
            Z = bePos.Z,
            Open = false
        });

        base.OnGuiClosed();
    }
}
