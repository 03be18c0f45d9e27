/*
 * Presents an existing mechanical-power renderable at a different block position and forwards
 * angle, block, light, axis signs and shape to the wrapped object unchanged.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo.Shipwright.Util
{
    internal sealed class MiniDimDeviceWrapper : IMechanicalPowerRenderable
    {
        private readonly IMechanicalPowerRenderable _inner;

        private readonly BlockPos _renderedPos;
        public float ShipYaw { get; }

        public MiniDimDeviceWrapper(IMechanicalPowerRenderable inner, BlockPos renderedPos, float shipYaw)
        {
            _inner = inner;
            _renderedPos = renderedPos;
            ShipYaw = shipYaw;
        }

        public float AngleRad => _inner.AngleRad;
        public Block Block => _inner.Block;

        /// <summary>
        /// Only Position is replaced; ShipYaw is stored but never used in this class.
        /// </summary>
        public BlockPos Position => _renderedPos;

        public Vec4f LightRgba => _inner.LightRgba;
        public int[] AxisSign => _inner.AxisSign;
        public CompositeShape Shape => _inner.Shape;
    }
}
