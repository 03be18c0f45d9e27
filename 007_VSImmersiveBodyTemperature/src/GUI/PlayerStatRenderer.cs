/*
 * Adds a felt-temperature row and a hover tooltip to the player stats composer of the character
 * dialog, and keeps both current. Initialize must run first, because every other member
 * dereferences the cached client API and dialog. It hooks the dialog's open, close and
 * extra-compose events. It also fetches GuiComposer's private staticElements field by reflection,
 * and Compose uses that to position the new row below the existing stats. While the dialog is
 * open, a listener on the watched "bodyTemp" tree calls UpdateFeltTemperature, which rewrites the
 * text and tooltip in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VS_ImmersiveBodyTemperature.GUI;

/// <summary>
///     Handles rendering of the body temperature and windchill in the player's stat tab.
/// </summary>
public static class PlayerStatRenderer
{
    private static FieldInfo? _staticElementsField = null;
    private static ICoreClientAPI? _capi = null;
    private static GuiDialogCharacterBase? _dialog = null;
    private const string ApparentTemperatureText = "apparentTempText";
    private const string ApparentTemperatureValue = "apparentTempValue";
    private const string ApparentTemperatureTooltip = "apparentTempTooltip";
    private const string PlayerStatComposer = "playerstats";
    private const string BodyTemperatureTreeKey = "bodyTemp";

    public static void Initialize(ICoreClientAPI capi)
    {
        _capi = capi;

        // This requires a character dialog to be loaded already; Find returns the first one it
        // encounters.
        _dialog =
            capi.Gui.LoadedGuis.Find(dlg => dlg is GuiDialogCharacterBase)
            as GuiDialogCharacterBase;

        _dialog.OnOpened += OnOpened;
        _dialog.OnClosed += OnClosed;

        _dialog.ComposeExtraGuis += Compose;

        // Reflection handle for the composer's private dictionary of static elements, read by
        // Compose to locate the existing rows.
        _staticElementsField = typeof(GuiComposer).GetField(
            "staticElements",
            BindingFlags.NonPublic | BindingFlags.Instance
        );
    }

    private static void OnClosed()
    {
        // Removes the listener that OnOpened registers, so updates only run while the dialog is
        // visible.
        _capi.World.Player.Entity.WatchedAttributes.UnregisterListener(
            UpdateFeltTemperature
        );
    }

    private static void OnOpened()
    {
        _capi.World.Player.Entity.WatchedAttributes.RegisterModifiedListener(
            BodyTemperatureTreeKey,
            UpdateFeltTemperature
        );
    }

    private static void Compose()
    {
        GuiComposer composer = _dialog.Composers[PlayerStatComposer];
        // Sorting by absolute Y descending puts the lowest element first, breaking ties by X
        // ascending; Last() is therefore the top-most, right-most element.
        List<GuiElement> elements = ( (_staticElementsField?.GetValue(composer) as Dictionary<string, GuiElement>).Values)
            .OrderByDescending(x => x.Bounds.absFixedY)
            .ThenBy(x => x.Bounds.absFixedX)
            .ToList();

        // Only the size of this copy matters later, because GetTemperatureBounds overrides its
        // position.
        ElementBounds rightBounds = elements[1].Bounds.FlatCopy();
        // Only fixedX, 165, is read from these bounds; it sets the value column's x.
        ElementBounds defaultRightBounds = ElementBounds.Fixed(
            165,
            0,
            120,
            20
        );
        ElementBounds lastLeftBounds = elements.Last().Bounds;
        // The left column's x is taken from the last sorted element.
        ElementBounds leftBounds = elements[0].Bounds.FlatCopy().WithFixedX((int)lastLeftBounds.fixedX);
            
        // Unflagging the composer lets elements be added to it; ReCompose at the end rebuilds it
        // with them.
        composer.Composed = false;

        // Reassigning leftBounds to the row below is what places the later value and tooltip
        // bounds on this new line.
        composer.AddStaticText(
            Lang.Get("vs_immersivebodytemperature:felt-temperature"),
            CairoFont.WhiteDetailText(),
            leftBounds = leftBounds.BelowCopy(),
            ApparentTemperatureText
        );

        (string temperatureString, CairoFont temperatureAttrs) = GetApparentTemperature();
        ElementBounds temperatureBounds = GetTemperatureBounds();
        composer.AddRichtext(
            temperatureString,
            temperatureAttrs,
            temperatureBounds,
            ApparentTemperatureValue
        );

        // The tooltip hover area is 20 pixels per text line, with a minimum of 20; for example, 4
        // lines give 80.
        int lineNum = GetApparentTemperatureTooltip().Split('\n').Length;
        double height = Math.Max(20, lineNum * 20);
        // The width runs from the label's left edge to the right edge of the value, so hovering
        // anywhere on the row shows the tooltip.
        ElementBounds tooltipHoverBounds = leftBounds
            .FlatCopy()
            .WithFixedWidth(
                temperatureBounds.fixedX + temperatureBounds.fixedWidth - leftBounds.fixedX
            )
            .WithFixedHeight(height);

        composer.AddHoverText(
            GetApparentTemperatureTooltip(),
            CairoFont.WhiteDetailText(),
            250,
            tooltipHoverBounds,
            ApparentTemperatureTooltip
        );

        composer.ReCompose();
        return;

        // The local function captures leftBounds as a variable, so it sees the reassigned
        // below-row Y rather than the original.
        ElementBounds GetTemperatureBounds()
        {
            return rightBounds
                .FlatCopy()
                .WithFixedPosition(defaultRightBounds.fixedX, leftBounds.fixedY);
        }
    }

    /// <summary>
    /// This updates the already composed elements instead of recomposing; either update is skipped
    /// if its element is not found.
    /// </summary>
    private static void UpdateFeltTemperature()
    {
        GuiComposer composer = _dialog.Composers[PlayerStatComposer];

        GuiElementRichtext? temperatureComponent = composer.GetRichtext(ApparentTemperatureValue);
        (string text, CairoFont attr) = GetApparentTemperature();

        temperatureComponent?.SetNewText(text, attr);
        composer.GetHoverText(ApparentTemperatureTooltip)?.SetNewText(GetApparentTemperatureTooltip());
    }

    private static (string, CairoFont) GetApparentTemperature()
    {
        // The TryParse result is ignored: a missing or unknown string leaves level at its default,
        // Comfy.
        Enum.TryParse(
            _capi.World.Player.Entity.GetTempTree().GetString("apparentTemp"),
            out TemperatureComfortLevel level
        );

        CairoFont font = CairoFont.WhiteDetailText();

        // The lowercased level name forms the key, for example
        // "vs_immersivebodytemperature:freezing".
        string translation = Lang.Get(
            $"vs_immersivebodytemperature:{level.ToString().ToLower()}"
        );
        // Comfy has no case and keeps the default font colour.
        switch (level)
        {
            case TemperatureComfortLevel.Cold:
                font.Color[0] = 0.4;
                font.Color[1] = 0.7;
                font.Color[2] = 1;
                break;
            case TemperatureComfortLevel.Freezing:
                font.Color[0] = 0.2;
                font.Color[1] = 0.5;
                font.Color[2] = 1;
                break;

            case TemperatureComfortLevel.Warm:
                font.Color[0] = 1;
                font.Color[1] = 0.6;
                font.Color[2] = 0.2;
                break;

            case TemperatureComfortLevel.Hot:
                font.Color[0] = 1;
                font.Color[1] = 0.2;
                font.Color[2] = 0;
                break;
        }

        return (translation, font);
    }

    private static string GetApparentTemperatureTooltip()
    {
        ITreeAttribute? baseTree = _capi.World?.Player?.Entity?.GetTempTree();
        ITreeAttribute? modifierAttributes = baseTree?.GetTreeAttribute(
            "modifiers"
        );

        // Without a non-empty "modifiers" tree, only the fallback message is shown.
        if (modifierAttributes == null || modifierAttributes.Count == 0)
        {
            return Lang.Get("vs_immersivebodytemperature:no-temperature-modifiers");
        }

        List<string> lines = [];

        // The first line is the felt temperature from apparentTempC, which defaults to 0 when
        // absent.
        AddLine(
            "felt-temperature",
            baseTree?.GetFloat("apparentTempC", 0f) ?? 20,
            true
        );

        lines.Add("--------------------------------------------");
        // Non-float entries and modifiers whose magnitude is under 0.05 are skipped; a modifier of
        // 0.03 is not listed.
        foreach ((string key, IAttribute attr) in modifierAttributes)
        {
            if (attr is not FloatAttribute { value: float modifier })
            {
                continue;
            }

            if (Math.Abs(modifier) < 0.05f)
            {
                continue;
            }

            // The environment modifier is formatted in the same mode as the felt temperature,
            // through the isBodyTemp flag.
            if (key == "modifier-environment")
            {
                AddLine(key, modifier, true);
            }
            else
            {
                AddLine(key, modifier);
            }
        }

        return lines.Count == 0
            ? Lang.Get("vs_immersivebodytemperature:no-temperature-modifiers")
            : string.Join("\n", lines);

        void AddLine(string key, float modifier, bool isBodyTemp = false)
        {
            // Only positive values get an explicit "+", because negatives already carry their
            // sign; zero gets no prefix.
            string prefix = modifier > 0 ? "+" : "";
            lines.Add(
                $"{Lang.Get($"vs_immersivebodytemperature:{key}")}: {prefix}{modifier.ToTemperatureString(isBodyTemp)}"
            );
        }
    }
}
