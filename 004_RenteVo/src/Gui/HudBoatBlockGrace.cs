using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace RenteVo.Gui
{
    /// <summary>
    /// Shows the seconds left of the player's boat-block grace (the window after a hull edit in
    /// which the server holds the player at the stamped floor), read from the player's watched
    /// attributes; hidden outside a grace window.
    /// </summary>
    public class HudBoatBlockGrace : HudElement
    {
        private const string TextKey = "grace";

        public HudBoatBlockGrace(ICoreClientAPI capi) : base(capi)
        {
            capi.Event.RegisterGameTickListener(_ => Refresh(), 100);
        }

        public override string ToggleKeyCombinationCode => null;

        private void Refresh()
        {
            var player = capi.World.Player?.Entity;
            long now = capi.World.ElapsedMilliseconds;
            if (player == null || !BoatBlockGraceTracker.IsInGrace(player, now))
            {
                if (IsOpened()) TryClose();
                return;
            }
            double seconds = (player.WatchedAttributes.GetLong("ra_boat_block_grace_until_ms", now) - now) / 1000.0;
            string text = Lang.Get("rentevo:boatgrace-hud", seconds.ToString("0.0"));
            if (SingleComposer == null)
            {
                SingleComposer = capi.Gui.CreateCompo("rentevo-boatgrace-hud", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterTop).WithFixedAlignmentOffset(0, 110))
                    .AddDynamicText(text, CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 0, 300, 20), TextKey)
                    .Compose();
            }
            else SingleComposer.GetDynamicText(TextKey)?.SetNewText(text);
            if (!IsOpened()) TryOpen();
        }
    }
}
