/*
 * Runs the per-frame loop of the world atlas and wallpaper views. LateUpdate advances army,
 * month-playback and combat animations, then starts or advances the map entry, or renders a world
 * queued in _pendingMapWorld. Desktop host messages, bridge snapshots and replies, and a polled
 * wallpaper file all feed the shared snapshot, draft and dirty state and the map painters. OnGUI
 * draws the interface under a scale matrix. The map handlers keep _mapView as a normalized
 * rectangle and turn wheel, drag and click input into zoom, pan and cell selection within it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity {
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// UI sound and map-view motion update first, so the animation clocks below see this
        /// frame's view. Wallpaper publication runs last, after any map render this frame.
        /// </summary>
        private void LateUpdate()
        {
            FlushAtlasUiSound();
            UpdateAtlasMapViewMotion(Time.unscaledTime);
            UpdateAtlasMapEntryMotion();
            UpdateAtlasEventBulletin();
            WorldData liveWorld = World;
            // In wallpaper mode the world's own presentationSpeed drives animation. Otherwise the
            // bridge snapshot's speed does, falling back to 1 before any snapshot arrives.
            var speed = _wallpaperMode && liveWorld != null ? liveWorld.presentationSpeed : _snapshot == null ? 1 : _snapshot.speed;
            // Animations freeze when there is no world, the world is paused, the map is loading,
            // or the main window's history tab (2) is showing a history world.
            var veilPaused = liveWorld == null || liveWorld.isPaused || AtlasMapIsLoading || (!_wallpaperMode && _tab == 2 && _historyWorld != null);
            _armyMotion.Advance(Time.unscaledDeltaTime, speed, veilPaused);
            _monthPlayback.Advance(Time.unscaledDeltaTime, speed, veilPaused);
            MapMilitaryOverlay.AdvanceCombatPresentation(Time.unscaledDeltaTime, veilPaused);
            // While the map entry is loading, a newly queued world that differs from the one being
            // entered restarts the entry. Otherwise the current entry keeps advancing, and a
            // queued identical world stays queued.
            if (!_wallpaperMode && AtlasMapIsLoading) {
                if (_pendingMapWorld != null && !SameAtlasMapEntryWorld(_pendingMapWorld, _atlasMapEntryWorld)) {
                    var entryWorld = _pendingMapWorld;
                    // The queue is cleared before starting, so each pending world is consumed
                    // once.
                    _pendingMapWorld = null;
                    StartAtlasMapEntry(entryWorld);
                } else {
                    AdvanceAtlasMapEntry();
                }
            } else if (_pendingMapWorld != null) {
                var world = _pendingMapWorld;
                _pendingMapWorld = null;
                // A change of seed, size, world id or cultivation flag, or a missing texture,
                // needs a full entry sequence. Any other change only re-renders. In wallpaper mode
                // this is always false, so pending worlds are rendered directly.
                var presentationChanged = !_wallpaperMode && (_map == null
                    || world.seed != _mapViewSeed
                    || world.width != _mapViewWidth
                    || world.height != _mapViewHeight
                    || world.worldId != _atlasMapWorldId
                    || world.isCultivation != _atlasMapCultivation);
                if (presentationChanged) {
                    StartAtlasMapEntry(world);
                } else {
                    RenderMap(world);
                }
            }
            UpdateWallpaperPublication();
        }

        /// <summary>
        /// Drains every queued host message in one call. Each JSON string is first parsed as
        /// HostMessage just to read its type, and a "status" message is parsed again as HostStatus.
        /// The try is inside the loop, so one malformed message only logs its exception type and
        /// the remaining messages are still read.
        /// </summary>
        private void ReadDesktopMessages()
        {
            if (_desktop == null) return;
            while (_desktop.TryRead(out var json)) {
                try {
                    var message = JsonUtility.FromJson<HostMessage>(json);
                    if (message == null) continue;
                    if (message.type == "status") {
                        _hostStatus = JsonUtility.FromJson<HostStatus>(json);
                        // A status message proves the connection works, so any earlier connection
                        // error is cleared and the main state is re-sent to the host.
                        _atlasDesktopConnectionError = null;
                        SendAtlasMainState();
                    } else if (message.type == "response") {
                        if (message.status != null) _hostStatus = message.status;
                        if (!message.ok && !string.IsNullOrEmpty(message.error)) {
                            _localMessage = message.error;
                            // The error is attached to the desktop request only while one is in
                            // flight, that is, while _atlasDesktopRequestApplied is set.
                            if (_atlasDesktopRequestApplied != null) _atlasDesktopRequestError = message.error;
                            if (_wallpaperMode) _selectedId = 0;
                        }
                    } else if (message.type == "wallpaper.configure" && _wallpaperMode) {
                        // The requested frame rate is floored at 1, so 0 or a negative value
                        // becomes 1.
                        Application.targetFrameRate = Mathf.Max(1, message.targetFrameRate);
                    } else if (message.type == "main.activate" && !_wallpaperMode) {
                        RestoreAtlasDisplayMode();
                    } else if (message.type == "main.setPaused" && !_wallpaperMode && World != null && World.isPaused != message.paused) {
                        Send(message.paused ? "pause" : "start");
                    } else if (message.type == "main.quit" && !_wallpaperMode) {
                        Application.Quit();
                    } else if (message.type == "wallpaper.select" && !_wallpaperMode && message.countryId > 0) {
                        SelectCountry(message.countryId);
                    } else if (message.type == "connection.error" && !_wallpaperMode) {
                        _atlasDesktopConnectionError = message.message;
                        // The connection error reaches the visible message line only when the user
                        // is looking at the wallpaper setup, tab 3, or a pending desktop request.
                        if (_atlasWallpaperSetupOpen || _tab == 3 || _atlasDesktopRequestApplied != null) _localMessage = message.message;
                        if (_atlasDesktopRequestApplied != null) _atlasDesktopRequestError = message.message;
                    }
                }
                catch (Exception e) { Debug.LogWarning("桌面宿主响应无效：" + e.GetType().Name); }
            }
        }

        /// <summary>
        /// A snapshot whose world grid is inconsistent is kept, but without its world. For example,
        /// width 4 and height 3 need exactly 12 cells. Windows, main state and status text are
        /// still updated from such a snapshot.
        /// </summary>
        private void ApplySnapshot(BridgeSnapshot next)
        {
            if (next.world != null && (next.world.cells == null || next.world.width <= 0 || next.world.height <= 0 || next.world.cells.Length != next.world.width * next.world.height)) next.world = null;
            // Computed before _snapshot is replaced. It is true for the first snapshot and
            // whenever the bridge reports a different selected country.
            var selectionChanged = _snapshot == null || _selectedId != next.selectedCountryId;
            _snapshot = next;
            SyncAtlasWindows();
            SendAtlasMainState();
            if (!string.IsNullOrEmpty(next.status)) _localMessage = next.status;
            if (next.world == null) return;
            // Animations accept the world before month progress is synced, so progress applies to
            // the newly accepted month.
            _armyMotion.Accept(next.world);
            _monthPlayback.Accept(next.world);
            MapMilitaryOverlay.AcceptCombatPresentation(next.world);
            _monthPlayback.SyncProgress(next.monthProgress);
            SyncAtlasFollows();
            // A new selection drops local draft and memory edits and forces a fresh draft load.
            if (selectionChanged) { _selectedId = next.selectedCountryId; _draftDirty = false; _memoryDirty = false; LoadCountryDraft(true); }
            else {
                // With the same selection, drafts refresh only when they are not dirty and no
                // request of that kind is in flight. This keeps unsaved or unconfirmed edits from
                // being overwritten.
                if (!_draftDirty && !HasPending(PendingKind.Country)) LoadCountryDraft(false);
                if (!_memoryDirty && !HasPending(PendingKind.Memory)) RefreshMemoryDraft();
            }
            // The background draft follows the same rule, and a null shared background becomes an
            // empty string.
            if (!_backgroundDirty && !HasPending(PendingKind.Background)) _backgroundDraft = next.world.sharedBackground ?? "";
            // The live map is not repainted while the history tab is showing a history world, so
            // the historical view stays on screen.
            if (_tab != 2 || _historyWorld == null) PaintMap(next.world);
            _pendingWallpaperWorld = next.world;
        }

        /// <summary>
        /// History replies are fully handled elsewhere and stop here. Intervention replies are
        /// processed and then still go through the edit bookkeeping below.
        /// </summary>
        private void HandleBridgeReply(BridgeReply reply)
        {
            if (HandleAtlasHistoryReply(reply)) return;
            HandleInterventionReply(reply);
            PendingEdit edit = null;
            var stale = false;
            // A reply matches a pending edit only by a non-empty id. The edit is removed whether
            // or not it succeeded.
            if (!string.IsNullOrEmpty(reply.id) && _pendingEdits.TryGetValue(reply.id, out edit)) {
                _pendingEdits.Remove(reply.id);
                // An edit is stale when the revision counter for its kind has moved since it was
                // sent, meaning the user changed the draft again in the meantime.
                stale = edit.kind == PendingKind.Country && _countryRevision != edit.revision || edit.kind == PendingKind.Background && _backgroundRevision != edit.revision || edit.kind == PendingKind.Memory && _memoryRevision != edit.revision;
                // Dirty flags clear only on success with a matching revision, and for country or
                // memory edits only if the same country is still selected. Newer edits stay dirty.
                if (reply.ok && edit.kind == PendingKind.Country && _selectedId == edit.countryId && _countryRevision == edit.revision) _draftDirty = false;
                else if (reply.ok && edit.kind == PendingKind.Background && _backgroundRevision == edit.revision) _backgroundDirty = false;
                else if (reply.ok && edit.kind == PendingKind.Memory && _selectedId == edit.countryId && _memoryRevision == edit.revision) ResetMemoryDraft();
                else if (reply.ok && edit.kind == PendingKind.ReplaceWorld) {
                    // A successful world replacement discards all animation, draft, history,
                    // selection and window state, returning to tab 0 and the world pane.
                    _armyMotion.Clear();
                    _monthPlayback.Clear();
                    MapMilitaryOverlay.ReleaseCombatPresentation();
                    _draftDirty = false; _memoryDirty = false; _backgroundDirty = false;
                    _historyFrame = null; _historyWorld = null; _historyCountryId = 0; _selectedId = 0; _draftCountryId = 0;
                    _tab = 0;
                    _requestedHistoryMonth = -1;
                    _atlasHistoryWasRunning = false; _atlasSelectedArmyId = 0; _interventionCountryId = 0;
                    ResetAtlasWindows(); OpenAtlasPane(AtlasPane.World); ResetMemoryDraft();
                }
            }
            // The snapshot is applied after the dirty flags are cleared, so ApplySnapshot can
            // reload the drafts that were just confirmed.
            if (reply.snapshot != null) ApplySnapshot(reply.snapshot);
            // A history frame is applied only if its width is positive and its cell count equals
            // width times height.
            if (reply.history != null && reply.history.cells != null && reply.history.width > 0 && reply.history.cells.Length == reply.history.width * reply.history.height) ApplyHistoryFrame(reply.history);
            // On failure, edit-related errors are prefixed with a note that the draft was kept. On
            // a stale success, the user is told the earlier version was saved while later changes
            // remain in the draft.
            if (!reply.ok && !string.IsNullOrEmpty(reply.error)) _localMessage = edit == null ? reply.error : "操作未保存，草稿已保留：" + reply.error;
            else if (edit != null && reply.ok && stale) _localMessage = "先前版本已保存，后续修改仍在草稿中。";
        }

        /// <summary>
        /// Polls the wallpaper file and skips work when its write time equals the last accepted
        /// one.
        /// </summary>
        private void ReadWallpaperWorld()
        {
            try {
                if (!File.Exists(_wallpaperPath)) return;
                var stamp = File.GetLastWriteTimeUtc(_wallpaperPath);
                if (stamp == _lastWallpaperWrite) return;
                WorldData data;
                FileStream stream;
                try {
                    // ReadWrite and Delete sharing let the writer keep replacing the file while it
                    // is being read.
                    stream = new FileStream(_wallpaperPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                catch (FileNotFoundException) { return; }
                catch (IOException e) when (e.HResult == unchecked((int)0x80070020)) { return; }
                using (stream)
                using (var reader = new StreamReader(stream)) {
                    data = JsonUtility.FromJson<WorldData>(reader.ReadToEnd());
                }
                // Invalid data returns before the time stamp is stored, so the same file is read
                // again on a later poll.
                if (data == null || data.cells == null || data.cells.Length != data.width * data.height) return;
                _lastWallpaperWrite = stamp;
                _wallpaperWorld = data;
                _armyMotion.Accept(data);
                _monthPlayback.Accept(data);
                MapMilitaryOverlay.AcceptCombatPresentation(data);
                _monthPlayback.SyncProgress(data.presentationProgress);
                // A successful read clears any earlier failure message before painting.
                _localMessage = "";
                PaintMap(data);
            }
            catch (Exception e) { _localMessage = "壁纸地图读取失败：" + e.GetType().Name; }
        }

        private void OnGUI()
        {
            // Text frame bookkeeping runs before the native preview early return, so it happens on
            // every GUI pass.
            AtlasTmpText.BeginFrame();
            if (_nativeMapPreview) {
                DrawNativeMapPreview();
                return;
            }
            if (!_stylesReady) CreateStyles();
            GUI.skin = _atlasSkin;
            GUI.skin.font = _font;
            if (_wallpaperMode) { DrawWallpaper(); return; }
            // The logical atlas size is the screen size divided by the scale. The previous matrix
            // is restored after drawing, so later GUI code is not scaled.
            var scale = AtlasScreenScale(Screen.width, Screen.height, _atlasScale * AtlasScaleBaseline);
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            _atlasWidth = Screen.width / scale;
            _atlasHeight = Screen.height / scale;
            DrawAtlasInterface();
            GUI.matrix = oldMatrix;
        }

        private static float AtlasScreenScale(float width, float height, float preference)
        {
            // The screen-fit factor is measured against 1920×1080 and floored at 0.85. The result
            // is then capped so the 900×440 logical layout always fits on screen.
            var displayFloor = Mathf.Max(0.85f, Mathf.Min(width / 1920f, height / 1080f));
            // Example: on 1920×1080 with preference 1, the floor is 1 and the caps are 2.13 and
            // 2.45, giving 1. On 800×600 the fit of 0.42 is floored to 0.85, which stays under the
            // caps 0.89 and 1.36, giving 0.85.
            return Mathf.Min(displayFloor * preference, width / 900f, height / 440f);
        }

        private void DrawHeader()
        {
            AtlasText.Label(new Rect(26, 15, 270, 36), "世界演化模拟器", _titleStyle);
            var world = World;
            var subtitle = world == null ? "尚未创建世界" : DisplayDate(world, true) + "  ·  " + LivingCount(world) + (world.isCultivation ? " 宗" : " 国");
            AtlasText.Label(new Rect(28, 51, 330, 26), subtitle, _mutedStyle);
            // With no world, the button asks the host for status instead of starting. Otherwise it
            // toggles between start and pause.
            if (DrawButton(new Rect(584, 24, 96, 42), world == null || world.isPaused ? "开始" : "暂停", true)) Send(world == null ? "status" : world.isPaused ? "start" : "pause");
            if (DrawButton(new Rect(690, 24, 88, 42), world != null && world.isCultivation ? "单日" : "单步", false)) Send("step");
            if (DrawButton(new Rect(788, 24, 68, 42), "1×", _snapshot != null && _snapshot.speed == 1)) SetSpeed(1);
            if (DrawButton(new Rect(862, 24, 68, 42), "2×", _snapshot != null && _snapshot.speed == 2)) SetSpeed(2);
            if (DrawButton(new Rect(936, 24, 68, 42), "4×", _snapshot != null && _snapshot.speed == 4)) SetSpeed(4);
            // Only opens confirmation 1. No new world is requested from here.
            if (DrawButton(new Rect(1014, 24, 118, 42), "新世界", false)) _confirmation = 1;
            if (DrawButton(new Rect(1142, 24, 112, 42), "壁纸", false)) _tab = 3;
        }

        /// <summary>
        /// Draws in layer order: texture, country labels (only on layer 0), city markers, military
        /// overlay, name layer, then the hover tooltip. The tooltip is skipped when the overlay
        /// reports its own blocking hover.
        /// </summary>
        private void DrawMapPanel()
        {
            DrawPanel(new Rect(20, 92, 842f, 548f), Panel);
            var mapWorld = MapWorld;
            AtlasText.Label(new Rect(36, 101, 318f, AtlasControlHeight), _historyFrame != null && _tab == 2 ? "历史疆域" : "世界地图", _headingStyle);
            if (DrawButton(new Rect(440, 100, 93f, 34f), "全图", false)) _mapFocus = true;
            var layerNames = MapLayerNames(mapWorld);
            // Layer buttons shrink from 101 to 75 units wide when there are more than three
            // layers, so they fit the panel.
            var layerWidth = layerNames.Length > 3 ? 75f : 101f;
            for (var layer = 0; layer < layerNames.Length; layer++) {
                // Switching layers repaints at once, because the texture depends on the layer.
                if (DrawButton(new Rect(548 + layer * layerWidth, 100, layerWidth - 8, 34), layerNames[layer], _mapLayer == layer)) { _mapLayer = layer; if (mapWorld != null) PaintMap(mapWorld); }
            }
            var rect = new Rect(34, 139, 814, 458);
            DrawPanel(rect, Ocean);
            // Without a map texture a placeholder is shown and input handling is skipped.
            if (_map == null) { AtlasText.Label(new Rect(210, 320, 470, 38), "创建世界或载入示例以查看地图", _headingStyle); return; }
            // An empty Rect has zero width, which means no area of the panel is blocked.
            HandleMapInput(rect, mapWorld, new Rect());
            DrawMapTexture(rect);
            BeginMapNameLayer();
            if (_mapLayer == 0) DrawCountryLabels(rect, mapWorld);
            DrawCityMarkers(rect, mapWorld);
            var blockingHoverVisible = MapMilitaryOverlay.Draw(mapWorld, rect, cellIndex => MapCellToScreen(cellIndex, rect, mapWorld), MapZoom, _selectedId, _selectedProvinceId, _tab == 2 && _historyFrame != null, _white, _mapLabelBounds, true, army => ArmyScreenPosition(army, rect, mapWorld), 0, true, true, _monthPlayback, true);
            DrawMapNameLayer(rect);
            if (!blockingHoverVisible) DrawMapHoverTooltip(rect, mapWorld, new Rect());
            AtlasText.Label(new Rect(36, 606, 720, 25), mapWorld == null ? "随机地图 · 开局 10 国" : _tab == 2 && _historyFrame != null ? "第 " + _historyFrame.year + " 年 " + _historyFrame.month + " 月初 · 历史回放 · " + MapZoom.ToString("0.0") + "×" : "地图种子 " + mapWorld.seed + "  ·  " + MapZoom.ToString("0.0") + "×  ·  滚轮缩放，右键拖动", _mutedStyle);
            if (DrawButton(new Rect(766, 602, 76f, AtlasControlHeight), "复位", false)) ResetMapView();
        }

        /// <summary>
        /// The focused map fills the UI. The toolbar rectangle is passed as a blocked area, so
        /// hover and clicks over it do not reach the map, and it is drawn after the map so it sits
        /// on top.
        /// </summary>
        private void DrawFocusedMap()
        {
            var world = MapWorld;
            var fullRect = new Rect(0, 0, UiWidth, UiHeight);
            var toolbar = new Rect(14, 655, 1252, 51);
            DrawPanel(fullRect, Ocean);
            if (_map != null) {
                HandleMapInput(fullRect, world, toolbar);
                DrawMapTexture(fullRect);
                BeginMapNameLayer();
                if (_mapLayer == 0) DrawCountryLabels(fullRect, world);
                DrawCityMarkers(fullRect, world);
                var blockingHoverVisible = MapMilitaryOverlay.Draw(world, fullRect, cellIndex => MapCellToScreen(cellIndex, fullRect, world), MapZoom, _selectedId, _selectedProvinceId, _tab == 2 && _historyFrame != null, _white, _mapLabelBounds, true, army => ArmyScreenPosition(army, fullRect, world), 0, true, true, _monthPlayback, true);
                DrawMapNameLayer(fullRect);
                if (!blockingHoverVisible) DrawMapHoverTooltip(fullRect, world, toolbar);
            }
            DrawPanel(toolbar, new Color(0.075f, 0.11f, 0.14f, 0.88f));
            AtlasText.Label(new Rect(AtlasControlHeight, toolbar.y + 9, 170, AtlasPrimaryControlHeight), "世界地图", _headingStyle);
            if (world != null) AtlasText.Label(new Rect(205f, toolbar.y + 11, 555, AtlasControlHeight), (_tab == 2 && _historyFrame != null ? "第 " + world.year + " 年 " + world.month + " 月" : DisplayDate(world, false)) + "  ·  " + MapZoom.ToString("0.0") + "×  ·  滚轮缩放，右键拖动", _mutedStyle);
            if (DrawButton(new Rect(766, toolbar.y + 6, 76f, 39f), "复位", false)) ResetMapView();
            var layerNames = MapLayerNames(world);
            var layerWidth = layerNames.Length > 3 ? 68f : 91f;
            for (var layer = 0; layer < layerNames.Length; layer++) {
                if (DrawButton(new Rect(850 + layer * layerWidth, toolbar.y + 6, layerWidth - 8, 39), layerNames[layer], _mapLayer == layer)) { _mapLayer = layer; if (world != null) PaintMap(world); }
            }
            // Leaving focus also resets drag and press state, so a drag in progress does not
            // continue in the panel view.
            if (DrawButton(new Rect(1132, toolbar.y + 6, 115f, 39f), "返回", false)) { _mapFocus = false; _mapDragButton = -1; _mapPointerPressed = false; }
            // Escape leaves focus the same way and consumes the key event.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { _mapFocus = false; _mapDragButton = -1; _mapPointerPressed = false; Event.current.Use(); }
        }

        private void DrawMapTexture(Rect mapRect)
        {
            // The viewport texture is re-rendered for the current view on every call, before it is
            // drawn.
            EnsureMapViewport(mapRect);
            if (_map != null) {
                GUI.DrawTexture(mapRect, _map, ScaleMode.StretchToFill, false);
                var mapWorld = MapWorld;
                if (mapWorld != null)
                    DrawAtlasMapAuthoredUnderlay(mapRect, mapWorld);
                DrawAtlasAmbientMotion(mapRect, mapWorld);
            }
        }

        private void EnsureMapViewport(Rect mapRect)
        {
            if (!MapVisualRenderer.HasWorldPresentation || mapRect.width <= 0 || mapRect.height <= 0) return;
            // An explicit presentation scale wins. Otherwise the render uses screen pixels per
            // logical unit, or 1 in wallpaper mode. For example, a 1920-pixel screen with a
            // 1280-unit atlas gives 1.5, so an 814×458 rect renders at 1221×687.
            var pixelScale = _atlasMapPresentationScale > 0f
                ? _atlasMapPresentationScale
                : _wallpaperMode || _atlasWidth <= 0 ? 1 : Screen.width / _atlasWidth;
            _mapViewportWidth = Mathf.Max(1, Mathf.RoundToInt(mapRect.width * pixelScale));
            _mapViewportHeight = Mathf.Max(1, Mathf.RoundToInt(mapRect.height * pixelScale));
            _map = MapVisualRenderer.RenderViewport(CurrentMapView, _mapViewportWidth, _mapViewportHeight);
        }

        /// <summary>
        /// 地图只在屏幕矩形内缩放和平移；屏蔽区传入时避让浮层工具栏。
        /// </summary>
        private void HandleMapInput(Rect mapRect, WorldData world, Rect blockedRect)
        {
            // An open confirmation dialog cancels any drag or press and blocks map input.
            if (_confirmation != 0) { _mapDragButton = -1; _mapPointerPressed = false; return; }
            var e = Event.current;
            var pointer = MapPointerPosition();
            // The pointer counts as over the map only inside the rect, outside the blocked area,
            // and not under an atlas overlay.
            var over = mapRect.Contains(pointer) && (blockedRect.width <= 0 || !blockedRect.Contains(pointer)) && !IsAtlasOverlayAt(pointer);
            if (e.type == EventType.ScrollWheel && over) {
                var px = Mathf.Clamp01((pointer.x - mapRect.x) / mapRect.width);
                var py = Mathf.Clamp01((pointer.y - mapRect.y) / mapRect.height);
                // The anchor is the map point under the cursor, which stays under the cursor after
                // zooming.
                var anchorX = _mapView.x + px * _mapView.width;
                var anchorY = _mapView.y + py * _mapView.height;
                // Each wheel step multiplies the target width by 1.22 raised to delta.y, so a
                // negative delta zooms in: width 1 with delta −1 becomes about 0.82. The width is
                // clamped to 1/6 and to 1, or to 4 in scroll presentation.
                var zoom = Mathf.Clamp(AtlasMapZoomTarget.width * Mathf.Pow(1.22f, e.delta.y), 1f / 6f, _atlasScrollPresentation ? 4f : 1f);
                // The view is square, with width and height both equal to zoom, and it is placed
                // so the anchor keeps the same fractional position.
                var target = new Rect(anchorX - px * zoom, anchorY - py * zoom, zoom, zoom);
                BeginAtlasMapViewMotion(_atlasScrollPresentation
                    ? ClampScrollView(target)
                    : new Rect(Mathf.Clamp(target.x, 0, 1 - zoom), Mathf.Clamp(target.y, 0, 1 - zoom), zoom, zoom), 0.12f);
                e.Use();
            } else if (e.type == EventType.MouseDown && over && (e.button == 1 || e.button == 2)) {
                // Right or middle button starts a pan and cancels any zoom animation, so the two
                // do not fight.
                CancelAtlasMapViewMotion(); _mapDragButton = e.button; e.Use();
            } else if (e.type == EventType.MouseDown && over && e.button == 0) {
                // A left press only records its position. Selection is decided on release.
                _mapPointerPressed = true; _mapPointerDown = pointer;
            } else if (e.type == EventType.MouseDrag && e.button == _mapDragButton) {
                var visible = _mapView.width;
                // The pixel delta is converted to map units with the visible width, for both axes.
                // In non-scroll mode the view is then clamped inside the unit square.
                _mapView.x -= e.delta.x / mapRect.width * visible;
                _mapView.y -= e.delta.y / mapRect.height * visible;
                if (_atlasScrollPresentation) _mapView = ClampScrollView(_mapView);
                else {
                    _mapView.x = Mathf.Clamp(_mapView.x, 0, 1 - visible);
                    _mapView.y = Mathf.Clamp(_mapView.y, 0, 1 - visible);
                }
                e.Use();
            } else if (e.type == EventType.MouseUp && e.button == _mapDragButton) {
                _mapDragButton = -1; e.Use();
            } else if (e.type == EventType.MouseUp && e.button == 0 && _mapPointerPressed) {
                _mapPointerPressed = false;
                // A release counts as a click only if the pointer moved less than 6 units since
                // the press and is still over the map.
                if (over && Vector2.Distance(_mapPointerDown, pointer) < 6 && world != null && world.cells != null) { SelectMapCell(pointer, mapRect, world); e.Use(); }
            }
        }

        /// <summary>
        /// Cultivation worlds open on an offset view sized by AtlasOpeningViewSpan. All other cases
        /// show the whole unit map.
        /// </summary>
        private void ResetMapView() { CancelAtlasMapViewMotion(); ClearAtlasSelectionMotion(); _mapView = _wallpaperMode || MapWorld == null || !MapWorld.isCultivation ? new Rect(0, 0, 1, 1) : new Rect(-0.25f, -0.13f, AtlasOpeningViewSpan, AtlasOpeningViewSpan); _mapDragButton = -1; _mapPointerPressed = false; }
        private Vector2 MapPointerPosition() { return Event.current.mousePosition; }

        private Vector2 MapCellToScreen(int cellIndex, Rect mapRect, WorldData world)
        {
            // Invalid input maps to negative infinity, which IsMapPointVisible always rejects.
            if (world == null || world.width <= 0 || world.height <= 0 || cellIndex < 0) return new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            var center = MapWorldGeometry.Center(world, cellIndex);
            // Cell centres are normalized by the world size before projection through the current
            // view.
            return MapPointToScreen(new Vector2(center.x / world.width, center.y / world.height), mapRect);
        }

        private Vector2 MapPointToScreen(Vector2 normalizedMapPoint, Rect mapRect)
        {
            var projected = MapVisualRenderer.ProjectInView(normalizedMapPoint, CurrentMapView);
            return new Vector2(mapRect.x + projected.x * mapRect.width, mapRect.y + projected.y * mapRect.height);
        }

        private static bool IsMapPointVisible(Vector2 point, Rect mapRect, float margin = 0)
        {
            // A positive margin shrinks the accepted area on every side.
            return point.x >= mapRect.xMin + margin && point.x <= mapRect.xMax - margin && point.y >= mapRect.yMin + margin && point.y <= mapRect.yMax - margin;
        }

        private void DrawMapHoverTooltip(Rect mapRect, WorldData world, Rect blockedRect)
        {
            // The tooltip draws only during repaint, and never while a pan drag is active.
            if (Event.current.type != EventType.Repaint || world == null || world.cells == null || _mapDragButton >= 0) return;
            var pointer = MapPointerPosition();
            if (!mapRect.Contains(pointer) || (blockedRect.width > 0 && blockedRect.Contains(pointer))) return;
            // City markers take priority over the cell under the pointer.
            var hitCell = TryHitCityMarker(pointer, mapRect, world, out var hit) ? hit : HitCell(pointer, mapRect, world);
            // Out-of-range hits and cells with a negative owner show no tooltip.
            if (hitCell < 0 || hitCell >= world.cells.Length || world.cells[hitCell] < 0) return;
            var country = world.countries == null ? null : world.countries.FirstOrDefault(c => c.id == world.cells[hitCell]);
            var provinceId = world.provinceIds != null && hitCell < world.provinceIds.Length ? world.provinceIds[hitCell] : 0;
            var province = world.provinces == null ? null : world.provinces.FirstOrDefault(p => p.id == provinceId);
            if (country == null && province == null) return;
            var historical = _tab == 2 && _historyFrame != null;
            var countryLabel = country == null ? "无主地区" : MapName(country.name, "第" + ChineseNumber(country.id) + "宗");
            var provinceLabel = province == null ? "" : MapName(province.name, "地区");
            // Historical frames show the whole country's population. Otherwise the province's
            // population is used, and the country's only when there is no province.
            var population = historical && country != null ? country.population : province == null ? country.population : province.population;
            var body = world.isCultivation && province != null ? "灵气 " + province.spiritEnergy.ToString("0") + " · 阵法 " + province.garrisonStrength.ToString("0") : historical ? "全国人口 " + population.ToString("N0") : "人口 " + population.ToString("N0");
            var detail = province == null || historical ? "" : "忠诚 " + province.loyalty.ToString("0") + (string.IsNullOrEmpty(province.resource) ? "" : " · " + province.resource);
            var oldMatrix = GUI.matrix;
            // With a separate map presentation scale, the pointer is converted to UI coordinates
            // and the tooltip is laid out over the whole atlas at UI scale. The matrix is restored
            // in finally.
            if (_atlasMapPresentationScale > 0f) {
                pointer *= _atlasMapToUi;
                mapRect = new Rect(0, 0, _atlasWidth, _atlasHeight);
                var uiPixelScale = Screen.width / _atlasWidth;
                GUI.matrix = Matrix4x4.Scale(new Vector3(uiPixelScale, uiPixelScale, 1));
            }
            try {
                var text = string.IsNullOrEmpty(provinceLabel) ? countryLabel : countryLabel + " · " + provinceLabel;
                // The box is at most 350 units wide and leaves 36 units of the map width free.
                var width = Mathf.Min(350f, mapRect.width - 36f);
                var textWidth = width - 24f;
                var titleHeight = _bodyStyle.CalcHeight(new GUIContent(text), textWidth);
                var bodyHeight = _mutedStyle.CalcHeight(new GUIContent(body), textWidth);
                var detailHeight = string.IsNullOrEmpty(detail) ? 0f : _mutedStyle.CalcHeight(new GUIContent(detail), textWidth);
                var height = titleHeight + bodyHeight + detailHeight + 20f;
                // Over a blocked toolbar, the box stays 5 units above it.
                var bottom = blockedRect.width > 0 ? blockedRect.yMin - 5f : mapRect.yMax;
                // The box sits 15 units right of and below the pointer and is clamped 6 units
                // inside the available area.
                var box = new Rect(Mathf.Clamp(pointer.x + 15f, mapRect.xMin + 6f, mapRect.xMax - width - 6f), Mathf.Clamp(pointer.y + 15f, mapRect.yMin + 6f, bottom - height - 6f), width, height);
                DrawAtlasSurface(box);
                AtlasText.Label(new Rect(box.x + AtlasWindowGap, box.y + 10f, textWidth, titleHeight), text, _bodyStyle);
                AtlasText.Label(new Rect(box.x + AtlasWindowGap, box.y + 10f + titleHeight, textWidth, bodyHeight), body, _mutedStyle);
                if (detailHeight > 0f) AtlasText.Label(new Rect(box.x + AtlasWindowGap, box.y + 10f + titleHeight + bodyHeight, textWidth, detailHeight), detail, _mutedStyle);
            }
            finally { GUI.matrix = oldMatrix; }
        }

        private void SelectMapCell(Vector2 point, Rect mapRect, WorldData world)
        {
            // City markers are hit-tested first, then the cell under the point.
            if (!TryHitCityMarker(point, mapRect, world, out var cell)) cell = HitCell(point, mapRect, world);
            if (cell < 0) return;
            BeginAtlasCellSelectionMotion(cell);
            var country = world.cells[cell];
            _selectedProvinceId = world.provinceIds != null && cell < world.provinceIds.Length ? world.provinceIds[cell] : 0;
            // In cultivation worlds, unowned cells (owner 0) select their region. Other
            // non-positive owners select nothing.
            if (country == 0 && world.isCultivation) { SelectAtlasRegion(_selectedProvinceId); return; }
            if (country <= 0) return;
            // In history playback, a click changes only the highlighted history country and
            // repaints, leaving the live selection alone.
            if (_tab == 2 && _historyFrame != null) { _historyCountryId = country; PaintMap(world); } else SelectCountry(country);
        }

        /// <summary>
        /// Delegates to MapCityMarkers with false as its flag.
        /// </summary>
        private IEnumerable<MapCityMarker> VisibleCityMarkers(Rect mapRect, WorldData world) { return MapCityMarkers(mapRect, world, false); }
    }
}
