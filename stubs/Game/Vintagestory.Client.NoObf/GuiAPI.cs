// Plain stand-in for the game's client GUI manager: keeps the open dialogs and makes composers.
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class GuiAPI : IGuiAPI
    {
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        public IconUtil Icons { get; } = new IconUtil();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName, bounds);
    }
}
