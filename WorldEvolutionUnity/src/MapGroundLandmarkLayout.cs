/*
 * Computes and caches screen positions for secret-realm ground markers, keeping them clear of
 * settlement icons and of each other. Ensure rebuilds the cached Sites list only when a hash of
 * world and map facts changes, or when the unversioned ground arrays differ from their last
 * snapshot. Footprints, TryBounds and TryCallout each call Ensure and then read Sites. BeginDraw
 * stores its arguments so that later calls with the same world, rect, projection delegate and zoom
 * skip the hash entirely, until EndDraw clears that state. A small sizing helper scales icons by
 * zoom with fixed floors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>Places ground landmarks for secret realms around settlements and caches the layout.</summary>
    internal static class MapGroundLandmarkLayout
    {
        /// <summary>
        /// Offset is stored in zoom-independent units relative to the projected cell, so callers
        /// multiply it by the current zoom; callout marks a site drawn away from its anchor.
        /// </summary>
        private struct Site { internal MapLandmarkKind kind; internal int id; internal int cell, provinceId; internal Vector2 offset; internal bool callout; }
        /// <summary>
        /// Hash and flag of the last built layout; _hasLayout is false after a non-cultivation or
        /// null world clears Sites.
        /// </summary>
        private static int _layoutHash;
        private static bool _hasLayout;
        /// <summary>
        /// Snapshots of the ground arrays, kept only when a revision counter is not positive.
        /// </summary>
        private static int[] _layoutProvinceIds, _layoutCells;
        private static readonly List<Site> Sites = new List<Site>();
        /// <summary>
        /// Arguments of the active draw pass; Ensure returns at once when a call matches all of
        /// them.
        /// </summary>
        private static WorldData _drawWorld;
        private static Rect _drawMap;
        private static Func<int, Vector2> _drawProject;
        private static float _drawZoom;
        internal static void BeginDraw(WorldData world, Rect mapRect, Func<int, Vector2> project, float zoom)
        {
            // Clearing first forces this Ensure to check the hash, since the fast path would
            // otherwise match stale draw state.
            EndDraw();
            Ensure(world, mapRect, project, zoom);
            _drawWorld = world;
            _drawMap = mapRect;
            _drawProject = project;
            _drawZoom = zoom;
        }
        /// <summary>
        /// Only the world and projection are cleared, and a null world never passes Ensure's
        /// fast-path test.
        /// </summary>
        internal static void EndDraw()
        {
            _drawWorld = null;
            _drawProject = null;
        }

        /// <summary>
        /// Lazy iterator: Ensure runs only when enumeration starts, not when this method is called.
        /// </summary>
        internal static IEnumerable<Rect> Footprints(WorldData world, Rect mapRect, Func<int, Vector2> project, float zoom)
        {
            Ensure(world, mapRect, project, zoom);
            // Yields the ink bounds in the projection's own coordinates, without subtracting
            // mapRect.position.
            foreach (Site site in Sites)
                yield return MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(
                    project(site.cell) + site.offset * zoom, site.kind, zoom), site.kind);
        }

        /// <summary>
        /// Returns only the first matching site, with a rect relative to mapRect; the rect is
        /// filled even when the result is false.
        /// </summary>
        internal static bool TryBounds(WorldData world, Rect mapRect, Func<int, Vector2> project,
                                       float zoom, MapLandmarkKind kind, int id, out Rect localRect)
        {
            Ensure(world, mapRect, project, zoom);
            // A realm whose site could not be placed has no entry here, so the method falls
            // through to Rect.zero and false.
            foreach (Site site in Sites.Where(item => item.kind == kind && item.id == id))
            {
                localRect = MapLandmarkArtwork.Bounds(
                    project(site.cell) + site.offset * zoom - mapRect.position, kind, zoom);
                // False means the marker's ink lies fully outside the visible map area.
                Rect visible = new Rect(0f, 0f, mapRect.width, mapRect.height);
                return visible.Overlaps(MapLandmarkArtwork.InkBounds(localRect, kind));
            }
            localRect = Rect.zero;
            return false;
        }

        /// <summary>
        /// Succeeds only for sites placed away from their anchor, so a marker sitting on its own
        /// cell gets no callout.
        /// </summary>
        internal static bool TryCallout(WorldData world, Rect mapRect, Func<int, Vector2> project,
                                        float zoom, MapLandmarkKind kind, int id, out Vector2 anchor)
        {
            Ensure(world, mapRect, project, zoom);
            foreach (Site site in Sites.Where(item => item.kind == kind && item.id == id && item.callout))
            {
                // The anchor is the projected settlement cell, not the offset marker, so a leader
                // line can join the two.
                anchor = project(site.cell) - mapRect.position;
                return true;
            }
            anchor = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Layout runs at zoom 1 in local units measured from project(0); zoom is left out of the
        /// hash because it only rescales offsets.
        /// </summary>
        private static void Ensure(WorldData world, Rect mapRect, Func<int, Vector2> project, float zoom)
        {
            // Fast path inside a draw pass: the delegate is compared by reference, so a new lambda
            // each frame misses this check.
            if (world != null && ReferenceEquals(world, _drawWorld) && mapRect == _drawMap
                && ReferenceEquals(project, _drawProject) && zoom == _drawZoom) return;
            // A non-cultivation world, or one without provinces, gets an empty layout.
            if (world == null || !world.isCultivation || world.provinces == null)
            { Sites.Clear(); _hasLayout = false; return; }
            var fixedSites = new List<Site>();
            // Unresolved realms are taken in id order, which fixes placement priority and keeps
            // repeated layouts identical.
            if (world.secretRealms != null)
                foreach (SecretRealmData realm in world.secretRealms.Where(r => r != null && !r.resolved).OrderBy(r => r.id))
                {
                    // Each realm is anchored at its province's capital cell, and its marker kind
                    // depends on elapsedMonths.
                    ProvinceData province = Array.Find(world.provinces, p => p != null && p.id == realm.provinceId);
                    if (province != null && Valid(world, province.capitalCell))
                        fixedSites.Add(new Site { kind = realm.LandmarkKindAt(world.elapsedMonths),
                                                  id = realm.id, cell = province.capitalCell, provinceId = province.id });
                }
            // Every mutable atlas fact is part of the cache key.
            int hash = ((((((world.seed * 397 ^ world.width ^ world.height) * 397 ^ world.mapGeometryVersion) * 397
                          ^ MapSettlementPresence.ContentHash(world))
                          * 397 ^ (world.worldId ?? "").GetHashCode())
                          * 397 ^ world.provinceRevision.GetHashCode())
                          * 397 ^ world.ownershipRevision.GetHashCode())
                          * 397 ^ world.mapEditRevision;
            hash = hash * 397 ^ world.geographyVersion;
            hash = hash * 397 ^ world.coastlineVersion;
            hash = hash * 397 ^ world.geographyRevision.GetHashCode();
            // Only the rect size enters the hash, since positions are stored relative to
            // project(0) and not to the rect.
            hash = hash * 397 ^ mapRect.size.GetHashCode();
            // Artwork sizes and ink insets are folded in so that changed artwork metrics force a
            // relayout.
            foreach (MapLandmarkKind enumeratedKind in Enum.GetValues(typeof(MapLandmarkKind)))
            {
                hash = hash * 397 ^ MapLandmarkArtwork.Size(enumeratedKind, 1f).GetHashCode();
                hash = hash * 397 ^ MapLandmarkArtwork.InkBounds(new Rect(0f, 0f, 1f, 1f), enumeratedKind).GetHashCode();
            }
            // Settlement cells, ids and names feed the hash because they decide the reserved
            // rectangles and settlement kinds.
            if (world.cities != null)
                foreach (CityData city in world.cities.Where(c => c != null))
                    hash = hash * 397 ^ city.cellIndex ^ city.id ^ (city.name ?? "").GetHashCode();
            if (world.countries != null)
                foreach (CountryData country in world.countries.Where(c => c != null))
                    hash = hash * 397 ^ country.capitalCityId;
            foreach (ProvinceData province in world.provinces.Where(p => p != null))
                hash = hash * 397 ^ province.id ^ province.countryId ^ province.capitalCell
                     ^ (province.name ?? "").GetHashCode();
            // A realm changing kind over the months, or resolving, changes this part and triggers
            // a rebuild.
            foreach (Site site in fixedSites)
                hash = hash * 397 ^ site.cell ^ site.id ^ (int)site.kind;
            // Geometry hash is cheap; redo expensive city/ground scanning only on a real atlas fact change.
            if (_hasLayout && hash == _layoutHash && (fixedSites.Count == 0 || SameUnversionedGround(world))) return;

            // All layout points are measured from cell 0 and divided by zoom, so they stay valid
            // at any zoom.
            Vector2 origin = project(0);
            Func<int, Vector2> local = cell => (project(cell) - origin) / zoom;
            // Ground tolerance is 0.85 of the larger per-cell extent; for example, a 1000×500 rect
            // over 200×100 cells gives 5 and a tolerance of 4.25.
            float groundTolerance = Mathf.Max(mapRect.width / world.width, mapRect.height / world.height) * 0.85f;
            var cellsByProvince = new Dictionary<int, List<Vector2>>();
            var provinceIds = new HashSet<int>(fixedSites.Select(s => s.provinceId));
            // Cells are bucketed only for provinces that host a realm, and cells with a negative
            // owner value are skipped as non-ground.
            if (fixedSites.Count > 0 && world.provinceIds != null && world.cells != null)
                for (int cell = 0; cell < Math.Min(world.provinceIds.Length, world.cells.Length); cell++)
                {
                    int province = world.provinceIds[cell];
                    if (world.cells[cell] < 0 || !provinceIds.Contains(province)) continue;
                    if (!cellsByProvince.TryGetValue(province, out List<Vector2> points))
                        cellsByProvince[province] = points = new List<Vector2>();
                    points.Add(local(cell));
                }
            // Reserved rects are avoided only once the first SpiritVein is reached; mandatory
            // rects are avoided by every site.
            var reserved = new List<Rect>();
            var mandatory = new List<Rect>();
            // In the atlas only settlements that are present reserve space; other overviews use the full list.
            ISet<int> overviewSettlements = MapVisualRenderer.IsCultivationAtlas
                ? MapSettlementPresence.PresentIds(world) : null;
            if (world.cities != null)
                foreach (CityData city in world.cities.Where(c => c != null && Valid(world, c.cellIndex)))
                {
                    if (overviewSettlements != null && !overviewSettlements.Contains(city.id)) continue;
                    // A city counts as a capital when any country names it as capitalCityId, and
                    // capitals always go into mandatory.
                    bool capital = world.countries != null
                        && world.countries.Any(c => c != null && c.capitalCityId == city.id);
                    ProvinceData province = Array.Find(world.provinces, p => p != null && p.id == city.provinceId);
                    var marker = MapLandmarkArtwork.SettlementKind(capital, city.name, province != null ? province.name : null);
                    // Ink is padded by 4 units on every side, so markers stay at least that far
                    // from settlement art.
                    Rect ink = MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(
                        local(city.cellIndex), marker, 1f), marker);
                    (capital || marker == MapLandmarkKind.Grotto ? mandatory : reserved)
                        .Add(new Rect(ink.x - 4f, ink.y - 4f, ink.width + 8f, ink.height + 8f));
                }
            // Sites is cleared only after all hashing and bucketing, then refilled in fixedSites
            // order.
            Sites.Clear();
            bool placeSpiritVeins = false;
            foreach (Site fixedSite in fixedSites)
            {
                Site site = fixedSite;
                // Sites placed before the first SpiritVein may overlap ordinary settlements; from
                // the first SpiritVein on, every site avoids them as well.
                if (site.kind == MapLandmarkKind.SpiritVein && !placeSpiritVeins)
                { mandatory.AddRange(reserved); placeSpiritVeins = true; }
                Vector2 anchor = local(site.cell);
                float markerSize = MapLandmarkArtwork.Size(site.kind, 1f);
                // Ring spacing covers a SectGate plus this marker with 8 units to spare; if both
                // were 40 wide, the spacing would be 48 and the rings 48, 96 and so on up to 240.
                float halfDiagonal = (MapLandmarkArtwork.Size(MapLandmarkKind.SectGate, 1f) + markerSize) * 0.5f + 8f;
                // SecretRealm sites try the left side first; other kinds try the right first.
                float inward = site.kind == MapLandmarkKind.SecretRealm ? -1f : 1f;
                bool placed = false;
                // Up to five rings of eight candidates each, in order: the two sides, above,
                // below, then the four diagonals.
                for (int ring = 1; ring <= 5 && !placed; ring++)
                {
                    float distance = halfDiagonal * ring;
                    // First test spots on widening rings around the anchor.
                    Vector2[] candidates =
                    {
                        new Vector2(inward*distance,0f), new Vector2(-inward*distance,0f),
                        new Vector2(0f,-distance), new Vector2(0f,distance),
                        new Vector2(inward*distance,distance), new Vector2(-inward*distance,distance),
                        new Vector2(inward*distance,-distance), new Vector2(-inward*distance,-distance),
                    };
                    foreach (Vector2 offset in candidates)
                    {
                        // Where the province has sampled ground, a candidate must lie near some of it.
                        if (!cellsByProvince.TryGetValue(site.provinceId, out List<Vector2> comparedCells)
                            || comparedCells.Any(point =>
                                    (point - anchor - offset).sqrMagnitude <= groundTolerance * groundTolerance))
                        {
                        Rect ink = MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(anchor + offset, site.kind, 1f), site.kind);
                        // The first candidate clear of every mandatory rect wins, and its padded
                        // ink is reserved so later sites avoid it.
                        if (!mandatory.Any(r => r.Overlaps(ink)))
                        {
                            mandatory.Add(new Rect(ink.x - 4f, ink.y - 4f, ink.width + 8f, ink.height + 8f));
                            site.offset = offset;
                            site.callout = true;
                            placed = true;
                            break;
                        }
                        }
                    }
                }
                // Second stage: the province's own ground cells, tried nearest first, with no ring
                // limit.
                if (!placed && cellsByProvince.TryGetValue(site.provinceId, out List<Vector2> cells))
                    foreach (Vector2 land in cells.OrderBy(point => (point - anchor).sqrMagnitude))
                    {
                        Rect ink = MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(land, site.kind, 1f), site.kind);
                        if (!mandatory.Any(r => r.Overlaps(ink)))
                        {
                            mandatory.Add(new Rect(ink.x - 4f, ink.y - 4f, ink.width + 8f, ink.height + 8f));
                            site.offset = land - anchor;
                            // A site that lands on its anchor, with a squared offset of 0.01 or
                            // less, gets no callout.
                            site.callout = site.offset.sqrMagnitude > .01f;
                            placed = true;
                            break;
                        }
                    }
                // Fall back to the nearest free cell, first among cells with the same owner, then any ground cell.
                if (!placed && world.cells != null)
                {
                    Vector2 bestAnchor = Vector2.zero;
                    // The anchor cell's own value in cells is the owner that the first pass
                    // matches.
                    int ownerProvince = world.cells[site.cell];
                    // Pass 0 allows only cells with the same owner; pass 1 accepts any cell with a
                    // non-negative value.
                    for (int allowForeign = 0; allowForeign < 2 && !placed; allowForeign++) {
                    // The search radius is capped at five ring spacings, compared as squared
                    // distances, so a distant free cell is never chosen.
                    float bestDistance = halfDiagonal * halfDiagonal * 25f;
                    bool fallbackFound = false;
                    for (int cell = 0; cell < world.cells.Length; cell++) {
                        // Cells are scanned in index order, and only a strictly closer free cell
                        // replaces the best one.
                        if (world.cells[cell] < 0 || allowForeign == 0 && world.cells[cell] != ownerProvince) continue;
                        Vector2 point = local(cell), anchorOffset = point - anchor;
                        float distance = anchorOffset.sqrMagnitude;
                        if (distance >= bestDistance) continue;
                        Rect ink = MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(point, site.kind, 1f), site.kind);
                        if (mandatory.Any(r => r.Overlaps(ink))) continue;
                        bestAnchor = point; bestDistance = distance; fallbackFound = true;
                    }
                    if (fallbackFound) {
                        Rect ink = MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(bestAnchor, site.kind, 1f), site.kind);
                        mandatory.Add(new Rect(ink.x - 4f, ink.y - 4f, ink.width + 8f, ink.height + 8f));
                        site.offset = bestAnchor - anchor; site.callout = true; placed = true;
                    } }
                }
                // A site that no stage could place is dropped from Sites, so later lookups for it
                // return false.
                if (placed) Sites.Add(site);
            }
            // The hash is stored only after a full rebuild, so it always matches the current Sites
            // list.
            _layoutHash = hash;
            _hasLayout = true;
            // Without revisions, keep copies of the ground arrays to compare against later.
            _layoutProvinceIds = world.provinceRevision > 0L && world.ownershipRevision > 0L
                ? null : world.provinceIds == null ? null : (int[])world.provinceIds.Clone();
            _layoutCells = world.provinceRevision > 0L && world.ownershipRevision > 0L
                ? null : world.cells == null ? null : (int[])world.cells.Clone();
        }

        /// <summary>
        /// Returns true without comparing when both revision counters are positive, since the hash
        /// already covers them.
        /// </summary>
        private static bool SameUnversionedGround(WorldData world)
        {
            if (world.provinceRevision > 0L && world.ownershipRevision > 0L) return true;
            bool Same(int[] current, int[] cached)
            {
                // Two null arrays count as equal; a null array paired with a non-null one counts
                // as changed.
                if (current == null || cached == null) return current == null && cached == null;
                if (current.Length != cached.Length) return false;
                for (int index = 0; index < current.Length; index++)
                    if (current[index] != cached[index]) return false;
                return true;
            }
            return Same(world.provinceIds, _layoutProvinceIds) && Same(world.cells, _layoutCells);
        }
        /// <summary>
        /// Checks the range against width×height rather than the length of the cells array.
        /// </summary>
        private static bool Valid(WorldData world, int cell) { return cell >= 0 && cell < world.width * world.height; }
    }

    /// <summary>Zoom-dependent icon sizing for map entities.</summary>
    internal static class MapIconSizing
    {
        /// <summary>
        /// Floor for an icon's base side in overview units.
        /// </summary>
        internal const float MinimumSide = 40f;

        /// <summary>
        /// The zoom floor is 0.25 in the cultivation atlas and 1 elsewhere, so outside the atlas
        /// icons never shrink.
        /// </summary>
        internal static float Scale(float zoom) { return Mathf.Max(MapVisualRenderer.IsCultivationAtlas ? 0.25f : 1f, zoom); }

        /// <summary>Entity icons never scale below half size.</summary>
        internal static float EntityScale(float zoom) { return Mathf.Max(.5f, Scale(zoom)); }
        /// <summary>
        /// The base side is raised to at least 40 and then scaled, so in the atlas at zoom 0.3 a 30
        /// side becomes 40 × 0.5 = 20.
        /// </summary>
        internal static float Size(float overviewSide, float zoom)
        { return Mathf.Max(MinimumSide, overviewSide) * EntityScale(zoom); }
        /// <summary>
        /// A capital uses a base side of 48; other cities use the 40 floor.
        /// </summary>
        internal static float CitySize(bool capital, float zoom)
        { return Size(capital ? 48f : MinimumSide, zoom); }
        /// <summary>
        /// The square root softens scaling and the result is kept within 1 to 1.6: zoom 0.5 gives
        /// 1, zoom 4 gives 1.6, so only zooms between 1 and 2.56 change it.
        /// </summary>
        internal static float AnnotationScale(float zoom)
        { return Mathf.Clamp(Mathf.Sqrt(Mathf.Max(.1f, zoom)), 1f, 1.6f); }
    }
}
