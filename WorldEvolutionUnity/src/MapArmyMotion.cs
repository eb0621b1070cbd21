/*
 * Smooths army positions on the map between world snapshots. Accept compares each WorldData with
 * the previous one and keeps one March per army. A march gets a single point when an army appears,
 * jumps or time rewinds, and a multi-point route when it moved during a step that just happened.
 * Advance plays marches forward in real time scaled by game speed. TryGetPosition samples the
 * current point on the path, or a patrol sway around the end point once the march is done. The
 * last month, day, seed, size, geometry version and world id are kept to detect steps and rewinds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    internal sealed class MapArmyMotion
    {
        /// <summary>
        /// Durations in the scaled time Advance accumulates: 4.5 for moves outside cultivation, 0.6
        /// for cultivation-day moves.
        /// </summary>
        const float MarchSeconds = 4.5f;
        const float CultivationDaySeconds = 0.6f;
        /// <summary>
        /// Animation state for one army. It holds a polyline with cumulative distances, playback
        /// time against duration, and idle time after arrival for the patrol sway. It also keeps
        /// the country, province, cell and move stamp that the next Accept compares against.
        /// </summary>
        sealed class March
        {
            public int armyId;
            public int country;
            public int province;
            public int cell;
            public Vector2[] points;
            /// <summary>
            /// distances[i] is the path length from points[0] to points[i]. distances[0] is 0, and
            /// length equals the last entry.
            /// </summary>
            public float[] distances;
            public Vector2 patrolPoint;
            public float duration = MarchSeconds;
            public bool patrol = true;
            public float length;
            public float elapsed;
            public float idleElapsed;
            /// <summary>
            /// The army's lastMovedAtDay seen at the previous Accept; a larger value later signals
            /// a new move.
            /// </summary>
            public int lastMoveStamp;

            /// <summary>
            /// While moving, the elapsed fraction is turned into a travelled distance and the
            /// segment containing it is found. For points (0,0),(3,0),(3,4) the distances are
            /// 0,3,7. At half time the distance is 3.5, which falls in segment 2 with t = 0.5/4 =
            /// 0.125, giving (3,0.5).
            /// </summary>
            public Vector2 Position()
            {
                // After arrival a patrolling march waits 0.8 before swaying. Sway = (1−cos)·0.38
                // ranges from 0 to 0.76, so the army goes at most 76% of the way to patrolPoint
                // and back. The period runs from 2.8 to 4.55 depending on armyId % 6.
                if (points.Length == 1 || elapsed >= duration || length <= 0f)
                {
                    Vector2 held = points[points.Length - 1];
                    if (!patrol)
                        return held;
                    const float pauseBeforePost = 0.8f;
                    if (idleElapsed <= pauseBeforePost)
                        return held;
                    float post = 2.8f + armyId % 6 * 0.35f;
                    float pace = (idleElapsed - pauseBeforePost)
                        * Mathf.PI * 2f / post;
                    float sway = (1f - Mathf.Cos(pace)) * 0.38f;
                    return Vector2.Lerp(held, patrolPoint, sway);
                }
                float distance = length
                    * Mathf.Clamp01(elapsed / duration);
                int segment = 1;
                while (segment < distances.Length - 1
                    && distances[segment] < distance)
                    segment++;
                float span = distances[segment] - distances[segment - 1];
                // A zero-length segment from repeated points yields t = 1 instead of dividing by
                // zero.
                float t = span <= 0f ? 1f
                    : (distance - distances[segment - 1]) / span;
                return Vector2.Lerp(points[segment - 1], points[segment], t);
            }

            /// <summary>
            /// The path must hold at least one point, since the last distance is read. Resetting
            /// elapsed and idle time restarts playback from the path's first point.
            /// </summary>
            public void SetPath(List<Vector2> path)
            {
                points = path.ToArray();
                distances = new float[points.Length];
                for (int i = 1; i < points.Length; i++)
                    distances[i] = distances[i - 1]
                        + Vector2.Distance(points[i - 1], points[i]);
                length = distances[distances.Length - 1];
                elapsed = 0f;
                idleElapsed = 0f;
            }
        }

        /// <summary>
        /// Marches are keyed by army id. The province lookup is rebuilt on every Accept. _seen and
        /// _removed are reused scratch sets for pruning armies missing from the new snapshot.
        /// </summary>
        readonly Dictionary<int, March> _marches
            = new Dictionary<int, March>();
        readonly Dictionary<int, ProvinceData> _provinces
            = new Dictionary<int, ProvinceData>();
        readonly HashSet<int> _seen = new HashSet<int>();
        readonly List<int> _removed = new List<int>();
        WorldData _world;
        int _month;
        int _day;
        int _seed;
        int _width;
        int _height;
        int _geometryVersion;
        string _worldId;

        /// <summary>
        /// With _world null, the next Accept treats time as rewound and rebuilds every march as a
        /// snap.
        /// </summary>
        internal void Clear()
        {
            _marches.Clear();
            _world = null;
        }

        internal void Accept(WorldData world)
        {
            // A world without cells or with a non-positive size clears all motion.
            if (world == null || world.cells == null || world.width <= 0
                || world.height <= 0)
            {
                Clear();
                return;
            }
            // Rewind covers the first snapshot, a different world (seed, size, geometry version or
            // id), an earlier month, or in cultivation an earlier day in the same month. All
            // marches are then dropped, so every army snaps.
            bool timeRewound = _world == null || world.seed != _seed
                || world.width != _width || world.height != _height
                || world.mapGeometryVersion != _geometryVersion
                || world.worldId != _worldId
                || world.elapsedMonths < _month
                || (world.isCultivation && world.elapsedMonths == _month
                    && world.day < _day);
            // In cultivation, month 5 day 3 followed by month 5 day 4 counts as a step. Outside
            // cultivation only a later month does.
            bool stepped = !timeRewound
                && (world.elapsedMonths > _month
                    || (world.isCultivation && world.day > _day));
            if (timeRewound)
                _marches.Clear();
            _provinces.Clear();
            if (world.provinces != null)
                foreach (ProvinceData province in world.provinces)
                    if (province != null)
                        _provinces[province.id] = province;
            _seen.Clear();
            if (world.armies != null)
                foreach (FieldArmyData army in world.armies)
                {
                    // Skipped armies stay out of _seen, so their marches are removed after the
                    // loop.
                    if (army == null || !_provinces.TryGetValue(
                        army.currentProvinceId, out ProvinceData province)
                        || province.capitalCell < 0
                        || province.capitalCell >= world.cells.Length)
                        continue;
                    _seen.Add(army.id);
                    // In cultivation, an army with a map position uses its exact coordinates;
                    // otherwise it uses the centre of its province's capital cell.
                    Vector2 destination = world.isCultivation
                        && army.hasMapPosition
                        ? new Vector2(
                            army.mapX,
                            army.mapY
                        )
                        : CellPoint(world, province.capitalCell);
                    // A march is new when the army is unknown or, outside cultivation, has changed
                    // country. It starts as one point at the destination, so the army appears
                    // without animation. Only non-cultivation marches patrol.
                    if (!_marches.TryGetValue(army.id, out March march)
                        || (!world.isCultivation
                            && march.country != army.countryId))
                    {
                        march = new March {
                            armyId = army.id,
                            country = army.countryId,
                            province = province.id,
                            cell = province.capitalCell,
                            duration = world.isCultivation
                                ? CultivationDaySeconds
                                : MarchSeconds,
                            patrol = !world.isCultivation,
                            lastMoveStamp = army.lastMovedAtDay
                        };
                        march.SetPath(new List<Vector2> { destination });
                        _marches[army.id] = march;
                    }
                    else if (world.isCultivation && army.hasMapPosition)
                    {
                        // Nothing changes when the destination moved by 0.0001 or less. Otherwise
                        // the route is animated only if the world stepped, is not paused and the
                        // move stamp advanced; else the path is just the destination, a snap.
                        if (Vector2.Distance(
                            march.points[march.points.Length - 1], destination
                        ) > 0.0001f)
                        {
                            List<Vector2> path = new List<Vector2>();
                            if (stepped && !world.isPaused
                                && army.lastMovedAtDay > march.lastMoveStamp)
                            {
                                // The route starts at the current sampled position and finishes
                                // any points the interrupted march had not reached. It then passes
                                // each in-range daily travel cell before the destination.
                                path.Add(march.Position());
                                AppendPendingMarch(march, path);
                                if (army.dailyTravelCells != null)
                                    foreach (int cell in army.dailyTravelCells)
                                        if (cell >= 0
                                            && cell < world.cells.Length)
                                            AppendPoint(
                                                world,
                                                path,
                                                CellPoint(world, cell)
                                            );
                            }
                            AppendPoint(world, path, destination);
                            march.SetPath(path);
                        }
                        // This bookkeeping runs even when the position did not change.
                        march.country = army.countryId;
                        march.province = province.id;
                        march.cell = province.capitalCell;
                    }
                    else if (march.province != province.id
                        || march.cell != province.capitalCell)
                    {
                        List<Vector2> path = new List<Vector2> {
                            march.Position()
                        };
                        // Animate only for a fresh step that is not paused, with a current move
                        // stamp, and only if the army came from the province the march showed.
                        // Outside cultivation the stamp is current when the army moved in this
                        // very month. An army that crossed several provinces between snapshots
                        // fails the last test and snaps.
                        bool movedNow = stepped && !world.isPaused
                            && (world.isCultivation
                                ? army.lastMovedAtDay > march.lastMoveStamp
                                : army.lastMovedAtMonth
                                    == world.elapsedMonths)
                            && army.previousProvinceId == march.province;
                        if (movedNow)
                        {
                            AppendPendingMarch(march, path);
                            // If no land route exists through the two provinces, movedNow becomes
                            // false and the partly built path is replaced by a snap.
                            movedNow = AppendLandRoute(
                                world,
                                march.cell,
                                province.capitalCell,
                                march.province,
                                province.id,
                                path
                            );
                        }
                        if (!movedNow)
                            path = new List<Vector2> { destination };
                        march.SetPath(path);
                        march.province = province.id;
                        march.cell = province.capitalCell;
                    }
                    else if (stepped && world.isPaused)
                    {
                        // A step that arrives while paused resets the march to a single point at
                        // the destination.
                        march.SetPath(new List<Vector2> { destination });
                    }
                    // Recorded on every Accept so the next comparison reacts only to newer moves.
                    march.lastMoveStamp = army.lastMovedAtDay;
                    if (march.patrol)
                        march.patrolPoint = PatrolPoint(
                            world,
                            province.capitalCell,
                            province.id,
                            army.id
                        );
                }
            // Ids are collected first because a Dictionary cannot be changed while its keys are
            // being enumerated.
            _removed.Clear();
            foreach (int armyId in _marches.Keys)
                if (!_seen.Contains(armyId))
                    _removed.Add(armyId);
            foreach (int removed in _removed)
                _marches.Remove(removed);
            // These values are the baseline for step and rewind detection on the next Accept.
            _world = world;
            _month = world.elapsedMonths;
            _day = world.day;
            _worldId = world.worldId;
            _seed = world.seed;
            _width = world.width;
            _height = world.height;
            _geometryVersion = world.mapGeometryVersion;
        }

        /// <summary>
        /// Horizon is real seconds times speed clamped to 1–8, so 0.1 s at speed 3 gives 0.3. A
        /// march with 4.4 of 4.5 elapsed takes 0.1 and adds the remaining 0.2 to idle time. While
        /// paused, patrol sway freezes too.
        /// </summary>
        internal void Advance(float realSeconds, int speed, bool paused)
        {
            if (paused || realSeconds <= 0f)
                return;
            float horizon = realSeconds * Mathf.Clamp(speed, 1, 8);
            foreach (March march in _marches.Values)
            {
                if (march.length <= 0f || march.points.Length == 1
                    || march.elapsed >= march.duration)
                {
                    march.idleElapsed += horizon;
                    continue;
                }
                float delta = Mathf.Min(horizon, march.duration - march.elapsed);
                march.elapsed += delta;
                march.idleElapsed += horizon - delta;
            }
        }

        /// <summary>
        /// Returns false with a default vector for armies Accept has not kept; positions share the
        /// coordinate space of MapWorldGeometry.Center.
        /// </summary>
        internal bool TryGetPosition(int armyId, out Vector2 cellPosition)
        {
            if (_marches.TryGetValue(armyId, out March march))
            {
                cellPosition = march.Position();
                return true;
            }
            cellPosition = default;
            return false;
        }

        static Vector2 CellPoint(WorldData world, int cell)
        {
            return MapWorldGeometry.Center(world, cell);
        }

        /// <summary>
        /// On graph maps, when the target lies in a different cell that shares an edge with the
        /// previous point's cell, that edge's midpoint is inserted first. The route then crosses
        /// cell borders at the shared edge. On grid maps, or with an empty path, only the target is
        /// appended.
        /// </summary>
        static void AppendPoint(
            WorldData world, List<Vector2> path, Vector2 target
        )
        {
            if (path.Count > 0 && MapWorldGeometry.IsGraph(world))
            {
                FantasyMapGraph graph = MapWorldGeometry.Graph(world);
                Vector2 previous = path[path.Count - 1];
                int from = graph.CellAt(previous.x, previous.y);
                int to = graph.CellAt(target.x, target.y);
                if (from != to && graph.TrySharedEdgeMidpoint(
                    from, to, out MapPoint joint
                ))
                    path.Add(new Vector2((float)joint.X, (float)joint.Y));
            }
            path.Add(target);
        }

        /// <summary>
        /// Appends the points the march has not yet passed. With distances 0,3,7 and 3.5 travelled,
        /// only points[2] is added; a finished march adds nothing.
        /// </summary>
        static void AppendPendingMarch(March march, List<Vector2> path)
        {
            float distance = march.length
                * Mathf.Clamp01(march.elapsed / march.duration);
            for (int i = 1; i < march.points.Length; i++)
                if (march.distances[i] > distance)
                    path.Add(march.points[i]);
        }

        /// <summary>
        /// Picks the point a patrolling army sways toward, falling back to the capital centre when
        /// province ids are missing or do not match the cell count.
        /// </summary>
        static Vector2 PatrolPoint(
            WorldData world, int capitalCell, int provinceId, int armyId
        )
        {
            Vector2 post = CellPoint(world, capitalCell);
            if (world.provinceIds == null
                || world.provinceIds.Length != world.cells.Length)
                return post;
            // The neighbour scan starts at armyId % count, so armies in one province tend to pick
            // different neighbours. The first neighbour in the same province with a non-negative
            // cell wins, and the result lies 85% of the way to the shared edge midpoint.
            if (MapWorldGeometry.IsGraph(world))
            {
                FantasyMapGraph graph = MapWorldGeometry.Graph(world);
                int[] vertices = graph.Neighbors[capitalCell];
                for (int attempt = 0; attempt < vertices.Length; attempt++)
                {
                    int c = vertices[(attempt + armyId % vertices.Length)
                        % vertices.Length];
                    if (world.cells[c] < 0 || world.provinceIds[c] != provinceId)
                        continue;
                    MapPoint joint = graph.SharedEdgeMidpoint(capitalCell, c);
                    return Vector2.Lerp(
                        post, new Vector2((float)joint.X, (float)joint.Y), 0.85f
                    );
                }
                return post;
            }
            // On grids, four directions are tried, starting at (armyId·7) % 4. Each walk runs up
            // to maximumStep cells: width/80 rounded and clamped to 1–4, so width 160 gives 2 and
            // 320 gives 4. A walk stops at the map edge, a negative cell or another province. The
            // farthest reach across all directions wins, and the first direction wins ties.
            int x = capitalCell % world.width;
            int y = capitalCell / world.width;
            int maximumStep = Mathf.Clamp(
                Mathf.RoundToInt(world.width / 80f), 1, 4
            );
            int lastSafe = capitalCell;
            int lastStep = 0;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                int direction = (armyId * 7 + attempt) % 4;
                int dx = direction == 0 ? 1 : direction == 1 ? -1 : 0;
                int dy = direction == 2 ? 1 : direction == 3 ? -1 : 0;
                for (int step = 1; step <= maximumStep; step++)
                {
                    int nx = x + dx * step;
                    int ny = y + dy * step;
                    if (nx < 0 || nx >= world.width || ny < 0
                        || ny >= world.height)
                        break;
                    int c = ny * world.width + nx;
                    if (world.cells[c] < 0 || world.provinceIds[c] != provinceId)
                        break;
                    if (step <= lastStep)
                        continue;
                    lastSafe = c;
                    lastStep = step;
                }
            }
            return CellPoint(world, lastSafe);
        }

        /// <summary>
        /// Breadth-first search from cell from to cell to. It only enters non-negative cells in the
        /// origin or destination province, using graph neighbours or four grid neighbours. It
        /// returns false if an endpoint is invalid or to is unreachable. Otherwise it appends the
        /// route after from, because the path already begins at the army's current position.
        /// </summary>
        static bool AppendLandRoute(
            WorldData world,
            int from,
            int to,
            int fromProvince,
            int toProvince,
            List<Vector2> path
        )
        {
            if (from < 0 || from >= world.cells.Length || world.cells[from] < 0
                || world.cells[to] < 0)
                return false;
            // -1 marks unvisited. parents[from] = from marks the start, and the loop ends as soon
            // as to has a parent.
            int[] parents = new int[world.cells.Length];
            for (int i = 0; i < parents.Length; i++)
                parents[i] = -1;
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(from);
            parents[from] = from;
            while (queue.Count > 0 && parents[to] < 0)
            {
                int c = queue.Dequeue();
                int x = c % world.width;
                int y = c / world.width;
                if (MapWorldGeometry.IsGraph(world))
                {
                    foreach (int next in MapWorldGeometry.Graph(world).Neighbors[c])
                        Visit(world, next, c, fromProvince, toProvince, parents, queue);
                    continue;
                }
                if (x > 0) Visit(world, c - 1, c, fromProvince, toProvince, parents, queue);
                if (x + 1 < world.width)
                    Visit(world, c + 1, c, fromProvince, toProvince, parents, queue);
                if (y > 0) Visit(world, c - world.width, c, fromProvince, toProvince, parents, queue);
                if (y + 1 < world.height)
                    Visit(world, c + world.width, c, fromProvince, toProvince, parents, queue);
            }
            if (parents[to] < 0)
                return false;
            List<int> reversed = new List<int>();
            for (int c = to; c != from; c = parents[c])
                reversed.Add(c);
            for (int i = reversed.Count - 1; i >= 0; i--)
                AppendPoint(world, path, CellPoint(world, reversed[i]));
            // When from equals to, the walk-back adds nothing, so the centre is appended
            // explicitly.
            if (from == to)
                path.Add(CellPoint(world, to));
            return true;
        }

        /// <summary>
        /// Enqueues a cell once, recording its parent. Visited and negative cells are skipped, and
        /// so are cells outside both provinces when provinceIds covers them.
        /// </summary>
        static void Visit(
            WorldData world,
            int cell,
            int parent,
            int fromProvince,
            int toProvince,
            int[] parents,
            Queue<int> queue
        )
        {
            if (parents[cell] >= 0 || world.cells[cell] < 0)
                return;
            if (world.provinceIds != null && cell < world.provinceIds.Length
                && world.provinceIds[cell] != fromProvince
                && world.provinceIds[cell] != toProvince)
                return;
            parents[cell] = parent;
            queue.Enqueue(cell);
        }
    }
}
