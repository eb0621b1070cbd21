/*
 * Builds a jittered-grid Voronoi diagram. Each tile holds one site, offset up to 0.45 from the
 * tile center. Each cell polygon starts as a box around its site and is clipped by the
 * perpendicular bisectors with sites up to three tiles away. Clip labels each edge with the site
 * whose bisector made it; these labels give the neighbour lists, which a final pass makes
 * symmetric. CellAt, TrySharedEdgeMidpoint and the coastline code rely on the sorted lists and on
 * the counterclockwise winding that clipping keeps.
 */
using System;
using System.Collections.Generic;

namespace WorldEvolution.Maps
{
    /// <summary>
    /// Generates an irregular map graph by clipping one Voronoi cell per tile.
    /// </summary>
    public sealed class FantasyMapGraph
    {
        public readonly double[] CentersX;
        public readonly double[] CentersY;
        public readonly int[][] Neighbors;
        public readonly MapPoint[][] Polygons;
        public readonly int Width, Height;

        public FantasyMapGraph(int seed, int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException("width");
            Width = width;
            Height = height;
            // checked, so an oversized grid throws OverflowException instead of wrapping around.
            int cellCount = checked(width * height);
            CentersX = new double[cellCount];
            CentersY = new double[cellCount];
            Neighbors = new int[cellCount][];
            Polygons = new MapPoint[cellCount][];

            for (int cell = 0; cell < cellCount; cell++)
            {
                // Fraction lies in [0, 1), so the jitter is within ±0.45 and each site stays
                // inside its own tile; a fraction of 0.75 moves the site 0.225 to the right.
                CentersX[cell] = cell % width + 0.5 + (Fraction(seed, cell, 0x68bc21ebu) - 0.5) * 0.9;
                CentersY[cell] = cell / width + 0.5 + (Fraction(seed, cell, 0x02e5be93u) - 0.5) * 0.9;
            }

            // Buffers reused across cells. Clipping a convex polygon by a half-plane adds at most
            // one vertex, so 4 box corners plus 48 sites from three rings fit within 64.
            var current = new ClipVertex[64];
            var alternate = new ClipVertex[64];
            for (int cell = 0; cell < cellCount; cell++)
            {
                double cx = CentersX[cell], cy = CentersY[cell];
                // Work is done in coordinates relative to the site. The starting box reaches at
                // most 2 units out and is trimmed to the map, so border cells end at the map edge;
                // box edges carry label -1, meaning no neighbour.
                double minX = Math.Max(-2.0, -cx), maxX = Math.Min(2.0, width - cx);
                double minY = Math.Max(-2.0, -cy), maxY = Math.Min(2.0, height - cy);
                current[0] = new ClipVertex(minX, minY, -1); current[1] = new ClipVertex(maxX, minY, -1);
                current[2] = new ClipVertex(maxX, maxY, -1); current[3] = new ClipVertex(minX, maxY, -1);
                int count = 4;
                int column = cell % width, row = cell / width;
                for (int ring = 1; ring <= 3; ring++) for (int dr = -ring; dr <= ring; dr++) for (int dc = -ring; dc <= ring; dc++)
                {
                    // Only the square ring at Chebyshev distance ring is visited, so each nearby
                    // site is clipped once, nearest rings first.
                    if (Math.Max(Math.Abs(dc), Math.Abs(dr)) != ring) continue;
                    int c = column + dc, r = row + dr;
                    if (c < 0 || r < 0 || c >= width || r >= height) continue;
                    int site = r * width + c;
                    double nx = CentersX[site] - cx, ny = CentersY[site] - cy;
                    // The clip keeps points p with p·n at most |n|²/2, that is, points no farther
                    // from this site than from the other one.
                    double limit = (nx * nx + ny * ny) * 0.5;
                    int next = Clip(current, count, alternate, nx, ny, limit, site);
                    var swap = current; current = alternate; alternate = swap; count = next;
                }
                if (count < 3) throw new InvalidOperationException("Voronoi cell is empty.");
                var polygon = new MapPoint[count];
                var neighbors = new List<int>(count);
                for (int i = 0; i < count; i++)
                {
                    polygon[i] = new MapPoint(current[i].X + cx, current[i].Y + cy);
                    int edge = current[i].Edge;
                    // A vertex's label names the edge arriving from the previous vertex. Edges
                    // shorter than 1e-8 are ignored, so bare corner contacts add no neighbour.
                    ClipVertex start = current[(i + count - 1) % count];
                    double edgeX = current[i].X - start.X, edgeY = current[i].Y - start.Y;
                    if (edge >= 0 && edgeX * edgeX + edgeY * edgeY > 1e-16 && !neighbors.Contains(edge)) neighbors.Add(edge);
                }
                // Neighbour lists are sorted so that Array.BinarySearch works on them here and in
                // TrySharedEdgeMidpoint.
                neighbors.Sort();
                Polygons[cell] = polygon;
                Neighbors[cell] = neighbors.ToArray();
            }

            // Adds any reverse link found from one side only, re-sorting the extended list.
            for (int cell = 0; cell < cellCount; cell++)
                foreach (int other in Neighbors[cell])
                    if (Array.BinarySearch(Neighbors[other], cell) < 0)
                    {
                        var expanded = new List<int>(Neighbors[other]);
                        expanded.Add(cell);
                        expanded.Sort();
                        Neighbors[other] = expanded.ToArray();
                    }
        }

