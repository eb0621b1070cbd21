/*
 * Holds per-realm tables indexed by realm 0 to MaxRealm. The accessors clamp any realm into that
 * range, so out-of-range values read the nearest end instead of throwing; IsValid is the separate
 * check for callers that must reject them.
 */
using System;

namespace WorldEvolution.Shared
{
    /// <summary>
    /// Fixed authored catalog of the current ten-realm game.
    /// </summary>
    public static class CultivationRealmCatalog
    {
        public const int CurrentVersion = 1;
        public const int MaxRealm = 9;
        public const int GoldenCoreRealm = 3;
        public const int NascentSoulRealm = 5;

        public static readonly string[] Names = new[]
        {
            "炼气", "筑基", "结晶", "金丹", "具灵",
            "元婴", "化神", "悟道", "羽化", "登仙"
        };

        static readonly double[] Powers = new double[]
        {
            90, 270, 468, 810, 1403, 2430, 4210, 7290, 12627, 21870
        };

        static readonly int[] Lifespans = new[]
        {
            100, 200, 300, 400, 600, 800, 1200, 1600, 2400, 3200
        };

        /// <summary>
        /// One entry fewer than there are realms: these are the costs of leaving realms 0 to 8, and
        /// the top realm has none.
        /// </summary>
        static readonly double[] Costs = new double[]
        {
            160, 260, 420, 650, 1000, 1500, 2200, 3200, 4600
        };

        static readonly double[] Speeds = new[]
        {
            1.6, 2.6, 3.25, 4, 4.9, 6, 7, 8, 9, 10
        };

        static readonly double[] Upkeeps = new double[]
        {
            1, 3, 6, 9, 14, 19, 28, 39, 55, 75
        };

        static readonly int[] OpeningAgeBonuses = new[]
        {
            0, 20, 30, 40, 50, 60, 80, 100, 140, 180
        };

        public static bool IsValid(int realm)
        {
            return realm >= 0 && realm <= MaxRealm;
        }

        static int Index(int realm)
        {
            // Clamp examples: -3 reads realm 0, and 12 reads realm 9.
            return Math.Max(0, Math.Min(MaxRealm, realm));
        }

        public static string Name(int realm) { return Names[Index(realm)]; }
        public static double Power(int realm) { return Powers[Index(realm)]; }
        public static int Lifespan(int realm) { return Lifespans[Index(realm)]; }
        public static double MovementSpeed(int realm) { return Speeds[Index(realm)]; }
        public static double MonthlyUpkeep(int realm) { return Upkeeps[Index(realm)]; }
        public static int OpeningAgeBonus(int realm) { return OpeningAgeBonuses[Index(realm)]; }

        public static double BreakthroughCost(int realm)
        {
            // A realm at MaxRealm or above yields infinity, meaning no further breakthrough;
            // negative realms clamp to the realm-0 cost of 160.
            return realm < MaxRealm ? Costs[Index(realm)] : double.PositiveInfinity;
        }

        /// <summary>Maps the retired prototype ranks to nearby current realms.</summary>
        public static int FromLegacyRealm(int realm)
        {
            // Legacy ranks 2 and 3 map to GoldenCoreRealm (3) and NascentSoulRealm (5), skipping
            // the realms in between; any other value throws.
            switch (realm)
            {
                case 0: return 0;
                case 1: return 1;
                case 2: return GoldenCoreRealm;
                case 3: return NascentSoulRealm;
                default: throw new ArgumentOutOfRangeException("realm", "旧版境界须在0至3之间。");
            }
        }
    }
}
