namespace MidgardPlus.Lodge
{
    /// <summary>
    ///   A deterministic generator: the same seed always yields the same
    ///   sequence.
    /// </summary>
    /// <remarks>
    ///   XorShift32.
    /// </remarks>
    public struct Dice
    {
        private uint _state;

        /// <param name="seed">
        ///   Any seed at all. A zero seed would leave the stream stuck at
        ///   zero, so it is replaced by a constant.
        /// </param>
        public Dice(uint seed)
        {
            _state = seed == 0u ? 2654435769u : seed;
            // Three values are skipped, so callers start at the fourth; dropping a call changes
            // the sequence for every seed.
            Next();
            Next();
            Next();
        }

        /// <returns>The stream's next 32 bits.</returns>
        public uint Next()
        {
            // Each step is invertible, so a nonzero state never becomes zero.
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            return _state;
        }

        /// <returns>
        ///   An integer in [0, bound). A non-positive bound draws nothing and
        ///   returns zero.
        /// </returns>
        public int Below(int bound)
        {
            return bound > 0 ? (int)(Next() % (uint)bound) : 0;
        }

        /// <returns>A float in [0, 1).</returns>
        public float Unit()
        {
            // Only 24 bits are kept, and a float holds them exactly. The largest, 16777215, gives
            // 16777215/16777216, just below 1.
            return (Next() & 16777215u) * (1f / 16777216f);
        }
    }
}
