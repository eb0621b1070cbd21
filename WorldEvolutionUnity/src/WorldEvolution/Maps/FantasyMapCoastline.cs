/*
 * Bends each straight Voronoi edge between an owned cell (owner zero or more) and an unowned one
 * into a short polyline that repeats for the same inputs. It then rebuilds the outline of every
 * cell that touches such an edge. The constructor finds coast edges by probing just outside each
 * owned cell's edges. It subdivides each one with Refine (version 1 or lower) or with the
 * roughness-gated RefineNatural, and stores the result under a direction-free EdgeKey. A second
 * pass splices these polylines into the affected polygons, so CoastEdge and CellAt read the same
 * geometry the polygons show.
 */
using System;
using System.Collections.Generic;

namespace WorldEvolution.Maps
{
    /// <summary>
    /// Replaces each exposed sea boundary with exactly one low-amplitude,
    /// seed-reproducible coastline. Both cells use its refined coordinates.
    /// </summary>
    public sealed class FantasyMapCoastline
    {
        /// <summary>
        /// Shallow copy of the graph's polygon array: unrefined cells still share their arrays with
        /// the graph, while refined cells get new outline arrays.
        /// </summary>
        public readonly MapPoint[][] Polygons;
        readonly FantasyMapGraph _graph;
        /// <summary>
        /// Refined polyline per coast edge, running from the edge's first vertex in the owned
        /// cell's order to its second; both adjacent cells and CoastEdge read this same array.
        /// </summary>
        readonly Dictionary<EdgeKey, MapPoint[]> _coasts = new Dictionary<EdgeKey, MapPoint[]>();
        /// <summary>
        /// Set for each cell on either side of a stored coast edge; CellAt uses it to skip polygon
        /// tests for untouched cells.
        /// </summary>
        readonly bool[] _refined;

