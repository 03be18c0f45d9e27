// Plain stand-in for the game's transform functions of evolving values.
namespace Vintagestory.API.MathTools
{
    public enum EnumTransformFunction { IDENTICAL, LINEAR, QUADRATIC }
}
