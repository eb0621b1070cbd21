/*
 * Sets up the atlas UI's fonts and a recoloured IMGUI skin, loads the floating-window prefab once,
 * keeps the UI sound volume preference, and draws a ranked statistics sheet of living countries or
 * sects. DrawAtlasStatistics is the entry point. It resets scroll and picker state when the world
 * changes and falls back to the first valid category from AtlasStatisticsCategories. It then ranks
 * rows with BuildAtlasStatisticsRows and draws only the visible rows in a scroll view. The
 * category picker is drawn last, over a disabled list, and closes on outside clicks. Historical
 * mode (tab 2 with a history world) uses the history selection and offers fewer categories.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using WorldEvolution;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Each font prefers a bundled resource and falls back: the UI font to a list of OS fonts
        /// at size 22, the map font to a list of OS Kaiti-style fonts, and the map-name font to
        /// whatever map font was chosen.
        /// </summary>
        void InitializeAtlasFonts()
        {
            _font = Resources.Load<Font>("Fonts/UI/NotoSansSC-Regular")
                ?? Font.CreateDynamicFontFromOSFont(new[] { "Noto Sans CJK SC", "PingFang SC", "Microsoft YaHei", "SimHei", "Arial" }, 22);
            _mapFont = Resources.Load<Font>("Fonts/UI/LXGWWenKaiTC-Regular")
                ?? Font.CreateDynamicFontFromOSFont(new[] { "Kaiti SC", "KaiTi", "STKaiti", "楷体", "Kaiti TC", "BiauKai" }, 22);
            _mapNameFont = Resources.Load<Font>("Fonts/MapNames/LXGWWenKaiTC-Bold") ?? _mapFont;
        }

        void CreateAtlasSkin()
        {
            // Instantiate clones the active skin, so the recolouring below changes only this copy
            // and not the shared GUI.skin.
            _atlasSkin = Instantiate(GUI.skin);
            _atlasSkin.font = _font;
            Texture2D normal = Solid(new Color32(213, 201, 168, 255));
            Texture2D active = Solid(AtlasGreen);
            Texture2D selected = Solid(new Color32(65, 125, 96, 255));
            // Slider and scrollbar tracks get the same paper-toned texture for hover as for rest,
            // so they never change look under the mouse.
            GUIStyle[] tracks = new[] { _atlasSkin.horizontalSlider, _atlasSkin.verticalSlider, _atlasSkin.horizontalScrollbar, _atlasSkin.verticalScrollbar };
            foreach (GUIStyle style in tracks) BindAtlasSkinSurface(style, normal, normal);
            GUIStyle[] controls = new[]
            {
                _atlasSkin.horizontalSliderThumb, _atlasSkin.verticalSliderThumb, _atlasSkin.horizontalScrollbarThumb,
                _atlasSkin.verticalScrollbarThumb, _atlasSkin.horizontalScrollbarLeftButton,
                _atlasSkin.horizontalScrollbarRightButton, _atlasSkin.verticalScrollbarUpButton,
                _atlasSkin.verticalScrollbarDownButton
            };
            // Thumbs and scrollbar arrow buttons show the green fill at rest and the darker green
            // when hovered or pressed.
            foreach (GUIStyle style in controls) BindAtlasSkinSurface(style, active, selected);
        }

        static void BindAtlasSkinSurface(GUIStyle style, Texture2D normal, Texture2D hover)
        {
            // An empty border lets the fill texture stretch across the whole control instead of
            // being nine-sliced.
            style.border = new RectOffset();
            // Resting and focused states, both off and on, share the first texture; hover and
            // active states share the second.
            foreach (GUIStyleState state in new[] { style.normal, style.onNormal, style.focused, style.onFocused })
            {
                state.background = normal;
            }
            foreach (GUIStyleState state in new[] { style.hover, style.onHover, style.active, style.onActive })
            {
                state.background = hover;
            }
        }

        /// <summary>
        /// Only alpha changes: an alpha of 1 becomes 0.94 and 0.5 becomes 0.47, while RGB stays as
        /// passed.
        /// </summary>
        static Color AtlasPanelFill(Color color)
        {
            // Floating panels read as semi-transparent glass; the table still remains the primary field.
            color.a *= 0.94f;
            return color;
        }

        /// <summary>
        /// Returns true when the prefab-based shell exists. The prefab load is tried once; after a
        /// failure the attempted flag makes every later call return false without retrying.
        /// </summary>
        bool EnsureAtlasVisualShell()
        {
            if (_atlasVisualRoot != null)
            {
                // If the root exists but the kind lookup is empty, the lookup is rebuilt from the
                // hierarchy, inactive children included.
                if (_atlasVisualNodes.Count == 0)
                {
                    _atlasVisualLayers = _atlasVisualRoot.GetComponentsInChildren<AtlasUiElement>(true);
                    foreach (AtlasUiElement visual in _atlasVisualLayers)
                    {
                        // Keyed by kind, so when two elements share a kind the later one in
                        // hierarchy order wins.
                        _atlasVisualNodes[visual.kind] = visual;
                    }
                }
                return true;
            }
            if (_atlasVisualLoadAttempted)
            {
                return false;
            }
            _atlasVisualLoadAttempted = true;
            GameObject prefab = Resources.Load<GameObject>("UI/Cultivation/Prefabs/AtlasFloatingWindow");
            if (prefab == null)
            {
                Debug.LogWarning("Cultivation window prefab is missing. Run World Evolution/Build Cultivation UI Assets in the Editor.");
                return false;
            }
            // worldPositionStays false keeps the prefab's local layout under this object's
            // transform.
            GameObject instance = Instantiate(prefab, transform, false);
            instance.name = "Cultivation window (editable visual hierarchy)";
            _atlasVisualRoot = instance.GetComponent<RectTransform>();
            _atlasVisualLayers = instance.GetComponentsInChildren<AtlasUiElement>(true);
            foreach (AtlasUiElement visual in _atlasVisualLayers)
            {
                _atlasVisualNodes[visual.kind] = visual;
            }
            // This is false if the prefab root has no RectTransform, and the attempted flag then
            // keeps later calls returning false too.
            return _atlasVisualRoot != null;
        }
    }

    public sealed partial class WorldEvolutionGame
    {
        void SetAtlasUiSoundVolume(float value)
        {
            // NaN and infinity are rejected outright, so the stored preference is always a clamped
            // 0..1 value.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return;
            }
            _atlasUiSoundSettingsLoaded = true;
            _atlasUiSoundVolume = Mathf.Clamp01(value);
            // Every accepted change is written to PlayerPrefs and saved at once.
            PlayerPrefs.SetFloat(AtlasUiSoundVolumePreference, _atlasUiSoundVolume);
            PlayerPrefs.Save();
            if (_atlasUiSoundSource != null)
            {
                _atlasUiSoundSource.volume = _atlasUiSoundVolume;
                // At zero volume any playing sound stops, and the pending sound value is cleared
                // as well.
                if (_atlasUiSoundVolume <= 0f) _atlasUiSoundSource.Stop();
            }
            if (_atlasUiSoundVolume <= 0f) _atlasPendingUiSound = 0;
        }

        void DrawAtlasUiSoundSettings()
        {
            // Saved settings are loaded first so the slider starts from the stored volume.
            LoadAtlasUiSoundSettings();
            AtlasSubheading("界面音效");
            GUILayout.BeginHorizontal();
            // The slider result is rounded to hundredths: 0.374 becomes 37.4, rounds to 37, and
            // ends as 0.37.
            float next = Mathf.Round(GUILayout.HorizontalSlider(_atlasUiSoundVolume, 0f, 1f, GUILayout.Height(AtlasPrimaryControlHeight)) * 100f) / 100f;
            AtlasTextLayout.Label(Mathf.RoundToInt(_atlasUiSoundVolume * 100f) + "%", _bodyStyle, GUILayout.Width(54f), GUILayout.Height(AtlasPrimaryControlHeight));
            // Muting overrides whatever the slider returned this frame.
            if (AtlasTextLayout.Button("静音", _buttonStyle, GUILayout.Width(66f), GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                next = 0f;
            }
            GUILayout.EndHorizontal();
            // The 0.005 threshold ignores drift smaller than half a step, so unchanged frames
            // never rewrite preferences; a move from 0.37 to 0.38 passes.
            if (Mathf.Abs(next - _atlasUiSoundVolume) >= 0.005f)
            {
                SetAtlasUiSoundVolume(next);
            }
        }

        void ReleaseAtlasUiSounds()
        {
            // The owner reference is cleared only when it points at this instance, leaving another
            // instance's ownership alone.
            if (_atlasUiSoundOwner == this) _atlasUiSoundOwner = null;
            ResetAtlasUiSoundBaseline();
            // The baseline is reset even when there is no sound source to destroy.
            if (_atlasUiSoundSource == null) return;
            _atlasUiSoundSource.Stop();
            Destroy(_atlasUiSoundSource.gameObject);
            _atlasUiSoundSource = null;
        }
    }

    public sealed partial class WorldEvolutionGame
    {
        private void DrawAtlasStatistics(Rect body)
        {
            EnsureAtlasNavigationStyles();
            EnsureAtlasStatisticsStyles();
            WorldData world = MapWorld;
            // Historical mode needs both the history tab and a loaded history world; otherwise the
            // map world is treated as current.
            bool historical = _tab == 2 && _historyWorld != null;
            // The key joins the world id (or the seed when the id is null) with the cultivation
            // flag, e.g. seed 42 in a non-cultivation world gives "42:False".
            string worldKey = world == null
                ? null
                : (world.worldId ?? world.seed.ToString(CultureInfo.InvariantCulture)) + ":" + world.isCultivation;
            // A new world resets scroll and closes the picker; the category is kept if it is still
            // offered.
            if (_atlasStatisticsWorldKey != worldKey)
            {
                _atlasStatisticsWorldKey = worldKey;
                _atlasStatisticsScroll = Vector2.zero;
                _atlasStatisticsCategoryExpanded = false;
            }
            var categories = AtlasStatisticsCategories(world, historical);
            // An unavailable category falls back to the first offered one, e.g. Cultivators in a
            // historical cultivation world becomes Territory because Population is removed there.
            if (categories.Length > 0 && !categories.Contains(_atlasStatisticsCategory))
            {
                SetAtlasStatisticsCategory(categories[0]);
            }

            // The null-world branch closes the area before returning so BeginArea and EndArea stay
            // balanced.
            GUILayout.BeginArea(body);
            if (world == null)
            {
                AtlasText.Label(new Rect(0, 0, body.width, 50), "创建世界后可查看统计信息。", _bodyStyle);
                GUILayout.EndArea();
                return;
            }
            AtlasText.Label(
                new Rect(0, 0, body.width, 22),
                historical
                    ? "统计类别 · " + world.year + "年" + world.month + "月"
                    : "统计类别",
                _mutedStyle);
            Rect selector = new Rect(0, 26, body.width, 34);
            if (DrawAtlasMapPanelButton(
                selector,
                new GUIContent(
                    AtlasStatisticsCategoryLabel(_atlasStatisticsCategory, world, historical)
                        + (_atlasStatisticsCategoryExpanded ? "  ▲" : "  ▼")),
                false))
            {
                _atlasStatisticsCategoryExpanded = !_atlasStatisticsCategoryExpanded;
            }
            // The list starts at 92, just below the column headers drawn at y 68 with height 22.
            float listY = 92f;
            float listHeight = Mathf.Max(1f, body.height - listY);
            bool oldEnabled = GUI.enabled;
            // While the picker is open the list is disabled, so clicks under the overlay cannot
            // hit rows.
            GUI.enabled = oldEnabled && !_atlasStatisticsCategoryExpanded;
            var rows = BuildAtlasStatisticsRows(world, _atlasStatisticsCategory, historical);
            // The value column is at most 116 px or 40% of the width; for a body 250 wide it is
            // 100, leaving 114 for names.
            float valueWidth = Mathf.Min(116f, body.width * 0.4f);
            float nameWidth = Mathf.Max(36f, body.width - valueWidth - 36f);

            AtlasText.Label(new Rect(AtlasControlHeight, 68, nameWidth, 22), world.isCultivation ? "宗门" : "国家", _mutedStyle);
            AtlasText.Label(new Rect(body.width - valueWidth, 68, valueWidth, 22), AtlasStatisticsCategoryLabel(_atlasStatisticsCategory, world, historical), _atlasStatisticsValueStyle);

            Rect scrollRect = new Rect(0, listY, body.width, listHeight);
            const float rowHeight = 39f;
            const float rowContentHeight = 36f;
            // Scrollbar space is reserved only when rows overflow, e.g. 10 rows × 39 = 390 in a
            // 300-high list.
            bool needsScrollbar = rows.Length * rowHeight > listHeight;
            float contentWidth = Mathf.Max(80, body.width - (needsScrollbar ? 18f : 0f));
            // The content is at least listHeight - 1 tall, so a short list never scrolls.
            Rect contentRect = new Rect(0, 0, contentWidth, Mathf.Max(listHeight - 1f, rows.Length * rowHeight));
            // GUIStyle.none for the horizontal bar hides it; only the vertical scrollbar is drawn.
            _atlasStatisticsScroll = GUI.BeginScrollView(scrollRect, _atlasStatisticsScroll, contentRect, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            if (rows.Length == 0)
            {
                AtlasText.Label(new Rect(0, 8, contentWidth, 48f), historical ? "当时没有存续势力。" : "当前没有存续势力。", _mutedStyle);
            }
            for (int index = 0; index < rows.Length; index++)
            {
                float y = index * rowHeight;
                // Rows fully outside the view are skipped. With scroll 200 and height 300, row 3
                // (y 117 to 153) is above and row 13 (y 507) is below.
                if (y + rowContentHeight < _atlasStatisticsScroll.y || y > _atlasStatisticsScroll.y + listHeight)
                {
                    continue;
                }
                var row = rows[index];
                Rect rowRect = new Rect(0, y, contentWidth, rowContentHeight);
                // Highlighting follows the history country in historical mode and the live
                // selection otherwise.
                int selectedId = historical ? _historyCountryId : _selectedId;
                bool selected = row.country.id == selectedId;
                // The button has no text, only a tooltip of name and value; its background is
                // painted through the callback, green when selected.
                if (AtlasText.Button(rowRect, new GUIContent("", row.country.name + " · " + row.text), _atlasStatisticsRowStyle, drawRect => DrawPanel(drawRect, selected ? new Color(AtlasGreen.r, AtlasGreen.g, AtlasGreen.b, 0.18f) : new Color(AtlasPaper.r, AtlasPaper.g, AtlasPaper.b, 0.16f))))
                {
                    OpenAtlasStatisticsCountry(row.country.id, historical);
                }
                // The rank is the 1-based position in the sorted rows.
                AtlasText.Label(new Rect(7, y, 24, rowContentHeight), (index + 1).ToString(CultureInfo.InvariantCulture), _atlasStatisticsRankStyle);
                // The name is ellipsized to the column and the full name kept as tooltip; a null
                // name shows a placeholder.
                AtlasText.Label(new Rect(33, y, Mathf.Max(AtlasControlHeight, contentWidth - valueWidth - 45), rowContentHeight), new GUIContent(EllipsizeAtlasLog(row.country.name ?? "未命名", Mathf.Max(AtlasControlHeight, contentWidth - valueWidth - 45), _atlasStatisticsNameStyle), row.country.name), _atlasStatisticsNameStyle);
                AtlasText.Label(new Rect(contentWidth - valueWidth - 8f, y, valueWidth, rowContentHeight), new GUIContent(EllipsizeAtlasLog(row.text, valueWidth, _atlasStatisticsValueStyle), row.text), _atlasStatisticsValueStyle);
            }
            // The EndScrollView argument stops the list taking the scroll wheel while the picker
            // is open.
            GUI.EndScrollView(oldEnabled && !_atlasStatisticsCategoryExpanded);
            GUI.enabled = oldEnabled;
            // The picker is drawn after the list so it paints on top of it.
            if (_atlasStatisticsCategoryExpanded)
            {
                DrawAtlasStatisticsCategoryPicker(body, selector, categories, world, historical);
            }

            GUILayout.EndArea();
        }

        private void EnsureAtlasStatisticsStyles()
        {
            // The styles are rebuilt only when the _bodyStyle reference changes, not every frame.
            if (!ReferenceEquals(_atlasStatisticsStyleSource, _bodyStyle))
            {
                _atlasStatisticsStyleSource = _bodyStyle;
                _atlasStatisticsRowStyle = AtlasClearControlBackground(_atlasNavigationRow);
                _atlasStatisticsNameStyle = new GUIStyle(_bodyStyle) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset() };
                _atlasStatisticsValueStyle = new GUIStyle(_bodyStyle) { alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset() };
                _atlasStatisticsRankStyle = new GUIStyle(_mutedStyle) { alignment = TextAnchor.MiddleLeft, wordWrap = false, padding = new RectOffset() };
            }
        }

        /// <summary>The list temporarily covers the sheet, instead of collapsing neighbouring controls every frame.</summary>
        private void DrawAtlasStatisticsCategoryPicker(Rect body, Rect selector, AtlasStatisticsCategory[] categories, WorldData world, bool historical)
        {
            const float rowHeight = 35f;
            // The height fits all rows plus a gap and is capped to the space below the selector,
            // never under 40; five categories need 175 plus the gap.
            float height = Mathf.Min(categories.Length * rowHeight + AtlasWindowGap, Mathf.Max(40f, body.height - 66f));
            Rect expanded = new Rect(0, 64, body.width, height);
            DrawAtlasSurface(expanded);
            Rect inner = new Rect(expanded.x + AtlasControlHeight * 0.2f, expanded.y + AtlasControlHeight * 0.2f, expanded.width - AtlasWindowGap, expanded.height - AtlasWindowGap);
            bool needsScrollbar = categories.Length * rowHeight > inner.height;
            float contentWidth = inner.width - (needsScrollbar ? 18f : 0f);
            // The content is exactly rows × 35 tall; scrollbar width is reserved only when that
            // exceeds the inner height.
            _atlasStatisticsCategoryScroll = GUI.BeginScrollView(inner, _atlasStatisticsCategoryScroll, new Rect(0, 0, contentWidth, categories.Length * rowHeight), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            for (int index = 0; index < categories.Length; index++)
            {
                // The current category uses the selected row style.
                if (AtlasText.Button(new Rect(0, index * rowHeight, contentWidth, AtlasPrimaryControlHeight), AtlasStatisticsCategoryLabel(categories[index], world, historical), categories[index] == _atlasStatisticsCategory ? _atlasNavigationSelectedRow : _atlasNavigationRow))
                {
                    SetAtlasStatisticsCategory(categories[index]);
                }
            }
            GUI.EndScrollView(GUI.enabled);
            Event current = Event.current;
            // A mouse-down outside both the list and the selector closes the picker; the selector
            // is excluded because its own button already toggles it.
            if (current.type == EventType.MouseDown && !expanded.Contains(current.mousePosition) && !selector.Contains(current.mousePosition))
            {
                _atlasStatisticsCategoryExpanded = false;
            }
        }

        private void SetAtlasStatisticsCategory(AtlasStatisticsCategory category)
        {
            // Changing category resets both scroll positions and closes the picker.
            _atlasStatisticsCategory = category;
            _atlasStatisticsScroll = Vector2.zero;
            _atlasStatisticsCategoryScroll = Vector2.zero;
            _atlasStatisticsCategoryExpanded = false;
        }

        private void OpenAtlasStatisticsCountry(int id, bool historical)
        {
            // While window changes are deferred, the same call is queued with its arguments
            // captured and replayed later.
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => OpenAtlasStatisticsCountry(id, historical));
                return;
            }
            // Live rows go through the general country navigation.
            if (!historical)
            {
                NavigateAtlasCountry(id);
                return;
            }
            // A historical open is dropped if history is no longer shown, e.g. a queued action
            // running after the tab changed.
            if (_tab != 2 || _historyWorld == null)
            {
                return;
            }
            // The history country is set before repainting the map from the history world and
            // opening its pane.
            _historyCountryId = id;
            PaintMap(_historyWorld);
            OpenAtlasPane(AtlasPane.HistoricalCountry);
        }

        private static AtlasStatisticsCategory[] AtlasStatisticsCategories(WorldData world, bool historical)
        {
            if (world == null)
            {
                return Array.Empty<AtlasStatisticsCategory>();
            }
            if (historical)
            {
                return new[]
                {
                    AtlasStatisticsCategory.Population, AtlasStatisticsCategory.Territory,
                    AtlasStatisticsCategory.MilitaryPower, AtlasStatisticsCategory.Economy
                }.Where(category => category != AtlasStatisticsCategory.Population || !world.isCultivation).ToArray();
            }
            // In cultivation worlds, SpiritRealms needs provinces, while Cultivators and
            // MilitaryPower need armies.
            if (world.isCultivation)
            {
                return new[]
                {
                    AtlasStatisticsCategory.Cultivators, AtlasStatisticsCategory.Territory,
                    AtlasStatisticsCategory.SpiritRealms, AtlasStatisticsCategory.MilitaryPower,
                    AtlasStatisticsCategory.Treasury
                }.Where(category => category != AtlasStatisticsCategory.SpiritRealms || world.provinces != null)
                 .Where(category => (category != AtlasStatisticsCategory.Cultivators
                     && category != AtlasStatisticsCategory.MilitaryPower) || world.armies != null)
                 .ToArray();
            }
            // In other worlds Troops is offered only when both armies and provinces exist.
            return new[]
            {
                AtlasStatisticsCategory.Population, AtlasStatisticsCategory.Territory, AtlasStatisticsCategory.Troops,
                AtlasStatisticsCategory.MilitaryPower, AtlasStatisticsCategory.Treasury, AtlasStatisticsCategory.Economy
            }.Where(category => category != AtlasStatisticsCategory.Troops || (world.armies != null && world.provinces != null)).ToArray();
        }

        private static AtlasStatisticsRow[] BuildAtlasStatisticsRows(WorldData world, AtlasStatisticsCategory category, bool historical)
        {
            // A category not offered for this world and mode yields no rows, so data filtered out
            // above is never read.
            if (world == null || world.countries == null || !AtlasStatisticsCategories(world, historical).Contains(category))
            {
                return Array.Empty<AtlasStatisticsRow>();
            }
            // Living army entries are grouped by country only for categories that count them,
            // never in historical mode, and for MilitaryPower only in cultivation worlds.
            Dictionary<int, FieldArmyData[]> people = !historical && (category == AtlasStatisticsCategory.Cultivators
                || category == AtlasStatisticsCategory.Troops
                || (category == AtlasStatisticsCategory.MilitaryPower && world.isCultivation))
                ? (world.armies ?? Array.Empty<FieldArmyData>()).Where(person => person != null && !person.isDead)
                    .GroupBy(person => person.countryId).ToDictionary(group => group.Key, group => group.ToArray())
                : null;
            // Provinces are grouped by owner only for SpiritRealms and Troops outside history.
            Dictionary<int, ProvinceData[]> provinces = !historical && (category == AtlasStatisticsCategory.SpiritRealms
                || category == AtlasStatisticsCategory.Troops)
                ? (world.provinces ?? Array.Empty<ProvinceData>()).Where(province => province != null)
                    .GroupBy(province => province.countryId).ToDictionary(group => group.Key, group => group.ToArray())
                : null;
            // Only living countries with a positive id are ranked.
            return world.countries
                .Where(country => country != null && country.isAlive && country.id > 0)
                .Select(country =>
                {
                    // A country with no grouped entries gets empty arrays, so its counts and sums
                    // are zero.
                    FieldArmyData[] persons = people != null && people.TryGetValue(country.id, out FieldArmyData[] found)
                        ? found : Array.Empty<FieldArmyData>();
                    ProvinceData[] countryProvinces = provinces != null && provinces.TryGetValue(country.id, out ProvinceData[] foundProvinces)
                        ? foundProvinces : Array.Empty<ProvinceData>();
                    double value;
                    switch (category)
                    {
                        case AtlasStatisticsCategory.Population: value = country.population; break;
                        case AtlasStatisticsCategory.Territory: value = country.territoryCount; break;
                        case AtlasStatisticsCategory.SpiritRealms: value = countryProvinces.Length; break;
                        case AtlasStatisticsCategory.Cultivators: value = persons.Length; break;
                        case AtlasStatisticsCategory.Troops:
                            // Troops add each army entry's strength to the garrison strength of
                            // the country's provinces.
                            value = persons.Sum(person => person.strength) + countryProvinces.Sum(province => province.garrisonStrength);
                            break;
                        case AtlasStatisticsCategory.MilitaryPower:
                            // Live cultivation worlds sum member strength; otherwise the country's
                            // military field is used.
                            value = !historical && world.isCultivation ? persons.Sum(person => person.strength) : country.military;
                            break;
                        case AtlasStatisticsCategory.Treasury: value = country.treasury; break;
                        default: value = country.economy; break;
                    }
                    // NaN or infinite values show as a dash and sort last through
                    // NegativeInfinity.
                    bool active = !double.IsNaN(value) && !double.IsInfinity(value);
                    // Economy and the military index show up to two decimals, e.g. 12345.6 stays
                    // "12345.6"; other values round with separators, giving "12,346".
                    string format = category == AtlasStatisticsCategory.Economy
                        || (category == AtlasStatisticsCategory.MilitaryPower && (historical || !world.isCultivation))
                        ? "0.##" : "N0";
                    return new AtlasStatisticsRow
                    {
                        country = country,
                        value = active ? value : double.NegativeInfinity,
                        text = !active ? "—" : category == AtlasStatisticsCategory.Population
                            ? country.population.ToString("N0", CultureInfo.InvariantCulture)
                            : value.ToString(format, CultureInfo.InvariantCulture)
                    };
                })
                .OrderByDescending(row => row.value)
                .ThenByDescending(row => category == AtlasStatisticsCategory.Population ? row.country.population : 0L)
                .ThenBy(row => row.country.id)
                .ToArray();
        }

        /// <summary>
        /// The labels follow the same rules as the values, so MilitaryPower reads as total combat
        /// power only where member strength is summed. The default case covers Economy.
        /// </summary>
        private static string AtlasStatisticsCategoryLabel(AtlasStatisticsCategory category, WorldData world, bool historical)
        {
            switch (category)
            {
                case AtlasStatisticsCategory.Population: return "人口";
                case AtlasStatisticsCategory.Territory: return "疆域 · 地块";
                case AtlasStatisticsCategory.SpiritRealms: return "灵境";
                case AtlasStatisticsCategory.Cultivators: return "修士";
                case AtlasStatisticsCategory.MilitaryPower: return !historical && world.isCultivation ? "总战力" : "战力指数";
                case AtlasStatisticsCategory.Troops: return "兵力";
                case AtlasStatisticsCategory.Treasury: return world.isCultivation ? "灵石" : "国库";
                default: return world.isCultivation ? "经营" : "经济";
            }
        }
    }
}
