/*
 * Draws the atlas's floating windows with immediate-mode GUI and keeps track of which windows are
 * open. The shell routine sizes a visual root to each window, maps its artwork nodes into that
 * window's rect, and draws the chrome, the title and the Follow, Pin and Close buttons, then hands
 * back the body rect for the pane's content. `_atlasWindows` is the z-order: hit tests scan it
 * from the end, and focusing a window moves its state to the end. The active pane's scroll,
 * section and search live in shared fields that are saved to the outgoing state and loaded from
 * the incoming one on every focus change. Window changes made while windows are drawing, or during
 * mouse or key events, are queued and replayed by the flush routine. A change of world id resets
 * every window.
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
        /// Returns false when the shell artwork can't be set up, leaving `body` as the fixed-inset
        /// fallback so callers still get a usable content rect. On success `body` is replaced by
        /// the Body node's rect when that node exists.
        /// </summary>
        private bool DrawAtlasVisualShell(Rect window, out Rect body)
        {
            // Fallback body: inset horizontally by the gap, starting 50 below the top and 108
            // shorter than the window. For example, a 600-tall window gives a 492-tall body.
            body = new Rect(
                window.x + AtlasWindowGap,
                window.y + 50f,
                window.width - AtlasWindowGap * 2f,
                window.height - 108f);
            if (!EnsureAtlasVisualShell())
            {
                return false;
            }
            // Node rects are computed against this root, so its size must match the current window
            // before any `LogicalRect` call below.
            _atlasVisualRoot.sizeDelta = window.size;

            // Both styles are built lazily and rebuilt when `_mapFont` no longer matches the
            // heading's font. `_atlasVisualButtonText` is only created here, so the button routine
            // depends on this branch having run first.
            if (_atlasVisualHeading == null || _atlasVisualHeading.font != _mapFont)
            {
                _atlasVisualHeading = new GUIStyle(_headingStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                };
                AtlasUiArtwork.SetLabelTextColor(_atlasVisualHeading, AtlasTitleInk);
                _atlasVisualButtonText = new GUIStyle(_bodyStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0),
                };
            }

            bool countrySelected = _atlasPane == AtlasPane.Country && SelectedCountry() != null;
            // Inactive nodes and the three button kinds are skipped here. The buttons draw their
            // own artwork through `DrawAtlasVisualButton`, so drawing them here as well would
            // paint them twice.
            foreach (AtlasUiElement node in _atlasVisualLayers)
            {
                if (!node.gameObject.activeInHierarchy ||
                    node.kind == AtlasUiElement.Kind.Follow ||
                    node.kind == AtlasUiElement.Kind.Pin ||
                    node.kind == AtlasUiElement.Kind.Close)
                {
                    continue;
                }
                bool selected = node.kind == AtlasUiElement.Kind.Pin && _atlasPinnedWindows.Contains(_atlasPane) ||
                    node.kind == AtlasUiElement.Kind.Follow && countrySelected && _atlasFollowedCountries.Contains(SelectedCountry().id);
                DrawAtlasVisualLayer(node, node.LogicalRect(_atlasVisualRoot, window), selected);
            }

            if (_atlasVisualNodes.TryGetValue(AtlasUiElement.Kind.Title, out AtlasUiElement titleNode))
            {
                Rect titleRect = titleNode.LogicalRect(_atlasVisualRoot, window);
                string title = AtlasPaneTitle();
                // A node font size of 0 or less means the node doesn't specify one, so 20 is used.
                _atlasVisualHeading.fontSize = titleNode.fontSize > 0 ? titleNode.fontSize : 20;
                // May draw a colour swatch at the left edge and return a narrower rect, so the
                // title text starts after the swatch.
                titleRect = DrawAtlasCountryTitleIdentity(titleRect);
                // The visible text is shortened to fit the rect, and the full title is kept as the
                // tooltip.
                AtlasText.Label(titleRect, new GUIContent(EllipsizeAtlasLog(title, titleRect.width, _atlasVisualHeading), title), _atlasVisualHeading);
            }

            // The Follow button only appears on the Country pane when a country is actually
            // selected. Clicking it toggles that country's id in the followed set.
            if (countrySelected)
            {
                int countryId = SelectedCountry().id;
                bool followed = _atlasFollowedCountries.Contains(countryId);
                if (DrawAtlasVisualButton(AtlasUiElement.Kind.Follow, window, followed ? "已关注" : "关注", followed, followed ? "取消关注宗门" : "关注宗门"))
                {
                    ToggleAtlasFollow(countryId);
                }
            }
            bool pinned = _atlasPinnedWindows.Contains(_atlasPane);
            // The NewWorld pane offers no Pin button. Toggling the pin saves the window position
            // immediately so the pinned state is stored along with it.
            if (_atlasPane != AtlasPane.NewWorld && DrawAtlasVisualButton(
                AtlasUiElement.Kind.Pin,
                window,
                pinned ? "已固定" : "固定",
                pinned,
                "锁定窗口位置"))
            {
                if (pinned) _atlasPinnedWindows.Remove(_atlasPane);
                else _atlasPinnedWindows.Add(_atlasPane);
                SaveAtlasWindowPosition(_atlasPane);
            }
            // The Close button uses a different label on the NewWorld pane, but both paths go
            // through `CloseAtlasPane`.
            if (DrawAtlasVisualButton(AtlasUiElement.Kind.Close, window, _atlasPane == AtlasPane.NewWorld ? "取消" : "关闭", false, "关闭窗口"))
            {
                CloseAtlasPane();
            }

            if (_atlasVisualNodes.TryGetValue(AtlasUiElement.Kind.Body, out AtlasUiElement bodyNode))
            {
                body = bodyNode.LogicalRect(_atlasVisualRoot, window);
            }
            return true;
        }

        /// <summary>
        /// FullShell nodes are drawn as a stretched nine-slice panel. Every other node draws its
        /// own image, with the title bar and button kinds at 94% of the current alpha. GUI.color is
        /// restored in `finally` so a throw during drawing cannot leave later GUI tinted.
        /// </summary>
        private void DrawAtlasVisualLayer(AtlasUiElement node, Rect rect, bool selected)
        {
            if (node.kind == AtlasUiElement.Kind.FullShell)
            {
                DrawAtlasPanelBackground(node, rect);
                return;
            }
            Color baseColor = GUI.color;
            try
            {
                if (node.kind == AtlasUiElement.Kind.TitleBar ||
                    node.kind == AtlasUiElement.Kind.Pin ||
                    node.kind == AtlasUiElement.Kind.Close ||
                    node.kind == AtlasUiElement.Kind.Follow)
                {
                    GUI.color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * 0.94f);
                }
                node.DrawImage(rect, selected);
            }
            finally
            {
                GUI.color = baseColor;
            }
        }

        /// <summary>
        /// Draws a nine-slice panel, and only on Repaint events. Border pixels become UV fractions;
        /// for example, a 32-pixel left border on a 256-wide texture gives leftUv 0.125. On screen
        /// each corner is `cornerSize` clamped to half the rect: cornerSize 40 on a 60-tall rect
        /// gives top and bottom strips of 30 and a middle height of 0. The border comes from the
        /// node or, failing that, the artwork default for the texture.
        /// </summary>
        private void DrawAtlasPanelBackground(AtlasUiElement node, Rect rect)
        {
            Texture2D image = node.image;
            if (image == null || Event.current == null || Event.current.type != EventType.Repaint || rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            RectOffset border = node.imageBorder ?? AtlasUiArtwork.BorderFor(image);
            float leftUv = border.left / (float)image.width;
            float rightUv = border.right / (float)image.width;
            float topUv = border.top / (float)image.height;
            float bottomUv = border.bottom / (float)image.height;
            float leftPx = Mathf.Min(node.cornerSize, rect.width * 0.5f);
            float rightPx = Mathf.Min(node.cornerSize, rect.width * 0.5f);
            float topPx = Mathf.Min(node.cornerSize, rect.height * 0.5f);
            float bottomPx = Mathf.Min(node.cornerSize, rect.height * 0.5f);
            float midWidth = Mathf.Max(0f, rect.width - leftPx - rightPx);
            float midHeight = Mathf.Max(0f, rect.height - topPx - bottomPx);
            Color baseColor = GUI.color;
            try
            {
                // The tint multiplies the caller's colour rather than replacing it, so any fade
                // the caller has already applied is kept.
                GUI.color = baseColor * node.imageTint;
                // Unity GUI V 坐标从上到下；纹理 V 坐标从下到上。
                // 因此纹理上边的 uv.y=1-topUv，纹理下边的 uv.y=bottomUv。
                DrawAtlasPanelPiece(image,
                    new Rect(rect.x, rect.y, leftPx, topPx),
                    new Rect(0f, 1f - topUv, leftUv, topUv));
                DrawAtlasPanelPiece(image,
                    new Rect(rect.x + leftPx, rect.y, midWidth, topPx),
                    new Rect(leftUv, 1f - topUv, 1f - leftUv - rightUv, topUv));
                DrawAtlasPanelPiece(image,
                    new Rect(rect.xMax - rightPx, rect.y, rightPx, topPx),
                    new Rect(1f - rightUv, 1f - topUv, rightUv, topUv));
                DrawAtlasPanelPiece(image,
                    new Rect(rect.x, rect.y + topPx, leftPx, midHeight),
                    new Rect(0f, bottomUv, leftUv, 1f - topUv - bottomUv));
                DrawAtlasPanelPiece(image,
                    new Rect(rect.xMax - rightPx, rect.y + topPx, rightPx, midHeight),
                    new Rect(1f - rightUv, bottomUv, rightUv, 1f - topUv - bottomUv));
                DrawAtlasPanelPiece(image,
                    new Rect(rect.x, rect.yMax - bottomPx, leftPx, bottomPx),
                    new Rect(0f, 0f, leftUv, bottomUv));
                DrawAtlasPanelPiece(image,
                    new Rect(rect.x + leftPx, rect.yMax - bottomPx, midWidth, bottomPx),
                    new Rect(leftUv, 0f, 1f - leftUv - rightUv, bottomUv));
                DrawAtlasPanelPiece(image,
                    new Rect(rect.xMax - rightPx, rect.yMax - bottomPx, rightPx, bottomPx),
                    new Rect(1f - rightUv, 0f, rightUv, bottomUv));
                // The centre piece is drawn last, at 94% of the tinted alpha, so only the interior
                // is slightly translucent while the edges stay at full alpha.
                Color centerTint = GUI.color;
                GUI.color = new Color(centerTint.r, centerTint.g, centerTint.b, centerTint.a * 0.94f);
                DrawAtlasPanelPiece(image,
                    new Rect(rect.x + leftPx, rect.y + topPx, midWidth, midHeight),
                    new Rect(leftUv, bottomUv, 1f - leftUv - rightUv, 1f - topUv - bottomUv));
            }
            finally
            {
                GUI.color = baseColor;
            }
        }

        /// <summary>
        /// Zero-size targets are skipped; for example, the middle strips collapse when the corners
        /// take up the whole rect. The last argument requests alpha blending.
        /// </summary>
        private static void DrawAtlasPanelPiece(Texture2D texture, Rect target, Rect uv)
        {
            if (target.width > 0f && target.height > 0f)
            {
                GUI.DrawTextureWithTexCoords(target, texture, uv, true);
            }
        }

        /// <summary>
        /// Picks a colour string for the title swatch. With the history tab active (tab 2), the
        /// colour is looked up in the history frame by `_historyCountryId`; a HistoricalCountry
        /// pane on any other tab gets no swatch. The live Country pane uses the selected country's
        /// colour.
        /// </summary>
        private Rect DrawAtlasCountryTitleIdentity(Rect titleRect)
        {
            string identityColor = null;
            if (_atlasPane == AtlasPane.HistoricalCountry || (_atlasPane == AtlasPane.Country && _tab == 2))
            {
                if (_tab == 2 && _historyFrame != null && _historyFrame.countries != null)
                {
                    foreach (HistoryCountryData country in _historyFrame.countries)
                    {
                        if (country != null && country.id == _historyCountryId)
                        {
                            identityColor = country.color;
                            break;
                        }
                    }
                }
            }
            else if (_atlasPane == AtlasPane.Country)
            {
                CountryData country = SelectedCountry();
                if (country != null) identityColor = country.color;
            }
            // No colour, or a title rect under 28 wide or 10 tall, leaves the rect unchanged and
            // draws nothing.
            if (identityColor == null || titleRect.width < 28f || titleRect.height < 10f)
            {
                return titleRect;
            }

            // The swatch is 6 wide and min(20, height − 4) tall, centred vertically. A 45%-alpha
            // paper frame surrounds a 1-pixel-inset fill in the identity colour.
            float swatchHeight = Mathf.Min(20f, titleRect.height - 4f);
            Rect frame = new Rect(titleRect.x, titleRect.center.y - swatchHeight * 0.5f, 6f, swatchHeight);
            DrawPanel(frame, new Color(AtlasPaper.r, AtlasPaper.g, AtlasPaper.b, 0.45f));
            DrawPanel(new Rect(frame.x + 1f, frame.y + 1f, frame.width - 2f, frame.height - 2f), AtlasCountryIdentity.IdentityColor(identityColor));
            titleRect.xMin += AtlasWindowGap;
            return titleRect;
        }

        /// <summary>
        /// The footer shows only on the Country pane's first section, outside the history tab, and
        /// only with a country selected.
        /// </summary>
        private bool AtlasCountryFooterVisible =>
            _atlasPane == AtlasPane.Country &&
            _atlasSection == 0 &&
            _tab != 2 &&
            SelectedCountry() != null;

        /// <summary>
        /// Without a Footer node, falls back to a 68-tall strip whose bottom edge sits 54 above the
        /// window's bottom.
        /// </summary>
        private Rect AtlasVisualFooterRect(Rect window)
        {
            if (_atlasVisualRoot != null && _atlasVisualNodes.TryGetValue(AtlasUiElement.Kind.Footer, out AtlasUiElement node))
            {
                return node.LogicalRect(_atlasVisualRoot, window);
            }
            return new Rect(window.x + AtlasWindowGap, window.yMax - 122f, window.width - AtlasWindowGap * 2f, 68f);
        }

        /// <summary>
        /// Returns false when the layout has no node of this kind, so a missing button can never
        /// report a click. Font size falls back to 16. Selected buttons use title ink, and the
        /// callback draws the node's artwork into whatever rect the button supplies.
        /// </summary>
        private bool DrawAtlasVisualButton(AtlasUiElement.Kind kind, Rect window, string text, bool selected, string tooltip)
        {
            if (!_atlasVisualNodes.TryGetValue(kind, out AtlasUiElement node)) return false;
            Rect rect = node.LogicalRect(_atlasVisualRoot, window);
            _atlasVisualButtonText.fontSize = node.fontSize > 0 ? node.fontSize : 16;
            AtlasUiArtwork.SetLabelTextColor(_atlasVisualButtonText, selected ? AtlasTitleInk : AtlasInk);
            return AtlasText.Button(rect, new GUIContent(text, tooltip), _atlasVisualButtonText, drawRect =>
            {
                DrawAtlasVisualLayer(node, drawRect, selected);
            });
        }

        /// <summary>
        /// Resizes the root itself because this can be called outside the shell routine, before the
        /// root has been sized for this window. Without a DragHandle node, the top 44 pixels of the
        /// window serve as the drag area.
        /// </summary>
        private Rect AtlasVisualDragRect(Rect window)
        {
            if (_atlasVisualRoot != null && _atlasVisualNodes.TryGetValue(AtlasUiElement.Kind.DragHandle, out AtlasUiElement node))
            {
                _atlasVisualRoot.sizeDelta = window.size;
                return node.LogicalRect(_atlasVisualRoot, window);
            }
            return new Rect(window.x, window.y, window.width, 44f);
        }

        /// <summary>
        /// The welcome box is never shown in wallpaper mode, and it stays hidden once the stored
        /// preference is non-zero.
        /// </summary>
        private void InitializeAtlasWelcome()
        {
            _atlasWelcomeOpen = !_wallpaperMode &&
                                PlayerPrefs.GetInt(AtlasWelcomeHiddenPreference, 0) == 0;
        }

        /// <summary>
        /// The preference is saved right away so the box stays dismissed next launch. Clearing
        /// hotControl and keyboard focus stops the dismissing click from reaching controls
        /// underneath.
        /// </summary>
        private void CloseAtlasWelcome()
        {
            PlayerPrefs.SetInt(AtlasWelcomeHiddenPreference, 1);
            PlayerPrefs.Save();
            _atlasWelcomeOpen = false;
            GUIUtility.hotControl = 0;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Width is min(520, atlas width − primary control height), centred both ways with a fixed
        /// height of 280. For example, a 1280-wide atlas with a primary control height below 760
        /// gives 520 wide at x 380.
        /// </summary>
        private Rect AtlasWelcomeRect => new Rect(
            (_atlasWidth - Mathf.Min(520f, _atlasWidth - AtlasPrimaryControlHeight)) * 0.5f,
            (_atlasHeight - 280f) * 0.5f,
            Mathf.Min(520f, _atlasWidth - AtlasPrimaryControlHeight),
            280f);

        /// <summary>
        /// A 40% black overlay dims the whole atlas behind the box. The paper fill is inset by 2
        /// before the surface frame is drawn over it.
        /// </summary>
        private void DrawAtlasWelcome()
        {
            Rect box = AtlasWelcomeRect;
            DrawPanel(new Rect(0f, 0f, _atlasWidth, _atlasHeight), new Color(0f, 0f, 0f, 0.4f));
            DrawPanel(new Rect(box.x + 2f, box.y + 2f, box.width - 4f, box.height - 4f), AtlasPaper);
            DrawAtlasSurface(box);
            AtlasText.Label(new Rect(box.x + 26f, box.y + 22f, box.width - 52f, 34f), "感谢您的认可！", _headingStyle);
            AtlasText.Label(new Rect(box.x + 26f, box.y + 72f, box.width - 52f, 124f),
                "由于个人开发，如有测试不到位的地方，\n还请多多担待。\n\n可加 QQ 群：123456789 反馈问题。",
                _bodyStyle);
            if (DrawButton(new Rect(box.x + 26f, box.yMax - 60f, box.width - 52f, 38f), "开始游玩", true))
            {
                CloseAtlasWelcome();
            }
        }

        /// <summary>
        /// True while windows are being drawn, or during a non-Layout mouse or key event while the
        /// atlas UI is active. It is always false during a flush, so queued actions run at once
        /// instead of queuing themselves again.
        /// </summary>
        private bool AtlasDeferWindowChange =>
            !_atlasApplyingWindowActions &&
            (_atlasDrawingWindows ||
             (_atlasUiActive &&
              Event.current != null &&
              Event.current.type != EventType.Layout &&
              (Event.current.isMouse || Event.current.isKey)));

        /// <summary>
        /// Panes listed here can stay open side by side. Opening any other pane closes all other
        /// unlisted panes, so at most one of those is open at a time.
        /// </summary>
        private static bool AtlasReadOnlyWindow(AtlasPane pane)
        {
            switch (pane)
            {
                case AtlasPane.Country:
                case AtlasPane.Army:
                case AtlasPane.Battle:
                case AtlasPane.Chronicle:
                case AtlasPane.World:
                case AtlasPane.Search:
                case AtlasPane.Region:
                case AtlasPane.Treasure:
                case AtlasPane.ChronicleFilters:
                case AtlasPane.ChronicleEvent:
                case AtlasPane.HistoricalCountry:
                case AtlasPane.Appearance:
                case AtlasPane.Statistics:
                case AtlasPane.Settings:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// On tab 2, the listed panes are hidden and excluded from hit tests and focus fallback. On
        /// every other tab, all panes are visible.
        /// </summary>
        private bool AtlasWindowVisible(AtlasPane pane)
        {
            if (_tab != 2) return true;
            switch (pane)
            {
                case AtlasPane.Army:
                case AtlasPane.Battle:
                case AtlasPane.Region:
                case AtlasPane.Treasure:
                case AtlasPane.Cultivation:
                case AtlasPane.Intervene:
                case AtlasPane.World:
                case AtlasPane.Search:
                case AtlasPane.MapEdit:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A pane counts as open if it has a window state, or if it is the active pane, except
        /// while a closed window is being drawn.
        /// </summary>
        private bool IsAtlasWindowOpen(AtlasPane pane)
        {
            return pane != AtlasPane.None &&
                   (_atlasWindows.Any(window => window.pane == pane) ||
                    (!_atlasDrawingClosedWindow && _atlasPane == pane));
        }

        private void SaveAtlasWindowContext(AtlasWindowState window)
        {
            window.scroll = _atlasDrawerScroll;
            window.section = _atlasSection;
            window.search = _atlasSearch;
        }

        private void LoadAtlasWindowContext(AtlasWindowState window)
        {
            _atlasPane = window.pane;
            _atlasDrawerScroll = window.scroll;
            _atlasSection = window.section;
            _atlasSearch = window.search;
        }

        /// <summary>
        /// Writes the live scroll, section and search back into the current pane's state before
        /// another pane's context replaces them. Without this, switching panes would lose those
        /// values.
        /// </summary>
        private void StoreAtlasFocusedContext()
        {
            AtlasWindowState focused = _atlasWindows.FirstOrDefault(value => value.pane == _atlasPane);
            if (focused != null)
            {
                SaveAtlasWindowContext(focused);
            }
        }

        /// <summary>
        /// Clears hotControl and keyboard focus only when a GUI event is current, since those GUI
        /// calls need one. Recording the current world id stops `SyncAtlasWindows` from resetting
        /// again for the same world.
        /// </summary>
        private void ResetAtlasWindows()
        {
            ResetAtlasUiSoundBaseline();
            EndAtlasMapEdit();
            CancelAtlasChronicleCanvasInput();
            ResetAtlasUiMotion();
            if (Event.current != null)
            {
                GUIUtility.hotControl = 0;
                GUI.FocusControl(null);
            }
            _atlasWindows.Clear();
            _atlasWindowActions.Clear();
            _atlasPlacedWindows.Clear();
            _atlasPane = _atlasFocusedPane = AtlasPane.None;
            _atlasLogFocused = false;
            _atlasDraggingPane = AtlasPane.None;
            _atlasDrawerScroll = Vector2.zero;
            _atlasWindowsWorldId = World == null ? null : World.worldId;
        }

        /// <summary>
        /// A world id change resets everything, but the World pane is reopened if it was active. An
        /// active pane of None with a leftover focused pane is treated as inconsistent and also
        /// reset. An active pane with no state gets one.
        /// </summary>
        private void SyncAtlasWindows()
        {
            string worldId = World == null ? null : World.worldId;
            if (_atlasWindowsWorldId != null && _atlasWindowsWorldId != worldId)
            {
                bool worldOpen = _atlasPane == AtlasPane.World;
                ResetAtlasWindows();
                if (worldOpen)
                {
                    OpenAtlasWindowCore(AtlasPane.World);
                }
            }
            _atlasWindowsWorldId = worldId;
            if (_atlasPane == AtlasPane.None && _atlasFocusedPane != AtlasPane.None)
            {
                ResetAtlasWindows();
                return;
            }
            if (_atlasPane != AtlasPane.None && !_atlasWindows.Any(window => window.pane == _atlasPane))
            {
                OpenAtlasWindowCore(_atlasPane);
            }
        }

        /// <summary>
        /// Sets the flag so `AtlasDeferWindowChange` is false while the queue runs. Actions queued
        /// during the flush are also run, because the loop re-checks the count. The flag is cleared
        /// in `finally` even if an action throws.
        /// </summary>
        private void FlushAtlasWindowActions()
        {
            _atlasApplyingWindowActions = true;
            try
            {
                while (_atlasWindowActions.Count > 0)
                {
                    _atlasWindowActions.Dequeue().Invoke();
                }
            }
            finally
            {
                _atlasApplyingWindowActions = false;
            }
        }

        /// <summary>
        /// Does nothing if map edit refuses to close. The current context is stored first because
        /// loading the new state overwrites the shared fields. An existing state is moved to the
        /// top of the z-order; a new one gets placement, opening motion and default scroll, section
        /// and search.
        /// </summary>
        private void OpenAtlasWindowCore(AtlasPane pane)
        {
            if (pane == AtlasPane.None) return;
            if (pane != AtlasPane.MapEdit && !TryLeaveAtlasMapEdit()) return;
            StoreAtlasFocusedContext();
            if (!AtlasReadOnlyWindow(pane))
            {
                foreach (AtlasWindowState other in _atlasWindows
                    .Where(window => !AtlasReadOnlyWindow(window.pane) && window.pane != pane)
                    .ToArray())
                {
                    BeginAtlasWindowClose(other);
                    _atlasWindows.Remove(other);
                }
            }
            AtlasWindowState state = _atlasWindows.FirstOrDefault(window => window.pane == pane);
            if (state == null)
            {
                // Placement receives the previously active pane, so a new window can be positioned
                // relative to the pane that opened it.
                PlaceAtlasObjectWindow(pane, _atlasPane);
                state = new AtlasWindowState { pane = pane };
                BeginAtlasWindowMotion(pane);
            }
            else
            {
                _atlasWindows.Remove(state);
            }
            _atlasWindows.Add(state);
            _atlasLogFocused = false;
            _atlasFocusedPane = pane;
            LoadAtlasWindowContext(state);
            _atlasMenu = AtlasMenu.None;
            _atlasDraggingPane = AtlasPane.None;
            _atlasWindowsWorldId = World == null ? null : World.worldId;
            if (Event.current != null)
            {
                GUI.FocusControl(null);
            }
        }

        /// <summary>
        /// While changes are deferred, the call queues itself and returns; the queued copy runs
        /// again after the flag clears. Panes without a state are ignored.
        /// </summary>
        private void FocusAtlasWindow(AtlasPane pane)
        {
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => FocusAtlasWindow(pane));
                return;
            }
            AtlasWindowState state = _atlasWindows.FirstOrDefault(value => value.pane == pane);
            if (state == null) return;
            if (pane != AtlasPane.MapEdit && !TryLeaveAtlasMapEdit()) return;
            StoreAtlasFocusedContext();
            _atlasWindows.Remove(state);
            _atlasWindows.Add(state);
            _atlasLogFocused = false;
            _atlasFocusedPane = pane;
            LoadAtlasWindowContext(state);
        }

        /// <summary>
        /// Updates the stored state and, if this pane is active, the live fields too. Scroll resets
        /// to the top in both.
        /// </summary>
        private void SetAtlasWindowSection(AtlasPane pane, int section)
        {
            AtlasWindowState state = _atlasWindows.FirstOrDefault(value => value.pane == pane);
            if (state != null)
            {
                state.section = section;
                state.scroll = Vector2.zero;
            }
            if (_atlasPane == pane)
            {
                _atlasSection = section;
                _atlasDrawerScroll = Vector2.zero;
            }
        }

        /// <summary>
        /// Closes map edit or cancels chronicle canvas input as needed, then starts the closing
        /// motion for the pane's state, which is null if the pane isn't open. Focus falls to the
        /// top-most remaining visible window. If there is none, the active pane becomes None and
        /// scroll resets.
        /// </summary>
        private void RemoveAtlasWindow(AtlasPane pane)
        {
            if (pane == AtlasPane.MapEdit)
            {
                EndAtlasMapEdit();
            }
            if (pane == AtlasPane.Chronicle)
            {
                CancelAtlasChronicleCanvasInput();
            }
            StoreAtlasFocusedContext();
            BeginAtlasWindowClose(_atlasWindows.FirstOrDefault(window => window.pane == pane));
            _atlasWindows.RemoveAll(window => window.pane == pane);
            if (_atlasFocusedPane == pane && Event.current != null)
            {
                GUI.FocusControl(null);
            }
            AtlasWindowState top = _atlasWindows.LastOrDefault(window => AtlasWindowVisible(window.pane));
            _atlasFocusedPane = top == null ? AtlasPane.None : top.pane;
            if (top == null)
            {
                _atlasPane = AtlasPane.None;
                _atlasDrawerScroll = Vector2.zero;
                return;
            }
            LoadAtlasWindowContext(top);
        }

        /// <summary>
        /// Returns None where the log covers the point, then scans from the top window down. When
        /// no window states exist, the active pane's drawer rect is used as a fallback.
        /// </summary>
        private AtlasPane AtlasTopWindowAt(Vector2 point)
        {
            if (AtlasLogCoversPoint(point)) return AtlasPane.None;
            for (int i = _atlasWindows.Count - 1; i >= 0; i--)
            {
                AtlasPane pane = _atlasWindows[i].pane;
                if (AtlasWindowVisible(pane) && AtlasWindowRect(pane).Contains(point))
                {
                    return pane;
                }
            }
            if (_atlasWindows.Count == 0 &&
                _atlasPane != AtlasPane.None &&
                AtlasWindowVisible(_atlasPane) &&
                AtlasDrawerRect.Contains(point))
            {
                return _atlasPane;
            }
            return AtlasPane.None;
        }

        private bool AtlasWindowAt(Vector2 point)
        {
            return AtlasTopWindowAt(point) != AtlasPane.None;
        }

        /// <summary>
        /// Applies any open or close motion to the pane's base rect, so hit tests match what is
        /// drawn.
        /// </summary>
        private Rect AtlasWindowRect(AtlasPane pane)
        {
            return ApplyAtlasWindowMotion(pane, AtlasWindowBaseRect(pane));
        }

        /// <summary>
        /// True for the five panes listed below (Country, Army, Region, Treasure and
        /// HistoricalCountry); every other pane returns false.
        /// </summary>
        private static bool AtlasDossierWindow(AtlasPane pane)
        {
            switch (pane)
            {
                case AtlasPane.Country:
                case AtlasPane.Army:
                case AtlasPane.Region:
                case AtlasPane.Treasure:
                case AtlasPane.HistoricalCountry:
                    return true;
                default:
                    return false;
            }
        }
    }
}
