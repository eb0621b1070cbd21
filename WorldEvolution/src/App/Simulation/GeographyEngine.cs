/*
 * Derives a world's terrain, water, rivers, biomes and political layout from its per-cell arrays.
 * PopulateTerrain fills elevation and climate. FinalizeTerrain then clamps them, floods water into
 * ocean and lakes, routes drainage with a priority flood, sums river flow and assigns biomes and
 * ecology; RefreshEditedTerrain repeats the water, river and biome part after manual edits.
 * BuildSettlements splits each country's connected land into cost-grown provinces with one city
 * each, then seeds armies. Every flood fill goes through Neighbors, which uses a shared graph when
 * MapGeometryVersion is 1 and a 4-connected grid otherwise. Graphs, coastlines and province
 * adjacency are cached per world in weak tables and rebuilt when their recorded inputs differ.
 */
using System.Runtime.CompilerServices;
using WorldEvolution.Maps;

namespace WorldEvolution.App.Simulation;

internal static class GeographyEngine
{
    /// <summary>
    /// Land elevation is clamped to at least this value, and generated water is kept at or below
    /// one less.
    /// </summary>
    internal const int SeaLevel = 50;
    /// <summary>
    /// NameFor indexes these two tables by hashed fractions, so a given seed and id always yield
    /// the same pair.
    /// </summary>
    private static readonly string[] CityPrefixes = ["青", "云", "临", "安", "白", "苍", "澜", "北", "南", "星", "长", "平", "远", "丰", "明", "松"];
    private static readonly string[] CitySuffixes = ["川", "原", "海", "岭", "河", "港", "丘", "泽", "山", "城", "溪", "林", "谷", "浦", "关", "州"];

    /// <summary>
    /// Per-world binding to a graph, held in a weak table so the entry disappears with the world;
    /// Graph revalidates it against seed and size.
    /// </summary>
    private static readonly ConditionalWeakTable<WorldState, CachedGraph> WorldGraphs = [];
    /// <summary>
    /// Coastline cache per world, validated in CellAt by reference equality on the Cells and
    /// WaterBodyIds arrays plus CoastlineVersion.
    /// </summary>
    private static readonly ConditionalWeakTable<WorldState, CachedCoastline> WorldCoastlines = [];
    private sealed record CachedCoastline(FantasyMapGraph Geometry, int[] Cells, int Version, int[] WaterBodies, FantasyMapCoastline Coastline);
    /// <summary>
    /// Worlds with the same seed and size share one graph, held weakly so it can be collected once
    /// no world table keeps it alive.
    /// </summary>
    private static readonly Dictionary<(int Seed, int Width, int Height), WeakReference<FantasyMapGraph>> SharedGraphs = [];
    /// <summary>
    /// Guards SharedGraphs and the Remove/Add pairs on the weak tables.
    /// </summary>
    private static readonly object GraphLock = new();
    private static readonly ConditionalWeakTable<WorldState, ProvinceGraphCache> ProvinceGraphs = [];
    private sealed record CachedGraph(int Seed, int Width, int Height, FantasyMapGraph Geometry);
    /// <summary>
    /// Filled is the spill height reached by the priority flood (infinity if never reached);
    /// Downstream is the next cell toward a terminal, or -1.
    /// </summary>
    private sealed record Drainage(double[] Filled, int[] Downstream);

    /// <summary>
    /// Rebuilds provinces, cities and armies from scratch. Province and city ids are handed out
    /// from 1 in creation order, and later lookups such as Provinces[id - 1] and Cities[id - 1]
    /// depend on that numbering.
    /// </summary>
    internal static void BuildSettlements(WorldState world, IReadOnlyDictionary<int, int>? preferredCapitals = null, bool preserveCountryPopulation = false)
    {
        // Populations are captured before any reset, because preserveCountryPopulation rescales
        // the new provinces to these old totals.
        Dictionary<int, long> previousPopulation = world.Countries.ToDictionary(c => c.Id, c => c.Population);
        // -1 marks cells outside every province, which after this method means water cells.
        world.ProvinceIds = Enumerable.Repeat(-1, world.Cells.Length).ToArray();
        world.Provinces = [];
        world.Cities = [];
        int nextProvince = 1;
        int nextCity = 1;
        // Each cell has one owner, so a single visited array across all countries still visits
        // each cell once.
        var assigned = new bool[world.Cells.Length];
        // Reused for every component; it is reset to MaxValue for the component's cells before
        // each growth pass.
        int[] provinceDistance = new int[world.Cells.Length];
        List<CountryState> countries = world.Countries.Where(c => c.IsAlive).OrderBy(c => c.Id).ToList();
        // The unowned pseudo-country is not added to world.Countries; it receives provinces and
        // cities but no capital or population total.
        if (world.IsCultivation && Array.IndexOf(world.Cells, 0) >= 0) countries.Add(new CountryState { Id = 0, Name = "无主之地" });
        foreach (CountryState country in countries)
        {
            for (int start = 0; start < world.Cells.Length; start++)
            {
                // Each unvisited cell of this owner starts a breadth-first fill of same-owner
                // cells, so a country split across islands gets a separate seed set per piece.
                if (assigned[start] || world.Cells[start] != country.Id) continue;
                var component = new List<int>();
                var q = new Queue<int>(); q.Enqueue(start); assigned[start] = true;
                while (q.Count > 0)
                {
                    int cell = q.Dequeue(); component.Add(cell);
                    foreach (int n in Neighbors(world, cell)) if (!assigned[n] && world.Cells[n] == country.Id) { assigned[n] = true; q.Enqueue(n); }
                }
                // The preferred capital cell is passed for every component, but
                // SelectProvinceSeeds uses it only when the cell lies inside that component.
                var seeds = SelectProvinceSeeds(world, component, preferredCapitals == null ? null : preferredCapitals.GetValueOrDefault(country.Id));
                var owned = new Dictionary<int, List<int>>();
                // The priority is (cost, cell), so equal costs are dequeued in ascending cell
                // order and growth is reproducible.
                var frontier = new PriorityQueue<int, (int Cost, int Cell)>();
                foreach (int cell in component) provinceDistance[cell] = int.MaxValue;
                foreach (int seed in seeds)
                {
                    int provinceId = nextProvince++;
                    world.ProvinceIds[seed] = provinceId;
                    owned[provinceId] = []; provinceDistance[seed] = 0;
                    frontier.Enqueue(seed, (0, seed));
                    int cityId = nextCity++;
                    // Loyalty is stability + 5 clamped to 25..95; for example, stability 10 gives
                    // 15, which rises to 25. Infrastructure is a hashed value from 25 to 50.
                    world.Provinces.Add(new ProvinceState { Id = provinceId, Name = NameFor(world.Seed, provinceId, false), CountryId = country.Id, CapitalCell = seed, CityId = cityId, CoreCountryId = country.Id, Loyalty = Math.Clamp(country.Stability + 5, 25, 95), Infrastructure = 25 + (StableFraction(world.Seed, provinceId, 41) * 25) });
                    // A city counts as a port when its seed cell touches any water cell.
                    world.Cities.Add(new CityState { Id = cityId, Name = NameFor(world.Seed, provinceId, true), ProvinceId = provinceId, CellIndex = seed, IsPort = Neighbors(world, seed).Any(n => world.Cells[n] < 0) });
                }
                while (frontier.TryDequeue(out int cell, out (int Cost, int Cell) item))
                {
                    // A cell can sit in the queue several times with falling costs; only the entry
                    // matching its current best cost is expanded, and stale ones are dropped.
                    if (item.Cost != provinceDistance[cell]) continue;
                    int provinceId = world.ProvinceIds[cell];
                    foreach (int next in Neighbors(world, cell))
                    {
                        // Growth stays on this owner's cells. Because the component is connected,
                        // every one of its cells is reached from some seed.
                        if (world.Cells[next] != country.Id) continue;
                        int nextCost = item.Cost + TerritoryGenerator.ExpansionCost(world, cell, next);
                        // An equal-cost path does not take over a cell, so the first province to
                        // reach a cost keeps it.
                        if (nextCost >= provinceDistance[next]) continue;
                        provinceDistance[next] = nextCost;
                        world.ProvinceIds[next] = provinceId;
                        frontier.Enqueue(next, (nextCost, next));
                    }
                }
                // After growth each component cell holds its seed's province id, so this groups
                // the component's cells by province.
                foreach (int cell in component) owned[world.ProvinceIds[cell]].Add(cell);
                foreach ((int provinceId, List<int> cells) in owned)
                {
                    ProvinceState province = world.Provinces[provinceId - 1];
                    province.Resource = DetermineResource(world, cells);
                    // Each province has a floor of 1000 and its city gets one sixth with a floor
                    // of 300; a province of 4200 gets a city of 700.
                    province.Population = Math.Max(1000, cells.Sum(cell => CellPopulation(world, cell)));
                    world.Cities[province.CityId - 1].Population = Math.Max(300, province.Population / 6);
                }
            }
            // Gathers the country's provinces across all of its components, not only the last one
            // processed.
            ProvinceState[] countryProvinces = [.. world.Provinces.Where(p => p.CountryId == country.Id)];
            if (country.Id == 0 || countryProvinces.Length == 0) continue;
            // The preferred cell selects whichever province now holds it. If that province is not
            // one of this country's, the most populous province becomes the capital.
            ProvinceState capital = preferredCapitals != null && preferredCapitals.TryGetValue(country.Id, out int preferredCell)
                ? countryProvinces.FirstOrDefault(p => world.ProvinceIds[preferredCell] == p.Id) ?? countryProvinces.MaxBy(p => p.Population)!
                : countryProvinces.MaxBy(p => p.Population)!;
            country.CapitalCityId = capital.CityId;
            // In this branch country.Population keeps its previous value, and only the provinces
            // and cities are rescaled to it.
            if (preserveCountryPopulation && previousPopulation.GetValueOrDefault(country.Id) > 0)
                RedistributePopulation(world, country.Id, previousPopulation[country.Id]);
            else
                country.Population = countryProvinces.Sum(p => p.Population);
        }
        // Armies are created last because they start at the capital cities chosen above.
        InitializeArmies(world);
    }