        /// <summary>
        /// Uses seed 0 and version 1, so the Refine path runs and no water body ids are needed.
        /// </summary>
        public FantasyMapCoastline(FantasyMapGraph graph, int[] owners) : this(graph, owners, 0, 1, null) { }
        public FantasyMapCoastline(FantasyMapGraph graph, int[] owners, int seed, int version, int[] waterBodyIds)
        {
            _graph = graph;
            Polygons = (MapPoint[][])graph.Polygons.Clone();
            _refined = new bool[Polygons.Length];
            // Only cells with a non-negative owner start coast edges, so each coast edge is
            // discovered from its owned side.
            for (int cell = 0; cell < owners.Length; cell++)
            {
                if (owners[cell] < 0) continue;
                MapPoint[] polygon = graph.Polygons[cell];
                for (int i = 0; i < polygon.Length; i++)
                {
                    MapPoint a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                    double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Sqrt(dx * dx + dy * dy);
                    if (length < 1e-6) continue;
                    double midpointX = (a.X + b.X) * 0.5, midpointY = (a.Y + b.Y) * 0.5;
                    // Polygons wind counterclockwise with y up, so (dy, -dx) is the outward
                    // normal; stepping 1e-5 past the edge midpoint lands in the cell across the
                    // edge.
                    int neighbor = graph.CellAt(midpointX + dy / length * 1e-5, midpointY - dx / length * 1e-5);
                    if (neighbor < 0 || neighbor == cell || owners[neighbor] >= 0) continue;
                    var key = new EdgeKey(a, b);
                    // EdgeKey ignores direction, so an edge that is already stored is not refined
                    // again.
                    if (_coasts.ContainsKey(key)) continue;
                    var refined = new List<MapPoint> { a };
                    // Per-edge starting state for Refine, mixed from the edge key and both cell
                    // indices, so adjacent edges wobble differently while the same inputs repeat
                    // the same shape.
                    uint edgeNoise = unchecked((uint)(key.GetHashCode() ^ cell * unchecked((int)2654435761U) ^
                        neighbor * unchecked((int)2246822519U)));
                    // Perpendicular distance from each center to the edge line (cross product over
                    // edge length). Capping the shift at a fifth of the nearer distance keeps
                    // displacement small for both cells; distances 0.5 and 0.4 give a maximumShift
                    // of 0.08.
                    double firstCenter = Math.Abs(dx * (graph.CentersY[cell] - a.Y) - dy * (graph.CentersX[cell] - a.X)) / length;
                    double secondCenter = Math.Abs(dx * (graph.CentersY[neighbor] - a.Y) - dy * (graph.CentersX[neighbor] - a.X)) / length;
                    double maximumShift = Math.Min(firstCenter, secondCenter) * 0.2;
                    if (version <= 1)
                    {
                        Refine(refined, a, b, a, b, graph.Polygons[cell], graph.Polygons[neighbor],
                            maximumShift, edgeNoise, 0);
                    }
                    else
                    {
                        // A neighbour with a positive water body id counts as a lake, which
                        // RefineNatural subdivides less often and displaces less.
                        bool lake = waterBodyIds != null && neighbor < waterBodyIds.Length && waterBodyIds[neighbor] > 0;
                        var firstPoint = new MapPoint(graph.CentersX[cell], graph.CentersY[cell]);
                        var secondPoint = new MapPoint(graph.CentersX[neighbor], graph.CentersY[neighbor]);
                        // The roughness field scale is 14% of the shorter map side, but at least
                        // 6: a 100 by 60 map gives 8.4, and a 30 by 30 map gives 6.
                        RefineNatural(refined, a, b, a, b, graph.Polygons[cell], graph.Polygons[neighbor],
                            firstPoint, secondPoint, maximumShift, seed,
                            Math.Max(6.0, Math.Min(graph.Width, graph.Height) * 0.14), lake, 0);
                    }
                    // Each polyline starts at a and ends at b, so its ends stay on the original
                    // vertices shared with the neighbouring edges of the outline.
                    _coasts.Add(key, refined.ToArray());
                    _refined[cell] = _refined[neighbor] = true;
                }
            }
            // This runs as a separate pass after all coasts are known, because a cell's outline
            // can include edges discovered while scanning other cells.
            for (int cell = 0; cell < Polygons.Length; cell++)
            {
                if (!_refined[cell]) continue;
                MapPoint[] polygon = graph.Polygons[cell];
                var outline = new List<MapPoint>();
                for (int i = 0; i < polygon.Length; i++)
                {
                    MapPoint a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                    if (!_coasts.TryGetValue(new EdgeKey(a, b), out MapPoint[] edge))
                    {
                        outline.Add(a);
                        continue;
                    }
                    // When a is nearer edge[0], the stored points are copied forward; otherwise
                    // they are copied backward. Either way the outline walks the coast from a
                    // toward b in this cell's own winding.
                    bool reversed = DistanceSquared(a, edge[0]) < DistanceSquared(a, edge[edge.Length - 1]);
                    // The point at b is left out because the next edge of the outline starts with
                    // it; this avoids duplicate vertices.
                    for (int j = 0; j < edge.Length - 1; j++)
                        outline.Add(edge[reversed ? j : edge.Length - 1 - j]);
                }
                Polygons[cell] = outline.ToArray();
            }
        }

