/*
 * Draws a row of totem buff boxes just above the bottom-centre statbar area on every frame, using
 * direct 2D rendering rather than a composed dialog. OnBuffStateReceived swaps in a fresh entry
 * list built from each packet and opens or closes the HUD by whether the list is empty. Each entry
 * gets an idol icon built from its template when one resolves, otherwise a square tinted from the
 * totem type's particle colour. OnRenderGUI works out which box the mouse is over. The tooltip
 * texture for that box is built once and reused while _tooltipForIndex still matches the hovered
 * index.
 */
using Cairo;
using RenteVo.Idol;
using RenteVo.Systems;
using RenteVo.Totem;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Gui
{
    public class HudTotemBuffBar : HudElement
    {
        /// <summary>
        /// Sizes are unscaled GUI units and go through GuiElement.scaled at render time.
        /// </summary>
        private const double ICON_SIZE_UNSCALED = 16.0;
        private const double BOX_SIZE_UNSCALED = 32.0;

        private const double BOX_GAP_UNSCALED = 4.0;
        private const double ABOVE_STATBAR_GAP_UNSCALED = 2.0;

        /// <summary>
        /// Together with STATBAR_OFFSET_Y these mark an 850×100 region centred at the bottom of the
        /// frame; the boxes sit just above it.
        /// </summary>
        private const double STATBAR_DIALOG_WIDTH = 850.0;
        private const double STATBAR_DIALOG_HEIGHT = 100.0;
        private const double STATBAR_OFFSET_Y = 5.0;
        private const double TOOLTIP_PAD = 6.0;

        private readonly RitualNetwork _network;
        private readonly ICoreClientAPI _capi;

        // Tooltip state
        private LoadedTexture _tooltipTexture;
        /// <summary>
        /// Zero means the backdrop texture has not been created yet; see the GetOrCreate methods.
        /// </summary>
        private int _backdropTextureId;
        private int _innerBackdropTextureId;

        /// <summary>
        /// Per-buff data copied from the packet, plus an optional icon stack and a slot to render
        /// it through.
        /// </summary>
        private class BuffDisplayEntry
        {
            public ItemStack IconStack;
            public DummySlot IconSlot;
            public string TotemTypeId = "";
            public string DisplayName = "";
            public string BuffDescription = "";
        }

        /// <summary>
        /// Replaced as a whole on each packet, never changed in place, so a render holding the old
        /// reference sees a consistent list.
        /// </summary>
        private List<BuffDisplayEntry> _activeBuffs = new List<BuffDisplayEntry>();
        /// <summary>
        /// -1 means no box is hovered; set anew each frame by OnRenderGUI.
        /// </summary>
        private int _hoveredIndex = -1;
        /// <summary>
        /// Index the cached tooltip texture was built for; -1 forces a rebuild on the next hover.
        /// </summary>
        private int _tooltipForIndex = -1;

        public HudTotemBuffBar(ICoreClientAPI capi, RitualNetwork network) : base(capi)
        {
            _capi = capi;
            _network = network;
            _network.TotemBuffStateReceived += OnBuffStateReceived;
        }

        public override string ToggleKeyCombinationCode => null;
        public override double DrawOrder => 0.12;

        public override void Dispose()
        {
            // Also frees the tooltip texture, which holds a GPU texture.
            _network.TotemBuffStateReceived -= OnBuffStateReceived;
            DisposeTooltip();
            base.Dispose();
        }

        private void OnBuffStateReceived(TotemBuffStatePacket packet)
        {
            if (packet == null) return;

            var entries = new List<BuffDisplayEntry>();
            foreach (var buff in packet.ActiveBuffs)
            {
                var entry = new BuffDisplayEntry
                {
                    TotemTypeId = buff.TotemTypeId,
                    DisplayName = buff.DisplayName,
                    BuffDescription = buff.BuffDescription,
                };

                // If the template id doesn't resolve, IconStack stays null and rendering falls
                // back to the coloured square.
                var template = RenteVoModSystem.IdolTemplates.Get(buff.TemplateId);
                if (template != null)
                {
                    // Granite and the "novice" tier are fixed choices for the icon, so every buff
                    // icon is built the same way whatever the real idol is.
                    var block = _capi.World.GetBlock(new AssetLocation("game", "rock-granite"));
                    var tier = "novice";
                    if (block != null)
                    {
                        var istack = IdolItem.CreateIdolStack(_capi, template, tier, new[] { block.Id }, 1, null);
                        if (istack != null)
                        {
                            entry.IconStack = istack;
                            entry.IconSlot = new DummySlot(istack);
                        }
                    }
                }

                entries.Add(entry);
            }

            // Entries are built in packet order, which is the left-to-right box order.
            _activeBuffs = entries;

            // Closing also clears the hover index and the tooltip so nothing stale is drawn if the
            // HUD reopens.
            if (_activeBuffs.Count > 0 && !IsOpened())
                TryOpen();
            else if (_activeBuffs.Count == 0 && IsOpened())
            {
                _hoveredIndex = -1;
                DisposeTooltip();
                TryClose();
            }

            // An index may now point at a different buff, so the cached tooltip is dropped and
            // rebuilt on the next hover.
            _tooltipForIndex = -1;
            DisposeTooltip();
        }

        public override void OnRenderGUI(float deltaTime)
        {
            // Local copy of the reference so a packet arriving mid-frame can't change the list
            // during the loop.
            var entries = _activeBuffs;
            if (entries.Count == 0) return;

            double iconSize = GuiElement.scaled(ICON_SIZE_UNSCALED);
            double boxSize = GuiElement.scaled(BOX_SIZE_UNSCALED);
            double boxGap = GuiElement.scaled(BOX_GAP_UNSCALED);
            double gap = GuiElement.scaled(ABOVE_STATBAR_GAP_UNSCALED);

            double w = _capi.Render.FrameWidth;
            double h = _capi.Render.FrameHeight;

            double statbarW = GuiElement.scaled(STATBAR_DIALOG_WIDTH);
            double statbarH = GuiElement.scaled(STATBAR_DIALOG_HEIGHT);
            // Example at scale 1 on a 1920×1080 frame: hostX = 960 − 425 = 535, hostY = 1080 − 100
            // + 5 = 985, so the boxes start at y = 985 − 32 − 2 = 951.
            double hostX = w / 2.0 - statbarW / 2.0;
            double hostY = h - statbarH + GuiElement.scaled(STATBAR_OFFSET_Y);

            double startX = hostX;
            double y = hostY - boxSize - gap;

            int mx = _capi.Input.MouseX;
            int my = _capi.Input.MouseY;

            int hovered = -1;

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Boxes step by box size plus gap, e.g. 535, 571, 607 at scale 1.
                double x = startX + i * (boxSize + boxGap);

                _capi.Render.Render2DTexture(GetOrCreateBackdropTextureId(), (float)x, (float)y, (float)boxSize, (float)boxSize, 50);
                // The inner fill is inset 1 px on each side and drawn at z 51, above the outer
                // backdrop at 50, so a thin light border remains.
                _capi.Render.Render2DTexture(GetOrCreateInnerBackdropTextureId(), (float)(x + 1), (float)(y + 1), (float)(boxSize - 2), (float)(boxSize - 2), 51);

                if (entry.IconSlot?.Itemstack != null)
                {
                    // The icon is centred in the box with a one-unit scaled nudge to the right and
                    // drawn at z 90, above both backdrops.
                    _capi.Render.RenderItemstackToGui(
                        entry.IconSlot,
                        x + boxSize / 2.0 + GuiElement.scaled(1),
                        y + boxSize / 2.0,
                        90.0,
                        (float)iconSize,
                        -1,
                        shading: true,
                        rotate: false,
                        showStackSize: false);
                }
                else
                {
                    // Centres the fallback square, e.g. (32 − 16) / 2 = 8 px inset at scale 1.
                    double offset = (boxSize - iconSize) / 2.0;
                    RenderColoredSquare(entry.TotemTypeId, x + offset, y + offset, iconSize);
                }

                // Edges count as inside; the gap between boxes keeps two boxes from matching at
                // once.
                if (mx >= x && mx <= x + boxSize && my >= y && my <= y + boxSize)
                    hovered = i;
            }

            _hoveredIndex = hovered;

            // The tooltip is freed as soon as nothing is hovered, so it is rebuilt when the mouse
            // comes back.
            if (_hoveredIndex >= 0 && _hoveredIndex < entries.Count)
                RenderTooltip(entries[_hoveredIndex], mx, my);
            else if (_tooltipTexture != null)
                DisposeTooltip();
        }

        private void RenderTooltip(BuffDisplayEntry buff, int mouseX, int mouseY)
        {
            // Rebuilds only when the hovered box changes or no texture is cached.
            if (_tooltipForIndex != _hoveredIndex || _tooltipTexture == null)
            {
                DisposeTooltip();
                _tooltipTexture = GenTooltipTexture(buff);
                _tooltipForIndex = _hoveredIndex;
            }

            if (_tooltipTexture == null) return;

            float tx = mouseX + 16;
            float ty = mouseY + 16;

            int frameW = _capi.Render.FrameWidth;
            int frameH = _capi.Render.FrameHeight;
            // Pushed left to fit the frame's right edge, and flipped above the cursor when it
            // would run off the bottom.
            if (tx + _tooltipTexture.Width > frameW) tx = frameW - _tooltipTexture.Width - 4;
            if (ty + _tooltipTexture.Height > frameH) ty = mouseY - _tooltipTexture.Height - 4;

            // The Cairo surface holds premultiplied alpha, hence this draw call; z 200 puts it
            // above the boxes and icons.
            _capi.Render.Render2DTexturePremultipliedAlpha(
                _tooltipTexture.TextureId,
                tx, ty,
                _tooltipTexture.Width, _tooltipTexture.Height,
                200);
        }

        private LoadedTexture GenTooltipTexture(BuffDisplayEntry buff)
        {
            // Name on the first line and description below; any newlines inside either field
            // become extra lines.
            string text = buff.DisplayName + "\n" + buff.BuffDescription;

            CairoFont font = CairoFont.WhiteSmallText();
            string[] lines = text.Split('\n');
            double pad = GuiElement.scaled(TOOLTIP_PAD);

            Cairo.FontExtents fe = font.GetFontExtents();
            double lineSpacing = 2;

            double maxWidth = 0;
            foreach (var line in lines)
            {
                var te = font.GetTextExtents(line);
                if (te.Width > maxWidth) maxWidth = te.Width;
            }

            // Example: 2 lines of 14 px font height → 2·14 + 1·2 = 30, plus padding on both sides.
            double totalH = lines.Length * fe.Height + (lines.Length - 1) * lineSpacing;
            // The extra 4 px leave a margin so truncation to int doesn't clip glyph edges.
            int surfaceW = (int)(maxWidth + pad * 2) + 4;
            int surfaceH = (int)(totalH + pad * 2) + 4;

            var surface = new ImageSurface(Format.Argb32, surfaceW, surfaceH);
            var ctx = new Context(surface);
            ctx.SetSourceRGBA(0.1, 0.1, 0.1, 0.85);
            GuiElement.RoundRectangle(ctx, 0, 0, surfaceW, surfaceH, GuiElement.scaled(3));
            ctx.Fill();

            font.SetupContext(ctx);
            ctx.MoveTo(pad, pad);
            // Cairo draws text at the baseline, so the first line starts one ascent below the
            // padding.
            double yPos = pad + fe.Ascent;
            foreach (var line in lines)
            {
                ctx.MoveTo(pad, yPos);
                ctx.ShowText(line);
                yPos += fe.Height + lineSpacing;
            }

            // Cairo objects are released once the texture is uploaded; the returned LoadedTexture
            // owns the texture id.
            int texId = _capi.Gui.LoadCairoTexture(surface, false);
            ctx.Dispose();
            surface.Dispose();
            return new LoadedTexture(_capi, texId, surfaceW, surfaceH);
        }

        /// <summary>
        /// _tooltipForIndex is reset only when a texture existed.
        /// </summary>
        private void DisposeTooltip()
        {
            if (_tooltipTexture != null)
            {
                _tooltipTexture.Dispose();
                _tooltipTexture = null;
                _tooltipForIndex = -1;
            }
        }

        private int GetOrCreateBackdropTextureId()
        {
            // Created on first use and kept for the HUD's lifetime; a 4×4 solid fill is stretched
            // to each box.
            if (_backdropTextureId != 0) return _backdropTextureId;
            var surface = new ImageSurface(Format.Argb32, 4, 4);
            var ctx = new Context(surface);
            ctx.SetSourceRGBA(0.45, 0.65, 0.85, 0.7);
            ctx.Paint();
            _backdropTextureId = _capi.Gui.LoadCairoTexture(surface, false);
            ctx.Dispose();
            surface.Dispose();
            return _backdropTextureId;
        }

        private int GetOrCreateInnerBackdropTextureId()
        {
            if (_innerBackdropTextureId != 0) return _innerBackdropTextureId;
            var surface = new ImageSurface(Format.Argb32, 4, 4);
            var ctx = new Context(surface);
            ctx.SetSourceRGBA(0.08, 0.08, 0.08, 0.65);
            ctx.Paint();
            _innerBackdropTextureId = _capi.Gui.LoadCairoTexture(surface, false);
            ctx.Dispose();
            surface.Dispose();
            return _innerBackdropTextureId;
        }

        private void RenderColoredSquare(string totemTypeId, double x, double y, double size)
        {
            int couleur = TotemVisualConfig.GetParticleColor(totemTypeId);
            // Channels are taken low byte first: red from bits 0–7, green from 8–15, blue from
            // 16–23.
            float r = ((couleur >> 0) & 0xFF) / 255f;
            float g = ((couleur >> 8) & 0xFF) / 255f;
            float b = ((couleur >> 16) & 0xFF) / 255f;

            var surface = new ImageSurface(Format.Argb32, 4, 4);
            var ctx = new Context(surface);
            ctx.SetSourceRGBA(r, g, b, 0.8);
            ctx.Paint();
            // A new texture is made on every call and deleted right after drawing, so nothing is
            // cached per totem type.
            int texId = _capi.Gui.LoadCairoTexture(surface, false);
            ctx.Dispose();
            surface.Dispose();

            _capi.Render.Render2DTexture(texId, (float)x, (float)y, (float)size, (float)size, 50);
            _capi.Render.GLDeleteTexture(texId);
        }
    }
}
