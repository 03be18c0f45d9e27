/*
 * Builds a centred, non-toggleable reading dialog for one stage of a scroll clue. The constructor
 * clamps the stage index, picks that stage's content and composes the UI once. Compose resolves a
 * localized title and body, and for clue ids ending in "-journey" it appends the earned hints and
 * the activation code. It then lays out an optional image above a clipped rich-text area with a
 * vertical scrollbar and a Close button. The scrollbar callback shifts the rich-text element
 * inside its fixed clip, which is what makes the text scroll.
 */
using System;
using System.Linq;
using System.Text;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using RenteVo.Systems;

namespace RenteVo.Gui;

/// <summary>
/// Paper scroll reading dialog — shows the scroll image + text for a discovery stage.
/// </summary>
public class GuiDialogScrollClue : GuiDialogGeneric
{
    public const string DialogKey = "rentevo-scrollclue";

    private readonly ScrollClueDefinition clueDef;
    private readonly string clueId;
    private readonly int stageIndex;
    private readonly ClueStageContent stageContent;

    // Fixed dimensions for the scroll image display
    private const int IMAGE_WIDTH = 256;
    private const int IMAGE_HEIGHT = 256;
    // Scrollable text area: wider so text wraps into more lines (like a book),
    // with a visible scrollbar alongside to navigate the full content.
    private const int TEXT_WIDTH = 420;
    // Fixed visible height of the text area
    private const double TEXT_VISIBLE_HEIGHT = 280;
    private const double SCROLLBAR_WIDTH = 20;
    private const double SCROLLBAR_GAP = 5;

    public GuiDialogScrollClue(ICoreClientAPI capi, ScrollClueDefinition clueDef, int stageIndex, string clueId = "") : base("", capi)
    {
        this.clueDef = clueDef;
        this.clueId = clueId ?? "";
        // Requires at least one stage; e.g. with 3 stages a requested index of 7 becomes 2 and -1
        // becomes 0, so the indexing on the next line stays in range.
        this.stageIndex = Math.Clamp(stageIndex, 0, clueDef.Stages.Count - 1);
        this.stageContent = clueDef.Stages[this.stageIndex];

        Compose();
    }

    private void Compose()
    {
        // Resolve localized title and text
        string title = Lang.GetIfExists($"rentevo:scrollclue-{clueDef.ClueId}-title") ?? clueDef.Title;
        // The stage text doubles as a lang key under the rentevo domain; when no translation
        // exists, the raw text is shown as written.
        string text = Lang.GetIfExists("rentevo:" + stageContent.Text) ?? stageContent.Text;

        // Append player-earned hints and activation code for spirit journey scroll
        if (clueId.EndsWith("-journey"))
        {
            // Strips the suffix to get the spirit id used for the cache lookup and hint keys, e.g.
            // "wolf-journey" gives "wolf".
            string spiritId = clueId.Substring(0, clueId.Length - "-journey".Length);
            // When the cache is null or has no entry for this spirit, no hints or code are
            // appended and the plain stage text is shown.
            var entry = RenteVoModSystem.JourneyCache?.GetEntry(spiritId);
            if (entry != null)
            {
                // Past stages reveal all 3 hint tiers; the current stage shows the tiers earned so far.
                int tier = stageIndex < entry.CurrentStage ? 3 : entry.HintTier;
                // Tries keys hint1 up to hint{tier}, e.g. HintTier 1 on the current stage tries
                // only hint1; a key with no translation is skipped rather than shown as a blank
                // block.
                for (int t = 1; t <= tier; t++)
                {
                    string hintText = Lang.GetIfExists($"rentevo:spiritjourney-{spiritId}-stage{stageIndex}-hint{t}");
                    if (!string.IsNullOrEmpty(hintText))
                    {
                        text += $"\n\n<i><font color=\"#8a7e6a\">{hintText}</font></i>";
                    }
                }

                // Append activation code symbols
                if (entry.ActivationCode != null && entry.ActivationCode.Length > 0)
                {
                    var codeParts = new System.Text.StringBuilder();
                    for (int i = 0; i < entry.ActivationCode.Length; i++)
                    {
                        // The separator goes only between symbols, e.g. a code of A, B, C renders
                        // as "A  →  B  →  C".
                        if (i > 0) codeParts.Append("  →  ");
                        codeParts.Append(entry.ActivationCode[i]);
                    }
                    text += $"\n\n<font size=\"26\" color=\"#D4A843\"><strong>{codeParts.ToString()}</strong></font>";
                }

            }
        }

        // Resolve image path
        AssetLocation imageLoc = null;
        if (!string.IsNullOrEmpty(stageContent.ImagePath))
        {
            var rawImageLoc = new AssetLocation("rentevo", stageContent.ImagePath + ".png");
            // Clone keeps rawImageLoc unprefixed; only the copy gets "textures/" for the existence
            // check, while the unprefixed location is what AddImage later receives.
            var lookupLoc = rawImageLoc.Clone().WithPathPrefixOnce("textures/");

            // A missing image does not fail the dialog: imageLoc stays null, the layout below
            // drops the image and moves the text up.
            if (capi.Assets.TryGet(lookupLoc, true) != null)
            {
                imageLoc = rawImageLoc;
            }
            else
            {
                capi.Logger.Warning(
                    $"[RenteVo] Scroll clue image not found: {lookupLoc}. " +
                    $"Showing text-only. Place the PNG at assets/{lookupLoc}");
            }
        }

        bool hasImage = imageLoc != null;

        // Dialog dimensions
        const double GUI_WIDTH = 445;
        // Centres the image horizontally: (445 - 256) / 2 = 94.5.
        double imageX = (GUI_WIDTH - IMAGE_WIDTH) / 2;
        double imageY = 35;
        // With an image the text starts at 35 + 256 + 15 = 306; without one it starts at 35.
        double textY = hasImage ? 35 + IMAGE_HEIGHT + 15 : 35;

        // Element bounds
        var imageBounds = ElementBounds.FixedSize(IMAGE_WIDTH, IMAGE_HEIGHT)
            .WithFixedPadding(0)
            .WithFixedOffset(imageX, imageY);

        // Text: clip container with scrollable inner element + visible scrollbar.
        var textClipBounds = ElementBounds.FixedSize(TEXT_WIDTH, TEXT_VISIBLE_HEIGHT)
            .WithFixedOffset(0, textY);
        // Sits at 0,0 inside the clip; the scroll handler later moves it by changing its fixedY.
        var textBounds = ElementBounds.Fixed(0, 0, TEXT_WIDTH, 1000);  // initial height, auto-grows
        var scrollbarBounds = ElementBounds.FixedSize(SCROLLBAR_WIDTH, TEXT_VISIBLE_HEIGHT)
            .WithFixedOffset(TEXT_WIDTH + SCROLLBAR_GAP, textY);

        // Places the button 15 below the visible text window, e.g. 306 + 280 + 15 = 601 when an
        // image is shown.
        double closeY = textY + TEXT_VISIBLE_HEIGHT + 15;
        // The 80-wide button plus 10 padding on each side is 100 wide, so (445 - 100) / 2 = 172.5
        // centres it.
        double closeX = (GUI_WIDTH - 100) / 2;
        var closeBounds = ElementBounds.FixedSize(80, 25)
            .WithFixedOffset(closeX, closeY)
            .WithFixedPadding(10, 2);

        // Background
        var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        // The background sizes itself from its children, so every element must be listed below,
        // and leaving out imageBounds keeps an absent image from reserving space.
        bgBounds.BothSizing = ElementSizing.FitToChildren;

        if (hasImage)
            bgBounds.WithChildren(imageBounds, textClipBounds, scrollbarBounds, closeBounds);
        else
            bgBounds.WithChildren(textClipBounds, scrollbarBounds, closeBounds);

        var dialog = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);

