// Plain stand-in for the game's animation settings.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }

    public class AnimationMetaData
    {
        public string Code, Animation;
        public float AnimationSpeed = 1, EaseInSpeed = 1, EaseOutSpeed = 1, Weight = 1;
        public EnumAnimationBlendMode BlendMode;
        public Dictionary<string, float> ElementWeight = new Dictionary<string, float>();
        public AnimationMetaData Init() => this;
    }
}
