// Plain stand-in for the game's wireframe cube mesh; rendering draws nothing.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Client
{
    public class WireframeCube
    {
        public void Render(ICoreClientAPI capi, Matrixf mvMatrix, float lineWidth, Vec4f color) { }
    }
}
