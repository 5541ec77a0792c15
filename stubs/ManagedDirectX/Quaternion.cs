// Stand-in for Managed DirectX (Microsoft.DirectX math): Quaternion with D3DX conventions (q1 * q2 rotates by q1, then q2), the math handed on to SharpDX.Mathematics, whose product is the reverse.

namespace Microsoft.DirectX
{
    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        internal Quaternion(SharpDX.Quaternion value)
        {
            X = value.X;
            Y = value.Y;
            Z = value.Z;
            W = value.W;
        }

        internal SharpDX.Quaternion ToSharpDX()
        {
            return new SharpDX.Quaternion(X, Y, Z, W);
        }

        public static Quaternion Identity
        {
            get
            {
                return new Quaternion(0f, 0f, 0f, 1f);
            }
        }

        public static Quaternion RotationMatrix(Matrix m)
        {
            return new Quaternion(SharpDX.Quaternion.RotationMatrix(m.ToSharpDX()));
        }

        public static Quaternion RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return new Quaternion(SharpDX.Quaternion.RotationYawPitchRoll(yaw, pitch, roll));
        }

        public static Quaternion RotationAxis(Vector3 v, float angle)
        {
            v.Normalize();
            return new Quaternion(SharpDX.Quaternion.RotationAxis(v.ToSharpDX(), angle));
        }

        public static Quaternion Conjugate(Quaternion q)
        {
            return new Quaternion(SharpDX.Quaternion.Conjugate(q.ToSharpDX()));
        }

        public static Quaternion Slerp(Quaternion q1, Quaternion q2, float t)
        {
            return new Quaternion(SharpDX.Quaternion.Slerp(q1.ToSharpDX(), q2.ToSharpDX(), t));
        }

        public static Quaternion Squad(Quaternion q1, Quaternion a, Quaternion b, Quaternion c, float t)
        {
            return new Quaternion(SharpDX.Quaternion.Squad(q1.ToSharpDX(), a.ToSharpDX(), b.ToSharpDX(), c.ToSharpDX(), t));
        }

        public static void SquadSetup(ref Quaternion outA, ref Quaternion outB, ref Quaternion outC, Quaternion q0, Quaternion q1, Quaternion q2, Quaternion q3)
        {
            // As D3DXQuaternionSquadSetup; SharpDX's own SquadSetup follows a misprint of the D3DX documentation (Exp where the inverse belongs).
            SharpDX.Quaternion sharpQ0 = q0.ToSharpDX();
            SharpDX.Quaternion sharpQ1 = q1.ToSharpDX();
            SharpDX.Quaternion sharpQ2 = q2.ToSharpDX();
            SharpDX.Quaternion sharpQ3 = q3.ToSharpDX();
            if (SharpDX.Quaternion.Dot(sharpQ0, sharpQ1) < 0f)
            {
                sharpQ0 = -sharpQ0;
            }
            if (SharpDX.Quaternion.Dot(sharpQ1, sharpQ2) < 0f)
            {
                sharpQ2 = -sharpQ2;
            }
            if (SharpDX.Quaternion.Dot(sharpQ2, sharpQ3) < 0f)
            {
                sharpQ3 = -sharpQ3;
            }
            outA = new Quaternion(SquadTangent(sharpQ0, sharpQ1, sharpQ2));
            outB = new Quaternion(SquadTangent(sharpQ1, sharpQ2, sharpQ3));
            outC = new Quaternion(sharpQ2);
        }

        private static SharpDX.Quaternion SquadTangent(SharpDX.Quaternion previous, SharpDX.Quaternion current, SharpDX.Quaternion next)
        {
            // current * exp(-1/4 * (ln(inverse(current) * previous) + ln(inverse(current) * next))), products as D3DX's (SharpDX's reversed).
            SharpDX.Quaternion inverse = SharpDX.Quaternion.Invert(current);
            SharpDX.Quaternion sum = SharpDX.Quaternion.Logarithm(previous * inverse) + SharpDX.Quaternion.Logarithm(next * inverse);
            return SharpDX.Quaternion.Exponential(sum * -0.25f) * current;
        }

        public static Quaternion operator *(Quaternion left, Quaternion right)
        {
            return new Quaternion(right.ToSharpDX() * left.ToSharpDX());
        }
    }
}
