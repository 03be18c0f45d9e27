// Plain stand-in for the game's extra character dialog content: composes the "playerstats" composer
// (walk speed and body temperature) whenever the character dialog opens.
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class CharacterExtraDialogs : ModSystem
    {
        ICoreClientAPI capi;
        GuiDialogCharacterBase dlg;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;
        public override double ExecuteOrder() => 0.05;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            dlg = api.Gui.LoadedGuis.Find(d => d is GuiDialogCharacterBase) as GuiDialogCharacterBase;
            dlg.ComposeExtraGuis += ComposeStatsGui;
        }

        void ComposeStatsGui()
        {
            var entity = capi.World.Player.Entity;
            var font = CairoFont.WhiteDetailText();
            // Shows only walk speed and body temperature; the game's stats page also lists values
            // such as max health and hunger rate.
            dlg.Composers["playerstats"] = capi.Gui.CreateCompo("playerstats", ElementBounds.Fixed(0, 0, 300, 60))
                .AddStaticText(Lang.Get("Walk speed"), font, ElementBounds.Fixed(0, 0, 140, 20))
                .AddStaticText((int)Math.Round(100 * entity.Stats.GetBlended("walkspeed")) + "%", font, ElementBounds.Fixed(165, 0, 120, 20))
                .AddStaticText(Lang.Get("Body temperature"), font, ElementBounds.Fixed(0, 20, 140, 20))
                .AddStaticText(getBodyTempText(entity.WatchedAttributes.GetTreeAttribute("bodyTemp")), font, ElementBounds.Fixed(165, 20, 120, 20))
                .Compose();
        }

        string getBodyTempText(ITreeAttribute tempTree) => string.Format(CultureInfo.InvariantCulture, "{0:0.#}°C", tempTree.GetFloat("bodytemp"));
    }
}
