// Plain stand-in for the game's GUI API: the loaded and the opened dialogs.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public interface IGuiAPI
    {
        List<GuiDialog> LoadedGuis { get; }
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void RegisterDialog(params GuiDialog[] dialogs);
    }
}