        /// <summary>
        /// Midpoint displacement to a fixed depth of two gives four segments, so each edge becomes
        /// five points. The perpendicular shift is limited by the per-edge cap, by 18% of the
        /// segment length and by 22% of the clearance to the cells' other edges, then divided by
        /// depth+1.
        /// </summary>
        static void Refine(List<MapPoint> points, MapPoint a, MapPoint b,
            MapPoint originalA, MapPoint originalB, MapPoint[] first, MapPoint[] second,
            double maximumShift, uint noise, int depth)
        {
            if (depth == 2) { points.Add(b); return; }
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            var middle = new MapPoint { X = (a.X + b.X) * 0.5, Y = (a.Y + b.Y) * 0.5 };
            double clearance = Math.Min(
                Clearance(middle, first, originalA, originalB),
                Clearance(middle, second, originalA, originalB));
            double amplitude = Math.Min(maximumShift, Math.Min(length * 0.18, clearance * 0.22)) / (depth + 1);
            // Xorshift step. The two children receive the state xored with different constants, so
            // the halves diverge.
            noise ^= noise << 13; noise ^= noise >> 17; noise ^= noise << 5;
            // The low 16 bits are mapped to -1..1: 0 gives -1 and 65535 gives 1.
            double shift = ((noise & 0xffffU) / 32767.5 - 1.0) * amplitude;
            // Zero-length segments are left unmoved to avoid dividing by zero.
            if (length > 1e-6) { middle.X += -dy / length * shift; middle.Y += dx / length * shift; }
            Refine(points, a, middle, originalA, originalB, first, second, maximumShift, noise ^ 0x9e3779b9U, depth + 1);
            Refine(points, middle, b, originalA, originalB, first, second, maximumShift, noise ^ 0x85ebca6bU, depth + 1);
        }

