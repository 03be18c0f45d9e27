// Plain stand-in for the game's engine shader program table.
namespace Vintagestory.Client.NoObf
{
    public static class ShaderPrograms
    {
        public static ShaderProgramGuigear Guigear { get; } = new ShaderProgramGuigear();
    }
}
