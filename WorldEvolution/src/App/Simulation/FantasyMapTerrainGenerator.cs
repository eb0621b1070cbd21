/*
 * Builds a seeded heightmap for a world grid by running a text script of terrain operations, then
 * turns the heights into land, elevation, temperature and moisture. Populate picks a template by
 * weight, or by name, and builds a generator over the map's cell centres and neighbour lists. It
 * runs the template's steps over one shared heights array (0 to 100, where 20 and up counts as
 * land), smooths once more, and then Commit writes the world arrays. Every random draw comes from
 * one Random seeded from the world seed, so a seed always yields the same map, but changing the
 * order or number of draws changes every map.
 */
using System.Globalization;
using System.Linq;

namespace WorldEvolution.App.Simulation;

/// <summary>
/// Deterministic seeded transcription of Fantasy Map Generator's heightmap
/// template operations, applied over the map's cell adjacency.
/// </summary>
internal sealed class FantasyMapTerrainGenerator
{
    private const double TemplateSeaLevel = 20d;
    private readonly WorldState world;
    private readonly Random random;
    private readonly double[] x;
    private readonly double[] y;
    private readonly int[][] neighbors;
    private double[] heights;
    private readonly double blobPower;
    private readonly double linePower;

    private FantasyMapTerrainGenerator(WorldState world)
    {
        this.world = world;
        // Every operation draws from this single sequence, so the call order of Sample, Count and
        // NextDouble below is part of the output.
        random = new Random(world.Seed ^ 5479557);
        // The checked product throws OverflowException for an oversized grid instead of wrapping.
        // Several methods (Invert, IsEdge, FindCell) treat cell indices as row-major, row times
        // Width plus column.
        var cells = checked(world.Width * world.Height);
        heights = new double[cells];
        var graph = GeographyEngine.Graph(world);
        // With no graph, each cell's centre is the middle of its grid square: for Width 100, cell
        // 205 sits at (5.5, 2.5).
        x = graph?.CentersX ?? Enumerable.Range(0, cells).Select(c => c % world.Width + 0.5d).ToArray();
        y = graph?.CentersY ?? Enumerable.Range(0, cells).Select(c => c / world.Width + 0.5d).ToArray();
        neighbors = graph?.Neighbors ?? Enumerable.Range(0, cells)
            .Select(c => GeographyEngine.Neighbors(world, c).ToArray()).ToArray();
        // Both decay exponents depend only on the cell count, so maps with more cells get wider
        // hills and ridges.
        blobPower = InterpolatePower(cells, line: false);
        linePower = InterpolatePower(cells, line: true);
    }

    internal static IReadOnlyList<int> Populate(WorldState world, string? templateName = null)
    {
        var generator = new FantasyMapTerrainGenerator(world);
        // Total weight is 92, so the roll falls in 0..91. Roll 20 minus 16 (continents) gives 4
        // and continues; minus 18 (archipelago) gives -14, which selects archipelago. The draw
        // happens even when a name is given, so the random sequence is the same either way.
        var roll = generator.random.Next(Templates.Sum(t => t.Weight));
        var selected = Templates[^1];
        foreach (var candidate in Templates)
        {
            roll -= candidate.Weight;
            if (roll >= 0) continue;
            selected = candidate;
            break;
        }

        if (templateName is not null)
            selected = Templates.FirstOrDefault(t => t.Name == templateName) ??
                throw new ArgumentException($"Unknown FMG terrain template: {templateName}", nameof(templateName));

        world.TerrainTemplate = selected.Name;
        world.TerrainGenerationVersion = 2;
        if (world.MapGeometryVersion == 1)
            world.CoastlineVersion = 2;

        // The script runs first, then a final smoothing pass, then Commit, which reads the
        // smoothed heights to pick the sea level.
        generator.ApplyScript(selected.Steps);
        generator.Smooth(2d);
        generator.Commit(selected);
        GeographyEngine.FinalizeTerrain(world, false, true, false);
        GeographyEngine.InvalidateGeometry(world);
        // Returns the indices of cells whose Cells value is non-negative after finalization.
        return Enumerable.Range(0, world.Cells.Length).Where(c => world.Cells[c] >= 0).ToArray();
    }

    internal static IReadOnlyList<string> TemplateNames => Templates.Select(t => t.Name).ToArray();

