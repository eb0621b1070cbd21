/*
 * Draws the atlas memory editor, its memory cards and their shortened previews, and builds the
 * cached GUI styles these use. It also animates atlas windows and navigation menus as they open
 * and close. The memory form edits the shared draft fields. Each text or toggle change sets the
 * dirty flag and bumps a revision counter, and the new-draft prompt compares against that counter.
 * Window and menu motion each keep a dictionary of opening transitions plus a list of closing
 * ones. Reopening an item that is still closing takes over its current alpha and offset, so the
 * motion continues instead of restarting. Navigation motion is synced lazily from the
 * AtlasMenuMotionVisible getter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Action = System.Action;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame
    {
        private void DrawAtlasMemoryForm(bool pending, bool busy, bool paused, float width)
        {
            // Keeps the caller's GUI.enabled so each later change can restore it rather than
            // forcing controls on.
            bool enabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(_selectedMemory == null ? "新增记忆" : "编辑所选记忆", _headingStyle);
            GUILayout.FlexibleSpace();
            if (_memoryDirty) AtlasTextLayout.Label("未保存", _mutedStyle, GUILayout.Width(52), GUILayout.Height(28));
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            // The text area and toggle lock only while a save is pending, so the draft cannot
            // change after it is sent. They stay editable while the simulation is busy or running.
            GUI.enabled = enabled && !pending;
            GUI.SetNextControlName("AtlasMemoryText");
            string edited = GUILayout.TextArea(_memoryText ?? "", _textAreaStyle, GUILayout.Height(166), GUILayout.ExpandWidth(true));
            // Any edit marks the draft dirty, bumps the revision that RequestAtlasNewMemoryDraft
            // records, and clears the last save result so an outdated message stops showing.
            if (edited != _memoryText) { _memoryText = edited; _memoryDirty = true; _memoryRevision++; _atlasMemoryResult = null; }
            GUILayout.Space(7);
            bool enabledNow = AtlasTextLayout.Toggle(_memoryEnabled, "启用此记忆", AtlasUiArtwork.PrepareToggle(_atlasLayerToggleStyle, _memoryEnabled), GUILayout.Height(34));
            if (enabledNow != _memoryEnabled) { _memoryEnabled = enabledNow; _memoryDirty = true; _memoryRevision++; _atlasMemoryResult = null; }
            GUI.enabled = enabled;
            // Counts text elements after trimming, so a character stored as a surrogate pair
            // counts as 1. Whitespace-only text counts 0, which makes ready false.
            int length = new StringInfo((_memoryText ?? "").Trim()).LengthInTextElements;
            bool ready = length > 0 && length <= 100;
            AtlasTextLayout.Label(length + " / 100 字" + (length > 100 ? " · 超出字数上限" : ""), length > 100 ? _atlasMemoryErrorStyle : _mutedStyle);
            // The first matching condition wins, in this order: pending, busy, not paused, last
            // save result, empty text, unsaved changes, then the default hint.
            string message = pending ? "等待保存结果，草稿保留中。" : busy ? "当前推演尚未结束，可先编辑草稿。" : !paused ? "保存前请先暂停演化。" : !string.IsNullOrEmpty(_atlasMemoryResult) ? _atlasMemoryResult : length == 0 ? "请输入 1–100 字的记忆内容。" : _memoryDirty ? "正文和启用状态将在保存后生效。" : "记录宗门经历，可编辑正文和启用状态。";
            // Only a stored result that begins with this prefix is drawn in the error style.
            AtlasTextLayout.Label(message, message.StartsWith("操作未保存") ? _atlasMemoryErrorStyle : _mutedStyle);
            GUILayout.Space(10);
            // Saving and deleting both require the evolution to be paused, with no turn in
            // progress and no memory request pending.
            bool canSave = enabled && !pending && !busy && paused;
            // Below 400 px of width the three buttons stack vertically instead of sharing one row.
            bool compact = width < 400;
            if (!compact) GUILayout.BeginHorizontal();
            GUI.enabled = canSave && _selectedMemory != null;
            // Deleting only raises _atlasDeleteMemoryPrompt; nothing is removed here. Clearing
            // focus stops the text area from holding keyboard input.
            if (AtlasTextLayout.Button("删除所选记忆", _atlasMemoryDangerStyle, GUILayout.Height(42))) { GUI.FocusControl(null); _atlasDeleteMemoryPrompt = true; }
            GUILayout.Space(6);
            GUI.enabled = enabled && !pending;
            if (AtlasTextLayout.Button("返回宗门", _buttonStyle, GUILayout.Height(42))) CloseAtlasPane();
            GUILayout.Space(6);
            // A new memory can be saved as soon as its text is 1–100 elements long. An existing
            // memory also needs unsaved changes. For example, a selected, unchanged 20-element
            // memory leaves Save disabled.
            GUI.enabled = canSave && ready && (_memoryDirty || _selectedMemory == null);
            // The awaiting-reply flag is read back from HasPending, so it stays false when
            // SaveMemory queued no request.
            if (AtlasTextLayout.Button(pending ? "正在保存…" : "保存记忆", _accentButtonStyle, GUILayout.Height(42))) { GUI.FocusControl(null); _atlasMemoryResult = null; SaveMemory(_selectedMemory == null); _atlasMemoryAwaitingReply = HasPending(PendingKind.Memory); }
            GUI.enabled = enabled;
            if (!compact) GUILayout.EndHorizontal();
            // Shown only while running and with no save pending; it sends the pause command
            // instead of saving.
            if (!paused && !pending && AtlasTextLayout.Button("暂停演化以保存", _buttonStyle, GUILayout.Height(36))) Send("pause");
        }
        /// <summary>
        /// Opens or focuses the memory editor pane, optionally loading the given memory into the
        /// draft.
        /// </summary>
        private void OpenAtlasMemoryEditor(CountryMemoryData memory)
        {
            BeginAtlasEdit(AtlasPane.EditMemory);
            // BeginAtlasEdit may leave another pane active; in that case nothing else changes.
            if (_atlasPane != AtlasPane.EditMemory) return;
            // Any open discard prompt is dismissed on entry.
            _atlasMemoryNewDraftRevision = -1;
            // A memory is loaded only when the draft is clean and no save is pending, so opening
            // the editor never overwrites unsaved text.
            if (!_memoryDirty && memory != null && !HasPending(PendingKind.Memory)) SelectMemory(memory);
        }

        /// <summary>
        /// Starts a blank draft, or asks first when the current draft has unsaved changes.
        /// </summary>
        private void RequestAtlasNewMemoryDraft()
        {
            // Does nothing while a memory save is awaiting its reply.
            if (HasPending(PendingKind.Memory)) return;
            GUI.FocusControl(null);
            _atlasMemoryResult = null;
            // A dirty draft is kept. The current revision is stored to show the discard prompt,
            // and -1 means no prompt.
            if (_memoryDirty) _atlasMemoryNewDraftRevision = _memoryRevision;
            else ResetMemoryDraft();
        }

        /// <summary>
        /// Confirms discarding unsaved edits before starting a new memory.
        /// </summary>
        private void DrawAtlasMemoryNewDraftPrompt(bool pending)
        {
            AtlasTextLayout.Label("新增前要放弃当前未保存的修改吗？", _bodyStyle);
            GUILayout.BeginHorizontal();
            // Keeping the draft only clears the prompt marker; the text, the dirty flag and the
            // revision stay as they were.
            if (AtlasTextLayout.Button("继续编辑", _buttonStyle, GUILayout.Height(38))) _atlasMemoryNewDraftRevision = -1;
            bool enabled = GUI.enabled;
            // Discarding is disabled while a save is pending, so the draft being saved is not
            // reset under it.
            GUI.enabled = enabled && !pending;
            if (AtlasTextLayout.Button("放弃并新增", _accentButtonStyle, GUILayout.Height(38))) { _atlasMemoryNewDraftRevision = -1; ResetMemoryDraft(); GUI.FocusControl(null); }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            GUILayout.Space(AtlasWindowGap);
        }

        /// <summary>
        /// Draws one memory card with a border, a month header, an enabled tag and text. It returns
        /// true when the card is clicked.
        /// </summary>
        private bool DrawAtlasMemoryCard(CountryMemoryData memory, bool selected, bool fullText)
        {
            // Line breaks become spaces, so both the preview and the tooltip show one paragraph.
            string label = (memory.text ?? "").Replace('\r', ' ').Replace('\n', ' ');
            // A collapsed card is two lines of preview text tall at the canvas card width, plus 38
            // px for the header row and bottom margin.
            float twoLineCardHeight = _atlasMemoryPreviewStyle.CalcHeight(new GUIContent("记忆\n记忆"), AtlasChronicleCanvasCardWidth);
            // A full-text card is sized by _atlasMemoryCardStyle, whose 32 px top padding reserves
            // the header row.
            var rect = fullText ? GUILayoutUtility.GetRect(new GUIContent(label), _atlasMemoryCardStyle, GUILayout.ExpandWidth(true)) : GUILayoutUtility.GetRect(0, twoLineCardHeight + 38, GUILayout.ExpandWidth(true));
            // The text area is whatever remains below the 38 px header and margin allowance.
            float textHeight = rect.height - 38;
            Color border = selected ? AtlasGreen : AtlasSoft;
            // Four 1 px strips form the border; the fill is then inset by 1 px on each side.
            DrawPanel(new Rect(rect.x, rect.y, rect.width, 1), border);
            DrawPanel(new Rect(rect.x, rect.yMax - 1, rect.width, 1), border);
            DrawPanel(new Rect(rect.x, rect.y, 1, rect.height), border);
            DrawPanel(new Rect(rect.xMax - 1, rect.y, 1, rect.height), border);
            DrawPanel(new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2), AtlasPanelFill(selected ? new Color32(221, 232, 211, 255) : new Color32(239, 230, 207, 255)));
            // A selected card also gets a 3 px stripe on its left edge in the border colour.
            if (selected) DrawPanel(new Rect(rect.x + 1, rect.y + 1, 3, rect.height - 2), border);
            // An invisible button covers the whole card, and its tooltip holds the full text.
            bool pressed = AtlasText.Button(rect, new GUIContent("", label), GUIStyle.none);
            AtlasText.Label(new Rect(rect.x + 12, rect.y + 6, rect.width - 100, 24), "第 " + memory.createdAtMonth + " 月", _atlasMemoryMetaStyle);
            // The status tag is right-aligned in a 68 px box that starts 77 px from the right
            // edge.
            AtlasText.Label(new Rect(rect.xMax - 77, rect.y + 6, 68, 24), memory.enabled ? "已启用" : "未启用", memory.enabled ? _atlasMemoryEnabledStyle : _atlasMemoryMetaStyle);
            string text = fullText ? label : AtlasMemoryPreview(label, rect.width - 24, textHeight);
            AtlasText.Label(new Rect(rect.x + 12, rect.y + 32, rect.width - 24, textHeight), text, _atlasMemoryPreviewStyle);
            return pressed;
        }
        /// <summary>
        /// Returns the text unchanged when it fits or the width is not positive. Otherwise a binary
        /// search finds the longest prefix that still fits with "…" appended.
        /// </summary>
        private string AtlasMemoryPreview(string text, float width, float height)
        {
            if (width <= 0 || _atlasMemoryPreviewStyle.CalcHeight(new GUIContent(text), width) <= height) return text;
            int low = 0, high = text.Length;
            while (low < high)
            {
                // Rounding the midpoint up keeps the loop moving. For length 10: mid 5; if it
                // fits, low becomes 5, otherwise high becomes 4.
                int midpoint = (low + high + 1) / 2;
                if (_atlasMemoryPreviewStyle.CalcHeight(new GUIContent(text.Substring(0, midpoint) + "…"), width) <= height) low = midpoint;
                else high = midpoint - 1;
            }
            // Steps back one char when the cut would end on a high surrogate, so no half pair is
            // shown before the ellipsis. At low 0 only "…" remains.
            if (low > 0 && char.IsHighSurrogate(text[low - 1])) low--;
            return text.Substring(0, low) + "…";
        }
        /// <summary>
        /// Treats a null list as empty and drops null entries. It orders newest month first, and
        /// memories from the same month keep their stored order.
        /// </summary>
        private static CountryMemoryData[] AtlasOrderedMemories(CountryData country)
        {
            return (country.memories ?? new CountryMemoryData[0]).Where(m => m != null).OrderByDescending(m => m.createdAtMonth).ToArray();
        }
        /// <summary>
        /// Rebuilds the memory styles only when _bodyStyle is a different instance than the one
        /// they were last built from.
        /// </summary>
        private void EnsureAtlasMemoryStyles()
        {
            if (_atlasMemoryStyleSource == _bodyStyle) return;
            _atlasMemoryStyleSource = _bodyStyle;
            _atlasMemoryPreviewStyle = new GUIStyle(_bodyStyle) { fontSize = AtlasHeadingFontSize, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Clip, richText = false };
            // The 32 px extra top padding matches the y+32 text offset in DrawAtlasMemoryCard, so
            // full-text heights include the header row.
            _atlasMemoryCardStyle = new GUIStyle(_atlasMemoryPreviewStyle) { padding = new RectOffset(12, 12, 32 + _atlasMemoryPreviewStyle.padding.top, 6 + _atlasMemoryPreviewStyle.padding.bottom) };
            _atlasMemoryMetaStyle = new GUIStyle(_mutedStyle) { fontSize = 16, wordWrap = false, clipping = TextClipping.Clip, richText = false };
            _atlasMemoryEnabledStyle = new GUIStyle(_atlasMemoryMetaStyle);
            AtlasUiArtwork.SetLabelTextColor(_atlasMemoryEnabledStyle, AtlasGreen);
            _atlasMemoryDangerStyle = new GUIStyle(_buttonStyle);
            _atlasMemoryDangerStyle.normal.textColor = AtlasWar; _atlasMemoryDangerStyle.hover.textColor = AtlasWar;
            _atlasMemoryErrorStyle = new GUIStyle(_mutedStyle);
            AtlasUiArtwork.SetLabelTextColor(_atlasMemoryErrorStyle, AtlasWar);
        }
        /// <summary>
        /// Starts a pane's opening motion, by default fully transparent and 5 px lower. A closing
        /// copy of the same pane hands over its alpha and on-screen y, measured against the new
        /// rect, and is removed.
        /// </summary>
        private void BeginAtlasWindowMotion(AtlasPane pane)
        {
            float alpha = 0;
            float offset = 5;
            for (int i = _atlasClosingWindows.Count - 1; i >= 0; i--)
                if (_atlasClosingWindows[i].window.pane == pane)
                {
                    alpha = _atlasClosingWindows[i].transition.Alpha;
                    offset = _atlasClosingWindows[i].rect.y + _atlasClosingWindows[i].transition.Offset - AtlasWindowRect(pane).y;
                    _atlasClosingWindows.RemoveAt(i);
                }
            _atlasWindowMotion[pane] = new AtlasUiTransition
            {
                started = Time.unscaledTime, fromAlpha = alpha, fromOffset = offset
            };
        }
        /// <summary>
        /// A pane with no motion entry is fully opaque.
        /// </summary>
        private float AtlasWindowOpacity(AtlasPane pane) { return _atlasWindowMotion.TryGetValue(pane, out var transition) ? transition.Alpha : 1; }
        /// <summary>
        /// Shifts the rect by the current open offset.
        /// </summary>
        private Rect ApplyAtlasWindowMotion(AtlasPane pane, Rect rect)
        {
            if (!_atlasWindowMotion.TryGetValue(pane, out var transition)) return rect;
            // When a drag starts mid-animation, the offset is written into the saved position and
            // the motion dropped, so the window does not jump under the cursor.
            if (_atlasDraggingPane == pane)
            {
                rect.y += transition.Offset; _atlasWindowPositions[pane] = rect.position; _atlasWindowMotion.Remove(pane);
                return rect;
            }
            rect.y += transition.Offset;
            return rect;
        }
        /// <summary>
        /// Moves a visible window into the closing list, starting from its current opacity and
        /// rect.
        /// </summary>
        private void BeginAtlasWindowClose(AtlasWindowState window)
        {
            if (window == null) return;
            // Releases the pane's motion-control scope before the window leaves.
            AtlasUiMotionControls.ReleaseScope(AtlasGuiWindowId(window.pane));
            if (AtlasWindowVisible(window.pane))
            {
                // Any earlier closing copy of the same pane is replaced, so at most one entry per
                // pane exists.
                _atlasClosingWindows.RemoveAll(value => value.window.pane == window.pane);
                _atlasClosingWindows.Add(new AtlasClosingWindow
                {
                    window = window, rect = AtlasWindowRect(window.pane), transition = new AtlasUiTransition { started = Time.unscaledTime, fromAlpha = AtlasWindowOpacity(window.pane), closing = true }
                });
            }
            // The opening motion is removed even when the window was not visible.
            _atlasWindowMotion.Remove(window.pane);
        }
        /// <summary>
        /// Drops every window and menu animation, closes the open menu and resets the observed-menu
        /// tracking together.
        /// </summary>
        private void ResetAtlasUiMotion()
        {
            _atlasWindowMotion.Clear(); _atlasClosingWindows.Clear(); _atlasNavigationMotion.Clear(); _atlasClosingMenus.Clear();
            _atlasObservedMenu = AtlasMenu.None; _atlasObservedMenuPaired = false; _atlasMenu = AtlasMenu.None; _atlasLayersFromMore = false;
            _atlasNavigationDragging = AtlasMenu.None; _atlasDrawingClosedWindow = false; AtlasUiMotionControls.Clear();
        }
        private bool DrawAtlasMotionButton(Rect rect, string text, bool highlighted = false)
        {
            return AtlasText.Button(rect, text, highlighted ? _accentButtonStyle : _buttonStyle);
        }
        /// <summary>
        /// Reading this property has a side effect: it syncs navigation motion before reporting
        /// whether a menu is open or still closing.
        /// </summary>
        private bool AtlasMenuMotionVisible
        {
            get
            {
                SyncAtlasNavigationMotion();
                return _atlasMenu != AtlasMenu.None || _atlasClosingMenus.Count > 0;
            }
        }
        /// <summary>
        /// Runs only when the open menu or its pairing changed since the last observed state. Every
        /// tracked menu except the new root, and Layers when paired, switches to a closing
        /// animation from its current alpha and shifted rect.
        /// </summary>
        private void SyncAtlasNavigationMotion()
        {
            bool paired = AtlasNavigationHasPairedMenus;
            if (_atlasObservedMenu != _atlasMenu || _atlasObservedMenuPaired != paired)
            {
                AtlasMenu root = AtlasNavigationRoot;
                foreach (var state in _atlasNavigationMotion)
                {
                    if (state.Key != root && (!paired || state.Key != AtlasMenu.Layers))
                    {
                        // Menu motion scopes are numbered 9500 plus the menu value.
                        AtlasUiMotionControls.ReleaseScope(9500 + (int)state.Value.menu);
                        AtlasNavigationMotion closing = new AtlasNavigationMotion { menu = state.Value.menu, child = state.Value.child, rect = ApplyAtlasNavigationMotion(state.Value.menu, state.Value.rect), transition = new AtlasUiTransition { started = Time.unscaledTime, fromAlpha = state.Value.transition.Alpha, closing = true } };
                        _atlasClosingMenus.RemoveAll(value => value.menu == state.Value.menu);
                        _atlasClosingMenus.Add(closing);
                    }
                }
                // Stale keys are gathered first because the dictionary cannot be changed while it
                // is being enumerated.
                var stale = new List<AtlasMenu>();
                foreach (var state in _atlasNavigationMotion)
                    if (state.Key != root && (!paired || state.Key != AtlasMenu.Layers)) stale.Add(state.Key);
                foreach (AtlasMenu menu in stale) _atlasNavigationMotion.Remove(menu);
                _atlasObservedMenu = _atlasMenu; _atlasObservedMenuPaired = paired;
                // The root, and Layers when paired, then start or keep their opening motion;
                // existing entries only get a new rect.
                if (root != AtlasMenu.None)
                {
                    Rect rootRect = AtlasNavigationBaseRootRect();
                    BeginAtlasNavigationMotion(root, false, rootRect);
                    if (paired)
                        BeginAtlasNavigationMotion(AtlasMenu.Layers, true, AtlasNavigationLayersRect(rootRect));
                }
            }
            // Closing menus are pruned on every call once their progress reaches 1.
            _atlasClosingMenus.RemoveAll(value => value.transition.Progress >= 1);
        }
        /// <summary>
        /// An existing motion keeps its transition and only updates child and rect. A new one
        /// resumes from any matching closing entry, like BeginAtlasWindowMotion.
        /// </summary>
        private void BeginAtlasNavigationMotion(AtlasMenu menu, bool child, Rect rect)
        {
            if (_atlasNavigationMotion.TryGetValue(menu, out AtlasNavigationMotion motion)) { motion.child = child; motion.rect = rect; return; }
            float alpha = 0; float offset = 5;
            for (int i = _atlasClosingMenus.Count - 1; i >= 0; i--)
                if (_atlasClosingMenus[i].menu == menu) { alpha = _atlasClosingMenus[i].transition.Alpha; offset = _atlasClosingMenus[i].rect.y + _atlasClosingMenus[i].transition.Offset - rect.y; _atlasClosingMenus.RemoveAt(i); }
            _atlasNavigationMotion[menu] = new AtlasNavigationMotion { menu = menu, child = child, rect = rect, transition = new AtlasUiTransition { started = Time.unscaledTime, fromAlpha = alpha, fromOffset = offset } };
        }
        private Rect ApplyAtlasNavigationMotion(AtlasMenu menu, Rect rect)
        {
            if (_atlasNavigationMotion.TryGetValue(menu, out var motion)) rect.y += motion.transition.Offset;
            return rect;
        }
        /// <summary>
        /// Stores the root menu's position and backdates each transition's start by
        /// AtlasUiOpenSeconds at full opacity, so its elapsed time already equals that open
        /// duration.
        /// </summary>
        private void SettleAtlasNavigationMotion()
        {
            AtlasMenu root = AtlasNavigationRoot;
            Rect rootRect = AtlasNavigationRootRect();
            _atlasNavigationPositions[root] = rootRect.position;
            foreach (var motion in _atlasNavigationMotion.Values)
                motion.transition = new AtlasUiTransition { started = Time.unscaledTime - AtlasUiOpenSeconds, fromAlpha = 1 };
        }
        /// <summary>
        /// Layers pairs beside More only when it was opened from More and the atlas is at least 620
        /// px wide. In that case More becomes the root.
        /// </summary>
        private bool AtlasNavigationHasPairedMenus { get { return _atlasMenu == AtlasMenu.Layers && _atlasLayersFromMore && _atlasWidth >= 620f; } }
        private AtlasMenu AtlasNavigationRoot { get { return AtlasNavigationHasPairedMenus ? AtlasMenu.More : _atlasMenu; } }
        /// <summary>
        /// True while any edit window is open, any draft is dirty or any edit request is pending.
        /// The technique case also requires the same world, the Country window on section 5 and the
        /// same sect selected.
        /// </summary>
        private bool AtlasNavigationEditing
        {
            get
            {
                if (IsAtlasWindowOpen(AtlasPane.MapEdit) || !string.IsNullOrEmpty(_mapEditRequestId) || IsAtlasWindowOpen(AtlasPane.EditCountry) || IsAtlasWindowOpen(AtlasPane.EditMemory) || IsAtlasWindowOpen(AtlasPane.EditWorld) || IsAtlasWindowOpen(AtlasPane.Intervene) || IsAtlasWindowOpen(AtlasPane.Cultivation) || (_techniqueEditing && _techniqueWorldId == World?.worldId && IsAtlasWindowOpen(AtlasPane.Country) && _atlasSection == 5 && SelectedCountry()?.id == _techniqueSectId)) return true;
                return _draftDirty || _memoryDirty || _backgroundDirty || HasPending(PendingKind.Country) || HasPending(PendingKind.Memory) || HasPending(PendingKind.Background) || HasPending(PendingKind.ReplaceWorld) || !string.IsNullOrEmpty(_interventionRequestId) || !string.IsNullOrEmpty(_cultRequest);
            }
        }
        /// <summary>
        /// Advancing requires a loaded map, a world, a running bridge and an idle snapshot (or
        /// none). Nothing may be under edit, and the history frame on tab 2 must be clear.
        /// </summary>
        private bool AtlasNavigationCanAdvance
        {
            get
            {
                return !AtlasMapIsLoading && World != null && _bridge?.Running == true && (_snapshot == null || !_snapshot.busy) && !AtlasNavigationEditing && (_tab != 2 || _historyFrame == null);
            }
        }
        /// <summary>
        /// Builds the navigation styles once; the null check on the first style is the cache test,
        /// and they are not rebuilt later.
        /// </summary>
        private void EnsureAtlasNavigationStyles()
        {
            if (_atlasNavigationButton != null) return;
            _atlasNavigationButton = new GUIStyle(_buttonStyle) { fontSize = 16, padding = new RectOffset(4, 4, 2, 2), wordWrap = false };
            _atlasNavigationAccent = new GUIStyle(_atlasSelectedButtonStyle) { fontSize = 16, padding = new RectOffset(4, 4, 2, 2), wordWrap = false };
            _atlasNavigationQuietButton = new GUIStyle(_atlasNavigationButton);
            // The quiet button has a clear background at rest and the selected-tab image on hover
            // and focus.
            _atlasNavigationQuietButton.normal.background = AtlasClearControlBackground(_atlasNavigationButton).normal.background;
            _atlasNavigationQuietButton.hover.background = AtlasUiArtwork.SelectedTab;
            _atlasNavigationQuietButton.focused.background = AtlasUiArtwork.SelectedTab;
            _atlasNavigationRow = new GUIStyle(_buttonStyle) { fontSize = 16, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 8, 4, 4), wordWrap = false, clipping = TextClipping.Clip };
            _atlasNavigationSelectedRow = new GUIStyle(_atlasNavigationRow);
            AtlasUiArtwork.BindSelected(_atlasNavigationSelectedRow, AtlasInk, Accent);
            _atlasNavigationSmall = new GUIStyle(_mutedStyle) { fontSize = AtlasMutedFontSize, wordWrap = true, padding = new RectOffset() };
            _atlasNavigationToggle = new GUIStyle(_atlasLayerToggleStyle) { font = _font, fontSize = 16 };
            _atlasMapDisplayToggle = new GUIStyle(GUIStyle.none) { font = _font, fontSize = 16, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(24, 0, 0, 0), margin = new RectOffset(), wordWrap = false, fixedHeight = 0, clipping = TextClipping.Clip };
            AtlasUiArtwork.SetLabelTextColor(_atlasMapDisplayToggle, AtlasInk);
            _atlasMapDisplayLabel = new GUIStyle(_bodyStyle) { padding = new RectOffset(52, 0, 0, 0), margin = new RectOffset(), wordWrap = false, clipping = TextClipping.Clip };
            _atlasMapDisplaySection = new GUIStyle(_atlasNavigationSmall) { margin = new RectOffset(), wordWrap = false };
            _atlasMapDisplayOption = new GUIStyle(_atlasNavigationButton) { margin = new RectOffset() };
            _atlasMapDisplaySelectedOption = new GUIStyle(_atlasNavigationAccent) { margin = new RectOffset() };
        }
    }
}
