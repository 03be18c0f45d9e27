// Plain stand-in for the game's block entity animator: keeps the running animation codes.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityAnimationUtil
    {
        public readonly HashSet<string> Active = new HashSet<string>();
        public void InitializeAnimator(string cacheDictKey, Shape shape, Vintagestory.API.Client.ITexPositionSource texSource, Vintagestory.API.MathTools.Vec3f rotationDeg) { }
        public void StartAnimation(AnimationMetaData meta) => Active.Add(meta.Code);
        public void StopAnimation(string code) => Active.Remove(code);
    }
}
