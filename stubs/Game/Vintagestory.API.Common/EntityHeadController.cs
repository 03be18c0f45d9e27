// Plain stand-in for the game's head controller: offsets added to the head's pitch and yaw.
namespace Vintagestory.API.Common
{
    public class EntityHeadController
    {
        public float YawOffset;
        public float PitchOffset;
    }
}