    private void ApplyScript(string script)
    {
        // Template lines end in CR LF; splitting on LF leaves a trailing CR on the last argument.
        // Number parses it, because double.Parse allows trailing white space. Trailing zeros in
        // the scripts fill argument slots the operation does not use.
        foreach (var line in script.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (args[0])
            {
                case "Hill": Blob(Count(args[1]), args[2], args[3], args[4], false); break;
                case "Pit": Blob(Count(args[1]), args[2], args[3], args[4], true); break;
                case "Range": Ridge(Count(args[1]), args[2], args[3], args[4], false); break;
                case "Trough": Ridge(Count(args[1]), args[2], args[3], args[4], true); break;
                case "Strait": Strait(Count(args[1]), args[2] == "vertical"); break;
                case "Smooth": Smooth(Number(args[1])); break;
                case "Mask": Mask(Number(args[1])); break;
                // Add and Multiply share Modify: Add uses a multiplier of 1, and Multiply uses an
                // addend of 0.
                case "Add": Modify(args[2], Number(args[1]), 1); break;
                case "Multiply": Modify(args[2], 0, Number(args[1])); break;
                case "Invert": Invert(Number(args[1]), args[2]); break;
                default: throw new InvalidDataException($"Unsupported FMG terrain operation: {args[0]}");
            }
        }
    }

    /// <summary>
    /// For each blob, a breadth-first spread from a start cell builds a separate delta map, then
    /// adds it to (or subtracts it from) the heights. Each blob therefore sees the heights left by
    /// the previous blob, not its own partial result.
    /// </summary>
    private void Blob(int count, string amount, string rangeX, string rangeY, bool subtract)
    {
        for (var blob = 0; blob < count; blob++)
        {
            var height = Sample(amount);
            // A hill start is accepted only if the raise keeps it at 90 or less; a pit start must
            // be land (20 or higher).
            var start = Start(rangeX, rangeY, c => subtract ? heights[c] >= 20 : heights[c] + height <= 90);
            var delta = new double[heights.Length];
            var queued = new bool[heights.Length];
            var queue = new Queue<int>();
            queued[start] = true;
            delta[start] = height;
            queue.Enqueue(start);
            while (queue.TryDequeue(out var cell))
            {
                foreach (var next in neighbors[cell])
                {
                    if (queued[next]) continue;
                    queued[next] = true;
                    // Each ring decays by the blob power with ±10% noise and is floored. With
                    // power 0.98, a delta of 80 becomes about 73, then 66 to 80 after noise. Cells
                    // whose delta drops to 1 or less still take it but stop the spread.
                    delta[next] = Math.Floor(Math.Pow(delta[cell], blobPower) * (0.9 + random.NextDouble() * 0.2));
                    if (delta[next] > 1) queue.Enqueue(next);
                }
            }
            for (var cell = 0; cell < heights.Length; cell++)
                heights[cell] = Limit(heights[cell] + delta[cell] * (subtract ? -1 : 1));
        }
    }

