// Plain stand-in for the game's hotbar gear shader program: its uniforms are accepted and dropped.
namespace Vintagestory.Client.NoObf
{
    public class ShaderProgramGuigear : ShaderProgram
    {
        public int Tex2d2D { set { } }
        public float GearCounter { set { } }
        public float StabilityLevel { set { } }
        public float ShadeYPos { set { } }
        public float GearHeight { set { } }
        public float HotbarYPos { set { } }
        public float[] ModelViewMatrix { set { } }
    }
}