        /// <summary>
        /// Like Refine, but it goes up to depth three (eight segments). It stops early on segments
        /// shorter than 0.12, or where roughness is below 0.25 (0.5 beside lakes), so smooth
        /// stretches stay straight.
        /// </summary>
        static void RefineNatural(List<MapPoint> points, MapPoint a, MapPoint b,
            MapPoint originalA, MapPoint originalB, MapPoint[] first, MapPoint[] second,
            MapPoint firstCenter, MapPoint secondCenter, double maximumShift, int seed,
            double fieldScale, bool lake, int depth)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Sqrt(dx * dx + dy * dy);
            var middle = new MapPoint((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
            double roughness = RoughnessAt(seed, middle.X, middle.Y, fieldScale);
            if (depth == 3 || length < 0.12 || roughness < (lake ? 0.5 : 0.25)) { points.Add(b); return; }
            double clearance = Math.Min(
                Clearance(middle, first, originalA, originalB),
                Clearance(middle, second, originalA, originalB));
            double amplitude = Math.Min(maximumShift, Math.Min(length * 0.24, clearance * 0.22)) *
                roughness * (lake ? 0.55 : 1.0) / (depth + 1);
            // SegmentNoise depends only on the quantised, direction-free endpoints and the depth,
            // so a segment gets the same shift whichever way it is walked.
            double shift = (SegmentNoise(seed, a, b, depth) * 2.0 - 1.0) * amplitude;
            MapPoint selected = middle;
            // Each rejected candidate halves the shift, so the last try uses 1/2048 of it. After
            // twelve failures the undisplaced midpoint is used.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                selected = new MapPoint(middle.X - dy / length * shift, middle.Y + dx / length * shift);
                // A valid point lies on the inner side of every other edge of both cells. The two
                // new pieces must also keep the original edge's turn as seen from each center
                // (left of the owned center, right of the neighbour's), so neither outline folds
                // back over its center.
                bool valid = InsideCorridor(selected, first, originalA, originalB) &&
                    InsideCorridor(selected, second, originalA, originalB) &&
                    Cross(firstCenter, a, selected) >= -1e-12 && Cross(firstCenter, selected, b) >= -1e-12 &&
                    Cross(secondCenter, a, selected) <= 1e-12 && Cross(secondCenter, selected, b) <= 1e-12;
                if (valid) break;
                shift *= 0.5;
                selected = middle;
            }
            RefineNatural(points, a, selected, originalA, originalB, first, second,
                firstCenter, secondCenter, maximumShift, seed, fieldScale, lake, depth + 1);
            RefineNatural(points, selected, b, originalA, originalB, first, second,
                firstCenter, secondCenter, maximumShift, seed, fieldScale, lake, depth + 1);
        }
        /// <summary>
        /// True when point is on or left of every edge except the one matching a-b; for
        /// counterclockwise polygons, left is the inner side.
        /// </summary>
        static bool InsideCorridor(MapPoint point, MapPoint[] polygon, MapPoint a, MapPoint b)
        {
            var owned = new EdgeKey(a, b);
            for (int i = 0; i < polygon.Length; i++)
            {
                MapPoint start = polygon[i], end = polygon[(i + 1) % polygon.Length];
                if (new EdgeKey(start, end).Equals(owned)) continue;
                if (Cross(start, end, point) < -1e-12) return false;
            }
            return true;
        }
        /// <summary>
        /// Twice the signed area of the triangle origin, a, b; it is positive when b lies
        /// counterclockwise from a around origin.
        /// </summary>
        static double Cross(MapPoint origin, MapPoint a, MapPoint b)
        {
            return (a.X - origin.X) * (b.Y - origin.Y) - (a.Y - origin.Y) * (b.X - origin.X);
        }
        /// <summary>
        /// Blends a broad field with a half-scale detail field, stretches the contrast about 0.5 by
        /// 1.9, clamps to 0..1 and raises the result to the power 1.5. For example, both fields at
        /// 0.5 give 0.5 and then about 0.354, which passes the sea threshold of 0.25 but not the
        /// lake threshold of 0.5.
        /// </summary>
        static double RoughnessAt(int seed, double x, double y, double scale)
        {
            double broad = FieldAt(seed, x, y, scale);
            double detail = FieldAt(unchecked(seed ^ unchecked((int)0x9e3779b9)), x, y, scale * 0.5);
            double center = Math.Max(0, Math.Min(1, (broad * 0.65 + detail * 0.35 - 0.5) * 1.9 + 0.5));
            return Math.Pow(center, 1.5);
        }
        /// <summary>
        /// Value noise: the four surrounding lattice corners are hashed and blended with smoothstep
        /// weights, giving a continuous value in 0..1.
        /// </summary>
        static double FieldAt(int seed, double x, double y, double scale)
        {
            double gx = x / scale, gy = y / scale;
            int ix = (int)Math.Floor(gx), iy = (int)Math.Floor(gy);
            double tx = gx - ix, ty = gy - iy;
            double sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);
            double top = Noise(seed, ix, iy) * (1 - sx) + Noise(seed, ix + 1, iy) * sx;
            double bottom = Noise(seed, ix, iy + 1) * (1 - sx) + Noise(seed, ix + 1, iy + 1) * sx;
            return top * (1 - sy) + bottom * sy;
        }
        static double SegmentNoise(int seed, MapPoint a, MapPoint b, int depth)
        {
            var key = new EdgeKey(a, b);
            // Key coordinates are stored in millionths, so multiplying by 0.000064 rounds each
            // point to a 1/64 unit grid.
            return Noise(seed, (int)Math.Round(key.AX * 0.000064), (int)Math.Round(key.AY * 0.000064),
                (int)Math.Round(key.BX * 0.000064), (int)Math.Round(key.BY * 0.000064), depth);
        }
        static double Noise(int seed, params int[] values)
        {
            unchecked
            {
                uint value = (uint)seed;
                // Folds each value into the state with an xor, a multiply and a shift, then
                // finishes with an avalanche; dividing by 2^32 maps the result into [0, 1).
                foreach (int item in values) { value = (value ^ (uint)item) * 1540483477U; value ^= value >> 13; }
                value = (value ^ (value >> 16)) * 2246822507U;
                value = (value ^ (value >> 13)) * 3266489909U;
                return (value ^ (value >> 16)) / 4294967296.0;
            }
        }

        public MapPoint[] CoastEdge(MapPoint a, MapPoint b)
        {
            // Edges with no stored coast come back as the straight pair, so callers can draw any
            // edge the same way. A stored array is returned as is, not copied.
            return _coasts.TryGetValue(new EdgeKey(a, b), out MapPoint[] edge) ? edge : new[] { a, b };
        }

