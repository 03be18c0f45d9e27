/*
 * Shows one button per candidate idol pattern from an offer packet, plus a dismiss button, and
 * sends at most one commitment response back through the ritual network. Choosing, dismissing, the
 * title-bar close and any other close through TryClose all check and set _responded, so whichever
 * comes first sends the response and the rest send nothing more. A choice carries the chosen
 * template id with the offer's block coordinates, while dismissing or closing sends an empty id.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using RenteVo.Systems;

namespace RenteVo.Gui;

/// <summary>
/// One-off dialog asking the player whether they want to commit to one of multiple idol
/// pattern identities for a block that fits more than one.
/// </summary>
public class GuiDialogTemplateCommitment : GuiDialogGeneric
{
    public const string DialogKey = "rentevo-templatecommitment";

    private const int BUTTON_WIDTH = 280;
    private const int BUTTON_HEIGHT = 30;
    private const int BUTTON_GAP = 8;

    private readonly TemplateCommitmentOfferPacket _offer;
    private readonly RitualNetwork _ritualNet;
    private bool _responded;

    public GuiDialogTemplateCommitment(
        ICoreClientAPI capi,
        TemplateCommitmentOfferPacket offer,
        RitualNetwork ritualNet)
        : base("", capi)
    {
        // Both are required; a null offer or network throws before anything is composed.
        _offer = offer ?? throw new ArgumentNullException(nameof(offer));
        _ritualNet = ritualNet ?? throw new ArgumentNullException(nameof(ritualNet));
        Compose();
    }

    private void Compose()
    {
        int templateCount = _offer.TemplateIds?.Length ?? 0;
        // With no templates nothing is composed and SingleComposer stays unset.
        if (templateCount == 0) return;

        const double text_y = 35;
        double text_height = templateCount * BUTTON_HEIGHT + (templateCount - 1) * BUTTON_GAP;
        double prompt_height = 30;

        var textBounds = ElementBounds.FixedSize(BUTTON_WIDTH, prompt_height)
            .WithFixedOffset(0, text_y);

        var buttonBounds = new ElementBounds[templateCount];
        for (int i = 0; i < templateCount; i++)
        {
            // Buttons stack below the prompt with a stride of 38, e.g. i = 0 gives 35 + 30 + 8 =
            // 73 and i = 1 gives 111.
            double by = text_y + prompt_height + BUTTON_GAP + i * (BUTTON_HEIGHT + BUTTON_GAP);
            buttonBounds[i] = ElementBounds.FixedSize(BUTTON_WIDTH, BUTTON_HEIGHT).WithFixedOffset(0, by);
        }

        // With 2 templates this is 35 + 30 + 8 + 2 * 38 + 8 = 157; the last button ends at 141,
        // leaving a 16 gap above the dismiss button.
        double dismissBottom = text_y + prompt_height + BUTTON_GAP + templateCount * (BUTTON_HEIGHT + BUTTON_GAP) + BUTTON_GAP;
        double dismiss_x = 50;
        var dismissBounds = ElementBounds.FixedSize(180, BUTTON_HEIGHT).WithFixedOffset(dismiss_x, dismissBottom);

        var bgBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        bgBounds.BothSizing = ElementSizing.FitToChildren;

        // The order is prompt, then the buttons, then dismiss, so the fit-to-children background
        // spans all of them.
        var children = new ElementBounds[templateCount + 2];
        children[0] = textBounds;
        for (int i = 0; i < templateCount; i++) children[i + 1] = buttonBounds[i];
        children[templateCount + 1] = dismissBounds;

        bgBounds.WithChildren(children);

        var dialog = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);

        var composer = capi.Gui.CreateCompo(DialogKey, dialog)
            .AddShadedDialogBG(bgBounds)
            .AddDialogTitleBar(Lang.Get("rentevo:commitment-title", "Commit to an idol path?"), () => OnDismiss());

        var c = composer.BeginChildElements(bgBounds);

        c.AddStaticText(
            Lang.Get("rentevo:commitment-prompt", "This block qualifies for the following idol patterns:"),
            CairoFont.WhiteSmallText(), textBounds);

        for (int i = 0; i < templateCount; i++)
        {
            // A fresh copy per iteration; the loop variable is shared, so capturing i directly
            // would give every button the final index.
            int capturedIndex = i;
            // Prefers the display name at that index, then falls back to the template id.
            string displayName = _offer.DisplayNames != null && i < _offer.DisplayNames.Length
                ? _offer.DisplayNames[i]
                : (_offer.TemplateIds != null ? _offer.TemplateIds[i] : $"Template {i}");
            c.AddButton(displayName, () => OnTemplateChosen(capturedIndex), buttonBounds[i],
                CairoFont.WhiteSmallText(), EnumButtonStyle.Normal);
        }

        c.AddButton(
            Lang.Get("rentevo:commitment-dismiss", "Just decorating"),
            OnDismiss, dismissBounds,
            CairoFont.WhiteSmallText(), EnumButtonStyle.Small);

        c.EndChildElements().Compose();

        SingleComposer = c;
    }

    private bool OnTemplateChosen(int index)
    {
        // A second click after a response, or one arriving during the close, is ignored.
        if (_responded) return true;
        _responded = true;

        // An out-of-range index sends an empty id, which is the same payload as a dismissal.
        string chosenId = _offer.TemplateIds != null && index < _offer.TemplateIds.Length
            ? _offer.TemplateIds[index]
            : "";

        _ritualNet.SendCommitmentResponse(new TemplateCommitmentResponsePacket
        {
            X = _offer.X, Y = _offer.Y, Z = _offer.Z,
            ChosenTemplateId = chosenId
        });

        // _responded is already true, so TryClose does not send a second packet.
        TryClose();
        return true;
    }

    private bool OnDismiss()
    {
        if (_responded) return true;
        _responded = true;

        // Send empty string to indicate dismissal
        _ritualNet.SendCommitmentResponse(new TemplateCommitmentResponsePacket
        {
            X = _offer.X, Y = _offer.Y, Z = _offer.Z,
            ChosenTemplateId = ""
        });

        TryClose();
        return true;
    }

    public override string ToggleKeyCombinationCode => "";

    // Draws above the scroll-reading dialog (0.5) so the commitment prompt is never hidden behind
    // an opened scroll.
    public override double DrawOrder => 0.6;

    public override bool PrefersUngrabbedMouse => true;

    public override bool TryClose()
    {
        // A close made without any button counts as a dismissal, so a response is still sent once.
        if (!_responded)
        {
            _responded = true;
            _ritualNet.SendCommitmentResponse(new TemplateCommitmentResponsePacket
            {
                X = _offer.X, Y = _offer.Y, Z = _offer.Z,
                ChosenTemplateId = ""
            });
        }
        return base.TryClose();
    }
}
