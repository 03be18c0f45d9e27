// Plain stand-in for the game's hook for blocks that draw their own selection boxes.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Client
{
    public interface ICustomSelectionBoxRender
    {
        void RenderSelectionBoxes(BlockSelection blockSelection, Action<Cuboidf, float, Vec4f> renderBox);
    }
}
