using System;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Source of the random masks that keep key parts out of plain sight in memory.
    /// </summary>
    internal static class KeyMangler
    {
        /// <summary>
        /// Created once per process, so every caller draws from the same shared sequence.
        /// </summary>
        private static readonly Random _genericRandomSequence = new Random();

        internal static Random GenericRandomSequence { get { return _genericRandomSequence; } }
    }
}