    /// <summary>
    /// Sets the country's province populations to a total. One mode handles locked or capped
    /// provinces; the other is a plain proportional split with a per-province floor.
    /// </summary>
    internal static void RedistributePopulation(WorldState world, int countryId, long total)
    {
        ProvinceState[] provinces = [.. world.Provinces.Where(p => p.CountryId == countryId)];
        if (provinces.Length == 0) return;
        // When a province is locked, locked provinces keep their value and the rest share what
        // remains in proportion, each cut to its maximum. Any excess removed by a cap is not
        // handed to other provinces.
        if (provinces.Any(p => p.PopulationLocked || p.MaximumPopulation > 0L))
        {
            long lockedTotal = provinces.Where(p => p.PopulationLocked).Sum(p => p.Population);
            long remainingTotal = Math.Max(0, total - lockedTotal);
            ProvinceState[] automatic = [.. provinces.Where(p => !p.PopulationLocked)];
            // The floor of 1 avoids dividing by zero; if every automatic province is at 0, each
            // stays at 0.
            double automaticTotal = Math.Max(1, automatic.Sum(p => p.Population));
            foreach (ProvinceState province in automatic)
            {
                // Example: total 10000 with 2000 locked leaves 8000, and automatic provinces of
                // 3000 and 1000 become 6000 and 2000 before caps.
                long value = (long)Math.Round(remainingTotal * (province.Population / automaticTotal));
                province.Population = Math.Max(0, province.MaximumPopulation > 0L ? Math.Min(value, province.MaximumPopulation) : value);
            }
            foreach (ProvinceState province in provinces)
                world.Cities.First(city => city.Id == province.CityId).Population = Math.Max(50, province.Population / 6);
            return;
        }
        // The plain split always sums to the larger of total and 100 per province, because the
        // last province takes whatever remains.
        long original = Math.Max(1, provinces.Sum(p => p.Population));
        long remaining = Math.Max(provinces.Length * 100L, total);
        for (int i = 0; i < provinces.Length; i++)
        {
            // The upper clamp reserves 100 for each province still to come. Example: provinces
            // 600/300/100 with total 2000 become 1200 (clamp 100..1800), then 600 (clamp
            // 100..700), then the remaining 200.
            long value = i == provinces.Length - 1 ? remaining : Math.Clamp((long)Math.Round(total * (double)provinces[i].Population / original), 100L, remaining - ((provinces.Length - i - 1) * 100L));
            provinces[i].Population = value;
            world.Cities.First(city => city.Id == provinces[i].CityId).Population = Math.Max(50, value / 6);
            remaining -= value;
        }
    }

    /// <summary>
    /// Lazy iterator that calls Graph on every enumeration. On the grid it yields left, right, up,
    /// down and skips sides beyond the map edge.
    /// </summary>
    internal static IEnumerable<int> Neighbors(WorldState world, int index)
    {
        FantasyMapGraph? graph = Graph(world);
        if (graph != null)
        {
            foreach (int neighbor in graph.Neighbors[index]) yield return neighbor;
            yield break;
        }
        int x = index % world.Width, y = index / world.Width;
        if (x > 0) yield return index - 1;
        if (x < world.Width - 1) yield return index + 1;
        if (y > 0) yield return index - world.Width;
        if (y < world.Height - 1) yield return index + world.Width;
    }

    /// <summary>
    /// An active query index supplies adjacency when one exists; otherwise the cached build below
    /// is used.
    /// </summary>
    internal static Dictionary<int, HashSet<int>> ProvinceAdjacency(WorldState world) =>
        WorldQueryIndex.Active(world)?.Adjacency ?? CachedProvinceAdjacency(world);

    /// <summary>
    /// Every province gets a key even with no neighbours. Any positive id in ProvinceIds must
    /// belong to a province in Provinces, or the indexer throws.
    /// </summary>
    private static Dictionary<int, HashSet<int>> BuildProvinceAdjacency(WorldState world)
    {
        var graph = world.Provinces.ToDictionary(p => p.Id, _ => new HashSet<int>());
        for (int cell = 0; cell < world.Cells.Length; cell++)
        {
            int provinceId = world.ProvinceIds[cell];
            if (provinceId <= 0) continue;
            foreach (int next in Neighbors(world, cell))
            {
                int otherId = world.ProvinceIds[next];
                if (otherId > 0 && otherId != provinceId) graph[provinceId].Add(otherId);
            }
        }
        return graph;
    }

    /// <summary>
    /// Chooses the province seeds for one component by farthest-point sampling, with a small bonus
    /// for population.
    /// </summary>
    private static List<int> SelectProvinceSeeds(WorldState world, List<int> component, int? preferred)
    {
        // On a 96x96 map the area is 9216, so shapeFactor is 4 and there is one province per 64
        // cells; a 130-cell component gets ceil(130/64) = 3 seeds. Areas above 36864 stay at 256
        // cells per province.
        double shapeFactor = Math.Min(world.Width * world.Height, 36864) / 2304d;
        int target = Math.Max(1, (int)Math.Ceiling(component.Count / (16d * shapeFactor)));
        var seeds = new List<int>(target);
        // The preferred cell, or else the most populous cell (the first such in component order),
        // is always the first seed.
        if (preferred is int value && component.Contains(value)) seeds.Add(value);
        else seeds.Add(component.MaxBy(c => CellPopulation(world, c)));
        while (seeds.Count < target)
        {
            int best = -1; double bestScore = double.NegativeInfinity;
            foreach (int cell in component)
            {
                if (seeds.Contains(cell)) continue;
                int x = cell % world.Width, y = cell / world.Width;
                // The score is the squared distance to the nearest seed, measured on cell-index
                // grid coordinates, plus population/15000. On maps of 2304 cells or more that
                // bonus is at most about one unit, so it mainly breaks near-ties.
                double spread = seeds.Min(seed => Math.Pow(x - (seed % world.Width), 2) + Math.Pow(y - (seed / world.Width), 2)) + (CellPopulation(world, cell) / 15000.0);
                // Because the comparison is strict, the earliest cell in component order wins a
                // tie.
                if (spread <= bestScore) continue;
                best = cell; bestScore = spread;
            }
            // On very small maps the target can exceed the component size (a 10x10 map asks for
            // more seeds than cells), so the loop stops once every cell is a seed.
            if (best < 0) break;
            seeds.Add(best);
        }
        return seeds;
    }

    /// <summary>
    /// Returns a hashed base of 5500..9500, scaled by biome, 1.22 on rivers, and divided by
    /// area/2304, with a floor of 80. Example: a plains river cell with fraction .5 on 96x96 gives
    /// 7500*1.3*1.22/4 = 2973.75, rounded to 2974.
    /// </summary>
    private static long CellPopulation(WorldState world, int cell)
    {
        var biome = (BiomeKind)world.Biomes[cell];
        double soil = biome switch { BiomeKind.Plains => 1.30, BiomeKind.Forest => 1.05, BiomeKind.Wetland => 1.15, BiomeKind.Hills => .82, BiomeKind.Steppe => .76, BiomeKind.Desert => .40, BiomeKind.Mountain => .30, BiomeKind.Snow => .28, _ => .70 };
        double mapScale = world.Width * world.Height / 2304.0;
        return Math.Max(80, (long)Math.Round((5500 + (StableFraction(world.Seed, cell, 7) * 4000)) * soil * (world.Rivers[cell] ? 1.22 : 1) / mapScale));
    }