        var composer = capi.Gui.CreateCompo(DialogKey, dialog)
            .AddShadedDialogBG(bgBounds)
            .AddDialogTitleBar(title, () => TryClose());

        GuiComposer c = composer.BeginChildElements(bgBounds);

        if (hasImage)
        {
            c = c.AddImage(imageBounds, imageLoc);
        }

        var font = CairoFont.WhiteSmallText()
            .WithColor(new double[] { 0.91, 0.85, 0.75, 1.0 })
            .WithFontSize(20f);

        // Only content between BeginClip and EndClip is cut to the 280-high window, so the rich
        // text has to be added inside that pair.
        c
            .BeginClip(textClipBounds)
            .AddRichtext(text, font, textBounds, "clueText")
            .EndClip()
            .AddVerticalScrollbar(OnScrollClueText, scrollbarBounds, "scrollbar")
            .AddSmallButton(Lang.Get("Close"), () => TryClose(), closeBounds)
            .EndChildElements()
            .Compose();

        // The height setup below and the scroll handler both read SingleComposer, so it has to be
        // set before either of them runs.
        SingleComposer = c;

        // Initialize scrollbar heights (visible, total)
        const float widget = (float)TEXT_VISIBLE_HEIGHT;
        var textElem = SingleComposer.GetRichtext("clueText");
        // The text's full height after composing is the scrollbar's total height, and 280 is its
        // visible part; together they set how far the bar can move.
        float scrollH = (float)textElem.Bounds.fixedHeight;
        SingleComposer.GetScrollbar("scrollbar").SetHeights(widget, scrollH);
    }

    /// <summary>
    /// An empty key code means no hotkey opens this dialog.
    /// </summary>
    public override string ToggleKeyCombinationCode => "";

    public override double DrawOrder => 0.5;

    public override bool PrefersUngrabbedMouse => true;

    // -------------------------------------------------------------------------
    // Scroll handler
    // -------------------------------------------------------------------------

    private void OnScrollClueText(float value)
    {
        GuiElementRichtext elem = SingleComposer?.GetRichtext("clueText");
        if (elem == null) return;
        // A negative offset moves the text up within the clip, e.g. a value of 120 shifts it 120
        // up; CalcWorldBounds recomputes its absolute position so the change shows.
        elem.Bounds.fixedY = -value;
        elem.Bounds.CalcWorldBounds();
    }
}
