/*
 * Draws the atlas interface around the map: the header, the floating drawer that sends each open
 * pane to its own drawer, the wallpaper-mode view with its desktop date badge, and the country
 * editor form. The drawer reads `_atlasPane` to pick one pane drawer per frame. The country editor
 * edits the shared `_draft` fields and tracks a pending save across frames through
 * `_atlasCountryWasSaving` and `_countryRevision`, so save feedback is worked out on the frame the
 * save stops being pending. Desktop-host calls and the wallpaper settings file are wrapped in
 * try/catch, and failures end up in `_localMessage` or the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Hit-tests a map-space point against every atlas overlay so map input can be ignored
        /// under UI; while a pane or the log is dragged, or a modal is open, every point counts as
        /// overlay.
        /// </summary>
        private bool IsAtlasOverlayAt(Vector2 point)
        {
            // The point is scaled into UI space only after the inactive check, because all the
            // rects below are in UI coordinates.
            if (!_atlasUiActive) return false; point *= _atlasMapToUi;
            if (_atlasDraggingPane != AtlasPane.None || AtlasLogWindowIsDragging || AtlasActiveModal != AtlasModal.None) return true;
            if (_tab == 2 && AtlasHeaderRect.Contains(point)) return true;
            if (AtlasEventBulletinVisible && AtlasEventBulletinRect.Contains(point)) return true;
            // On tab 2 the timeline strip takes the place of the bottom bar, so only one of the
            // two is tested.
            if ((_tab == 2 ? AtlasTimelineRect : AtlasBottomRect).Contains(point)) return true;
            if (AtlasLogIsVisible && AtlasLogRect.Contains(point)) return true;
            if (AtlasWindowAt(point) || IsAtlasNavigationOverlayAt(point)) return true;
            // The feedback rect is tested only while feedback text exists.
            return AtlasCurrentFeedbackText != null && AtlasFeedbackRect().Contains(point);
        }

        private string AtlasHeaderText()
        {
            // While a history frame is shown on tab 2, the header shows that frame's year and
            // month instead of the live date.
            if (_historyFrame != null && _tab == 2) return "历史回看 · 第 " + _historyFrame.year + " 年 " + _historyFrame.month + " 月";
            string subject = World == null ? "尚未创建世界" : DisplayDate(World, false);
            // Paused is checked before a busy snapshot, so a paused world never shows the
            // in-progress status.
            string status = World == null ? "" : World.isPaused ? "  ·  已暂停" : _snapshot != null && _snapshot.busy ? "  ·  本月推演中" : "  ·  演化中";
            return subject + status;
        }

        private void DrawAtlasHeader()
        {
            Rect area = AtlasHeaderRect;
            DrawAtlasSurface(area);
            // The style is built lazily once from the muted style, with wrapping off and clipping
            // on, so long text stays on one line and is shortened below.
            if (_atlasHeaderTextStyle == null)
                _atlasHeaderTextStyle = new GUIStyle(_mutedStyle) { wordWrap = false, clipping = TextClipping.Clip };
            string text = AtlasHeaderText();
            // The label sits inside 13 px side padding (26 px total); the ellipsized text is shown
            // and the full text becomes the tooltip.
            AtlasText.Label(new Rect(area.x + 13f, area.y + 9f, area.width - 26f, 26f), new GUIContent(EllipsizeAtlasLog(text, area.width - 26f, _atlasHeaderTextStyle), text), _atlasHeaderTextStyle);
        }

        private void DrawAtlasDrawer()
        {
            Rect rect = AtlasDrawerRect;
            Rect body;
            // When the visual shell can't draw the frame, a plain surface, title and follow, pin
            // and close buttons are drawn here instead; in both cases `body` comes from the shell
            // call.
            if (!DrawAtlasVisualShell(rect, out body))
            {
                DrawAtlasSurface(rect);
                if (_atlasFloatingTitleStyle == null)
                    _atlasFloatingTitleStyle = new GUIStyle(_headingStyle) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
                Rect titleRect = new Rect(rect.x + 16f, rect.y + 5f, rect.width - AtlasPrimaryControlHeight, 34f);
                titleRect = DrawAtlasCountryTitleIdentity(titleRect);
                AtlasText.Label(titleRect, new GUIContent(EllipsizeAtlasLog(AtlasPaneTitle(), titleRect.width, _atlasFloatingTitleStyle), AtlasPaneTitle()), _atlasFloatingTitleStyle);
                if (_atlasPane == AtlasPane.Country && SelectedCountry() != null)
                {
                    int followedCountry = SelectedCountry().id;
                    bool followed = _atlasFollowedCountries.Contains(followedCountry);
                    // The follow toggle appears only on the country pane and works on the selected
                    // country's id.
                    if (DrawButton(new Rect(rect.x + AtlasWindowGap, rect.yMax - 42f, 80f, AtlasControlHeight), followed ? "已关注" : "关注", followed)) ToggleAtlasFollow(followedCountry);
                }
                bool pinned = _atlasPinnedWindows.Contains(_atlasPane);
                // The NewWorld pane can't be pinned; after a pin toggle the window position is
                // saved.
                if (_atlasPane != AtlasPane.NewWorld && DrawButton(new Rect(rect.xMax - 180f, rect.yMax - 42f, 80f, AtlasControlHeight), pinned ? "已固定" : "固定", pinned))
                { if (pinned) _atlasPinnedWindows.Remove(_atlasPane); else _atlasPinnedWindows.Add(_atlasPane); SaveAtlasWindowPosition(_atlasPane); }
                // On NewWorld this button reads as cancel instead of close, but both call
                // CloseAtlasPane.
                if (DrawButton(new Rect(rect.xMax - 92f, rect.yMax - 42f, 80f, AtlasControlHeight), _atlasPane == AtlasPane.NewWorld ? "取消" : "关闭", false)) CloseAtlasPane();
            }
            if (_atlasPane == AtlasPane.None) return;
            // NewWorld is drawn in a fixed area without the shared scroll view, and its primary
            // action is drawn against the whole drawer rect.
            if (_atlasPane == AtlasPane.NewWorld)
            {
                GUILayout.BeginArea(body);
                DrawAtlasNewWorld();
                GUILayout.EndArea();
                DrawAtlasNewWorldPrimaryAction(rect);
                return;
            }
            bool footerVisible = AtlasCountryFooterVisible;
            Rect footerRect = AtlasVisualFooterRect(rect);
            if (footerVisible)
            {
                // The body is cut to end 9 px above the footer, with a floor of 20 px; with body.y
                // 100 and footer.y 400 the height becomes 291.
                body.height = Mathf.Max(20f, footerRect.y - body.y - 9f);
            }
            // Pinned tabs take their space from the body by reference, so every pane below gets
            // the reduced rect.
            DrawAtlasPinnedTabs(ref body);
            // Appearance and statistics take the rect directly and do their own layout, without
            // the shared scroll view.
            if (_atlasPane == AtlasPane.Appearance || _atlasPane == AtlasPane.Statistics)
            {
                if (_atlasPane == AtlasPane.Appearance) DrawAtlasAppearance(body); else DrawAtlasStatistics(body);
                return;
            }
            if (_atlasPane == AtlasPane.Chronicle)
            { _atlasChronicleBody = body; GUILayout.BeginArea(body); DrawAtlasChronicle(); GUILayout.EndArea(); return; }
            GUILayout.BeginArea(body);
            // One scroll position, `_atlasDrawerScroll`, is shared by every pane drawn through
            // this switch.
            _atlasDrawerScroll = GUILayout.BeginScrollView(_atlasDrawerScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Width(body.width), GUILayout.Height(body.height));
            switch (_atlasPane)
            {
                case AtlasPane.Cultivation: DrawCultivationTools(); break;
                case AtlasPane.Country: DrawAtlasCountry(); break;
                case AtlasPane.Army: DrawAtlasArmy(); break;
                case AtlasPane.Battle: DrawAtlasBattle(); break;
                case AtlasPane.Chronicle: DrawAtlasChronicle(); break;
                case AtlasPane.ChronicleFilters: DrawAtlasChronicleFilters(); break;
                case AtlasPane.ChronicleEvent: DrawAtlasChronicleEventDetail(); break;
                case AtlasPane.HistoricalCountry: DrawAtlasHistoricalCountry(); break;
                case AtlasPane.World: DrawAtlasWorld(); break;
                case AtlasPane.Region: DrawAtlasRegion(); break;
                case AtlasPane.Treasure: DrawAtlasTreasure(); break;
                case AtlasPane.Search: DrawAtlasSearch(); break;
                case AtlasPane.Settings: DrawAtlasSettings(); break;
                case AtlasPane.EditCountry: DrawAtlasEditCountry(); break;
                case AtlasPane.EditMemory: DrawAtlasEditMemory(); break;
                case AtlasPane.EditWorld: DrawAtlasEditWorld(); break;
                case AtlasPane.NewWorld: DrawAtlasNewWorld(); break;
                case AtlasPane.Intervene: DrawAtlasIntervention(); break;
                case AtlasPane.MapEdit: DrawAtlasMapEdit(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // Visibility is checked again because drawing the pane may change it; the footer is
            // drawn only if the body was already shortened for it and it is still visible.
            if (footerVisible && AtlasCountryFooterVisible)
            {
                // A 1 px soft rule sits 7 px above the footer area.
                DrawPanel(new Rect(footerRect.x, footerRect.y - 7f, footerRect.width, 1f), AtlasSoft);
                GUILayout.BeginArea(footerRect);
                DrawAtlasCountryActions(SelectedCountry());
                GUILayout.EndArea();
            }
        }

        private void ReturnToDesktop()
        {
            // Works only in a standalone build with a connected desktop host; otherwise, or if the
            // command throws, the reason is shown in `_localMessage`.
            if (Application.isEditor) { _localMessage = "桌面壁纸需在独立程序中使用。"; return; }
            if (_desktop == null || !_desktop.Connected) { _localMessage = "桌面宿主尚未连接。"; return; }
            try { _desktop.SendCommand("returnToDesktop"); }
            catch (Exception exception) { _localMessage = exception.Message; }
        }

        private void SendAtlasMainState()
        {
            // Skipped in wallpaper mode, with no connected host, or before a snapshot exists; it
            // sends the paused flag and whether a world exists.
            if (_wallpaperMode || _desktop == null || !_desktop.Connected || _snapshot == null) return;
            try { _desktop.SendMainState(World != null && World.isPaused, World != null); }
            catch (Exception exception) { Debug.LogWarning("桌面状态同步失败：" + exception.GetType().Name); }
        }
        private void SetAtlasWallpaperDatePosition(int position)
        {
            // Positions run from 0 to 4; position 4 hides the date badge, as
            // AtlasWallpaperDateRect and DrawAtlasDesktopDate show.
            _atlasWallpaperDatePosition = Mathf.Clamp(position, 0, 4);
            PlayerPrefs.SetInt("WorldEvolution.WallpaperDatePosition", _atlasWallpaperDatePosition);
            // The JSON is written to a .tmp file and then swapped in with File.Replace, or moved
            // when no file exists, so ReadWallpaperUi never reads a half-written file.
            try { Directory.CreateDirectory(Path.GetDirectoryName(_wallpaperUiPath)); string temporary = _wallpaperUiPath + ".tmp"; File.WriteAllText(temporary, JsonUtility.ToJson(new WallpaperUiSettings { datePosition = _atlasWallpaperDatePosition })); if (File.Exists(_wallpaperUiPath)) File.Replace(temporary, _wallpaperUiPath, null); else File.Move(temporary, _wallpaperUiPath); }
            catch (Exception exception) { _localMessage = "桌面日期设置未保存：" + exception.Message; }
        }
        private void ReadWallpaperUi()
        {
            try
            {
                if (string.IsNullOrEmpty(_wallpaperUiPath) || !File.Exists(_wallpaperUiPath)) return;
                // Skips parsing when the file's write time matches the last one applied.
                DateTime modified = File.GetLastWriteTimeUtc(_wallpaperUiPath); if (modified == _atlasWallpaperUiWrite) return;
                WallpaperUiSettings settings = JsonUtility.FromJson<WallpaperUiSettings>(File.ReadAllText(_wallpaperUiPath)); if (settings == null) return;
                // The write time is stored only after a successful parse, so a failed read is
                // tried again on the next call.
                _atlasWallpaperDatePosition = Mathf.Clamp(settings.datePosition, 0, 4); _atlasWallpaperUiWrite = modified;
            }
            catch (Exception exception) { Debug.LogWarning("桌面日期设置读取失败：" + exception.GetType().Name); }
        }

        private void DrawAtlasSurface(Rect rect)
        {
            // The saved colour is restored in finally, so the alpha change never leaks, including
            // on the early return.
            Color previous = GUI.color;
            try
            {
                // Multiplies the current tint to 94% alpha, keeping any outer transparency.
                GUI.color = previous * new Color(1f, 1f, 1f, 0.94f);
                // Artwork drawing is preferred; the flat panels below are used only when it
                // reports it drew nothing.
                if (AtlasUiArtwork.DrawSurface(rect))
                {
                    return;
                }
                // Fallback look: a 30% black shadow offset (2, 3), a paper fill, a gold top edge
                // and soft 1 px lines on the other three sides.
                DrawPanel(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.3f));
                DrawPanel(rect, AtlasPaper);
                DrawPanel(new Rect(rect.x, rect.y, rect.width, 1f), AtlasGold);
                DrawPanel(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), AtlasSoft);
                DrawPanel(new Rect(rect.x, rect.y, 1f, rect.height), AtlasSoft);
                DrawPanel(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), AtlasSoft);
            }
            finally
            {
                GUI.color = previous;
            }
        }

        private void DrawWallpaper()
        {
            // Clearing this makes IsAtlasOverlayAt return false, so no atlas overlay blocks map
            // input in wallpaper mode.
            _atlasUiActive = false;
            DrawPanel(new Rect(0, 0, Screen.width, Screen.height), Ocean);
            Rect dateRect = AtlasWallpaperDateRect(Screen.width, Screen.height, _atlasWallpaperDatePosition);
            // Without a map only the date badge is drawn, in its waiting state.
            if (_map == null) { DrawAtlasDesktopDate(dateRect, null); return; }
            Rect mapRect = new Rect(0, 0, Screen.width, Screen.height);
            DrawMapTexture(mapRect);
            BeginMapNameLayer();
            if (_atlasShowNames) DrawCountryLabels(mapRect, _wallpaperWorld);
            if (_atlasShowCities) DrawCityMarkers(mapRect, _wallpaperWorld);
            // The military overlay is drawn with positions mapped through the wallpaper world,
            // between the name-layer begin and draw calls so its labels join the shared name
            // layer.
            MapMilitaryOverlay.Draw(_wallpaperWorld, mapRect, cell => MapCellToScreen(cell, mapRect, _wallpaperWorld), 1f, 0, 0, false, _white, _mapLabelBounds, false, army => ArmyScreenPosition(army, mapRect, _wallpaperWorld), 0, true, _atlasShowMilitary, _monthPlayback, _atlasShowCities);
            DrawMapNameLayer(mapRect);
            if (_wallpaperWorld != null)
            {
                DrawAtlasDesktopDate(dateRect, _wallpaperWorld);
                // Clicks are taken only when the host reports interactive mode and the pointer is
                // not over the date badge; an invisible button covering the map catches the click.
                if (_hostStatus != null && _hostStatus.interactive && !dateRect.Contains(Event.current.mousePosition) && AtlasText.Button(mapRect, GUIContent.none, GUIStyle.none))
                {
                    Vector2 point = Event.current.mousePosition;
                    int cellIndex = HitCell(point, mapRect, _wallpaperWorld);
                    // A missed hit gives -1; only a positive cell value counts as a country and is
                    // sent to the host.
                    int id = cellIndex < 0 ? -1 : _wallpaperWorld.cells[cellIndex];
                    if (id > 0)
                    {
                        // `_selectedId` changes only if the host call does not throw.
                        try { _desktop.SendCountrySelection(id); _selectedId = id; }
                        catch (Exception exception) { _localMessage = "无法打开该宗门：" + exception.Message; }
                    }
                }
            }
        }
        /// <summary>
        /// Even positions sit on the left and odd ones on the right; 0 and 1 are at the top, 2 and
        /// 3 at the bottom. On a 1920×1080 screen, position 3 gives (1650, 1018, 252, 44); position
        /// 4 gives Rect.zero.
        /// </summary>
        private static Rect AtlasWallpaperDateRect(float width, float height, int position)
        {
            position = Mathf.Clamp(position, 0, 4);
            if (position == 4) return Rect.zero;
            return new Rect(position % 2 == 0 ? 18f : Mathf.Max(18f, width - 270f), position < 2 ? 18f : Mathf.Max(18f, height - 62f), 252f, 44f);
        }
        private void DrawAtlasDesktopDate(Rect rect, WorldData world)
        {
            if (_atlasWallpaperDatePosition >= 4) return;
            DrawAtlasSurface(rect);
            string date = world == null ? "等待世界" : DisplayDate(world, true);
            AtlasText.Label(new Rect(rect.x + 13f, rect.y + 8f, 156f, 28f), date, _mutedStyle);
            Color old = GUI.color;
            // Muted colour when there is no world or it is paused, accent colour while it evolves;
            // restored right after the label.
            GUI.color = world == null || world.isPaused ? AtlasMuted : Accent;
            AtlasText.Label(new Rect(rect.xMax - 80f, rect.y + 10f, 70f, 24f), world == null ? "未连接" : world.isPaused ? "已暂停" : "演化中", _mutedStyle);
            GUI.color = old;
        }

        private void OnDestroy()
        {
            // Releases sounds, textures and motion state and unhooks the quitting handler, so
            // nothing outlives this component.
            ReleaseAtlasUiSounds();
            StopWallpaperPublication();
            Application.quitting -= ShutdownApplicationServices;
            if (_atlasMapPanelClearTexture != null) Destroy(_atlasMapPanelClearTexture);
            CancelAtlasMapEntry();
            ReleaseAtlasMapEntryMotion();
            _atlasAmbientMotion.Release();
            CancelAtlasMapViewMotion();
            ClearAtlasSelectionMotion();
            AtlasTmpText.Release();
            MapMilitaryOverlay.Release();
        }
        /// <summary>
        /// Heading row with a locate button. The button is disabled when the location is
        /// unavailable, on tab 2, while the map loads or in wallpaper mode, and its tooltip gives
        /// the reason.
        /// </summary>
        private void DrawAtlasDossierHeadingWithLocation(
            string title,
            bool available,
            Action locate,
            string unavailable = "暂无有效地图位置")
        {
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(title, _headingStyle, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            bool enabled = GUI.enabled;
            // The caller's enabled state is combined in and restored after the button.
            GUI.enabled = enabled && available
                && _tab != 2 && !AtlasMapIsLoading && !_wallpaperMode;
            if (AtlasTextLayout.Button(
                new GUIContent("定位", available ? "在地图上定位" + title : unavailable),
                _buttonStyle,
                GUILayout.Width(54f), GUILayout.Height(AtlasControlHeight)))
            {
                locate();
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            // The unavailable note appears under the row as well as in the tooltip.
            if (!available) AtlasTextLayout.Label(unavailable, _mutedStyle);
        }
        private void EnsureAtlasDossierStyles()
        {
            // The styles are rebuilt only when the heading style instance changes, so a skin
            // reload gives new copies while other frames reuse the cached ones.
            if (_atlasDossierStyleSource == _headingStyle) return;
            _atlasDossierStyleSource = _headingStyle;
            _atlasDossierSectionStyle = new GUIStyle(_headingStyle)
            {
                alignment = TextAnchor.MiddleLeft, wordWrap = false,
                padding = new RectOffset(), margin = new RectOffset()
            };
            // The foldout copies the section style with its control background cleared, so a
            // clickable header looks like a plain heading.
            _atlasDossierFoldoutStyle = AtlasClearControlBackground(new GUIStyle(_atlasDossierSectionStyle));
            AtlasUiArtwork.SetLabelTextColor(_atlasDossierSectionStyle, AtlasGreen);
            AtlasUiArtwork.SetLabelTextColor(_atlasDossierFoldoutStyle, AtlasGreen);
        }

        /// <summary>
        /// Reserves a full-width row after 10 px of space, underlines it with a 1 px rule, and
        /// returns the rect 3 px shorter so text stays clear of the rule.
        /// </summary>
        private Rect AtlasDossierSectionRect()
        {
            GUILayout.Space(10f);
            Rect rect = GUILayoutUtility.GetRect(0f, AtlasControlHeight,
                GUILayout.ExpandWidth(true));
            DrawPanel(new Rect(rect.x, rect.yMax - 1f,
                rect.width, 1f), AtlasSoft);
            return new Rect(rect.x, rect.y, rect.width,
                rect.height - 3f);
        }

        private void DrawAtlasDossierSection(string title)
        {
            EnsureAtlasDossierStyles();
            AtlasText.Label(AtlasDossierSectionRect(), title, _atlasDossierSectionStyle);
            GUILayout.Space(6f);
        }

        /// <summary>
        /// Returns the flipped state on the click frame and the input state otherwise; the caller
        /// must store the result. The arrow takes the rightmost 22 px.
        /// </summary>
        private bool AtlasDossierFoldout(string title, bool expanded)
        {
            EnsureAtlasDossierStyles();
            Rect rect = AtlasDossierSectionRect();
            bool clicked = AtlasText.Button(rect, new GUIContent(title,
                expanded ? "收起" : "展开"), _atlasDossierFoldoutStyle);
            AtlasText.Label(new Rect(rect.xMax - 22f,
                rect.y, 22f, rect.height),
                expanded ? "▲" : "▼", _atlasDossierSectionStyle);
            GUILayout.Space(6f);
            return clicked ? !expanded : expanded;
        }

        private void DrawAtlasEditCountry()
        {
            CountryData country = SelectedCountry();
            if (country == null)
            {
                AtlasTextLayout.Label("请先选择宗门。", _bodyStyle);
                return;
            }
            // Switching to another country resets scroll, the advanced toggle and all
            // save-feedback state, so old messages never show for the new country.
            if (_atlasCountryEditorId != country.id)
            {
                _atlasCountryEditorId = country.id;
                _atlasCountryFormScroll = Vector2.zero;
                _atlasAdvancedEditor = false;
                _atlasCountrySaveFeedback = null;
                _atlasCountrySaveFailed = false;
                _atlasCountryWasSaving = false;
            }
            EnsureAtlasCountryEditorStyles();
            // Feedback is dropped once the revision moves past the one it was recorded at, that is
            // after any later edit.
            if (_atlasCountrySaveFeedback != null && _atlasCountryFeedbackRevision != _countryRevision)
            {
                _atlasCountrySaveFeedback = null;
                _atlasCountrySaveFailed = false;
            }

            bool saving = HasPending(PendingKind.Country);
            // Catches the first frame after a pending country save ends. The result is read from
            // `_draftDirty` and the prefix of `_localMessage`: a clean draft means saved; the
            // "操作未保存" prefix means failure and shows the message; the "先前版本已保存" prefix means an
            // earlier version was saved while later edits stay in the draft.
            if (_atlasCountryWasSaving && !saving)
            {
                _atlasCountryWasSaving = false;
                _atlasCountrySaveFailed = _draftDirty && (_localMessage ?? "").StartsWith("操作未保存", StringComparison.Ordinal);
                _atlasCountrySaveFeedback = !_draftDirty ? "修改已保存。" : _atlasCountrySaveFailed ? _localMessage
                    : (_localMessage ?? "").StartsWith("先前版本已保存", StringComparison.Ordinal) ? "先前版本已保存，后续修改仍在草稿中。" : "当前修改仍在草稿中，请确认后保存。";
                _atlasCountryFeedbackRevision = _countryRevision;
            }
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(new GUIContent(country.name ?? "", country.name ?? ""), _atlasCountryNameStyle, GUILayout.ExpandWidth(true));
            // Status order: saving, then settling, then paused, otherwise waiting for a pause.
            AtlasTextLayout.Label(saving ? "保存中…" : _snapshot != null && _snapshot.busy ? "结算中" : World.isPaused ? "已暂停" : "等待暂停", _mutedStyle, GUILayout.Width(82f));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            // Leaves 216 px of the drawer for the name row and the footer, with at least 100 px of
            // scroll; a 616 px drawer gives 400 px.
            float scrollHeight = Mathf.Max(100f, AtlasDrawerRect.height - 216f);
            _atlasCountryFormScroll = GUILayout.BeginScrollView(_atlasCountryFormScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(scrollHeight));
            bool enabled = GUI.enabled;
            // Fields are read-only until the draft belongs to this country, so edits can't go into
            // another country's draft.
            GUI.enabled = enabled && _draftCountryId == country.id;
            DrawAtlasCountryEditorField("名称", ref _draft.name, AtlasCountryFieldKind.Required);
            GUILayout.Space(4f);
            DrawAtlasSectDispositionChoices();
            GUILayout.Space(8f);
            DrawAtlasSectRoadChoices();
            GUILayout.Space(8f);
            // The advanced numeric fields stay folded until toggled; the flag resets when the
            // selected country changes.
            if (AtlasTextLayout.Button((_atlasAdvancedEditor ? "▼" : "▶") + "  高级数值", _buttonStyle, GUILayout.Height(34f))) _atlasAdvancedEditor = !_atlasAdvancedEditor;
            if (_atlasAdvancedEditor)
            {
                GUILayout.Space(4f);
                DrawAtlasCountryEditorField("经营 0–100", ref _draft.economy, AtlasCountryFieldKind.Rating);
                GUILayout.Space(4f);
                DrawAtlasCountryEditorField("凝聚 0–100", ref _draft.stability, AtlasCountryFieldKind.Rating);
                GUILayout.Space(4f);
                DrawAtlasCountryEditorRow("传承 0–100", ref _draft.technology, AtlasCountryFieldKind.Rating, "灵石 -100–1000000", ref _draft.treasury, AtlasCountryFieldKind.Treasury);
            }
            // The enabled state is restored inside the scroll view, before the footer, which sets
            // its own.
            GUI.enabled = enabled;
            GUILayout.EndScrollView();
            GUILayout.Space(5f);
            DrawAtlasEditCountryFooter(country, saving);
        }
        private void DrawAtlasEditCountryFooter(CountryData country, bool pending)
        {
            string validation = AtlasCountryDraftError();
            bool serviceReady = _bridge != null && _bridge.Running;
            bool settling = _snapshot != null && _snapshot.busy;
            bool draftMatchesSelection = _draftCountryId == country.id;
            // Status order: pending save; draft not yet synced to the selection; service down;
            // month settling; not paused; validation error; last save feedback; dirty or clean
            // hint.
            string status = !pending ? draftMatchesSelection ? (!serviceReady ? "模拟服务未连接，草稿已保留。"
                : settling ? "正在结算本月；草稿已保留，完成并暂停后可保存。"
                : !World.isPaused ? "等待暂停后保存；当前草稿已保留。"
                : validation ?? _atlasCountrySaveFeedback ?? (_draftDirty ? "有未保存的修改。" : "修改后可保存。"))
                : "正在同步所选宗门，暂时不能保存。" : "正在保存。可继续编辑，后续修改会保留为草稿。";
            // The error style is used for a validation error or a failed save, never while a save
            // is pending.
            bool failure = !pending && (validation != null || _atlasCountrySaveFailed);
            AtlasTextLayout.Label(new GUIContent(status, status), failure ? _atlasCountryErrorStyle : _mutedStyle, GUILayout.Height(43f));
            bool enabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            GUI.enabled = enabled && !pending;
            if (AtlasTextLayout.Button("取消", _buttonStyle, GUILayout.Height(38f))) CloseAtlasPane();
            // Save needs a running service, a synced draft, no pending save, no settling, a paused
            // world, unsaved changes and no validation error.
            GUI.enabled = enabled && serviceReady && draftMatchesSelection && !pending && !settling
                && World.isPaused && _draftDirty && validation == null;
            if (AtlasTextLayout.Button(pending ? "保存中…" : "保存修改", _accentButtonStyle, GUILayout.Height(38f)))
            {
                SaveCountry();
                // If SaveCountry queued a pending save, completion is picked up on a later frame;
                // otherwise the attempt counts as an immediate failure and shows `_localMessage`.
                _atlasCountryWasSaving = HasPending(PendingKind.Country);
                _atlasCountrySaveFailed = !_atlasCountryWasSaving;
                _atlasCountrySaveFeedback = _atlasCountryWasSaving ? null : _localMessage;
                // Recording the current revision keeps this feedback until the next edit bumps it.
                _atlasCountryFeedbackRevision = _countryRevision;
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }
        private void DrawAtlasCountryEditorRow(string leftLabel, ref string left, AtlasCountryFieldKind leftKind, string rightLabel, ref string right, AtlasCountryFieldKind rightKind)
        {
            // Each column takes half of the drawer width minus 64 px, at least 80 px; a 464 px
            // drawer gives 200 px columns.
            float columnWidth = Mathf.Max(80f,
                (AtlasDrawerRect.width - 64f) * 0.5f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(columnWidth));
            DrawAtlasCountryEditorField(leftLabel, ref left, leftKind);
            GUILayout.EndVertical();
            GUILayout.Space(10f);
            GUILayout.BeginVertical(GUILayout.Width(columnWidth));
            DrawAtlasCountryEditorField(rightLabel, ref right, rightKind);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// A null country or an unparsable disposition string falls back to Balanced.
        /// </summary>
        private static WorldEvolution.Shared.SectDisposition AtlasSectDisposition(
            CountryData country)
        {
            WorldEvolution.Shared.SectDisposition value;
            return country != null && WorldEvolution.Shared.SectDispositionCatalog.TryParse(
                country.sectDisposition, out value)
                ? value : WorldEvolution.Shared.SectDisposition.Balanced;
        }

        private void SelectAtlasSectDisposition(
            WorldEvolution.Shared.SectDisposition value)
        {
            // Invalid or unchanged values are ignored; a real change marks the draft dirty and
            // bumps the revision, which clears old save feedback.
            if (!WorldEvolution.Shared.SectDispositionCatalog.IsValid(value)
                || _draft.sectDisposition == value)
            {
                return;
            }
            _draft.sectDisposition = value;
            _draftDirty = true;
            _countryRevision++;
        }

        private void DrawAtlasSectDispositionChoices()
        {
            const int columns = 3;
            AtlasTextLayout.Label("行事风格", _mutedStyle);
            // Lays the catalog names out in rows of three; seven names give rows of 3, 3 and 1.
            for (int start = 0; start < WorldEvolution.Shared.SectDispositionCatalog.Names.Length; start += columns)
            {
                GUILayout.BeginHorizontal();
                for (int index = start; index < Math.Min(
                    start + columns, WorldEvolution.Shared.SectDispositionCatalog.Names.Length); index++)
                {
                    // The loop index is cast straight to the enum, so the button order follows
                    // catalog index order.
                    WorldEvolution.Shared.SectDisposition value =
                        (WorldEvolution.Shared.SectDisposition)index;
                    bool current = _draft.sectDisposition == value;
                    if (AtlasTextLayout.Button((current ? "✓ " : "")
                        + WorldEvolution.Shared.SectDispositionCatalog.Name(value),
                        current ? _accentButtonStyle : _buttonStyle,
                        GUILayout.Height(34f),
                        GUILayout.ExpandWidth(true)))
                    {
                        SelectAtlasSectDisposition(value);
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(3f);
            }
            // Shows the description of the disposition now chosen in the draft, below the grid.
            AtlasTextLayout.Label(WorldEvolution.Shared.SectDispositionCatalog.Description(
                _draft.sectDisposition), _mutedStyle);
        }
    }
}