    /// <summary>
    /// Applies ordered rules where the first match wins: river plains, hills and mountains, forest,
    /// steppe and desert, coast, with the first label again as the fallback. The integer thresholds
    /// mean that for 10 cells, more than 3 must match.
    /// </summary>
    private static string DetermineResource(WorldState world, List<int> cells)
    {
        var counts = new int[Enum.GetValues<BiomeKind>().Length];
        // Biome values index the counts array directly, so every stored biome must fall within the
        // enum's value count.
        foreach (int cell in cells) counts[world.Biomes[cell]]++;
        if (cells.Any(c => world.Rivers[c]) && counts[(int)BiomeKind.Plains] > cells.Count / 3) return "粮食";
        if (counts[(int)BiomeKind.Hills] + counts[(int)BiomeKind.Mountain] > cells.Count / 3) return "矿产";
        if (counts[(int)BiomeKind.Forest] > cells.Count / 3) return "木材";
        if (counts[(int)BiomeKind.Steppe] + counts[(int)BiomeKind.Desert] > cells.Count / 2) return "牧业";
        if (cells.Any(c => Neighbors(world, c).Any(n => world.Cells[n] < 0))) return "渔业";
        return "粮食";
    }

    /// <summary>
    /// Creates one army per living country whose capital city exists, numbered from 1, at the
    /// capital province. Example: military 20 and population 500000 give 560 + 200 = 760 strength.
    /// </summary>
    private static void InitializeArmies(WorldState world)
    {
        world.Armies = [];
        foreach (CountryState country in world.Countries.Where(c => c.IsAlive))
        {
            CityState? capital = world.Cities.FirstOrDefault(c => c.Id == country.CapitalCityId);
            if (capital == null) continue;
            world.Armies.Add(new FieldArmyState
            {
                Id = world.Armies.Count + 1,
                CountryId = country.Id,
                CurrentProvinceId = capital.ProvinceId,
                HomeProvinceId = capital.ProvinceId,
                Strength = Math.Max(400, country.Military * 28.0 + (country.Population / 2500.0))
            });
        }
        // The campaign engine runs only after every base army is in place.
        CampaignEngine.ExpandArmies(world);
        CampaignEngine.InitializeProvincialForces(world);
    }

    /// <summary>
    /// A province and its city share the same prefix and suffix, because both are named from the
    /// province id. The appended id keeps names distinct.
    /// </summary>
    private static string NameFor(int seed, int id, bool city) =>
        CityPrefixes[(int)(StableFraction(seed, id, 307) * CityPrefixes.Length)] +
        CitySuffixes[(int)(StableFraction(seed, id, 311) * CitySuffixes.Length)] +
        (city ? "城" : "省") + id;

    /// <summary>
    /// Value noise: corner hashes are mapped to [-1, 1] and blended bilinearly with smoothed
    /// weights, so the result stays within [-1, 1].
    /// </summary>
    private static double Noise(int seed, double x, double y)
    {
        int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
        double xf = x - xi, yf = y - yi;
        // Smoothstep 3t² - 2t³ flattens the blend near lattice lines; t = .25 becomes .15625.
        xf = xf * xf * (3 - (2 * xf)); yf = yf * yf * (3 - (2 * yf));
        double a = (StableFraction(seed, xi, yi) * 2) - 1;
        double b = (StableFraction(seed, xi + 1, yi) * 2) - 1;
        double c = (StableFraction(seed, xi, yi + 1) * 2) - 1;
        double d = (StableFraction(seed, xi + 1, yi + 1) * 2) - 1;
        return ((a + ((b - a) * xf)) * (1 - yf)) + ((c + ((d - c) * xf)) * yf);
    }


    private static double StableFraction(int seed, int x, int y)
    {
        // A stable integer hash keeps each map independent of future formatting or platform changes.
        uint value = (uint)(seed ^ (x * unchecked((int)0x9E3779B9)) ^ (y * unchecked((int)0x85EBCA6B)));
        value = unchecked((value ^ (value >> 16)) * 0x7FEB352D);
        value = unchecked((value ^ (value >> 15)) * 0x846CA68B);
        value = value ^ (value >> 16);
        // Dividing by the largest uint maps the hash into [0, 1], with both ends included.
        return value / 4294967295d;
    }

    internal static void EnsureEcologyMetadata(WorldState world)
    {
        // Runs only when ecology has never been computed, and keeps authored biomes where they map
        // to an ecology.
        if (world.EcologyVersion == 0) ClassifyEcology(world, preserveAuthored: true);
    }

    /// <summary>
    /// Recomputes landform, ecology and snow per land cell from elevation, smoothed moisture and
    /// temperature. Water cells keep the zeroed defaults of the new arrays.
    /// </summary>
    internal static void ClassifyEcology(WorldState world, bool preserveAuthored)
    {
        if (world.Cells == null || world.Elevation == null || world.Temperature == null || world.Moisture == null)
            throw new InvalidDataException("地图生态所需的高程与气候数据不完整。");
        int size = world.Cells.Length;
        if (world.Elevation.Length != size || world.Temperature.Length != size || world.Moisture.Length != size)
            throw new InvalidDataException("地图生态所需的高程与气候数据不完整。");
        world.Landforms = new int[size];
        world.EcoBiomes = new int[size];
        world.SnowCover = new bool[size];
        for (int i = 0; i < size; i++)
        {
            if (world.Cells[i] < 0) continue;
            int height = world.Elevation[i], temperature = world.Temperature[i];
            // The landform cutoffs of 81 and 69 match the Mountain and Hills cutoffs in
            // FinalizeTerrain.
            world.Landforms[i] = height >= 81 ? 3 : height >= 69 ? 2 : 1;
            // The cell's own moisture counts twice, then is averaged with its land neighbours: own
            // 40 with neighbours 60 and 70 gives (80+60+70)/4 = 52.5.
            double localMoisture = world.Moisture[i] * 2d;
            int samples = 2;
            foreach (int neighbor in Neighbors(world, i))
            {
                if (world.Cells[neighbor] < 0) continue;
                localMoisture += world.Moisture[neighbor];
                samples++;
            }
            localMoisture /= samples;
            if (world.Rivers != null && i < world.Rivers.Length && world.Rivers[i])
            {
                double flow = world.RiverFlow != null && i < world.RiverFlow.Length ? world.RiverFlow[i] : RiverThreshold(world);
                // River cells gain 8 to 20 moisture. Flow equal to the threshold adds 8, four
                // times the threshold adds 16, and missing flow data counts as the threshold.
                localMoisture += Math.Clamp(Math.Sqrt(flow / RiverThreshold(world)) * 8d, 8d, 20d);
            }
            EcologyKind naturalClimate = ClimateEcology(temperature, localMoisture, height);
            var naturalBiome = (BiomeKind)(world.Biomes != null && i < world.Biomes.Length ? world.Biomes[i] : (int)BiomeKind.Plains);
            // Authored plains, forest, desert, steppe and wetland override climate. Hills,
            // mountains, snow and other biomes keep the climate result.
            if (preserveAuthored)
                naturalClimate = naturalBiome switch
                {
                    BiomeKind.Plains => EcologyKind.Grassland,
                    BiomeKind.Forest => ForestEcology(temperature),
                    BiomeKind.Desert => temperature >= 54 ? EcologyKind.Desert : EcologyKind.ColdDesert,
                    BiomeKind.Steppe => EcologyKind.Steppe,
                    BiomeKind.Wetland => EcologyKind.Wetland,
                    _ => naturalClimate
                };
            world.EcoBiomes[i] = (int)naturalClimate;
            // Snow appears at temperature 19 or below, and also on authored snow when authored
            // biomes are preserved.
            world.SnowCover[i] = temperature <= 19 || (preserveAuthored && naturalBiome == BiomeKind.Snow);
        }
        world.EcologyVersion = 1;
    }

    /// <summary>
    /// Forest type follows temperature: up to 43 boreal, up to 71 temperate, above that tropical.
    /// </summary>
    private static EcologyKind ForestEcology(int temperature) =>
        temperature <= 43 ? EcologyKind.BorealForest :
        temperature <= 71 ? EcologyKind.TemperateForest : EcologyKind.TropicalForest;

