/*
 * Divides the land of a world among countries at the start of a game, writing owners into
 * world.Cells, where negative marks water, 0 unowned land and a positive value an owner id. Land
 * is split into connected landmasses, countries are given to the larger ones, and each landmass
 * gets spread-out capital cells picked by seeded farthest-point search. Each capital first grows a
 * contiguous core round-robin, then all owners share the remaining cells by a terrain-weighted
 * shortest-path race. Owner ids are assigned consecutively across landmasses, so the returned
 * capital at index i belongs to owner i + 1.
 */
namespace WorldEvolution.App.Simulation;

internal static class TerritoryGenerator
{
    /// <summary>
    /// Lower bound for a country's core size, used both to clamp coreArea and as the final
    /// acceptance threshold.
    /// </summary>
    internal const int MinimumOpeningArea = 128;

    internal static List<int> PopulateOpening(WorldState world, int countryCount, bool keepUnseededIslandsNeutral)
    {
        var landmasses = FindLandmasses(world);
        var landArea = landmasses.Sum(c => c.Cells.Count);
        // Integer division, so for example 20000 land cells and 5 countries give 500, clamped to
        // 256, while 2000 cells give 50, raised to 128; a countryCount of zero throws
        // DivideByZeroException.
        var coreArea = Math.Clamp(landArea / countryCount / 8, MinimumOpeningArea, 256);
        var openingLandmasses = landmasses.Where(c => c.Cells.Count >= coreArea * 4).ToArray();
        // Each qualifying landmass can host floor(cells / coreArea) countries, e.g. 1100 cells at
        // coreArea 256 host 4; the opening fails if their total is below countryCount.
        if (openingLandmasses.Sum(c => c.Cells.Count / coreArea) < countryCount)
            throw new InvalidDataException("陆地面积不足以为每个宗门安排可生存的开局疆域。");
        for (var i = 0; i < countryCount; i++)
            openingLandmasses.Where(c => (c.Seats + 1) * coreArea <= c.Cells.Count).MaxBy(c => (double)c.Cells.Count / (c.Seats + 1))!.Seats++;
        var coast = CoastDepths(world);
        var capitals = new List<int>(countryCount);
        var firstOwner = 1;
        foreach (var component in landmasses.Where(c => c.Seats > 0))
        {
            var best = new List<int>();
            var bestScore = -1;
            // Up to 16 seeded attempts, each wiping the landmass and regrowing. An attempt is
            // scored by its smallest territory, and the loop stops early once every territory
            // reaches coreArea.
            for (var attempt = 0; attempt < 16; attempt++)
            {
                foreach (var cell in component.Cells) world.Cells[cell] = 0;
                var gates = SelectGates(world, component, coast, attempt);
                GrowConnectedTerritories(world, component, gates, firstOwner, coreArea);
                var areas = new int[component.Seats];
                foreach (var cell in component.Cells) areas[world.Cells[cell] - firstOwner]++;
                var score = areas.Min();
                if (score > bestScore) (bestScore, best) = (score, gates);
                if (score >= coreArea)
                {
                    best = gates;
                    break;
                }
            }
            // After a failed search the cells hold the last attempt rather than the best, so the
            // best gate set is regrown; with the same seeds the growth is deterministic.
            if (bestScore < coreArea)
            {
                foreach (var cell in component.Cells) world.Cells[cell] = 0;
                GrowConnectedTerritories(world, component, best, firstOwner, coreArea);
            }
            if (bestScore < MinimumOpeningArea)
                throw new InvalidDataException("无法在当前陆块上安排连续且可生存的宗门疆域。");
            capitals.AddRange(best);
            firstOwner += component.Seats;
        }
        // Each seatless landmass goes to the capital closest to its cell-centre centroid by
        // squared Euclidean distance; index i maps to owner i + 1.
        if (!keepUnseededIslandsNeutral)
            foreach (var component in landmasses.Where(c => c.Seats == 0))
            {
                var x = component.Cells.Average(c => GeographyEngine.CellCenterX(world, c));
                var y = component.Cells.Average(c => GeographyEngine.CellCenterY(world, c));
                var owner = Enumerable.Range(0, capitals.Count).MinBy(i => Math.Pow(x - GeographyEngine.CellCenterX(world, capitals[i]), 2) + Math.Pow(y - GeographyEngine.CellCenterY(world, capitals[i]), 2));
                foreach (var cell in component.Cells) world.Cells[cell] = owner + 1;
            }
        return capitals;
    }

