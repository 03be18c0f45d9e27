// Plain stand-in for the game's mechanical power rendering: a renderer keeps its devices by position and writes one transform per device (drawing does nothing here).
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public abstract class MechBlockRenderer
    {
        protected ICoreClientAPI capi;
        protected Dictionary<BlockPos, IMechanicalPowerRenderable> renderedDevices = new Dictionary<BlockPos, IMechanicalPowerRenderable>();
        protected float[] tmpMat = new float[16];
        public void AddDevice(IMechanicalPowerRenderable device) => renderedDevices[device.Position] = device;
        public void RemoveDevice(IMechanicalPowerRenderable device) => renderedDevices.Remove(device.Position);
        public virtual void UpdateCustomFloatBuffer()
        {
            int index = 0;
            // Every device gets a zero camera offset here, whereas the game's renderer passes each
            // device's offset from the camera.
            foreach (var dev in renderedDevices.Values) UpdateLightAndTransformMatrix(index++, new Vec3f(), dev.AngleRad, dev);
        }
        protected virtual void UpdateLightAndTransformMatrix(int index, Vec3f distToCamera, float rotation, IMechanicalPowerRenderable dev)
            => UpdateLightAndTransformMatrix(tmpMat, index, distToCamera, dev.LightRgba, 0, rotation, 0);
        /// <summary>
        /// Writes nothing in this stub, whereas the game's version fills the device's light and
        /// transform values into the buffer.
        /// </summary>
        protected virtual void UpdateLightAndTransformMatrix(float[] values, int index, Vec3f distToCamera, Vec4f lightRgba, float rotX, float rotY, float rotZ) { }
    }
}