    /// <summary>
    /// Ordered checks where the first match wins. Cold cells and dry-ish cool cells (12..27 with
    /// moisture 25..55) are both tundra; for example, temperature 60 with moisture 30 gives steppe.
    /// </summary>
    private static EcologyKind ClimateEcology(int temperature, double moisture, int height)
    {
        if (temperature <= 11)
            return EcologyKind.Tundra;
        if (moisture >= 78 && height < 59 && temperature > 27)
            return EcologyKind.Wetland;
        if (moisture < 25)
            return temperature < 54 ? EcologyKind.ColdDesert : EcologyKind.Desert;

        if (moisture >= 56)
            return ForestEcology(temperature);
        if (temperature <= 27)
            return EcologyKind.Tundra;
        return moisture < 40 ? EcologyKind.Steppe : EcologyKind.Grassland;
    }

    /// <summary>
    /// Returns null unless MapGeometryVersion is 1, which sends every caller to the grid fallback.
    /// The unlocked fast path trusts the world's own entry only if seed and size still match.
    /// </summary>
    internal static FantasyMapGraph? Graph(WorldState world)
    {
        if (world.MapGeometryVersion != 1) return null;
        if (WorldGraphs.TryGetValue(world, out CachedGraph? cached) && cached.Seed == world.Seed && cached.Width == world.Width && cached.Height == world.Height)
            return cached.Geometry;
        lock (GraphLock)
        {
            var key = (world.Seed, world.Width, world.Height);
            // A missing or collected shared graph is rebuilt under the lock, so concurrent callers
            // with the same key end up with one instance.
            if (!SharedGraphs.TryGetValue(key, out WeakReference<FantasyMapGraph>? sharedReference) || !sharedReference.TryGetTarget(out FantasyMapGraph? geometry))
            {
                geometry = new FantasyMapGraph(world.Seed, world.Width, world.Height);
                // Pruning runs only once the table holds 64 entries, and removes only references
                // whose graph has been collected.
                if (SharedGraphs.Count >= 64)
                    foreach (var dead in SharedGraphs.Where(entry => !entry.Value.TryGetTarget(out _)).Select(entry => entry.Key).ToArray()) SharedGraphs.Remove(dead);
                SharedGraphs[key] = new(geometry);
            }
            // ConditionalWeakTable.Add throws on an existing key, so the old binding is removed
            // first.
            WorldGraphs.Remove(world);
            WorldGraphs.Add(world, new CachedGraph(world.Seed, world.Width, world.Height, geometry));
            return geometry;
        }
    }

    /// <summary>
    /// Without a graph, a cell's centre is its grid square plus half a unit.
    /// </summary>
    internal static double CellCenterX(WorldState world, int cell) => Graph(world)?.CentersX[cell] ?? cell % world.Width + 0.5;
    internal static double CellCenterY(WorldState world, int cell) => Graph(world)?.CentersY[cell] ?? cell / world.Width + 0.5;
    /// <summary>
    /// Maps a point to a cell. On the grid it clamps into the map. With a graph it asks a coastline
    /// built from the current water layout.
    /// </summary>
    internal static int CellAt(WorldState world, double x, double y)
    {
        FantasyMapGraph? graph = Graph(world);
        if (graph == null) return Math.Clamp((int)y, 0, world.Height - 1) * world.Width + Math.Clamp((int)x, 0, world.Width - 1);
        // In-place edits to the same Cells or WaterBodyIds arrays are noticed only after
        // CoastlineVersion changes or InvalidateGeometry drops the entry.
        if (!WorldCoastlines.TryGetValue(world, out CachedCoastline? coastline) || coastline.Geometry != graph || coastline.Cells != world.Cells || coastline.Version != world.CoastlineVersion || coastline.WaterBodies != world.WaterBodyIds)
        {
            lock (GraphLock)
            {
                WorldCoastlines.Remove(world);
                coastline = new CachedCoastline(graph, world.Cells, world.CoastlineVersion, world.WaterBodyIds, new FantasyMapCoastline(graph, world.Cells, world.Seed, world.CoastlineVersion, world.WaterBodyIds));
                WorldCoastlines.Add(world, coastline);
            }
        }
        return coastline.Coastline.CellAt(x, y);
    }

    internal static void InvalidateGeometry(WorldState world)
    {
        // Drops only the coastline; the graph depends on seed and size alone and stays cached.
        lock (GraphLock) WorldCoastlines.Remove(world);
    }

    internal static double SampleTerrainNoise(int seed, double x, double y) => Noise(seed, x, y);

    /// <summary>
    /// The order of steps matters: clamp, flood water bodies, drain, optionally add pit lakes and
    /// redo both, settle water heights, level lakes, compute rivers, then biomes and ecology.
    /// Rivers and biomes read the final elevations.
    /// </summary>
    internal static void FinalizeTerrain(WorldState world, bool preserveBiomes = false, bool allowLakes = true, bool preserveRelief = false)
    {
        int size = world.Cells.Length;
        // checked makes an oversized Width*Height throw instead of wrapping to a small size.
        if (size != checked(world.Width * world.Height) || world.Elevation.Length != size || world.Moisture.Length != size || world.Temperature.Length != size)
            throw new InvalidDataException("地形、气候与地图尺寸不一致。");

        for (int cell = 0; cell < size; cell++)
        {
            // Land is clamped to 50..100 and water to 0..100.
            world.Elevation[cell] = Math.Clamp(world.Elevation[cell], world.Cells[cell] >= 0 ? SeaLevel : 0, 100);
            world.Moisture[cell] = Math.Clamp(world.Moisture[cell], 0, 100);
            world.Temperature[cell] = Math.Clamp(world.Temperature[cell], 0, 100);
        }

        ClassifyWaterBodies(world);
        Drainage drainage = BuildDrainage(world);
        // Promote only deep, connected ordinary cells to lakes, then rebuild water bodies and drainage.
        if (allowLakes)
        {
            AddDepressionLakes(world, drainage.Filled);
            // New lake cells change the water layout, so water bodies and drainage must be rebuilt
            // before anything reads them.
            ClassifyWaterBodies(world);
            drainage = BuildDrainage(world);
        }
        // Without preserveRelief, every land and lake cell is raised to the floor of its filled
        // height, which fills pits. The 1e-7 keeps a value a hair under an integer from dropping a
        // level. Ocean cells are left as they are.
        if (preserveRelief) CarveAuthoredSpillPaths(world, drainage.Downstream);
        else
            for (int cell = 0; cell < size; cell++)
            {
                if (world.WaterBodyIds[cell] == 0) continue;
                double filled = double.IsFinite(drainage.Filled[cell]) ? drainage.Filled[cell] : world.Elevation[cell];
                world.Elevation[cell] = Math.Clamp((int)Math.Floor(filled + 1e-7), world.Cells[cell] >= 0 ? SeaLevel : 0, 100);
            }
        // One observable lake has one level.
        foreach (LakeState lake in world.Lakes)
        {
            // Each lake takes the highest elevation among its cells as its surface.
            int surface = lake.Cells.Max(c => world.Elevation[c]);
            lake.SurfaceElevation = surface;
            foreach (int cell in lake.Cells) world.Elevation[cell] = surface;
        }
        world.RiverDownstream = drainage.Downstream;
        // AccumulateFlow can write -1 into RiverDownstream, because it writes through the same
        // array, so the assignment above must come first.
        world.RiverFlow = AccumulateFlow(world, deriveLakeClimate: true);
        world.Rivers = new bool[size];
        double threshold = RiverThreshold(world);
        for (int cell = 0; cell < size; cell++)
            world.Rivers[cell] = world.Cells[cell] >= 0 && world.RiverDownstream[cell] >= 0 && world.RiverFlow[cell] >= threshold;

        // The old biomes are kept only when preserving and the array already has the right size.
        if (!preserveBiomes || world.Biomes.Length != size) world.Biomes = new int[size];
        for (int cell = 0; cell < size; cell++)
        {
            if (world.Cells[cell] < 0) { world.Biomes[cell] = (int)BiomeKind.Ocean; continue; }
            if (preserveBiomes) continue;
            int moisture = world.Moisture[cell] + (world.Rivers[cell] ? 15 : 0);
            // Checks run in order: mountain 81+, snow at 19 or below, hills 69+, wetland, desert,
            // steppe, forest, plains. Example: elevation 60, temperature 50, moisture 20 is not
            // desert because it is below 54, so it becomes steppe. Rivers add 15 moisture first.
            world.Biomes[cell] = world.Elevation[cell] >= 81 ? (int)BiomeKind.Mountain :
                world.Temperature[cell] <= 19 ? (int)BiomeKind.Snow : world.Elevation[cell] >= 69 ? (int)BiomeKind.Hills :
                moisture >= 78 && world.Elevation[cell] < 57 ? (int)BiomeKind.Wetland : moisture < 25 && world.Temperature[cell] >= 54 ? (int)BiomeKind.Desert :
                moisture < 40 ? (int)BiomeKind.Steppe : moisture >= 59 ? (int)BiomeKind.Forest : (int)BiomeKind.Plains;
        }
        ClassifyEcology(world, preserveAuthored: preserveBiomes);
        world.GeographyVersion = 1;
    }

