// Plain stand-in for the game's dynamic point lights.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface IPointLight
    {
        Vec3f Color { get; }
        Vec3d Pos { get; }
    }
}
