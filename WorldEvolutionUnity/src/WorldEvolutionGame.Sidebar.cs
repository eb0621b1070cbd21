using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Lazily yields one marker per city that should be drawn or reserved, in priority order.
        /// Returns nothing when cities, countries or cells are null. Ordinary settlements share a
        /// budget, so the ordering decides which of them get a place.
        /// </summary>
        IEnumerable<MapCityMarker> MapCityMarkers(Rect mapRect, WorldData world, bool reserveSelection)
        {
            if (world?.cities == null || world.countries == null) yield break;
            if (world.cells == null) yield break;
            var geographic = MapVisualRenderer.IsCultivationAtlas;
            // On the geographic atlas only the ids in this set may appear; elsewhere it stays null
            // and no city is filtered by it.
            HashSet<int> physicalSites = geographic ? MapSettlementPresence.VisibleIds(world, mapRect.size) : null;
            // Ordinary (non-capital) settlements appear only on layer 0. On the geographic atlas
            // they need zoom 1.65 or more; otherwise cultivation worlds, wallpaper mode or zoom
            // 1.5 or more enable them.
            var showOrdinary = _mapLayer == 0 && (geographic ? MapZoom >= 1.65f : (world.isCultivation || _wallpaperMode || MapZoom >= 1.5f));
            // Outside cultivation worlds the ordinary count scales with map width, one per 28
            // pixels, clamped to between 20 and 60. A 1120 pixel map allows 40 before the upper
            // clamp applies.
            var ordinaryLimit = showOrdinary ? (world.isCultivation ? world.cities.Length : Mathf.Clamp(Mathf.RoundToInt(mapRect.width / 28f), 20, 60)) : 0;
            // Counts ordinary settlements that have taken a slot so far; capitals never count
            // against ordinaryLimit.
            var ordinaryShown = 0;
            // Null entries are dropped before ordering. Outside cultivation worlds the most
            // populous cities come first, so they claim the limited ordinary slots.
            IEnumerable<CityData> orderedCities = world.cities.Where(c => c != null);
            orderedCities = world.isCultivation
                // Grottoes claim their label seats first; ties keep id order.
                ? orderedCities.OrderByDescending(c => MapLandmarkArtwork.SettlementKind(false, c.name, null) == MapLandmarkKind.Grotto).ThenBy(c => c.id)
                : orderedCities.OrderByDescending(c => c.population);
            foreach (var city in orderedCities)
            {
                // A cell index must lie in the width × height grid because it is used to index
                // world.cells below.
                if (city.cellIndex < 0 || city.cellIndex >= world.width * world.height) continue;
                if (physicalSites != null && !physicalSites.Contains(city.id)) continue;
                if (geographic && MapSectExtinctionEffects.ReplacesSettlement(world, city.id)) continue;
                var province = world.provinces == null
                    ? null
                    : world.provinces.FirstOrDefault(p => p.id == city.provinceId);
                // The cell value is the id of the country owning the city's cell, matched against
                // country ids on the next line.
                var owner = world.cells[city.cellIndex];
                var country = world.countries.FirstOrDefault(c => c.id == owner);
                // A city counts as a capital only while its country is alive and names it as
                // capital. Capitals bypass the ordinary limit.
                var capital = country != null && country.isAlive && country.capitalCityId == city.id;
                var selected = owner == _selectedId || (province != null && province.id == _selectedProvinceId);
                var showOrdinaryCity = showOrdinary && !capital && ordinaryShown < ordinaryLimit;
                // The selected country or province can make a city visible on layer 2. On the
                // geographic atlas, cities in the selected province are visible on any layer.
                var visible = capital || showOrdinaryCity || (_mapLayer == 2 && selected)
                    || (geographic && province != null && province.id == _selectedProvinceId);
                // With reserveSelection on layer 2, hidden cities are still yielded, but with
                // visible false, so callers can reserve their space without drawing them.
                if (!visible && !(reserveSelection && _mapLayer == 2)) continue;
                var point = MapCellToScreen(city.cellIndex, mapRect, world);
                // Cultivation markers skip this icon-size frame test. The landmark-bounds overlap
                // check further down filters them instead.
                var inFrame = world.isCultivation || IsMapPointVisible(point, mapRect, MapIconSizing.CitySize(capital, MapZoom) * .5f);
                if (!inFrame) continue;
                // The slot is taken before the cultivation overlap test. A cultivation settlement
                // whose artwork lies wholly off the map still uses up one of the ordinary slots.
                if (showOrdinaryCity) ordinaryShown++;
                if (world.isCultivation && !mapRect.Overlaps(MapLandmarkArtwork.Bounds(point,
                    MapLandmarkArtwork.SettlementKind(capital, city.name, province?.name), MapZoom))) continue;
                // Markers always leave here fully opaque. Label fading is applied separately when
                // drawing.
                yield return new MapCityMarker { city = city, province = province, point = point, capital = capital, visible = visible, opacity = 1f };
            }
        }
        /// <summary>
        /// Finds the city under a pointer position and returns its cell index, or false with cell
        /// −1. It returns nothing when city display is off or the point is outside the map. When
        /// markers overlap, the one nearest by squared distance wins.
        /// </summary>
        bool TryHitCityMarker(Vector2 point, Rect mapRect, WorldData world, out int cell)
        {
            cell = -1;
            if (!_atlasShowCities || !mapRect.Contains(point)) return false;
            var best = float.PositiveInfinity;
            foreach (var marker in VisibleCityMarkers(mapRect, world))
            {
                if (world.isCultivation)
                {
                    // Cultivation landmarks are hit only on painted ink, not on their bounding
                    // box. Nearly transparent or hidden markers (opacity 0.05 or less) are
                    // ignored.
                    var bounds = CityLandmarkBounds(marker);
                    var kind = MapLandmarkArtwork.SettlementKind(marker.capital, marker.city.name, marker.province?.name);
                    if (!marker.visible || marker.opacity <= 0.05f || !MapLandmarkArtwork.ContainsInk(bounds, kind, point)) continue;
                    var distance = (bounds.center - point).sqrMagnitude;
                    // The comparison is strict, so on equal distances the marker met first keeps
                    // the hit.
                    if (distance >= best) continue;
                    best = distance;
                    cell = marker.city.cellIndex;
                }
                else
                {
                    // Plain symbols use a square of the icon diameter centred on the city point.
                    // Distance is measured from the point itself rather than from a box centre.
                    var diameter = MapIconSizing.CitySize(marker.capital, MapZoom);
                    var bounds = new Rect(marker.point - Vector2.one * diameter * .5f, Vector2.one * diameter);
                    var distance = (marker.point - point).sqrMagnitude;
                    if (!bounds.Contains(point) || distance >= best) continue;
                    best = distance;
                    cell = marker.city.cellIndex;
                }
            }
            // cell stays −1 unless some marker accepted the point, so this is true exactly when a
            // hit was recorded.
            return cell >= 0;
        }
        /// <summary>
        /// Draws settlement symbols and their labels for one frame. It passes reserveSelection as
        /// true, so on layer 2 hidden selected-area cities still come through. Those only have
        /// their label rectangle reserved and are never drawn.
        /// </summary>
        void DrawCityMarkers(Rect mapRect, WorldData world)
        {
            if (world == null) return;
            // Off layer 0 the label-collision list is rebuilt here. On layer 0 it is left as it
            // is, so rectangles already in it are kept.
            if (_mapLayer != 0) _mapLabelBounds.Clear();
            if (_mapLayer != 0 || !_atlasShowNames) ReserveCityLandmarks(mapRect, world);
            var zoom = MapZoom;
            foreach (var marker in MapCityMarkers(mapRect, world, true))
            {
                var city = marker.city;
                var province = marker.province;
                var capital = marker.capital;
                var point = marker.point;
                // Hidden markers skip their symbol but continue on, so their label rectangle can
                // still be recorded below.
                if (marker.visible) {
                    if (world.isCultivation) DrawCityLandmark(marker, mapRect);
                    else DrawMapCitySymbol(point, capital);
                }
                // Capitals and cities in the selected province always get a label when visible.
                // Other cities need layer 0 and zoom 2.2 or more, or wallpaper mode outside
                // cultivation worlds.
                var showLabel = marker.visible && (capital || (_mapLayer == 0 && (world.isCultivation ? zoom >= 2.2f : (_wallpaperMode || zoom >= 2.2f))) || (province != null && province.id == _selectedProvinceId));
                // The geographic atlas overrides the rule above: only visible cities in the
                // selected province are labelled, and every other marker is skipped entirely.
                if (MapVisualRenderer.IsCultivationAtlas) showLabel = marker.visible && province != null && province.id == _selectedProvinceId;
                if (MapVisualRenderer.IsCultivationAtlas && !showLabel) continue;
                var label = world.isCultivation ? CityLandmarkName(marker, world) : MapName(city.name, "城镇");
                var fontScale = Mathf.Sqrt(MapVisualRenderer.SymbolScale);
                _cityLabelStyle.font = _mapFont ?? MapNameFont;
                _cityLabelStyle.fontStyle = FontStyle.Normal;
                // The base size is 19 or 17 for cultivation capitals or towns, and 23 or 22
                // otherwise, times the square root of SymbolScale. With SymbolScale 4 an ordinary
                // town gets 22 × 2 = 44.
                var authoredSize = Mathf.RoundToInt((world.isCultivation ? (capital ? 19 : 17) : (capital ? 23 : 22)) * fontScale);
                // On the geographic atlas text stops growing past zoom 1.75, while placement below
                // still scales with the full zoom.
                var inkScale = MapVisualRenderer.IsCultivationAtlas ? Mathf.Min(zoom, 1.75f) : zoom;
                var content = new GUIContent(label);
                _cityLabelStyle.fontSize = authoredSize;
                // Measures the text at the unscaled size; that size sets the offset from the
                // symbol. The second measurement at the scaled size sets the rectangle itself.
                var authoredSize2 = _cityLabelStyle.CalcSize(content);
                _cityLabelStyle.fontSize = Mathf.Max(1, Mathf.RoundToInt(authoredSize * inkScale));
                var size = _cityLabelStyle.CalcSize(content);
                var w = size.x + 10f * inkScale;
                var h = size.y + 4f * inkScale;
                // Cultivation text hangs below its scaled painted symbol.
                Vector2 center;
                if (world.isCultivation)
                {
                    var kind = MapLandmarkArtwork.SettlementKind(capital, city.name, province != null ? province.name : null);
                    var visibleArtwork = MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(Vector2.zero, kind, 1), kind);
                    center = point + Vector2.up * (visibleArtwork.yMax + 3f + (authoredSize2.y + 4f) * .5f) * zoom;
                } else center = point + Vector2.right * ((capital ? AtlasWindowGap : 9f) + (authoredSize2.x + 10f) * .5f) * zoom;
                var labelRect = new Rect(center.x - w * .5f, center.y - h * .5f, w, h);
                if (!labelRect.Overlaps(mapRect)) continue;
                // The rectangle is recorded even when the label ends up hidden or fully faded, so
                // it still blocks that space for later labels.
                _mapLabelBounds.Add(labelRect);
                // Ordinary cultivation labels fade in as zoom moves from 1.9 to 2.5;
                // capitals and the selected province show fully.
                var fade = world.isCultivation && !capital && !(province != null && province.id == _selectedProvinceId)
                    ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.9f, 2.5f, zoom))
                    : 1f;
                // Example: at zoom 2.2, InverseLerp gives 0.5 and SmoothStep gives 0.5, so the
                // label draws at half strength. Below 1.9 it is skipped.
                if (!showLabel || fade <= 0f) continue;
                DrawMapLabel(labelRect, label, _cityLabelStyle, MapTextInk, fade * marker.opacity);
            }
        }
        /// <summary>
        /// Cleans a place name for display. Empty or blank names, and names with the given
        /// unnamed-sect prefix, give the fallback instead.
        /// </summary>
        static string MapName(string name, string fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            if (name.StartsWith("未命名宗门", StringComparison.Ordinal)) return fallback;
            var end = name.Length;
            while (end > 0 && char.IsDigit(name[end - 1])) end--;
            if (end >= name.Length || end <= 0 || (name[end - 1] != '城' && name[end - 1] != '省')) return name;
            return name.Substring(0, end);
        }
        /// <summary>
        /// Numbers 0 to 10 map to their Chinese numerals; negatives and anything above 10 fall back
        /// to decimal digits.
        /// </summary>
        static string ChineseNumber(int number)
        {
            var names = new[] { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };
            return number >= 0 && number < names.Length ? names[number] : number.ToString();
        }
        /// <summary>
        /// Draws the sidebar at fixed screen coordinates: a row of four tab buttons above a
        /// vertically scrolling area that holds the active tab's editor.
        /// </summary>
        void DrawSidebar()
        {
            DrawPanel(new Rect(876, 92, 384, 548), Panel);
            string[] labels = new[] { "宗门", "世界", "历史", "系统" };
            for (var i = 0; i < labels.Length; i++)
            {
                if (!DrawButton(new Rect(891 + i * 89, 105, 82, 38), labels[i], _tab == i)) continue;
                // Only a change of tab resets the scroll and repaints, so clicking the open tab
                // does nothing.
                if (_tab != i) {
                    _tab = i;
                    _sidebarScroll = Vector2.zero;
                    if (MapWorld != null) PaintMap(MapWorld);
                }
            }
            GUILayout.BeginArea(new Rect(892, 152, 352, 472));
            // The scroll position is stored each frame so it survives IMGUI's repeated redraws.
            // Any tab index above 2 shows the system page.
            _sidebarScroll = GUILayout.BeginScrollView(_sidebarScroll, false, true);
            switch (_tab)
            {
                case 0: DrawCountryEditor(); break;
                case 1: DrawWorldEditor(); break;
                case 2: DrawHistory(); break;
                default: DrawSystem(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
        /// <summary>
        /// Shows the selected country's status and relations, then the editable draft fields and
        /// the memory editor. The draft values reach the country only when the save button calls
        /// SaveCountry.
        /// </summary>
        void DrawCountryEditor()
        {
            var country = SelectedCountry();
            if (country == null)
            {
                AtlasTextLayout.Label("在地图上选择一个宗门。", _bodyStyle);
                return;
            }
            AtlasTextLayout.Label(country.name + (country.isAlive ? "" : " · 已灭亡"), _headingStyle);
            AtlasTextLayout.Label("领土 " + country.territoryCount + "  ·  人口 " + country.population.ToString("N0"), _mutedStyle);
            // The capital is looked up by id in the live world's city list; nothing is shown if it
            // is missing or the list is null.
            var capital = World.cities == null ? null : World.cities.FirstOrDefault(c => c.id == country.capitalCityId);
            if (capital != null) AtlasTextLayout.Label("山门 " + capital.name, _mutedStyle);
            if (country.currentPolicy != null) AtlasTextLayout.Label("当前方针：" + ActionLabel(country.currentPolicy.action) + TargetLabel(country.currentPolicy.targetCountryId), _bodyStyle);
            if (country.atWarWith != null && country.atWarWith.Length > 0) AtlasTextLayout.Label("交战：" + CountryNames(country.atWarWith), _bodyStyle);
            if (country.alliedWith != null && country.alliedWith.Length > 0) AtlasTextLayout.Label("盟友：" + CountryNames(country.alliedWith), _mutedStyle);
            ShowProvinceAndWar(country);
            GUILayout.Space(10);
            Field("名称", ref _draft.name);
            DrawAtlasSectDispositionChoices();
            DrawAtlasSectRoadChoices();
            Field("人口", ref _draft.population);
            Field("经济 0–100", ref _draft.economy);
            Field("稳定 0–100", ref _draft.stability);
            Field("战力 0–100", ref _draft.military);
            Field("传承 0–100", ref _draft.technology);
            Field("灵石", ref _draft.treasury);
            GUILayout.Space(8);
            if (AtlasTextLayout.Button("保存宗门设定", _accentButtonStyle, GUILayout.Height(38))) SaveCountry();

            GUILayout.Space(14);
            AtlasTextLayout.Label("宗门记忆", _headingStyle);
            // Each memory is a button marked filled when enabled; clicking it loads it into the
            // editor below via SelectMemory.
            if (country.memories != null) foreach (var memory in country.memories)
                if (AtlasTextLayout.Button((memory.enabled ? "● " : "○ ") + memory.text, _buttonStyle, GUILayout.MinHeight(42))) SelectMemory(memory);
            AtlasTextLayout.Label(_selectedMemory == null ? "新增记忆" : "编辑所选记忆", _mutedStyle);
            var memoryText = GUILayout.TextArea(_memoryText, _textAreaStyle, GUILayout.MinHeight(70));
            // Each edit to the text or the toggle marks the memory dirty and bumps
            // _memoryRevision, so each change can be told apart from earlier ones.
            if (memoryText != _memoryText) { _memoryText = memoryText; _memoryDirty = true; _memoryRevision++; }
            var enabled = AtlasTextLayout.Toggle(_memoryEnabled, "启用此记忆");
            if (enabled != _memoryEnabled) { _memoryEnabled = enabled; _memoryDirty = true; _memoryRevision++; }
            GUILayout.BeginHorizontal();
            if (AtlasTextLayout.Button("新增", _buttonStyle, GUILayout.Height(36))) SaveMemory(true);
            if (AtlasTextLayout.Button("保存", _buttonStyle, GUILayout.Height(36))) SaveMemory(false);
            if (AtlasTextLayout.Button("删除", _buttonStyle, GUILayout.Height(36))) DeleteMemory();
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
        }
        /// <summary>
        /// Edits the shared background text with the same dirty-and-revision tracking as memories.
        /// The buttons below only set _confirmation to 1, 2 or 5; no world is created or imported
        /// in this method.
        /// </summary>
        void DrawWorldEditor()
        {
            AtlasTextLayout.Label("共享世界背景", _headingStyle);
            AtlasTextLayout.Label("记录这片天地的共同背景与设定。", _mutedStyle);
            var background = GUILayout.TextArea(_backgroundDraft, _textAreaStyle, GUILayout.MinHeight(150));
            if (background != _backgroundDraft) { _backgroundDraft = background; _backgroundDirty = true; _backgroundRevision++; }
            if (World != null && AtlasTextLayout.Button("保存世界背景", _accentButtonStyle, GUILayout.Height(38))) SaveBackground();
            GUILayout.Space(16);
            AtlasTextLayout.Label("开局", _headingStyle);
            AtlasTextLayout.Label("创建包含" + _atlasOpeningSectCount + "个宗门的随机世界，开局保持暂停。", _bodyStyle);
            if (AtlasTextLayout.Button("创建随机世界", _buttonStyle, GUILayout.Height(42f))) _confirmation = 1;
            GUILayout.Space(8);
            AtlasTextLayout.Label("示例世界", _headingStyle);
            AtlasTextLayout.Label("斗破苍穹 · 西北群雄", _bodyStyle);
            if (AtlasTextLayout.Button("导入示例", _buttonStyle, GUILayout.Height(42f))) _confirmation = 2;
            GUILayout.Space(8);
            AtlasTextLayout.Label("明朝崇祯 · 约1635年（试验地图）", _bodyStyle);
            if (AtlasTextLayout.Button("导入崇祯地图", _buttonStyle, GUILayout.Height(42))) _confirmation = 5;
        }
        /// <summary>
        /// Shows the replay controls and an event list. With no frame loaded it shows the current
        /// map; once a frame arrives, the list narrows to events of that frame's month.
        /// </summary>
        void DrawHistory()
        {
            AtlasTextLayout.Label("历史与版图回放", _headingStyle);
            if (World == null || _snapshot?.historyRange == null)
            {
                AtlasTextLayout.Label("创建或载入世界后可查看历史。", _bodyStyle);
                return;
            }
            var range = _snapshot.historyRange;
            // Until a frame has arrived the slider and step buttons start from the latest recorded
            // month.
            var month = _historyFrame?.elapsedMonth ?? range.lastElapsedMonth;
            AtlasTextLayout.Label("已记录游戏月：" + range.firstElapsedMonth + " – " + range.lastElapsedMonth, _mutedStyle);
            // The slider is drawn only when the range spans more than one month, since a
            // zero-width range gives it nothing to move over.
            if (range.lastElapsedMonth > range.firstElapsedMonth)
            {
                var value = Mathf.Clamp(Mathf.RoundToInt(GUILayout.HorizontalSlider(month, range.firstElapsedMonth, range.lastElapsedMonth)), range.firstElapsedMonth, range.lastElapsedMonth);
                // Comparing with the pending month stops the same request being resent on every
                // GUI pass while its reply is still outstanding.
                if (value != month && value != _requestedHistoryMonth) RequestHistory(value);
            }
            GUILayout.BeginHorizontal();
            if (AtlasTextLayout.Button("◀ 上月", _buttonStyle, GUILayout.Height(34))) RequestHistory(Math.Max(range.firstElapsedMonth, month - 1));
            if (AtlasTextLayout.Button("下月 ▶", _buttonStyle, GUILayout.Height(34))) RequestHistory(Math.Min(range.lastElapsedMonth, month + 1));
            GUILayout.EndHorizontal();
            if (_historyFrame != null)
            {
                AtlasTextLayout.Label("第 " + _historyFrame.year + " 年 " + _historyFrame.month + " 月初的疆域", _bodyStyle);
                if (AtlasTextLayout.Button("返回当前地图", _accentButtonStyle, GUILayout.Height(35))) { _historyFrame = null; _historyWorld = null; _historyCountryId = 0; if (World != null) PaintMap(World); }
                ShowHistoricalCountry();
            }
            else AtlasTextLayout.Label("拖动时间轴，或点击下方事件回看当时版图。", _mutedStyle);
            GUILayout.Space(10);
            AtlasTextLayout.Label("真实事件", _headingStyle);
            GUILayout.BeginHorizontal();
            if (AtlasTextLayout.Button("全部", _historyFilter == 0 ? _accentButtonStyle : _buttonStyle, GUILayout.Height(34))) _historyFilter = 0;
            if (AtlasTextLayout.Button("本宗", _historyFilter == 1 ? _accentButtonStyle : _buttonStyle, GUILayout.Height(34))) _historyFilter = 1;
            if (AtlasTextLayout.Button("战争", _historyFilter == 2 ? _accentButtonStyle : _buttonStyle, GUILayout.Height(34))) _historyFilter = 2;
            GUILayout.EndHorizontal();
            if (World.events == null || World.events.Length == 0) { AtlasTextLayout.Label("世界尚无事件。", _bodyStyle); return; }
            var shown = 0;
            // Walks events newest first and stops after 60 entries have been shown.
            for (var i = World.events.Length - 1; i >= 0 && shown < 60; i--)
            {
                var item = World.events[i];
                if (_historyFrame != null && item.elapsedMonth != _historyFrame.elapsedMonth) continue;
                // During replay the "own sect" filter follows the replay country; otherwise it
                // uses the selected country.
                var player = _historyFrame != null && _historyCountryId > 0 ? _historyCountryId : _selectedId;
                if (_historyFilter == 1 && item.countryId != player && item.otherCountryId != player) continue;
                if (_historyFilter == 2 && !IsWarEvent(item.type)) continue;
                AtlasTextLayout.Label(item.year + "年" + item.month + "月", _mutedStyle);
                var text = item.text ?? "";
                // The button height estimates 18 characters per line. A 40-character event gives 3
                // lines and 24 + 69 = 93 pixels. One line would give 47 and is raised to 56, and
                // the clamp caps it at 138.
                var lines = Math.Max(1, (text.Length + 17) / 18);
                var height = Mathf.Clamp(24 + lines * 23, 56, 138);
                if (DrawAtlasEventButton(text, item, _buttonStyle, GUILayout.Height(height))) RequestHistory(item.elapsedMonth);
                GUILayout.Space(7); shown++;
            }
            if (shown == 0) AtlasTextLayout.Label("这个月份或筛选条件下没有事件。", _mutedStyle);
        }
        /// <summary>
        /// Clamps the month into the recorded range, remembers it as pending and asks the bridge
        /// for that month's frame. Without a history range it does nothing.
        /// </summary>
        void RequestHistory(int elapsedMonth)
        {
            if (_snapshot?.historyRange == null) return;
            var range = _snapshot.historyRange;
            elapsedMonth = Mathf.Clamp(elapsedMonth, range.firstElapsedMonth, range.lastElapsedMonth);
            _requestedHistoryMonth = elapsedMonth;
            Send(new BridgeCommand { cmd = "historyAt", elapsedMonth = elapsedMonth });
        }
        /// <summary>
        /// Installs a replay frame and clears the pending month. It builds a world that takes
        /// ownership, size, date and country stats from the frame, and takes terrain, rivers,
        /// provinces and cities from the current world. It does nothing when no current world is
        /// loaded.
        /// </summary>
        void ApplyHistoryFrame(HistoryReplayFrameData frame)
        {
            var current = World;
            if (current == null) return;
            _historyFrame = frame;
            _requestedHistoryMonth = -1;
            // The replay country stays the same if it exists in the frame. Otherwise it falls back
            // to the selected country, then to the frame's first country, then to 0.
            if (frame.countries == null || !frame.countries.Any(c => c.id == _historyCountryId))
                _historyCountryId = frame.countries != null && frame.countries.Any(c => c.id == _selectedId) ? _selectedId : frame.countries != null && frame.countries.Length > 0 ? frame.countries[0].id : 0;
            _historyWorld = new WorldData {
                isCultivation = current.isCultivation, mapGeometryVersion = current.mapGeometryVersion,
                settlementSelectionVersion = current.settlementSelectionVersion, novelOrigin = current.novelOrigin,
                coastlineVersion = current.coastlineVersion, terrainGenerationVersion = current.terrainGenerationVersion,
                ecologyVersion = current.ecologyVersion, terrainTemplate = current.terrainTemplate, seed = current.seed,
                width = frame.width, height = frame.height, cells = frame.cells, elevation = current.elevation,
                temperature = current.temperature, moisture = current.moisture, biomes = current.biomes,
                landforms = current.landforms, ecoBiomes = current.ecoBiomes, snowCover = current.snowCover,
                rivers = current.rivers, riverDownstream = current.riverDownstream, geographyVersion = current.geographyVersion, riverFlow = current.riverFlow, waterBodyIds = current.waterBodyIds, lakes = current.lakes,
                provinceIds = current.provinceIds, provinces = current.provinces, cities = current.cities,
                year = frame.year, month = frame.month,
                countries = frame.countries == null ? new CountryData[0] : frame.countries.Select(country => new CountryData {
                    id = country.id, name = country.name, color = country.color, isAlive = country.isAlive,
                    territoryCount = country.territoryCount, population = country.population, economy = country.economy,
                    stability = country.stability, military = country.military, capitalCityId = country.capitalCityId
                }).ToArray()
            };
            // The map is repainted only while the history tab is open. Otherwise the frame is
            // stored and shown later.
            if (_tab == 2) PaintMap(_historyWorld);
        }
        /// <summary>
        /// Shows the replay country's territory, population and economy as they stood in the frame.
        /// Economy is formatted with invariant culture to at most one decimal.
        /// </summary>
        void ShowHistoricalCountry()
        {
            if (_historyFrame?.countries == null) return;
            var country = _historyFrame.countries.FirstOrDefault(c => c.id == _historyCountryId);
            if (country == null) return;
            GUILayout.Space(8);
            AtlasTextLayout.Label(country.name + " · 当时状态", _headingStyle);
            AtlasTextLayout.Label("领土 " + country.territoryCount + " · 人口 " + country.population.ToString("N0") + " · 经营 " + country.economy.ToString("0.#", CultureInfo.InvariantCulture), _bodyStyle);
        }

        /// <summary>
        /// Decides which event types the war filter keeps. Matching is exact and case-sensitive
        /// against these ten type names.
        /// </summary>
        static bool IsWarEvent(string eventType)
            => eventType == "WarDeclared" || eventType == "Battle" || eventType == "Siege"
               || eventType == "ProvinceChanged" || eventType == "Extinction" || eventType == "Peace"
               || eventType == "Mobilization" || eventType == "Demobilization" || eventType == "March" || eventType == "WarGoal";
    }
}