    /// <summary>
    /// Cost of stepping between two neighbouring cells: 100 plus the mean biome cost, 14 per unit
    /// of height difference, 8 per unit of mean elevation above 70, and 150 to 350 when the cells'
    /// Rivers values differ, scaled by the square root of the larger flow. Two Forest cells at
    /// elevations 80 and 76 with no river cost 100 + 25 + 56 + 64 = 245. If a geometry graph
    /// exists, this is multiplied by the centre distance, rounded, and kept at least 1.
    /// </summary>
    internal static int ExpansionCost(WorldState world, int first, int second)
    {
        var elevation = (world.Elevation[first] + world.Elevation[second]) / 2;
        var slope = Math.Abs(world.Elevation[first] - world.Elevation[second]);
        var terrain = (BiomeCost((BiomeKind)world.Biomes[first]) + BiomeCost((BiomeKind)world.Biomes[second])) / 2;
        var flow = world.RiverFlow.Length == world.Cells.Length ? Math.Max(world.RiverFlow[first], world.RiverFlow[second]) : 0;
        var river = world.Rivers[first] != world.Rivers[second] ? 150 + (int)Math.Min(200, Math.Sqrt(flow) * 8) : 0;
        var projected = 100 + terrain + slope * 14 + Math.Max(0, elevation - 70) * 8 + river;
        var graph = GeographyEngine.Graph(world);
        if (graph is null) return projected;
        var dx = graph.CentersX[first] - graph.CentersX[second];
        var dy = graph.CentersY[first] - graph.CentersY[second];
        return Math.Max(1, (int)Math.Round(projected * Math.Sqrt(dx * dx + dy * dy)));
    }

    /// <summary>
    /// Biomes not listed add nothing.
    /// </summary>
    private static int BiomeCost(BiomeKind biome) => biome switch
    {
        BiomeKind.Forest => 25,
        BiomeKind.Steppe => 10,
        BiomeKind.Hills => 65,
        BiomeKind.Mountain => 180,
        BiomeKind.Desert => 65,
        BiomeKind.Snow => 140,
        BiomeKind.Wetland => 95,
        _ => 0
    };

    /// <summary>
    /// Breadth-first flood fill over non-water cells. The result is ordered largest first, ties
    /// broken by the lowest cell index (Cells[0] is always the scan start), keeping seat and owner
    /// order deterministic.
    /// </summary>
    private static List<Landmass> FindLandmasses(WorldState world)
    {
        var seen = new bool[world.Cells.Length];
        var result = new List<Landmass>();
        var queue = new Queue<int>();
        for (var start = 0; start < seen.Length; start++)
        {
            if (seen[start] || world.Cells[start] < 0) continue;
            var component = new Landmass();
            seen[start] = true; queue.Enqueue(start);
            while (queue.TryDequeue(out var cell))
            {
                component.Cells.Add(cell);
                foreach (var next in GeographyEngine.Neighbors(world, cell)) if (!seen[next] && world.Cells[next] >= 0)
                    {
                        seen[next] = true; queue.Enqueue(next);
                    }
            }
            result.Add(component);
        }
        return result.OrderByDescending(c => c.Cells.Count).ThenBy(c => c.Cells[0]).ToList();
    }

    /// <summary>
    /// Multi-source breadth-first search from every water cell, giving each cell its hop count to
    /// the nearest water; cells with no water anywhere stay -1.
    /// </summary>
    private static int[] CoastDepths(WorldState world)
    {
        var depth = Enumerable.Repeat(-1, world.Cells.Length).ToArray();
        var queue = new Queue<int>();
        for (var cell = 0; cell < depth.Length; cell++) if (world.Cells[cell] < 0)
            {
                depth[cell] = 0; queue.Enqueue(cell);
            }
        while (queue.TryDequeue(out var cell))
            foreach (var next in GeographyEngine.Neighbors(world, cell)) if (depth[next] < 0)
                {
                    depth[next] = depth[cell] + 1; queue.Enqueue(next);
                }
        return depth;
    }

    private static List<int> SelectGates(WorldState world, Landmass component, int[] coast, int attempt)
    {
        // Prefers cells at least 4 steps inland and no higher than 83, falling back to the whole
        // landmass when too few qualify.
        var eligible = component.Cells.Where(c => coast[c] >= 4 && world.Elevation[c] <= 83).ToArray();
        if (eligible.Length < component.Seats) eligible = component.Cells.ToArray();
        var random = new Random(world.Seed ^ component.Cells[0] * 16777619 ^ attempt * 104729);
        var gates = new List<int>(component.Seats) { eligible[random.Next(eligible.Length)] };
        var distance = Enumerable.Repeat(int.MaxValue, world.Cells.Length).ToArray();
        var queue = new PriorityQueue<int, (int, int)>();
        var graph = GeographyEngine.Graph(world);
        // The distance array is never reset, and Dijkstra from each newly added gate only lowers
        // values. After each pass, distance therefore holds the cost to the nearest chosen gate,
        // turning the loop into farthest-point sampling.
        while (gates.Count < component.Seats)
        {
            var lastGate = gates[^1];
            distance[lastGate] = 0; queue.Enqueue(lastGate, (0, lastGate));
            while (queue.TryDequeue(out var cell, out var state)) if (distance[cell] == state.Item1)
                    foreach (var next in GeographyEngine.Neighbors(world, cell)) if (world.Cells[next] >= 0)
                        {
                            var cost = 1;
                            if (graph is not null)
                            {
                                var dx = graph.CentersX[next] - graph.CentersX[cell];
                                var dy = graph.CentersY[next] - graph.CentersY[cell];
                                cost = Math.Max(1, (int)Math.Round(Math.Sqrt(dx * dx + dy * dy) * 100));
                            }
                            var nextDistance = distance[cell] + cost;
                            if (distance[next] > nextDistance) { distance[next] = nextDistance; queue.Enqueue(next, (nextDistance, next)); }
                        }
            // The next gate maximises that distance, weighted up by inland depth (0.8 at depth 4,
            // 1.0 from depth 12) and down by elevation above 72, e.g. elevation 112 divides it by
            // 1.5.
            var chosen = eligible.Where(c => !gates.Contains(c)).MaxBy(c => distance[c] * (0.7 + Math.Min(12, coast[c]) / 40.0) / (1 + Math.Max(0, world.Elevation[c] - 72) / 80.0))!;
            gates.Add(chosen);
        }
        return gates;
    }