    /// <summary>
    /// Draws a route between two cells, then raises (or lowers, for troughs) it in rings of growing
    /// distance with a shrinking amount. Afterwards it carves downhill spurs from every sixth route
    /// cell.
    /// </summary>
    private void Ridge(int count, string amount, string rangeX, string rangeY, bool subtract)
    {
        for (var range = 0; range < count; range++)
        {
            var start = Start(rangeX, rangeY, c => !subtract || heights[c] >= 20);
            var end = start;
            // Looks for an end point whose Manhattan distance from the start is between Width/8
            // and Width/3 (Width/2 for troughs). If no try in 50 fits, the last try is used.
            for (var attempt = 0; attempt < 50; attempt++)
            {
                var tx = (0.1 + random.NextDouble() * 0.8) * world.Width;
                var ty = (0.15 + random.NextDouble() * 0.7) * world.Height;
                end = FindCell(tx, ty);
                var distance = Math.Abs(x[start] - tx) + Math.Abs(y[start] - ty);
                if (distance >= world.Width / 8d && distance <= world.Width / (subtract ? 2d : 3d))
                    break;
            }
            var route = Path(start, end, subtract ? 0.2 : 0.15);
            var visited = new bool[heights.Length];
            var queue = route.ToList();
            foreach (var cell in queue) visited[cell] = true;
            var height = Sample(amount);
            var passes = 0;
            while (queue.Count > 0 && height >= 2)
            {
                var next = new List<int>();
                passes++;
                foreach (var cell in queue)
                {
                    heights[cell] = Limit(heights[cell] + height * (0.85 + random.NextDouble() * 0.3) * (subtract ? -1 : 1));
                    foreach (var adjacent in neighbors[cell])
                        if (!visited[adjacent])
                        {
                            visited[adjacent] = true;
                            next.Add(adjacent);
                        }
                }
                // With power 0.81, an amount of 40 shrinks to 18.85, 9.78, 5.34, 2.88 and then
                // 1.36. The loop stops below 2, so passes ends at 5.
                height = Math.Pow(height, linePower) - 1;
                queue = next;
            }
            for (var index = 0; index < route.Count; index += 6)
            {
                var cell = route[index];
                // Walks up to passes steps downhill, each time pulling the lowest neighbour two
                // thirds of the way toward the current cell's height.
                for (var step = 0; step < passes; step++)
                {
                    if (neighbors[cell].Length == 0) break;
                    var sub = neighbors[cell].MinBy(c => heights[c]);
                    heights[sub] = (heights[cell] * 2 + heights[sub]) / 3;
                    cell = sub;
                }
            }
        }
    }

    /// <summary>
    /// Cuts a channel from one map edge toward the opposite edge. Vertical runs from the top row to
    /// the bottom row, with the end point mirrored and jittered by ±10% of the width; horizontal
    /// runs from left to right.
    /// </summary>
    private void Strait(int width, bool vertical)
    {
        if (width <= 0) return;
        var sx = vertical ? (0.3 + random.NextDouble() * 0.4) * world.Width : 0.5;
        var sy = vertical ? 0.5 : (0.3 + random.NextDouble() * 0.4) * world.Height;
        var startX = vertical ? world.Width - sx + (random.NextDouble() - 0.5) * world.Width * 0.2 : world.Width - 0.5;
        var startY = vertical ? world.Height - 0.5 : world.Height - sy + (random.NextDouble() - 0.5) * world.Height * 0.2;
        var route = Path(FindCell(sx, sy), FindCell(startX, startY), 0.2);
        var visited = new bool[heights.Length];
        foreach (var cell in route) visited[cell] = true;
        for (var pass = 0; pass < width && route.Count > 0; pass++)
        {
            var next = new List<int>();
            // The exponent rises toward 0.9 across passes. For width 2, pass 0 uses 0.8, so a
            // height of 50 drops to about 22.9, and pass 1 uses 0.85. Exponents below 1 lower
            // heights above 1, so the middle of the channel sinks most.
            var power = 0.9 - 0.1 / width * (width - pass);
            foreach (var cell in route)
            {
                heights[cell] = Math.Pow(heights[cell], power);
                foreach (var adjacent in neighbors[cell])
                    if (!visited[adjacent])
                    {
                        visited[adjacent] = true;
                        next.Add(adjacent);
                    }
            }
            route = next;
        }
    }

    /// <summary>
    /// Greedy walk: each step moves to the unvisited neighbour whose centre is nearest the end, by
    /// squared distance. With chance randomness, a candidate's distance is halved, which can pull
    /// the route off the direct line. The walk stops at the end, at a dead end, or once the route
    /// holds as many cells as the map.
    /// </summary>
    private List<int> Path(int start, int end, double randomness)
    {
        var route = new List<int> { start };
        var visited = new bool[heights.Length];
        visited[start] = true;
        var current = start;
        while (current != end && route.Count < heights.Length)
        {
            var next = -1;
            var best = double.PositiveInfinity;
            foreach (var candidate in neighbors[current])
            {
                if (visited[candidate]) continue;
                var distance = Math.Pow(x[end] - x[candidate], 2) + Math.Pow(y[end] - y[candidate], 2);
                if (random.NextDouble() < randomness) distance *= 0.5;
                if (distance >= best) continue;
                next = candidate;
                best = distance;
            }
            if (next < 0) break;
            visited[next] = true;
            route.Add(next);
            current = next;
        }
        return route;
    }

