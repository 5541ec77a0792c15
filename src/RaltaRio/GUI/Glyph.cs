/*
 * Plain data holder that pairs one character with two u values and two v values, all stored
 * exactly as passed, with no checks.
 */
namespace RaltaRio.GUI
{
    class Glyph
    {
        public char character;
        public float u1;
        public float u2;
        public float v1;
        public float v2;

        public Glyph(char character, float u1, float u2, float v1, float v2)
        {
            this.character = character;
            this.u1 = u1;
            this.u2 = u2;
            this.v1 = v1;
            this.v2 = v2;
        }
    }
}
