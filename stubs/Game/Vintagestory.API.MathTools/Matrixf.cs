// Plain stand-in for the game's 4x4 float matrix; transforms are accepted and not computed.
namespace Vintagestory.API.MathTools
{
    public class Matrixf
    {
        public Matrixf Set(double[] values) { for (int i = 0; i < 16 && i < values.Length; i++) Values[i] = (float)values[i]; return this; }
        public float[] Values = new float[16];
        public Matrixf Identity() { Values = new float[16]; Values[0] = Values[5] = Values[10] = Values[15] = 1; return this; }
        /// <summary>
        /// Mul, Translate, RotateX/Y/Z and Scale return this and leave Values unchanged in this
        /// stub, unlike the game's Matrixf, which applies each transform to Values.
        /// </summary>
        public Matrixf Mul(float[] matrix) => this;
        public Matrixf Set(float[] values) { System.Array.Copy(values, Values, 16); return this; }
        public Matrixf Translate(float x, float y, float z) => this;
        public Matrixf Translate(double x, double y, double z) => this;
        public Matrixf RotateY(float rad) => this;
        public Matrixf RotateX(float rad) => this;
        public Matrixf RotateZ(float rad) => this;
        public Matrixf Scale(float x, float y, float z) => this;
    }
}
