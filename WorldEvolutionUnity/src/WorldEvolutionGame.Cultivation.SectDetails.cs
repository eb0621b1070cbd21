/*
 * Builds two parts of the atlas drawer with Unity's immediate-mode GUI: the new-world form, and
 * the detail pages of a selected sect. The form writes its choices into the _atlasOpening fields;
 * DrawAtlasNewWorldPrimaryAction and RequestAtlasNewWorld read them back through
 * AtlasNewWorldBlockReason and TryAtlasOpeningSeed. When no world is loaded, SubmitAtlasNewWorld
 * sends them as a single newWorld command tracked as a pending ReplaceWorld; otherwise the request
 * is parked in _confirmation. For a sect, DrawCultivationSectDetails switches on _atlasSection to
 * draw relations, techniques, memories, members, the chronicle, or, for any other value, the
 * overview. The tab strip and back buttons change the section through
 * SelectCultivationSectSection, which queues the change while window changes are deferred.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Timers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = System.Random;


namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Only draws the inputs and stores them in the _atlasOpening fields each frame; nothing is
        /// sent from here, since the generate button is drawn separately by
        /// DrawAtlasNewWorldPrimaryAction.
        /// </summary>
        private void DrawAtlasNewWorld()
        {
            EnsureAtlasOpeningStyles();
            GUILayout.Space(8);
            DrawAtlasOpeningChoices("地图形态", AtlasOpeningShapeNames, ref _atlasOpeningShape);

            GUILayout.Space(14);
            DrawAtlasOpeningChoices("地图大小", AtlasOpeningSizeNames, ref _atlasOpeningSize);

            GUILayout.Space(14);
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label("宗门数量", _atlasOpeningLabel,
                GUILayout.Width(80), GUILayout.Height(AtlasControlHeight));
            GUILayout.Space(8);
            // The incoming GUI.enabled is saved and restored after each step button, so a form
            // that is already disabled stays disabled and the controls after the buttons are not
            // left greyed out.
            bool enabled = GUI.enabled;
            // The minus button is greyed at the minimum and the plus button at the maximum, so the
            // buttons alone can never step the count outside
            // AtlasMinimumOpeningSects..AtlasMaximumOpeningSects.
            GUI.enabled = enabled && _atlasOpeningSectCount > AtlasMinimumOpeningSects;
            if (AtlasTextLayout.Button(
                    "−", _buttonStyle, GUILayout.Width(34), GUILayout.Height(AtlasControlHeight)))
                _atlasOpeningSectCount--;
            GUI.enabled = enabled;
            GUILayout.FlexibleSpace();
            AtlasTextLayout.Label(
                _atlasOpeningSectCount.ToString(),
                _headingStyle,
                GUILayout.Width(44),
                GUILayout.Height(AtlasControlHeight));
            GUILayout.FlexibleSpace();
            GUI.enabled = enabled && _atlasOpeningSectCount < AtlasMaximumOpeningSects;
            if (AtlasTextLayout.Button(
                    "+", _buttonStyle, GUILayout.Width(34), GUILayout.Height(AtlasControlHeight)))
                _atlasOpeningSectCount++;
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            GUILayout.Space(5);
            GUILayout.BeginHorizontal();
            GUILayout.Space(88);
            // The slider has its own literal range of 10 to 60 and its float result is rounded to
            // a whole count; AtlasOpeningCommand clamps the count again to the minimum and maximum
            // constants before it is sent.
            _atlasOpeningSectCount = Mathf.RoundToInt(GUILayout.HorizontalSlider(
                _atlasOpeningSectCount,
                10f,
                60f,
                GUILayout.Height(16)));
            GUILayout.EndHorizontal();

            GUILayout.Space(14);
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(
                new GUIContent("随机种子", "使用相同种子和设置，可以再次生成同一张地图。"),
                _atlasOpeningLabel,
                GUILayout.Width(80),
                GUILayout.Height(AtlasControlHeight));
            GUILayout.Space(8);
            // Naming the field lets the placeholder check below compare it with
            // GUI.GetNameOfFocusedControl.
            GUI.SetNextControlName("AtlasOpeningSeed");
            // The seed field takes at most 10 characters, the digits of the largest int seed.
            _atlasOpeningSeed = GUILayout.TextField(
                _atlasOpeningSeed,
                10,
                _inputStyle,
                GUILayout.MinWidth(0),
                GUILayout.ExpandWidth(true),
                GUILayout.Height(AtlasControlHeight));
            // GetLastRect returns the text field's rect, so the placeholder label can be drawn
            // over the empty field.
            Rect seedRect = GUILayoutUtility.GetLastRect();
            // The placeholder shows only while the field is empty and unfocused, so it disappears
            // as soon as the field is clicked for typing.
            if (string.IsNullOrEmpty(_atlasOpeningSeed)
                && GUI.GetNameOfFocusedControl() != "AtlasOpeningSeed")
            {
                // The hint style is built once and cached; its left padding of 10 sets the
                // placeholder in from the field's edge.
                _atlasOpeningSeedHint ??= new GUIStyle(_mutedStyle)
                {
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(10, 0, 0, 0),
                };
                AtlasText.Label(seedRect, "随机", _atlasOpeningSeedHint);
            }
            if (AtlasTextLayout.Button(
                    "随机", _buttonStyle, GUILayout.Width(52), GUILayout.Height(AtlasControlHeight)))
            {
                // An empty seed counts as valid and is sent as 0; clearing focus lets the
                // placeholder show again on the next frame.
                _atlasOpeningSeed = "";
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            // The warning appears for input such as "abc", "0" or "-5", which TryAtlasOpeningSeed
            // rejects; an empty field passes and shows no warning.
            if (!TryAtlasOpeningSeed(out _))
            {
                AtlasTextLayout.Label(
                    "请输入有效的数字种子。",
                    _mutedStyle);
            }
            // This is the same reason that disables the generate button, repeated here so the form
            // explains why it cannot be used.
            string blockedReason = AtlasNewWorldBlockReason();
            if (!string.IsNullOrEmpty(blockedReason))
            {
                GUILayout.Space(10);
                AtlasTextLayout.Label(blockedReason, _mutedStyle);
            }
        }

        /// <summary>
        /// Draws one label and a row of equal-width toggle buttons; selected is passed by ref, so a
        /// click writes the chosen index straight into the caller's field.
        /// </summary>
        private void DrawAtlasOpeningChoices(
            string label,
            string[] names,
            ref int selected)
        {
            // Clamping before drawing means an out-of-range stored index still highlights a real
            // button and is written back in range.
            selected = Mathf.Clamp(selected, 0, names.Length - 1);
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(label, _atlasOpeningLabel,
                GUILayout.Width(80), GUILayout.Height(AtlasControlHeight));
            GUILayout.Space(8);
            // The width left after the 80-wide label, its 8-pixel gap, a further 24, and 4 pixels
            // between each pair of buttons is shared equally; for example, a 400-wide drawer with
            // three names gives (400 - 24 - 88 - 8) / 3 ≈ 93.3 per button.
            float choiceWidth = (
                AtlasDrawerRect.width - 24 - 88
                - (names.Length - 1) * 4) / names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                if (i > 0) GUILayout.Space(4);
                if (AtlasTextLayout.Button(
                        names[i],
                        selected == i ? _atlasOpeningSelectedChoice : _atlasOpeningChoice,
                        GUILayout.Width(choiceWidth), GUILayout.Height(AtlasControlHeight)))
                    selected = i;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws the generate button pinned 42 pixels above the window's bottom edge and 116
        /// narrower than the window; it is enabled only when there is no block reason and the seed
        /// parses.
        /// </summary>
        private void DrawAtlasNewWorldPrimaryAction(Rect window)
        {
            bool enabled = GUI.enabled;
            GUI.enabled = enabled
                && string.IsNullOrEmpty(AtlasNewWorldBlockReason())
                && TryAtlasOpeningSeed(out _);
            if (AtlasText.Button(new Rect(
                    window.x + AtlasWindowGap,
                    window.yMax - 42,
                    window.width - 116,
                    AtlasControlHeight),
                HasPending(PendingKind.ReplaceWorld) ? "生成中…" : "生成地图",
                _accentButtonStyle))
            {
                // Action 1 is the new-world request; RequestAtlasNewWorld decides whether to send
                // it now or park it in _confirmation.
                RequestAtlasNewWorld(1);
            }
            GUI.enabled = enabled;
        }

        /// <summary>
        /// A blank or whitespace seed returns true with seed 0. Otherwise the trimmed text must
        /// parse as an invariant-culture integer with NumberStyles.None (digits only, no sign or
        /// separators) and be above zero: "42" gives 42, "+42" fails, "0" fails, and "9999999999"
        /// overflows int and fails.
        /// </summary>
        private bool TryAtlasOpeningSeed(out int seed)
        {
            seed = 0;
            return string.IsNullOrWhiteSpace(_atlasOpeningSeed)
                || (int.TryParse(
                        _atlasOpeningSeed.Trim(),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out seed)
                    && seed > 0);
        }

        /// <summary>
        /// The count and the shape and size indexes are clamped here, so stale or out-of-range
        /// field values can never index past AtlasOpeningShapeValues or AtlasOpeningSizeValues.
        /// </summary>
        private BridgeCommand AtlasOpeningCommand(int seed) => new()
        {
            cmd = "newWorld",
            background = _backgroundDraft,
            seed = seed,
            countryCount = Mathf.Clamp(
                _atlasOpeningSectCount,
                AtlasMinimumOpeningSects,
                AtlasMaximumOpeningSects),
            terrainTemplate = AtlasOpeningShapeValues[Mathf.Clamp(
                _atlasOpeningShape,
                0,
                AtlasOpeningShapeValues.Length - 1)],
            mapSize = AtlasOpeningSizeValues[Mathf.Clamp(
                _atlasOpeningSize,
                0,
                AtlasOpeningSizeValues.Length - 1)],
        };

        /// <summary>
        /// Checks run in order and the first match wins, so a pending ReplaceWorld is reported
        /// before anything else; null means generation may proceed. The _snapshot.busy test relies
        /// on the earlier check having ruled out a null _snapshot.
        /// </summary>
        private string AtlasNewWorldBlockReason()
        {
            if (HasPending(PendingKind.ReplaceWorld)) return "正在生成地图…";
            if (_bridge == null || !_bridge.Running || _snapshot == null) return "正在准备世界…";
            if (AtlasMapIsLoading) return "正在载入地图…";
            if (_snapshot.busy) return "请等待当前操作完成。";
            if (_pendingEdits.Count > 0 || !string.IsNullOrEmpty(_interventionRequestId))
                return "请等待保存完成。";
            return null;
        }

        /// <summary>
        /// A loaded world would be replaced by generation, so its presence alone is what requires
        /// confirmation.
        /// </summary>
        private bool AtlasNewWorldNeedsConfirmation => World != null;

        /// <summary>
        /// The block reason is copied into _localMessage so the refusal is visible. An invalid seed
        /// returns silently, because the form already shows its own warning. Action 1 with no world
        /// loaded submits at once; every other case only sets _confirmation and sends nothing here.
        /// </summary>
        private void RequestAtlasNewWorld(int action)
        {
            string blockedReason = AtlasNewWorldBlockReason();
            if (!string.IsNullOrEmpty(blockedReason))
            {
                _localMessage = blockedReason;
                return;
            }
            if (!TryAtlasOpeningSeed(out _)) return;
            if (action == 1 && !AtlasNewWorldNeedsConfirmation)
                SubmitAtlasNewWorld();
            else
                _confirmation = action;
        }

        /// <summary>
        /// Both checks run again because world state can change between the request and the
        /// confirmation. Tracking the send as ReplaceWorld makes HasPending true, which blocks
        /// repeats and switches the button label to the generating text.
        /// </summary>
        private void SubmitAtlasNewWorld()
        {
            string blockedReason = AtlasNewWorldBlockReason();
            if (!string.IsNullOrEmpty(blockedReason))
            {
                _localMessage = blockedReason;
                return;
            }
            if (!TryAtlasOpeningSeed(out int seed)) return;
            Track(Send(AtlasOpeningCommand(seed)), PendingKind.ReplaceWorld, 0);
        }

        /// <summary>
        /// Draws the enemy and ally lists for a sect, plus the entry points to diplomacy
        /// intervention and back to the overview. When _tab is 2, only a notice is drawn and
        /// nothing else.
        /// </summary>
        private void DrawAtlasRelations(CountryData country)
        {
            if (_tab == 2)
            {
                AtlasTextLayout.Label("历史月份未记录外交关系，请返回现在查看。", _mutedStyle);
                return;
            }
            if (country == null || World?.countries == null)
            {
                AtlasTextLayout.Label("宗门关系尚未载入。", _mutedStyle);
                return;
            }

            // For a fallen sect both arrays come back empty, so the groups show their empty texts
            // below the fallen notice.
            CountryData[] atWar = AtlasRelationsCountries(country, country.atWarWith);
            CountryData[] allies = AtlasRelationsCountries(country, country.alliedWith);
            if (!country.isAlive)
                AtlasTextLayout.Label("该宗门已灭亡，无法继续干预外交。", _mutedStyle);

            DrawAtlasRelationGroup(
                "正在交战", "交战", atWar, AtlasWar, "当前没有交战宗门。");
            DrawAtlasRelationsDivider();
            DrawAtlasRelationGroup(
                "盟友", "盟友", allies, AtlasGreen, "当前没有盟友。");
            DrawAtlasRelationsDivider();
            // The prompt to turn map relations back on appears only for a living sect that has at
            // least one war or alliance and only while _atlasShowRelations is off.
            if (country.isAlive && atWar.Length + allies.Length > 0)
            {
                if (!_atlasShowRelations)
                {
                    AtlasTextLayout.Label("地图关系已关闭。", _mutedStyle);
                    if (AtlasTextLayout.Button("显示地图关系", _buttonStyle,
                            GUILayout.Height(AtlasControlHeight)))
                        _atlasShowRelations = true;
                }
            }
            else if (country.isAlive)
            {
                AtlasTextLayout.Label("暂无需要标记的敌盟关系。", _mutedStyle);
            }

            GUILayout.Space(6);
            bool enabled = GUI.enabled;
            // Intervention is allowed only for a living sect that is also the current selection
            // (_selectedId).
            GUI.enabled = enabled && country.isAlive && country.id == _selectedId;
            if (AtlasTextLayout.Button(
                    "干预外交", _accentButtonStyle,
                    GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                BeginAtlasIntervention(country);
                // Jumping to section 1 happens only if BeginAtlasIntervention actually opened the
                // Intervene pane for this same sect.
                if (_atlasPane == AtlasPane.Intervene
                    && _interventionCountryId == country.id)
                    _interventionSection = 1;
            }
            GUI.enabled = enabled;
            if (AtlasTextLayout.Button(
                    "返回概况", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
            {
                // Returning to the overview also resets the drawer scroll and clears keyboard
                // focus, so the overview opens at its top.
                _atlasSection = 0;
                _atlasDrawerScroll = Vector2.zero;
                GUI.FocusControl(null);
            }
        }

        /// <summary>
        /// Resolves relation ids to live sects, skipping null, fallen, non-positive-id and self
        /// entries. Removing each id from the set as it matches means one entry per id: ids [3, 3,
        /// 7] with sects 3 and 7 alive give two rows. Callers have already checked World.countries
        /// for null. The result is sorted by name using the current culture.
        /// </summary>
        private CountryData[] AtlasRelationsCountries(
            CountryData country,
            int[] ids)
        {
            if (!country.isAlive || ids == null || ids.Length == 0)
                return Array.Empty<CountryData>();

            var remainingIds = new HashSet<int>(ids);
            var matched = new List<CountryData>();
            foreach (CountryData other in World.countries)
            {
                if (other == null || !other.isAlive || other.id <= 0
                    || other.id == country.id) continue;
                if (remainingIds.Remove(other.id)) matched.Add(other);
            }
            return matched
                .OrderBy(other => other.name, StringComparer.CurrentCulture)
                .ToArray();
        }

        /// <summary>
        /// Draws a heading with its count, then one clickable row per sect that opens that sect,
        /// each row carrying a colour swatch on the left and a coloured status tag on the right.
        /// </summary>
        private void DrawAtlasRelationGroup(
            string title,
            string status,
            CountryData[] countries,
            Color statusColor,
            string emptyText)
        {
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(title, _headingStyle);
            AtlasTextLayout.Label(countries.Length.ToString(), _mutedStyle,
                GUILayout.Width(AtlasPrimaryControlHeight), GUILayout.Height(AtlasControlHeight));
            GUILayout.EndHorizontal();
            GUILayout.Space(5);

            if (countries.Length == 0)
            {
                AtlasTextLayout.Label(emptyText, _mutedStyle);
                return;
            }

            // The row's left padding of 32 leaves room for the 16-pixel swatch drawn at x + 8, and
            // its right padding of 58 for the 48-wide status tag drawn at xMax - 56. Word wrap
            // lets long names make the row taller.
            var rowStyle = new GUIStyle(_buttonStyle)
            {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(32, 58, 4, 4),
                richText = false,
                wordWrap = true,
            };
            var statusStyle = new GUIStyle(_mutedStyle)
            {
                alignment = TextAnchor.MiddleRight,
                wordWrap = false,
                richText = false,
            };
            AtlasUiArtwork.SetLabelTextColor(statusStyle, statusColor);

            foreach (CountryData other in countries)
            {
                // A blank name falls back to the generic label followed by the sect id, so every
                // row still has text.
                string countryName = string.IsNullOrWhiteSpace(other.name)
                    ? "宗门 " + other.id
                    : other.name;
                var content = new GUIContent(countryName, "查看" + countryName + "的宗门概况");
                // Height is measured against a width of at least 130 and never drops below
                // AtlasPrimaryControlHeight.
                float rowWidth = Mathf.Max(130f, AtlasDrawerRect.width - 54f);
                float rowHeight = Mathf.Max(
                    AtlasPrimaryControlHeight,
                    rowStyle.CalcHeight(content, rowWidth));
                Rect row = GUILayoutUtility.GetRect(
                    0,
                    rowHeight,
                    GUILayout.ExpandWidth(true));
                // Including both status and id keeps control names unique when the same sect
                // appears in both groups.
                GUI.SetNextControlName("AtlasRelation." + status + "." + other.id);
                if (AtlasText.Button(row, content, rowStyle))
                    NavigateAtlasCountry(other.id);

                // A colour string that does not parse falls back to AtlasMuted, and alpha is
                // forced to 1 so a transparent colour still shows.
                if (!ColorUtility.TryParseHtmlString(other.color, out Color swatch))
                    swatch = AtlasMuted;
                swatch.a = 1f;
                // The 16-pixel swatch is centred vertically: a row 40 high puts it at row.y + 12.
                var swatchRect = new Rect(
                    row.x + 8, row.y + (row.height - 16) * 0.5f, 16, 16);
                // An AtlasSoft square with the swatch colour drawn one pixel inside it yields a
                // one-pixel border.
                DrawPanel(swatchRect, AtlasSoft);
                DrawPanel(new Rect(
                    swatchRect.x + 1,
                    swatchRect.y + 1,
                    swatchRect.width - 2,
                    swatchRect.height - 2), swatch);
                AtlasText.Label(new Rect(
                        row.xMax - 56, row.y, 48, row.height),
                    status + " ›",
                    statusStyle);
                GUILayout.Space(5);
            }
        }

        /// <summary>
        /// Reserves a one-pixel-high, full-width rect between 6-pixel gaps and fills it with
        /// AtlasSoft.
        /// </summary>
        private void DrawAtlasRelationsDivider()
        {
            GUILayout.Space(6);
            Rect divider = GUILayoutUtility.GetRect(
                0, 1, GUILayout.ExpandWidth(true));
            DrawPanel(divider, AtlasSoft);
            GUILayout.Space(6);
        }

        /// <summary>
        /// The tab styles are rebuilt only when _buttonStyle or _atlasSelectedButtonStyle is a
        /// different object than last time (a reference comparison). The copies keep the source's
        /// vertical padding but use 4 on each side with no wrapping.
        /// </summary>
        private void DrawCultivationSectTabs()
        {
            if (_atlasSectTabStyleSource != _buttonStyle
                || _atlasSectSelectedTabSource != _atlasSelectedButtonStyle)
            {
                _atlasSectTabStyleSource = _buttonStyle;
                _atlasSectSelectedTabSource = _atlasSelectedButtonStyle;
                _atlasSectTabStyle = new GUIStyle(_buttonStyle)
                {
                    padding = new RectOffset(
                        4,
                        4,
                        _buttonStyle.padding.top,
                        _buttonStyle.padding.bottom),
                    wordWrap = false,
                };
                _atlasSectSelectedTabStyle = new GUIStyle(_atlasSelectedButtonStyle)
                {
                    padding = new RectOffset(
                        4,
                        4,
                        _atlasSelectedButtonStyle.padding.top,
                        _atlasSelectedButtonStyle.padding.bottom),
                    wordWrap = false,
                };
            }

            Rect row = GUILayoutUtility.GetRect(
                0, AtlasControlHeight, GUILayout.ExpandWidth(true));
            // Tabs start at their natural text width. When they fit, the spare width is shared
            // equally; when they don't, every tab is scaled down by the same ratio. For example, a
            // 300-wide row with four tabs leaves 291 after 9 pixels of gaps: text totalling 200
            // adds 22.75 to each tab, while text totalling 400 scales each tab by 0.7275.
            float contentWidth = 0f;
            for (int i = 0; i < AtlasSectTabNames.Length; i++)
                contentWidth += _atlasSectTabStyle.CalcSize(
                    new GUIContent(AtlasSectTabNames[i])).x;
            float totalGap = 3f * (AtlasSectTabNames.Length - 1);
            float availableWidth = Mathf.Max(0f, row.width - totalGap);
            float equalWidth = Mathf.Max(0f, availableWidth - contentWidth)
                / AtlasSectTabNames.Length;
            float compressionScale = contentWidth > availableWidth && contentWidth > 0f
                ? availableWidth / contentWidth
                : 1f;
            float x = row.x;
            // The section is read once before the loop, so a click partway through does not change
            // which later tab is highlighted this frame.
            int selectedSection = _atlasSection;

            for (int i = 0; i < AtlasSectTabNames.Length; i++)
            {
                float contentTabWidth = _atlasSectTabStyle.CalcSize(
                    new GUIContent(AtlasSectTabNames[i])).x * compressionScale;
                float width = contentTabWidth + equalWidth;
                // The last tab runs to the row's right edge, so rounding never leaves a gap at the
                // end.
                if (i == AtlasSectTabNames.Length - 1)
                    width = Mathf.Max(0f, row.xMax - x);
                // AtlasSectTabNames and AtlasSectTabSections are read as parallel arrays: tab i
                // shows name i and selects section i.
                if (AtlasText.Button(
                        new Rect(x, row.y, width, row.height),
                        AtlasSectTabNames[i],
                        selectedSection == AtlasSectTabSections[i]
                            ? _atlasSectSelectedTabStyle
                            : _atlasSectTabStyle))
                    SelectCultivationSectSection(AtlasSectTabSections[i]);
                x += width + 3f;
            }
        }

        /// <summary>
        /// While AtlasDeferWindowChange is set, the change is queued with the current world id and
        /// selected sect id. It replays only if both still match when run and is otherwise dropped.
        /// If no sect was selected, the captured id is 0, which a later null selection does not
        /// equal, so the action is dropped.
        /// </summary>
        private void SelectCultivationSectSection(int section)
        {
            if (AtlasDeferWindowChange)
            {
                string worldId = World?.worldId;
                int countryId = SelectedCountry()?.id ?? 0;
                _atlasWindowActions.Enqueue(() =>
                {
                    if (World?.worldId == worldId
                        && SelectedCountry()?.id == countryId)
                        SelectCultivationSectSection(section);
                });
                return;
            }
            SetAtlasWindowSection(
                AtlasPane.Country,
                section);
            GUI.FocusControl(null);
        }

        /// <summary>
        /// The expand state is reset whenever the sect or the world changes, so the reason for
        /// another sect starts collapsed. Callers ensure World is not null.
        /// </summary>
        private void DrawCultivationSectCurrentPolicy(CountryData sect)
        {
            if (_atlasSectReasonCountryId != sect.id
                || _atlasSectReasonWorldId != World.worldId)
            {
                _atlasSectReasonCountryId = sect.id;
                _atlasSectReasonWorldId = World.worldId;
                _atlasSectReasonExpanded = false;
            }
            DrawAtlasCountryRow(
                "当前方针",
                CultivationPolicySummary(World, sect),
                labelWidth: 68);
            string reason = CultivationSectPolicyReason(sect);
            if (string.IsNullOrWhiteSpace(reason)) return;
            // The state is read before the button is drawn, so a click toggles it but the label
            // and the reason text keep this frame's state and update on the next frame.
            bool expanded = _atlasSectReasonExpanded;
            if (AtlasTextLayout.Button(
                    expanded ? "收起原因 ▲" : "查看原因 ▼",
                    _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
                _atlasSectReasonExpanded = !expanded;
            if (expanded)
                AtlasTextLayout.Label(reason, _mutedStyle);
        }

        /// <summary>
        /// Sections 2, 5, 4, 1 and 3 each draw their own page and return; any other value falls
        /// through to the overview.
        /// </summary>
        private void DrawCultivationSectDetails(CountryData country)
        {
            if (country == null || World == null) return;
            if (_atlasSection == 2)
            {
                DrawAtlasRelations(country);
                return;
            }
            if (_atlasSection == 5)
            {
                DrawCultivationSectTechniques(country);
                return;
            }
            if (_atlasSection == 4)
            {
                if (AtlasTextLayout.Button(
                        "返回概况",
                        _buttonStyle,
                        GUILayout.Height(AtlasControlHeight)))
                    SelectCultivationSectSection(0);
                DrawAtlasMemories(country);
                return;
            }

            // Members are the entries of World.armies whose countryId matches the sect; a null
            // armies array counts as none.
            FieldArmyData[] members = (World.armies ?? Array.Empty<FieldArmyData>())
                .Where(person => person != null && person.countryId == country.id)
                .ToArray();
            if (_atlasSection == 1)
            {
                GUILayout.Space(4);
                // The query is taken from the value before this frame's edit, so a typed change
                // filters on the next frame.
                string query = (_atlasSectMemberSearch ?? "").Trim();
                _atlasSectMemberSearch = GUILayout.TextField(
                    _atlasSectMemberSearch,
                    _inputStyle,
                    GUILayout.Height(AtlasControlHeight));
                // A member matches if the query appears, ignoring case, in the name, the realm
                // text or the office. Results list the 宗主 first, then 长老, then everyone else, and
                // by higher realm within each group.
                FieldArmyData[] visibleMembers = members
                    .Where(person => string.IsNullOrWhiteSpace(query)
                        || (person.name ?? "").IndexOf(
                                query,
                                StringComparison.OrdinalIgnoreCase) >= 0
                        || CultivationRealm(person).IndexOf(
                                query,
                                StringComparison.OrdinalIgnoreCase) >= 0
                        || (person.office ?? "").IndexOf(
                                query,
                                StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(person => person.office == "宗主"
                        ? 0 : person.office == "长老" ? 1 : 2)
                    .ThenByDescending(person => person.realm)
                    .ToArray();
                // While searching, the count reads as visible / total, for example 3 / 12.
                string resultPrefix = string.IsNullOrWhiteSpace(query)
                    ? ""
                    : visibleMembers.Length + " / ";
                AtlasTextLayout.Label(
                    resultPrefix + members.Length + " 位修士", _mutedStyle);
                if (visibleMembers.Length == 0)
                    AtlasTextLayout.Label("未找到成员。", _mutedStyle);
                foreach (FieldArmyData person in visibleMembers)
                {
                    if (CultivationRankCard(
                            person.name,
                            CultivationRealm(person),
                            person.office == "无职" ? "" : person.office,
                            "›",
                            RealmCardPalette(person.realm)))
                        NavigateAtlasArmy(person.id);
                    GUILayout.Space(6);
                }
                return;
            }
            if (_atlasSection == 3)
            {
                DrawCultivationSectChronicle(country);
                return;
            }

            GUILayout.Space(4);
            DrawCultivationInterventionResult(
                AtlasPane.Country,
                country.id);
            DrawAtlasDossierHeadingWithLocation(
                country.name,
                TryAtlasCountryLocation(country, out _),
                () => FocusAtlasCountryLocation(country),
                country.isAlive
                    ? "暂无有效地图位置"
                    : "宗门已灭亡，当前没有疆域位置。");
            DrawCultivationSectCurrentPolicy(country);
            // Only wars where this sect is the attacker or the defender are passed on.
            DrawAtlasCountryWars(
                World,
                country,
                (World.wars ?? Array.Empty<WarCampaignData>())
                    .Where(war => war != null
                        && (war.attackerId == country.id
                            || war.defenderId == country.id))
                    .ToArray(),
                false);
            GUILayout.Space(8);

            // The leader is the first member whose office is 宗主; with none, the row shows 暂无 and
            // has no link.
            FieldArmyData leader = members.FirstOrDefault(person => person.office == "宗主");
            AtlasEntityLinkRow("宗主", leader == null ? "暂无" : leader.name,
                leader == null ? null : () => NavigateAtlasArmy(leader.id));
            // The gate is the city whose id is the sect's capitalCityId, and only if that city has
            // a settlement. A null cities array yields null through ?. and shows the fallback
            // text.
            CityData gate = World.cities?.FirstOrDefault(
                city => city != null
                    && city.id == country.capitalCityId
                    && city.hasSettlement);
            AtlasEntityLinkRow(
                "山门",
                gate?.name ?? "暂无山门",
                gate == null ? null : () => NavigateAtlasRegion(gate.provinceId));
            // The scale line combines the member count with the number of provinces whose
            // countryId is this sect.
            DrawAtlasCountryRow("规模",
                members.Length + " 人 · " +
                (World.provinces ?? Array.Empty<ProvinceData>())
                    .Count(province => province != null
                        && province.countryId == country.id)
                    + " 处灵境",
                labelWidth: 68);
            DrawAtlasCountryRow(
                "灵石", country.treasury.ToString("0"), labelWidth: 68);
            DrawAtlasCountryRow(
                "总战力", members.Sum(person => person.strength).ToString("0"), labelWidth: 68);
            // The province shortcut appears only when the currently selected province belongs to
            // this sect.
            ProvinceData provinceLink = (World.provinces ?? Array.Empty<ProvinceData>())
                .FirstOrDefault(province => province != null
                    && province.id == _selectedProvinceId
                    && province.countryId == country.id);
            if (provinceLink != null && CultivationDetailButton(
                    provinceLink.name + " · 查看灵境 ›",
                    null))
                NavigateAtlasRegion(provinceLink.id);

            // Everything below is drawn only while the advanced sect view is switched on.
            if (!_atlasAdvancedCountry)
                return;

            DrawAtlasDossierSection("传承与门人");
            DrawAtlasCountryRow(
                "风格",
                WorldEvolution.Shared.SectPathCatalog.Name(AtlasSectPath(country)) + " · " +
                WorldEvolution.Shared.SectDispositionCatalog.Name(AtlasSectDisposition(country)),
                labelWidth: 68);
            DrawAtlasCountryRow(
                "凝聚", country.stability.ToString("0"), labelWidth: 68);
            AtlasTextLayout.Label(
                WorldEvolution.Shared.SectDispositionCatalog.Description(AtlasSectDisposition(country)),
                _bodyStyle);
            if (!string.IsNullOrWhiteSpace(country.customSetting))
            {
                AtlasTextLayout.Label("宗门简介", _mutedStyle);
                AtlasTextLayout.Label(country.customSetting, _bodyStyle);
            }
            // Members are grouped by realm and listed highest realm first, with one row per realm
            // giving its headcount.
            foreach (var group in members.GroupBy(person => person.realm)
                .OrderByDescending(group => group.Key))
            {
                string realm = WorldEvolution.Shared.CultivationRealmCatalog.Name(group.Key);
                DrawAtlasCountryRow(
                    realm, group.Count() + " 人", labelWidth: 68);
            }
            if (AtlasTextLayout.Button(
                    "查看与管理宗门记忆",
                    _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
                SelectCultivationSectSection(4);
        }

        // === 设置 ===
        private bool AtlasDesktopSettingsAvailable =>
            !Application.isEditor && _desktop != null && _desktop.Connected
            && _hostStatus != null;
    }
}
