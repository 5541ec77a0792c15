/*
 * Plain data holder pairing the other GameObject in a collision with a cancelCollision flag.
 */
namespace RaltaRio.JOTDR
{
    class ObjectCollision
    {
        public GameObject otherGameObject;
        public bool cancelCollision;
    }
}
