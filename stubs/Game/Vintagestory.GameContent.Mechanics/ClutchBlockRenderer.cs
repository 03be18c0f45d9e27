// Plain stand-in for the game's mechanical power rendering: the clutch renderer, turning about an axis with an extra transform.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class ClutchBlockRenderer : MechBlockRenderer
    {
        protected override void UpdateLightAndTransformMatrix(int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
            => UpdateLightAndTransformMatrix(tmpMat, index, distToCamera, dev.LightRgba, 0, rotation, 0, new Vec3f(0.5f, 0.5f, 0.5f), null);
        protected void UpdateLightAndTransformMatrix(float[] values, int index, Vec3f distToCamera, Vec4f lightRgba, float rotX, float rotY, float rotZ, Vec3f axis, float[] xtraTransform) { }
    }
}
