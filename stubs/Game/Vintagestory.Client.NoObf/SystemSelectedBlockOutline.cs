// Plain stand-in for the game's outline of the selected block; the wireframe draws nothing.
using Vintagestory.API.Client;
namespace Vintagestory.Client.NoObf
{
    public class SystemSelectedBlockOutline : ClientSystem
    {
        private WireframeCube cubeWireFrame = new WireframeCube();
        public SystemSelectedBlockOutline(ClientMain game) : base(game) { }
        public virtual void OnRenderFrame3DPost(float deltaTime)
        {
            var sel = game.BlockSelection;
            if (!ClientSettings.SelectedBlockOutline || sel?.Position == null) return;
            // Draws each box unplaced, with an identity matrix; the game positions it.
            foreach (var box in game.GetBlockIntersectionBoxes(sel.Position) ?? new Vintagestory.API.MathTools.Cuboidf[0])
                cubeWireFrame.Render(game.api, new Vintagestory.API.MathTools.Matrixf().Identity(), ClientSettings.Wireframethickness, new Vintagestory.API.MathTools.Vec4f());
        }
    }
}
