/*
 * Runs the atlas's map-editing mode and the modal prompt that confirms a pending intervention. The
 * edit pane is opened through OpenAtlasMapEdit, which pauses the world and remembers the map
 * layer; SetAtlasMapEditSection then chooses the default tool and layer.
 * HandleAtlasMapEditingInput turns mouse events on the map into brush strokes, point actions,
 * object or river-point drags and box selections, and on release hands a BridgeCommand to
 * SubmitAtlasMapEdit. That method stores the request id, so only one edit is in flight.
 * HandleAtlasMapEditReply matches the reply to that id and re-checks the selected ids against the
 * returned world. EnsureAtlasMapEditWorld clears all editing state whenever the world id changes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame
    {
        /// <summary>
        /// Draws a centred dialog with a scrollable body, a cancel button and a confirm button. The
        /// confirm button works only while the pending command still fits the current world.
        /// </summary>
        private void DrawAtlasInterventionPrompt()
        {
            // A null value means nothing blocks confirmation. A world-id mismatch always produces
            // a fixed message; otherwise InterventionCommandError decides.
            string stale = _interventionConfirmationWorldId != World?.worldId ? "世界已变化，请取消后重新选择干预。" : InterventionCommandError(_interventionConfirmation);
            string body = _interventionConfirmationDetail + (stale == null ? "" : "\n\n" + stale);
            // Width is capped at 450 and shrinks on narrow atlases, leaving a margin of one
            // primary-control height.
            float width = Mathf.Min(450f, _atlasWidth - AtlasPrimaryControlHeight);
            // Height is the measured body text plus 125 for the heading and button row, at least
            // 210, capped by the atlas height. Example: a body measuring 60 gives max(210, 185) =
            // 210.
            float height = Mathf.Min(_atlasHeight - AtlasPrimaryControlHeight, Mathf.Max(210f, _bodyStyle.CalcHeight(new GUIContent(body), width - 44f) + 125f));
            var r = new Rect((_atlasWidth - width) * .5f, (_atlasHeight - height) * .5f, width, height);
            DrawAtlasSurface(r);
            AtlasText.Label(new Rect(r.x + 18f, r.y + 15f, r.width - 36f, 34f), _interventionConfirmationTitle, _headingStyle);
            // The scroll area starts 55 below the top and leaves 122 in all for the heading above
            // and the buttons below.
            GUILayout.BeginArea(new Rect(r.x + 18f, r.y + 55f, r.width - 36f, r.height - 122f));
            _interventionConfirmScroll = GUILayout.BeginScrollView(_interventionConfirmScroll);
            AtlasTextLayout.Label(body, _bodyStyle);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // Each button takes half of width minus 44, that is 18 left margin, an 8 gap and 18
            // right margin. So the confirm button starts at 26 + half.
            float by = r.yMax - 56f, half = (r.width - 44f) * .5f;
            if (DrawButton(new Rect(r.x + 18f, by, half, 38f), "取消", false)) _interventionConfirmation = null;
            bool oldEnabled = GUI.enabled;
            // The confirm button is disabled while the command is stale or already cleared. The
            // saved flag is restored afterwards so later controls draw with the caller's enabled
            // state.
            GUI.enabled = oldEnabled && stale == null && _interventionConfirmation != null;
            // Sect confirmations get a label chosen by command; all other interventions use the
            // generic label.
            string label = !IsCultivationSectConfirmation(_interventionConfirmation) ? "确认干预" : _interventionConfirmation.cmd == "setNextPolicy" ? "安排下月宣战" : _interventionConfirmation.cmd == "triggerRebellion" ? "确认独立" : "立即宣战";
            if (DrawButton(new Rect(r.x + 26f + half, by, half, 38f), label, true))
            {
                // The confirmation is cleared before submitting so the same command cannot be sent
                // again from this prompt.
                var command = _interventionConfirmation;
                _interventionConfirmation = null;
                SubmitIntervention(command);
            }
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Tab 2 disables map editing here and also in OpenAtlasMapEdit and AtlasMapEditReady.
        /// </summary>
        private bool AtlasMapEditing => _tab != 2 && IsAtlasWindowOpen(AtlasPane.MapEdit);

        /// <summary>
        /// Opening is deferred by re-queueing itself while window changes are deferred. It aborts
        /// if an unsaved atlas draft blocks leaving. Pausing is required because AtlasMapEditReady
        /// refuses edits on a running world.
        /// </summary>
        private void OpenAtlasMapEdit()
        {
            if (World == null || _tab == 2) return;
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(OpenAtlasMapEdit);
                return;
            }
            if (!CanLeaveAtlasDraft()) return;
            EnsureAtlasMapEditWorld();
            if (!World.isPaused) Send("pause");
            OpenAtlasPane(AtlasPane.MapEdit);
            // OpenAtlasPane may decline to open the pane, so the state below is only set once it
            // is really open.
            if (!IsAtlasWindowOpen(AtlasPane.MapEdit)) return;
            // -1 means no layer is stored. Only the first open records the layer, and
            // EndAtlasMapEdit restores it and resets the sentinel.
            if (_mapEditPreviousLayer < 0) _mapEditPreviousLayer = _mapLayer;
            _mapPointerPressed = false;
            _mapDragButton = -1;
            // Reapplying the current section resets the tool, drafts and layer as if the section
            // had just been picked.
            SetAtlasMapEditSection(_mapEditSection);
        }

        /// <summary>
        /// Resets every selection, draft and pending request when the world id differs, including
        /// when the world becomes null. Because the request id is cleared, replies for the old
        /// world fail the id match in HandleAtlasMapEditReply. The country and province selections
        /// are seeded from the main selection.
        /// </summary>
        private void EnsureAtlasMapEditWorld()
        {
            string id = World?.worldId;
            if (id == _mapEditWorldId) return;
            _mapEditWorldId = id;
            _mapEditRequestId = _mapEditPendingAction = null;
            _mapEditCountryId = _selectedId;
            _mapEditProvinceId = _selectedProvinceId;
            _mapEditDistrictId = _mapEditRiverId = _mapEditLabelId = _mapEditImageId = _mapEditRegionDraftId = 0;
            _mapEditRiverDraft.Clear();
            _mapEditRiverSelectedPoints.Clear();
            _mapEditStroke.Clear();
            _mapEditPointerDown = _mapEditRiverBoxSelecting = _mapEditDraggingObject = false;
            _mapEditDraggedRiverPoint = -1;
            _mapEditImageData = null;
            _mapEditFeedback = "";
        }

        /// <summary>
        /// Clears all transient pointer and draft state, then restores the layer saved on open. It
        /// repaints only when the layer actually changes and a map world exists.
        /// </summary>
        private void EndAtlasMapEdit()
        {
            _mapEditPointerDown = _mapEditRiverBoxSelecting = _mapEditDraggingObject = false;
            _mapEditDraggedRiverPoint = -1;
            _mapEditStroke.Clear();
            _mapEditRiverDraft.Clear();
            _mapEditRiverSelectedPoints.Clear();
            _mapPointerPressed = false;
            if (_mapEditPreviousLayer < 0) return;
            int layer = _mapEditPreviousLayer;
            _mapEditPreviousLayer = -1;
            if (_mapLayer == layer) return;
            _mapLayer = layer;
            if (MapWorld != null) PaintMap(MapWorld);
        }

        /// <summary>
        /// Returns true when the pane was already closed or could be closed, and false when
        /// CanLeaveAtlasDraft blocks leaving.
        /// </summary>
        private bool TryLeaveAtlasMapEdit()
        {
            if (!IsAtlasWindowOpen(AtlasPane.MapEdit)) return true;
            if (!CanLeaveAtlasDraft()) return false;
            RemoveAtlasWindow(AtlasPane.MapEdit);
            return true;
        }

        private void SetAtlasMapEditSection(int section)
        {
            // The clamp keeps the index inside the eight-entry tools array. Example: section 9
            // becomes 7 and selects label_select.
            _mapEditSection = Mathf.Clamp(section, 0, 7);
            _mapEditStroke.Clear();
            _mapEditPointerDown = false;
            _mapEditRiverDraft.Clear();
            _mapEditRiverSelectedPoints.Clear();
            string[] tools = { "terrain_raise", "biome", "river_select", "ownership", "region_select", "district_paint", "spirit", "label_select" };
            _mapEditTool = tools[_mapEditSection];
            _atlasDrawerScroll = Vector2.zero;
            _mapEditAdvanced = false;
            // Prefills the name field, and for rivers and districts the width or colour, from the
            // current selection. A default is used when the selected id is not found.
            if (World != null)
            {
                if (section == 2)
                {
                    var river = System.Linq.Enumerable.FirstOrDefault(World.mapRivers ?? Array.Empty<MapRiverData>(), r => r.id == _mapEditRiverId);
                    _mapEditName = river == null ? "新河流" : river.name;
                    if (river != null) _mapEditRiverWidth = (float)river.width;
                }
                if (section == 3)
                {
                    var country = System.Linq.Enumerable.FirstOrDefault(World.countries ?? Array.Empty<CountryData>(), c => c.id == _mapEditCountryId && c.isAlive);
                    _mapEditName = country == null ? "新宗门" : country.name;
                }
                if (section == 4) { _mapEditRegionDraftId = 0; _mapEditName = "新灵境"; }
                if (section == 5)
                {
                    var district = System.Linq.Enumerable.FirstOrDefault(World.mapDistricts ?? Array.Empty<MapDistrictData>(), d => d.id == _mapEditDistrictId);
                    _mapEditName = district == null ? "新区划" : district.name;
                    _mapEditColor = district == null ? "#326E80" : district.color;
                }
                if (section == 6) _mapEditName = "天外灵宝";
            }
            // Sections 0–2 show layer 1, 4–5 show layer 2, 6 shows layer 3, and 3 and 7 show layer
            // 0.
            _mapLayer = section == 0 || section == 1 || section == 2 ? 1 : section == 4 || section == 5 ? 2 : section == 6 ? 3 : 0;
            // Layer 3 is used only for cultivation worlds; others fall back to layer 1.
            if (World != null && !World.isCultivation && _mapLayer == 3) _mapLayer = 1;
            if (World != null) PaintMap(World);
        }

        /// <summary>
        /// Edits require a running bridge and a paused world outside tab 2. There must be no busy
        /// snapshot, pending map edit, pending edit queue, cultivation request or intervention
        /// request, so at most one map edit is outstanding.
        /// </summary>
        private bool AtlasMapEditReady => _bridge != null && _bridge.Running && World != null && World.isPaused && _tab != 2 && (_snapshot == null || !_snapshot.busy) && string.IsNullOrEmpty(_mapEditRequestId) && _pendingEdits.Count == 0 && string.IsNullOrEmpty(_cultRequest) && string.IsNullOrEmpty(_interventionRequestId);

        private void SubmitAtlasMapEdit(BridgeCommand command)
        {
            if (!AtlasMapEditReady) { _mapEditFeedback = "等待暂停或上一笔保存完成。"; return; }
            // A command without cmd is a regular map edit. The pending action stores its action,
            // or for undo and redo the cmd, so the reply handler knows what was created.
            command.cmd = command.cmd ?? "mapEdit";
            _mapEditPendingAction = command.cmd == "mapEdit" ? command.action : command.cmd;
            _mapEditRequestId = Send(command);
            // An empty request id is treated as a failed send, and _localMessage is shown instead
            // of the saving notice.
            _mapEditFeedback = string.IsNullOrEmpty(_mapEditRequestId) ? _localMessage : "正在保存…";
        }

        private void HandleAtlasMapEditReply(BridgeReply reply)
        {
            // Replies that do not carry the outstanding request id are ignored, including stale
            // replies after a world switch.
            if (reply == null || string.IsNullOrEmpty(_mapEditRequestId) || reply.id != _mapEditRequestId) return;
            _mapEditRequestId = null;
            _mapEditFeedback = reply.ok ? "地图修改已保存。" : "修改未保存：" + reply.error;
            if (!reply.ok) return;
            var world = reply.snapshot?.world;
            // Selections are re-synced only when the reply's snapshot is for the world being
            // edited.
            if (world != null && world.worldId == _mapEditWorldId)
            {
                // A newly created object is taken to be the one with the highest id. Example:
                // river ids 3, 7 and 12 after river_create select 12 and switch back to
                // river_select.
                if ((_mapEditPendingAction == "river_create" || _mapEditPendingAction == "river_convert") && world.mapRivers?.Length > 0)
                {
                    _mapEditRiverId = System.Linq.Enumerable.Max(world.mapRivers, r => r.id);
                    _mapEditRiverDraft.Clear();
                    _mapEditTool = "river_select";
                    _mapEditName = System.Linq.Enumerable.First(world.mapRivers, r => r.id == _mapEditRiverId).name;
                }
                if (_mapEditPendingAction == "province_create" && world.provinces?.Length > 0) _mapEditProvinceId = System.Linq.Enumerable.Max(world.provinces, p => p.id);
                if (_mapEditPendingAction == "sect_create" && world.countries?.Length > 0) _mapEditCountryId = System.Linq.Enumerable.Max(world.countries, c => c.id);
                if (_mapEditPendingAction == "district_create" && world.mapDistricts?.Length > 0) _mapEditDistrictId = System.Linq.Enumerable.Max(world.mapDistricts, d => d.id);
                if (_mapEditPendingAction == "label_create" && world.mapLabels?.Length > 0) _mapEditLabelId = System.Linq.Enumerable.Max(world.mapLabels, l => l.id);
                if (_mapEditPendingAction == "image_create" && world.mapImages?.Length > 0) { _mapEditImageId = System.Linq.Enumerable.Max(world.mapImages, i => i.id); _mapEditImageData = null; }
                // Selections whose objects no longer exist are reset to 0, for example after an
                // undo removes them; for countries this also covers dead ones. Each check runs
                // after the create handling above, so a new object is selected first.
                if (_mapEditCountryId > 0 && !System.Linq.Enumerable.Any(world.countries ?? Array.Empty<CountryData>(), c => c.id == _mapEditCountryId && c.isAlive)) _mapEditCountryId = 0;
                if (_mapEditProvinceId > 0 && !System.Linq.Enumerable.Any(world.provinces ?? Array.Empty<ProvinceData>(), p => p.id == _mapEditProvinceId)) _mapEditProvinceId = 0;
                if (_mapEditRiverId > 0 && !System.Linq.Enumerable.Any(world.mapRivers ?? Array.Empty<MapRiverData>(), r => r.id == _mapEditRiverId)) _mapEditRiverId = 0;
                if (_mapEditDistrictId > 0 && !System.Linq.Enumerable.Any(world.mapDistricts ?? Array.Empty<MapDistrictData>(), d => d.id == _mapEditDistrictId)) _mapEditDistrictId = 0;
                if (_mapEditLabelId > 0 && !System.Linq.Enumerable.Any(world.mapLabels ?? Array.Empty<MapLabelData>(), l => l.id == _mapEditLabelId)) _mapEditLabelId = 0;
                if (_mapEditImageId > 0 && !System.Linq.Enumerable.Any(world.mapImages ?? Array.Empty<MapImageData>(), i => i.id == _mapEditImageId)) _mapEditImageId = 0;
            }
            // The region draft and pending action are cleared for any successful reply, whatever
            // the world.
            _mapEditRegionDraftId = 0;
            _mapEditPendingAction = null;
        }

        private bool HandleAtlasMapEditingKeyboard(Event e)
        {
            // Shortcuts are ignored while any prompt is open or while a text control holds
            // keyboard focus, so typing in fields does not trigger edits.
            if (!AtlasMapEditing || _atlasDiscardPrompt || _atlasDeleteMemoryPrompt || _interventionConfirmation != null) return false;
            if (GUIUtility.keyboardControl != 0) return false;
            // Ctrl or Cmd with Z undoes, with Shift it redoes, and Ctrl or Cmd with Y also redoes.
            if ((e.control || e.command) && e.keyCode == KeyCode.Z) { UndoAtlasMapEdit(e.shift); e.Use(); return true; }
            if ((e.control || e.command) && e.keyCode == KeyCode.Y) { UndoAtlasMapEdit(true); e.Use(); return true; }
            // Escape only consumes the key when a stroke or river draft is in progress; it cancels
            // both without submitting.
            if (e.keyCode == KeyCode.Escape && (_mapEditPointerDown || _mapEditRiverDraft.Count > 0)) { _mapEditPointerDown = false; _mapEditStroke.Clear(); _mapEditRiverDraft.Clear(); e.Use(); return true; }
            if (e.keyCode == KeyCode.Return && _mapEditTool == "river_draw") { CommitAtlasMapEditRiver(); e.Use(); return true; }
            // Delete acts only in the river section with a river selected.
            if (e.keyCode == KeyCode.Delete && _mapEditSection == 2 && _mapEditRiverId > 0) { DeleteAtlasMapEditRiverPoints(); e.Use(); return true; }
            return false;
        }

        /// <summary>
        /// Undo and redo are sent only when the snapshot reports them possible. Local drafts and
        /// point selections are discarded first because the world they refer to will change.
        /// </summary>
        private void UndoAtlasMapEdit(bool redo) { if (!AtlasMapEditReady || _snapshot == null || !(redo ? _snapshot.mapEditCanRedo : _snapshot.mapEditCanUndo)) return; _mapEditStroke.Clear(); _mapEditRiverDraft.Clear(); _mapEditPointerDown = false; _mapEditRiverSelectedPoints.Clear(); SubmitAtlasMapEdit(new BridgeCommand { cmd = redo ? "mapEditRedo" : "mapEditUndo" }); }

        /// <summary>
        /// Maps a screen point in the map rect into world-normalised coordinates through the
        /// visible window _mapView. Example: a view of (0.25, 0.25, 0.5, 0.5) and a click at the
        /// rect centre give 0.25 + 0.5 × 0.5 = 0.5 on each axis.
        /// </summary>
        private Vector2 AtlasMapEditNormalizedPoint(Vector2 point, Rect map) => new Vector2(_mapView.x + (point.x - map.x) / map.width * _mapView.width, _mapView.y + (point.y - map.y) / map.height * _mapView.height);

        /// <summary>
        /// Returns true when the event was consumed, so the caller's normal map handling does not
        /// also react.
        /// </summary>
        private bool HandleAtlasMapEditingInput(Rect map, WorldData world)
        {
            if (!AtlasMapEditing || world == null || _confirmation != 0) return false;
            EnsureAtlasMapEditWorld();
            // Clicks over atlas overlays or while the GUI is disabled do not count as inside the
            // map.
            Event e = Event.current; Vector2 point = MapPointerPosition(); bool inside = GUI.enabled && map.Contains(point) && !IsAtlasOverlayAt(point);
            // A modified scroll adjusts the brush instead of zooming. Alt in the terrain section
            // changes height within 0–100. Otherwise the radius moves by a quarter step within
            // 0.5–12; example: radius 4 with delta.y 3 gives 3.25.
            if (e.type == EventType.ScrollWheel && inside && (e.control || e.command || e.alt))
            {
                if (e.alt && _mapEditSection == 0) _mapEditHeight = Mathf.Clamp(_mapEditHeight - e.delta.y, 0f, 100f);
                else _mapEditRadius = Mathf.Clamp(_mapEditRadius - e.delta.y * .25f, .5f, 12f);
                e.Use(); return true;
            }
            if (e.type == EventType.MouseDown && e.button == 0 && inside)
            {
                // Clears the ordinary map-drag state so a press used for editing does not also pan
                // the map.
                _mapPointerPressed = false; _mapDragButton = -1;
                // While not ready, or outside any world cell, the click is swallowed without
                // editing.
                if (!AtlasMapEditReady) { e.Use(); return true; }
                Vector2 normalized = AtlasMapEditNormalizedPoint(point, map);
                int cell = MapWorldGeometry.RawCellAt(world, normalized); if (cell < 0) { e.Use(); return true; }
                // Dropping text focus lets the keyboard shortcuts work, since they are skipped
                // while any control has focus.
                GUI.FocusControl(null);
                // Branch order matters. Shift-click in the river section always starts or extends
                // a drawn river, even while river_select is the tool.
                if (_mapEditSection == 2 && e.shift) { _mapEditTool = "river_draw"; _mapEditRiverDraft.Add(cell); }
                else if (_mapEditSection == 2 && _mapEditTool == "river_select") BeginAtlasMapEditRiverSelection(point, map, world, cell, e);
                else if (_mapEditTool == "river_draw") { if (_mapEditRiverDraft.Count == 0 || _mapEditRiverDraft[_mapEditRiverDraft.Count - 1] != cell) _mapEditRiverDraft.Add(cell); }
                else if (IsAtlasMapEditBrush(_mapEditTool)) { _mapEditStroke.Clear(); _mapEditPointerDown = true; _mapEditPreviousPoint = normalized; _mapEditBrushOriginCell = cell; AddAtlasMapEditBrush(normalized, world); }
                else HandleAtlasMapEditPoint(cell, normalized, world);
                e.Use(); return true;
            }
            if (e.type == EventType.MouseDrag && e.button == 0 && (_mapEditPointerDown || _mapEditDraggingObject || _mapEditRiverBoxSelecting || _mapEditDraggedRiverPoint >= 0))
            {
                // A dragged label or image keeps its grab offset: original position plus pointer
                // movement, clamped to 0–1.
                if (_mapEditDraggingObject && inside) { Vector2 p = _mapEditObjectOriginalPosition + AtlasMapEditNormalizedPoint(point, map) - _mapEditObjectDragStart; _mapEditObjectPosition = new Vector2(Mathf.Clamp01(p.x), Mathf.Clamp01(p.y)); }
                else if (_mapEditRiverBoxSelecting) _mapEditBoxEnd = point;
                else if (_mapEditDraggedRiverPoint >= 0 && inside) { Vector2 delta = AtlasMapEditNormalizedPoint(point, map) - _mapEditRiverDragOrigin; foreach (int selected in _mapEditRiverSelectedPoints) { Vector2 moved = MapWorldGeometry.NormalizedCenter(world, _mapEditRiverDragOriginal[selected]) + delta; moved.x = Mathf.Clamp01(moved.x); moved.y = Mathf.Clamp01(moved.y); int movedCell = MapWorldGeometry.RawCellAt(world, moved); if (movedCell >= 0) _mapEditDraggedRiverCells[selected] = movedCell; } }
                else if (_mapEditPointerDown && inside)
                {
                    Vector2 normalized = AtlasMapEditNormalizedPoint(point, map);
                    // Samples the drag segment so brush dabs overlap. Spacing is 0.35 × radius in
                    // cell units (at least 0.35), and the step count is clamped to 1–512. Example:
                    // radius 4 gives spacing 1.4, so a 7-cell move gives 5 dabs.
                    int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(Vector2.Scale(_mapEditPreviousPoint, new Vector2(world.width, world.height)), Vector2.Scale(normalized, new Vector2(world.width, world.height))) / Mathf.Max(.35f, _mapEditRadius * .35f)), 1, 512);
                    for (int i = 1; i <= steps; i++) AddAtlasMapEditBrush(Vector2.Lerp(_mapEditPreviousPoint, normalized, (float)i / steps), world);
                    _mapEditPreviousPoint = normalized;
                }
                e.Use(); return true;
            }
            if (e.type == EventType.MouseUp && e.button == 0 && (_mapEditPointerDown || _mapEditDraggingObject || _mapEditRiverBoxSelecting || _mapEditDraggedRiverPoint >= 0))
            {
                // A dragged object is submitted only if it moved by more than a negligible amount.
                // Annotation tab 0 updates a label; any other tab updates an image.
                if (_mapEditDraggingObject) { _mapEditDraggingObject = false; if ((_mapEditObjectPosition - _mapEditObjectOriginalPosition).sqrMagnitude > 0.0000001f) SubmitAtlasMapEdit(_mapEditAnnotationTab == 0 ? AtlasMapEditLabelCommand("label_update") : AtlasMapEditImageCommand("image_update")); }
                else if (_mapEditRiverBoxSelecting) FinishAtlasMapEditRiverBox(map, world);
                else if (_mapEditDraggedRiverPoint >= 0) { UpdateAtlasMapEditRiver(_mapEditDraggedRiverCells); _mapEditDraggedRiverPoint = -1; _mapEditDraggedRiverCells = null; }
                else { _mapEditPointerDown = false; if (_mapEditStroke.Count > 0) SubmitAtlasMapEdit(CreateAtlasMapEditBrushCommand()); _mapEditStroke.Clear(); }
                e.Use(); return true;
            }
            return false;
        }

        private static bool IsAtlasMapEditBrush(string tool) => tool.StartsWith("terrain_", StringComparison.Ordinal) || tool == "land" || tool == "water" || tool == "biome" || tool == "ownership" || tool == "province_paint" || tool == "province_create" || tool == "district_paint" || tool == "spirit" || tool == "river_erase";

        /// <summary>
        /// Adds every cell whose centre lies within _mapEditRadius of the brush centre. The scan
        /// box is ceil(radius) + 1 cells wide on each side. The cell under the pointer is always
        /// added, so a radius smaller than half a cell still paints it.
        /// </summary>
        private void AddAtlasMapEditBrush(Vector2 normalized, WorldData world)
        {
            if (normalized.x < 0f || normalized.y < 0f || normalized.x > 1f || normalized.y > 1f) return;
            Vector2 center = Vector2.Scale(normalized, new Vector2(world.width, world.height));
            int radius = Mathf.CeilToInt(_mapEditRadius) + 1;
            int cx = Mathf.FloorToInt(center.x), cy = Mathf.FloorToInt(center.y);
            int centerCell = MapWorldGeometry.RawCellAt(world, normalized);
            if (centerCell >= 0) _mapEditStroke.Add(centerCell);
            for (int y = Mathf.Max(0, cy - radius); y <= Mathf.Min(world.height - 1, cy + radius); y++)
                for (int x = Mathf.Max(0, cx - radius); x <= Mathf.Min(world.width - 1, cx + radius); x++)
                {
                    // Cells are indexed row-major: y × width + x.
                    int cell = y * world.width + x;
                    if ((MapWorldGeometry.Center(world, cell) - center).sqrMagnitude <= _mapEditRadius * _mapEditRadius) _mapEditStroke.Add(cell);
                }
        }

        private BridgeCommand CreateAtlasMapEditBrushCommand()
        {
            // The origin cell sorts first (key -1) and the rest ascend. Amount depends on the
            // tool: height for terrain_set and land, spirit for spirit, amount/100 for
            // terrain_smooth, otherwise the raw amount. Country and province ids are sent only for
            // the tools that paint them.
            return new BridgeCommand { action = _mapEditTool, cells = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(_mapEditStroke, c => c == _mapEditBrushOriginCell ? -1 : c)), amount = _mapEditTool == "terrain_set" || _mapEditTool == "land" ? _mapEditHeight : _mapEditTool == "spirit" ? _mapEditSpirit : _mapEditTool == "terrain_smooth" ? _mapEditAmount / 100f : _mapEditAmount, countryId = _mapEditTool == "ownership" ? _mapEditCountryId : 0, provinceId = _mapEditTool == "province_paint" ? _mapEditProvinceId : 0, districtId = _mapEditDistrictId, biome = _mapEditBiome, name = string.IsNullOrWhiteSpace(_mapEditName) ? "新灵境" : _mapEditName, spiritLocked = _mapEditSpiritLocked };
        }

        private void HandleAtlasMapEditPoint(int cell, Vector2 normalized, WorldData world)
        {
            // A world without province ids reads as province 0.
            int provinceUnderCursor = world.provinceIds == null ? 0 : world.provinceIds[cell];
            if (_mapEditTool == "region_select" || _mapEditTool == "province_select") { _mapEditProvinceId = provinceUnderCursor; _mapEditRegionDraftId = 0; return; }
            // A negative owner value is clamped to 0, meaning no sect; if no sect matches, the
            // default name is used.
            if (_mapEditTool == "sect_select") { _mapEditCountryId = Math.Max(0, world.cells[cell]); _mapEditName = System.Linq.Enumerable.FirstOrDefault(world.countries ?? Array.Empty<CountryData>(), c => c.id == _mapEditCountryId)?.name ?? "新宗门"; return; }
            if (_mapEditTool == "label_select" || _mapEditTool == "image_select")
            {
                if (_mapEditTool == "label_select") SelectAtlasMapEditLabel(normalized, world); else SelectAtlasMapEditImage(normalized, world);
                // Selecting an existing label or image also starts dragging it from its current
                // position.
                if ((_mapEditTool == "label_select" ? _mapEditLabelId : _mapEditImageId) > 0) { _mapEditDraggingObject = true; _mapEditObjectDragStart = normalized; _mapEditObjectOriginalPosition = _mapEditObjectPosition; }
                return;
            }
            // Placement tools submit at the clicked point: place tools create, and object_move
            // updates the object of the current annotation tab.
            if (_mapEditTool == "label_place" || _mapEditTool == "image_place" || _mapEditTool == "object_move")
            {
                _mapEditObjectPosition = normalized;
                if (_mapEditTool == "label_place") SubmitAtlasMapEdit(AtlasMapEditLabelCommand("label_create"));
                else if (_mapEditTool == "image_place") SubmitAtlasMapEdit(AtlasMapEditImageCommand("image_create"));
                else SubmitAtlasMapEdit(_mapEditAnnotationTab == 0 ? AtlasMapEditLabelCommand("label_update") : AtlasMapEditImageCommand("image_update"));
                return;
            }
            if (_mapEditTool == "label_curve")
            {
                // Label curves reuse the river draft list for their points, skipping repeated
                // cells.
                if (_mapEditRiverDraft.Count == 0 || System.Linq.Enumerable.Last(_mapEditRiverDraft) != cell) _mapEditRiverDraft.Add(cell);
                return;
            }
            // Any remaining point tool needs a non-negative cell value, and gives feedback instead
            // of sending otherwise.
            if (world.cells[cell] < 0) { _mapEditFeedback = "请在陆地上放置。"; return; }
            var command = new BridgeCommand { action = _mapEditTool, cells = new[] { cell }, countryId = _mapEditCountryId, provinceId = _mapEditProvinceId, name = _mapEditTool == "secret" ? "" : _mapEditName, amount = _mapEditSpirit };
            SubmitAtlasMapEdit(command);
        }

        /// <summary>
        /// Resolves a river-section click in priority order: Alt inserts a control point, then a
        /// control point within 15 pixels is grabbed. Otherwise a different river is picked, then a
        /// natural river is tried. If none applies, a box selection starts.
        /// </summary>
        private void BeginAtlasMapEditRiverSelection(Vector2 point, Rect map, WorldData world, int cell, Event e)
        {
            var river = System.Linq.Enumerable.FirstOrDefault(world.mapRivers ?? Array.Empty<MapRiverData>(), r => r.id == _mapEditRiverId);
            if (e.alt && river != null)
            {
                var controls = System.Linq.Enumerable.ToList(river.controlCells);
                // The new point is inserted between the two control points of the segment nearest
                // the click on screen. Index i places it after control i-1.
                int segment = 1; float best = float.MaxValue;
                for (int i = 1; i < controls.Count; i++)
                {
                    float d = AtlasMapEditSegmentDistance(point, MapCellToScreen(controls[i - 1], map, world), MapCellToScreen(controls[i], map, world));
                    if (d < best) { best = d; segment = i; }
                }
                controls.Insert(segment, cell); UpdateAtlasMapEditRiver(controls.ToArray()); return;
            }
            // 225 is 15 squared, so only control points within 15 screen pixels are grabbed.
            int nearestPoint = -1; float nearest = 225f;
            if (river != null && river.controlCells != null)
                for (int i = 0; i < river.controlCells.Length; i++)
                {
                    Vector2 offset = MapCellToScreen(river.controlCells[i], map, world) - point;
                    float distance = offset.sqrMagnitude;
                    if (distance < nearest) { nearest = distance; nearestPoint = i; }
                }
            if (nearestPoint >= 0)
            {
                // Pressing a point that is already selected keeps the whole selection, so a
                // multi-point selection drags together.
                if (!_mapEditRiverSelectedPoints.Contains(nearestPoint)) { _mapEditRiverSelectedPoints.Clear(); _mapEditRiverSelectedPoints.Add(nearestPoint); }
                // The control cells are cloned so dragging never changes the snapshot's river
                // array. One copy is edited, and the other keeps the original positions used for
                // the deltas.
                _mapEditDraggedRiverPoint = nearestPoint; _mapEditDraggedRiverCells = (int[])river.controlCells.Clone(); _mapEditRiverDragOriginal = (int[])river.controlCells.Clone(); _mapEditRiverDragOrigin = AtlasMapEditNormalizedPoint(point, map); return;
            }
            int found = FindAtlasMapEditRiver(point, map, world);
            // Clicking another river selects it and loads its name and width without starting a
            // drag.
            if (found > 0 && found != _mapEditRiverId) { _mapEditRiverId = found; _mapEditRiverSelectedPoints.Clear(); river = System.Linq.Enumerable.First(world.mapRivers, r => r.id == found); _mapEditName = river.name; _mapEditRiverWidth = (float)river.width; return; }
            // When no edited river was hit, the click may instead convert a natural river. A box
            // selection starts only if that fails.
            if (found == 0 && TryAtlasMapEditNaturalRiver(cell, point, map, world)) return;
            _mapEditRiverBoxSelecting = true; _mapEditBoxStart = _mapEditBoxEnd = point;
        }
    }
}
