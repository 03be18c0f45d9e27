// Plain stand-in for the game's mechanical power rendering: the pulverizer renderer, whose arms get a vertical translate.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class PulverizerRenderer : MechBlockRenderer
    {
        protected override void UpdateLightAndTransformMatrix(int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
            => UpdateLightAndTransformMatrix(tmpMat, index, distToCamera, dev.LightRgba, 0, rotation, new Vec3f(0.5f, 0.5f, 0.5f), 0);
        protected void UpdateLightAndTransformMatrix(float[] values, int index, Vec3f distToCamera, Vec4f lightRgba, float rotX, float rotZ, Vec3f axis, float translate) { }
    }
}