    private void Smooth(double factor)
    {
        // A factor of 2 averages each cell with its neighbourhood mean. A cell at 40 with three
        // neighbours at 20 has mean 25 and becomes 32.5; a factor of 1 replaces the cell with the
        // mean outright.
        factor = Math.Max(1, factor);
        var next = new double[heights.Length];
        for (var cell = 0; cell < heights.Length; cell++)
        {
            var sum = heights[cell];
            foreach (var adjacent in neighbors[cell]) sum += heights[adjacent];
            var mean = sum / (neighbors[cell].Length + 1);
            // The results go into a new array, so every cell is smoothed from the old heights
            // regardless of scan order.
            next[cell] = (heights[cell] * (factor - 1) + mean) / factor;
        }
        heights = next;
    }

    private void Mask(double power)
    {
        var absolute = Math.Max(1, Math.Abs(power));
        for (var cell = 0; cell < heights.Length; cell++)
        {
            var normalX = x[cell] * 2 / world.Width - 1;
            var normalY = y[cell] * 2 / world.Height - 1;
            // The mask is 1 at the map centre and 0 along the borders; a negative power flips it
            // so the centre is damped instead.
            var mask = (1 - normalX * normalX) * (1 - normalY * normalY);
            if (power < 0) mask = 1 - mask;
            // With power 4, the centre keeps its height and a border cell keeps three quarters.
            // With power 1, the height is multiplied by the mask itself.
            heights[cell] = Limit(heights[cell] * (absolute - 1 + mask) / absolute);
        }
    }

    private void Modify(string range, double add, double multiply)
    {
        var land = range == "land";
        // The range is "land" (20 to 100), "all" (0 to 100) or a literal "min-max" pair, as in the
        // lowIsland template's 20-100.
        var min = land ? 20d : range == "all" ? 0 : Number(range.Split('-')[0]);
        var max = land || range == "all" ? 100 : Number(range.Split('-')[1]);
        for (var cell = 0; cell < heights.Length; cell++)
        {
            var height = heights[cell];
            if (height < min || height > max) continue;
            height = land ? Math.Max(20, height + add) : height + add;
            // Land multiplies only the part above 20, and the added value can't sink a cell below
            // 20. Multiply 0.6 land turns 60 into 20 + 40 * 0.6 = 44, while a literal range
            // multiplies the whole height: 0.4 turns 60 into 24.
            heights[cell] = Limit(land ? 20 + (height - 20) * multiply : height * multiply);
        }
    }

    private void Invert(double probability, string axes)
    {
        // One draw is always used; the flip happens only when that draw is below the probability.
        if (random.NextDouble() >= probability) return;
        var inverted = new double[heights.Length];
        for (var cell = 0; cell < heights.Length; cell++)
        {
            var inverseX = world.Width - cell % world.Width - 1;
            var inverseY = world.Height - cell / world.Width - 1;
            // "x" keeps each row and mirrors columns, "y" keeps each column and mirrors rows, and
            // any other value (such as "both") mirrors both.
            var sourceX = axes == "y" ? cell % world.Width : inverseX;
            var sourceY = axes == "x" ? cell / world.Width : inverseY;
            inverted[cell] = heights[sourceY * world.Width + sourceX];
        }
        heights = inverted;
    }

