using Microsoft.DirectX;

namespace RaltaRio.JOTDR
{
    static class Helpers3D
    {
        // Squared distance between two points (for comparing distances without a square root).
        public static float DistanceBetweenNoSqrt(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            float diffX = x2 - x1;
            float diffY = y2 - y1;
            float diffZ = z2 - z1;

            return diffX * diffX + diffY * diffY + diffZ * diffZ;
        }

        // The point halfway between two points.
        public static Vector3 GetMidpoint(Vector3 position1, Vector3 position2)
        {
            return new Vector3(
                (position1.X + position2.X) / 2f,
                (position1.Y + position2.Y) / 2f,
                (position1.Z + position2.Z) / 2f);
        }
    }
}
