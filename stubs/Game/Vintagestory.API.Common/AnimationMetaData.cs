// Plain stand-in for the game's animation descriptions.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public class AnimationMetaData
    {
        public string Code, Animation;
        public EnumAnimationBlendMode BlendMode;
        public float EaseInSpeed = 1, EaseOutSpeed = 1, AnimationSpeed = 1, Weight = 1;
        public Dictionary<string, float> ElementWeight = new Dictionary<string, float>();
        public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>();
        public bool WithFpVariant;
        public AnimationMetaData Init() => this;
    }
}