    private void Commit(TerrainTemplate template)
    {
        var cellCount = heights.Length;
        world.Cells = new int[cellCount];
        world.Elevation = new int[cellCount];
        world.Temperature = new int[cellCount];
        world.Moisture = new int[cellCount];
        world.Biomes = new int[cellCount];

        for (var cell = 0; cell < cellCount; cell++)
        {
            var normalX = x[cell] / world.Width;
            var normalY = y[cell] / world.Height;
            heights[cell] +=
                GeographyEngine.SampleTerrainNoise(world.Seed + 1231, normalX * 14, normalY * 14) * 0.7 +
                GeographyEngine.SampleTerrainNoise(world.Seed + 1237, normalX * 41, normalY * 41) * 0.22;
            // Adds two octaves of noise, then forces every border cell to -1, which is below any
            // sea level, so the border is always water.
            if (IsEdge(cell)) heights[cell] = -1;
        }
        var sorted = heights.OrderBy(h => h).ToArray();
        var coverage = (double)heights.Count(h => h >= 20) / cellCount;
        var sea = 20d;
        // If the share of cells at 20 or higher falls outside the template's range, the sea level
        // becomes the height at the matching percentile, with a target up to 0.035 inside the
        // range. For 10000 cells and a target of 0.40, index 6000 of the sorted heights is used,
        // leaving about 40% of cells at or above sea level.
        if (coverage < template.MinCoverage || coverage > template.MaxCoverage)
        {
            var desired = coverage < template.MinCoverage
                ? template.MinCoverage + random.NextDouble() * 0.035
                : template.MaxCoverage - random.NextDouble() * 0.035;
            sea = sorted[Math.Clamp((int)(cellCount * (1 - desired)), 0, cellCount - 1)];
        }
        var elevationScale = template.ElevationScale * (0.9 + random.NextDouble() * 0.2);
        for (var cell = 0; cell < cellCount; cell++)
        {
            var normalX = x[cell] / world.Width;
            var normalY = y[cell] / world.Height;
            var land = !IsEdge(cell) && heights[cell] >= sea;
            world.Cells[cell] = land ? 0 : -1;
            // Land maps to 50..100 and water to 0..49. With sea level 20 and a scale of 0.65, a
            // height of 40 gives elevation 63.
            var visualHeight = land
                ? 50 + Math.Max(0, heights[cell] - sea) * elevationScale
                : 49 - Math.Max(0, sea - heights[cell]) * 2.2;
            world.Elevation[cell] = Math.Clamp((int)Math.Round(visualHeight), land ? 50 : 0, land ? 100 : 49);
            // Temperature falls away from the middle row and with height above 50. At the middle
            // row and elevation 63, it is 82 - 6.24 = 75.76 before noise; at the top row, the
            // latitude term alone takes 53.5 off.
            var temperature = 82 - Math.Abs(normalY - 0.5) * 107 - Math.Max(0, world.Elevation[cell] - 50) * 0.48 +
                GeographyEngine.SampleTerrainNoise(world.Seed + 337, normalX * 5, normalY * 5) * 9;
            world.Temperature[cell] = Math.Clamp((int)Math.Round(temperature), 0, 100);
            var moisture = 47 +
                GeographyEngine.SampleTerrainNoise(world.Seed + 449, normalX * 6, normalY * 6) * 28 +
                GeographyEngine.SampleTerrainNoise(world.Seed + 557, normalX * 17, normalY * 17) * 12;
            world.Moisture[cell] = Math.Clamp((int)Math.Round(moisture), 0, 100);
        }
    }

    private bool IsEdge(int cell) =>
        cell % world.Width == 0 || cell % world.Width == world.Width - 1 ||
        cell / world.Width == 0 || cell / world.Width == world.Height - 1;

    /// <summary>
    /// Tries up to 50 random points in the percent ranges and returns the first accepted cell. If
    /// none is accepted, it returns the last one tried.
    /// </summary>
    private int Start(string rangeX, string rangeY, Func<int, bool> accept)
    {
        var cell = 0;
        for (var attempt = 0; attempt < 50; attempt++)
        {
            cell = FindCell(Sample(rangeX) / 100 * world.Width, Sample(rangeY) / 100 * world.Height);
            if (accept(cell)) break;
        }
        return cell;
    }

    /// <summary>
    /// Starts from the grid square containing the clamped point, then scans a 5 by 5 block of
    /// squares around it for the cell whose centre is nearest the point.
    /// </summary>
    private int FindCell(double px, double py)
    {
        var column = Math.Clamp((int)px, 0, world.Width - 1);
        var row = Math.Clamp((int)py, 0, world.Height - 1);
        var found = row * world.Width + column;
        var best = double.PositiveInfinity;
        for (var nearRow = Math.Max(0, row - 2); nearRow <= Math.Min(world.Height - 1, row + 2); nearRow++)
        {
            for (var nearColumn = Math.Max(0, column - 2); nearColumn <= Math.Min(world.Width - 1, column + 2); nearColumn++)
            {
                var cell = nearRow * world.Width + nearColumn;
                var distance = Math.Pow(x[cell] - px, 2) + Math.Pow(y[cell] - py, 2);
                if (distance >= best) continue;
                found = cell;
                best = distance;
            }
        }
        return found;
    }

    private double Sample(string range)
    {
        var bounds = range.Split('-');
        var min = Number(bounds[0]);
        // "a-b" samples uniformly from a up to b; a single number is returned as is.
        return bounds.Length == 1 ? min : min + random.NextDouble() * (Number(bounds[1]) - min);
    }

