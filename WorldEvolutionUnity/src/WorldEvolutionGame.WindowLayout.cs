/*
 * Sizes, positions and draws the atlas's floating windows, and draws the world overview and
 * shared-background editor panes. AtlasWindowBaseRect turns a pane into a clamped screen
 * rectangle. It reads a remembered position from the in-memory cache, or else from PlayerPrefs,
 * and otherwise computes a default. PlaceAtlasObjectWindow can instead pick a position that avoids
 * other visible windows. DrawAtlasWindows draws closing windows, then open ones, routing input by
 * focus and hover. Each window goes through DrawAtlasMotionWindow, which loads that window's
 * context, draws it and saves the context back. That shared pane context is restored to the
 * focused window afterwards, so drawing code outside the windows sees the focused pane.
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
        /// Returns the rectangle for a pane. Width and height come from per-pane constants, except
        /// that dossier panes take the full height down to the bottom bar. Chronicle's width
        /// shrinks by 322 for each open Country or Army window, then stays within 420..1000. For
        /// example, with _atlasWidth 1600 and both open, 1600-36-644 gives 920.
        /// </summary>
        private Rect AtlasWindowBaseRect(AtlasPane pane)
        {
            var dossier = AtlasDossierWindow(pane);
            float width = dossier ? AtlasDossierWidth
                : pane == AtlasPane.EditMemory ? 820f
                : pane == AtlasPane.Chronicle ? Mathf.Max(420f, Mathf.Min(1000f,
                    _atlasWidth - 36f
                    - (IsAtlasWindowOpen(AtlasPane.Country) ? 322f : 0f)
                    - (IsAtlasWindowOpen(AtlasPane.Army) ? 322f : 0f)))
                : pane == AtlasPane.MapEdit ? 392f
                : pane == AtlasPane.Settings ? 460f
                : pane == AtlasPane.EditWorld || pane == AtlasPane.NewWorld ? 430f
                : pane == AtlasPane.EditCountry || pane == AtlasPane.Intervene ? 414f
                : pane == AtlasPane.Statistics ? 360f : pane == AtlasPane.Appearance ? 322f
                : pane == AtlasPane.World ? 440f
                : pane == AtlasPane.ChronicleEvent ? 380f
                : pane == AtlasPane.ChronicleFilters ? 250f : 332f;
            // The bottom edge sits above the timeline on tab 2 and above the bottom bar otherwise,
            // with one window gap left free.
            float bottom = (_tab == 2 ? AtlasTimelineRect.y : AtlasBottomRect.y) - AtlasWindowGap;
            float height = dossier && pane != AtlasPane.HistoricalCountry ? bottom - 72f
                : pane == AtlasPane.MapEdit ? 570f : pane == AtlasPane.Statistics ? 560f
                : pane == AtlasPane.NewWorld ? 360f
                : pane == AtlasPane.World ? 560f : pane == AtlasPane.HistoricalCountry ? 340f
                : pane == AtlasPane.ChronicleEvent ? 350f
                : pane == AtlasPane.ChronicleFilters ? 340f
                : pane == AtlasPane.EditWorld ? 460f
                : pane == AtlasPane.EditMemory ? 540f : 600f;
            // Both sizes are capped to the atlas area, so a small screen shrinks the window rather
            // than pushing it off screen.
            width = Mathf.Min(width, _atlasWidth - 36f);
            height = Mathf.Min(height, dossier ? bottom - 72f
                : _atlasHeight - (_tab == 2 ? 178f : 112f));
            // PlayerPrefs keys are built per pane from the enum name, so renaming an AtlasPane
            // member loses its saved position and pin state.
            string key = "WorldEvolution.Window.Multi.v1." + pane.ToString();
            // The cache is filled once per pane, and after that PlayerPrefs is not read again for
            // it. A saved x marks the window as moved by the user, and a saved pinned flag
            // restores the pin.
            if (!_atlasWindowPositions.TryGetValue(pane, out Vector2 position))
            {
                // Without saved prefs, x falls back to the pane's default column and y falls back
                // to 72.
                position = new Vector2(
                    PlayerPrefs.GetFloat(key + ".x", AtlasDefaultWindowX(pane, width)),
                    PlayerPrefs.GetFloat(key + ".y", 72f));
                _atlasWindowPositions[pane] = position;
                if (PlayerPrefs.HasKey(key + ".x"))
                    _atlasMovedWindows.Add(pane);
                if (PlayerPrefs.GetInt(key + ".pinned", 0) != 0)
                    _atlasPinnedWindows.Add(pane);
            }
            // Windows that were never moved, placed or pinned follow their default column on every
            // call, so they track changes to the atlas width.
            if (!_atlasMovedWindows.Contains(pane) && !_atlasPlacedWindows.Contains(pane)
                && !_atlasPinnedWindows.Contains(pane))
                position.x = AtlasDefaultWindowX(pane, width);
            // Vector2 is a struct, so these clamps change only the returned rectangle and not the
            // cached position. The inner Max keeps the upper bound at least 18 when the window is
            // as wide as the area.
            position.x = Mathf.Clamp(position.x, 18f,
                Mathf.Max(18f, _atlasWidth - width - 18f));
            // Dossier windows are kept above the bottom bar, and other windows keep 162 or 94 free
            // at the bottom depending on the tab.
            position.y = Mathf.Clamp(position.y, 16f,
                Mathf.Max(16f,
                    dossier ? bottom - height
                        : _atlasHeight - height - (_tab == 2 ? 162f : 94f)));
            return new Rect(position.x, position.y, width, height);
        }

        /// <summary>
        /// Picks a horizontal spot for a dossier window that overlaps the other visible windows as
        /// little as possible. It prefers spots beside the source window the dossier was opened
        /// from.
        /// </summary>
        private void PlaceAtlasObjectWindow(AtlasPane pane, AtlasPane source)
        {
            // Non-dossier panes keep their default placement.
            if (!AtlasDossierWindow(pane)) return;
            var rect = AtlasWindowBaseRect(pane);
            // Placement happens only once. A window the user moved or pinned, or one already
            // placed, keeps its position.
            if (_atlasMovedWindows.Contains(pane) || _atlasPinnedWindows.Contains(pane)
                || _atlasPlacedWindows.Contains(pane)) return;
            // Rectangles of every other visible window are taken as obstacles, and each is
            // computed with the same base-rectangle rules.
            var reserved = _atlasWindows.Where(w => w.pane != pane && AtlasWindowVisible(w.pane))
                .Select(w => new KeyValuePair<AtlasPane, Rect>(w.pane,
                    AtlasWindowBaseRect(w.pane))).ToArray();
            var candidates = new List<float>();
            // maxX is the rightmost x that still leaves an 18 margin. The local Add skips any x
            // outside 18..maxX and any duplicate.
            float maxX = _atlasWidth - rect.width - 18f;
            void Add(float x)
            {
                if (x >= 18f && x <= maxX && !candidates.Contains(x)) candidates.Add(x);
            }
            // The candidate order matters, because the first candidate wins a tie. Spots right of
            // the source window come first, then left of it, then the current x, both edges, a
            // grid of window-width steps, and spots beside every other window.
            foreach (var (existing, bounds) in reserved)
                if (existing == source) { Add(bounds.xMax + AtlasWindowGap);
                    Add(bounds.xMin - rect.width - AtlasWindowGap); break; }
            Add(rect.x); Add(18f); Add(maxX);
            // With _atlasWidth 1200 and width 400, maxX is 782, so the grid adds 18 and 18+400+gap
            // whenever that stays within 782.
            for (float x = 18f; x <= maxX; x += rect.width + AtlasWindowGap) Add(x);
            foreach (var (_, bounds) in reserved)
            {
                Add(bounds.xMax + AtlasWindowGap); Add(bounds.xMin - rect.width - AtlasWindowGap);
            }
            // Each candidate's score is the summed intersection area with all obstacles. A later
            // candidate replaces the best only when it is strictly smaller, and a zero overlap
            // stops the search at once.
            float best = rect.x, bestArea = float.PositiveInfinity;
            foreach (float x in candidates)
            {
                rect.x = x; float overlap = 0f;
                foreach (var (_, bounds) in reserved)
                    overlap += Mathf.Max(0f, Mathf.Min(rect.xMax, bounds.xMax) - Mathf.Max(rect.xMin, bounds.xMin))
                        * Mathf.Max(0f, Mathf.Min(rect.yMax, bounds.yMax) - Mathf.Max(rect.yMin, bounds.yMin));
                if (overlap >= bestArea) continue;
                bestArea = overlap; best = x; if (overlap == 0f) break;
            }
            // The chosen x is cached with the base y, and marking the pane as placed stops
            // AtlasWindowBaseRect from resetting x to the default.
            _atlasWindowPositions[pane] = new Vector2(best, rect.y);
            _atlasPlacedWindows.Add(pane);
        }
        /// <summary>
        /// Default column for a pane. Country, Search, MapEdit and Appearance sit at the left
        /// margin. Chronicle, NewWorld, Settings and every non-read-only pane are centred.
        /// Remaining read-only panes go to the right margin.
        /// </summary>
        private float AtlasDefaultWindowX(AtlasPane pane, float width)
        {
            if (pane == AtlasPane.Country || pane == AtlasPane.Search
                || pane == AtlasPane.MapEdit || pane == AtlasPane.Appearance)
                return 18f;
            if (pane == AtlasPane.Chronicle || pane == AtlasPane.NewWorld
                || pane == AtlasPane.Settings || !AtlasReadOnlyWindow(pane))
                return (_atlasWidth - width) * 0.5f;
            // ChronicleFilters reaches this only when it counts as read-only. It then sits just
            // right of a centred 420-wide area, capped at the right margin. With _atlasWidth 1200
            // and width 250, min(932, 810) gives 810.
            if (pane == AtlasPane.ChronicleFilters)
                return Mathf.Min(_atlasWidth - width - 18f,
                    (_atlasWidth + 420f) * 0.5f);
            return _atlasWidth - width - 18f;
        }

        /// <summary>
        /// Draws all atlas windows for the current IMGUI event. This method is entered for every
        /// event type, so input routing is decided per event here.
        /// </summary>
        private void DrawAtlasWindows()
        {
            StoreAtlasFocusedContext();
            var mousePosition = Event.current.mousePosition;
            // hoveredPane is the topmost window under the pointer and is used both for focus
            // changes and for pointer routing.
            var hoveredPane = AtlasTopWindowAt(mousePosition);
            // While the map inspector is open, pressing the mouse on another
            // window also moves focus to that window.
            bool inspectorInput = hoveredPane != AtlasPane.MapEdit
                && IsAtlasWindowOpen(AtlasPane.MapEdit);
            // The focus change is queued rather than applied while windows are drawing. A mouse-up
            // on another window moves focus, and so does a mouse-down while the inspector is open.
            // A click on the focused window also moves focus when a log holds focus, so the window
            // can take it back.
            if (GUI.enabled && (Event.current.type == EventType.MouseUp
                || inspectorInput && Event.current.type == EventType.MouseDown)
                && hoveredPane != AtlasPane.None
                && (hoveredPane != _atlasFocusedPane || AtlasLogOwnsFocus))
                _atlasWindowActions.Enqueue(() => FocusAtlasWindow(hoveredPane));
            // GUI.enabled is recorded so that the finally block, and every window drawn, start
            // from the caller's enabled state.
            bool enabled = GUI.enabled;
            _atlasDrawingWindows = true;
            try
            {
            // Closing windows whose transition has finished are dropped. The rest are drawn only
            // on Layout and Repaint, sliding by the transition offset and fading by its alpha.
            _atlasClosingWindows.RemoveAll(value => value.transition.Progress >= 1f);
            if (Event.current.type == EventType.Repaint || Event.current.type == EventType.Layout)
                foreach (var closing in _atlasClosingWindows.ToArray())
                    if (AtlasWindowVisible(closing.window.pane))
                    {
                        var closingRect = closing.rect;
                        closingRect.y += closing.transition.Offset;
                        // The last argument marks the window as closing, which makes its controls
                        // presentation-only and leaves its saved context untouched.
                        DrawAtlasMotionWindow(closing.window, closingRect,
                            closing.transition.Alpha, enabled, false, true);
                    }
            // Both loops iterate over copies, because a window's drawer may open, close or focus
            // windows, and that would break enumeration of the live lists.
            foreach (var window in _atlasWindows.ToArray())
            {
                if (!AtlasWindowVisible(window.pane)) continue;
                // Layout and Repaint reach every window. Key events go to the
                // focused window, pointer events to the window under the pointer
                // unless a log covers it.
                bool readsInput = Event.current.type == EventType.Layout
                    || Event.current.type == EventType.Repaint;
                bool receivesInput = Event.current.isKey
                    ? !AtlasLogOwnsFocus && window.pane == _atlasFocusedPane
                    : !AtlasLogCoversPoint(Event.current.mousePosition)
                        && (hoveredPane == AtlasPane.None || hoveredPane == window.pane);
                // While a map edit request is pending, only the inspector takes input.
                if (window.pane != AtlasPane.MapEdit && IsAtlasWindowOpen(AtlasPane.MapEdit)
                    && !string.IsNullOrEmpty(_mapEditRequestId))
                    receivesInput = false;
                var rect = AtlasWindowRect(window.pane);
                // Passing readsInput lets Layout and Repaint draw every window enabled. Controls
                // are disabled only for events the window is not meant to receive.
                DrawAtlasMotionWindow(window, rect, AtlasWindowOpacity(window.pane),
                    enabled, readsInput || receivesInput, false);
            }
            // Keep the focused window on top.
            if (_atlasFocusedPane != AtlasPane.None && AtlasWindowVisible(_atlasFocusedPane))
                GUI.BringWindowToFront(AtlasGuiWindowId(_atlasFocusedPane));
            // A log that owns focus stays above all windows.
            if (AtlasLogOwnsFocus)
                GUI.BringWindowToFront(AtlasLogGuiWindowId);
            }
            finally
            {
                // The finally block resets the drawing flags and GUI.enabled even if a drawer
                // throws. It reloads the focused window's context or clears _atlasPane, so code
                // after the windows never sees the last-drawn window's state.
                _atlasDrawingWindows = false;
                _atlasInsideGuiWindow = false;
                GUI.enabled = enabled;
                var topWindow = _atlasWindows.FirstOrDefault(window => window.pane == _atlasFocusedPane);
                if (topWindow != null) LoadAtlasWindowContext(topWindow);
                else _atlasPane = AtlasPane.None;
            }
        }

        /// <summary>
        /// Draws one window through GUI.Window with no title or style. The callback swaps in this
        /// window's context and shared UI state, then restores everything in finally, in reverse.
        /// </summary>
        private void DrawAtlasMotionWindow(AtlasWindowState window, Rect rect, float opacity,
            bool enabled, bool receivesInput, bool closing)
        {
            GUI.Window(AtlasGuiWindowId(window.pane), rect, id =>
            {
                // The previous values are captured so that nested or later drawing returns to
                // exactly the state it had before this window.
                bool wasDrawing = _atlasDrawingWindows;
                bool wasEnabled = GUI.enabled;
                bool wasClosed = _atlasDrawingClosedWindow;
                bool wasPresentationOnly = AtlasUiMotionControls.PresentationOnly;
                int wasScope = AtlasUiMotionControls.Scope;
                var wasColor = GUI.color;
                LoadAtlasWindowContext(window);
                _atlasDrawingWindows = true;
                _atlasDrawingClosedWindow = closing;
                AtlasUiMotionControls.PresentationOnly = closing;
                AtlasUiMotionControls.Scope = AtlasGuiWindowId(window.pane);
                // A closing window stays enabled so its controls render normally.
                // Presentation-only mode stops them from acting.
                GUI.enabled = enabled && (closing || receivesInput);
                // Opacity multiplies the existing GUI.color alpha, so an already faded caller
                // fades this window further.
                GUI.color = wasColor * new Color(1f, 1f, 1f, opacity);
                _atlasInsideGuiWindow = true;
                // The drawer sees a rectangle local to the window, with its origin at the window's
                // top-left corner.
                _atlasGuiWindowRect = new Rect(0f, 0f, rect.width, rect.height);
                // A window that does not receive input does not get scroll events.
                bool swallowGlobalInput = Event.current.type == EventType.ScrollWheel && !receivesInput;
                // Setting the event to Ignore hides a scroll wheel from scroll views in windows
                // that do not receive input. The type is restored afterwards, so the next window,
                // or the map below, can still use the same event.
                if (swallowGlobalInput)
                    Event.current.type = EventType.Ignore;
                try
                {
                    DrawAtlasDrawer();
                }
                finally
                {
                    if (swallowGlobalInput) Event.current.type = EventType.ScrollWheel;
                    // A closing window's context is not written back.
                    if (!closing)
                        SaveAtlasWindowContext(window);
                    _atlasInsideGuiWindow = false;
                    _atlasDrawingWindows = wasDrawing;
                    _atlasDrawingClosedWindow = wasClosed;
                    AtlasUiMotionControls.PresentationOnly = wasPresentationOnly;
                    AtlasUiMotionControls.Scope = wasScope;
                    GUI.enabled = wasEnabled;
                    GUI.color = wasColor;
                    // Restore the focused window's context.
                    var topWindow = _atlasWindows.FirstOrDefault(value => value.pane == _atlasFocusedPane);
                    if (topWindow != null) LoadAtlasWindowContext(topWindow);
                    else _atlasPane = AtlasPane.None;
                }
            }, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// GUI window ids are 9300 plus the pane's enum value, so each pane has one stable id that
        /// BringWindowToFront can target.
        /// </summary>
        private static int AtlasGuiWindowId(AtlasPane pane) => 9300 + (int)pane;

        /// <summary>
        /// Returns the first edit pane that is open and has unsaved changes. EditCountry is checked
        /// before EditMemory, and EditMemory before EditWorld. It returns None when none of them
        /// does.
        /// </summary>
        private AtlasPane AtlasDraftOwner()
        {
            if (_draftDirty && IsAtlasWindowOpen(AtlasPane.EditCountry))
                return AtlasPane.EditCountry;
            if (_memoryDirty && IsAtlasWindowOpen(AtlasPane.EditMemory))
                return AtlasPane.EditMemory;
            if (_backgroundDirty && IsAtlasWindowOpen(AtlasPane.EditWorld))
                return AtlasPane.EditWorld;
            return AtlasPane.None;
        }

        /// <summary>
        /// Content of the World pane. It shows a create prompt when no world exists and a directory
        /// when a section tab above zero is chosen. Otherwise it shows summary counts, recent
        /// activity and the collapsible shared background.
        /// </summary>
        private void DrawAtlasWorld()
        {
            var current = World;
            if (current == null)
            {
                AtlasTextLayout.Label("尚未创建世界", _headingStyle);
                GUILayout.Space(8);
                AtlasTextLayout.Label("创建随机修仙世界，观察宗门与修士自行演化。", _mutedStyle);
                GUILayout.Space(18);
                if (AtlasTextLayout.Button("创建世界", _accentButtonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
                    OpenAtlasPane(AtlasPane.NewWorld);
                return;
            }

            // On tab 2 the pane shows a notice and a button that calls ReturnToNow.
            if (_tab == 2)
            {
                AtlasTextLayout.Label("名录显示当前世界。返回当前后可查看对象。", _mutedStyle);
                if (AtlasTextLayout.Button("返回当前世界", _buttonStyle, GUILayout.Height(AtlasControlHeight))) ReturnToNow();
            }

            if (_atlasWorldSection > 0)
            {
                DrawAtlasWorldDirectory(_atlasWorldSection, false);
                return;
            }

            GUILayout.Space(10);
            if (current.novelOrigin != null && !string.IsNullOrWhiteSpace(current.novelOrigin.title))
                AtlasTextLayout.Label($"《{current.novelOrigin.title}》", _headingStyle);
            // The counts fall back to 0 when an array is null, so a partly loaded world still
            // renders.
            AtlasTextLayout.Label($"{LivingCount(current)} 个宗门 · {(current.armies?.Length ?? 0)} 位修士",
                _headingStyle);
            AtlasTextLayout.Label($"{(current.provinces?.Length ?? 0)} 处灵境 · {(current.spiritualTreasures?.Length ?? 0)} 件灵宝",
                _mutedStyle);

            DrawAtlasWorldDivider();
            DrawAtlasWorldActivity(current);
            DrawAtlasWorldDivider();
            if (AtlasTextLayout.Button(_atlasWorldBackgroundExpanded ? "世界背景  ▲" : "世界背景  ▼",
                _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                _atlasWorldBackgroundExpanded = !_atlasWorldBackgroundExpanded;
            if (_atlasWorldBackgroundExpanded)
            {
                AtlasTextLayout.Label(string.IsNullOrWhiteSpace(current.sharedBackground)
                    ? "尚未设置世界背景。" : current.sharedBackground, _bodyStyle);
                GUILayout.Space(8);
                // The save result and the editor's scroll are reset before the edit pane opens, so
                // a message from an earlier save is not shown.
                if (AtlasTextLayout.Button("编辑世界背景", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
                {
                    _atlasWorldSaveResult = "";
                    _atlasWorldEditorScroll = Vector2.zero;
                    BeginAtlasEdit(AtlasPane.EditWorld);
                }
                AtlasTextLayout.Label($"地图种子 {current.seed}", _mutedStyle);
            }
        }

        /// <summary>
        /// Editor for the shared world background. The text lives in _backgroundDraft, and a save
        /// is allowed only when the bridge is running, the world is paused, nothing else is pending
        /// and the draft is dirty.
        /// </summary>
        private void DrawAtlasEditWorld()
        {
            var current = World;
            if (current == null)
            {
                AtlasTextLayout.Label("当前没有可编辑的世界。", _bodyStyle);
                if (AtlasTextLayout.Button("返回世界", _buttonStyle, GUILayout.Height(39f)))
                    CloseAtlasPane();
                return;
            }
            bool pending = HasPending(PendingKind.Background);
            // This is the frame after a pending background save clears. The result reads as saved
            // when the draft is clean. Otherwise it shows _localMessage when that starts with or
            // equals one of two known messages, and a generic unsaved notice when it does not.
            if (_atlasWorldAwaitingSave && !pending)
            {
                _atlasWorldAwaitingSave = false;
                _atlasWorldSaveResult = !_backgroundDirty ? "世界背景已保存。"
                    : !string.IsNullOrEmpty(_localMessage)
                        && (_localMessage.StartsWith("操作未保存，草稿已保留：")
                            || _localMessage == "先前版本已保存，后续修改仍在草稿中。")
                    ? _localMessage : "仍有未保存的修改，请保存当前草稿。";
            }
            AtlasTextLayout.Label("共享世界背景", _headingStyle);
            AtlasTextLayout.Label("记录这片天地的共同背景与设定。", _mutedStyle);
            if (_tab == 2 && _historyFrame != null)
                AtlasTextLayout.Label("正在编辑当前世界，不会修改历史记录。", _mutedStyle);
            GUILayout.Space(10);
            // The editor height follows the drawer height and is kept within 130..290. A 500-high
            // drawer gives 500-285, or 215.
            float editorHeight = Mathf.Clamp(AtlasDrawerRect.height - 285f, 130f, 290f);
            float editorWidth = Mathf.Max(80f, AtlasDrawerRect.width - 56f);
            // An extra newline is measured so the text area grows one line before the text reaches
            // its bottom.
            float needed = _textAreaStyle.CalcHeight(new GUIContent((_backgroundDraft ?? "") + "\n"), editorWidth);
            _atlasWorldEditorScroll = GUILayout.BeginScrollView(_atlasWorldEditorScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(editorHeight));
            GUI.SetNextControlName("AtlasWorldBackground");
            string contents = GUILayout.TextArea(_backgroundDraft ?? "", _textAreaStyle,
                GUILayout.MinHeight(Mathf.Max(editorHeight - 4f, needed)), GUILayout.Width(editorWidth));
            // Any edit marks the draft dirty, bumps its revision and clears the last save result.
            bool changed = contents != _backgroundDraft;
            if (changed)
            {
                _backgroundDraft = contents;
                _backgroundDirty = true;
                _backgroundRevision++;
                _atlasWorldSaveResult = "";
            }
            // When the focused editor changes or a key is pressed, the scroll view follows the
            // caret. If the caret is above the view, the view scrolls up to caret minus 4. If the
            // caret line is below it, the view scrolls so that line and 8 pixels of padding fit at
            // the bottom.
            if (GUI.GetNameOfFocusedControl() == "AtlasWorldBackground"
                && (changed || Event.current.rawType == EventType.KeyDown))
                if (GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl)
                    is TextEditor editor)
                {
                    var outer = GUILayoutUtility.GetLastRect();
                    float y = _textAreaStyle.GetCursorPixelPosition(outer, new GUIContent(contents),
                        Mathf.Clamp(editor.cursorIndex, 0, contents.Length)).y;
                    float height = Mathf.Max(_textAreaStyle.lineHeight, 20f) + 8f;
                    if (y < _atlasWorldEditorScroll.y + 4f)
                        _atlasWorldEditorScroll.y = Mathf.Max(0f, y - 4f);
                    else if (y + height > _atlasWorldEditorScroll.y + editorHeight)
                        _atlasWorldEditorScroll.y = y + height - editorHeight;
                }
            GUILayout.EndScrollView();
            bool bridgeAvailable = _bridge != null && _bridge.Running && _snapshot != null;
            bool simulationBusy = _snapshot != null && _snapshot.busy;
            bool actionPending = _pendingEdits.Count > 0 || !string.IsNullOrEmpty(_interventionRequestId);
            // The status messages are checked in priority order, and the first true condition
            // decides: no bridge, a pending save, a busy simulation, an unpaused world, another
            // pending action, the last save result, then the dirty or clean state.
            string status = !bridgeAvailable ? "模拟服务未连接，草稿仍保留在此处。"
                : pending ? "正在保存；继续输入的修改会保留为新草稿。"
                : simulationBusy ? "当前推演完成后可保存，草稿已保留。"
                : !current.isPaused ? "请暂停世界后保存，草稿已保留。"
                : actionPending ? "正在处理其他操作，请稍后保存。"
                : !string.IsNullOrEmpty(_atlasWorldSaveResult) ? _atlasWorldSaveResult
                : _backgroundDirty ? "尚未保存 · 世界已暂停" : "世界已暂停 · 可以编辑";
            GUILayout.Space(8);
            AtlasTextLayout.Label(status, _mutedStyle);
            bool wasEnabled = GUI.enabled;
            // The pause button appears only while the world runs, and it is disabled while the
            // bridge is down or a save is pending.
            if (!current.isPaused)
            {
                GUI.enabled = wasEnabled && bridgeAvailable && !pending;
                if (AtlasTextLayout.Button("暂停世界", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                    Send("pause");
                GUI.enabled = wasEnabled;
            }
            GUILayout.Space(AtlasWindowGap);
            GUILayout.BeginHorizontal();
            // Cancel or back is locked during a save so the pane cannot close under a pending
            // request.
            GUI.enabled = wasEnabled && !pending;
            if (AtlasTextLayout.Button(_backgroundDirty ? "取消" : "返回概览", _buttonStyle,
                GUILayout.Height(39f))) CloseAtlasPane();
            GUI.enabled = wasEnabled && bridgeAvailable && current.isPaused && !simulationBusy
                && !actionPending && _backgroundDirty;
            if (AtlasTextLayout.Button(pending ? "保存中…" : "保存修改", _accentButtonStyle,
                GUILayout.Height(39f)))
            {
                _atlasWorldSaveResult = "";
                SaveBackground();
                // SaveBackground may finish or refuse at once. In that case nothing is pending and
                // its _localMessage becomes the result straight away.
                _atlasWorldAwaitingSave = HasPending(PendingKind.Background);
                if (!_atlasWorldAwaitingSave) _atlasWorldSaveResult = _localMessage;
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws a 1-pixel rule with 8 pixels of space above and below. The rectangle is reserved
        /// on every event, so layout stays the same even though the rule is painted only on
        /// Repaint.
        /// </summary>
        private void DrawAtlasWorldDivider()
        {
            GUILayout.Space(8);
            Rect rule = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint) DrawPanel(rule, AtlasSoft);
            GUILayout.Space(8);
        }

        /// <summary>
        /// Draws a fixed tab strip above the World pane, or above the sect tabs of a selected
        /// country in a cultivation world off tab 2. It then shrinks body by the strip height. It
        /// also records the width available to directory rows, which is the body width minus the
        /// vertical scrollbar.
        /// </summary>
        private void DrawAtlasPinnedTabs(ref Rect body)
        {
            _atlasDirectoryAvailableWidth = Mathf.Max(1f, body.width - GUI.skin.verticalScrollbar.fixedWidth
                - GUI.skin.verticalScrollbar.margin.left);
            bool worldTabs = _atlasPane == AtlasPane.World && World != null;
            bool cultivationTabs = _atlasPane == AtlasPane.Country && World != null
                && World.isCultivation && _tab != 2 && SelectedCountry() != null;
            if (!worldTabs && !cultivationTabs) return;
            // The base strip is 36 high. A directory section adds 42 for its controls, and section
            // 2 adds another 36, so section 2 gives 114.
            float tabHeight = 36f + (worldTabs && _atlasWorldSection > 0 ? 42f
                + (_atlasWorldSection == 2 ? 36f : 0f) : 0f);
            GUILayout.BeginArea(new Rect(body.x, body.y, body.width, tabHeight));
            if (worldTabs)
            {
                DrawAtlasWorldTabs();
                if (_atlasWorldSection > 0) DrawAtlasWorldDirectoryControls(_atlasWorldSection);
            }
            else DrawCultivationSectTabs();
            GUILayout.EndArea();
            body.y += tabHeight;
            // The remaining body keeps a height of at least 20, even when the strip is taller than
            // the body.
            body.height = Mathf.Max(20f, body.height - tabHeight);
        }

        /// <summary>
        /// Draws the world section tabs. The search text, page number and deceased filter are reset
        /// when a different world is loaded, and clicking a tab clears the search, page and drawer
        /// scroll.
        /// </summary>
        private void DrawAtlasWorldTabs()
        {
            if (_atlasCatalogWorldId != World.worldId)
            {
                _atlasCatalogWorldId = World.worldId;
                _atlasSearch = "";
                _atlasWorldDirectoryPage = 0;
                _atlasWorldDeceased = false;
            }
            GUILayout.BeginHorizontal();
            for (int i = 0; i < AtlasWorldTabs.Length; i++)
                if (AtlasTextLayout.Button(AtlasWorldTabs[i], _atlasWorldSection == i
                    ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                {
                    _atlasWorldSection = i;
                    _atlasSearch = "";
                    _atlasWorldDirectoryPage = 0;
                    _atlasDrawerScroll = Vector2.zero;
                }
            GUILayout.EndHorizontal();
        }
    }
}