    /// <summary>
    /// Keeps authored relief while settling water along drainage. Each lake collapses to its first
    /// cell, and the collapsed cells are walked from sources to sinks so each downstream surface is
    /// lowered to the lowest surface feeding it.
    /// </summary>
    private static void CarveAuthoredSpillPaths(WorldState world, int[] downstream)
    {
        int n = world.Cells.Length;
        var parent = Enumerable.Range(0, n).ToArray();
        var surface = (int[])world.Elevation.Clone();
        var lakeDownstream = Enumerable.Repeat(-1, n).ToArray();
        var spillSource = new int[n];
        var movedStart = Enumerable.Repeat(-1, n).ToArray();
        foreach (LakeState lake in world.Lakes)
        {
            int root = lake.Cells[0];
            surface[root] = lake.SurfaceElevation;
            foreach (int cell in lake.Cells)
            {
                parent[cell] = root;
                int next = downstream[cell];
                // When several lake cells drain out of the lake, the last one in list order
                // becomes the spill source.
                if (next >= 0 && world.WaterBodyIds[next] != lake.Id)
                {
                    spillSource[root] = cell;
                    lakeDownstream[root] = next;
                }
            }
        }

        // Land and ocean cells use their own downstream link, and every target is then redirected
        // to its lake representative.
        for (int cell = 0; cell < n; cell++)
            if (parent[cell] == cell)
            {
                if (world.WaterBodyIds[cell] <= 0) lakeDownstream[cell] = downstream[cell];
                if (lakeDownstream[cell] >= 0) lakeDownstream[cell] = parent[lakeDownstream[cell]];
            }
        var queue = new Queue<int>();
        var indegree = new int[n];
        // Kahn's order: a cell is processed once all cells feeding it are done, and anything in a
        // cycle is never processed.
        foreach (int next in lakeDownstream) if (next >= 0) indegree[next]++;
        for (int cell = 0; cell < n; cell++) if (parent[cell] == cell && indegree[cell] == 0) queue.Enqueue(cell);
        while (queue.TryDequeue(out int cell))
        {
            int next = lakeDownstream[cell];
            if (next < 0) continue;
            // A path that would carry a surface below sea level onto land is cut at the spill cell
            // instead of lowering that land.
            if (world.Cells[next] >= 0 && surface[cell] < SeaLevel)
            {
                int source = spillSource[cell];
                if (source >= 0) downstream[source] = -1;
            }
            else surface[next] = Math.Min(surface[next], surface[cell]);
            if (--indegree[next] == 0) queue.Enqueue(next);
        }
        // Land and lake cells take their representative's settled surface; ocean cells keep their
        // elevation.
        for (int cell = 0; cell < n; cell++)
            if (world.WaterBodyIds[cell] != 0) world.Elevation[cell] = surface[parent[cell]];
    }

    /// <summary>
    /// Fills derived water data missing from a loaded world without changing elevation. Flow here
    /// does not apply lake evaporation, so no outlet is cut.
    /// </summary>
    internal static void EnsureGeographyMetadata(WorldState world)
    {
        int size = world.Cells.Length;
        if (world.WaterBodyIds == null || world.WaterBodyIds.Length != size || world.Lakes == null || world.GeographyVersion < 1)
            ClassifyWaterBodies(world);
        if (world.RiverFlow == null || world.RiverFlow.Length != size || world.GeographyVersion < 1)
            world.RiverFlow = AccumulateFlow(world, deriveLakeClimate: false);
        UpdateLakeOutlets(world);
        EnsureEcologyMetadata(world);
        world.GeographyVersion = 1;
    }

    /// <summary>
    /// 96x96 = 9216 cells gives a threshold of 15; 48x48 gives 3.75, which is raised to the floor
    /// of 4.
    /// </summary>
    private static double RiverThreshold(WorldState world) => Math.Max(4.0, 15.0 * world.Cells.Length / 9216.0);

    /// <summary>
    /// Water components touching the map edge get id 0 (ocean); enclosed ones get lake ids 1, 2, …
    /// matching Lakes[id - 1]. Land stays -1.
    /// </summary>
    private static void ClassifyWaterBodies(WorldState world)
    {
        int size = world.Cells.Length;
        world.WaterBodyIds = Enumerable.Repeat(-1, size).ToArray();
        world.Lakes = [];
        var seen = new bool[size];
        for (int start = 0; start < size; start++)
        {
            if (seen[start] || world.Cells[start] >= 0) continue;
            var queue = new Queue<int>(); var cells = new List<int>(); bool border = false;
            seen[start] = true; queue.Enqueue(start);
            while (queue.TryDequeue(out int cell))
            {
                cells.Add(cell);
                int x = cell % world.Width, y = cell / world.Width;
                // The border test uses cell-index grid coordinates, even when neighbours come from
                // the graph.
                border |= x == 0 || y == 0 || x == world.Width - 1 || y == world.Height - 1;
                foreach (int next in Neighbors(world, cell)) if (!seen[next] && world.Cells[next] < 0) { seen[next] = true; queue.Enqueue(next); }
            }
            int id = border ? 0 : world.Lakes.Count + 1;
            foreach (int cell in cells) world.WaterBodyIds[cell] = id;
            if (!border) world.Lakes.Add(new LakeState
            {
                Id = id,
                Cells = cells,
                SurfaceElevation = cells.Max(c => world.Elevation.Length == size ? world.Elevation[c] : 49)
            });
        }
    }

    /// <summary>
    /// Priority flood: cells are reached in rising filled height, each links to the cell that
    /// reached it, and filled never falls going upstream. As a result every reached cell has a path
    /// to a terminal.
    /// </summary>
    private static Drainage BuildDrainage(WorldState world)
    {
        int n = world.Cells.Length;
        var filled = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
        var downstream = Enumerable.Repeat(-1, n).ToArray();
        var visited = new bool[n]; var overflowed = new bool[world.Lakes.Count + 1];
        var queue = new PriorityQueue<int, (double Height, int Cell)>();
        // Every ocean and every map-edge cell is a terminal basin.
        for (int cell = 0; cell < n; cell++)
        {
            int x = cell % world.Width, y = cell / world.Width;
            // Edge land cells are terminals too, so they keep downstream -1.
            if (world.WaterBodyIds[cell] == 0 || x == 0 || y == 0 || x == world.Width - 1 || y == world.Height - 1)
            { visited[cell] = true; filled[cell] = world.Elevation[cell]; queue.Enqueue(cell, (filled[cell], cell)); }
        }
        while (queue.TryDequeue(out int cell, out _))
        {
            foreach (int next in Neighbors(world, cell))
            {
                if (visited[next]) continue;
                int bodyId = world.WaterBodyIds[next];
                // A lake is flooded whole on first contact and only once. Its cells link back
                // toward the entry cell, so all of its water leaves there.
                if (bodyId > 0 && !overflowed[bodyId])
                {
                    overflowed[bodyId] = true;
                    // A filled lake has one spillway level; its outlet is the lowest boundary
                    // to the basin that first caused this lake to overflow.
                    double level = Math.Max(world.Lakes[bodyId - 1].SurfaceElevation, filled[cell] + DrainageStep(world, next, cell));
                    var lakeQueue = new Queue<int>(); visited[next] = true; downstream[next] = cell; filled[next] = level; lakeQueue.Enqueue(next);
                    while (lakeQueue.TryDequeue(out int lakeCell))
                    {
                        // Lake cells join the main queue so the flood can continue past the lake.
                        queue.Enqueue(lakeCell, (filled[lakeCell], lakeCell));
                        foreach (int lakeNext in Neighbors(world, lakeCell))
                            if (!visited[lakeNext] && world.WaterBodyIds[lakeNext] == bodyId)
                            {
                                visited[lakeNext] = true; downstream[lakeNext] = lakeCell;
                                filled[lakeNext] = filled[lakeCell] + DrainageStep(world, lakeNext, lakeCell);
                                lakeQueue.Enqueue(lakeNext);
                            }
                    }
                    continue;
                }
                visited[next] = true; downstream[next] = cell;
                // Monotone epsilon keeps plateaus and ties flowing without changing terrain.
                filled[next] = Math.Max(world.Elevation[next], filled[cell] + DrainageStep(world, next, cell));
                queue.Enqueue(next, (filled[next], next));
            }
        }
        return new Drainage(filled, downstream);
    }

    /// <summary>
    /// Each step is between 1e-5 and 5e-5, hashed per ordered cell pair, so ties break reproducibly
    /// but differ between seeds.
    /// </summary>
    private static double DrainageStep(WorldState world, int from, int to) =>
        1e-5 * (1 + (StableFraction(world.Seed ^ 0x617AC3, from, to) * 4));