        /// <summary>
        /// Clamps the point to the map, then scans the 5×5 tiles around its tile for the nearest
        /// site, breaking ties toward the lower index. For example, x equal to Width falls in
        /// column Width-1.
        /// </summary>
        public int CellAt(double x, double y)
        {
            if (double.IsNaN(x) || double.IsNaN(y)) throw new ArgumentOutOfRangeException("x");
            x = Math.Max(0.0, Math.Min(Width, x));
            y = Math.Max(0.0, Math.Min(Height, y));
            int column = Math.Min(Width - 1, (int)x), row = Math.Min(Height - 1, (int)y);
            int result = row * Width + column;
            double bestDistance = double.PositiveInfinity;
            for (int r = Math.Max(0, row - 2); r <= Math.Min(Height - 1, row + 2); r++)
            for (int c = Math.Max(0, column - 2); c <= Math.Min(Width - 1, column + 2); c++)
            {
                int cell = r * Width + c;
                double dx = CentersX[cell] - x, dy = CentersY[cell] - y;
                double distance = dx * dx + dy * dy;
                if (distance < bestDistance || (distance == bestDistance && cell < result)) { result = cell; bestDistance = distance; }
            }
            return result;
        }

        public MapPoint SharedEdgeMidpoint(int first, int second)
        {
            MapPoint point;
            if (!TrySharedEdgeMidpoint(first, second, out point)) throw new ArgumentException("Sites do not share a Voronoi edge.");
            return point;
        }

        /// <summary>
        /// Requires the two cells to be listed neighbours. It then looks for a non-zero edge of the
        /// first polygon whose endpoints both lie on the bisector (within 1e-7) and returns its
        /// midpoint; otherwise it returns false with a default point.
        /// </summary>
        public bool TrySharedEdgeMidpoint(int first, int second, out MapPoint midpoint)
        {
            midpoint = new MapPoint();
            if (first < 0 || second < 0 || first >= Polygons.Length || second >= Polygons.Length ||
                Array.BinarySearch(Neighbors[first], second) < 0) return false;
            double sourceX = CentersX[first], sourceY = CentersY[first];
            double directionX = CentersX[second] - sourceX, directionY = CentersY[second] - sourceY;
            double limit = (directionX * directionX + directionY * directionY) * 0.5;
            MapPoint[] polygon = Polygons[first];
            for (int i = 0; i < polygon.Length; i++)
            {
                MapPoint a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                if (Math.Abs(directionX * (a.X - sourceX) + directionY * (a.Y - sourceY) - limit) > 1e-7 ||
                    Math.Abs(directionX * (b.X - sourceX) + directionY * (b.Y - sourceY) - limit) > 1e-7) continue;
                double edgeX = a.X - b.X, edgeY = a.Y - b.Y;
                if (edgeX * edgeX + edgeY * edgeY > 1e-16)
                {
                    midpoint = new MapPoint((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One Sutherland-Hodgman step against the half-plane p·n &lt;= limit. A vertex created on
        /// leaving the half-plane keeps the crossed edge's label. A vertex created on re-entering
        /// starts an edge along the new bisector, so it gets the edge argument.
        /// </summary>
        static int Clip(ClipVertex[] input, int count, ClipVertex[] output, double nx, double ny,
            double limit, int edge)
        {
            int next = 0;
            ClipVertex start = input[count - 1];
            double startValue = start.X * nx + start.Y * ny - limit;
            for (int i = 0; i < count; i++)
            {
                ClipVertex end = input[i];
                double endValue = end.X * nx + end.Y * ny - limit;
                bool startInside = startValue <= 0.0, endInside = endValue <= 0.0;
                if (startInside != endInside)
                {
                    // The two values have opposite signs here, so the denominator is non-zero and
                    // fraction lies in 0..1.
                    double fraction = startValue / (startValue - endValue);
                    output[next++] = new ClipVertex(
                        start.X + (end.X - start.X) * fraction,
                        start.Y + (end.Y - start.Y) * fraction,
                        startInside ? end.Edge : edge);
                }
                if (endInside) output[next++] = end;
                start = end;
                startValue = endValue;
            }
            return next;
        }
        /// <summary>
        /// Hashes seed, cell and salt into a 24-bit value scaled to [0, 1); the two salts give
        /// independent x and y jitter.
        /// </summary>
        static double Fraction(int seed, int cell, uint salt)
        {
            unchecked
            {
                uint value = (uint)(seed ^ ((cell + 1) * 0x9e3779b9) ^ (int)salt);
                value = (value ^ (value >> 16)) * 0x7feb352du;
                value = (value ^ (value >> 15)) * 0x846ca68bu;
                return ((value ^ (value >> 16)) & 0xffffff) / 16777216.0;
            }
        }
        struct ClipVertex
        {
            internal double X, Y;
            internal int Edge;
            internal ClipVertex(double x, double y, int edge) { X = x; Y = y; Edge = edge; }
        }
    }
}
