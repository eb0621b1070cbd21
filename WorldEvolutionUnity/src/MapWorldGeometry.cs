/*
 * Caches map geometry for graph-based worlds (mapGeometryVersion 1) and converts between cells and
 * positions. Graph rebuilds FantasyMapGraph when the seed or size changes and discards the
 * coastline caches. Coast uses array reference checks as a fast path, then rebuilds
 * FantasyMapCoastline only when the coastline version changes or the land and lake masks actually
 * differ. Center, RawCellAt and CellAt fall back to a regular grid when there is no graph.
 */
using System;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    internal static class MapWorldGeometry
    {
        /// <summary>
        /// Single-slot caches shared by every caller. _owners and _waterBodies hold array
        /// references so that Coast can compare them by identity.
        /// </summary>
        private static FantasyMapGraph _graph;
        private static FantasyMapCoastline _coast;
        private static int _seed;
        private static int[] _owners;
        private static int _coastVersion;
        private static int[] _waterBodies;
        private static bool[] _land;
        private static bool[] _lakes;

        internal static bool IsGraph(WorldData world)
        {
            return world != null && world.mapGeometryVersion == 1;
        }

        internal static FantasyMapGraph Graph(WorldData world)
        {
            if (!IsGraph(world)) return null;
            // The seed is compared with the stored _seed, while width and height are read from the
            // cached graph.
            if (_graph == null || _seed != world.seed || _graph.Width != world.width || _graph.Height != world.height)
            {
                _graph = new FantasyMapGraph(world.seed, world.width, world.height);
                _seed = world.seed;
                _coast = null;
                _owners = null;
                _land = null;
                _lakes = null;
                _waterBodies = null;
            }
            return _graph;
        }

        internal static FantasyMapCoastline Coast(WorldData world)
        {
            FantasyMapGraph graph = Graph(world);
            if (graph == null) return null;
            // The array references are compared, not their contents. An edit in place to the same
            // array is missed here, which is why RefreshCoast exists.
            if (_coast == null || _coastVersion != world.coastlineVersion || _owners != world.cells || _waterBodies != world.waterBodyIds)
            {
                bool changed = _coast == null || _coastVersion != world.coastlineVersion
                    || _land == null || _land.Length != world.cells.Length;
                // Only the land mask and lake flags decide a rebuild. A cell passing from one
                // owner to another while staying land keeps the current coastline.
                if (!changed) for (int i = 0; i < _land.Length; i++) if (_land[i] != (world.cells[i] >= 0) || _lakes[i] != IsLake(world, i)) { changed = true; break; }
                if (changed)
                _coast = new FantasyMapCoastline(graph, world.cells, world.seed, world.coastlineVersion, world.waterBodyIds);
                if (changed) { _land = new bool[world.cells.Length]; _lakes = new bool[world.cells.Length]; for (int i = 0; i < _land.Length; i++) { _land[i] = world.cells[i] >= 0; _lakes[i] = IsLake(world, i); } }
                _owners = world.cells;
                _waterBodies = world.waterBodyIds;
                _coastVersion = world.coastlineVersion;
            }
            return _coast;
        }

        internal static void RefreshCoast(WorldData world)
        {
            // Clearing the stored references forces Coast into the mask comparison, so edits made
            // in place to cells or waterBodyIds are picked up.
            _owners = null;
            _waterBodies = null;
            Coast(world);
        }


        private static bool IsLake(WorldData world, int cell)
        {
            // Cells beyond the end of waterBodyIds count as not lake.
            return world.waterBodyIds != null && cell < world.waterBodyIds.Length && world.waterBodyIds[cell] > 0;
        }

        internal static UnityEngine.Vector2 Center(WorldData world, int cell)
        {
            FantasyMapGraph graph = Graph(world);
            return graph == null
                ? new UnityEngine.Vector2(cell % world.width + .5f, cell / world.width + .5f)
                : new UnityEngine.Vector2((float)graph.CentersX[cell], (float)graph.CentersY[cell]);
        }

        internal static UnityEngine.Vector2 NormalizedCenter(WorldData world, int cell)
        {
            UnityEngine.Vector2 p = Center(world, cell);
            return new UnityEngine.Vector2(p.x / world.width, p.y / world.height);
        }

        internal static int RawCellAt(WorldData world, UnityEngine.Vector2 normalized)
        {
            // Coordinates outside 0..1 return -1. Exactly 1 is clamped to the last row or column,
            // so x = 1 at width 10 gives column 9.
            if (normalized.x < 0 || normalized.y < 0 || normalized.x > 1f || normalized.y > 1f) return -1;
            FantasyMapCoastline coast = Coast(world);
            return coast == null
                ? Math.Min(world.height - 1, (int)(normalized.y * world.height)) * world.width
                  + Math.Min(world.width - 1, (int)(normalized.x * world.width))
                : coast.CellAt(normalized.x * world.width, normalized.y * world.height);
        }

        internal static int CellAt(WorldData world, UnityEngine.Vector2 normalized)
        {
            int cell = RawCellAt(world, normalized);
            // Also rejects cells whose owner value is negative, which this code treats as not
            // land.
            return cell < 0 || world.cells[cell] < 0 ? -1 : cell;
        }
    }
}