    /// <summary>
    /// Turns pits that are at least 2 deep into lakes. A pit must be a fenced size, have a surface
    /// of 53..78, and not touch water; deeper and larger pits are taken first within a budget.
    /// </summary>
    private static void AddDepressionLakes(WorldState world, double[] filled)
    {
        int n = world.Cells.Length;
        var seen = new bool[n];
        var candidates = new List<(List<int> Cells, int Surface, double Depth)>();
        int landCount = world.Cells.Count(c => c >= 0);
        for (int start = 0; start < n; start++)
        {
            if (seen[start] || world.Cells[start] < 0 || filled[start] - world.Elevation[start] < 2) continue;
            var component = new List<int>(); var queue = new Queue<int>();
            seen[start] = true; queue.Enqueue(start);
            while (queue.TryDequeue(out int cell))
            {
                component.Add(cell);
                foreach (int next in Neighbors(world, cell))
                    if (!seen[next] && world.Cells[next] >= 0 && filled[next] - world.Elevation[next] >= 2)
                    { seen[next] = true; queue.Enqueue(next); }
            }
            int surface = (int)Math.Floor(component.Min(c => filled[c]));
            // On 9216 cells the size range is 3..57 cells.
            if (component.Count >= Math.Max(3, n / 12000) && component.Count <= Math.Max(12, n / 160) &&
                surface >= 53 && surface <= 78 &&
                !component.Any(c => Neighbors(world, c).Any(next => world.Cells[next] < 0)))
                candidates.Add((component, surface, component.Average(c => filled[c] - world.Elevation[c])));
        }
        // At most 2.5% of an interior map becomes enclosed water, and the largest pits win.
        int lakeCellBudget = (int)(landCount * 0.025);
        // Candidates are ranked by depth times the square root of size, with ties going to the
        // lower first cell. A candidate larger than the remaining budget is skipped, and smaller
        // ones can still use the budget.
        foreach (var lake in candidates.OrderByDescending(c => c.Depth * Math.Sqrt(c.Cells.Count)).ThenBy(c => c.Cells[0]))
        {
            if (lake.Cells.Count > lakeCellBudget) continue;
            // Writing -1 into Cells also removes any owner id from these cells.
            foreach (int cell in lake.Cells) { world.Cells[cell] = -1; world.Elevation[cell] = lake.Surface; }
            lakeCellBudget -= lake.Cells.Count;
        }
    }

    /// <summary>
    /// Sums runoff down RiverDownstream in topological order and records lake inflow and
    /// evaporation. With deriveLakeClimate, water leaving a lake loses evaporation, and weak
    /// outlets are cut in place in RiverDownstream.
    /// </summary>
    private static double[] AccumulateFlow(WorldState world, bool deriveLakeClimate)
    {
        int n = world.Cells.Length;
        var flow = new double[n]; var indegree = new int[n];
        int[] outgoing = world.RiverDownstream ?? [];
        // If the downstream array is missing or the wrong size, there are no links and each cell
        // keeps only its own runoff.
        bool hasOutgoing = outgoing.Length == n;
        foreach (LakeState lake in world.Lakes)
        {
            lake.Inflow = 0;
            // Evaporation per cell rises with temperature and falls with moisture; missing climate
            // data counts as 50.
            lake.Evaporation = lake.Cells.Sum(c => (0.18 + (ReadClimate(world.Temperature, c, 50) * 0.006)) * (1 - (ReadClimate(world.Moisture, c, 50) * 0.005)));
        }
        for (int cell = 0; cell < n; cell++)
        {
            // Ocean adds no runoff; land adds .35 and lake cells .15, plus moisture/100. Land at
            // moisture 60 gives 0.95.
            flow[cell] = world.WaterBodyIds[cell] == 0 ? 0 : (world.Cells[cell] >= 0 ? .35 : .15) + (ReadClimate(world.Moisture, cell, 50) / 100.0);
            int next = hasOutgoing ? outgoing[cell] : -1;
            if (next >= 0 && next < n && next != cell) indegree[next]++;
        }
        var queue = new Queue<int>();
        // Cells in a link cycle never reach indegree zero and pass nothing on.
        for (int cell = 0; cell < n; cell++) if (indegree[cell] == 0) queue.Enqueue(cell);
        while (queue.TryDequeue(out int cell))
        {
            int next = hasOutgoing ? outgoing[cell] : -1;
            if (next < 0) continue;
            if (next >= n || next == cell) continue;
            int bodyA = world.WaterBodyIds[cell], bodyB = world.WaterBodyIds[next];
            // Only land cells draining into a lake count as inflow.
            if (bodyA < 0 && bodyB > 0) world.Lakes[bodyB - 1].Inflow += flow[cell];
            if (deriveLakeClimate && bodyA > 0 && bodyB != bodyA)
            {
                // Continuous hydrology now crosses simulated lake basins. Real inflow supplies the
                // measured evaporative deficit; the lake contributes only its outgoing residual.
                LakeState lake = world.Lakes[bodyA - 1];
                // Example with threshold 15 and evaporation 3: a flow of 20 leaves 17, which
                // passes; a flow of 10 leaves 7, so the link is cut and nothing passes.
                double residual = Math.Max(0, flow[cell] - lake.Evaporation);
                if (residual < RiverThreshold(world)) { outgoing[cell] = -1; residual = 0; }
                flow[next] += residual;
            }
            else flow[next] += flow[cell];
            if (--indegree[next] == 0) queue.Enqueue(next);
        }
        UpdateLakeOutlets(world);
        return flow;
    }

    /// <summary>
    /// Falls back to the given value when the climate array is shorter than the cell index.
    /// </summary>
    private static int ReadClimate(int[] values, int cell, int fallback) =>
        values.Length > cell ? values[cell] : fallback;

