// Plain stand-in for the game's GUI manager: loaded and opened dialogs.
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class ClientGuiAPI : IGuiAPI
    {
        public List<GuiDialog> LoadedGuis { get; } = new();
        public List<GuiDialog> OpenedGuis { get; } = new();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName, bounds);
        public void RegisterDialog(params GuiDialog[] dialogs) => LoadedGuis.AddRange(dialogs);
    }
}
