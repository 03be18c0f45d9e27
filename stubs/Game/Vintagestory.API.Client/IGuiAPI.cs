// Plain stand-in for the game's GUI API.
using System.Collections.Generic;

namespace Vintagestory.API.Client
{
    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        IconUtil Icons { get; }
        List<GuiDialog> LoadedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void RegisterDialog(params GuiDialog[] dialogs);
        void DrawSvg(Vintagestory.API.Common.IAsset svgAsset, Cairo.ImageSurface intoSurface, Cairo.Matrix matrix, int posx, int posy, int width, int height, int? color);
        Vintagestory.API.MathTools.Vec2i GetDialogPosition(string key);
        void SetDialogPosition(string key, Vintagestory.API.MathTools.Vec2i pos);
        int LoadCairoTexture(Cairo.ImageSurface surface, bool linearMag);
        void LoadOrUpdateCairoTexture(Cairo.ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture);
        MeshRef QuadMeshRef { get; }
    }
}
