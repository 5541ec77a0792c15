// Stand-in for Math3D and the OgreDotNet angle types (Ogre math): right-handed, column vectors; q1 * q2 applies q2 first, Quaternion * Vector3 rotates the vector.
using System;

namespace Math3D
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 UnitX
        {
            get { return new Vector3(1, 0, 0); }
        }

        public static Vector3 UnitY
        {
            get { return new Vector3(0, 1, 0); }
        }

        public static Vector3 NegativeUnitY
        {
            get { return new Vector3(0, -1, 0); }
        }

        public static Vector3 NegativeUnitZ
        {
            get { return new Vector3(0, 0, -1); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 v, float f)
        {
            return new Vector3(v.x * f, v.y * f, v.z * f);
        }

        public static Vector3 operator /(Vector3 v, float f)
        {
            return new Vector3(v.x / f, v.y / f, v.z / f);
        }

        internal static Vector3 Zero
        {
            get { return new Vector3(0, 0, 0); }
        }

        internal static Vector3 UnitZ
        {
            get { return new Vector3(0, 0, 1); }
        }

        internal float Dot(Vector3 v)
        {
            return x * v.x + y * v.y + z * v.z;
        }

        internal Vector3 Cross(Vector3 v)
        {
            return new Vector3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        }

        internal float Length()
        {
            return (float)System.Math.Sqrt(x * x + y * y + z * z);
        }

        // As Ogre's normalise: a vector too short to have a direction stays as it is.
        internal Vector3 Normalised()
        {
            float length = Length();
            if (length > 1e-08f)
                return new Vector3(x / length, y / length, z / length);
            return this;
        }

        internal Vector3 Negated()
        {
            return new Vector3(-x, -y, -z);
        }

        internal Vector3 MultiplyEach(Vector3 v)
        {
            return new Vector3(x * v.x, y * v.y, z * v.z);
        }

        internal Vector3 DivideEach(Vector3 v)
        {
            return new Vector3(x / v.x, y / v.y, z / v.z);
        }
    }

    public struct Quaternion
    {
        public float w;
        public float x;
        public float y;
        public float z;

        public Quaternion(float w, float x, float y, float z)
        {
            this.w = w;
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal static Quaternion Identity
        {
            get { return new Quaternion(1, 0, 0, 0); }
        }

        // The axis is taken to be of unit length, as Ogre does.
        public static Quaternion FromAngleAxis(float radians, Vector3 axis)
        {
            float half = 0.5f * radians;
            float sin = (float)System.Math.Sin(half);
            return new Quaternion((float)System.Math.Cos(half), sin * axis.x, sin * axis.y, sin * axis.z);
        }

        public static Quaternion FromAngleDegreeAxis(float degrees, Vector3 axis)
        {
            return FromAngleAxis(degrees * (float)System.Math.PI / 180f, axis);
        }

        // Hamilton product: a * b applies b first, then a.
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 uv = axis.Cross(v);
            Vector3 uuv = axis.Cross(uv);
            return v + uv * (2f * q.w) + uuv * 2f;
        }

        internal float Norm()
        {
            return w * w + x * x + y * y + z * z;
        }

        internal Quaternion Normalised()
        {
            float length = (float)System.Math.Sqrt(Norm());
            // A zero quaternion comes back as the identity here. Ogre's normalise divides by the
            // zero length instead.
            if (length == 0)
                return Identity;
            return new Quaternion(w / length, x / length, y / length, z / length);
        }

        internal Quaternion Inverse()
        {
            float norm = Norm();
            if (norm == 0)
                return new Quaternion(0, 0, 0, 0);
            return new Quaternion(w / norm, -x / norm, -y / norm, -z / norm);
        }

        internal Vector3 YAxis()
        {
            return this * Vector3.UnitY;
        }

        internal Vector3 ZAxis()
        {
            return this * Vector3.UnitZ;
        }

        // The rotation whose matrix has the given axes as its columns.
        internal static Quaternion FromAxes(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            float[,] m = new float[3, 3];
            m[0, 0] = xAxis.x; m[1, 0] = xAxis.y; m[2, 0] = xAxis.z;
            m[0, 1] = yAxis.x; m[1, 1] = yAxis.y; m[2, 1] = yAxis.z;
            m[0, 2] = zAxis.x; m[1, 2] = zAxis.y; m[2, 2] = zAxis.z;
            return FromRotationMatrix(m);
        }

        // As Ogre's setDirection: the orientation, turned from current, whose Z axis is zAxis (of unit length); with a
        // fixed yaw axis that axis stays up (no roll), otherwise it is the shortest arc from current.
        internal static Quaternion Facing(Vector3 zAxis, Quaternion current, bool yawFixed, Vector3 yawAxis)
        {
            Vector3 xAxis = yawAxis.Cross(zAxis);
            if (yawFixed && xAxis.Length() > 1e-06f)
            {
                xAxis = xAxis.Normalised();
                return FromAxes(xAxis, zAxis.Cross(xAxis).Normalised(), zAxis);
            }
            Vector3 currentZ = current.ZAxis();
            Vector3 sum = currentZ + zAxis;
            if (sum.Dot(sum) < 0.00005f)
                return FromAngleAxis((float)System.Math.PI, current.YAxis()) * current;
            return RotationTo(currentZ, zAxis) * current;
        }

        // Ken Shoemake's method, as Ogre's Quaternion::FromRotationMatrix.
        internal static Quaternion FromRotationMatrix(float[,] m)
        {
            float trace = m[0, 0] + m[1, 1] + m[2, 2];
            float[] q = new float[3];
            float qw;
            if (trace > 0)
            {
                float root = (float)System.Math.Sqrt(trace + 1f);
                qw = 0.5f * root;
                root = 0.5f / root;
                q[0] = (m[2, 1] - m[1, 2]) * root;
                q[1] = (m[0, 2] - m[2, 0]) * root;
                q[2] = (m[1, 0] - m[0, 1]) * root;
            }
            else
            {
                int i = 0;
                if (m[1, 1] > m[0, 0])
                    i = 1;
                if (m[2, 2] > m[i, i])
                    i = 2;
                int j = (i + 1) % 3;
                int k = (j + 1) % 3;
                float root = (float)System.Math.Sqrt(m[i, i] - m[j, j] - m[k, k] + 1f);
                q[i] = 0.5f * root;
                root = 0.5f / root;
                qw = (m[k, j] - m[j, k]) * root;
                q[j] = (m[j, i] + m[i, j]) * root;
                q[k] = (m[k, i] + m[i, k]) * root;
            }
            return new Quaternion(qw, q[0], q[1], q[2]);
        }

        // The shortest arc turning one direction into another, as Ogre's Vector3::getRotationTo.
        internal static Quaternion RotationTo(Vector3 from, Vector3 to)
        {
            Vector3 v0 = from.Normalised();
            Vector3 v1 = to.Normalised();
            float d = v0.Dot(v1);
            if (d >= 1f)
                return Identity;
            if (d < 1e-6f - 1f)
            {
                Vector3 axis = Vector3.UnitX.Cross(from);
                if (axis.Length() < 1e-06f)
                    axis = Vector3.UnitY.Cross(from);
                return FromAngleAxis((float)System.Math.PI, axis.Normalised());
            }
            float s = (float)System.Math.Sqrt((1f + d) * 2f);
            Vector3 c = v0.Cross(v1);
            return new Quaternion(s * 0.5f, c.x / s, c.y / s, c.z / s).Normalised();
        }

        // Normalised linear interpolation along the shorter path.
        internal static Quaternion Nlerp(float t, Quaternion a, Quaternion b)
        {
            float dot = a.w * b.w + a.x * b.x + a.y * b.y + a.z * b.z;
            if (dot < 0)
                b = new Quaternion(-b.w, -b.x, -b.y, -b.z);
            return new Quaternion(a.w + t * (b.w - a.w), a.x + t * (b.x - a.x),
                a.y + t * (b.y - a.y), a.z + t * (b.z - a.z)).Normalised();
        }
    }
}

namespace OgreDotNet
{
    public struct Degree
    {
        private float degrees;

        public Degree(float degrees)
        {
            this.degrees = degrees;
        }

        public float ValueRadians()
        {
            return degrees * (float)System.Math.PI / 180f;
        }
    }

    public struct Radian
    {
        private float radians;

        public Radian(Degree degree)
        {
            radians = degree.ValueRadians();
        }

        internal float Value
        {
            get { return radians; }
        }
    }
}
