// Plain stand-in for the game's contract of items giving a mesh when shown in a container.
namespace Vintagestory.GameContent
{
    public interface IContainedMeshSource
    {
    }
}
