namespace Swing.UnityPort
{
    /// A small seeded generator for the builders: the same seed always gives the same numbers,
    /// whatever else draws from UnityEngine.Random. It is a struct, so it is handed on by ref.
    public struct SwingSeededRng
    {
        private uint _s;

        public SwingSeededRng(uint seed)
        {
            // The seed is stirred once so that near seeds start far apart; zero is kept off,
            // since xorshift never leaves it.
            uint z = seed + 0x9E3779B9u;
            z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
            z = (z ^ (z >> 13)) * 0xC2B2AE35u;
            z ^= z >> 16;
            _s = z != 0u ? z : 0x6D2B79F5u;
        }

        /// The next number in [0, 1).
        public float Next01()
        {
            if (_s == 0u) _s = 0x6D2B79F5u;
            _s ^= _s << 13;
            _s ^= _s >> 17;
            _s ^= _s << 5;
            return (_s >> 8) * (1f / 16777216f);
        }
    }
}
