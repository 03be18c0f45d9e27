using System;
using System.Collections.Generic;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace RenteVo.Gui;

/// <summary>
/// Custom VTML tags for the Grimoire. Registers two converters:
///
/// <list type="bullet">
///   <item>
///     <c>&lt;dot color="#RRGGBB"/&gt;</c> — inline colored dot for the chapter
///     pip row. Sized from the current font's line height (65% of it), so it
///     scales naturally with the surrounding text.
///   </item>
///   <item>
///     <c>&lt;rule color="#RRGGBB"/&gt;</c> — inline horizontal rule for
///     section dividers. Width fills from the current caret to the right
///     edge of the current flow-path section (captured at layout time via
///     <c>GetCurrentFlowPathSection</c>).
///   </item>
/// </list>
///
/// Both tags draw shapes rather than text, so chapter pips and dividers read
/// as crisp geometry regardless of parent font.
///
/// Colors are supplied per-instance via a <c>color</c> attribute (hex RGB)
/// so the same tag is reusable for any grimoire accent.
/// </summary>
public static class GrimoireVtml
{
    public const string DotTag = "dot";
    public const string RuleTag = "rule";

    /// <summary>
    /// Register <c>&lt;dot/&gt;</c> and <c>&lt;rule/&gt;</c> with VS's VTML
    /// tag registry.
    /// </summary>
    public static void Install(ICoreClientAPI capi)
    {
        // Each converter reads the font on top of the stack when the tag is parsed, so the
        // component takes its size from the enclosing markup.
        VtmlUtilApiAdditions.RegisterVtmlTagConverter(
            capi,
            DotTag,
            (ICoreClientAPI api, VtmlTagToken token, Stack<CairoFont> fontStack, Action<LinkTextComponent> _) =>
            {
                return new DotComponent(api, token, fontStack.Peek());
            });

        VtmlUtilApiAdditions.RegisterVtmlTagConverter(
            capi,
            RuleTag,
            (ICoreClientAPI api, VtmlTagToken token, Stack<CairoFont> fontStack, Action<LinkTextComponent> _) =>
            {
                return new RuleComponent(api, token, fontStack.Peek());
            });
    }

    /// <summary>
    /// Remove both tag converters from the static VtmlUtil registry.
    /// </summary>
    public static void Uninstall()
    {
        // Removes both tags from the global VtmlUtil registry, so rich text parsed afterwards no
        // longer handles them.
        VtmlUtil.TagConverters.Remove(DotTag);
        VtmlUtil.TagConverters.Remove(RuleTag);
    }

    /// <summary>
    /// Shared color-parse: returns the parsed color or the fallback when the
    /// attribute is missing or malformed, so the dot and rule converters read
    /// the color attribute identically.
    /// </summary>
    static double[] ColorAttr(VtmlTagToken token, double[] fallback)
    {
        // Falls back when there is no attribute map, no color key, or a hex value that fails to
        // parse. The dot and the rule each pass their own fallback.
        if (token.Attributes != null
            && token.Attributes.TryGetValue("color", out string hex)
            && VtmlUtil.parseHexColor(hex, out double[] c))
        {
            return c;
        }
        return fallback;
    }

    // ------------------------------------------------------------------
    // Inner component implementations. Inherit RichTextComponentBase so
    // VS's flow engine treats us as a child element — CalcBounds reserves
    // horizontal space on the current line, ComposeElements draws the
    // shape.
    // ------------------------------------------------------------------

    sealed class DotComponent : RichTextComponentBase
    {
        readonly CairoFont font;
        readonly double[] color;

        public DotComponent(ICoreClientAPI api, VtmlTagToken token, CairoFont font) : base(api)
        {
            this.font = font;
            // Dots default to NextTargetAmber when no color is given.
            this.color = ColorAttr(token, GrimoireTheme.NextTargetAmber);

            // Pre-seed BoundsPerLine so BoundsPerLine[0] is safe to read
            // before CalcBounds fires.
            BoundsPerLine = new[]
            {
                new LineRectangled(0, 0, 0, 0.0),
            };
        }

