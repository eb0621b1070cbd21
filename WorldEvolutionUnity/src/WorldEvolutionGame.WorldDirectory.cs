/*
 * Draws the atlas world directory and two of its dossier panes, and hands world snapshots to the
 * wallpaper publisher. DrawAtlasWorldDirectory filters and sorts one world array per section
 * through AtlasDirectoryMatches, which reads the shared _atlasSearch text. DrawAtlasDirectoryPage
 * then slices the result into pages of 20 and draws each entry with DrawAtlasDirectoryRow, running
 * the caller's select callback on a click. _atlasWorldDirectoryPage is shared by every section: it
 * is reset whenever the search text or the living/deceased toggle changes, and clamped each time a
 * page is drawn. SelectAtlasRegion and SelectAtlasTreasure store an id together with the current
 * worldId, so the dossier draws can tell when the world has changed and show a notice instead.
 */
using System;
using System.Linq;
using UnityEngine;
using WorldEvolution.Unity;

namespace WorldEvolution.Unity {
    public sealed partial class WorldEvolutionGame : MonoBehaviour {
        /// <summary>
        /// Null arrays count as empty and null entries are skipped, so a world with no battle or
        /// realm data shows zero for both counts.
        /// </summary>
        private void DrawAtlasWorldActivity(WorldData world) {
            var battles = (world.cultivationBattles ?? new CultivationBattleData[0]).Count(b => b != null && b.isActive);
            var realms = (world.secretRealms ?? new SecretRealmData[0]).Count(r => r != null && !r.resolved);
            AtlasTextLayout.Label("当前动态", _headingStyle);
            AtlasTextLayout.Label(battles + " 处交战 · " + realms + " 处机缘", _bodyStyle);
            if (AtlasTextLayout.Button("查看世界纪事 ›", _buttonStyle, GUILayout.Height(AtlasControlHeight))) {
                // The chronicle pane opens with the history filter at 0 rather than with whatever
                // filter was chosen last.
                _historyFilter = 0;
                OpenAtlasPane(AtlasPane.Chronicle);
            }
        }
        /// <summary>
        /// An empty or whitespace-only query matches everything. Otherwise a match needs any value
        /// to contain the trimmed query, ignoring case; a null value is treated as "" and so never
        /// matches a non-empty query. For example, " lin " is trimmed to "lin" and matches
        /// "Qinglin".
        /// </summary>
        private bool AtlasDirectoryMatches(params string[] values) {
            var query = (_atlasSearch ?? "").Trim();
            return query.Length == 0 || values.Any(value => (value ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        private void DrawAtlasDirectorySearch() {
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // The name lets the focus request further down target this exact field.
            GUI.SetNextControlName("AtlasWorldSearch");
            var typedSearch = GUILayout.TextField(_atlasSearch ?? "", _inputStyle, GUILayout.Height(AtlasControlHeight), GUILayout.MinWidth(40f));
            // The placeholder is drawn only while the field is empty and only during Repaint, over
            // the rect that GetLastRect returns for the text field just laid out.
            if (string.IsNullOrEmpty(typedSearch) && Event.current.type == EventType.Repaint) {
                var rect = GUILayoutUtility.GetLastRect();
                AtlasText.Label(new Rect(rect.x + AtlasWindowGap, rect.y + 5f, rect.width - 24f, rect.height - 10f),
                    "搜索名称或关键词", _mutedStyle);
            }
            // Any edit sends the list back to page 0, so new results always start at the first
            // match.
            if (typedSearch != _atlasSearch) {
                _atlasSearch = typedSearch;
                _atlasWorldDirectoryPage = 0;
            }
            // The clear button exists only while there is search text, and it resets the page for
            // the same reason as an edit.
            if (!string.IsNullOrEmpty(_atlasSearch) && AtlasTextLayout.Button("清空", _buttonStyle, GUILayout.Width(52f), GUILayout.Height(AtlasControlHeight))) {
                _atlasSearch = "";
                _atlasWorldDirectoryPage = 0;
            }
            GUILayout.EndHorizontal();
            // The focus request is applied on Repaint, after the named field has been laid out
            // this frame. The flag is then cleared, so later frames do not keep pulling focus back
            // to the field.
            if (_atlasNavigationFocusSearch && Event.current.type == EventType.Repaint) {
                GUI.FocusControl("AtlasWorldSearch");
                _atlasNavigationFocusSearch = false;
            }
            GUILayout.Space(4f);
        }
        /// <summary>
        /// entries must already be filtered and sorted; this method only pages and draws them.
        /// color is optional, and when it is null no swatch column is reserved.
        /// </summary>
        private void DrawAtlasDirectoryPage<T>(T[] entries, string unit, Func<T, string> name, Func<T, string> detail, Action<T> select, Func<T, Color> color = null) {
            // This is ceiling division with a floor of one page. 0 entries give 1 page, 20 give 1,
            // 21 give 2, and 45 give (45+19)/20 = 3.
            var pages = Mathf.Max(1, (entries.Length + 20 - 1) / 20);
            // A page index left over from a longer list is pulled back in range. If you were on
            // page index 2 and the list shrinks to 21 entries, the index becomes 1.
            _atlasWorldDirectoryPage = Mathf.Clamp(_atlasWorldDirectoryPage, 0, pages - 1);
            // Any unit string other than the three listed gets the last count suffix.
            var unitSuffix = unit == "宗门" ? " 个" : unit == "修士" ? " 位" : unit == "灵境" ? " 处" : " 件";
            AtlasTextLayout.Label(entries.Length == 0 ? "暂无符合条件的" + unit + "。" : entries.Length + unitSuffix + unit, _mutedStyle);
            // The caller's GUI.enabled is saved so it can be restored after the rows and each
            // pager button. Rows are clickable only when the caller allows it and _tab is not 2.
            var interactionEnabled = GUI.enabled;
            GUI.enabled = interactionEnabled && _tab != 2;
            var displayedIndex = 0;
            // displayedIndex counts from 0 within the page and becomes part of each row's control
            // name.
            foreach (var entry in entries.Skip(_atlasWorldDirectoryPage * 20).Take(20)) {
                var row = displayedIndex++;
                if (DrawAtlasDirectoryRow(name(entry), detail(entry), row, color == null ? (Color?)null : color(entry)))
                    select(entry);
            }
            GUI.enabled = interactionEnabled;
            // With a single page no pager row is drawn.
            if (pages <= 1)
                return;
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // "Previous" is disabled on the first page and "next" on the last. Either one resets
            // the drawer scroll, so a new page starts at its top.
            GUI.enabled = interactionEnabled && _atlasWorldDirectoryPage > 0;
            if (AtlasTextLayout.Button("上一页", _buttonStyle, GUILayout.Height(AtlasControlHeight))) {
                _atlasWorldDirectoryPage--;
                _atlasDrawerScroll = Vector2.zero;
            }
            GUI.enabled = interactionEnabled;
            // The label is one-based, so page index 0 of 3 reads "1 / 3".
            AtlasTextLayout.Label((_atlasWorldDirectoryPage + 1).ToString() + " / " + pages.ToString(), _mutedStyle, GUILayout.Width(65f));
            GUI.enabled = interactionEnabled && _atlasWorldDirectoryPage + 1 < pages;
            if (AtlasTextLayout.Button("下一页", _buttonStyle, GUILayout.Height(AtlasControlHeight))) {
                _atlasWorldDirectoryPage++;
                _atlasDrawerScroll = Vector2.zero;
            }
            GUI.enabled = interactionEnabled;
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// The derived styles are rebuilt only when the _bodyStyle reference differs from the one
        /// they were last built from. Assigning a new body style object therefore refreshes all
        /// four.
        /// </summary>
        private void EnsureAtlasDirectoryStyles() {
            if (ReferenceEquals(_atlasDirectoryStyleSource, _bodyStyle))
                return;
            _atlasDirectoryStyleSource = _bodyStyle;
            // With no padding, no margin and fixedHeight 0, the row button takes its size entirely
            // from the rect reserved by GetRect.
            _atlasDirectoryRowButton = AtlasClearControlBackground(_buttonStyle);
            _atlasDirectoryRowButton.padding = new RectOffset();
            _atlasDirectoryRowButton.margin = new RectOffset();
            _atlasDirectoryRowButton.fixedHeight = 0f;
            // Names wrap, are clipped to their rect and ignore rich-text tags, so markup in a name
            // is shown literally.
            _atlasDirectoryNameStyle = new GUIStyle(_bodyStyle) {
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                richText = false,
                padding = new RectOffset(),
                margin = new RectOffset(),
                clipping = TextClipping.Clip
            };
            // The detail and arrow styles copy the name style and change only colour and
            // alignment; the arrow also turns wrapping off.
            _atlasDirectoryDetailStyle = new GUIStyle(_atlasDirectoryNameStyle);
            AtlasUiArtwork.SetLabelTextColor(_atlasDirectoryDetailStyle, AtlasMuted);
            _atlasDirectoryArrowStyle = new GUIStyle(_atlasDirectoryNameStyle) {
                alignment = TextAnchor.MiddleRight,
                wordWrap = false
            };
            AtlasUiArtwork.SetLabelTextColor(_atlasDirectoryArrowStyle, AtlasMuted);
        }
        /// <summary>
        /// Returns true on the frame the row button reports a click. Its height grows with the
        /// wrapped text but never drops below 34 px.
        /// </summary>
        private bool DrawAtlasDirectoryRow(string name, string detail, int index, Color? color) {
            EnsureAtlasDirectoryStyles();
            name = name ?? "";
            detail = detail ?? "";
            var swatchWidth = color.HasValue ? 14f : 0f;
            // Two 16 px allowances and the swatch width are removed from the available width, with
            // a floor of 1. For example, 300 px with a colour gives 300-16-14-16 = 254, and
            // without a colour 268.
            var contentWidth = Mathf.Max(1f, _atlasDirectoryAvailableWidth - 16f - swatchWidth - 16f);
            // Below 240 px of content width, the detail is placed under the name instead of beside
            // it.
            var stackedLayout = contentWidth < 240f;
            // Side by side, the name gets 52% of the width after the gap and the detail gets the
            // rest. With 254 px, the name takes 0.52 × (254 − gap).
            var nameWidth = stackedLayout
                ? contentWidth
                : (contentWidth - AtlasWindowGap) * 0.52f;
            var detailWidth = stackedLayout
                ? contentWidth
                : contentWidth - AtlasWindowGap - nameWidth;
            // Heights are measured with wrapping at the chosen widths; an empty detail contributes
            // 0 and is not drawn.
            var nameHeight = _atlasDirectoryNameStyle.CalcHeight(new GUIContent(name), Mathf.Max(1f, nameWidth));
            var detailHeight = string.IsNullOrEmpty(detail)
                ? 0f
                : _atlasDirectoryDetailStyle.CalcHeight(new GUIContent(detail), Mathf.Max(1f, detailWidth));
            // When stacked, the two heights add with 2 px between them. Side by side, the taller
            // column sets the height.
            var contentHeight = stackedLayout
                ? nameHeight + (detailHeight > 0f ? detailHeight + 2f : 0f)
                : Mathf.Max(nameHeight, detailHeight);
            // The row is the content height plus the gap, but at least 34 px.
            var height = Mathf.Max(34f, contentHeight + AtlasWindowGap);
            var row = GUILayoutUtility.GetRect(0f, height, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            var tooltip = name + (string.IsNullOrEmpty(detail) ? "" : " · " + detail);
            // Section, page and row index together give every visible row its own control name, so
            // keyboard focus can be matched to a specific row.
            var controlName = "AtlasDirectory." + _atlasWorldSection + "." + _atlasWorldDirectoryPage + "." + index;
            // visual starts as the reserved rect and is replaced by whatever rect the button
            // callback receives, so the text is placed wherever the button is actually drawn.
            var visual = row;
            GUI.SetNextControlName(controlName);
            var clicked = AtlasText.Button(row, new GUIContent("", tooltip), _atlasDirectoryRowButton, drawRect => {
                visual = drawRect;
                // The highlight needs the GUI to be enabled and not presentation-only, plus either
                // the mouse over the row or keyboard focus on this row's control.
                if (GUI.enabled && !AtlasUiMotionControls.PresentationOnly && (row.Contains(Event.current.mousePosition) || GUI.GetNameOfFocusedControl() == controlName))
                    AtlasUiArtwork.DrawSliced(drawRect, AtlasUiArtwork.SelectedTab, AtlasUiArtwork.BorderFor(AtlasUiArtwork.SelectedTab), 13f);
            });
            // Text starts 8 px in, shifted right by the swatch width when a colour is given.
            var textX = visual.x + 8f + swatchWidth;
            var contentY = visual.y + (visual.height - contentHeight) * 0.5f;
            // Stacked text is centred vertically as one block. Side-by-side columns start 6 px
            // from the top and take the row height minus the gap.
            var nameRect = new Rect(textX, stackedLayout ? contentY : visual.y + 6f, nameWidth, stackedLayout ? nameHeight : visual.height - AtlasWindowGap);
            var detailRect = stackedLayout
                ? new Rect(textX, contentY + nameHeight + 2f, detailWidth, detailHeight)
                : new Rect(textX + nameWidth + AtlasWindowGap, visual.y + 6f, detailWidth, visual.height - AtlasWindowGap);
            AtlasText.Label(nameRect, new GUIContent(name, tooltip), _atlasDirectoryNameStyle);
            if (detailHeight > 0f)
                AtlasText.Label(detailRect, new GUIContent(detail, tooltip), _atlasDirectoryDetailStyle);
            // The arrow sits in a 16 px strip that ends 8 px before the right edge.
            AtlasText.Label(new Rect(visual.xMax - 8f - 16f, visual.y, 16f, visual.height), new GUIContent("›", tooltip), _atlasDirectoryArrowStyle);
            // The swatch and separator are painted only during Repaint. The separator uses
            // AtlasSoft at 65% of its alpha, is inset 8 px on each side and sits on the last pixel
            // of the reserved row.
            if (Event.current.type == EventType.Repaint) {
                if (color.HasValue)
                    DrawPanel(new Rect(visual.x + 8f, visual.y + (visual.height - 8f) * 0.5f, 8f, 8f), color.Value);
                var separator = AtlasSoft;
                separator.a *= 0.65f;
                DrawPanel(new Rect(row.x + 8f, row.yMax - 1f, Mathf.Max(0f, row.width - 16f), 1f), separator);
            }
            return clicked;
        }
        /// <summary>
        /// Only section 2 has the living/deceased toggle, and both of its buttons send the list
        /// back to page 0.
        /// </summary>
        private void DrawAtlasWorldDirectoryControls(int section) {
            if (section == 2) {
                GUILayout.Space(4f);
                GUILayout.BeginHorizontal();
                if (AtlasTextLayout.Button("在世", !_atlasWorldDeceased ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.Height(AtlasControlHeight))) {
                    _atlasWorldDeceased = false;
                    _atlasWorldDirectoryPage = 0;
                }
                if (AtlasTextLayout.Button("陨落", _atlasWorldDeceased ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.Height(AtlasControlHeight))) {
                    _atlasWorldDeceased = true;
                    _atlasWorldDirectoryPage = 0;
                }
                GUILayout.EndHorizontal();
            }
            DrawAtlasDirectorySearch();
        }
        /// <summary>
        /// drawControls set to false lets a caller draw the list without the toggle and search
        /// field. Section values other than 1 to 4 draw nothing.
        /// </summary>
        private void DrawAtlasWorldDirectory(int section, bool drawControls = true) {
            if (drawControls)
                DrawAtlasWorldDirectoryControls(section);
            if (section == 1) {
                // Only living countries are listed, matched on name, culture or religion and
                // sorted by name. The detail is the number of armies whose countryId equals the
                // country's id.
                DrawAtlasDirectoryPage(
                    (World.countries ?? new CountryData[0]).Where(c => c != null && c.isAlive && AtlasDirectoryMatches(c.name, c.culture, c.religion)).OrderBy(c => c.name).ToArray(),
                    "宗门", c => c.name,
                    c => (World.armies ?? new FieldArmyData[0]).Count(a => a != null && a.countryId == c.id) + " 名修士",
                    delegate(CountryData c) { NavigateAtlasCountry(c.id); },
                    c => {
                        Color color;
                        // A colour string that does not parse as an HTML colour falls back to
                        // AtlasGreen.
                        return ColorUtility.TryParseHtmlString(c.color, out color) ? color : AtlasGreen;
                    });
                return;
            }
            if (section == 2) {
                // The toggle chooses between the deceased and living arrays; the filter and sort
                // below are shared by both.
                var source = _atlasWorldDeceased ? (World.deceased ?? new FieldArmyData[0]) : (World.armies ?? new FieldArmyData[0]);
                // Entries are sorted by realm, highest first, then by name. The detail shows the
                // death reason for the deceased and the current activity for the living.
                DrawAtlasDirectoryPage(
                    source.Where(a => a != null && AtlasDirectoryMatches(a.name, CultivationRealm(a), a.office, a.deathReason)).OrderByDescending(a => a.realm).ThenBy(a => a.name).ToArray(),
                    "修士", a => a.name,
                    a => CultivationRealm(a) + " · " + (_atlasWorldDeceased ? a.deathReason : a.activity),
                    delegate(FieldArmyData a) { NavigateAtlasArmy(a.id); });
                return;
            }
            if (section == 3) {
                // A province with no matching country shows the fallback sect name, and that text
                // can also be found by search.
                DrawAtlasDirectoryPage(
                    (World.provinces ?? new ProvinceData[0]).Where(p => p != null && AtlasDirectoryMatches(p.name, AtlasCatalogSectName(p.countryId))).OrderBy(p => p.name).ToArray(),
                    "灵境", p => p.name, p => AtlasCatalogSectName(p.countryId),
                    delegate(ProvinceData p) { NavigateAtlasRegion(p.id); });
                return;
            }
            if (section == 4) {
                // Treasures are matched on name, origin or description. The holder is looked up
                // among living armies only, so a holder who is not there shows the fallback text.
                DrawAtlasDirectoryPage(
                    (World.spiritualTreasures ?? new SpiritualTreasureData[0]).Where(t => t != null && AtlasDirectoryMatches(t.name, t.origin, t.description)).OrderBy(t => t.name).ToArray(),
                    "灵宝", t => t.name, t => AtlasCatalogPersonName(t.holderId),
                    delegate(SpiritualTreasureData t) { NavigateAtlasTreasure(t.id); });
            }
        }
        /// <summary>
        /// The first country with this id is used whether or not it is alive; when none matches,
        /// the fallback text is returned.
        /// </summary>
        private string AtlasCatalogSectName(int id) {
            var sect = (World.countries ?? new CountryData[0]).FirstOrDefault(c => c != null && c.id == id);
            return sect?.name ?? "无主灵境";
        }
        /// <summary>
        /// Only World.armies is searched, so deceased people resolve to the fallback text.
        /// </summary>
        private string AtlasCatalogPersonName(int id) {
            var person = (World.armies ?? new FieldArmyData[0]).FirstOrDefault(a => a != null && a.id == id);
            return person?.name ?? "无主";
        }
        /// <summary>
        /// While window changes are deferred, the same call is queued and replayed later. Once it
        /// runs, it does nothing if there is no world, _tab is 2, or no province has this id.
        /// </summary>
        private void SelectAtlasRegion(int provinceId) {
            if (AtlasDeferWindowChange) {
                _atlasWindowActions.Enqueue(delegate { SelectAtlasRegion(provinceId); });
                return;
            }
            if (World == null || _tab == 2 || !(World.provinces ?? new ProvinceData[0]).Any(p => p != null && p.id == provinceId))
                return;
            // The world id is stored with the region id so DrawAtlasRegion can reject a stale
            // selection after the world changes.
            _atlasRegionId = provinceId;
            _atlasObjectWorldId = World.worldId;
            OpenAtlasPane(AtlasPane.Region);
            // The selection and map focus apply only if OpenAtlasPane actually switched to the
            // region pane.
            if (_atlasPane == AtlasPane.Region) {
                _selectedProvinceId = provinceId;
                // First finds the province here because the Any check above already found one with
                // this id in the same array.
                if (_atlasEntityNavigation && !_atlasDiscardPrompt)
                    FocusAtlasRegionLocation((World.provinces ?? new ProvinceData[0]).First(region => region != null && region.id == provinceId));
            }
        }
        /// <summary>
        /// This follows the same deferral, guard and world-id pattern as SelectAtlasRegion, and
        /// also collapses the treasure's history fold.
        /// </summary>
        private void SelectAtlasTreasure(int treasureId) {
            if (AtlasDeferWindowChange) {
                _atlasWindowActions.Enqueue(delegate { SelectAtlasTreasure(treasureId); });
                return;
            }
            if (World == null || _tab == 2 || !(World.spiritualTreasures ?? new SpiritualTreasureData[0]).Any(t => t != null && t.id == treasureId))
                return;
            _atlasTreasureId = treasureId;
            _atlasObjectWorldId = World.worldId;
            _atlasTreasureHistoryExpanded = false;
            OpenAtlasPane(AtlasPane.Treasure);
            if (_atlasEntityNavigation && _atlasPane == AtlasPane.Treasure && !_atlasDiscardPrompt)
                FocusAtlasTreasureLocation((World.spiritualTreasures ?? new SpiritualTreasureData[0]).First(treasure => treasure != null && treasure.id == treasureId));
        }
        /// <summary>
        /// The stored id is honoured only while the world id it was saved with still matches the
        /// current world.
        /// </summary>
        private void DrawAtlasRegion() {
            var region = World == null || _atlasObjectWorldId != World.worldId ? null
                : (World.provinces ?? new ProvinceData[0]).FirstOrDefault(p => p != null && p.id == _atlasRegionId);
            if (region == null) {
                AtlasTextLayout.Label("这处灵境已不在当前世界。", _mutedStyle);
                return;
            }
            // The location button is enabled only when the capital cell is a valid map cell.
            DrawAtlasDossierHeadingWithLocation(
                region.name,
                AtlasValidMapCell(World, region.capitalCell),
                () => FocusAtlasRegionLocation(region),
                "暂无有效地图位置");
            DrawCultivationInterventionResult(AtlasPane.Region, region.id);
            // An owner link is offered only for a positive countryId; otherwise the row is plain
            // text.
            AtlasEntityLinkRow("归属", AtlasCatalogSectName(region.countryId), region.countryId > 0 ? (Action)delegate { NavigateAtlasCountry(region.countryId); } : null);
            AtlasArmyRow("灵气", region.spiritEnergy.ToString("0"), false);
            AtlasArmyRow("阵法防御", region.garrisonStrength.ToString("0"), false);
            // Sentries are armies whose office equals this exact string and whose officeProvinceId
            // is this region.
            var sentries = (World.armies ?? new FieldArmyData[0]).Where(a => a != null && a.office == "镇守" && a.officeProvinceId == region.id).ToArray();
            for (var i = 0; i < sentries.Length; i++) {
                var person = sentries[i];
                // Each delegate captures the loop-local person, so every link opens its own army.
                AtlasEntityLinkRow("镇守", person.name, delegate { NavigateAtlasArmy(person.id); });
            }
            // Only unresolved realms in this province are listed, with their stage and timing
            // computed from elapsedMonths.
            foreach (var realm in (World.secretRealms ?? new SecretRealmData[0]).Where(r => r != null && r.provinceId == region.id && !r.resolved))
                AtlasTextLayout.Label(realm.name + " · " + realm.StageAndTiming(World.elapsedMonths), _bodyStyle);
            foreach (var treasure in (World.spiritualTreasures ?? new SpiritualTreasureData[0]).Where(t => t != null && t.provinceId == region.id)) {
                if (CultivationDetailButton(treasure.name + " ›", null))
                    NavigateAtlasTreasure(treasure.id);
            }
            GUILayout.Space(10f);
            if (AtlasTextLayout.Button("天道干预", _accentButtonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) {
                BeginCultivationIntervention(AtlasPane.Region, 1, 0, region.id, 0);
            }
        }
        /// <summary>
        /// This uses the same stale-world check as DrawAtlasRegion, keyed on _atlasTreasureId.
        /// </summary>
        private void DrawAtlasTreasure() {
            var treasure = World == null || _atlasObjectWorldId != World.worldId ? null
                : (World.spiritualTreasures ?? new SpiritualTreasureData[0]).FirstOrDefault(t => t != null && t.id == _atlasTreasureId);
            if (treasure == null) {
                AtlasTextLayout.Label("这件灵宝已不在当前世界。", _mutedStyle);
                return;
            }
            AtlasTextLayout.Label(treasure.name, _headingStyle);
            Vector2 mapPosition;
            // The button label depends on whether the treasure has a holder, and the button is
            // enabled only when TryAtlasTreasureLocation succeeds.
            DrawAtlasLocationButton(
                treasure.holderId > 0 ? "定位持有者" : "定位灵宝",
                TryAtlasTreasureLocation(treasure, out mapPosition),
                () => FocusAtlasTreasureLocation(treasure),
                "暂无有效地图位置");
            DrawCultivationInterventionResult(AtlasPane.Treasure, treasure.id);
            DrawAtlasDossierSection("灵宝档案");
            AtlasArmyRow("来历", treasure.origin, false);
            AtlasEntityLinkRow("所在灵境", AtlasArmyProvinceName(treasure.provinceId), treasure.provinceId > 0 ? (Action)delegate { NavigateAtlasRegion(treasure.provinceId); } : null);
            AtlasEntityLinkRow("持有者", treasure.holderId > 0 ? AtlasCatalogPersonName(treasure.holderId) : "当前无主", treasure.holderId > 0 ? (Action)delegate { NavigateAtlasArmy(treasure.holderId); } : null);
            DrawAtlasDossierSection("记载");
            AtlasTextLayout.Label(treasure.description ?? "暂无记载。", _bodyStyle);
            _atlasTreasureHistoryExpanded = AtlasDossierFoldout("流转记录", _atlasTreasureHistoryExpanded);
            // When the fold is open, history lines are shown in the reverse of their stored order;
            // a null history shows nothing.
            if (_atlasTreasureHistoryExpanded)
                foreach (var entry in (treasure.history ?? new string[0]).Reverse())
                    AtlasTextLayout.Label(entry, _bodyStyle);
            GUILayout.Space(10f);
            if (AtlasTextLayout.Button("编辑灵宝", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) {
                // Queued whole: drawn inside a window, the intervention would only be queued and the check below run too early.
                _atlasWindowActions.Enqueue(delegate {
                    BeginCultivationIntervention(AtlasPane.Treasure, 1, 0, treasure.provinceId, 0);
                    // The draft starts only if the intervention actually opened the cultivation
                    // pane.
                    if (_atlasPane == AtlasPane.Cultivation)
                        BeginCultivationTreasureDraft(treasure, treasure.provinceId);
                });
            }
        }
        /// <summary>
        /// The publisher is created lazily on the first call, using _wallpaperPath. Each call
        /// enqueues the world with the snapshot speed (1 when there is no snapshot) and the elapsed
        /// month playback.
        /// </summary>
        private void PublishWallpaperWorld(WorldData world) {
            if (world == null)
                return;
            if (_wallpaperPublisher == null)
                _wallpaperPublisher = new WallpaperWorldPublisher(_wallpaperPath);
            _wallpaperPublisher.Enqueue(world, _snapshot == null ? 1 : _snapshot.speed, _monthPlayback.Elapsed);
        }
        /// <summary>
        /// The first flag holds only in a Windows player build outside the editor. The second needs
        /// a connected desktop and a visible host status, and the clock is real time since startup.
        /// </summary>
        private void UpdateWallpaperPublication() {
            ProcessWallpaperPublication(
                !Application.isEditor && Application.platform == RuntimePlatform.WindowsPlayer,
                _desktop != null && _desktop.Connected && _hostStatus != null && _hostStatus.visible,
                Time.realtimeSinceStartup);
        }
    }
}