    /// <summary>
    /// A lake's outlet is the cell outside the lake reached from its first cell in list order that
    /// drains out, or -1 if there is none.
    /// </summary>
    private static void UpdateLakeOutlets(WorldState world)
    {
        int n = world.Cells.Length;
        bool hasOutgoing = world.RiverDownstream != null && world.RiverDownstream.Length == n;
        foreach (LakeState lake in world.Lakes)
        {
            lake.OutletCell = -1;
            if (!hasOutgoing) continue;
            foreach (int cell in lake.Cells)
            {
                int next = world.RiverDownstream[cell];
                if (next >= 0 && next < n && world.WaterBodyIds[next] != lake.Id)
                {
                    lake.OutletCell = next;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds water bodies, links and flow without raising terrain, cutting lake outlets or
    /// touching biomes.
    /// </summary>
    internal static void RestoreMissingDrainage(WorldState world)
    {
        ClassifyWaterBodies(world);
        world.RiverDownstream = BuildDrainage(world).Downstream;
        world.RiverFlow = AccumulateFlow(world, deriveLakeClimate: false);
        world.GeographyVersion = 1;
    }

    internal static Dictionary<int, HashSet<int>> CachedProvinceAdjacency(WorldState world)
    {
        // GetOrCreateValue yields an empty cache the first time; its null adjacency forces a
        // build.
        ProvinceGraphCache cache = ProvinceGraphs.GetOrCreateValue(world);
        // The cache counts as current only if seed, size, geometry version, every cell's province
        // id and the province id order all match. Callers share the returned dictionary, so
        // changing it changes the cache.
        bool current = cache.Adjacency != null && cache.Seed == world.Seed && cache.Width == world.Width && cache.Height == world.Height &&
            cache.GeometryVersion == world.MapGeometryVersion && cache.CellCount == world.Cells.Length &&
            cache.ProvinceCells.AsSpan().SequenceEqual(world.ProvinceIds) &&
            cache.ProvinceKeys.Length == world.Provinces.Count;
        if (current)
            for (int i = 0; i < cache.ProvinceKeys.Length; i++)
                if (cache.ProvinceKeys[i] != world.Provinces[i].Id) { current = false; break; }
        if (current) return cache.Adjacency!;
        cache.Adjacency = BuildProvinceAdjacency(world);
        cache.Seed = world.Seed; cache.Width = world.Width; cache.Height = world.Height;
        cache.GeometryVersion = world.MapGeometryVersion;
        // Ownership changes invalidate the owned-cell projection too. A new province list
        // with the same cells also forces a rebuild so stale keys cannot survive by count.
        cache.CellCount = world.Cells.Length; cache.ProvinceCells = (int[])world.ProvinceIds.Clone();
        cache.ProvinceKeys = world.Provinces.Select(p => p.Id).ToArray();
        // Counts rebuilds; ProvinceAdjacencyBuildCount reports it, or 0 for a world never cached.
        cache.BuildCount++;
        return cache.Adjacency;
    }

    internal static int ProvinceAdjacencyBuildCount(WorldState world) =>
        ProvinceGraphs.TryGetValue(world, out ProvinceGraphCache? cache) ? cache.BuildCount : 0;

    private sealed class ProvinceGraphCache
    {
        internal int Seed, Width, Height, GeometryVersion, CellCount, BuildCount;
        internal Dictionary<int, HashSet<int>>? Adjacency;
        internal int[] ProvinceCells = [], ProvinceKeys = [];
    }

    /// <summary>
    /// Without preserveLandMask, generation is handed off entirely. Otherwise the existing land
    /// mask is kept, and elevation and climate come from a procedural score field. Returns the land
    /// cell indices.
    /// </summary>
    internal static IReadOnlyList<int> PopulateTerrain(WorldState world, bool preserveLandMask, string? terrainTemplate = null)
    {
        if (!preserveLandMask)
            return FantasyMapTerrainGenerator.Populate(world, terrainTemplate);
        int size = checked(world.Width * world.Height);
        world.Elevation = new int[size]; world.Temperature = new int[size]; world.Moisture = new int[size]; world.Biomes = new int[size];
        // Every feature below comes from this one seeded sequence, so adding or reordering a draw
        // changes all later features.
        var random = new Random(world.Seed ^ 0x539C85);
        var continents = CreateLandmasses(random);
        var seaCuts = new List<SeaCut>();
        // The bound draws again on every check: the first check always passes and the second
        // passes half the time. That gives one or two cuts, and the bound itself uses two or three
        // draws.
        for (int i = 0; i < 1 + random.Next(2); i++)
            seaCuts.Add(new SeaCut(random.Next(2) == 0, 0.30 + (random.NextDouble() * 0.40), 0.016 + (random.NextDouble() * 0.018), 0.025 + (random.NextDouble() * 0.04), random.NextDouble() * Math.PI * 2));
        var islands = new List<Island>(); var bights = new List<Bight>();
        var mountains = new List<TerrainRange>(); var plains = new List<TerrainRange>();
        foreach (Landmass continent in continents)
        {
            // Deep, separate bays make a connected mass read as a continent with gulfs rather
            // than a circle with only a shallow outer notch.
            for (int i = 0; i < 4; i++)
            {
                double angle = random.NextDouble() * Math.PI * 2;
                // Four bays per continent, each centred at 80% of its radius in a random
                // direction.
                bights.Add(new Bight(
                    continent.X + (Math.Cos(angle) * continent.RadiusX * .80),
                    continent.Y + (Math.Sin(angle) * continent.RadiusY * .80),
                    0.023 + (random.NextDouble() * 0.040), 0.023 + (random.NextDouble() * 0.045), 0.12 + (random.NextDouble() * 0.15)));
            }
            // Real archipelagoes are curved, overlapping chains rather than random dots. Keep them
            // just outside a coast.
            double chainAngle = random.NextDouble() * Math.PI * 2;
            double chainCos = Math.Cos(chainAngle), chainSin = Math.Sin(chainAngle);
            for (int i = 0; i < 9; i++)
            {
                // Nine islands: each is offset across the chain by -.144..+.144 and placed
                // 1.05..1.70 radii out along the chain direction.
                double arm = (i - 4) * .036, along = 1.05 + (random.NextDouble() * .65);
                islands.Add(new Island(
                    continent.X + (chainCos * continent.RadiusX * along) - (chainSin * arm),
                    continent.Y + (chainSin * continent.RadiusY * along) + (chainCos * arm),
                    0.012 + (random.NextDouble() * 0.014), 0.014 + (random.NextDouble() * .024)));
            }
            // Each continent gets two mountain ranges and one lowland range.
            for (int i = 0; i < 2; i++) mountains.Add(CreateRange(random, continent, .014 + (random.NextDouble() * .012), 29 + (random.NextDouble() * 15)));
            plains.Add(CreateRange(random, continent, 0.023 + (random.NextDouble() * 0.024), 7 + (random.NextDouble() * 7)));
        }
        var scores = new double[size];
        for (int y = 0; y < world.Height; y++)
        {
            for (int x = 0; x < world.Width; x++)
            {
                int cell = y * world.Width + x;
                double u = (x + 0.5) / world.Width, v = (y + 0.5) / world.Height;
                // Two noise octaves warp the sampling point by up to about .078 per axis, which
                // roughens continent outlines.
                double sx = Noise(world.Seed + 701, u * 3.1, v * 3.1) * 0.06 + Noise(world.Seed + 709, u * 9.2, v * 9.2) * 0.018;
                double sy = Noise(world.Seed + 719, u * 3.4, v * 3.4) * 0.06 + Noise(world.Seed + 727, u * 8.7, v * 8.7) * 0.018;
                double score = -1;
                foreach (Landmass continent in continents)
                {
                    double dx = u + sx - continent.X, dy = v + sy - continent.Y;
                    double cos = Math.Cos(continent.Rotation), sin = Math.Sin(continent.Rotation);
                    double rx = (dx * cos + dy * sin) / continent.RadiusX, ry = (-dx * sin + dy * cos) / continent.RadiusY;
                    // The continent score is 1 at the centre, 0 on the rotated ellipse, and
                    // negative beyond; the highest over all continents is kept.
                    score = Math.Max(score, 1 - Math.Sqrt((rx * rx) + (ry * ry)));
                }
                foreach (Island island in islands)
                {
                    double ix = (u - island.X) / island.RadiusX, iy = (v - island.Y) / island.RadiusY;
                    // An island scores .38 at its centre and reaches 0 at about 1.15 radii.
                    score = Math.Max(score, .38 - (Math.Sqrt((ix * ix) + (iy * iy))) * .33);
                }
                score += (Noise(world.Seed, u * 5.2, v * 5.2) * 0.115) // Larger coastal gulfs
                    + (Noise(world.Seed + 113, u * 13.5, v * 13.5) * 0.08) // Medium bays
                    + (Noise(world.Seed + 229, u * 31, v * 31) * 0.035); // Small inlets
                foreach (Bight bight in bights)
                {
                    double bx = (u - bight.X) / bight.RadiusX, by = (v - bight.Y) / bight.RadiusY;
                    score -= bight.Depth * Math.Exp(-((bx * bx) + (by * by)) * .5);
                }
                foreach (SeaCut cut in seaCuts)
                {
                    double along = cut.Vertical ? v : u, across = cut.Vertical ? u : v;
                    // A sea cut follows a wavy line and subtracts up to .32 in a Gaussian band
                    // across it.
                    double center = cut.Position + (Math.Sin((along * 8.1) + cut.Phase) * cut.Bend) + (Math.Sin((along * 22.7) + (cut.Phase * 1.7)) * cut.Bend * .38);
                    double ry = (across - center) / cut.Width;
                    score -= .32 * Math.Exp(-(ry * ry) * .5);
                }
                scores[cell] = score;
            }
        }
        double[] sorted = scores.OrderBy(value => value).ToArray();
        double landFraction = .34 + (random.NextDouble() * .10);
        // Takes the score at the (1 - landFraction) quantile; with 10000 cells and .40, that is
        // sorted index 6000.
        double threshold = sorted[Math.Clamp((int)(size * (1 - landFraction)), 0, size - 1)];
        for (int y = 0; y < world.Height; y++)
        {
            for (int x = 0; x < world.Width; x++)
            {
                int cell = y * world.Width + x;
                double u = (x + .5) / world.Width, v = (y + .5) / world.Height;
                bool borderSea = x == 0 || y == 0 || x == world.Width - 1 || y == world.Height - 1;
                bool land = preserveLandMask ? world.Cells[cell] >= 0 : (!borderSea && scores[cell] >= threshold);
                if (!preserveLandMask) world.Cells[cell] = land ? 0 : -1;
                double shore = Math.Max(0, scores[cell] - threshold);
                // Land sits at 52 plus up to 13 for distance above the threshold plus ±3 noise.
                // Water starts at 49 and falls with how far its score is below the threshold.
                double elevation = land
                    ? 52 + Math.Min(13, shore * 22) + (Noise(world.Seed + 829, u * 20, v * 20) * 3)
                    : 49 + ((scores[cell] - threshold) * 38);
                if (land)
                {
                    double mountain = mountains.Max(range => RangeInfluence(range, u, v, ridge: true));
                    double plain = plains.Max(range => RangeInfluence(range, u, v, ridge: false));
                    // Ridges are damped near coasts (a weight of .12 to 1), and lowland ranges
                    // lower the height.
                    elevation += mountain * Math.Clamp(shore * 9, .12, 1) - plain;
                }
                // Land and water are clamped to opposite sides of SeaLevel, so the mask and
                // elevation agree.
                world.Elevation[cell] = Math.Clamp((int)Math.Round(land ? Math.Max(SeaLevel, elevation) : Math.Min(SeaLevel - 1, elevation)), 0, 100);
                // Temperature is 82 at the middle row and 28.5 at the top and bottom edges, minus
                // .48 per unit above sea level, ±9 noise. Example: middle row at elevation 70
                // gives 72.4 before noise.
                double temperature = 82 - (Math.Abs(v - .5) * 107) - (Math.Max(0, world.Elevation[cell] - SeaLevel) * .48) + (Noise(world.Seed + 337, u * 5, v * 5) * 9);
                world.Temperature[cell] = Math.Clamp((int)Math.Round(temperature), 0, 100);
                double moisture = 47 + (Noise(world.Seed + 449, u * 6, v * 6) * 28) + (Noise(world.Seed + 557, u * 17, v * 17) * 12);
                world.Moisture[cell] = Math.Clamp((int)Math.Round(moisture), 0, 100);
            }
        }
        // Depression lakes are disabled when the land mask is preserved.
        FinalizeTerrain(world, allowLakes: !preserveLandMask);
        return Enumerable.Range(0, size).Where(i => world.Cells[i] >= 0).ToArray();
    }

    private readonly record struct Landmass(double X, double Y, double RadiusX, double RadiusY, double Rotation);
    private readonly record struct Island(double X, double Y, double RadiusX, double RadiusY);
    private readonly record struct Bight(double X, double Y, double RadiusX, double RadiusY, double Depth);
    private readonly record struct SeaCut(bool Vertical, double Position, double Width, double Bend, double Phase);
    private sealed record TerrainRange((double X, double Y)[] Points, double Width, double Height, double Pass);

    /// <summary>
    /// Creates three to five landmasses. The first two are large and placed near .24 and .75 along
    /// one axis; later ones are smaller and scattered. longWest swaps the axes.
    /// </summary>
    private static List<Landmass> CreateLandmasses(Random random)
    {
        int count = 3 + random.Next(3);
        var results = new List<Landmass>();
        bool longWest = random.Next(2) == 0;
        for (int i = 0; i < count; i++)
        {
            bool southern = i >= 2;
            double longitude = southern ? .18 + (random.NextDouble() * .64) : (i == 0 ? .24 : .75) + ((random.NextDouble() - .5) * .18);
            double latitude = southern ? .17 + (random.NextDouble() * .66) : .37 + (random.NextDouble() * .27);
            results.Add(new Landmass(
                longWest ? longitude : latitude, longWest ? latitude : longitude,
                (southern ? .11 : .23) + (random.NextDouble() * .08),
                (southern ? .12 : .26) + (random.NextDouble() * .09),
                random.NextDouble() * Math.PI));
        }
        return results;
    }

    /// <summary>
    /// Builds a seven-point range through a point near the mass centre. Its length is 1..1.6 times
    /// the smaller radius, with a sine wobble plus jitter; the pass sits at .18..0.82 along it.
    /// </summary>
    private static TerrainRange CreateRange(Random random, Landmass mass, double width, double height)
    {
        double angle = random.NextDouble() * Math.PI * 2;
        double span = Math.Min(mass.RadiusX, mass.RadiusY) * (1 + (random.NextDouble() * .6));
        double cx = mass.X + ((random.NextDouble() - .5) * mass.RadiusX * .85), cy = mass.Y + ((random.NextDouble() - .5) * mass.RadiusY * .85);
        var points = new (double X, double Y)[7];
        for (int i = 0; i < points.Length; i++)
        {
            double along = (i / (double)(points.Length - 1)) - .5;
            double across = (Math.Sin(i * 1.1 + angle) * span * .12) + ((random.NextDouble() - .5) * span * .08);
            points[i] = (cx + (Math.Cos(angle) * along * span) - (Math.Sin(angle) * across),
                         cy + (Math.Sin(angle) * along * span) + (Math.Cos(angle) * across));
        }
        return new TerrainRange(points, width, height, .18 + (random.NextDouble() * .64));
    }

    /// <summary>
    /// Finds the squared distance to the nearest segment and the position along the range. Lowlands
    /// return height times a Gaussian falloff; ridges also dip by up to 72% near the pass and add a
    /// narrow peak of up to 6.
    /// </summary>
    private static double RangeInfluence(TerrainRange range, double x, double y, bool ridge)
    {
        double best = double.PositiveInfinity, position = 0;
        for (int i = 1; i < range.Points.Length; i++)
        {
            var a = range.Points[i - 1]; var b = range.Points[i];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // Projects the point onto the segment and clamps the result to the segment ends.
            double t = Math.Clamp((((x - a.X) * dx) + ((y - a.Y) * dy)) / ((dx * dx) + (dy * dy)), 0, 1);
            double d2 = Math.Pow(x - a.X - (t * dx), 2) + Math.Pow(y - a.Y - (t * dy), 2);
            if (d2 < best) { best = d2; position = (i - 1 + t) / (range.Points.Length - 1); }
        }
        double backbone = Math.Exp(-best / (2 * range.Width * range.Width));
        if (!ridge) return range.Height * backbone;
        // At the exact pass position the factor is .28; .065 along the range away it is about .74.
        double pass = 1 - (.72 * Math.Exp(-Math.Pow((position - range.Pass) / .065, 2)));
        double peak = Math.Exp(-best / (range.Width * range.Width * 12)) * 6;
        return range.Height * backbone * pass + peak;
    }

    // Manual shaping changes land/water, then drainage is recomputed so rivers, lakes,
    // and surface color cannot be stale.
    internal static void RefreshEditedTerrain(WorldState world)
    {
        // Water bodies are rebuilt from the edited Cells, and each lake is leveled to its highest
        // cell.
        ClassifyWaterBodies(world);
        foreach (LakeState lake in world.Lakes)
        {
            lake.SurfaceElevation = lake.Cells.Max(cell => world.Elevation[cell]);
            foreach (int cell in lake.Cells) world.Elevation[cell] = lake.SurfaceElevation;
        }
        // Only the links are kept; the filled heights are discarded, so edited terrain is not
        // raised.
        world.RiverDownstream = BuildDrainage(world).Downstream;
        // River rendering follows committed terrain, never a higher filled lake one raster step downstream.
        for (int cell = 0; cell < world.Cells.Length; cell++)
        {
            int downstream = world.RiverDownstream[cell];
            // A link is cut where it climbs into a different water body or from land onto higher
            // land, which turns that cell into a sink.
            if (downstream >= 0 && world.WaterBodyIds[cell] != world.WaterBodyIds[downstream] && world.Elevation[downstream] > world.Elevation[cell])
                world.RiverDownstream[cell] = -1;
            else if (downstream >= 0 && world.Cells[cell] >= 0 && world.Cells[downstream] >= 0 && world.Elevation[downstream] > world.Elevation[cell])
                world.RiverDownstream[cell] = -1;
        }
        // This pass can also cut weak lake outlets in RiverDownstream.
        world.RiverFlow = AccumulateFlow(world, deriveLakeClimate: true);
        world.Rivers = new bool[world.Cells.Length];
        for (int cell = 0; cell < world.Cells.Length; cell++)
            world.Rivers[cell] = world.Cells[cell] >= 0 && world.RiverDownstream[cell] >= 0 &&
                                 world.RiverFlow[cell] >= RiverThreshold(world);
        // Ecology ignores the old biomes, and Biomes is then rewritten from it: snow first, then
        // mountain, hills and ecology groups. Biomes must already be sized to the map.
        ClassifyEcology(world, preserveAuthored: false);
        for (int cell = 0; cell < world.Cells.Length; cell++)
        {
            world.Biomes[cell] = world.Cells[cell] < 0 ? (int)BiomeKind.Ocean :
                world.SnowCover[cell] ? (int)BiomeKind.Snow :
                world.Landforms[cell] == 3 ? (int)BiomeKind.Mountain :
                world.Landforms[cell] == 2 ? (int)BiomeKind.Hills :
                (EcologyKind)world.EcoBiomes[cell] switch
                {
                    EcologyKind.TemperateForest or EcologyKind.BorealForest or EcologyKind.TropicalForest or
                    EcologyKind.TropicalSeasonalForest or EcologyKind.SubtropicalForest => (int)BiomeKind.Forest,
                    EcologyKind.Desert or EcologyKind.ColdDesert => (int)BiomeKind.Desert,
                    EcologyKind.Steppe or EcologyKind.Savannah => (int)BiomeKind.Steppe,
                    EcologyKind.Wetland => (int)BiomeKind.Wetland,
                    _ => (int)BiomeKind.Plains
                };
        }
        world.GeographyVersion = 1;
        // The coastline cache is dropped so CellAt sees the new water layout.
        InvalidateGeometry(world);
    }
}