    private int Count(string range)
    {
        var value = Sample(range);
        var whole = (int)value;
        // Rounds at random by the fractional part: 1.5 becomes 1 or 2 with even chance, and 7.3
        // becomes 8 three times in ten.
        return whole + (random.NextDouble() < value - whole ? 1 : 0);
    }

    private static double Number(string value) =>
        double.Parse(value, CultureInfo.InvariantCulture);

    private static double Limit(double value) => Math.Clamp(value, 0, 100);

    /// <summary>
    /// Interpolates linearly in the table by cell count. For 15000 cells, blob power is halfway
    /// between 0.98 and 0.99 (0.985) and line power is 0.815. Counts up to 1000 give the first
    /// value and counts above 100000 give the last.
    /// </summary>
    private static double InterpolatePower(int cells, bool line)
    {
        var sizes = new[] { 1000, 2000, 5000, 10000, 20000, 30000, 40000, 50000, 60000, 70000, 80000, 90000, 100000 };
        var values = line
            ? new[] { 0.75, 0.77, 0.79, 0.81, 0.82, 0.83, 0.84, 0.86, 0.87, 0.88, 0.91, 0.92, 0.93 }
            : new[] { 0.93, 0.95, 0.97, 0.98, 0.99, 0.991, 0.993, 0.994, 0.995, 0.9955, 0.996, 0.9964, 0.9973 };
        for (var index = 1; index < sizes.Length; index++)
        {
            if (cells > sizes[index]) continue;
            var amount = Math.Clamp((double)(cells - sizes[index - 1]) / (sizes[index] - sizes[index - 1]), 0, 1);
            return values[index - 1] + (values[index] - values[index - 1]) * amount;
        }
        return values[^1];
    }

    /// <summary>
    /// Steps is the operation script, Weight is the chance of random selection, the coverage bounds
    /// are fractions of cells that end up as land, and ElevationScale stretches land heights above
    /// sea level in Commit.
    /// </summary>
    private sealed record TerrainTemplate(
        string Name,
        string Steps,
        int Weight,
        double MinCoverage,
        double MaxCoverage,
        double ElevationScale);

