/*
 * Draws and edits the hand-authored layer of the atlas map: rivers, district borders and names,
 * placed images and text labels. Drawing runs in three passes: the underlay draws background
 * images, the overlay draws rivers, districts, foreground images and labels, and the editing
 * overlay adds brush circles, stroke markers, river control points and the box-selection outline.
 * Picking helpers turn a screen or normalized point into a river, label or image, and the edit
 * methods build BridgeCommand objects handed to SubmitAtlasMapEdit. The draw and edit paths share
 * the _mapEdit* fields (river draft, selected control-point indices, selected ids, drag position),
 * and the image texture cache lives across frames until its world id changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Turns the generated river under the pointer into an editable river. It picks the nearest
        /// river segment around the clicked cell, walks upstream and then downstream from it, and
        /// submits the whole chain. Returns false when no river segment is close enough or the
        /// chain has fewer than two cells.
        /// </summary>
        private bool TryAtlasMapEditNaturalRiver(int cell, Vector2 point, Rect map, WorldData world)
        {
            if (world.rivers == null || world.riverDownstream == null) return false;
            var graph = MapWorldGeometry.Graph(world);
            // Only the clicked cell and its graph neighbours are tested, so the pointer must be
            // near the river. Without a graph only the clicked cell itself is considered.
            var neighborhood = graph == null ? new[] { cell } : graph.Neighbors[cell].Concat(new[] { cell });
            // The gap starts at AtlasWindowGap, so a segment counts only if it lies closer than
            // that many screen pixels; the nearest such segment wins.
            int best = -1; float gap = AtlasWindowGap;
            foreach (int candidate in neighborhood)
            {
                int downstream = world.riverDownstream[candidate];
                if (!world.rivers[candidate] || downstream < 0 || downstream >= world.cells.Length) continue;
                float distance = AtlasMapEditSegmentDistance(point, MapCellToScreen(candidate, map, world), MapCellToScreen(downstream, map, world));
                if (distance < gap) { gap = distance; best = candidate; }
            }
            if (best < 0) return false;
            var cells = new List<int> { best };
            var seen = new HashSet<int> { best };
            int cursor = best;
            // Walks upstream for at most 64 steps. At each step it takes the unseen river cell
            // that drains into the cursor and has the largest flow, so at confluences the main
            // stem is followed. Without a graph every cell is scanned. With no flow data every
            // candidate scores 1, and the first one found is kept.
            for (int i = 0; i < 64; i++)
            {
                int source = -1;
                double bestFlow = -1;
                foreach (int candidate in graph == null ? (IEnumerable<int>)Enumerable.Range(0, world.cells.Length) : graph.Neighbors[cursor])
                {
                    if (!world.rivers[candidate] || world.riverDownstream[candidate] != cursor || seen.Contains(candidate)) continue;
                    double flow = world.riverFlow == null ? 1 : world.riverFlow[candidate];
                    if (flow > bestFlow) { bestFlow = flow; source = candidate; }
                }
                if (source < 0) break;
                cells.Add(source); seen.Add(source); cursor = source;
            }
            // The upstream cells were collected from best outward, so reversing puts them in
            // source-to-mouth order. Example: best 10 with upstream 7 and then 3 gives [10,7,3],
            // which becomes [3,7,10].
            cells.Reverse();
            cursor = best;
            // Extends downstream until the list holds 128 cells. The seen set stops loops. The
            // first cell with a negative world.cells value, or the first non-river cell, is still
            // appended as the end point before the walk stops. Example: [3,7,10] followed by
            // 10→12→15, with 15 not a river, gives [3,7,10,12,15].
            while (cells.Count < 128)
            {
                int downstream = world.riverDownstream[cursor];
                if (downstream < 0 || !seen.Add(downstream)) break;
                cells.Add(downstream);
                if (world.cells[downstream] < 0 || !world.rivers[downstream]) break;
                cursor = downstream;
            }
            if (cells.Count < 2) return false;
            SubmitAtlasMapEdit(new BridgeCommand { action = "river_convert", cells = cells.ToArray(), amount = _mapEditRiverWidth, name = "河流" });
            return true;
        }
        /// <summary>
        /// Ends a box drag by selecting every control point of the current river whose screen
        /// position falls inside the dragged rectangle. The indices of those points are stored, not
        /// their cells.
        /// </summary>
        private void FinishAtlasMapEditRiverBox(Rect map, WorldData world)
        {
            _mapEditRiverBoxSelecting = false;
            _mapEditRiverSelectedPoints.Clear();
            var river = (world.mapRivers ?? new MapRiverData[0]).FirstOrDefault(r => r.id == _mapEditRiverId);
            if (river == null || river.controlCells == null) return;
            // MinMaxRect with the min and max of both corners makes the rectangle valid whichever
            // way the user dragged.
            Rect selection = Rect.MinMaxRect(Mathf.Min(_mapEditBoxStart.x, _mapEditBoxEnd.x), Mathf.Min(_mapEditBoxStart.y, _mapEditBoxEnd.y), Mathf.Max(_mapEditBoxStart.x, _mapEditBoxEnd.x), Mathf.Max(_mapEditBoxStart.y, _mapEditBoxEnd.y));
            for (int i = 0; i < river.controlCells.Length; i++) if (selection.Contains(MapCellToScreen(river.controlCells[i], map, world))) _mapEditRiverSelectedPoints.Add(i);
        }
        /// <summary>
        /// Creates a river from the clicked draft points. With fewer than two points it only sets
        /// feedback text and sends nothing. A blank name falls back to the default river name.
        /// </summary>
        private void CommitAtlasMapEditRiver()
        {
            if (_mapEditRiverDraft.Count < 2) { _mapEditFeedback = "至少点出两个河流控制点。"; return; }
            SubmitAtlasMapEdit(new BridgeCommand { action = "river_create", cells = _mapEditRiverDraft.ToArray(), amount = _mapEditRiverWidth, name = string.IsNullOrWhiteSpace(_mapEditName) ? "新河流" : _mapEditName });
        }
        private void UpdateAtlasMapEditRiver(int[] cells) => SubmitAtlasMapEdit(new BridgeCommand { action = "river_update", objectId = _mapEditRiverId, cells = cells, amount = _mapEditRiverWidth, name = _mapEditName });
        /// <summary>
        /// Deletes the selected control points of the current river. The river is removed outright
        /// when nothing is selected or fewer than two points would remain, because a path needs at
        /// least two cells. Example: five points with two selected sends an update with three
        /// points, while three points with two selected removes the river.
        /// </summary>
        private void DeleteAtlasMapEditRiverPoints()
        {
            var river = (World.mapRivers ?? new MapRiverData[0]).FirstOrDefault(r => r.id == _mapEditRiverId);
            if (river == null) return;
            // The indexed Where keeps each control point whose position is not in the selected
            // set, and keeps the remaining points in their original order.
            int[] remaining = (river.controlCells ?? new int[0]).Where((_, index) => !_mapEditRiverSelectedPoints.Contains(index)).ToArray();
            if (_mapEditRiverSelectedPoints.Count == 0 || remaining.Length < 2) SubmitAtlasMapEdit(new BridgeCommand { action = "river_remove", objectId = _mapEditRiverId });
            else UpdateAtlasMapEditRiver(remaining);
            _mapEditRiverSelectedPoints.Clear();
        }
        private void DrawAtlasMapAuthoredUnderlay(Rect map, WorldData world) => DrawAtlasMapEditImages(map, world, false);
        /// <summary>
        /// Order matters here: rivers first, then district borders, then foreground images, then
        /// labels, so labels end up on top of everything else.
        /// </summary>
        private void DrawAtlasMapAuthoredOverlay(Rect map, WorldData world)
        {
            foreach (var river in world.mapRivers ?? new MapRiverData[0]) DrawAtlasMapEditRiverPath(river.controlCells, river.width, map, world, new Color32(35, 104, 139, 255));
            // Districts are drawn when the toggle is on, or always while editing in section 5.
            if (_mapEditShowDistricts || (AtlasMapEditing && _mapEditSection == 5)) DrawAtlasMapEditDistrictOverlay(map, world);
            DrawAtlasMapEditImages(map, world, true);
            foreach (var label in world.mapLabels ?? new MapLabelData[0]) DrawAtlasMapEditLabel(label, map, world);
        }
        /// <summary>
        /// Draws a polyline through cell centres. Any segment with an endpoint outside the cell
        /// array is skipped instead of drawn.
        /// </summary>
        private void DrawAtlasMapEditRiverPath(int[] cells, double width, Rect map, WorldData world, Color color)
        {
            if (cells == null || cells.Length < 2) return;
            // Converts the stored width to pixels. Dividing by _mapView.width makes lines thicker
            // as the view window shrinks. Example: width 6, map 1200 px wide and _mapView.width
            // 0.5 gives 6·1200/1200/0.5 = 12 px, clamped to 1–24.
            float screenWidth = Mathf.Clamp((float)width * map.width / 1200f / _mapView.width, 1f, 24f);
            for (int i = 1; i < cells.Length; i++)
            {
                if (cells[i - 1] < 0 || cells[i - 1] >= world.cells.Length || cells[i] < 0 || cells[i] >= world.cells.Length) continue;
                DrawAtlasMapEditLine(MapCellToScreen(cells[i - 1], map, world), MapCellToScreen(cells[i], map, world), screenWidth, color);
            }
        }
        /// <summary>
        /// Returns the id of the authored river with a segment nearest the point and within
        /// AtlasWindowGap pixels, or 0 when none qualifies. Rivers without control cells are passed
        /// over.
        /// </summary>
        private int FindAtlasMapEditRiver(Vector2 point, Rect map, WorldData world)
        {
            int best = 0; float gap = AtlasWindowGap;
            foreach (var river in world.mapRivers ?? new MapRiverData[0])
            {
                for (int i = 1; river.controlCells != null && i < river.controlCells.Length; i++)
                {
                    float distance = AtlasMapEditSegmentDistance(point, MapCellToScreen(river.controlCells[i - 1], map, world), MapCellToScreen(river.controlCells[i], map, world));
                    if (distance < gap) { gap = distance; best = river.id; }
                }
            }
            return best;
        }
        /// <summary>
        /// Measures the distance from a point to a segment. The point is projected onto the line,
        /// and the projection ratio is clamped to 0–1 so the closest point stays on the segment. A
        /// segment shorter than about 0.03 px is treated as its start point. Example: from (0,0) to
        /// (10,0) with point (4,3) gives ratio 0.4 and distance 3; point (15,2) clamps to (10,0)
        /// and gives √29.
        /// </summary>
        private static float AtlasMapEditSegmentDistance(Vector2 point, Vector2 from, Vector2 to)
        {
            Vector2 delta = to - from;
            float ratio = delta.sqrMagnitude < 0.001f ? 0 : Mathf.Clamp01(Vector2.Dot(point - from, delta) / delta.sqrMagnitude);
            return Vector2.Distance(point, from + delta * ratio);
        }
        /// <summary>
        /// Draws edit-time feedback. The brush outline is drawn only when the pointer is on the
        /// map, not over an overlay window, and over a valid cell. The stroke markers, river draft,
        /// selected river and box outline are drawn whenever their state is set.
        /// </summary>
        private void DrawAtlasMapEditingOverlay(Rect map, WorldData world)
        {
            if (!AtlasMapEditing) return;
            Vector2 pointer = MapPointerPosition();
            if (map.Contains(pointer) && !IsAtlasOverlayAt(pointer) && IsAtlasMapEditBrush(_mapEditTool))
            {
                Vector2 ratio = AtlasMapEditNormalizedPoint(pointer, map);
                if (MapWorldGeometry.RawCellAt(world, ratio) >= 0)
                {
                    // The world-unit radius is converted into separate horizontal and vertical
                    // pixel radii, so the brush appears as an ellipse when the world aspect ratio
                    // differs from the map rectangle's.
                    float x = _mapEditRadius / world.width * map.width / _mapView.width;
                    float y = _mapEditRadius / world.height * map.height / _mapView.height;
                    var color = _mapEditTool == "water" || _mapEditTool == "river_erase"
                        ? (Color)new Color32(48, 114, 150, 240) : AtlasGold;
                    var previous = pointer + new Vector2(x, 0);
                    // The outline is a 48-sided polygon. It starts at angle 0 and runs to i = 48
                    // (a full 2π), so the last edge closes back at the starting point.
                    for (int i = 1; i <= 48; i++)
                    {
                        float angle = i * Mathf.PI * 2 / 48f;
                        var next = pointer + new Vector2(Mathf.Cos(angle) * x, Mathf.Sin(angle) * y);
                        DrawAtlasMapEditLine(previous, next, 1.5f, color);
                        previous = next;
                    }
                }
            }
            int shown = 0;
            foreach (int cell in _mapEditStroke)
            {
                // At most 512 stroke cells are marked, which caps per-frame drawing for large
                // strokes.
                if (++shown > 512) break;
                var at = MapCellToScreen(cell, map, world);
                if (map.Contains(at)) DrawPanel(new Rect(at.x - 2.5f, at.y - 2.5f, 5, 5), new Color(1, 0.72f, 0.25f, 0.65f));
            }
            if (_mapEditRiverDraft.Count > 0)
            {
                DrawAtlasMapEditRiverPath(_mapEditRiverDraft.ToArray(), _mapEditRiverWidth, map, world, AtlasGold);
                foreach (int cell in _mapEditRiverDraft) DrawAtlasMapEditControlPoint(MapCellToScreen(cell, map, world), false);
            }
            if (_mapEditSection == 2)
            {
                var selected = (world.mapRivers ?? new MapRiverData[0]).FirstOrDefault(r => r.id == _mapEditRiverId);
                // While control points are being dragged, the dragged cell list is shown instead
                // of the stored one, and its path is redrawn in gold. Selected indices are
                // highlighted either way.
                var displayed = _mapEditDraggedRiverCells ?? selected?.controlCells;
                if (displayed != null)
                {
                    if (_mapEditDraggedRiverCells != null) DrawAtlasMapEditRiverPath(displayed, _mapEditRiverWidth, map, world, AtlasGold);
                    for (int i = 0; i < displayed.Length; i++) DrawAtlasMapEditControlPoint(MapCellToScreen(displayed[i], map, world), _mapEditRiverSelectedPoints.Contains(i));
                }
            }
            if (_mapEditRiverBoxSelecting)
            {
                Vector2 from = _mapEditBoxStart, to = _mapEditBoxEnd;
                DrawAtlasMapEditLine(from, new Vector2(to.x, from.y), 1, AtlasGold);
                DrawAtlasMapEditLine(new Vector2(to.x, from.y), to, 1, AtlasGold);
                DrawAtlasMapEditLine(to, new Vector2(from.x, to.y), 1, AtlasGold);
                DrawAtlasMapEditLine(new Vector2(from.x, to.y), from, 1, AtlasGold);
            }
        }
        private void DrawAtlasMapEditControlPoint(Vector2 at, bool selected)
        {
            DrawPanel(new Rect(at.x - 5, at.y - 5, 10, 10), selected ? AtlasGold : AtlasPaper);
            DrawPanel(new Rect(at.x - 2, at.y - 2, 4, 4), AtlasGreen);
        }
        /// <summary>
        /// Draws a line as a texture strip rotated about its start point. GUI.matrix and GUI.color
        /// are restored in finally so later GUI drawing is unaffected even if drawing throws.
        /// Segments shorter than 0.1 px are skipped, since they have no usable direction.
        /// </summary>
        private void DrawAtlasMapEditLine(Vector2 from, Vector2 to, float width, Color color)
        {
            Vector2 delta = to - from;
            if (delta.sqrMagnitude < 0.01f || _white == null) return;
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            try
            {
                GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
                GUI.color = color;
                GUI.DrawTexture(new Rect(from.x, from.y - width * 0.5f, delta.magnitude, width), _white);
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
        }
        /// <summary>
        /// Outlines districts cell by cell using the graph polygons, then writes each district's
        /// name at the mean screen position of its provinces' capital cells. Province ids must be
        /// unique, because ToDictionary throws on duplicate keys.
        /// </summary>
        private void DrawAtlasMapEditDistrictOverlay(Rect map, WorldData world)
        {
            var districts = world.mapDistricts ?? new MapDistrictData[0];
            if (districts.Length == 0) return;
            var provinceToDistrict = (world.provinces ?? new ProvinceData[0]).ToDictionary(p => p.id, p => p.districtId);
            var graph = MapWorldGeometry.Graph(world);
            if (graph != null)
            {
                for (int cell = 0; cell < world.cells.Length; cell++)
                {
                    int district;
                    // Cells with a negative world.cells value, cells whose province is missing
                    // from the dictionary, and cells with a district id of 0 or less are not
                    // outlined.
                    if (world.cells[cell] < 0 || !provinceToDistrict.TryGetValue(world.provinceIds[cell], out district) || district <= 0) continue;
                    var data = districts.FirstOrDefault(d => d.id == district);
                    if (data == null) continue;
                    var polygon = graph.Polygons[cell];
                    for (int i = 0; i < polygon.Length; i++)
                    {
                        var from = polygon[i]; var to = polygon[(i + 1) % polygon.Length];
                        double dx = to.X - from.X, dy = to.Y - from.Y, length = Math.Sqrt(dx * dx + dy * dy);
                        if (length < 1e-05) continue;
                        // Samples a point 1e-05 units from the edge midpoint, on the side given by
                        // the polygon's vertex order, to find the cell across the edge. Sample
                        // points beyond the world bounds count as no cell, so edges at the map
                        // border are always drawn.
                        double px = (from.X + to.X) * 0.5 + dy / length * 1e-05, py = (from.Y + to.Y) * 0.5 - dx / length * 1e-05;
                        int outside = px < 0 || py < 0 || px > world.width || py > world.height ? -1 : graph.CellAt(px, py);
                        int otherDistrict = 0;
                        if (outside >= 0 && outside < world.provinceIds.Length) provinceToDistrict.TryGetValue(world.provinceIds[outside], out otherDistrict);
                        // Edges inside one district are skipped. When both sides belong to
                        // districts, only the pass for the lower-indexed cell draws the shared
                        // edge, so the border is not stroked twice.
                        if (otherDistrict == district) continue;
                        if (outside >= 0 && outside < cell && otherDistrict > 0) continue;
                        DrawAtlasMapEditLine(MapPointToScreen(new Vector2((float)from.X / world.width, (float)from.Y / world.height), map), MapPointToScreen(new Vector2((float)to.X / world.width, (float)to.Y / world.height), map), 1.6f, AtlasMapEditColor(data.color, AtlasGreen));
                    }
                }
            }
            foreach (var district in districts)
            {
                var provinces = (world.provinces ?? new ProvinceData[0]).Where(p => p.districtId == district.id).ToArray();
                if (provinces.Length == 0) continue;
                Vector2 center = Vector2.zero;
                foreach (var province in provinces) center += MapCellToScreen(province.capitalCell, map, world);
                center /= provinces.Length;
                if (map.Contains(center)) AtlasText.Label(new Rect(center.x - 70f, center.y - 16, 140f, AtlasPrimaryControlHeight), district.name, _headingStyle);
            }
        }
        /// <summary>
        /// Draws the visible images of one layer group: layer &gt; 0 in the foreground pass,
        /// everything else in the background pass. Images are ordered by layer and then id.
        /// Textures for images that no longer exist are destroyed here, and the whole cache is
        /// dropped when the world id changes.
        /// </summary>
        private void DrawAtlasMapEditImages(Rect map, WorldData world, bool foreground)
        {
            if (_mapEditImageWorld != world.worldId) { ReleaseAtlasMapEditImages(); _mapEditImageWorld = world.worldId; }
            var images = world.mapImages ?? new MapImageData[0];
            foreach (int id in _mapEditImageTextures.Keys.Where(id => !images.Any(i => i.id == id)).ToArray())
            {
                if (_mapEditImageTextures[id].texture != null) Destroy(_mapEditImageTextures[id].texture);
                _mapEditImageTextures.Remove(id);
            }
            foreach (var item in images.OrderBy(i => i.layer).ThenBy(i => i.id))
            {
                if (!item.visible || (item.layer > 0) != foreground) continue;
                Texture2D texture = AtlasMapEditImageTexture(item);
                if (texture == null) continue;
                // The image being dragged is drawn at the live drag position rather than its
                // stored one.
                Vector2 logical = _mapEditDraggingObject && _mapEditAnnotationTab == 1 && item.id == _mapEditImageId
                    ? _mapEditObjectPosition : new Vector2((float)item.x, (float)item.y);
                Vector2 at = MapPointToScreen(logical, map);
                // The on-screen width is 18% of the map width times the image's scale, divided by
                // the view width. The height follows the texture's aspect ratio. Images whose
                // bounds miss the map are culled.
                float width = map.width * 0.18f * (float)item.scale / _mapView.width;
                float height = width * texture.height / texture.width;
                Rect bounds = new Rect(at.x - width * 0.5f, at.y - height * 0.5f, width, height);
                if (!bounds.Overlaps(map)) continue;
                Matrix4x4 oldMatrix = GUI.matrix;
                Color oldColor = GUI.color;
                try
                {
                    GUIUtility.RotateAroundPivot((float)item.rotation, at);
                    GUI.color = new Color(1, 1, 1, (float)item.opacity);
                    GUI.DrawTexture(bounds, texture, ScaleMode.StretchToFill, true);
                }
                finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
            }
        }
        /// <summary>
        /// Returns the decoded texture for an image, cached per id for as long as the dataUri
        /// string stays the same. The cache entry is stored before decoding. A failed decode
        /// therefore leaves a null texture under the same data, and later calls return null without
        /// decoding again until the dataUri changes.
        /// </summary>
        private Texture2D AtlasMapEditImageTexture(MapImageData item)
        {
            MapEditImageCache cache;
            if (_mapEditImageTextures.TryGetValue(item.id, out cache) && cache.data == item.dataUri) return cache.texture;
            if (cache != null && cache.texture != null) Destroy(cache.texture);
            cache = new MapEditImageCache { data = item.dataUri };
            _mapEditImageTextures[item.id] = cache;
            try
            {
                // Only the text after the first comma is decoded as base64. A string with no comma
                // yields no texture, and malformed base64 is caught below and also yields null.
                int comma = (item.dataUri ?? "").IndexOf(',');
                if (comma < 0) return null;
                byte[] bytes = Convert.FromBase64String(item.dataUri.Substring(comma + 1));
                // Payloads over 3145728 bytes and images over 4096 px on either side are rejected.
                // A texture created and then rejected is destroyed so it is not leaked.
                if (bytes.Length > 3145728) return null;
                // HideAndDontSave keeps the texture out of the hierarchy and scene saving, so it
                // must be destroyed explicitly. The release paths in this class do that.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                if (!texture.LoadImage(bytes, true)) { Destroy(texture); return null; }
                if (texture.width > 4096 || texture.height > 4096)
                {
                    Destroy(texture);
                    return null;
                }
                cache.texture = texture;
            }
            catch (Exception) { return null; }
            return cache.texture;
        }
        private void ReleaseAtlasMapEditImages()
        {
            foreach (var cache in _mapEditImageTextures.Values) if (cache.texture != null) Destroy(cache.texture);
            _mapEditImageTextures.Clear();
        }
        /// <summary>
        /// Draws a label either along its curve, one character at a time, or as a single rotated
        /// string at its anchor. The shared label style is created once and then reconfigured for
        /// each label before drawing.
        /// </summary>
        private void DrawAtlasMapEditLabel(MapLabelData label, Rect map, WorldData world)
        {
            if (string.IsNullOrEmpty(label.text)) return;
            if (_mapEditLabelStyle == null) _mapEditLabelStyle = new GUIStyle(_bodyStyle) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(), wordWrap = false };
            _mapEditLabelStyle.font = label.fontName == "sans" ? _font : _mapFont;
            // The font size scales like river width. Example: size 24 on a 1200 px map at view
            // width 0.5 gives 48, clamped to 8–180.
            _mapEditLabelStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt((float)label.fontSize * map.width / 1200f / _mapView.width), 8, 180);
            _mapEditLabelStyle.fontStyle = label.bold ? (label.italic ? FontStyle.BoldAndItalic : FontStyle.Bold) : (label.italic ? FontStyle.Italic : FontStyle.Normal);
            var curve = label.curveCells;
            if (curve != null && curve.Length > 1)
            {
                var points = curve.Select(cell => MapCellToScreen(cell, map, world)).ToArray();
                float[] lengths = new float[points.Length];
                // Holds cumulative arc lengths along the curve's screen points, with lengths[0] =
                // 0 and the last entry equal to the total length.
                for (int i = 1; i < points.Length; i++) lengths[i] = lengths[i - 1] + Vector2.Distance(points[i - 1], points[i]);
                for (int i = 0; i < label.text.Length; i++)
                {
                    // Each character sits at the centre of an equal share of the curve. Example:
                    // four characters on a 100 px curve land at 12.5, 37.5, 62.5 and 87.5 px.
                    float distance = (i + 0.5f) / label.text.Length * lengths[lengths.Length - 1];
                    int segment = 1;
                    while (segment < lengths.Length - 1 && lengths[segment] < distance) segment++;
                    // Finds the segment containing that distance and interpolates within it. Each
                    // character is rotated to the segment's direction plus the label's own
                    // rotation.
                    float ratio = Mathf.InverseLerp(lengths[segment - 1], lengths[segment], distance);
                    Vector2 at = Vector2.Lerp(points[segment - 1], points[segment], ratio);
                    Vector2 tangent = points[segment] - points[segment - 1];
                    DrawAtlasMapEditLabelText(label.text[i].ToString(), at, Mathf.Atan2(tangent.y, tangent.x) * Mathf.Rad2Deg + (float)label.rotation, label, map);
                }
            }
            else
            {
                Vector2 at = _mapEditDraggingObject && _mapEditAnnotationTab == 0 && label.id == _mapEditLabelId
                    ? _mapEditObjectPosition : new Vector2((float)label.x, (float)label.y);
                DrawAtlasMapEditLabelText(label.text, MapPointToScreen(at, map), (float)label.rotation, label, map);
            }
        }
        /// <summary>
        /// Draws text centred on the anchor, rotated about it, and skips it entirely when the
        /// anchor lies outside the map. The outline is made by drawing the text eight times, offset
        /// at 45° steps, in the outline colour, before drawing the main text. The outline width is
        /// clamped to 0–8 px, and widths of 0.1 px or less draw no outline.
        /// </summary>
        private void DrawAtlasMapEditLabelText(string text, Vector2 at, float rotation, MapLabelData label, Rect map)
        {
            if (!map.Contains(at)) return;
            Vector2 size = _mapEditLabelStyle.CalcSize(new GUIContent(text)) + new Vector2(AtlasWindowGap, 8f);
            Rect bounds = new Rect(at.x - size.x * 0.5f, at.y - size.y * 0.5f, size.x, size.y);
            Matrix4x4 oldMatrix = GUI.matrix;
            try
            {
                GUIUtility.RotateAroundPivot(rotation, at);
                float outline = Mathf.Clamp((float)label.outlineWidth * map.width / 1200f / _mapView.width, 0f, 8f);
                if (outline > 0.1f)
                {
                    _mapEditLabelStyle.normal.textColor = AtlasMapEditColor(label.outlineColor, AtlasPaper);
                    for (int i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI * 0.25f;
                        AtlasText.Label(new Rect(bounds.position + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * outline, bounds.size), text, _mapEditLabelStyle);
                    }
                }
                _mapEditLabelStyle.normal.textColor = AtlasMapEditColor(label.color, AtlasInk);
                AtlasText.Label(bounds, text, _mapEditLabelStyle);
            }
            finally { GUI.matrix = oldMatrix; }
        }
        /// <summary>
        /// Parses an HTML colour string and returns the fallback on null or unparsable input.
        /// </summary>
        private static Color AtlasMapEditColor(string hex, Color fallback) { Color parsed; return ColorUtility.TryParseHtmlString(hex ?? "", out parsed) ? parsed : fallback; }
        /// <summary>
        /// Selects the label whose anchor is nearest in normalized map coordinates. A click farther
        /// than 0.025 + fontSize·length/2400 from it clears the selection. Example: size 24 with
        /// five characters gives 0.075.
        /// </summary>
        private void SelectAtlasMapEditLabel(Vector2 normalized, WorldData world)
        {
            var label = (world.mapLabels ?? new MapLabelData[0]).OrderBy(l => ((float)l.x - normalized.x) * ((float)l.x - normalized.x) + ((float)l.y - normalized.y) * ((float)l.y - normalized.y)).FirstOrDefault();
            if (label == null || Vector2.Distance(new Vector2((float)label.x, (float)label.y), normalized) > 0.025f + (float)label.fontSize * label.text.Length / 2400f) { _mapEditLabelId = 0; return; }
            _mapEditLabelId = label.id; LoadAtlasMapEditLabel();
        }
        private void LoadAtlasMapEditLabel()
        {
            var label = (World.mapLabels ?? new MapLabelData[0]).FirstOrDefault(l => l.id == _mapEditLabelId);
            if (label == null) return;
            _mapEditLabelText = label.text; _mapEditLabelColor = label.color; _mapEditLabelSize = (float)label.fontSize;
            _mapEditBold = label.bold; _mapEditItalic = label.italic; _mapEditOutlineColor = label.outlineColor;
            _mapEditOutlineWidth = (float)label.outlineWidth; _mapEditRotation = (float)label.rotation;
            _mapEditObjectPosition = new Vector2((float)label.x, (float)label.y); _mapEditFont = label.fontName == "sans" ? 1 : 0;
        }
        /// <summary>
        /// Builds a label create or update command from the edit fields. With the curve tool, the
        /// draft cells become the curve and the anchor becomes their mean normalized centre. For an
        /// update of a curved label, the curve is moved by the same offset as the anchor and
        /// re-resolved to cells, with positions clamped into 0–1. For any other action the curve is
        /// empty.
        /// </summary>
        private BridgeCommand AtlasMapEditLabelCommand(string action)
        {
            var selected = (World.mapLabels ?? new MapLabelData[0]).FirstOrDefault(l => l.id == _mapEditLabelId);
            var curve = _mapEditTool == "label_curve" ? _mapEditRiverDraft.ToArray() : (action == "label_update" && selected != null ? selected.curveCells : new int[0]);
            if (_mapEditTool == "label_curve" && curve.Length > 0)
            {
                Vector2 sum = Vector2.zero; foreach (int cell in curve) sum += MapWorldGeometry.NormalizedCenter(World, cell);
                _mapEditObjectPosition = sum / curve.Length;
            }
            else if (selected != null && curve != null && curve.Length > 1)
            {
                Vector2 delta = _mapEditObjectPosition - new Vector2((float)selected.x, (float)selected.y);
                curve = curve.Select(cell => {
                    Vector2 moved = MapWorldGeometry.NormalizedCenter(World, cell) + delta;
                    return MapWorldGeometry.RawCellAt(World, new Vector2(Mathf.Clamp01(moved.x), Mathf.Clamp01(moved.y)));
                }).ToArray();
            }
            return new BridgeCommand { action = action, objectId = _mapEditLabelId, name = _mapEditLabelText, color = _mapEditLabelColor, x = _mapEditObjectPosition.x, y = _mapEditObjectPosition.y, fontSize = _mapEditLabelSize, fontName = _mapEditFont == 1 ? "sans" : "kai", bold = _mapEditBold, italic = _mapEditItalic, outlineColor = _mapEditOutlineColor, outlineWidth = _mapEditOutlineWidth, rotation = _mapEditRotation, cells = curve };
        }
        /// <summary>
        /// Selects the image whose centre is nearest the normalized point. The hit box is
        /// 0.09·scale wide and 0.15·scale tall on each side of that centre, and a click outside it
        /// clears the selection.
        /// </summary>
        private void SelectAtlasMapEditImage(Vector2 normalized, WorldData world)
        {
            var item = (world.mapImages ?? new MapImageData[0]).OrderBy(i => ((float)i.x - normalized.x) * ((float)i.x - normalized.x) + ((float)i.y - normalized.y) * ((float)i.y - normalized.y)).FirstOrDefault();
            if (item == null || Mathf.Abs((float)item.x - normalized.x) > 0.09f * (float)item.scale || Mathf.Abs((float)item.y - normalized.y) > 0.15f * (float)item.scale) { _mapEditImageId = 0; return; }
            _mapEditImageId = item.id; LoadAtlasMapEditImage();
        }
    }
}
