/*
 * Picks which settlement ids appear on a map. Authored maps keep every positive id. Otherwise
 * every capital is kept, then other candidates that pass the area and spirit thresholds are taken
 * best-first, at most two per owner, and none closer than the map-scaled spacing to one already
 * chosen. Ties in score fall back to id order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldEvolution.Maps
{
    /// <summary>
    /// Deterministically caps procedural settlements without altering authored records.
    /// </summary>
    public static class MapSettlementSelection
    {
        public struct Candidate
        {
            public int Id, Owner;
            public bool Capital;
            public double X, Y, Area, SpiritEnergy;
            public int Biome;
        }

        public static double MinimumArea(int width, int height)
        {
            // Scales with map area relative to 36864 and caps at four times that: area 36864 needs
            // 32, and four times that or more needs 128. Dimensions below 1 count as 1.
            return 32 * Math.Min((double)Math.Max(1, width) * Math.Max(1, height) /
                36864.0, 4.0);
        }

        public static double MinimumSpacing(int width, int height)
        {
            // Grows with the square root of map area and has no cap: four times 36864 gives a
            // spacing of 16.
            return 8 * Math.Sqrt((double)Math.Max(1, width) * Math.Max(1, height) /
                36864.0);
        }

        public static HashSet<int> Select(IEnumerable<Candidate> candidates, int width, int height, bool authored = false)
        {
            var sites = candidates.Where(c => c.Id > 0).OrderBy(c => c.Id).ToArray();
            if (authored) return new HashSet<int>(sites.Select(c => c.Id));

            var selected = new HashSet<int>();
            var chosen = new List<Candidate>();
            foreach (Candidate capital in sites.Where(c => c.Capital))
                if (selected.Add(capital.Id)) chosen.Add(capital);
            double area = MinimumArea(width, height);
            double spacingSquared = Math.Pow(MinimumSpacing(width, height), 2);
            var perOwner = new Dictionary<int, int>();
            foreach (Candidate site in sites.Where(c => !c.Capital && c.Owner > 0 &&
                c.Area >= area && c.SpiritEnergy >= 45).OrderByDescending(c => Suitability(c, area)).ThenBy(c => c.Id))
            {
                int count; perOwner.TryGetValue(site.Owner, out count);
                // Capitals are in chosen, so they also push other settlements away; ids already
                // selected are skipped.
                if (count >= 2 || selected.Contains(site.Id) ||
                    chosen.Any(other => Math.Pow(site.X - other.X, 2) + Math.Pow(site.Y - other.Y, 2) < spacingSquared))
                    continue;
                selected.Add(site.Id); chosen.Add(site); perOwner[site.Owner] = count + 1;
            }
            return selected;
        }

        static double Suitability(Candidate site, double minimumArea)
        {
            // Biomes 2 and 5 add 4. The area term is 2·sqrt(area/minimum), capped at 10; an area
            // four times the minimum adds 4.
            double frontier = site.Biome == 2 || site.Biome == 5 ? 4 : 0;
            return site.SpiritEnergy + Math.Min(10, Math.Sqrt(site.Area / minimumArea) * 2) + frontier;
        }
    }
}
