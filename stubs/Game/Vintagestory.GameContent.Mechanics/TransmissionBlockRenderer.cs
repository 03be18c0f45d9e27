// Plain stand-in for the game's mechanical power rendering: a device renderer with its own transform step.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class TransmissionBlockRenderer : MechBlockRenderer
    {
        protected override void UpdateLightAndTransformMatrix(int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
            => base.UpdateLightAndTransformMatrix(index, distToCamera, rotation, dev);
    }
}
