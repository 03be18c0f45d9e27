using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Seamarks.Beacon
{
    /// <summary>
    /// The eye-shield lift a player plays while gazing into a beacon's glare,
    /// started and stopped only by <see cref="SetGazing"/>.
    /// </summary>
    public static class BeaconGaze
    {
        public const string EyeShieldAnimationCode = "seamarks-lampglare";

        /// <summary>
        /// Built once and Init()-ed, so every start call reuses the same metadata; the animation
        /// code is also what StopAnimation matches on.
        /// </summary>
        private static readonly AnimationMetaData GazeAnim = new AnimationMetaData()
        {
            Code = EyeShieldAnimationCode,
            Animation = EyeShieldAnimationCode,
            BlendMode = EnumAnimationBlendMode.Add,
            EaseInSpeed = 1,
            // Only the right arm is driven, lifted toward the eyes.
            ElementWeight = new() { ["UpperArmR"] = 40, ["LowerArmR"] = 40 },
            ElementBlendMode = new()
            {
                ["UpperArmR"] = EnumAnimationBlendMode.AddAverage,
                ["LowerArmR"] = EnumAnimationBlendMode.AddAverage
            },
            WithFpVariant = true
        }.Init();

        /// <summary>
        /// Starts or stops the eye-shield lift on the entity's own animation
        /// manager - called identically on client and server so both ends
        /// play it.
        /// </summary>
        public static void SetGazing(Entity? entity, bool gazing)
        {
            // Entities whose animation manager is not set up yet are skipped without error.
            if (entity?.AnimManager == null)
            {
                return;
            }
            if (gazing)
            {
                entity.AnimManager.StartAnimation(GazeAnim);
            }
            else
            {
                entity.AnimManager.StopAnimation(EyeShieldAnimationCode);
            }
        }
    }
}