        /// <summary>
        /// Distance from point to the nearest other edge of the polygon. The shared edge is skipped
        /// because the displaced point starts near it.
        /// </summary>
        static double Clearance(MapPoint point, MapPoint[] polygon, MapPoint a, MapPoint b)
        {
            double clearance = double.MaxValue;
            var owned = new EdgeKey(a, b);
            for (int i = 0; i < polygon.Length; i++)
            {
                MapPoint start = polygon[i], end = polygon[(i + 1) % polygon.Length];
                if (new EdgeKey(start, end).Equals(owned)) continue;
                double dx = end.X - start.X, dy = end.Y - start.Y;
                double lengthSquared = dx * dx + dy * dy;
                // The projection is clamped to 0..1 so the distance is to the segment rather than
                // its infinite line; a degenerate edge measures to its start.
                double along = lengthSquared <= 0 ? 0 :
                    Math.Max(0, Math.Min(1, ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared));
                double projectedX = point.X - start.X - along * dx;
                double projectedY = point.Y - start.Y - along * dy;
                clearance = Math.Min(clearance, Math.Sqrt(projectedX * projectedX + projectedY * projectedY));
            }
            return clearance;
        }
        static double DistanceSquared(MapPoint a, MapPoint b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// The nearest site is exact only for unrefined cells. A displaced coast can put the point
        /// inside a neighbour, so this tests neighbours and then neighbours of neighbours before
        /// falling back to the nearest site.
        /// </summary>
        public int CellAt(double x, double y)
        {
            int nearest = _graph.CellAt(x, y);
            if (nearest < 0) return -1;
            if (!_refined[nearest] || Contains(Polygons[nearest], x, y)) return nearest;
            foreach (int neighbor in _graph.Neighbors[nearest])
                if (Contains(Polygons[neighbor], x, y)) return neighbor;
            foreach (int neighbor in _graph.Neighbors[nearest])
                foreach (int second in _graph.Neighbors[neighbor])
                    if (Contains(Polygons[second], x, y)) return second;
            return nearest;
        }
        /// <summary>
        /// Even-odd ray cast toward +x. The straddle test ensures p.Y and q.Y differ, so the
        /// division is defined.
        /// </summary>
        public static bool Contains(MapPoint[] polygon, double x, double y)
        {
            bool inside = false;
            for (int a = 0, b = polygon.Length - 1; a < polygon.Length; b = a++)
            {
                MapPoint p = polygon[a], q = polygon[b];
                if ((p.Y > y) != (q.Y > y) && x < (q.X - p.X) * (y - p.Y) / (q.Y - p.Y) + p.X) inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Direction-free edge identity: endpoints are rounded to millionths and ordered by x then
        /// y, so (a, b) and (b, a) compare equal. Vertices computed separately by each cell match
        /// when they round alike.
        /// </summary>
        struct EdgeKey : IEquatable<EdgeKey>
        {
            public long AX, AY, BX, BY;
            public EdgeKey(MapPoint a, MapPoint b)
            {
                long ax = (long)Math.Round(a.X * 1000000), ay = (long)Math.Round(a.Y * 1000000);
                long bx = (long)Math.Round(b.X * 1000000), by = (long)Math.Round(b.Y * 1000000);
                if (ax > bx || (ax == bx && ay > by)) { AX = bx; AY = by; BX = ax; BY = ay; }
                else { AX = ax; AY = ay; BX = bx; BY = by; }
            }
            public bool Equals(EdgeKey other) { return AX == other.AX && AY == other.AY && BX == other.BX && BY == other.BY; }
            public override bool Equals(object value) { return value is EdgeKey && Equals((EdgeKey)value); }
            public override int GetHashCode() { return unchecked((((AX.GetHashCode() * 397) ^ AY.GetHashCode()) * 397 ^ BX.GetHashCode()) * 397 ^ BY.GetHashCode()); }
        }
    }
    public struct MapPoint { public double X, Y; public MapPoint(double x, double y) { X = x; Y = y; } }
}
