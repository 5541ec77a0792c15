// Stand-in for Managed DirectX (Microsoft.DirectX math): Vector3 with D3DX conventions, the math handed on to SharpDX.Mathematics.

namespace Microsoft.DirectX
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float valueX, float valueY, float valueZ)
        {
            X = valueX;
            Y = valueY;
            Z = valueZ;
        }

        internal Vector3(SharpDX.Vector3 value)
        {
            X = value.X;
            Y = value.Y;
            Z = value.Z;
        }

        internal SharpDX.Vector3 ToSharpDX()
        {
            return new SharpDX.Vector3(X, Y, Z);
        }

        public static Vector3 TransformCoordinate(Vector3 source, Matrix sourceMatrix)
        {
            return new Vector3(SharpDX.Vector3.TransformCoordinate(source.ToSharpDX(), sourceMatrix.ToSharpDX()));
        }

        public static float Dot(Vector3 left, Vector3 right)
        {
            return SharpDX.Vector3.Dot(left.ToSharpDX(), right.ToSharpDX());
        }

        public static Vector3 Cross(Vector3 left, Vector3 right)
        {
            return new Vector3(SharpDX.Vector3.Cross(left.ToSharpDX(), right.ToSharpDX()));
        }

        public void Normalize()
        {
            this = new Vector3(SharpDX.Vector3.Normalize(ToSharpDX()));
        }

        public float Length()
        {
            return ToSharpDX().Length();
        }

        public float LengthSq()
        {
            return ToSharpDX().LengthSquared();
        }

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        public static Vector3 operator *(Vector3 left, float right)
        {
            return new Vector3(left.X * right, left.Y * right, left.Z * right);
        }

        public static Vector3 operator *(float left, Vector3 right)
        {
            return new Vector3(left * right.X, left * right.Y, left * right.Z);
        }

        public static bool operator ==(Vector3 left, Vector3 right)
        {
            return left.X == right.X && left.Y == right.Y && left.Z == right.Z;
        }

        public static bool operator !=(Vector3 left, Vector3 right)
        {
            return !(left == right);
        }

        public override bool Equals(object compare)
        {
            return compare is Vector3 && this == (Vector3)compare;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
        }
    }
}
