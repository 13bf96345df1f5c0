/*
 * Seeded xorshift generator: a given seed always yields the same sequence of integers, bounded
 * ints and unit floats.
 */
namespace MidgardPlus.Lodge
{
    // Xorshift dice: the same seed rolls the same numbers.
    public struct Dice
    {
        private uint _state;

        public Dice(uint seed)
        {
            // A zero seed would keep a xorshift state at zero forever, so it is swapped for a
            // fixed nonzero value.
            _state = seed != 0u ? seed : 0x9E3779B9u;
            Next();
            Next();
            Next();
        }

        public uint Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            return _state;
        }

        public int Below(int bound)
        {
            return bound > 0 ? (int)(Next() % (uint)bound) : 0;
        }

        public float Unit()
        {
            // Keeps the low 24 bits and divides by 2^24, so results run from 0 up to
            // 16777215/16777216, never reaching 1.
            return (Next() & 0x00FFFFFFu) / 16777216f;
        }
    }
}