    /// <summary>
    /// Each script line is an operation name, a count, an amount, and then x and y ranges given as
    /// percent of the map's width and height.
    /// </summary>
    private static readonly TerrainTemplate[] Templates =
    [
        new("continents", "Hill 1 80-85 60-80 40-60\r\nHill 1 80-85 20-30 40-60\r\nHill 6-7 15-30 25-75 15-85\r\nMultiply 0.6 land 0 0\r\nHill 8-10 5-10 15-85 20-80\r\nRange 1-2 30-60 5-15 25-75\r\nRange 1-2 30-60 80-95 25-75\r\nRange 0-3 30-60 80-90 20-80\r\nStrait 2 vertical 0 0\r\nStrait 1 vertical 0 0\r\nSmooth 3 0 0 0\r\nTrough 3-4 15-20 15-85 20-80\r\nTrough 3-4 5-10 45-55 45-55\r\nPit 3-4 10-20 15-85 20-80\r\nMask 4 0 0 0", 16, 0.34, 0.55, 0.65),
        new("archipelago", "Add 11 all 0 0\r\nRange 2-3 40-60 20-80 20-80\r\nHill 5 15-20 10-90 30-70\r\nHill 2 10-15 10-30 20-80\r\nHill 2 10-15 60-90 20-80\r\nSmooth 3 0 0 0\r\nTrough 10 20-30 5-95 5-95\r\nStrait 2 vertical 0 0\r\nStrait 2 horizontal 0 0", 18, 0.28, 0.44, 0.75),
        new("pangea", "Hill 1-2 25-40 15-50 0-10\r\nHill 1-2 5-40 50-85 0-10\r\nHill 1-2 25-40 50-85 90-100\r\nHill 1-2 5-40 15-50 90-100\r\nHill 8-12 20-40 20-80 48-52\r\nSmooth 2 0 0 0\r\nMultiply 0.7 land 0 0\r\nTrough 3-4 25-35 5-95 10-20\r\nTrough 3-4 25-35 5-95 80-90\r\nRange 5-6 30-40 10-90 35-65", 5, 0.44, 0.58, 0.64),
        new("peninsula", "Range 2-3 20-35 40-50 0-15\r\nAdd 5 all 0 0\r\nHill 1 90-100 10-90 0-5\r\nAdd 13 all 0 0\r\nHill 3-4 3-5 5-95 80-100\r\nHill 1-2 3-5 5-95 40-60\r\nTrough 5-6 10-25 5-95 5-95\r\nSmooth 3 0 0 0\r\nInvert 0.4 both 0 0", 3, 0.30, 0.54, 0.67),
        new("shattered", "Hill 8 35-40 15-85 30-70\r\nTrough 10-20 40-50 5-95 5-95\r\nRange 5-7 30-40 10-90 20-80\r\nPit 12-20 30-40 15-85 20-80", 7, 0.28, 0.44, 0.74),
        new("highIsland", "Hill 1 90-100 65-75 47-53\r\nAdd 7 all 0 0\r\nHill 5-6 20-30 25-55 45-55\r\nRange 1 40-50 45-55 45-55\r\nMultiply 0.8 land 0 0\r\nMask 3 0 0 0\r\nSmooth 2 0 0 0\r\nTrough 2-3 20-30 20-30 20-30\r\nTrough 2-3 20-30 60-80 70-80\r\nHill 1 10-15 60-60 50-50\r\nHill 1.5 13-16 15-20 20-75\r\nRange 1.5 30-40 15-85 30-40\r\nRange 1.5 30-40 15-85 60-70\r\nPit 3-5 10-30 15-85 20-80", 19, 0.34, 0.55, 0.66),
        new("lowIsland", "Hill 1 90-99 60-80 45-55\r\nHill 1-2 20-30 10-30 10-90\r\nSmooth 2 0 0 0\r\nHill 6-7 25-35 20-70 30-70\r\nRange 1 40-50 45-55 45-55\r\nTrough 2-3 20-30 15-85 20-30\r\nTrough 2-3 20-30 15-85 70-80\r\nHill 1.5 10-15 5-15 20-80\r\nHill 1 10-15 85-95 70-80\r\nPit 5-7 15-25 15-85 20-80\r\nMultiply 0.4 20-100 0 0\r\nMask 4 0 0 0", 9, 0.30, 0.50, 0.90),
        new("isthmus", "Hill 5-10 15-30 0-30 0-20\r\nHill 5-10 15-30 10-50 20-40\r\nHill 5-10 15-30 30-70 40-60\r\nHill 5-10 15-30 50-90 60-80\r\nHill 5-10 15-30 70-100 80-100\r\nSmooth 2 0 0 0\r\nTrough 4-8 15-30 0-30 0-20\r\nTrough 4-8 15-30 10-50 20-40\r\nTrough 4-8 15-30 30-70 40-60\r\nTrough 4-8 15-30 50-90 60-80\r\nTrough 4-8 15-30 70-100 80-100\r\nInvert 0.25 x 0 0", 2, 0.30, 0.54, 0.65),
        new("mediterranean", "Range 4-6 30-80 0-100 0-10\r\nRange 4-6 30-80 0-100 90-100\r\nHill 6-8 30-50 10-90 0-5\r\nHill 6-8 30-50 10-90 95-100\r\nMultiply 0.9 land 0 0\r\nMask -2 0 0 0\r\nSmooth 1 0 0 0\r\nHill 2-3 30-70 0-5 20-80\r\nHill 2-3 30-70 95-100 20-80\r\nTrough 3-6 40-50 0-100 0-10\r\nTrough 3-6 40-50 0-100 90-100", 5, 0.38, 0.58, 0.68),
        new("oldWorld", "Range 3 70 15-85 20-80\r\nHill 2-3 50-70 15-45 20-80\r\nHill 2-3 50-70 65-85 20-80\r\nHill 4-6 20-25 15-85 20-80\r\nMultiply 0.5 land 0 0\r\nSmooth 2 0 0 0\r\nRange 3-4 20-50 15-35 20-45\r\nRange 2-4 20-50 65-85 45-80\r\nStrait 3-7 vertical 0 0\r\nTrough 6-8 20-50 15-85 45-65\r\nPit 5-6 20-30 10-90 10-90", 8, 0.34, 0.55, 0.66)
    ];
}
