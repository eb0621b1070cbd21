/*
 * Draws the Atlas map's appearance panel, the full-screen map with its marker input, and the side
 * panes for a selected army or cultivator, a battle, the chronicle filters and a chronicle event.
 * Marker selection takes two steps. A left press is hit-tested against MapMilitaryOverlay, and the
 * selection completes only when the release lands on the same marker. The Select methods then
 * write shared fields such as _atlasSelectedArmyId, _atlasSelectedBattleId and _selectedProvinceId
 * and open an Atlas pane. The Draw pane methods later look those ids up again in the current
 * World. An army selection is bound to a world key, so switching worlds clears it. While
 * AtlasDeferWindowChange is set, selections are queued on _atlasWindowActions instead of being
 * applied.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame
    {
        /// <summary>
        /// Gives the options a scroll area over the body minus a 46-unit footer, then draws a
        /// 1-unit divider and a 34-unit reset button 8 units into the footer. For example, a body
        /// 500 tall gets a 454-tall scroll area, and the footer starts at yMax - 46.
        /// </summary>
        private void DrawAtlasAppearance(Rect body)
        {
            EnsureAtlasNavigationStyles();
            // Mathf.Max keeps the area at least 1 unit tall when the body is shorter than the
            // footer.
            GUILayout.BeginArea(new Rect(body.x, body.y, body.width, Mathf.Max(1f, body.height - 46f)));
            _atlasAppearanceScroll = GUILayout.BeginScrollView(
                _atlasAppearanceScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            DrawAtlasAppearanceOptions();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            float footerTop = body.yMax - 46f;
            DrawPanel(new Rect(body.x, footerTop, body.width, 1f), AtlasSoft);
            // The caller's GUI.enabled is saved and restored so that disabling the reset button
            // (while loading or with no world) does not leak into later controls.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !AtlasMapIsLoading && MapWorld != null;
            if (DrawAtlasMapPanelButton(new Rect(body.x, footerTop + 8f, body.width, 34f),
                    new GUIContent("复位视角"), false))
            {
                ResetMapView();
            }
            GUI.enabled = wasEnabled;
        }

        private void DrawAtlasAppearanceOptions()
        {
            WorldData world = MapWorld;
            bool wasEnabled = GUI.enabled;
            bool mapReady = wasEnabled && !AtlasMapIsLoading && world != null;
            GUI.enabled = mapReady;

            AtlasTextLayout.Label("地图模式", _atlasMapDisplaySection, GUILayout.Height(22f));
            GUILayout.BeginHorizontal();
            string[] layers = MapLayerNames(world);
            for (int i = 0; i < layers.Length; i++)
            {
                if (i > 0)
                {
                    GUILayout.Space(4f);
                }

                // Clicking the layer that is already active does nothing. Only a real change
                // stores the index and repaints through PaintMap(world).
                if (DrawAtlasMapPanelOption(layers[i], _mapLayer == i) && _mapLayer != i)
                {
                    _mapLayer = i;
                    PaintMap(world);
                }
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(AtlasWindowGap);
            AtlasTextLayout.Label("地图要素", _atlasMapDisplaySection, GUILayout.Height(22f));

            // The names toggle can only be changed on layer 0. On any other layer it is greyed out
            // and gets the territory-only hint as its extra text, and the next statement
            // re-enables the rest.
            GUI.enabled = mapReady && _mapLayer == 0;
            _atlasShowNames = DrawAtlasMapDisplayToggle(_atlasShowNames,
                world != null && !world.isCultivation ? "国家名称" : "宗门名称", "在疆域模式显示势力名称。",
                _mapLayer == 0 ? null : "仅疆域");
            GUI.enabled = mapReady;
            _atlasShowCities = DrawAtlasMapDisplayToggle(_atlasShowCities, "地点标记", "显示山门、驻地、洞府、秘境与宝物等地点。");

            // The value from before this pass's toggle is what decides whether the style sub-row
            // below is drawn.
            bool showMilitary = _atlasShowMilitary;
            _atlasShowMilitary = DrawAtlasMapDisplayToggle(showMilitary,
                world != null && !world.isCultivation ? "军队与战况" : "修士与战况", null, null);
            // The sub-row appears only in cultivation worlds. Its two options act as a radio pair
            // over the static MapCultivatorPortraits.ShowPortraits flag.
            if (world != null && world.isCultivation && showMilitary)
            {
                GUI.enabled = mapReady;
                GUILayout.BeginHorizontal();
                AtlasTextLayout.Label("修士样式", _atlasMapDisplaySection, GUILayout.Width(110f), GUILayout.Height(34f));
                if (DrawAtlasMapPanelOption("头像", MapCultivatorPortraits.ShowPortraits))
                {
                    MapCultivatorPortraits.ShowPortraits = true;
                }

                GUILayout.Space(4f);
                if (DrawAtlasMapPanelOption("图标", !MapCultivatorPortraits.ShowPortraits))
                {
                    MapCultivatorPortraits.ShowPortraits = false;
                }

                GUILayout.EndHorizontal();
                GUI.enabled = mapReady;
            }

            _atlasShowAmbientMotion = DrawAtlasMapDisplayToggle(_atlasShowAmbientMotion, "云雾与环境动效", null);
            GUILayout.Space(AtlasWindowGap);
            AtlasTextLayout.Label("辅助显示", _atlasMapDisplaySection, GUILayout.Height(22f));
            _atlasShowRelations = DrawAtlasMapDisplayToggle(_atlasShowRelations,
                world != null && !world.isCultivation ? "所选国家关系" : "所选宗门关系", "选择势力后显示敌盟关系标记。");
            // The event bulletin is the only option here that is persisted. PlayerPrefs is written
            // only when the value actually changes, as 1 or 0.
            bool showEventBulletin = _atlasShowEventBulletin;
            showEventBulletin = DrawAtlasMapDisplayToggle(showEventBulletin, "事件播报");
            if (showEventBulletin != _atlasShowEventBulletin)
            {
                _atlasShowEventBulletin = showEventBulletin;
                PlayerPrefs.SetInt(AtlasEventBulletinPreference, showEventBulletin ? 1 : 0);
            }

            GUI.enabled = wasEnabled;
            if (world == null)
            {
                AtlasTextLayout.Label("创建世界后可调整地图外观。", _atlasNavigationSmall);
            }
        }

        /// <summary>
        /// Builds a key from id, seed and size, joined by colons, so a world id "w" with seed 42 at
        /// 128x96 gives "w:42:128:96". A null world gives null. Comparing keys tells whether a
        /// stored selection or press belongs to this world.
        /// </summary>
        private static string AtlasArmyWorldKey(WorldData world)
        {
            return world == null ? null : world.worldId + ":" + world.seed + ":" + world.width + ":" + world.height;
        }

        /// <summary>
        /// Returns null in tab 2 and when there are no armies. Otherwise it re-finds the selected
        /// army in the current World and drops the selection if it is no longer present.
        /// </summary>
        private FieldArmyData SelectedAtlasArmy()
        {
            if (_tab == 2 || World == null || World.armies == null)
            {
                return null;
            }
            string worldKey = AtlasArmyWorldKey(World);
            // A key mismatch means the selection was made in another world, so both the selection
            // and any pending press are cleared.
            if (_atlasArmyWorldKey != worldKey)
            {
                _atlasSelectedArmyId = 0;
                _atlasPressedArmyId = 0;
                return null;
            }
            // In cultivation worlds the deceased stay selectable, so the search pool also includes
            // World.deceased.
            FieldArmyData[] pool = World.isCultivation && World.deceased != null
                ? World.armies.Concat(World.deceased).ToArray()
                : World.armies;
            // Outside cultivation worlds the stored country id must match too, so an entry with
            // the same id under another country is not returned.
            FieldArmyData selected = pool.FirstOrDefault(army => army != null && army.id == _atlasSelectedArmyId &&
                (World.isCultivation || army.countryId == _atlasSelectedArmyCountryId));
            if (selected == null)
            {
                _atlasSelectedArmyId = 0;
                return null;
            }
            // The country id is refreshed from the found entry, which keeps later country-matched
            // lookups consistent.
            _atlasSelectedArmyCountryId = selected.countryId;
            return selected;
        }

        /// <summary>
        /// Works in a fixed order: the deferral check, the tab and world guards, the lookup, the
        /// pending-edit guard, and only then the state writes. Any early return leaves the previous
        /// selection untouched.
        /// </summary>
        private void SelectAtlasArmy(int armyId)
        {
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => SelectAtlasArmy(armyId));
                return;
            }
            if (_tab == 2 || World == null || World.armies == null)
            {
                return;
            }
            FieldArmyData[] pool = World.isCultivation && World.deceased != null
                ? World.armies.Concat(World.deceased).ToArray()
                : World.armies;
            FieldArmyData selected = pool.FirstOrDefault(army => army != null && army.id == armyId);
            if (selected == null)
            {
                return;
            }
            // While a country, memory or background edit is pending, or an intervention request is
            // outstanding, the selection is refused and the user is shown a message.
            if (HasPending(PendingKind.Country) || HasPending(PendingKind.Memory) || HasPending(PendingKind.Background) ||
                !string.IsNullOrEmpty(_interventionRequestId))
            {
                _localMessage = "请先完成当前编辑或等待保存结果。";
                return;
            }
            _atlasArmyWorldKey = AtlasArmyWorldKey(World);
            _atlasSelectedArmyId = armyId;
            _atlasSelectedArmyCountryId = selected.countryId;
            // Starts the selection motion and collapses the person stats and career sections
            // before the pane opens, so every newly selected army starts collapsed.
            BeginAtlasArmySelectionMotion(armyId);
            _atlasPersonStatsExpanded = false;
            _atlasPersonCareerExpanded = false;
            OpenAtlasPane(AtlasPane.Army);
            // OpenAtlasPane may leave another pane active. The province is set and the camera
            // moved only when the Army pane really opened, and the camera move also requires
            // entity navigation on and no discard prompt.
            if (_atlasPane == AtlasPane.Army)
            {
                _selectedProvinceId = selected.currentProvinceId;
                if (_atlasEntityNavigation && !_atlasDiscardPrompt)
                {
                    FocusAtlasArmyLocation(selected);
                }
            }
        }

        private void SelectAtlasBattle(int battleId)
        {
            // The tab check runs before the deferral check, so nothing is queued in tab 2.
            if (_tab == 2)
            {
                return;
            }
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => SelectAtlasBattle(battleId));
                return;
            }
            // Only World.cultivationBattles is searched; an unknown id, or a world without
            // battles, is ignored.
            CultivationBattleData battle = World?.cultivationBattles?.FirstOrDefault(value => value != null && value.id == battleId);
            if (battle == null)
            {
                return;
            }
            _atlasSelectedBattleId = battleId;
            _selectedProvinceId = battle.provinceId;
            OpenAtlasPane(AtlasPane.Battle);
        }

        /// <summary>
        /// Draws the Atlas map full-screen under its own GUI scale of _atlasMapPresentationScale
        /// screen pixels per unit, so the rendered viewport matches the screen; _atlasMapToUi
        /// takes map points back to UI units for the overlay hit tests. Pointer input goes to the
        /// map editor first, then to army, battle and treasure markers, then to panning, zooming
        /// and cell selection. Places appear once the map entry reaches them and units once it
        /// has finished.
        /// </summary>
        private void DrawAtlasMapPresentation(WorldData world)
        {
            // Worked example: at scale 2 on a 1920x1080 screen, mapRect is 960x540 GUI units and
            // the scale matrix stretches it back to full screen. _atlasMapToUi then becomes 2 *
            // _atlasWidth / 1920.
            float scale = _atlasMapPresentationScale;
            _atlasMapToUi = scale * _atlasWidth / Screen.width;
            Rect mapRect = new Rect(0f, 0f, Screen.width / scale, Screen.height / scale);
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                // The handlers short-circuit in order. Editing input goes first, army input runs
                // only if editing did not consume the event, and general map input runs only if
                // neither did.
                if (!HandleAtlasMapEditingInput(mapRect, world) && !HandleAtlasArmyInput(mapRect, world))
                    HandleMapInput(mapRect, world, new Rect());
                // Uses the plain map texture when the scroll presentation is off or its artwork
                // cannot be prepared.
                if (_atlasScrollPresentation && EnsureMapScrollArtwork()) DrawScrollMapTexture(mapRect);
                else DrawMapTexture(mapRect);
                DrawAtlasMapAuthoredOverlay(mapRect, world);
                BeginMapNameLayer();
                if (AtlasMapShowPlaces)
                {
                    // Names exist only on the territory layer.
                    if (_mapLayer == 0 && _atlasShowNames) DrawCountryLabels(mapRect, world);
                    if (_atlasShowCities) DrawCityMarkers(mapRect, world);
                }
                // MapMilitaryOverlay.Draw reports whether a blocking hover of its own is visible,
                // and that result suppresses the map tooltip at the end. When units are hidden,
                // Draw is not called and the flag stays false.
                bool blockingHoverVisible = AtlasMapShowUnits && MapMilitaryOverlay.Draw(world, mapRect,
                    cell => MapCellToScreen(cell, mapRect, world), MapZoom, _selectedId, _selectedProvinceId,
                    _tab == 2 && _historyFrame != null, _white, _mapLabelBounds, !AtlasMapEditing,
                    army => ArmyScreenPosition(army, mapRect, world), _atlasSelectedArmyId, true,
                    _atlasShowMilitary, _monthPlayback, _atlasShowCities);
                DrawMapNameLayer(mapRect);
                DrawAtlasSelectionMotion(mapRect, world);
                DrawAtlasMapEditingOverlay(mapRect, world);
                DrawAtlasMapEntryMotion(mapRect, world);
                if (!blockingHoverVisible && !AtlasMapEditing && AtlasMapShowPlaces) DrawMapHoverTooltip(mapRect, world, new Rect());
            }
            finally
            {
                // Restoring the matrix in finally means later GUI code is never left scaled, even
                // if a draw call throws.
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// Returns true when the event was consumed as a marker press or release. Otherwise the
        /// press or release falls through to general map input.
        /// </summary>
        private bool HandleAtlasArmyInput(Rect mapRect, WorldData world)
        {
            Event current = Event.current;
            if (current == null)
            {
                return false;
            }
            // A position counts as inside only if the GUI is enabled, the tab is not 2, a world
            // exists, the pointer is within mapRect, and no Atlas overlay window is under the
            // pointer.
            bool insideMap = GUI.enabled && _tab != 2 && world != null && mapRect.Contains(current.mousePosition) &&
                             !IsAtlasOverlayAt(current.mousePosition);
            if (current.type == EventType.MouseDown && current.button == 0)
            {
                // Each marker kind is hit-tested only while its layer is visible. Treasures need
                // cities shown in a cultivation world, battles need military shown in a
                // cultivation world, and armies need military shown.
                _atlasPressedTreasureId = insideMap && _atlasShowCities && world.isCultivation
                    ? MapMilitaryOverlay.HitTreasure(world, current.mousePosition) : 0;
                _atlasPressedBattleId = insideMap && _atlasShowMilitary && world.isCultivation
                    ? MapMilitaryOverlay.HitBattle(world, current.mousePosition) : 0;
                _atlasPressedArmyId = insideMap && _atlasShowMilitary
                    ? MapMilitaryOverlay.HitArmy(world, current.mousePosition) : 0;
                // If nothing was hit, the press is left unconsumed so the map can pan or select
                // cells with it.
                if (_atlasPressedBattleId <= 0 && _atlasPressedArmyId <= 0 && _atlasPressedTreasureId <= 0)
                {
                    return false;
                }
                // Records the world key and the press point for the release check. It clears
                // _mapPointerPressed so no map drag starts, drops keyboard focus, and consumes the
                // event.
                _atlasPressedArmyWorldKey = AtlasArmyWorldKey(world);
                _atlasArmyPointerDown = current.mousePosition;
                _mapPointerPressed = false;
                GUI.FocusControl(null);
                current.Use();
                return true;
            }
            // rawType is checked so the release is still seen when the event has been marked
            // Ignore, and the pressed ids are cleared before anything else so a rejected release
            // still resets the press.
            if (current.rawType == EventType.MouseUp && current.button == 0 &&
                (_atlasPressedArmyId > 0 || _atlasPressedBattleId > 0 || _atlasPressedTreasureId > 0))
            {
                int pressed = _atlasPressedArmyId;
                int pressedBattle = _atlasPressedBattleId;
                int pressedTreasure = _atlasPressedTreasureId;
                _atlasPressedArmyId = 0;
                _atlasPressedBattleId = 0;
                _atlasPressedTreasureId = 0;
                _mapPointerPressed = false;
                // A release counts as a click only inside the map, in the same world, and less
                // than 6 units from the press. For example, (100,100) to (104,103) is 5 units and
                // counts, while (106,100) is exactly 6 and does not.
                if (insideMap && _atlasPressedArmyWorldKey == AtlasArmyWorldKey(world) &&
                    Vector2.Distance(_atlasArmyPointerDown, current.mousePosition) < 6f)
                {
                    // The priority is treasure, then battle, then army. Each one selects only if
                    // the release hits the same marker id that was pressed.
                    if (pressedTreasure > 0 && _atlasShowCities &&
                        MapMilitaryOverlay.HitTreasure(world, current.mousePosition) == pressedTreasure)
                    {
                        SpiritualTreasureData treasure = world.spiritualTreasures
                            .FirstOrDefault(t => t.id == pressedTreasure);
                        if (treasure != null)
                        {
                            // 从地图宝物进入秘宝卷轴：联动到所在州府（秘宝页按 _cultProvinceId 使用它）。
                            if (_cultWorldId != world.worldId)
                            {
                                _cultDraftPersonId = 0;
                                _cultPersonId = _cultSectId = 0;
                                _cultFeedback = "";
                            }
                            _cultWorldId = world.worldId;
                            _cultDraftProvinceId = 0;
                            _cultPicker = null;
                            _cultProvinceId = treasure.provinceId;
                            _selectedProvinceId = treasure.provinceId;
                            SelectAtlasTreasure(treasure.id);
                        }
                    }
                    else if (pressedBattle > 0 && _atlasShowMilitary &&
                             MapMilitaryOverlay.HitBattle(world, current.mousePosition) == pressedBattle)
                    {
                        SelectAtlasBattle(pressedBattle);
                    }
                    else if (pressed > 0 && _atlasShowMilitary &&
                             MapMilitaryOverlay.HitArmy(world, current.mousePosition) == pressed)
                    {
                        // Below zoom 2.2, outside wallpaper mode, clicking a grouped marker zooms
                        // in to spread the group out instead of picking one entry.
                        if (MapMilitaryOverlay.HitArmyGroup(world, current.mousePosition) != null &&
                            !_wallpaperMode && MapZoom < 2.2f)
                        {
                            ExpandAtlasArmyGroup(current.mousePosition, mapRect);
                        }
                        else
                        {
                            SelectAtlasArmy(pressed);
                        }
                    }
                }
                // The event is consumed unless it is Ignore, and the method returns true either
                // way, because it owned this press.
                if (current.type != EventType.Ignore)
                {
                    current.Use();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns the click into a fraction of mapRect and adds that fraction of the view to the
        /// view's position to get the anchor. It then animates over 0.2 to a square of width
        /// min(view width, 0.4) centred on the anchor, clamped inside 0..1. For example, a full
        /// view (0,0,1,1) clicked at the centre moves to (0.3,0.3,0.4,0.4).
        /// </summary>
        private void ExpandAtlasArmyGroup(Vector2 point, Rect mapRect)
        {
            Vector2 normalized = new Vector2((point.x - mapRect.x) / mapRect.width, (point.y - mapRect.y) / mapRect.height);
            Vector2 anchor = _mapView.position + Vector2.Scale(normalized, _mapView.size);
            float width = Mathf.Min(_mapView.width, 0.40f);
            BeginAtlasMapViewMotion(new Rect(Mathf.Clamp(anchor.x - width * 0.5f, 0f, 1f - width),
                Mathf.Clamp(anchor.y - width * 0.5f, 0f, 1f - width), width, width), 0.2f);
            _mapPointerPressed = false;
        }

        private void DrawAtlasArmy()
        {
            FieldArmyData army = SelectedAtlasArmy();
            // In cultivation worlds the whole pane is delegated to DrawCultivationPerson. The
            // generic army layout below is used only for other worlds.
            if (army != null && World.isCultivation)
            {
                DrawCultivationPerson(army);
                return;
            }
            if (army == null)
            {
                AtlasTextLayout.Label(_tab == 2 ? "历史月份未记录修士详情。" : "当前修士已不存在，请重新选择军标。",
                    _mutedStyle);
                return;
            }
            CountryData country = World.countries == null
                ? null : World.countries.FirstOrDefault(c => c != null && c.id == army.countryId);
            AtlasTextLayout.Label((country == null ? "修士" : country.name) + "第" + army.id + "军", _headingStyle);
            DrawAtlasLocationButton("定位军队", TryAtlasArmyLocation(army, out Vector2 _),
                () => FocusAtlasArmyLocation(army), "暂无有效地图位置");

            GUILayout.BeginHorizontal();
            Rect swatch = GUILayoutUtility.GetRect(14f, 20f, GUILayout.Width(14f));
            Color countryColor;
            // If the country is missing or its colour string does not parse, the swatch is drawn
            // in AtlasGreen.
            if (country == null || !ColorUtility.TryParseHtmlString(country.color, out countryColor))
            {
                countryColor = AtlasGreen;
            }
            DrawPanel(new Rect(swatch.x, swatch.y + 4f, AtlasWindowGap, AtlasWindowGap), countryColor);
            AtlasTextLayout.Label((country == null ? "所属宗门未知" : country.name) + " · " +
                (army.isMobilized ? "动员军" : "常备军"), _mutedStyle);
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);
            // Values use invariant formatting, and supply is a fraction scaled to a percentage.
            // For example, a strength of 12345 shows as "12,345", and a supply of 0.734 shows as
            // "73%".
            AtlasArmyRow("战力", army.strength.ToString("N0", CultureInfo.InvariantCulture));
            AtlasArmyRow("士气", army.morale.ToString("0", CultureInfo.InvariantCulture) + "%");
            AtlasArmyRow("补给", (army.supply * 100d).ToString("0", CultureInfo.InvariantCulture) + "%");
            AtlasEntityLinkRow("当前", AtlasArmyProvinceName(army.currentProvinceId),
                army.currentProvinceId > 0 ? () => NavigateAtlasRegion(army.currentProvinceId) : null);
            // A target that equals the current province counts as no target, and it gets no
            // navigation link.
            bool hasTarget = army.targetProvinceId > 0 && army.targetProvinceId != army.currentProvinceId;
            AtlasEntityLinkRow("目标", hasTarget ? AtlasArmyProvinceName(army.targetProvinceId) : "暂无目标",
                hasTarget ? () => NavigateAtlasRegion(army.targetProvinceId) : null);
            // "Moved this month" needs a positive lastMovedAtMonth equal to elapsedMonths and a
            // previous province that differs from the current one. Failing that, the status is
            // "target set" if there is a target, otherwise "garrison". Paused takes precedence
            // over busy in the suffix.
            string status = army.lastMovedAtMonth > 0 && army.lastMovedAtMonth == World.elapsedMonths &&
                            army.previousProvinceId != army.currentProvinceId
                ? "本月调动"
                : hasTarget ? "目标已定" : "驻防";
            if (World.isPaused)
            {
                status += " · 已暂停";
            }
            else if (_snapshot != null && _snapshot.busy)
            {
                status += " · 推演中";
            }
            AtlasArmyRow("状态", status, true);

            GUILayout.Space(8f);
            if (AtlasTextLayout.Button("查看所属宗门", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                NavigateAtlasCountry(army.countryId);
            }

            // Groups armies of the same country in the same province, sorted by id, to drive the
            // wrap-around arrows. With 3 armies and the current one at index 0, "previous" goes to
            // (0+3-1)%3 = 2 and "next" goes to 1.
            FieldArmyData[] sameLocation = World.armies
                .Where(a => a != null && a.countryId == army.countryId && a.currentProvinceId == army.currentProvinceId)
                .OrderBy(a => a.id)
                .ToArray();
            if (sameLocation.Length > 1)
            {
                GUILayout.Space(8f);
                int index = Array.FindIndex(sameLocation, a => a.id == army.id);
                GUILayout.BeginHorizontal();
                if (AtlasTextLayout.Button("‹", _buttonStyle, GUILayout.Width(38f), GUILayout.Height(AtlasControlHeight)))
                {
                    NavigateAtlasArmy(sameLocation[(index + sameLocation.Length - 1) % sameLocation.Length].id);
                }
                AtlasTextLayout.Label("同地修士 " + (index + 1) + " / " + sameLocation.Length, _mutedStyle,
                    GUILayout.ExpandHeight(true));
                if (AtlasTextLayout.Button("›", _buttonStyle, GUILayout.Width(38f), GUILayout.Height(AtlasControlHeight)))
                {
                    NavigateAtlasArmy(sameLocation[(index + 1) % sameLocation.Length].id);
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Creates the two row styles once and reuses them. Because the value style is shared, its
        /// colour is set again on every call so emphasis from one row never carries into the next.
        /// </summary>
        private void AtlasArmyRow(string label, string value, bool emphasize = false)
        {
            if (_atlasArmyLabelStyle == null)
            {
                _atlasArmyLabelStyle = new GUIStyle(_mutedStyle)
                {
                    wordWrap = false,
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset()
                };
                SetAtlasArmyTextColor(_atlasArmyLabelStyle, AtlasMuted);
            }
            if (_atlasArmyValueStyle == null)
            {
                _atlasArmyValueStyle = new GUIStyle(_bodyStyle)
                {
                    wordWrap = true,
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset()
                };
            }
            SetAtlasArmyTextColor(_atlasArmyValueStyle, emphasize ? Accent : AtlasInk);
            // The label column is as wide as the larger of AtlasDossierLabelWidth and the measured
            // sample text, rounded up, so the values line up across rows.
            float labelWidth = Mathf.Ceil(Mathf.Max(AtlasDossierLabelWidth,
                _atlasArmyLabelStyle.CalcSize(new GUIContent("境界 / 职位")).x));
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(label, _atlasArmyLabelStyle, GUILayout.Width(labelWidth));
            GUILayout.Space(6f);
            AtlasTextLayout.Label(value, _atlasArmyValueStyle, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Sets all eight normal, hover, active and focused states, plus their on variants, so the
        /// text keeps its colour under hover or focus.
        /// </summary>
        private static void SetAtlasArmyTextColor(GUIStyle style, Color color)
        {
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = color;
            style.onNormal.textColor = style.onHover.textColor = style.onActive.textColor = style.onFocused.textColor = color;
        }

        private void DrawAtlasBattle()
        {
            // Reads the id stored by SelectAtlasBattle. If the battle has dropped out of
            // World.cultivationBattles, a notice is shown instead.
            CultivationBattleData battle = World?.cultivationBattles?
                .FirstOrDefault(value => value != null && value.id == _atlasSelectedBattleId);
            if (battle == null)
            {
                AtlasTextLayout.Label("这场战斗的详细记录已不在近期战报中。", _mutedStyle);
                return;
            }
            ProvinceData province = World.provinces?.FirstOrDefault(p => p != null && p.id == battle.provinceId);
            CountryData attacker = World.countries?.FirstOrDefault(c => c != null && c.id == battle.attackerId);
            CountryData defender = World.countries?.FirstOrDefault(c => c != null && c.id == battle.defenderId);
            AtlasTextLayout.Label((province?.name ?? "未知地区") + " · " + (battle.isActive ? "交战中" : "战斗结束"), _headingStyle);
            AtlasEntityLinkRow("进攻方", attacker?.name ?? "未知", attacker == null ? null : () => NavigateAtlasCountry(attacker.id));
            AtlasEntityLinkRow("防守方", defender?.name ?? "未知", defender == null ? null : () => NavigateAtlasCountry(defender.id));
            AtlasEntityLinkRow("战场", province?.name ?? "未知地区", province == null ? null : () => NavigateAtlasRegion(province.id));
            // startedAtMonth is a 1-based month count. For example, 14 gives year 2, month 2, and
            // 12 gives year 1, month 12.
            int startYear = (battle.startedAtMonth - 1) / 12 + 1;
            int startMonth = (battle.startedAtMonth - 1) % 12 + 1;
            AtlasArmyRow("开始时间", "第 " + startYear + " 年 " + startMonth + " 月 " + battle.startedAtDay + " 日");
            AtlasArmyRow("结果", battle.isActive ? "正在交战" : battle.outcome);
            AtlasArmyRow("陨落", battle.fallenNames == null || battle.fallenNames.Length == 0
                ? "暂无" : string.Join("、", battle.fallenNames));

            GUILayout.Space(8f);
            AtlasTextLayout.Label("参战修士", _headingStyle);
            // A null participant list is treated as empty. Each id is looked up among the living
            // first, then the deceased, and ids found in neither are skipped.
            int[] participants = battle.participantIds ?? new int[0];
            for (int i = 0; i < participants.Length; i++)
            {
                int id = participants[i];
                FieldArmyData person = World.armies?.FirstOrDefault(a => a != null && a.id == id)
                    ?? World.deceased?.FirstOrDefault(a => a != null && a.id == id);
                if (person != null)
                {
                    AtlasEntityLink(person.name + " · " + CultivationRealm(person) + (person.isDead ? " · 已陨落" : " · 健康 " + person.health.ToString("0") + "%"),
                        () => NavigateAtlasArmy(person.id), null);
                }
            }
        }

        /// <summary>
        /// Falls back to the "location unknown" text when there is no world, no province list, or
        /// no match for the id.
        /// </summary>
        private string AtlasArmyProvinceName(int id)
        {
            ProvinceData province = World == null || World.provinces == null
                ? null : World.provinces.FirstOrDefault(item => item != null && item.id == id);
            return province == null ? "位置未知" : province.name;
        }

        /// <summary>
        /// In tab 2 with a history frame, this caps the chronicle at that frame's month; otherwise
        /// int.MaxValue places no cap.
        /// </summary>
        private int AtlasChronicleThroughMonth
            => _tab == 2 && _historyFrame != null ? _historyFrame.elapsedMonth : int.MaxValue;

        /// <summary>
        /// Filter 2 is battles and 3 is followed. Filter 1 is the selected country, looked up in
        /// the history world while in tab 2. Any other value, including 0, gets the world title.
        /// </summary>
        private string AtlasChronicleFilterTitle(int countryId)
        {
            if (_historyFilter == 2)
            {
                return "战事纪事";
            }
            if (_historyFilter == 3)
            {
                return "关注纪事";
            }
            if (_historyFilter != 1)
            {
                return "世界大事";
            }
            CountryData[] countries = _tab == 2 && _historyWorld != null ? _historyWorld.countries : World == null ? null : World.countries;
            CountryData country = countries == null
                ? null : countries.FirstOrDefault(c => c != null && c.id == countryId);
            return country == null
                ? "本宗纪事 · 请先选择宗门"
                : "本宗纪事 · " + country.name;
        }

        private void DrawAtlasChronicleFilters()
        {
            AtlasTextLayout.Label("选择纪事范围", _headingStyle);
            GUILayout.Space(8f);
            // The buttons are shown in the order 0, 1, 3, 2, which differs from the filter codes'
            // numeric order.
            DrawAtlasChronicleFilter("世界大事", 0);
            DrawAtlasChronicleFilter("本宗", 1);
            DrawAtlasChronicleFilter("关注", 3);
            DrawAtlasChronicleFilter("战事", 2);
            GUILayout.Space(8f);
            // In tab 2 a positive history country takes precedence; otherwise the map selection
            // _selectedId is used.
            int countryId = _tab == 2 && _historyCountryId > 0 ? _historyCountryId : _selectedId;
            AtlasTextLayout.Label(AtlasChronicleFilterTitle(countryId), _mutedStyle);
            if (_historyFilter == 1 && countryId <= 0)
            {
                AtlasTextLayout.Label("在地图上选择宗门后，显示它的相关事件。", _bodyStyle);
            }
            if (_historyFilter == 3)
            {
                CultivationFollows(0);
                AtlasTextLayout.Label("已关注 " + _atlasFollowedCountries.Count
                    + " 个宗门、" + _cultFollowedPeople.Count + " 位修士。", _bodyStyle);
            }
            GUILayout.Space(AtlasWindowGap);
            if (AtlasTextLayout.Button("查看纪事", _accentButtonStyle, GUILayout.Height(AtlasControlHeight)))
            {
                OpenAtlasPane(AtlasPane.Chronicle);
            }
        }

        /// <summary>
        /// Ignores null items, items with an empty id, and calls made with no world. It defers only
        /// when deferral is active and the event window is already open.
        /// </summary>
        private void SelectAtlasChronicleEvent(WorldEventData item)
        {
            if (item == null || World == null || string.IsNullOrEmpty(item.id))
            {
                return;
            }
            if (AtlasDeferWindowChange && IsAtlasWindowOpen(AtlasPane.ChronicleEvent))
            {
                _atlasWindowActions.Enqueue(() => SelectAtlasChronicleEvent(item));
                return;
            }
            // An event counts as new when either its id or its world id differs, so the same id in
            // another world is still treated as new. Only a new event collapses the opportunity
            // section and resets the window to section 0, so reopening the same event keeps its
            // state.
            bool changed = _atlasChronicleEventId != item.id || _atlasChronicleEventWorldId != World.worldId;
            _atlasChronicleEventId = item.id;
            _atlasChronicleEventWorldId = World.worldId;
            OpenAtlasPane(AtlasPane.ChronicleEvent);
            if (changed)
            {
                _atlasChronicleOpportunityExpanded = false;
                SetAtlasWindowSection(AtlasPane.ChronicleEvent, 0);
            }
        }
    }
}
