// Plain stand-in for the game's float matrices: the calls chain, the values stay identity.
namespace Vintagestory.API.MathTools
{
    public class Matrixf
    {
        public float[] Values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public Matrixf Identity() => this;
        public Matrixf Translate(double x, double y, double z) => this;
        public Matrixf RotateX(float rad) => this;
        public Matrixf RotateY(float rad) => this;
        public Matrixf RotateZ(float rad) => this;
        public Matrixf Scale(float x, float y, float z) => this;
    }
}
