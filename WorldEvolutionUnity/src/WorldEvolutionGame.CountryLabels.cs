/*
 * Computes where country names and city landmarks go on the map, and caches those placements until
 * the world changes. UpdateCountryLabelAnchors compares owner cells against a saved snapshot. For
 * each changed owner, RebuildCountryLabelRegion finds the largest connected territory, measures
 * how far each cell lies from a border, and picks anchor candidates. EnsureCountryNameLayouts
 * calls the anchor update first, then checks a content hash, and only on a change places names
 * greedily around reserved landmark rects. The scratch arrays _labelVisited, _labelQueue,
 * _labelClearance and _labelComponent are shared by the rebuild helpers and sized by the anchor
 * update before any rebuild runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Draws three nested squares centred on point. The outer square is halo-coloured, the next
        /// is ink-coloured and inset by one zoom unit, and the inner fill is gold for a capital or
        /// halo otherwise. With zoom 1 and an assumed size of 12, a capital's inner square is 12 -
        /// 2*4 = 4 pixels wide.
        /// </summary>
        private void DrawMapCitySymbol(Vector2 point, bool capital)
        {
            // GUI.color is global IMGUI state, so it is saved here and restored in the finally
            // block; otherwise later draws would keep the last tint even if a draw call throws.
            Color previous = GUI.color;
            float zoom = MapZoom;
            float size = MapIconSizing.CitySize(capital, zoom);
            Rect marker = new Rect(point.x - size * 0.5f, point.y - size * 0.5f, size, size);
            try
            {
                GUI.color = MapTextHalo;
                GUI.DrawTexture(marker, _white);
                GUI.color = MapTextInk;
                // Insetting by zoom on every side leaves the halo square showing as a border one
                // zoom unit wide around the ink square.
                GUI.DrawTexture(new Rect(marker.x + zoom, marker.y + zoom, size - 2f * zoom, size - 2f * zoom), _white);
                GUI.color = capital ? new Color32(255, 214, 111, 255) : MapTextHalo;
                // A capital gets a larger inset, so its ink ring is thicker than an ordinary
                // city's.
                float inset = (capital ? 4f : 3f) * zoom;
                GUI.DrawTexture(new Rect(marker.x + inset, marker.y + inset, size - inset * 2f, size - inset * 2f), _white);
            }
            finally
            {
                GUI.color = previous;
            }
        }

        /// <summary>
        /// Returns the screen rect of a city's landmark artwork at the current MapZoom. The artwork
        /// kind depends on the capital flag, the city name and the province name, which is null
        /// when the city has no province.
        /// </summary>
        private Rect CityLandmarkBounds(MapCityMarker marker)
        {
            return MapLandmarkArtwork.Bounds(
                marker.point,
                MapLandmarkArtwork.SettlementKind(marker.capital, marker.city.name, marker.province?.name),
                MapZoom);
        }

        /// <summary>
        /// Only cultivation worlds reserve space here. Each visible city's ink rect, padded by 2 on
        /// every side (so 4 wider and 4 taller), is appended to _mapLabelBounds, followed by every
        /// military overlay footprint projected through MapCellToScreen.
        /// </summary>
        private void ReserveCityLandmarks(Rect mapRect, WorldData world)
        {
            if (!world.isCultivation)
            {
                return;
            }
            foreach (MapCityMarker marker in VisibleCityMarkers(mapRect, world))
            {
                // The ink bounds of the artwork rect are added rather than the full artwork rect.
                Rect bounds = MapLandmarkArtwork.InkBounds(
                    CityLandmarkBounds(marker),
                    MapLandmarkArtwork.SettlementKind(marker.capital, marker.city.name, marker.province?.name));
                _mapLabelBounds.Add(new Rect(
                    bounds.x - 2f,
                    bounds.y - 2f,
                    bounds.width + 4f,
                    bounds.height + 4f));
            }
            foreach (Rect footprint in MapMilitaryOverlay.LandmarkFootprints(
                world,
                mapRect,
                cell => MapCellToScreen(cell, mapRect, world),
                MapZoom))
            {
                _mapLabelBounds.Add(footprint);
            }
        }

        /// <summary>
        /// Draws one landmark clipped to mapRect. It is highlighted when its province id equals
        /// _selectedProvinceId, and drawn at the marker's opacity.
        /// </summary>
        private void DrawCityLandmark(MapCityMarker marker, Rect mapRect)
        {
            Rect bounds = CityLandmarkBounds(marker);
            GUI.BeginClip(mapRect);
            try
            {
                // BeginClip makes the clip rect's corner the new origin, so the screen-space
                // bounds are shifted into clip-local coordinates; without the shift the art would
                // be offset by mapRect.position.
                bounds.position -= mapRect.position;
                MapLandmarkArtwork.Draw(
                    bounds,
                    MapLandmarkArtwork.SettlementKind(
                        marker.capital,
                        marker.city.name,
                        marker.province?.name),
                    marker.province != null && marker.province.id == _selectedProvinceId,
                    marker.opacity);
            }
            finally
            {
                // EndClip sits in finally so the clip stack stays balanced even if drawing throws.
                GUI.EndClip();
            }
        }

        /// <summary>
        /// A capital is named after the country that owns its cell, as MapName(country name, "宗门")
        /// + "山门". Any other city, or a capital whose owner id matches no country, uses
        /// MapName(city name, "驻地").
        /// </summary>
        private string CityLandmarkName(MapCityMarker marker, WorldData world)
        {
            if (marker.capital)
            {
                // The owner id is read from world.cells at the city's cell; Array.Find returns the
                // first country with that id, skipping null entries.
                int owner = world.cells[marker.city.cellIndex];
                CountryData country = Array.Find(world.countries, c => c != null && c.id == owner);
                if (country != null)
                {
                    return MapName(country.name, "宗门") + "山门";
                }
            }
            string place = MapName(marker.city.name, "驻地");
            // When a place name ends in 驻地 and the rest ends in 灵境 or 山域, that two-character
            // suffix is removed, so "X灵境驻地" becomes "X驻地".
            if (place.EndsWith("驻地", StringComparison.Ordinal))
            {
                string stem = place.Substring(0, place.Length - 2);
                if (stem.EndsWith("灵境", StringComparison.Ordinal) ||
                    stem.EndsWith("山域", StringComparison.Ordinal))
                {
                    return stem.Substring(0, stem.Length - 2) + "驻地";
                }
            }
            return place;
        }

        /// <summary>
        /// Keeps _countryLabelRegions and _countryLabelAnchors in step with world.cells. If the
        /// world is missing or has no size, it returns and leaves the cache as it was.
        /// </summary>
        private void UpdateCountryLabelAnchors(WorldData world)
        {
            if (world == null || world.cells == null || world.width <= 0 || world.height <= 0)
            {
                return;
            }

            // A full rebuild happens when the cell count or any geometry, identity or revision key
            // differs from the saved values, or when the two dictionaries have drifted to
            // different counts.
            bool fullRebuild = _labelCells == null || _labelCells.Length != world.cells.Length
                || _labelWidth != world.width
                || _labelHeight != world.height
                || _labelSeed != world.seed
                || _labelGeometryVersion != world.mapGeometryVersion
                || _labelWorldId != world.worldId
                || _labelGeographyRevision != world.geographyRevision
                || _labelMapEditRevision != world.mapEditRevision
                || _labelCoastlineVersion != world.coastlineVersion
                || _labelGeographyVersion != world.geographyVersion
                || _countryLabelAnchors.Count != _countryLabelRegions.Count;
            // The scan is skipped only for a positive, unchanged ownershipRevision. A revision of
            // 0 forces a cell-by-cell diff on every call.
            if (!fullRebuild && world.ownershipRevision > 0 &&
                world.ownershipRevision == _labelOwnershipRevision)
            {
                return;
            }

            _labelChangedOwners.Clear();
            if (!fullRebuild)
            {
                // For each cell whose owner changed, both the old and new owners are marked for
                // rebuilding, because one lost territory and the other gained it. For example, a
                // cell passing from 3 to 5 rebuilds both 3 and 5. Owners of 0 or less are never
                // marked.
                for (int i = 0; i < _labelCells.Length; i++)
                {
                    int oldOwner = _labelCells[i];
                    int newOwner = world.cells[i];
                    if (oldOwner == newOwner)
                    {
                        continue;
                    }
                    if (oldOwner > 0) _labelChangedOwners.Add(oldOwner);
                    if (newOwner > 0) _labelChangedOwners.Add(newOwner);
                    // The snapshot is updated during the diff, so the next call compares against
                    // the current ownership.
                    _labelCells[i] = newOwner;
                }
            }
            // The revision is recorded even when no cell changed, so a matching revision can take
            // the early return next time.
            _labelOwnershipRevision = world.ownershipRevision;
            if (!fullRebuild && _labelChangedOwners.Count == 0)
            {
                return;
            }
            if (fullRebuild)
            {
                // A full rebuild snapshots every cell and clears all derived state. Every positive
                // owner is marked, so each country gets rebuilt.
                _labelCells = (int[])world.cells.Clone();
                _countryLabelAnchors.Clear();
                _countryLabelRegions.Clear();
                _labelOwnerCells.Clear();
                if (_labelLargestOwners == null || _labelLargestOwners.Length != world.cells.Length)
                {
                    _labelLargestOwners = new int[world.cells.Length];
                }
                else
                {
                    Array.Clear(_labelLargestOwners, 0, _labelLargestOwners.Length);
                }
                foreach (int owner in world.cells)
                {
                    if (owner > 0) _labelChangedOwners.Add(owner);
                }
            }
            else
            {
                // In the incremental case, only a changed owner's old region is discarded. Its
                // _labelLargestOwners marks are zeroed and its cell list is emptied but kept for
                // reuse.
                foreach (int owner in _labelChangedOwners)
                {
                    if (_countryLabelRegions.TryGetValue(owner, out CountryLabelRegion oldRegion))
                    {
                        foreach (int cell in oldRegion.cells) _labelLargestOwners[cell] = 0;
                    }
                    _countryLabelAnchors.Remove(owner);
                    _countryLabelRegions.Remove(owner);
                    if (_labelOwnerCells.TryGetValue(owner, out List<int> oldCells)) oldCells.Clear();
                }
            }
            // A single ascending pass regroups the cells of the changed owners, so each owner's
            // list is in increasing index order.
            for (int i = 0; i < world.cells.Length; i++)
            {
                int owner = world.cells[i];
                if (!_labelChangedOwners.Contains(owner)) continue;
                if (!_labelOwnerCells.TryGetValue(owner, out List<int> cells))
                    _labelOwnerCells[owner] = cells = new List<int>();
                cells.Add(i);
            }
            _labelWidth = world.width;
            _labelHeight = world.height;
            _labelSeed = world.seed;
            _labelGeometryVersion = world.mapGeometryVersion;
            _labelWorldId = world.worldId;
            _labelGeographyRevision = world.geographyRevision;
            _labelMapEditRevision = world.mapEditRevision;
            _labelCoastlineVersion = world.coastlineVersion;
            _labelGeographyVersion = world.geographyVersion;
            // The generation is bumped on every rebuild; CountryNameLayoutHash includes it, so any
            // region change forces the name layouts to be recomputed.
            _labelRegionGeneration++;

            // The four scratch arrays are reallocated together, and only when the cell count
            // changes.
            if (_labelQueue == null || _labelQueue.Length != world.cells.Length)
            {
                _labelVisited = new bool[world.cells.Length];
                _labelQueue = new int[world.cells.Length];
                _labelClearance = new int[world.cells.Length];
                _labelComponent = new int[world.cells.Length];
            }
            // The geometry graph may be null; RebuildCountryLabelRegion then falls back to
            // four-way grid adjacency.
            var geometryGraph = MapWorldGeometry.Graph(world);
            foreach (int owner in _labelChangedOwners)
            {
                // An owner left with no cells loses its list here, and it already lost its anchor
                // and region above, so it disappears from every dictionary.
                if (_labelOwnerCells.TryGetValue(owner, out List<int> cells) && cells.Count > 0)
                    RebuildCountryLabelRegion(world, geometryGraph, owner, cells);
                else _labelOwnerCells.Remove(owner);
            }
        }

        /// <summary>
        /// Runs in three phases. First, a breadth-first search splits the owner's cells into
        /// connected parts and keeps the largest. Second, a multi-source search from border cells
        /// gives each cell its clearance. Third, anchor candidates and a centroid-ordered cell list
        /// are built from the largest part.
        /// </summary>
        private void RebuildCountryLabelRegion(WorldData world, FantasyMapGraph graph, int owner, List<int> cells)
        {
            foreach (int cell in cells)
            {
                // Only this owner's cells are reset. Neighbours owned by others fail the owner
                // test in the queue helpers whatever their stale flags hold.
                _labelVisited[cell] = false; _labelClearance[cell] = 0;
            }

            int largestSize = 0;
            foreach (int start in cells)
            {
                if (_labelVisited[start]) continue;
                // _labelQueue is reused for each part; when the loop ends, tail equals that part's
                // size.
                int head = 0, tail = 1;
                _labelQueue[0] = start; _labelVisited[start] = true;
                while (head < tail)
                {
                    int cell = _labelQueue[head++];
                    if (graph != null)
                    {
                        foreach (int next in graph.Neighbors[cell]) QueueCountryLabelCell(world, owner, next, ref tail);
                    }
                    else
                    {
                        // On the grid, cells are stored row by row: x is cell % width and the row
                        // below is cell + width. Each step is bounds-checked before it is queued.
                        if (cell % world.width > 0) QueueCountryLabelCell(world, owner, cell - 1, ref tail);
                        if (cell % world.width < world.width - 1) QueueCountryLabelCell(world, owner, cell + 1, ref tail);
                        if (cell >= world.width) QueueCountryLabelCell(world, owner, cell - world.width, ref tail);
                        if (cell + world.width < world.cells.Length) QueueCountryLabelCell(world, owner, cell + world.width, ref tail);
                    }
                }
                // Only a strictly larger part replaces the kept one, so ties keep the part found
                // first in ascending cell order.
                if (tail > largestSize)
                {
                    largestSize = tail;
                    // The part is copied out because _labelQueue is overwritten by the next part
                    // and then by the clearance pass.
                    Array.Copy(_labelQueue, _labelComponent, tail);
                }
            }

            int clearanceTail = 0, clearanceWritten = 0;
            foreach (int cell in cells)
            {
                // Cells on the map edge count as border cells. Cells that are not on an edge have
                // all four grid neighbours in range, so the grid check below cannot index outside
                // the array.
                bool boundary = cell % world.width == 0 || cell % world.width == world.width - 1 || cell < world.width || cell >= world.cells.Length - world.width;
                if (!boundary)
                {
                    if (graph != null)
                    {
                        foreach (int next in graph.Neighbors[cell]) if (world.cells[next] != owner) { boundary = true; break; }
                    }
                    else boundary = world.cells[cell - 1] != owner || world.cells[cell + 1] != owner || world.cells[cell - world.width] != owner || world.cells[cell + world.width] != owner;
                }
                // Border cells are seeded with clearance 1 and queued, reusing _labelQueue as a
                // first-in, first-out queue.
                if (boundary) { _labelClearance[cell] = 1; _labelQueue[clearanceWritten++] = cell; }
            }
            // Each step inward adds 1, so a cell two steps inside the border gets clearance 3.
            // Every part of the owner's territory is measured, not just the largest.
            while (clearanceTail < clearanceWritten)
            {
                int cell = _labelQueue[clearanceTail++];
                int next = _labelClearance[cell] + 1;
                if (graph != null)
                {
                    foreach (int adjacent in graph.Neighbors[cell]) QueueCountryLabelClearance(world, owner, adjacent, next, ref clearanceWritten);
                }
                else
                {
                    if (cell % world.width > 0) QueueCountryLabelClearance(world, owner, cell - 1, next, ref clearanceWritten);
                    if (cell % world.width < world.width - 1) QueueCountryLabelClearance(world, owner, cell + 1, next, ref clearanceWritten);
                    if (cell >= world.width) QueueCountryLabelClearance(world, owner, cell - world.width, next, ref clearanceWritten);
                    if (cell + world.width < world.cells.Length) QueueCountryLabelClearance(world, owner, cell + world.width, next, ref clearanceWritten);
                }
            }

            // The point and distance buffers grow to the next power of two at or above largestSize
            // and never shrink. largestSize is at least 1 because cells is non-empty.
            if (_labelComponentPoints == null || _labelComponentPoints.Length < largestSize)
            {
                int capacity = Mathf.NextPowerOfTwo(largestSize);
                _labelComponentPoints = new Vector2[capacity];
                _labelDistances = new CountryLabelDistance[capacity];
            }

            Vector2 centroid = Vector2.zero;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = -min;
            for (int i = 0; i < largestSize; i++)
            {
                int cell = _labelComponent[i];
                // Cells of the largest part are marked with their owner in _labelLargestOwners.
                _labelLargestOwners[cell] = owner;
                // Without a graph, a cell's point is its grid centre, for example cell 13 at width
                // 10 is (3.5, 1.5); with a graph, the graph's cell centres are used.
                Vector2 point = graph == null
                    ? new Vector2(cell % world.width + 0.5f, cell / world.width + 0.5f)
                    : new Vector2((float)graph.CentersX[cell], (float)graph.CentersY[cell]);
                _labelComponentPoints[i] = point;
                centroid += point;
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            centroid /= largestSize;
            _labelCandidates.Clear();
            // The first candidate is pole-weighted and aimed at the centroid. Nine more aim at the
            // 25/50/75% points of the bounding box, and four at 15% and 85% along lines through
            // the centroid. Duplicates are dropped, which leaves between 1 and 14 candidates.
            AddCountryLabelCandidate(centroid, true, largestSize);
            for (int y = 0; y < 3; y++)
            {
                for (int x = 0; x < 3; x++)
                {
                    AddCountryLabelCandidate(new Vector2(
                        Mathf.Lerp(min.x, max.x, 0.25f + 0.25f * x),
                        Mathf.Lerp(min.y, max.y, 0.25f + 0.25f * y)),
                        false, largestSize);
                }
            }
            AddCountryLabelCandidate(new Vector2(Mathf.Lerp(min.x, max.x, 0.15f), centroid.y), false, largestSize);
            AddCountryLabelCandidate(new Vector2(centroid.x, Mathf.Lerp(min.y, max.y, 0.15f)), false, largestSize);
            AddCountryLabelCandidate(new Vector2(Mathf.Lerp(min.x, max.x, 0.85f), centroid.y), false, largestSize);
            AddCountryLabelCandidate(new Vector2(centroid.x, Mathf.Lerp(min.y, max.y, 0.85f)), false, largestSize);
            for (int i = 0; i < largestSize; i++)
                _labelDistances[i] = new CountryLabelDistance
                {
                    cell = _labelComponent[i],
                    distance = Vector2.Distance(_labelComponentPoints[i], centroid)
                };
            // Only the first largestSize entries are sorted; their cell order becomes the region's
            // cells list.
            Array.Sort(_labelDistances, 0, largestSize, CountryLabelDistanceComparer.Instance);
            int[] orderedCells = new int[largestSize];
            for (int i = 0; i < largestSize; i++) orderedCells[i] = _labelDistances[i].cell;
            // The anchor is the first candidate, which is the pole-weighted pick near the
            // centroid.
            _countryLabelAnchors[owner] = _labelCandidates[0];
            // A new region object is stored, so any fallback cache on the old region is dropped
            // with it.
            _countryLabelRegions[owner] = new CountryLabelRegion
            {
                cellCount = largestSize,
                centroid = centroid,
                candidates = _labelCandidates.ToArray(),
                cells = orderedCells
            };
        }

        /// <summary>
        /// A cell is marked visited when it is queued, not when it is taken off, so each cell
        /// enters the queue at most once.
        /// </summary>
        private void QueueCountryLabelCell(WorldData world, int owner, int next, ref int tail) { if (!_labelVisited[next] && world.cells[next] == owner) { _labelVisited[next] = true; _labelQueue[tail++] = next; } }
        /// <summary>
        /// A clearance of 0 or less means not yet reached. The first value written wins, which in a
        /// first-in, first-out search is the shortest distance.
        /// </summary>
        private void QueueCountryLabelClearance(WorldData world, int owner, int next, int distance, ref int written) { if (_labelClearance[next] <= 0 && world.cells[next] == owner) { _labelClearance[next] = distance; _labelQueue[written++] = next; } }

        /// <summary>
        /// Picks the largest-part cell with the best score: clearance times a weight (1.1 for the
        /// pole, 0.25 otherwise) minus the distance to target. With clearance 5 at distance 2, the
        /// pole scores 3.5 and a non-pole candidate scores -0.75. On a tie the earlier cell is
        /// kept.
        /// </summary>
        private void AddCountryLabelCandidate(Vector2 target, bool pole, int count)
        {
            int best = _labelComponent[0];
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                int cell = _labelComponent[i];
                float score = _labelClearance[cell] * (pole ? 1.1f : 0.25f) - Vector2.Distance(_labelComponentPoints[i], target);
                if (score > bestScore) { bestScore = score; best = cell; }
            }
            if (!_labelCandidates.Contains(best)) _labelCandidates.Add(best);
        }

        /// <summary>
        /// Folds everything that affects name placement into one int: region generation, map size,
        /// atlas mode, font, and each country's id, name and alive flag. Cultivation worlds add
        /// provinces, cities, settlements, secret realms and landmark metrics. Multiplications wrap
        /// in C#'s default unchecked arithmetic.
        /// </summary>
        private int CountryNameLayoutHash(WorldData world, Vector2 mapSize)
        {
            int hash = ((_labelRegionGeneration * 397 ^ mapSize.GetHashCode()) * 397 ^ MapVisualRenderer.IsCultivationAtlas.GetHashCode()) * 397
                ^ (MapNameFont == null ? 0 : MapNameFont.GetInstanceID());
            if (world.countries != null)
                foreach (var country in world.countries)
                    if (country != null)
                        hash = ((hash * 397 ^ country.id) * 397 ^ (country.name ?? "").GetHashCode()) * 397 ^ (country.isAlive ? 1 : 0);
            if (!world.isCultivation)
            {
                return hash;
            }
            hash = ((hash * 397 ^ world.provinceRevision.GetHashCode()) * 397 ^ world.mapEditRevision)
                * 397 ^ MapSettlementPresence.ContentHash(world);
            if (world.cities != null)
                foreach (var city in world.cities)
                    if (city != null)
                        hash = hash * 397 ^ (city.name ?? "").GetHashCode();
            if (world.provinces != null)
                foreach (var province in world.provinces)
                    if (province != null)
                        hash = ((((hash * 397 ^ province.id) * 397 ^ province.capitalCell) * 397
                            ^ province.countryId) * 397 ^ (province.name ?? "").GetHashCode());
            if (world.secretRealms != null)
            {
                foreach (SecretRealmData realm in world.secretRealms)
                {
                    if (realm == null)
                    {
                        continue;
                    }
                    hash = (((hash * 397 ^ realm.id) * 397 ^ realm.provinceId) * 397
                        ^ (realm.resolved ? 1 : 0)) * 397
                        ^ (int)realm.LandmarkKindAt(world.elapsedMonths);
                }
            }
            // Artwork size and ink bounds for every landmark kind are measured at unit scale, so
            // changes to artwork metrics also invalidate the layouts.
            foreach (MapLandmarkKind kind in Enum.GetValues(typeof(MapLandmarkKind)))
            {
                hash = (hash * 397 ^ MapLandmarkArtwork.Size(kind, 1f).GetHashCode())
                    * 397 ^ MapLandmarkArtwork.InkBounds(new Rect(0f, 0f, 1f, 1f), kind).GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Anchors are refreshed first so that the hash sees the current generation; an unchanged
        /// hash keeps the cached layouts. A rebuild clears all layouts and resets the detail band
        /// to 1.
        /// </summary>
        private void EnsureCountryNameLayouts(WorldData world, Vector2 mapSize)
        {
            UpdateCountryLabelAnchors(world);
            int hash = CountryNameLayoutHash(world, mapSize);
            if (_hasCountryNameLayout && hash == _countryNameLayoutHash)
            {
                return;
            }

            _countryNameLayouts.Clear();
            _countryDetailNameLayouts.Clear();
            _countryNameDetailBand = 1;
            _countryNameLandmarks.Clear();
            _countryNameMapSize = mapSize;
            _mapLabelStyle.font = MapNameFont;
            _mapLabelStyle.fontStyle = FontStyle.Normal;
            if (world.isCultivation)
            {
                // Provinces are looked up by id; for a duplicated id, the first entry wins.
                Dictionary<int, ProvinceData> provinces = world.provinces == null
                    ? new Dictionary<int, ProvinceData>()
                    : world.provinces.Where(p => p != null).GroupBy(p => p.id)
                        .ToDictionary(p => p.Key, p => p.First());
                if (world.cities != null)
                {
                    foreach (var city in world.cities)
                    {
                        if (city == null || city.cellIndex < 0 || city.cellIndex >= world.cells.Length)
                        {
                            continue;
                        }
                        bool capital = MapSettlementPresence.IsCapital(world, city);
                        // In atlas mode only capitals reserve space for names to avoid.
                        if (MapVisualRenderer.IsCultivationAtlas && !capital)
                        {
                            continue;
                        }
                        provinces.TryGetValue(city.provinceId, out ProvinceData province);
                        MapLandmarkKind kind = MapLandmarkArtwork.SettlementKind(
                            capital, city.name, province != null ? province.name : null);
                        // Landmark rects are placed in map-size pixels at reference zoom 1 and
                        // padded by 4 on every side.
                        Vector2 point = Vector2.Scale(MapVisualRenderer.Project(MapWorldGeometry.NormalizedCenter(
                            world, city.cellIndex)), mapSize);
                        _countryNameLandmarks.Add(Padded(MapLandmarkArtwork.InkBounds(
                            MapLandmarkArtwork.Bounds(point, kind, 1f), kind), 4f));
                    }
                }
                foreach (Rect footprint in MapMilitaryOverlay.LandmarkFootprints(
                    world,
                    new Rect(Vector2.zero, mapSize),
                    cell => Vector2.Scale(MapVisualRenderer.Project(MapWorldGeometry.NormalizedCenter(world, cell)), mapSize),
                    1f))
                {
                    _countryNameLandmarks.Add(Padded(footprint, 4f));
                }
            }
            // occupied starts as a copy, so placed labels are not added to _countryNameLandmarks.
            var occupied = new List<Rect>(_countryNameLandmarks);
            // Placement is greedy, largest region first, with ties broken by ascending id. Each
            // placed label's bounds join occupied, so smaller countries must fit around larger
            // ones. Countries without a region are skipped.
            foreach (CountryData country in world.countries
                .Where(c => c != null && c.isAlive)
                .OrderByDescending(c => _countryLabelRegions.TryGetValue(c.id, out var region) ? region.cellCount : 0)
                .ThenBy(c => c.id))
            {
                if (!_countryLabelRegions.TryGetValue(country.id, out var region))
                {
                    continue;
                }
                CountryNameLayout layout = FitCountryNameLayout(world, country, region, mapSize, occupied, 1f);
                if (layout == null)
                {
                    continue;
                }
                _countryNameLayouts[country.id] = layout;
                occupied.Add(layout.overviewBounds);
            }
            _countryNameLayoutHash = hash;
            _hasCountryNameLayout = true;
        }

        /// <summary>
        /// Tries the name as one line and, for names of 3 to 12 characters all within 一..龥, also as
        /// two lines (5 characters split 3+2) and as a vertical column. Each candidate position
        /// gets the largest readable font size.
        /// </summary>
        private CountryNameLayout FitCountryNameLayout(WorldData world, CountryData country,
            CountryLabelRegion region, Vector2 mapSize, IList<Rect> occupied, float referenceZoom)
        {
            string chineseName = MapName(country.name,
                "第" + ChineseNumber(country.id) + "国");
            CountryNameLayout layout = null;
            float score = float.NegativeInfinity;
            int desired = DesiredCountryNameSize(region, mapSize);
            // At reference zooms above 1 the desired size is capped at 24.
            if (referenceZoom > 1f) desired = Mathf.Min(desired, 24);
            var variants = new List<string> { chineseName };
            if (chineseName.Length >= 3 && chineseName.Length <= 12 &&
                chineseName.All(c => c >= '一' && c <= '龥'))
            {
                int split = (chineseName.Length + 1) / 2;
                variants.Add(chineseName.Substring(0, split) + "\n" + chineseName.Substring(split));
                variants.Add(string.Join("\n", chineseName.Select(c => c.ToString())));
            }
            var glyphSizes = new Vector2[variants.Count];
            for (int variant = 0; variant < variants.Count; variant++)
            {
                string text = variants[variant];
                Vector2 glyphSize = glyphSizes[variant] = CountryNameMetric(text).size;
                foreach (Vector2 position in CountryNameCandidates(
                    world, country, region, text, desired, mapSize, referenceZoom, glyphSize))
                {
                    Vector2 screen = Vector2.Scale(MapVisualRenderer.Project(position), mapSize);
                    int readable = LargestCountryNameSizeForMetric(
                        country.id, text, screen, desired, world, mapSize, occupied, position, glyphSize);
                    // Positions whose readable size is below 16, or below the atlas muted size in
                    // atlas mode, are rejected.
                    int minimum = MapVisualRenderer.IsCultivationAtlas ? Mathf.RoundToInt(AtlasMutedFontSize) : 16;
                    if (readable < minimum)
                    {
                        continue;
                    }
                    // The normalized position is scaled by world width and height before its
                    // distance to region.centroid is measured.
                    Vector2 pixel = Vector2.Scale(position, new Vector2(world.width, world.height));
                    float candidateScore = readable * (variant == 0 ? 1f : variant == 1 ? 0.95f : 0.9f)
                        - Vector2.Distance(pixel, region.centroid) * 0.012f;
                    if (candidateScore <= score)
                    {
                        continue;
                    }
                    score = candidateScore;
                    layout = new CountryNameLayout
                    {
                        fontSize = readable,
                        text = text,
                        center = position,
                        zoomBand = referenceZoom,
                        overviewBounds = CountryNameFitBounds(text, glyphSize, readable, screen)
                    };
                }
            }
            // When nothing was readable, the variants are tried in order at the reserved minimum
            // size. The first fallback cell whose rect overlaps nothing in occupied is used, and
            // null is returned if none fits.
            if (layout == null)
            {
                int reserved = MapVisualRenderer.IsCultivationAtlas ? Mathf.RoundToInt(AtlasMutedFontSize) : 16;
                for (int variant = 0; variant < variants.Count && layout == null; variant++)
                {
                    // The rect size is taken from the variant's metric as scaled to the reserved
                    // font size.
                    Vector2 glyphSize = CountryNameBoundsForMetric(glyphSizes[variant], reserved, Vector2.zero).size;
                    foreach (int cell in CountryNameFallbackCells(world, country.id, region,
                        mapSize, glyphSizes[variant], reserved, MapVisualRenderer.IsCultivationAtlas))
                    {
                        Vector2 position = MapWorldGeometry.NormalizedCenter(world, cell);
                        Vector2 center = Vector2.Scale(MapVisualRenderer.Project(position), mapSize);
                        Rect bounds = new Rect(center - glyphSize * 0.5f, glyphSize);
                        if (!occupied.Any(bounds.Overlaps))
                        {
                            layout = new CountryNameLayout
                            {
                                fontSize = reserved,
                                text = variants[variant],
                                center = position,
                                overviewBounds = bounds,
                                zoomBand = referenceZoom
                            };
                            break;
                        }
                    }
                }
            }
            return layout;
        }

        /// <summary>
        /// Lists the region cells, in region.cells order, where a glyph rect centred on the cell
        /// passes CountryNameInside for this owner. Results are cached per map size, glyph size,
        /// font size and atlas flag.
        /// </summary>
        private int[] CountryNameFallbackCells(WorldData world, int owner,
            CountryLabelRegion region, Vector2 mapSize, Vector2 glyphSize, int readable, bool atlas)
        {
            if (region.fallbackGeometry != null)
                foreach (var cached in region.fallbackGeometry)
                    if (cached.mapSize.Equals(mapSize) && cached.glyphSize.Equals(glyphSize) &&
                        cached.readable == readable && cached.atlas == atlas) return cached.cells;
            Vector2 glyph = CountryNameBoundsForMetric(glyphSize, readable, Vector2.zero).size;
            List<int> result = null;
            foreach (int cell in region.cells)
            {
                Vector2 center = Vector2.Scale(MapWorldGeometry.NormalizedCenter(world, cell), mapSize);
                Rect bounds = new Rect(center - glyph * 0.5f, glyph);
                if (!CountryNameInside(owner, bounds, mapSize, world)) continue;
                result ??= new List<int>();
                result.Add(cell);
            }
            // An empty result is cached as an empty array, so a region with no fitting cell is not
            // scanned again.
            int[] resolved = result == null ? Array.Empty<int>() : result.ToArray();
            region.fallbackGeometry ??= new List<CountryNameFallbackGeometry>(12);
            // The cache holds at most 12 entries, and the oldest is evicted first.
            if (region.fallbackGeometry.Count == 12) region.fallbackGeometry.RemoveAt(0);
            region.fallbackGeometry.Add(new CountryNameFallbackGeometry
            {
                mapSize = mapSize, glyphSize = glyphSize,
                readable = readable, atlas = atlas, cells = resolved
            });
            return resolved;
        }
    }
}
