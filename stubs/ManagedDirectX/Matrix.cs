// Stand-in for Managed DirectX (Microsoft.DirectX math): Matrix with D3DX conventions (row vectors, left-handed, M1 * M2 applies M1 first), the math handed on to SharpDX.Mathematics.

namespace Microsoft.DirectX
{
    public struct Matrix
    {
        private SharpDX.Matrix value;

        internal Matrix(SharpDX.Matrix value)
        {
            this.value = value;
        }

        internal SharpDX.Matrix ToSharpDX()
        {
            return value;
        }

        public static Matrix RotationX(float angle)
        {
            return new Matrix(SharpDX.Matrix.RotationX(angle));
        }

        public static Matrix RotationY(float angle)
        {
            return new Matrix(SharpDX.Matrix.RotationY(angle));
        }

        public static Matrix RotationZ(float angle)
        {
            return new Matrix(SharpDX.Matrix.RotationZ(angle));
        }

        public static Matrix RotationAxis(Vector3 axisRotation, float angle)
        {
            axisRotation.Normalize();
            return new Matrix(SharpDX.Matrix.RotationAxis(axisRotation.ToSharpDX(), angle));
        }

        public static Matrix RotationQuaternion(Quaternion quat)
        {
            return new Matrix(SharpDX.Matrix.RotationQuaternion(quat.ToSharpDX()));
        }

        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return new Matrix(SharpDX.Matrix.RotationYawPitchRoll(yaw, pitch, roll));
        }

        public static Matrix Invert(Matrix source)
        {
            return new Matrix(SharpDX.Matrix.Invert(source.value));
        }

        public static Matrix operator *(Matrix left, Matrix right)
        {
            return new Matrix(left.value * right.value);
        }
    }
}
