using System;
using System.Linq;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Gui
{
    /// <summary>
    /// Client dialog for picking which ritual an altar launches.
    /// Confirm sends a <see cref="RitualSelectionPacket"/> to the server.
    ///
    /// The dropdown stores ritual IDs as values but presents human-readable
    /// names (resolved through Lang) to the player. The "no selection"
    /// option is a sentinel empty string and means "use altar default".
    /// </summary>
    public class GuiDialogRitualAltar : GuiDialog
    {
        private readonly BlockPos _targetPos;
        private string _pendingSelection;

        /// <summary>
        /// Label for the empty/default option.
        /// </summary>
        private const string ClearSelectionLabel = "[Use altar default]";

        public GuiDialogRitualAltar(ICoreClientAPI capi, BlockPos targetPos, string currentSelection) : base(capi)
        {
            // The position is copied so later changes to the caller's BlockPos cannot alter which
            // altar the packet targets; a null position fails here rather than at confirm time.
            _targetPos = (targetPos ?? throw new ArgumentNullException(nameof(targetPos))).Copy();
            // May be null or empty; both select the default option at index 0.
            _pendingSelection = currentSelection;
            ComposeDialog();
        }

        /// <summary>
        /// No hotkey toggles this dialog; it only opens from code that supplies an altar position.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        private void ComposeDialog()
        {
            // Build dropdown values + human-readable names in parallel.
            // The values feed RitualSelectionPacket; the names are pure UI.
            var allRituals = RenteVoModSystem.Rituals.AllDefinitions.Values
                .OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // +1 for the sentinel "no selection" option at index 0.
            int optionCount = allRituals.Count + 1;
            var values = new string[optionCount];
            var names  = new string[optionCount];

            values[0] = "";
            names[0]  = ClearSelectionLabel;

            for (int i = 0; i < allRituals.Count; i++)
            {
                // Values and names share indexes, shifted by one past the sentinel, e.g. three
                // rituals give arrays of length 4 with rituals at 1..3.
                values[i + 1] = allRituals[i].Id;

                // Lang.Get on the translation key gives the human-readable
                // name in the active client language; the ID suffix is a
                // small bracketed hint.
                string display = Lang.Get(allRituals[i].DisplayName);
                // The ID is appended so two rituals whose translations read alike stay
                // distinguishable.
                names[i + 1] = $"{display}  ({allRituals[i].Id})";
            }

            int selectedIndex = 0;
            if (!string.IsNullOrEmpty(_pendingSelection))
            {
                // An ID no longer among the known rituals is not found (-1), so the dropdown falls
                // back to the default option instead of an invalid index.
                int found = Array.IndexOf(values, _pendingSelection);
                if (found >= 0) selectedIndex = found;
            }

            var dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);

            var insetBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            insetBounds.BothSizing = ElementSizing.FitToChildren;

            // Layout (vertical):
            //   y=30   "Pick a ritual for this altar:"
            //   y=60   dropdown (340 wide, 28 tall)
            //   y=110  Cancel + Confirm buttons (small, side by side)
            var textBounds    = ElementBounds.Fixed(0,   30, 340, 24);
            var dropdownBounds = ElementBounds.Fixed(0,  60, 340, 28);
            var cancelBounds  = ElementBounds.Fixed(0, 110, 150, 32);
            var confirmBounds = ElementBounds.Fixed(190, 110, 150, 32);

            SingleComposer = capi.Gui
                .CreateCompo("rentevo-altar-select", dialogBounds)
                .AddShadedDialogBG(insetBounds)
                .AddDialogTitleBar("Ritual Altar — Select Ritual", OnTitleBarClose)
                .BeginChildElements(insetBounds)
                .AddStaticText("Pick a ritual for this altar:", CairoFont.WhiteDetailText(), textBounds)
                .AddDropDown(values, names, selectedIndex, OnSelectionChanged, dropdownBounds, "ritualDropdown")
                .AddSmallButton("Cancel",  OnCancel,  cancelBounds,  EnumButtonStyle.Normal)
                .AddSmallButton("Confirm", OnConfirm, confirmBounds, EnumButtonStyle.Normal)
                .EndChildElements()
                .Compose();
        }

        private void OnSelectionChanged(string code, bool selected)
        {
            // Empty string means "use altar default".
            _pendingSelection = string.IsNullOrEmpty(code) ? null : code;
        }

        private bool OnConfirm()
        {
            // If the network channel is absent nothing is sent, yet the dialog still closes as if
            // confirmed.
            RenteVoModSystem.RitualNet?.SendSelection(new RitualSelectionPacket
            {
                X = _targetPos.X,
                Y = _targetPos.Y,
                Z = _targetPos.Z,
                RitualId = _pendingSelection ?? ""
            });

            TryClose();
            return true;
        }

        private bool OnCancel()
        {
            TryClose();
            return true;
        }

        private void OnTitleBarClose()
        {
            // Closing by the title bar behaves exactly like Cancel and sends nothing.
            OnCancel();
        }
    }
}