    /// <summary>
    /// In the first phase, every owner below coreArea claims one cheapest unowned neighbour per
    /// round, so cores stay contiguous and grow evenly. This continues until all reach coreArea or
    /// none can grow. The second phase restarts every owned cell at cost 0 and runs a shared
    /// Dijkstra, handing each remaining cell to the owner that reaches it cheapest.
    /// </summary>
    private static void GrowConnectedTerritories(WorldState world, Landmass component, List<int> seeds, int firstOwner, int coreArea)
    {
        var cores = new PriorityQueue<int, (int Cost, int Cell)>[seeds.Count];
        var areas = new int[seeds.Count];
        for (var i = 0; i < seeds.Count; i++)
        {
            world.Cells[seeds[i]] = firstOwner + i;
            areas[i] = 1;
            cores[i] = new();
            EnqueueCore(world, cores, i, seeds[i], 0);
        }
        var progress = true;
        while (progress && areas.Any(c => c < coreArea))
        {
            progress = false;
            for (var i = 0; i < seeds.Count; i++) if (areas[i] < coreArea) while (cores[i].TryDequeue(out var cell, out var label))
                    {
                        // Core queues are never relaxed, so a cell can be queued repeatedly;
                        // entries for cells claimed since are skipped.
                        if (world.Cells[cell] != 0) continue;
                        world.Cells[cell] = firstOwner + i;
                        areas[i]++;
                        progress = true;
                        EnqueueCore(world, cores, i, cell, label.Cost);
                        break;
                    }
        }
        var distance = Enumerable.Repeat(int.MaxValue, world.Cells.Length).ToArray();
        var expansionFactors = new double[seeds.Count];
        // With MapGeometryVersion 1, each owner gets a seeded factor in [0.85, 1.2) that scales
        // its step costs, so lower factors expand further; otherwise all use 1.
        for (var i = 0; i < seeds.Count; i++)
            expansionFactors[i] = world.MapGeometryVersion == 1 ? 0.85 + new Random(world.Seed ^ (firstOwner + i) * 104729).NextDouble() * 0.35 : 1;
        var frontier = new PriorityQueue<(int Cell, int Owner), (int Cost, int Owner, int Cell)>();
        foreach (var cell in component.Cells.Where(c => world.Cells[c] > 0))
            EnqueueOwnerFrontier(world, frontier, distance, expansionFactors, firstOwner, cell, world.Cells[cell], 0);
        while (frontier.TryDequeue(out var label, out var priority))
            if (world.Cells[label.Cell] == 0 && priority.Cost == distance[label.Cell])
            {
                world.Cells[label.Cell] = label.Owner;
                EnqueueOwnerFrontier(world, frontier, distance, expansionFactors, firstOwner, label.Cell, label.Owner, priority.Cost);
            }
    }

    private static void EnqueueCore(WorldState world, PriorityQueue<int, (int, int)>[] cores, int ownerOffset, int cell, int cost)
    {
        foreach (var next in GeographyEngine.Neighbors(world, cell)) if (world.Cells[next] == 0)
                cores[ownerOffset].Enqueue(next, (cost + ExpansionCost(world, cell, next), next));
    }

    private static void EnqueueOwnerFrontier(WorldState world, PriorityQueue<(int, int), (int, int, int)> queue, int[] distance, double[] factors, int firstOwner, int cell, int owner, int cost)
    {
        foreach (var next in GeographyEngine.Neighbors(world, cell)) if (world.Cells[next] == 0)
            {
                // Each step cost is scaled and rounded separately, e.g. 245 × 0.85 = 208.25
                // becomes 208, never below 1.
                var candidate = cost + Math.Max(1, (int)Math.Round(ExpansionCost(world, cell, next) * factors[owner - firstOwner]));
                if (candidate < distance[next])
                {
                    distance[next] = candidate;
                    queue.Enqueue((next, owner), (candidate, owner, next));
                }
            }
    }

    /// <summary>
    /// Seats counts the countries assigned to this landmass; Cells lists its cells in flood-fill
    /// order.
    /// </summary>
    private sealed class Landmass { internal int Seats; internal readonly List<int> Cells = new(); }
}