        public override EnumCalcBoundsResult CalcBounds(
            TextFlowPath[] flowPath,
            double currentLineHeight,
            double offsetX,
            double lineY,
            out double nextOffsetX)
        {
            // The font captured at construction sets the size, not currentLineHeight, so a dot
            // follows its own font even on a taller line.
            var extents = font.GetFontExtents();
            // Reserved width is 0.65 of the font's line height, leaving a
            // comfortable gap around the dot.
            double size = extents.Height * 0.65;

            // Always a single rectangle: the dot never wraps across lines.
            BoundsPerLine = new[]
            {
                new LineRectangled(offsetX, lineY, size, extents.Height)
                {
                    // Ascent is kept so ComposeElements can place the dot against the text
                    // baseline.
                    Ascent = extents.Ascent,
                },
            };

            nextOffsetX = offsetX + size;
            return EnumCalcBoundsResult.Continue;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            // Uses the rectangle from the last CalcBounds, or the zero placeholder if layout has
            // not run.
            var bounds = BoundsPerLine[0];

            // Scale dot radius with line height so the pip stays proportionate
            // as the grimoire grows or shrinks, with a 2px floor.
            double dotRadius = Math.Max(2d, bounds.Height * 0.11);

            // Center the dot just after the left edge, vertically at 62% of
            // the font's ascent.
            double cx = bounds.X + dotRadius + 1;
            // Example: with ascent 14, cy sits 8.68 below the top of the line box.
            double cy = bounds.Y + (bounds.Ascent * 0.62);

            // A three-channel colour from the hex parser is drawn opaque.
            ctx.SetSourceRGBA(color[0], color[1], color[2], color.Length > 3 ? color[3] : 1d);
            ctx.NewPath();
            // A full circle from 0 to 2π.
            ctx.Arc(cx, cy, dotRadius, 0, 2 * Math.PI);
            ctx.Fill();
        }
    }

    sealed class RuleComponent : RichTextComponentBase
    {
        readonly CairoFont font;
        readonly double[] color;

        public RuleComponent(ICoreClientAPI api, VtmlTagToken token, CairoFont font) : base(api)
        {
            this.font = font;
            // Rules default to the translucent DividerFaint.
            this.color = ColorAttr(token, GrimoireTheme.DividerFaint);

            BoundsPerLine = new[]
            {
                new LineRectangled(0, 0, 0, 0.0),
            };
        }

        public override EnumCalcBoundsResult CalcBounds(
            TextFlowPath[] flowPath,
            double currentLineHeight,
            double offsetX,
            double lineY,
            out double nextOffsetX)
        {
            // Consume the rest of the current line by matching the flow
            // path's right edge. GetCurrentFlowPathSection returns null if
            // the flow path is exhausted; fall back to a scaled length so
            // the rule still draws to a visible length.
            double lineEnd = GetCurrentFlowPathSection(flowPath, lineY)?.X2
                ?? offsetX + GuiElement.scaled(120);

            // The width never drops below scaled 40, so a rule that starts near the right edge can
            // overrun the section rather than collapse.
            double widthAvail = Math.Max(GuiElement.scaled(40), lineEnd - offsetX);
            var extents = font.GetFontExtents();
            // The box is 0.55 of the line height; the stroke is centred in it, not across the full
            // line.
            double lineHeight = extents.Height * 0.55;

            BoundsPerLine = new[]
            {
                new LineRectangled(offsetX, lineY, widthAvail, lineHeight),
            };

            // The caret moves to the end of the rule, so following text continues after it on the
            // same line.
            nextOffsetX = offsetX + widthAvail;
            return EnumCalcBoundsResult.Continue;
        }

        public override void ComposeElements(Context ctx, ImageSurface surface)
        {
            var bounds = BoundsPerLine[0];

            // Stroke width scales with GUI scale so the rule stays crisp.
            double thickness = GuiElement.scaled(1.5);

            // Small inset on the right so the rule doesn't touch the
            // section boundary.
            double rightInset = GuiElement.scaled(6);

            // As with the dot, a missing alpha channel is treated as opaque.
            ctx.SetSourceRGBA(color[0], color[1], color[2], color.Length > 3 ? color[3] : 1d);
            // Width stays at least 1 even when the inset is wider than the bounds, so the rule
            // always draws.
            ctx.Rectangle(
                bounds.X,
                bounds.Y + (bounds.Height - thickness) / 2d,
                Math.Max(1d, bounds.Width - rightInset),
                thickness);
            ctx.Fill();
        }
    }
}
