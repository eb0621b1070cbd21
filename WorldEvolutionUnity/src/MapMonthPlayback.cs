/*
 * Turns successive world snapshots into short, timed map highlights, and draws ownership regions
 * over the map. MapMonthPlayback compares each snapshot with the last one it accepted. When time
 * has moved forward normally, it picks up to four recent events, ties each to a province or
 * country capital cell, and spreads them over a five-second window that Advance or SyncProgress
 * then moves through. MapMotionDrawing supplies immediate-mode GUI line and ring primitives.
 * MapOwnershipRegionRenderer groups a province's owned cells into geometry in Build, creates GPU
 * meshes lazily on first draw, and paints them with one shared material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Holds playback state for the current month. Accept should run with each new snapshot before
    /// Advance and TryGetActive are used, because every change it accepts resets the clock to zero
    /// and rebuilds the cues.
    /// </summary>
    internal sealed class MapMonthPlayback
    {
        /// <summary>
        /// Length of one month of playback in scaled seconds. Advance and SyncProgress cap the
        /// clock here, and Day maps it onto calendar days.
        /// </summary>
        internal const float MonthSeconds = 5f;
        private const int MaximumCues = 4;
        private readonly List<Cue> _cues = new List<Cue>();
        private string _worldId;
        private int _seed;
        private int _month;
        private int _day;
        private int _eventCount;
        private bool _initialized;
        /// <summary>
        /// True when the last accepted snapshot was in cultivation mode. This switches cue
        /// selection to events added since the previous snapshot and uses a fast, tightly staggered
        /// schedule.
        /// </summary>
        private bool _cultivation;
        private float _elapsed;
        internal float Elapsed { get { return _elapsed; } }
        /// <summary>
        /// Maps the clock onto a 1-based day of the given month. Example: 2.5 s elapsed in a 30-day
        /// month gives floor(0.5 × 30) + 1 = 16. At the full 5 s, the raw value 31 is clamped back
        /// to 30.
        /// </summary>
        internal int Day(int year, int month)
        {
            int days = DaysInMonth(year, month);
            return Mathf.Clamp(Mathf.FloorToInt(_elapsed / MonthSeconds * days) + 1, 1, days);
        }
        /// <summary>
        /// Resetting the initialized flag makes the next Accept treat its snapshot as a
        /// discontinuity, so that snapshot schedules no cues.
        /// </summary>
        internal void Clear() { _cues.Clear(); _initialized = false; _elapsed = 0f; _eventCount = 0; }
        internal void Accept(WorldData world)
        {
            if (world == null || world.provinces == null || world.cells == null) { Clear(); return; }
            // A discontinuity is a snapshot that cannot follow the last one. That means first use,
            // another world or seed, months running backwards, or, in cultivation mode, the day
            // moving backwards within the same month. It resets state but yields no cues.
            bool discontinuity = !_initialized || _worldId != world.worldId || _seed != world.seed || world.elapsedMonths < _month ||
                (world.isCultivation && world.elapsedMonths == _month && world.day < _day);
            int eventCount = world.events == null ? 0 : world.events.Length;
            // Unchanged snapshots leave the clock and cues alone. Outside cultivation that is any
            // snapshot of the same month; in cultivation it is one with the same day and no new
            // events. Anything else falls through and restarts the clock.
            if (!discontinuity && world.elapsedMonths == _month && (!world.isCultivation || (world.day == _day && eventCount <= _eventCount))) return;
            // Cues play only after a normal step. In cultivation the event list must have grown;
            // otherwise exactly one month must have passed while unpaused. A paused step or a jump
            // of two or more months resets without cues.
            bool advanced = world.isCultivation ? !discontinuity && eventCount > _eventCount : !discontinuity && !world.isPaused && world.elapsedMonths == _month + 1;
            // Index of the first event not seen before. On a discontinuity it equals the list
            // length, so no event counts as new.
            int preferFrom = discontinuity ? eventCount : _eventCount;
            _initialized = true; _worldId = world.worldId; _seed = world.seed;
            _month = world.elapsedMonths; _day = world.day; _eventCount = eventCount;
            _cultivation = world.isCultivation; _elapsed = 0f; _cues.Clear();
            if (!advanced || world.events == null) return;
            // Provinces and cities are kept only when their capital cell lies inside world.cells,
            // so every cue cell chosen below is a valid cell index.
            var provinces = new Dictionary<int, ProvinceData>();
            foreach (ProvinceData province in world.provinces)
                if (province != null && province.capitalCell >= 0 && province.capitalCell < world.cells.Length)
                    provinces[province.id] = province;
            var countryCells = new Dictionary<int, int>();
            if (world.cities != null && world.countries != null)
            {
                var cities = new Dictionary<int, CityData>();
                foreach (CityData city in world.cities)
                    if (city != null && city.cellIndex >= 0 && city.cellIndex < world.cells.Length)
                        cities[city.id] = city;
                foreach (CountryData country in world.countries)
                    if (country != null && cities.TryGetValue(country.capitalCityId, out CityData capital))
                        countryCells[country.id] = capital.cellIndex;
            }
            var seen = new HashSet<string>();
            // Walks from the newest event backwards. This way the dedup keeps the latest event per
            // owner and type, and the scan can stop at the first event that is too old.
            for (int source = world.events.Length - 1; source >= 0; source--)
            {
                WorldEventData fact = world.events[source];
                if (fact == null) continue;
                if (_cultivation) { if (source < preferFrom) break; }
                else { if (fact.elapsedMonth < _month) break; if (fact.elapsedMonth != _month) continue; }
                int priority = Priority(fact.type); if (priority == 0) continue;
                int cell;
                string owner;
                // An event is placed at its province's capital cell, or else at its country's
                // capital city cell; events matching neither are dropped. The "p" and "c" prefixes
                // keep a province and a country with the same id apart in the dedup key.
                if (provinces.TryGetValue(fact.provinceId, out ProvinceData province)) { cell = province.capitalCell; owner = "p" + province.id; }
                else if (countryCells.TryGetValue(fact.countryId, out cell)) { owner = "c" + fact.countryId; }
                else continue;
                if (seen.Add(owner + ":" + fact.type)) _cues.Add(new Cue { fact = fact, cell = cell, order = source, priority = priority });
            }
            // Ranks cues by priority, then by recency, keeps the top four, and then restores
            // chronological order for playback. Example: events at indices 0 to 5 with priorities
            // 4, 2, 4, 3, 1, 4 keep indices 5, 2, 0 and 3, then play as 0, 2, 3, 5.
            _cues.Sort((a, b) => b.priority != a.priority ? b.priority.CompareTo(a.priority) : b.order.CompareTo(a.order));
            if (_cues.Count > MaximumCues) _cues.RemoveRange(MaximumCues, _cues.Count - MaximumCues);
            _cues.Sort((a, b) => a.order.CompareTo(b.order));
            // Cultivation cues start 0.1 s apart and last 0.85 s. Monthly cues share 3.5 s evenly
            // after a 0.3 s lead and last 1.2 s. Example with four monthly cues: starts at about
            // 0.74, 1.61, 2.49 and 3.36 s, and the last ends near 4.56 s, inside the 5 s month.
            for (int index = 0; index < _cues.Count; index++) { _cues[index].start = _cultivation ? index * 0.1f : 0.3f + (index + 0.5f) * 3.5f / _cues.Count; _cues[index].duration = _cultivation ? 0.85f : 1.2f; }
            // Paused cultivation snapshots start the clock at 0.18 s. The first cue's age is then
            // 0.18 / 0.85 ≈ 0.21, already past its fade-in, so it shows at full opacity.
            if (_cultivation && world.isPaused) _elapsed = 0.18f;
        }
        /// <summary>
        /// Moves the clock by real time scaled by a speed clamped to 1–8, and stops at MonthSeconds
        /// so cues do not replay within a month. Example: 0.5 s at speed 4 adds 2 s.
        /// </summary>
        internal void Advance(float realSeconds, int speed, bool paused) { if (!paused && realSeconds > 0f) _elapsed = Mathf.Min(MonthSeconds, _elapsed + realSeconds * Mathf.Clamp(speed, 1, 8)); }
        /// <summary>
        /// Only moves forward: an external progress value can catch the clock up but never rewind
        /// it. Cultivation playback ignores this call.
        /// </summary>
        internal void SyncProgress(float seconds) { if (!_cultivation) _elapsed = Mathf.Max(_elapsed, Mathf.Clamp(seconds, 0f, MonthSeconds)); }
        /// <summary>
        /// Returns the first cue in chronological order whose window contains the clock, so with
        /// overlapping cultivation cues the earlier one wins. Opacity rises over the first 18% of
        /// the window and falls over the last 22%; ages 0.09 and 0.89 both give 0.5.
        /// </summary>
        internal bool TryGetActive(out WorldEventData fact, out int cell, out float opacity)
        {
            foreach (Cue cue in _cues)
            {
                float age = (_elapsed - cue.start) / cue.duration;
                if (age < 0f || age > 1f) continue;
                fact = cue.fact; cell = cue.cell; opacity = Mathf.Clamp01(Mathf.Min(age / 0.18f, (1f - age) / 0.22f)); return true;
            }
            fact = null; cell = -1; opacity = 0f; return false;
        }
        /// <summary>
        /// Event types rank from 4 (most important) down to 1; unknown types get 0 and are never
        /// cued.
        /// </summary>
        private static int Priority(string type)
        {
            switch (type)
            {
                case "Battle": case "Death": case "Breakthrough": case "ProvinceChanged": case "Rebellion": case "WarDeclared": return 4;
                case "Siege": case "WarGoal": case "Peace": case "Alliance": case "Founding": case "SecretRealm": case "SpiritVein": return 3;
                case "Mobilization": case "March": case "Diplomacy": case "Demobilization": case "Cultivation": case "Appointment": case "Recruitment": return 2;
                case "Policy": return 1; default: return 0;
            }
        }
        /// <summary>
        /// Gregorian month lengths. February has 29 days in years divisible by 4, except centuries
        /// not divisible by 400 (year 400 yes, year 100 no). Months 4, 6, 9 and 11 have 30 days;
        /// the rest have 31.
        /// </summary>
        private static int DaysInMonth(int year, int month) { if (month == 2) return year % 4 == 0 && (year % 100 != 0 || year % 400 == 0) ? 29 : 28; return month == 4 || month == 6 || month == 9 || month == 11 ? 30 : 31; }
        /// <summary>
        /// order is the event's index in the source list and drives both recency ranking and
        /// playback order. start and duration are in scaled clock seconds.
        /// </summary>
        private sealed class Cue { internal WorldEventData fact; internal int cell, order, priority; internal float start, duration; }
    }

    internal static class MapMotionDrawing
    {
        /// <summary>
        /// Draws a segment as a white texture strip rotated about its start point and tinted by the
        /// current GUI color times the given color. The finally block restores color and matrix
        /// even if drawing throws. Segments shorter than about 0.03 units are skipped.
        /// </summary>
        internal static void Line(Vector2 from, Vector2 to, float width, Color color)
        {
            Vector2 delta = to - from; if (delta.sqrMagnitude < 0.001f) return;
            Color old = GUI.color; Matrix4x4 matrix = GUI.matrix;
            // Shifting the rect up by half its width centers the strip on the line before the
            // rotation held in GUI.matrix is applied.
            try { GUI.color = old * color; GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from); GUI.DrawTexture(new Rect(from.x, from.y - width * 0.5f, delta.magnitude, width), Texture2D.whiteTexture); }
            finally { GUI.color = old; GUI.matrix = matrix; }
        }
        internal static void Ring(Vector2 at, float radius, Color color, float width)
        {
            Vector2 previous = at + Vector2.right * radius;
            for (int segment = 1; segment <= 32; segment++)
            {
                // 32 steps of π/16 cover a full turn, and the last point lands back on the start,
                // so the ring closes.
                float angle = segment * Mathf.PI / 16f;
                Vector2 next = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                Line(previous, next, width, color); previous = next;
            }
        }
    }

    /// <summary>
    /// Builds per-province ownership highlight geometry and draws it with one shared material.
    /// Meshes created for drawing are tracked so the next Build or Release destroys them.
    /// </summary>
    internal static class MapOwnershipRegionRenderer
    {
        /// <summary>
        /// Geometry for one province's cells owned by one country. In graph mode, the vertices fan
        /// out each cell's coast polygon and the outline lists hold border strips. Otherwise,
        /// bounds covers the cells and the mesh is one quad.
        /// </summary>
        internal sealed class Region
        {
            internal int provinceId, countryId;
            internal bool graph;
            internal Rect bounds;
            internal readonly List<int> cells = new List<int>();
            internal readonly List<Vector3> vertices = new List<Vector3>();
            internal readonly List<int> triangles = new List<int>();
            internal readonly List<Vector3> outlineVertices = new List<Vector3>();
            /// <summary>
            /// One entry per outline vertex, holding the border edge endpoints (ax, ay, bx, by) of
            /// that vertex's triangle; uploaded as UV channel 0.
            /// </summary>
            internal readonly List<Vector4> outlineEdges = new List<Vector4>();
            internal readonly List<int> outlineTriangles = new List<int>();
            internal Mesh mesh, outlineMesh;
        }
        /// <summary>
        /// Regions whose GPU meshes exist, so ReleaseMeshes can destroy them even after the
        /// caller's dictionary has been cleared.
        /// </summary>
        private static readonly List<Region> MeshRegions = new List<Region>();
        private static Material _material;
        private static Texture2D _land, _owners, _provinces;
        internal static int BuildCount { get; private set; }
        /// <summary>
        /// owners maps province id to country id. A cell joins a region only when its own owner
        /// value equals that country, so cells of the province held by another country are left
        /// out. target is refilled from scratch.
        /// </summary>
        internal static void Build(WorldData world, Dictionary<int, int> owners, Dictionary<int, Region> target)
        {
            // Drops the GPU meshes of the previous build; new ones are made lazily in
            // EnsureResources.
            ReleaseMeshes();
            target.Clear();
            if (world == null || world.cells == null || world.provinceIds == null || owners.Count == 0) return;
            FantasyMapGraph graph = MapWorldGeometry.Graph(world);
            FantasyMapCoastline coast = graph == null ? null : MapWorldGeometry.Coast(world);
            // Taking the smallest of the three lengths keeps indexing inside arrays shorter than
            // width × height.
            int count = Math.Min(world.width * world.height, Math.Min(world.cells.Length, world.provinceIds.Length));
            for (int cell = 0; cell < count; cell++)
            {
                int provinceId = world.provinceIds[cell];
                if (world.cells[cell] < 0 || !owners.TryGetValue(provinceId, out int countryId) || world.cells[cell] != countryId) continue;
                if (!target.TryGetValue(provinceId, out Region region))
                {
                    region = new Region { provinceId = provinceId, countryId = countryId, graph = graph != null };
                    target.Add(provinceId, region);
                }
                region.cells.Add(cell);
                if (graph != null)
                {
                    // Triangle fan: the cell center is vertex start, the polygon points follow,
                    // and triangle k joins the center, point k and point k+1, wrapping to the
                    // first point. A 5-point polygon adds 6 vertices and 5 triangles.
                    MapPoint[] polygon = coast.Polygons[cell];
                    int start = region.vertices.Count;
                    AddVertex(region, (float)graph.CentersX[cell], (float)graph.CentersY[cell]);
                    foreach (MapPoint point in polygon) AddVertex(region, (float)point.X, (float)point.Y);
                    for (int point = 0; point < polygon.Length; point++) { region.triangles.Add(start); region.triangles.Add(start + point + 1); region.triangles.Add(start + ((point + 1) % polygon.Length) + 1); }
                    MapPoint[] corners = graph.Polygons[cell];
                    for (int side = 0; side < corners.Length; side++)
                    {
                        MapPoint from = corners[side], to = corners[(side + 1) % corners.Length];
                        int neighbor = Across(graph, cell, from, to);
                        // Sides shared with a cell of the same province and owner are interior and
                        // get no outline. Every other side, including sides where Across finds no
                        // neighbor, is outlined along the coast-adjusted edge.
                        if (neighbor >= 0 && neighbor < count && world.cells[neighbor] == countryId && world.provinceIds[neighbor] == provinceId) continue;
                        MapPoint[] outline = coast.CoastEdge(from, to);
                        for (int point = 1; point < outline.Length; point++) AddOutlineTriangle(region, (float)graph.CentersX[cell], (float)graph.CentersY[cell], outline[point - 1], outline[point]);
                    }
                }
                else
                {
                    // Grid mode: cell (x, y) covers x..x+1 and is padded by half a cell on each
                    // side, clamped to the map. The textures from UpdateLegacyPartition are bound
                    // for this mode in SetMaterial.
                    float x = cell % world.width, y = cell / world.width;
                    ExtendBounds(region, Mathf.Max(0f, x - 0.5f), Mathf.Max(0f, y - 0.5f), region.cells.Count == 1);
                    ExtendBounds(region, Mathf.Min(world.width, x + 1.5f), Mathf.Min(world.height, y + 1.5f), false);
                }
            }
            if (graph == null)
            {
                foreach (Region region in target.Values)
                {
                    Rect value = region.bounds;
                    // One quad per region: vertices 0–3 are the bounds corners, and the two
                    // triangles share the 1–2 diagonal.
                    region.vertices.Add(new Vector3(value.xMin, value.yMin)); region.vertices.Add(new Vector3(value.xMax, value.yMin)); region.vertices.Add(new Vector3(value.xMin, value.yMax)); region.vertices.Add(new Vector3(value.xMax, value.yMax));
                    region.triangles.AddRange(new[] { 0, 1, 2, 2, 1, 3 });
                }
                UpdateLegacyPartition(world);
            }
            BuildCount++;
        }
        /// <summary>
        /// Finds the cell on the other side of edge a→b by sampling just off its midpoint, offset
        /// 1e-5 perpendicular toward (dy, −dx). Returns -1 for degenerate edges, samples outside
        /// the graph, or samples that stay in the same cell.
        /// </summary>
        private static int Across(FantasyMapGraph graph, int cell, MapPoint a, MapPoint b)
        {
            double lateralX = b.X - a.X, lateralY = b.Y - a.Y, length = Math.Sqrt(lateralX * lateralX + lateralY * lateralY);
            if (length < 0.000001) return -1;
            double midX = (a.X + b.X) * 0.5 + lateralY / length * 0.00001;
            double midY = (a.Y + b.Y) * 0.5 - lateralX / length * 0.00001;
            if (midX < 0.0 || midY < 0.0 || midX > graph.Width || midY > graph.Height) return -1;
            int neighbor = graph.CellAt(midX, midY); return neighbor != cell ? neighbor : -1;
        }
        /// <summary>
        /// Each border segment becomes its own triangle from the cell center. All three vertices
        /// store the same edge, so the interpolated value is constant over the triangle.
        /// </summary>
        private static void AddOutlineTriangle(Region region, float centerX, float centerY, MapPoint a, MapPoint b)
        {
            int start = region.outlineVertices.Count;
            region.outlineVertices.Add(new Vector3(centerX, centerY));
            region.outlineVertices.Add(new Vector3((float)a.X, (float)a.Y));
            region.outlineVertices.Add(new Vector3((float)b.X, (float)b.Y));
            Vector4 edge = new Vector4((float)a.X, (float)a.Y, (float)b.X, (float)b.Y);
            region.outlineEdges.Add(edge); region.outlineEdges.Add(edge); region.outlineEdges.Add(edge);
            region.outlineTriangles.Add(start); region.outlineTriangles.Add(start + 1); region.outlineTriangles.Add(start + 2);
        }
        /// <summary>
        /// The first vertex of a region seeds its bounds; later vertices extend them.
        /// </summary>
        private static void AddVertex(Region region, float x, float y) { ExtendBounds(region, x, y, region.vertices.Count == 0); region.vertices.Add(new Vector3(x, y, 0f)); }
        private static void ExtendBounds(Region region, float x, float y, bool first)
        {
            if (first) { region.bounds = Rect.MinMaxRect(x, y, x, y); return; }
            Rect current = region.bounds; region.bounds = Rect.MinMaxRect(Mathf.Min(current.xMin, x), Mathf.Min(current.yMin, y), Mathf.Max(current.xMax, x), Mathf.Max(current.yMax, y));
        }
        /// <summary>
        /// Uploads per-cell land mask (red channel, 0–255), owner ids and province ids for the grid
        /// path. Cells beyond world.cells get land 0 and no owner, and unowned cells also get
        /// province -1.
        /// </summary>
        private static void UpdateLegacyPartition(WorldData world)
        {
            EnsureTexture(ref _land, world.width, world.height, FilterMode.Bilinear, "Ownership cue legacy land");
            EnsureTexture(ref _owners, world.width, world.height, FilterMode.Point, "Ownership cue legacy owners");
            EnsureTexture(ref _provinces, world.width, world.height, FilterMode.Point, "Ownership cue legacy provinces");
            Color32[] land = new Color32[world.width * world.height], owners = new Color32[land.Length], provinces = new Color32[land.Length];
            for (int cell = 0; cell < land.Length; cell++)
            {
                bool exists = cell < world.cells.Length; int countryId = exists ? world.cells[cell] : -1;
                land[cell] = new Color32(exists ? (byte)Mathf.RoundToInt(CultivationAtlasRenderer.LandMaskAtCell(world, cell) * 255f) : (byte)0, 0, 0, 255);
                owners[cell] = MapVisualRenderer.EncodeOwner(countryId);
                provinces[cell] = MapVisualRenderer.EncodeOwner(countryId < 0 || cell >= world.provinceIds.Length ? -1 : world.provinceIds[cell]);
            }
            _land.SetPixels32(land); _land.Apply(false, false);
            _owners.SetPixels32(owners); _owners.Apply(false, false);
            _provinces.SetPixels32(provinces); _provinces.Apply(false, false);
        }
        /// <summary>
        /// Reuses a texture of matching size. Otherwise it destroys the old one and creates an
        /// uncompressed RGBA32 texture without mipmaps in linear color space, so stored ids are not
        /// sRGB-converted on sampling.
        /// </summary>
        private static void EnsureTexture(ref Texture2D texture, int width, int height, FilterMode filter, string name)
        {
            if (texture != null && texture.width == width && texture.height == height) return;
            Destroy(texture);
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = name, filterMode = filter, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        }
        /// <summary>
        /// Runs only during Repaint. It derives an affine map from world coordinates to GUI pixels
        /// by projecting the first and last cell centers and dividing the screen span by the world
        /// span on each axis. It then clips to the map rect intersected with the visible GUI area.
        /// </summary>
        internal static void Draw(WorldData world, Region region, Rect map, Func<int, Vector2> project, float zoom, Color color, Color outline)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || !EnsureResources(region)) return;
            Vector2 mapOrigin = MapWorldGeometry.Center(world, 0);
            Vector2 originScreen = project(0) - map.position;
            int last = world.width * world.height - 1;
            Vector2 mapDelta = MapWorldGeometry.Center(world, last) - mapOrigin, screenDelta = project(last) - project(0);
            // When an axis has no extent, for example in a world one cell tall, the scale falls
            // back to map size per cell times zoom.
            float mapScaleX = Mathf.Abs(mapDelta.x) > 0.0001f ? screenDelta.x / mapDelta.x : map.width / world.width * zoom;
            float mapScaleY = Mathf.Abs(mapDelta.y) > 0.0001f ? screenDelta.y / mapDelta.y : map.height / world.height * zoom;
            // Position, relative to the map rect, that world coordinate (0, 0) maps to.
            Vector2 metricOrigin = originScreen - new Vector2(mapOrigin.x * mapScaleX, mapOrigin.y * mapScaleY);
            Vector2 origin = AtlasTmpText.GuiPixelPosition(metricOrigin);
            Vector2 x = AtlasTmpText.GuiPixelPosition(metricOrigin + Vector2.right * mapScaleX) - origin;
            Vector2 y = AtlasTmpText.GuiPixelPosition(metricOrigin + Vector2.up * mapScaleY) - origin;
                    Vector2 mapGuiOrigin = AtlasTmpText.GuiPixelPosition(Vector2.zero);
                    Vector2 mapGuiFar = AtlasTmpText.GuiPixelPosition(map.size);
                    Rect clip = Rect.MinMaxRect(Mathf.Min(mapGuiOrigin.x, mapGuiFar.x), Mathf.Min(mapGuiOrigin.y, mapGuiFar.y), Mathf.Max(mapGuiOrigin.x, mapGuiFar.x), Mathf.Max(mapGuiOrigin.y, mapGuiFar.y)); Rect visible = AtlasTmpText.GuiVisiblePixelRect;
            clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, visible.xMin), Mathf.Max(clip.yMin, visible.yMin), Mathf.Min(clip.xMax, visible.xMax), Mathf.Min(clip.yMax, visible.yMax));
            if (clip.width <= 0f || clip.height <= 0f) return;
            Vector2 guiOrigin = AtlasTmpText.GuiPixelPosition(Vector2.zero);
            // Average pixel length of one GUI unit along x and y, so the outline stays 1.8 GUI
            // units wide under scaling.
            float guiUnit = ((AtlasTmpText.GuiPixelPosition(Vector2.right) - guiOrigin).magnitude + (AtlasTmpText.GuiPixelPosition(Vector2.up) - guiOrigin).magnitude) * 0.5f;
            SetMaterial(world, region, clip, origin, x, y, color * GUI.color, outline * GUI.color, 1.8f * guiUnit);
            Paint(region, Screen.width, Screen.height);
        }
        /// <summary>
        /// Loads the shader once and builds a region's meshes on first use. Returns false when the
        /// shader is missing or unsupported, in which case nothing is drawn. 32-bit indices let a
        /// large region exceed 65,535 vertices.
        /// </summary>
        private static bool EnsureResources(Region region)
        {
            if (_material == null) { Shader shader = Resources.Load<Shader>("MapOwnershipRegion"); if (shader == null || !shader.isSupported) return false; _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave }; }
            if (region.mesh == null)
            {
                region.mesh = new Mesh { name = "Ownership region " + region.provinceId, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
                region.mesh.SetVertices(region.vertices); region.mesh.SetTriangles(region.triangles, 0);
                if (region.graph && region.outlineVertices.Count > 0)
                {
                    region.outlineMesh = new Mesh { name = "Ownership region outline " + region.provinceId, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
                    region.outlineMesh.SetVertices(region.outlineVertices); region.outlineMesh.SetUVs(0, region.outlineEdges); region.outlineMesh.SetTriangles(region.outlineTriangles, 0);
                }
                MeshRegions.Add(region);
            }
            return true;
        }
        private static void SetMaterial(WorldData world, Region region, Rect clip, Vector2 origin, Vector2 x, Vector2 y, Color color, Color outline, float outlineWidth)
        {
            _material.SetVector("_ClipRect", new Vector4(clip.xMin, clip.yMin, clip.xMax, clip.yMax));
            _material.SetVector("_MapOrigin", new Vector4(origin.x, origin.y, 0f, 0f));
            _material.SetVector("_MapX", new Vector4(x.x, x.y, 0f, 0f));
            _material.SetVector("_MapY", new Vector4(y.x, y.y, 0f, 0f));
            _material.SetVector("_SourceSize", new Vector4(world.width, world.height, 1f / world.width, 1f / world.height));
            _material.SetColor("_CueColor", color); _material.SetColor("_OutlineColor", outline); _material.SetFloat("_OutlineWidth", outlineWidth);
            _material.SetColor("_Owner", MapVisualRenderer.EncodeOwner(region.countryId));
            _material.SetColor("_Province", MapVisualRenderer.EncodeOwner(region.provinceId));
            _material.SetFloat("_Graph", region.graph ? 1f : 0f);
            if (!region.graph) { _material.SetTexture("_Land", _land); _material.SetTexture("_Owners", _owners); _material.SetTexture("_Provinces", _provinces); }
        }
        private static void Paint(Region region, int width, int height)
        {
            GL.PushMatrix();
            try
            {
                // Pixel space with a top-left origin, like GUI coordinates. The world-to-pixel
                // mapping reaches the material as vectors, so model-view stays identity.
                GL.LoadPixelMatrix(0f, width, height, 0f); GL.modelview = Matrix4x4.identity;
                if (_material.SetPass(0)) Graphics.DrawMeshNow(region.mesh, Matrix4x4.identity);
                // Pass 0 draws the region mesh and pass 1 the outline mesh. Graph regions use
                // their border strips; grid regions reuse the quad.
                Mesh outline = region.graph ? region.outlineMesh : region.mesh;
                if (outline != null && _material.SetPass(1)) Graphics.DrawMeshNow(outline, Matrix4x4.identity);
            }
            finally { GL.PopMatrix(); }
        }
        /// <summary>
        /// Offscreen variant without the Repaint check: world coordinates scale straight onto a
        /// width × height target with a top-left origin, clipped only to the target.
        /// </summary>
        internal static bool DrawVerification(WorldData world, MapOwnershipRegionRenderer.Region region, int width, int height, Color color, Color outline, float outlineWidth)
        {
            if (!EnsureResources(region)) return false;
            SetMaterial(world, region, new Rect(0f, 0f, width, height), Vector2.zero, Vector2.right * width / world.width, Vector2.up * height / world.height, color, outline, outlineWidth);
            Paint(region, width, height); return true;
        }
        private static void ReleaseMeshes() { foreach (Region region in MeshRegions) { Destroy(region.mesh); Destroy(region.outlineMesh); region.mesh = null; region.outlineMesh = null; } MeshRegions.Clear(); }
        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate otherwise; Unity's null check also skips
        /// objects that were already destroyed.
        /// </summary>
        private static void Destroy(UnityEngine.Object value) { if (value == null) return; if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value); }
        /// <summary>
        /// Frees meshes, material and grid textures. The next draw reloads the shader, and the next
        /// grid-mode Build recreates the textures.
        /// </summary>
        internal static void Release() { ReleaseMeshes(); Destroy(_material); Destroy(_land); Destroy(_owners); Destroy(_provinces); _material = null; _land = null; _owners = null; _provinces = null; }
    }
}
