using System;
using System.Collections.Concurrent;

namespace welvoro.collections.utils
{
    /// <summary>
    /// One seeded random generator per simulation id, shared by everything in that simulation so a
    /// run with the same seed repeats.
    /// </summary>
    public class AMRandom
    {
        private static readonly Lazy<AMRandom> _instance = new Lazy<AMRandom>(() => new AMRandom());

        private readonly ConcurrentDictionary<int, Random> _randoms = new ConcurrentDictionary<int, Random>();

        public static AMRandom Instance => _instance.Value;

        private AMRandom()
        {
        }

        /// <summary>Creating it again for the same id starts a new sequence from the seed.</summary>
        public Random CreateRandomForSim(int simId, int seed)
        {
            return _randoms[simId] = new Random(seed);
        }

        /// <summary>Throws when the simulation's generator was never created.</summary>
        public Random GetRandomForSim(int simId)
        {
            return _randoms.TryGetValue(simId, out var random)
                ? random
                : throw new InvalidOperationException("No random generator created for sim " + simId);
        }
    }
}
