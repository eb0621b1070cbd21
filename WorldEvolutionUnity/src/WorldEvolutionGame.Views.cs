/*
 * Draws the immediate-mode GUI for the atlas log window and the map-editing panel, using Unity's
 * GUI and GUILayout calls every time the GUI is drawn. The log window shows either the world's
 * event list or the runtime message list, newest first, one row per entry. The map editor has
 * eight sections chosen from a 2×4 button grid. Each section edits shared draft fields (name,
 * radius, ids, tool) and sends changes through SubmitAtlasMapEdit or Send as BridgeCommand
 * actions. Because the drafts are shared, switching section or selection reloads only the fields
 * that the new view shows, and only when the selected id actually changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        private void DrawAtlasLogContent(Rect r)
        {
            // A true return from the header means the window was closed, so the window is hidden
            // and any drag still in progress is dropped with it.
            if (DrawAtlasLogWindowHeader(r, "日志", _atlasLogWindow, true))
            {
                _atlasLogVisible = false;
                _atlasDraggingLogWindow = null;
            }

            // Two tabs share the width left after the margins, capped at 112 each. For example, a
            // width of 300 gives (300−36)/2 = 132, which is capped to 112, while a width of 200
            // gives 82.
            float tabWidth = Mathf.Min(112, (r.width - 36) / 2);
            int tabIndex = 0;
            for (int i = 0; i < AtlasLogTabs.Length; i++)
            {
                if (DrawButton(new Rect(r.x + 14 + tabIndex++ * (tabWidth + 3), r.y + 54, tabWidth, 34), AtlasLogTabs[i], (int)_atlasLogTab == i))
                {
                    _atlasLogTab = (AtlasLogTab)i;
                    // Switching tabs resets the scroll position, so the other list does not open
                    // partway down.
                    _atlasLogScroll = Vector2.zero;
                }
            }

            DrawPanel(new Rect(r.x + 14, r.y + 92, r.width - 28, 1), AtlasSoft);
            // The content width has a floor of 240, and DrawAtlasLogLine uses this field for its
            // wrap width, so it must be set before any lines are drawn.
            _atlasLogContentWidth = Mathf.Max(240, r.width - 50);
            GUILayout.BeginArea(new Rect(r.x + 14, r.y + 101, r.width - 28, r.height - 138));
            _atlasLogScroll = GUILayout.BeginScrollView(_atlasLogScroll);
            GUILayout.BeginVertical(GUILayout.Width(_atlasLogContentWidth));
            // The derived styles are rebuilt only when the body style object is replaced, which
            // avoids allocating new GUIStyles on every GUI pass.
            if (!ReferenceEquals(_atlasLogTextSource, _bodyStyle))
            {
                _atlasLogTextSource = _bodyStyle;
                _atlasLogLineStyle = new GUIStyle(_bodyStyle) { fontSize = 16, wordWrap = true, clipping = TextClipping.Clip, richText = false };
                _atlasLogDateStyle = new GUIStyle(_mutedStyle) { fontSize = AtlasMutedFontSize, wordWrap = false, richText = false };
            }
            GUIStyle lineStyle = _atlasLogLineStyle;
            GUIStyle dateStyle = _atlasLogDateStyle;
            DrawAtlasWorldOrRuntimeLog(lineStyle, dateStyle);
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // The footer wording depends on the tab: the runtime tab shows a count of stored
            // messages, and the world tab states that the newest entries come first.
            string footer = _atlasLogTab == AtlasLogTab.Runtime ? "最近 " + _atlasRuntimeLog.Count + " 条运行消息" : "最新动态在前";
            AtlasText.Label(new Rect(r.x + 14, r.yMax - AtlasPrimaryControlHeight, r.width - 28, 28), footer, dateStyle);
            // The tooltip is drawn last so it paints over the log content within this window.
            DrawAtlasLogTooltip(r);
        }
        private void DrawAtlasLogTooltip(Rect owner)
        {
            // Drawing happens only during Repaint, only while the pointer is inside the owning
            // window and only when a control has set GUI.tooltip. Layout events therefore never
            // see this extra rectangle.
            if (!GUI.enabled || Event.current.type != EventType.Repaint ||
                !owner.Contains(Event.current.mousePosition) || string.IsNullOrEmpty(GUI.tooltip))
                return;

            string tooltip = GUI.tooltip;
            GUIStyle style = new GUIStyle(_bodyStyle) { fontSize = 16, richText = false, wordWrap = true };
            float width = Mathf.Min(360, owner.width - 20);
            // The height is the wrapped text height plus 16 for padding, capped at 190 and at the
            // owner's height minus 20.
            float height = Mathf.Min(Mathf.Min(190, owner.height - 20), style.CalcHeight(new GUIContent(tooltip), width - 20) + 16);
            Vector2 pointer = Event.current.mousePosition;
            // The box sits below and to the right of the pointer, clamped so it stays at least 10
            // px inside the owner. Near the right edge it moves left instead of overflowing.
            Rect r = new Rect(
                Mathf.Clamp(pointer.x + AtlasWindowGap, owner.x + 10, owner.xMax - width - 10),
                Mathf.Clamp(pointer.y + 22, owner.y + 10, owner.yMax - height - 10),
                width,
                height);
            DrawAtlasSurface(r);
            AtlasText.Label(new Rect(r.x + 10, r.y + 8, width - 20, height - 16), tooltip, style);
        }
        private void DrawAtlasWorldOrRuntimeLog(GUIStyle lineStyle, GUIStyle dateStyle)
        {
            bool runtime = _atlasLogTab == AtlasLogTab.Runtime;
            // A missing world or a missing events array counts as zero entries, so the empty-state
            // message is shown instead of indexing into null.
            int total = runtime ? _atlasRuntimeLog.Count : World == null || World.events == null ? 0 : World.events.Length;
            if (total == 0)
                AtlasTextLayout.Label(
                    runtime ? "暂无运行消息。" :
                    World == null ? "创建世界后，这里会记录世界动态。" : "暂无世界动态，开始演化后将在这里记录。",
                    lineStyle);
            // Newest first keeps the actionable diagnostics at the top.
            for (int visual = 0; visual < total; visual++)
            {
                // This maps the visual row to the data index in reverse order. With total = 5,
                // visual row 0 reads index 4 and row 4 reads index 0.
                int dataIndex = total - 1 - visual;
                WorldEventData evt = runtime ? null : World.events[dataIndex];
                // Null slots in the events array are skipped without drawing a row.
                if (!runtime && evt == null) continue;
                string time = runtime ? _atlasRuntimeLog[dataIndex].time : evt.year + "年 " + evt.month + "月";
                string message = runtime ? _atlasRuntimeLog[dataIndex].text : evt.text ?? "";
                DrawAtlasLogLine(time, message, lineStyle, dateStyle, evt);
            }
        }

        private void DrawAtlasLogLine(
            string time, string message, GUIStyle lineStyle, GUIStyle dateStyle, WorldEventData worldEvent = null)
        {
            GUILayout.BeginHorizontal();
            // A fixed 105-wide date column keeps every message aligned to the same left edge.
            AtlasTextLayout.Label(time, dateStyle, GUILayout.Width(105));
            // The message gets the content width minus the date column and the gap after it.
            float width = _atlasLogContentWidth - 113;
            // The row height uses at least one line height and the wrapped text height, plus 1, so
            // short messages never collapse and long ones are not clipped.
            float height = Mathf.Max(lineStyle.lineHeight, lineStyle.CalcHeight(new GUIContent(message), width)) + 1;
            // Runtime messages have no event, so they are drawn as plain labels, while world
            // events go through the event-aware label.
            if (worldEvent == null)
                AtlasTextLayout.Label(message, lineStyle, GUILayout.Width(width), GUILayout.MinHeight(height));
            else
                DrawAtlasEventLabel(message, worldEvent, lineStyle, GUILayout.Width(width), GUILayout.MinHeight(height));
            GUILayout.EndHorizontal();
            // Adds 8 px of vertical space between consecutive entries.
            GUILayout.Space(8);
        }
        private static string EllipsizeAtlasLog(string text, float width, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || width <= 0) return "";
            // Line breaks become spaces so the result measures and draws as a single line.
            text = text.Replace('\n', ' ').Replace('\r', ' ');
            if (style.CalcSize(new GUIContent(text)).x <= width) return text;
            // This is a binary search for the longest prefix that still fits once "…" is appended.
            int low = 0, high = text.Length;
            while (low < high)
            {
                // Rounding the midpoint up keeps low = middle moving forward, so the loop always
                // ends. For example, "abcdef" where only "abc…" fits goes through low=3, then
                // high=4, then high=3, and returns "abc…".
                int middle = (low + high + 1) / 2;
                if (style.CalcSize(new GUIContent(text.Substring(0, middle) + "…")).x <= width) low = middle;
                else high = middle - 1;
            }
            // One character is dropped if the cut would split a UTF-16 surrogate pair, so a lone
            // high surrogate is never emitted. If nothing fits, the result is just "…".
            if (low > 0 && char.IsHighSurrogate(text[low - 1])) low--;
            return text.Substring(0, low) + "…";
        }
        private void DrawAtlasMapEdit()
        {
            EnsureAtlasMapEditWorld();
            if (World == null)
            {
                AtlasTextLayout.Label("创建世界后即可编辑地图。", _bodyStyle);
                return;
            }
            if (_mapEditToolButton == null)
                _mapEditToolButton = new GUIStyle(_buttonStyle) { fontSize = 18, padding = new RectOffset(3, 3, 2, 2), wordWrap = false };
            if (_mapEditSelectedToolButton == null)
                _mapEditSelectedToolButton = new GUIStyle(_accentButtonStyle) { fontSize = 18, padding = new RectOffset(3, 3, 2, 2), wordWrap = false };
            // A pending request is cleared once the bridge reports it is no longer running, so the
            // "saving" status cannot stay stuck, and the user is told to reconnect.
            if (!string.IsNullOrEmpty(_mapEditRequestId) && _bridge != null && !_bridge.Running)
            {
                _mapEditRequestId = null;
                _mapEditFeedback = "模拟服务已断开，请重新连接后继续。";
            }

            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int column = 0; column < 4; column++)
                {
                    // Section index = row*4 + column, giving 0 to 7, which must match the order of
                    // MapEditSections and the cases of the switch below.
                    int index = row * 4 + column;
                    if (AtlasTextLayout.Button(MapEditSections[index], _mapEditSection == index ? _mapEditSelectedToolButton : _mapEditToolButton, GUILayout.Height(34)))
                    {
                        // Any open picker is closed when the section changes.
                        _mapEditPickerKey = null;
                        SetAtlasMapEditSection(index);
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6);

            // The caller's GUI.enabled value is saved and restored after each block, so disabling
            // these controls does not leak into the GUI drawn after this panel.
            bool enabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            // Undo and redo are enabled only when editing is ready and the latest snapshot reports
            // that a step is available.
            GUI.enabled = enabled && AtlasMapEditReady && _snapshot != null && _snapshot.mapEditCanUndo;
            if (AtlasTextLayout.Button(new GUIContent("撤销", "Ctrl / ⌘ + Z"), _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
                UndoAtlasMapEdit(false);
            GUI.enabled = enabled && AtlasMapEditReady && _snapshot != null && _snapshot.mapEditCanRedo;
            if (AtlasTextLayout.Button(new GUIContent("重做", "Ctrl / ⌘ + Shift + Z"), _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
                UndoAtlasMapEdit(true);
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();

            // Status messages are chosen in order of precedence: world not paused, then simulation
            // busy, then a pending save request, then the last feedback text.
            string status = !World.isPaused ? "正在暂停，完成后即可编辑。" :
                _snapshot != null && _snapshot.busy ? "等待当前推演完成。" :
                !string.IsNullOrEmpty(_mapEditRequestId) ? "正在保存地图…" : _mapEditFeedback;
            if (!string.IsNullOrEmpty(status)) AtlasTextLayout.Label(status, _mutedStyle);
            GUILayout.Space(6);

            // All section tools are disabled together while AtlasMapEditReady is false.
            GUI.enabled = enabled && AtlasMapEditReady;
            switch (_mapEditSection)
            {
                case 0: DrawAtlasMapEditTerrain(); break;
                case 1: DrawAtlasMapEditEcology(); break;
                case 2: DrawAtlasMapEditRivers(); break;
                case 3: DrawAtlasMapEditTerritory(); break;
                case 4: DrawAtlasMapEditRegions(); break;
                case 5: DrawAtlasMapEditDistricts(); break;
                case 6: DrawAtlasMapEditSpirit(); break;
                case 7: DrawAtlasMapEditAnnotations(); break;
            }
            GUI.enabled = enabled;
            GUILayout.Space(10);
            AtlasTextLayout.Label(AtlasMapEditHint(), _mutedStyle);
        }
        private void DrawAtlasMapEditTerrain()
        {
            MapEditToolRow(new[] { "抬高", "降低", "平滑" }, new[] { "terrain_raise", "terrain_lower", "terrain_smooth" });
            MapEditToolRow(new[] { "设高", "造陆", "开海" }, new[] { "terrain_set", "land", "water" });
            MapEditSlider("笔刷大小", ref _mapEditRadius, 0.5f, 12, "0.0");
            // The target-height slider has a lower bound of 51 for "land" and 0 for "terrain_set".
            // "water" gets neither this slider nor the strength slider.
            if (_mapEditTool == "terrain_set" || _mapEditTool == "land")
                MapEditSlider("目标高程", ref _mapEditHeight, _mapEditTool == "land" ? 51 : 0, 100, "0");
            else if (_mapEditTool != "water")
                MapEditSlider("力度", ref _mapEditAmount, 1, 25, "0");
            GUILayout.Space(8);
            // The same _mapEditAdvanced flag also controls the region attributes panel, so
            // expanding one also expands the other.
            if (AtlasTextLayout.Button((_mapEditAdvanced ? "▼" : "▶") + " 高度图导入", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) _mapEditAdvanced = !_mapEditAdvanced;
            if (_mapEditAdvanced)
            {
                MapEditSlider("海洋阈值", ref _mapEditSeaThreshold, 1, 99, "0");
                AtlasTextLayout.Label("灰度越亮，地势越高。导入会替换当前地形，可撤销。", _mutedStyle);
                if (AtlasTextLayout.Button("选择高度图", _accentButtonStyle, GUILayout.Height(36))) ImportAtlasMapEditHeight();
            }
        }
        private void DrawAtlasMapEditEcology()
        {
            string[] names = { "热沙漠", "寒沙漠", "稀树草原", "草原", "季雨林", "温带林", "热带雨林", "亚热带林", "寒带林", "苔原", "雪地", "草地", "湿地" };
            // Each value is paired with the name at the same position, and the selected value
            // becomes the biome brush.
            int[] values = { 5, 6, 10, 7, 11, 2, 4, 12, 3, 9, 13, 1, 8 };
            for (int row = 0; row < 5; row++)
            {
                GUILayout.BeginHorizontal();
                // Thirteen entries in rows of three give five rows, and the Mathf.Min cap leaves
                // one button in the last row (i = 12).
                for (int i = row * 3; i < Mathf.Min(names.Length, row * 3 + 3); i++)
                    if (AtlasTextLayout.Button(names[i], _mapEditBiome == values[i] ? _mapEditSelectedToolButton : _mapEditToolButton, GUILayout.Height(34))) { _mapEditBiome = values[i]; _mapEditTool = "biome"; }
                GUILayout.EndHorizontal();
            }
            MapEditSlider("笔刷大小", ref _mapEditRadius, 0.5f, 12, "0.0");
            AtlasTextLayout.Label("生态涂绘会保留在存档中。山地和高程由地形工具调整。", _mutedStyle);
        }
        private void DrawAtlasMapEditRivers()
        {
            MapEditToolRow(new[] { "选河", "绘河", "擦除" }, new[] { "river_select", "river_draw", "river_erase" });
            // The erase tool needs only a brush size, so the picker and the property fields are
            // skipped.
            if (_mapEditTool == "river_erase")
            {
                MapEditSlider("笔刷大小", ref _mapEditRadius, 0.5f, 12, "0.0");
                return;
            }
            int previousRiver = _mapEditRiverId;
            MapEditPicker("河流", ref _mapEditRiverId, (World.mapRivers ?? new MapRiverData[0]).Select(r => new KeyValuePair<int, string>(r.id, r.name)), "请选择");
            MapRiverData river = (World.mapRivers ?? new MapRiverData[0]).FirstOrDefault(r => r.id == _mapEditRiverId);
            // The name and width drafts are loaded from the river only when the picked id changes,
            // so edits typed in later frames are kept.
            if (river != null && previousRiver != _mapEditRiverId) { _mapEditName = river.name; _mapEditRiverWidth = (float)river.width; }
            MapEditText("名称", ref _mapEditName);
            MapEditSlider("河宽", ref _mapEditRiverWidth, 0.5f, 8, "0.0");
            if (_mapEditTool == "river_draw")
            {
                AtlasTextLayout.Label("已放置 " + _mapEditRiverDraft.Count + " 个控制点", _mutedStyle);
                if (AtlasTextLayout.Button("完成河流", _accentButtonStyle, GUILayout.Height(36))) CommitAtlasMapEditRiver();
                if (AtlasTextLayout.Button("取消绘制", _buttonStyle, GUILayout.Height(AtlasControlHeight))) _mapEditRiverDraft.Clear();
            }
            else if (river != null)
            {
                // Saving sends the river's current control cells with the edited name and width.
                if (AtlasTextLayout.Button("保存河流属性", _accentButtonStyle, GUILayout.Height(34))) UpdateAtlasMapEditRiver(river.controlCells);
                // With points selected the button deletes only those points; otherwise it deletes
                // the whole river.
                if (AtlasTextLayout.Button(_mapEditRiverSelectedPoints.Count > 0 ? "删除选中点" : "删除河流", _buttonStyle, GUILayout.Height(34))) DeleteAtlasMapEditRiverPoints();
            }
        }
        private void DrawAtlasMapEditTerritory()
        {
            int previous = _mapEditCountryId;
            // The picker lists only living countries. Choosing the none option clears the name
            // draft below, because no country matches the id.
            MapEditPicker("宗门", ref _mapEditCountryId, (World.countries ?? new CountryData[0]).Where(c => c.isAlive).Select(c => new KeyValuePair<int, string>(c.id, c.name)), "无主地区");
            if (previous != _mapEditCountryId) _mapEditName = (World.countries ?? new CountryData[0]).FirstOrDefault(c => c.id == _mapEditCountryId)?.name ?? "";
            MapEditToolRow(new[] { "涂绘归属", "地图选宗" }, new[] { "ownership", "sect_select" });
            MapEditToolRow(new[] { "新建宗门", "迁移驻地" }, new[] { "sect_create", "sect_move" });
            if (_mapEditTool == "ownership") MapEditSlider("笔刷大小", ref _mapEditRadius, 0.5f, 12, "0.0");
            MapEditText("名称", ref _mapEditName);
            CountryData selected = (World.countries ?? new CountryData[0]).FirstOrDefault(c => c.id == _mapEditCountryId);
            if (selected != null)
            {
                if (AtlasTextLayout.Button("修改宗门名称", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) SubmitAtlasMapEdit(new BridgeCommand { action = "sect_rename", countryId = selected.id, name = _mapEditName });
                // Selects the country, tells the bridge about the selection and loads the country
                // draft before switching to the country editor pane.
                if (AtlasTextLayout.Button("宗门设定", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) { _selectedId = selected.id; Send(new BridgeCommand { cmd = "select", countryId = selected.id }); LoadCountryDraft(false); BeginAtlasEdit(AtlasPane.EditCountry); }
                if (AtlasTextLayout.Button("解散宗门", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) SubmitAtlasMapEdit(new BridgeCommand { action = "sect_remove", countryId = selected.id });
            }
            AtlasTextLayout.Label("领地以完整灵境为单位分配。解散宗门后领地回归无主，可撤销。", _mutedStyle);
        }
        private void DrawAtlasMapEditRegions()
        {
            MapEditPicker("灵境", ref _mapEditProvinceId, (World.provinces ?? new ProvinceData[0]).Select(p => new KeyValuePair<int, string>(p.id, p.name)), "请选择");
            MapEditToolRow(new[] { "地图选区", "绘制边界" }, new[] { "region_select", "province_paint" });
            MapEditToolRow(new[] { "新建灵境", "移动中心" }, new[] { "province_create", "province_center" });
            if (_mapEditTool == "province_paint" || _mapEditTool == "province_create") MapEditSlider("笔刷大小", ref _mapEditRadius, 0.5f, 12, "0.0");
            ProvinceData province = (World.provinces ?? new ProvinceData[0]).FirstOrDefault(p => p.id == _mapEditProvinceId);
            // Loading is skipped in create mode, so a name typed for the new region is not
            // overwritten by the selected region's name.
            if (_mapEditTool != "province_create") LoadAtlasMapEditRegion(province);
            MapEditText("名称", ref _mapEditName);
            // The rename and attribute controls need an existing region, so nothing more is drawn
            // without one.
            if (province == null) return;
            if (AtlasTextLayout.Button("保存名称", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) SubmitAtlasMapEdit(new BridgeCommand { action = "province_rename", provinceId = province.id, name = _mapEditName });
            if (AtlasTextLayout.Button((_mapEditAdvanced ? "▼" : "▶") + " 地区属性", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) _mapEditAdvanced = !_mapEditAdvanced;
            if (!_mapEditAdvanced) return;
            MapEditText("人口", ref _mapEditPopulation);
            MapEditText("人口上限 · 0为不限", ref _mapEditMaximumPopulation);
            _mapEditPopulationLocked = AtlasTextLayout.Toggle(_mapEditPopulationLocked, "锁定人口", _atlasNavigationToggle);
            MapEditText("阵法防御", ref _mapEditDefense);
            _mapEditDefenseLocked = AtlasTextLayout.Toggle(_mapEditDefenseLocked, "锁定防御", _atlasNavigationToggle);
            if (AtlasTextLayout.Button("保存地区属性", _accentButtonStyle, GUILayout.Height(36))) SaveAtlasMapEditRegion(province);
        }
        private void LoadAtlasMapEditRegion(ProvinceData province)
        {
            // Drafts are reloaded only when a different region id is selected. A null region or
            // the same id keeps the user's edits.
            if (province == null || _mapEditRegionDraftId == province.id) return;
            _mapEditRegionDraftId = province.id;
            _mapEditName = province.name;
            _mapEditPopulation = province.population.ToString(CultureInfo.InvariantCulture);
            _mapEditMaximumPopulation = province.maximumPopulation.ToString(CultureInfo.InvariantCulture);
            // Invariant culture keeps these strings in the format that TryParse reads back in
            // SaveAtlasMapEditRegion.
            _mapEditDefense = province.garrisonStrength.ToString("0.##", CultureInfo.InvariantCulture);
            _mapEditPopulationLocked = province.populationLocked;
            _mapEditDefenseLocked = province.defenseLocked;
            _mapEditSpiritLocked = province.spiritLocked;
            _mapEditSpirit = (float)province.spiritEnergy;
        }
        private void SaveAtlasMapEditRegion(ProvinceData province)
        {
            long population, maximum;
            double defense;
            // The limit is checked only when maximum > 0, so 0 means no limit. For example,
            // population 500 with maximum 400 is rejected, while maximum 0 is accepted.
            if (!long.TryParse(_mapEditPopulation, out population) || !long.TryParse(_mapEditMaximumPopulation, out maximum) || population < 0 || maximum < 0 || (maximum > 0 && maximum < population) || !TryNumber(_mapEditDefense, 0, 100000, out defense))
            {
                _mapEditFeedback = "人口上限须不小于人口；防御须在0至100000之间。";
                return;
            }
            // The defense value travels in the amount field. The spirit lock draft from the spirit
            // section is sent with these properties.
            SubmitAtlasMapEdit(new BridgeCommand { action = "province_properties", provinceId = province.id, population = population, maximumPopulation = maximum, amount = defense, populationLocked = _mapEditPopulationLocked, defenseLocked = _mapEditDefenseLocked, spiritLocked = _mapEditSpiritLocked });
        }
        private void DrawAtlasMapEditDistricts()
        {
            int previousDistrict = _mapEditDistrictId;
            MapEditPicker("区划", ref _mapEditDistrictId, (World.mapDistricts ?? new MapDistrictData[0]).Select(d => new KeyValuePair<int, string>(d.id, d.name)), "移出区划");
            if (previousDistrict != _mapEditDistrictId)
            {
                // The variable holds the newly picked district, whose name and color replace the
                // drafts when the pick changes.
                MapDistrictData previousItem = (World.mapDistricts ?? new MapDistrictData[0]).FirstOrDefault(d => d.id == _mapEditDistrictId);
                if (previousItem != null) { _mapEditName = previousItem.name; _mapEditColor = previousItem.color; }
            }
            MapEditText("名称", ref _mapEditName);
            MapEditText("颜色", ref _mapEditColor);
            // Creating a district uses whatever name and color drafts are currently entered.
            if (AtlasTextLayout.Button("新建区划", _accentButtonStyle, GUILayout.Height(34))) SubmitAtlasMapEdit(new BridgeCommand { action = "district_create", name = _mapEditName, color = _mapEditColor });
            MapEditSlider("笔刷大小", ref _mapEditRadius, 0.5f, 12, "0.0");
            _mapEditShowDistricts = AtlasTextLayout.Toggle(_mapEditShowDistricts, "在地图上显示区划", _atlasNavigationToggle);
            MapDistrictData district = (World.mapDistricts ?? new MapDistrictData[0]).FirstOrDefault(d => d.id == _mapEditDistrictId);
            if (district != null)
            {
                // A district with no province ids array shows a count of 0.
                AtlasTextLayout.Label((district.provinceIds == null ? 0 : district.provinceIds.Length) + " 处灵境", _mutedStyle);
                if (AtlasTextLayout.Button("保存名称与颜色", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) SubmitAtlasMapEdit(new BridgeCommand { action = "district_rename", districtId = district.id, name = _mapEditName, color = _mapEditColor });
                if (AtlasTextLayout.Button("删除区划", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) SubmitAtlasMapEdit(new BridgeCommand { action = "district_remove", districtId = district.id });
            }
        }
        private void DrawAtlasMapEditSpirit()
        {
            // The spirit tools are drawn only for cultivation worlds; other worlds see an
            // explanatory label instead.
            if (!World.isCultivation) { AtlasTextLayout.Label("修仙世界可使用灵气与秘境工具。", _bodyStyle); return; }
            MapEditToolRow(new[] { "涂绘灵气", "放置秘境", "投放灵宝" }, new[] { "spirit", "secret", "treasure" });
            if (_mapEditTool == "spirit")
            {
                MapEditSlider("笔刷大小", ref _mapEditRadius, 0.5f, 12, "0.0");
                MapEditSlider("灵气浓度", ref _mapEditSpirit, 0, 100, "0");
                _mapEditSpiritLocked = AtlasTextLayout.Toggle(_mapEditSpiritLocked, "锁定灵脉，阻止随机衰变", _atlasNavigationToggle);
            }
            // Only the treasure tool takes a name, and it reuses the shared name draft.
            if (_mapEditTool == "treasure") MapEditText("灵宝名称", ref _mapEditName);
        }
    }
}
