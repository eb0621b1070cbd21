/*
 * Decides which cities show a settlement on the map and which of those get room for a label,
 * caching the chosen ids in static fields. PresentIds reuses its cached set while both the world
 * reference and ContentHash are unchanged. For selection version 1 and above it filters cities
 * directly. Below version 1 it builds candidates carrying owner, province area, position, spirit
 * energy and biome, and passes them to MapSettlementSelection.Select. VisibleIds walks the present
 * set with capitals first and drops non-capitals whose padded ink bounds overlap earlier ones.
 */
using System.Collections.Generic;
using System.Linq;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    internal static class MapSettlementPresence
    {
        /// <summary>
        /// Cache key and result for PresentIds. There is a single slot for the whole process, so
        /// alternating between two worlds recomputes the set on every switch.
        /// </summary>
        private static WorldData _world;
        private static int _hash;
        private static HashSet<int> _present = new HashSet<int>();

        /// <summary>
        /// A city counts only while a living country names it as capital and that country still
        /// owns the city's cell, so a capital whose cell changes owner stops counting.
        /// </summary>
        internal static bool IsCapital(WorldData world, CityData city)
        {
            return city != null && world.countries != null
                && world.countries.Any(c => c != null && c.isAlive && c.capitalCityId == city.id
                    && c.id == world.cells[city.cellIndex]);
        }

        internal static bool IsPresent(WorldData world, CityData city)
        {
            // Goes through PresentIds, so a changed world rebuilds the cache before the lookup.
            return city != null && PresentIds(world).Contains(city.id);
        }

        /// <summary>
        /// Any one of title, source hash, character count or opening text is enough. An origin
        /// object with every field empty counts as not authored.
        /// </summary>
        private static bool HasAuthoredOrigin(WorldData world)
        {
            NovelWorldOriginData origin = world.novelOrigin;
            return origin != null && (!string.IsNullOrEmpty(origin.title)
                || !string.IsNullOrEmpty(origin.sourceSha256)
                || origin.sourceCharacters > 0
                || !string.IsNullOrEmpty(origin.opening));
        }

        internal static HashSet<int> PresentIds(WorldData world)
        {
            int hash = ContentHash(world);
            // Both checks are needed: a world mutated in place changes the hash, and a different
            // object with an equal hash still rebuilds.
            if (_world == world && _hash == hash) return _present;
            _world = world;
            _hash = hash;
            // Keeps only cities whose cellIndex falls inside cells and points at a non-negative
            // cell. Later steps index cells and graph centers by cellIndex without checking again.
            CityData[] cities = world.cities == null ? new CityData[0]
                : world.cities.Where(c => c != null && c.cellIndex >= 0 && c.cellIndex < world.cells.Length && world.cells[c.cellIndex] >= 0).ToArray();
            bool authored = HasAuthoredOrigin(world);
            // Capitals are always present. Other cities need hasSettlement plus either an authored
            // origin or an owner id above zero, so without an origin, cities in cells owned by id
            // 0 drop out.
            if (world.settlementSelectionVersion >= 1)
            {
                _present = new HashSet<int>(cities.Where(c => IsCapital(world, c)
                    || (c.hasSettlement && (authored || world.cells[c.cellIndex] > 0))).Select(c => c.id));
                return _present;
            }
            // Area is the count of non-negative cells per province id; a province with 12 such
            // cells gets Area 12. Cities whose province never appears get 0 through the
            // TryGetValue default.
            Dictionary<int, int> areas = new Dictionary<int, int>();
            if (world.provinceIds != null)
            {
                // Bounded by both arrays so a shorter provinceIds or cells is not overrun.
                for (int i = 0; i < world.provinceIds.Length && i < world.cells.Length; i++)
                {
                    if (world.cells[i] < 0) continue;
                    int area;
                    areas.TryGetValue(world.provinceIds[i], out area);
                    areas[world.provinceIds[i]] = area + 1;
                }
            }
            // ToDictionary throws if two provinces share an id.
            Dictionary<int, ProvinceData> provinces = world.provinces == null ? new Dictionary<int, ProvinceData>()
                : world.provinces.Where(p => p != null).ToDictionary(p => p.id);
            FantasyMapGraph graph = MapWorldGeometry.Graph(world);
            List<MapSettlementSelection.Candidate> candidates = new List<MapSettlementSelection.Candidate>();
            foreach (CityData city in cities)
            {
                int area;
                areas.TryGetValue(city.provinceId, out area);
                ProvinceData province;
                provinces.TryGetValue(city.provinceId, out province);
                // Without a graph, positions come from grid coordinates: cell 25 at width 10 gives
                // X 5.5 and Y 2.5, because the division is integer before adding .5.
                candidates.Add(new MapSettlementSelection.Candidate {
                    Id = city.id, Owner = world.cells[city.cellIndex],
                    Capital = IsCapital(world, city), Area = area,
                    X = graph == null ? city.cellIndex % world.width + .5 : graph.CentersX[city.cellIndex],
                    Y = graph == null ? city.cellIndex / world.width + .5 : graph.CentersY[city.cellIndex],
                    SpiritEnergy = province == null ? 0 : province.spiritEnergy,
                    Biome = world.biomes == null ? 0 : world.biomes[city.cellIndex]
                });
            }
            // The returned set is the cached instance itself, so callers must not modify it.
            _present = MapSettlementSelection.Select(candidates, world.width, world.height, authored);
            return _present;
        }

        internal static HashSet<int> VisibleIds(WorldData world, UnityEngine.Vector2 mapSize)
        {
            HashSet<int> present = PresentIds(world);
            HashSet<int> visible = new HashSet<int>();
            List<UnityEngine.Rect> used = new List<UnityEngine.Rect>();
            // PresentIds has already run at this point, so the cache is warm even when no cities
            // exist.
            if (world.cities == null) return visible;
            Dictionary<int, ProvinceData> provinces = world.provinces == null ? new Dictionary<int, ProvinceData>()
                : world.provinces.Where(p => p != null).ToDictionary(p => p.id);
            // OrderByDescending on a bool puts capitals first, and ordering by id keeps placement
            // identical from one call to the next.
            foreach (CityData city in world.cities.Where(c => c != null && present.Contains(c.id))
                .OrderByDescending(c => IsCapital(world, c)).ThenBy(c => c.id))
            {
                bool capital = IsCapital(world, city);
                ProvinceData province; provinces.TryGetValue(city.provinceId, out province);
                MapLandmarkKind kind = MapLandmarkArtwork.SettlementKind(capital, city.name, province == null ? null : province.name);
                UnityEngine.Rect bounds = MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(
                    UnityEngine.Vector2.Scale(MapWorldGeometry.NormalizedCenter(world, city.cellIndex), mapSize), kind, 1), kind);
                // Pads the ink bounds by 3 units on every side so neighbouring labels keep a gap.
                UnityEngine.Rect padded = new UnityEngine.Rect(bounds.x - 3, bounds.y - 3, bounds.width + 6, bounds.height + 6);
                // Capitals are added even when they overlap, and their rectangles still block
                // later non-capitals.
                if (!capital && used.Any(r => r.Overlaps(padded))) continue;
                visible.Add(city.id);
                used.Add(padded);
            }
            return visible;
        }

        /// <summary>
        /// Mixes values by multiplying by 397 and XORing in unchecked arithmetic, so overflow wraps
        /// instead of throwing. Inputs used only by the version 0 path (city province ids, land
        /// mask, provinceIds, biomes, province energy) are folded in only below version 1. An equal
        /// hash for the same world reference reuses the cached set.
        /// </summary>
        internal static int ContentHash(WorldData world)
        {
            int hash = unchecked(((world.seed * 397) ^ world.width) * 397 ^ world.height) * 397 ^ world.settlementSelectionVersion;
            hash = unchecked(hash * 397 ^ world.mapGeometryVersion);
            hash = unchecked(hash * 397 ^ (world.novelOrigin == null ? 0 : (world.novelOrigin.title ?? "").GetHashCode()));
            hash = unchecked(hash * 397 ^ (HasAuthoredOrigin(world) ? 1 : 0));
            if (world.cities != null) foreach (CityData city in world.cities)
            {
                if (city == null) continue;
                hash = unchecked(((hash * 397 ^ city.id) * 397 ^ city.cellIndex) * 397 ^ (city.hasSettlement ? 1 : 0));
                if (world.settlementSelectionVersion < 1) hash = unchecked(hash * 397 ^ city.provinceId);
                // Cities are not filtered here, so the index is bounds-checked before cells is
                // read.
                if (city.cellIndex >= 0 && city.cellIndex < world.cells.Length) hash = unchecked(hash * 397 ^ world.cells[city.cellIndex]);
            }
            if (world.countries != null) foreach (CountryData country in world.countries)
                if (country != null) hash = unchecked(((hash * 397 ^ country.id) * 397 ^ country.capitalCityId) * 397 ^ (country.isAlive ? 1 : 0));
            if (world.settlementSelectionVersion < 1)
            {
                foreach (int owner in world.cells) hash = unchecked(hash * 397 ^ (owner < 0 ? 0 : 1));
                if (world.provinceIds != null) foreach (int province in world.provinceIds) hash = unchecked(hash * 397 ^ province);
                if (world.biomes != null) foreach (int biome in world.biomes) hash = unchecked(hash * 397 ^ biome);
                if (world.provinces != null) foreach (ProvinceData province in world.provinces)
                    if (province != null) hash = unchecked(((hash * 397 ^ province.id) * 397 ^ province.spiritEnergy.GetHashCode()));
            }
            return hash;
        }
    }
}
