/*
 * Builds the atlas screen's immediate-mode interface for a selected sect (called a country in the
 * data), then arranges the whole atlas frame. DrawAtlasInterface wraps DrawAtlasInterfaceContent,
 * which draws the backdrop, map, header or bulletin, timeline or bottom bar, log, floating
 * windows, menu, feedback and any modal. It layers GUI.enabled so that modals, log drags,
 * navigation overlays and window drags each block the input beneath them. The sect dossier is
 * built by DrawAtlasCountry and its row, divider, war and detail helpers, which share cached
 * GUIStyles and per-sect view state. Window dragging keeps positions and pinned flags in shared
 * collections and saves them to PlayerPrefs when a drag ends or the application loses focus.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame
    {
        /// <summary>
        /// Matches a chronicle event to a cultivation battle and returns null for non-cultivation
        /// worlds, non-"Battle" events or a missing battle array. A battle matches when its
        /// province is the event's province, the event's month and day equal either its start or
        /// its end, and the event's country is the attacker or the defender. For example, an event
        /// in month 14, day 3 matches a battle that ended in month 14 on day 3 even if it started
        /// earlier. The first match in array order wins.
        /// </summary>
        private CultivationBattleData FindAtlasChronicleBattle(WorldEventData item)
        {
            if (World == null || !World.isCultivation ||
                !string.Equals(item.type, "Battle", StringComparison.Ordinal))
                return null;
            CultivationBattleData[] data = World.cultivationBattles;
            if (data == null)
                return null;
            return data.FirstOrDefault(battle =>
                battle != null &&
                battle.provinceId == item.provinceId &&
                ((battle.startedAtMonth == item.elapsedMonth && battle.startedAtDay == item.day) ||
                 (battle.endedAtMonth == item.elapsedMonth && battle.endedAtDay == item.day)) &&
                (battle.attackerId == item.countryId || battle.defenderId == item.countryId));
        }

        private void DrawAtlasCountry()
        {
            // Outside the history tab, a cultivation world hands the whole pane to the sect view,
            // so none of the generic dossier below is drawn in that case.
            if (_tab != 2 && World != null && World.isCultivation &&
                SelectedCountry() != null)
            {
                DrawCultivationSect(SelectedCountry());
                return;
            }
            // Tab 2 is the history replay, so the live sect state is not shown there; the pane
            // offers only a jump to the chronicle or a return to the present.
            if (_tab == 2)
            {
                AtlasTextLayout.Label("历史回看中", _headingStyle);
                AtlasTextLayout.Label("宗门的当时状态请在纪事中查看。", _mutedStyle);
                if (AtlasTextLayout.Button(
                        "查看历史纪事",
                        _buttonStyle,
                        GUILayout.Height(AtlasPrimaryControlHeight)))
                    OpenAtlasPane(AtlasPane.Chronicle);
                if (AtlasTextLayout.Button(
                        "返回现在",
                        _accentButtonStyle,
                        GUILayout.Height(AtlasPrimaryControlHeight)))
                    ReturnToNow();
                return;
            }
            WorldData world = World;
            CountryData country = SelectedCountry();
            if (world == null || country == null)
            {
                AtlasTextLayout.Label("在地图上选择一个宗门。", _bodyStyle);
                return;
            }

            DrawAtlasCountryLocation(country);
            // Per-sect view state resets whenever the sect, seed or world id changes. The
            // expanded-details toggle and the scroll offset then start fresh for each newly viewed
            // sect instead of carrying over from the previous one.
            if (_atlasCountryViewedId != country.id ||
                _atlasCountryViewedSeed != world.seed ||
                _atlasCountryViewedWorldId != world.worldId)
            {
                _atlasCountryViewedId = country.id;
                _atlasCountryViewedSeed = world.seed;
                _atlasCountryViewedWorldId = world.worldId;
                _atlasAdvancedCountry = false;
                _atlasDrawerScroll = Vector2.zero;
            }
            // The bold accent style is rebuilt only when the body style object itself has been
            // replaced. The check is by reference, so a new _bodyStyle instance is picked up
            // without allocating a style on every GUI event.
            if (!ReferenceEquals(_atlasCountryStyleSource, _bodyStyle))
            {
                _atlasCountryStyleSource = _bodyStyle;
                _atlasCountryAccentText = new GUIStyle(_bodyStyle)
                {
                    fontStyle = FontStyle.Bold
                };
                AtlasUiArtwork.SetLabelTextColor(_atlasCountryAccentText, Accent);
            }
            GUILayout.BeginHorizontal();
            DrawAtlasCountryTab("概况", 0);
            DrawAtlasCountryTab("关系", 1);
            DrawAtlasCountryTab("记忆", 2);
            GUILayout.EndHorizontal();
            GUILayout.Space(9);
            // The relations and memory sections return early, so the overview rows below are only
            // laid out for section 0.
            if (_atlasSection == 1)
            {
                DrawAtlasRelations(country);
                return;
            }
            if (_atlasSection == 2)
            {
                DrawAtlasMemories(country);
                return;
            }

            if (!country.isAlive)
                AtlasTextLayout.Label(
                    "已灭亡 · 保留宗门记录",
                    _mutedStyle);
            else if (_snapshot != null && _snapshot.busy)
                AtlasTextLayout.Label(
                    "本月推演中 · 等待结果更新",
                    _mutedStyle);
            // The policy row is labelled as current for a living sect and as last for a dead one.
            // Passing 68 as the label width sends the row through the shared dossier label width
            // in DrawAtlasCountryRow.
            DrawAtlasCountryRow(
                country.isAlive ? "当前方针" : "最后方针",
                country.currentPolicy != null
                    ? ActionLabel(country.currentPolicy.action) + TargetLabel(country.currentPolicy.targetCountryId)
                    : "尚无记录",
                _atlasCountryAccentText,
                68f
            );
            if (country.pendingPlayerPolicy != null)
                AtlasTextLayout.Label(
                    "已指定下月：" + ActionLabel(country.pendingPlayerPolicy.action) + TargetLabel(country.pendingPlayerPolicy.targetCountryId),
                    _mutedStyle
                );
            DrawAtlasCountryDivider();

            // Each of the two stat columns takes half the drawer width after 42 units are set
            // aside, and never less than 100. For example, a 400-wide drawer gives (400 − 42) ×
            // 0.5 = 179 per column.
            float countryColumnWidth = Mathf.Max(
                100f,
                (AtlasDrawerRect.width - 42f) * 0.5f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(countryColumnWidth));
            DrawAtlasCountryRow(
                "人口",
                ShortPopulation(country.population),
                labelWidth: 45f
            );
            DrawAtlasCountryRow(
                "经济",
                Number(country.economy),
                labelWidth: 45f
            );
            GUILayout.EndVertical();
            GUILayout.Space(8);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            DrawAtlasCountryRow(
                "领土",
                country.territoryCount + " 格",
                labelWidth: 45f
            );
            DrawAtlasCountryRow(
                "稳定",
                Number(country.stability),
                labelWidth: 45f
            );
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            DrawAtlasCountryDivider();
            // The capital row links to its province only when a city record is found. A positive
            // capitalCityId with no matching city gets a missing-record text, and zero or below
            // means the sect has no capital.
            CityData capital = world.cities == null
                ? null
                : world.cities.FirstOrDefault(c => c != null && c.id == country.capitalCityId);
            AtlasEntityLinkRow(
                world.isCultivation ? "山门" : "首都",
                capital != null
                    ? capital.name
                    : country.capitalCityId > 0
                        ? "未提供城市记录"
                        : "暂无首都",
                capital == null
                    ? null
                    : () => NavigateAtlasRegion(capital.provinceId)
            );
            // A missing armies array becomes an empty array so that later code, including the
            // details view, can enumerate it. The row below still checks world.armies for null so
            // it can tell "no data" apart from "zero armies".
            FieldArmyData[] armies = world.armies == null
                ? Array.Empty<FieldArmyData>()
                : world.armies.Where(a =>
                    a != null && a.countryId == country.id).ToArray();
            DrawAtlasCountryRow(
                "野战军",
                world.armies == null
                    ? "未提供修士记录"
                    : armies.Length + " 支 · " +
                      armies.Sum(a => a.strength).ToString("N0", CultureInfo.InvariantCulture) + " 人"
            );
            // Garrison strength is summed over every province owned by the sect and formatted with
            // invariant-culture thousands separators, for example 12500 becomes "12,500".
            DrawAtlasCountryRow(
                "地方驻军",
                world.provinces == null
                    ? "未提供驻军记录"
                    : world.provinces.Where(p => p != null && p.countryId == country.id)
                        .Sum(p => p.garrisonStrength).ToString("N0", CultureInfo.InvariantCulture) + " 人"
            );
            DrawAtlasCountryDivider();
            // Holds every war in which the sect is attacker or defender. The list is computed once
            // and shared by the summary here and by the expanded details.
            WarCampaignData[] campaigns = world.wars == null
                ? Array.Empty<WarCampaignData>()
                : world.wars
                    .Where(w => w != null && (w.attackerId == country.id || w.defenderId == country.id))
                    .ToArray();
            DrawAtlasCountryWars(world, country, campaigns, false);
            DrawAtlasCountryDivider();
            AtlasTextLayout.Label("最近纪事", _headingStyle);
            // Takes the last matching entry in array order in which the sect appears as either the
            // main or the other country.
            WorldEventData latest = world.events == null
                ? null
                : world.events.LastOrDefault(e => e != null &&
                    (e.countryId == country.id || e.otherCountryId == country.id));
            if (latest == null)
                AtlasTextLayout.Label("近期没有相关记录。", _mutedStyle);
            else
            {
                AtlasTextLayout.Label(
                    latest.year + " 年 " + latest.month + " 月",
                    _mutedStyle);
                // The event text is trimmed to a single-line preview by AtlasCountryPreview before
                // it is drawn.
                DrawAtlasEventLabel(
                    AtlasCountryPreview(latest.text),
                    latest,
                    _bodyStyle
                );
            }
            if (AtlasTextLayout.Button(
                    "查看全部纪事 ›",
                    _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
            {
                // The chronicle filter is set to 1 before the pane opens, so the pane opens with
                // that filter rather than the one that was last chosen.
                _historyFilter = 1;
                OpenAtlasPane(AtlasPane.Chronicle);
            }

            // Details draw after everything else and reuse the armies and campaigns computed
            // above, so they never query the world arrays a second time.
            if (_atlasAdvancedCountry)
                DrawAtlasCountryDetails(world, country, armies, campaigns);
        }

        /// <summary>
        /// Draws the intervention, details-toggle and edit buttons. Only the intervention button is
        /// disabled for a dead sect, and GUI.enabled is restored straight after it so the remaining
        /// buttons stay usable.
        /// </summary>
        private void DrawAtlasCountryActions(CountryData country)
        {
            bool previouslyEnabled = GUI.enabled;
            GUI.enabled = previouslyEnabled && country.isAlive;
            if (AtlasTextLayout.Button(
                    "天道干预",
                    _accentButtonStyle,
                    GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                // Cultivation worlds use the cultivation intervention flow, which carries the
                // current pane, the selected province and the sect id. Other worlds use the
                // generic atlas intervention.
                if (World != null && World.isCultivation)
                    BeginCultivationIntervention(AtlasPane.Country, 2, 0, _selectedProvinceId, country.id);
                else
                    BeginAtlasIntervention(country);
            }
            GUI.enabled = previouslyEnabled;
            GUILayout.BeginHorizontal();
            if (AtlasTextLayout.Button(
                    _atlasAdvancedCountry ? "收起资料 ▲" : "展开资料 ▼",
                    _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
                _atlasAdvancedCountry = !_atlasAdvancedCountry;
            if (AtlasTextLayout.Button(
                    "编辑宗门设定",
                    _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
                BeginAtlasEdit(AtlasPane.EditCountry);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A tab button that selects its section when clicked. Switching also resets the drawer
        /// scroll and clears keyboard focus, so a text field in the old section does not keep
        /// focus.
        /// </summary>
        private void DrawAtlasCountryTab(string label, int section)
        {
            if (!AtlasTextLayout.Button(
                    label,
                    _atlasSection == section ? _atlasSelectedButtonStyle : _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
                return;
            _atlasSection = section;
            _atlasDrawerScroll = Vector2.zero;
            GUI.FocusControl(null);
        }
        /// <summary>
        /// Draws one label/value row. The label and value styles are created once from the muted
        /// and body styles with padding removed. A custom value style is copied into a cache that
        /// is rebuilt only when a different style object is passed in.
        /// </summary>
        private void DrawAtlasCountryRow(
            string label,
            string value,
            GUIStyle valueStyle = null,
            float labelWidth = 68f)
        {
            if (_atlasCountryLabelStyle == null)
            {
                _atlasCountryLabelStyle = new GUIStyle(_mutedStyle)
                {
                    wordWrap = false,
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset()
                };
            }
            if (_atlasCountryValueStyle == null)
            {
                _atlasCountryValueStyle = new GUIStyle(_bodyStyle)
                {
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset()
                };
            }
            GUIStyle resolvedValueStyle = _atlasCountryValueStyle;
            if (valueStyle != null)
            {
                if (!ReferenceEquals(_atlasCountryAccentValueSource, valueStyle))
                {
                    _atlasCountryAccentValueStyle = new GUIStyle(valueStyle)
                    {
                        alignment = TextAnchor.UpperLeft,
                        padding = new RectOffset()
                    };
                    _atlasCountryAccentValueSource = valueStyle;
                }
                resolvedValueStyle = _atlasCountryAccentValueStyle;
            }
            // Rows that ask for 68 or more are raised to at least the shared dossier width. They
            // are then sized by the text "忠诚 / 基建", the longest label in the details view, so all
            // long-label rows line up.
            if (labelWidth >= 68f)
                labelWidth = Mathf.Max(labelWidth, AtlasDossierLabelWidth);
            // Narrow rows are sized by their own label instead. For example, "人口" with 45 takes
            // max(45, measured text width), rounded up, so a label is never clipped even when its
            // measured width exceeds the requested width.
            labelWidth = Mathf.Ceil(Mathf.Max(
                labelWidth,
                _atlasCountryLabelStyle.CalcSize(new GUIContent(
                    labelWidth >= 68f ? "忠诚 / 基建" : label)).x));
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(
                label,
                _atlasCountryLabelStyle,
                GUILayout.Width(labelWidth)
            );
            GUILayout.Space(8);
            // A null or blank value shows a placeholder rather than an empty cell.
            AtlasTextLayout.Label(
                string.IsNullOrWhiteSpace(value) ? "未填写" : value,
                resolvedValueStyle,
                GUILayout.ExpandWidth(true)
            );
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws a one-unit-high full-width line filled with AtlasSoft, with 4 units of space above
        /// and below it.
        /// </summary>
        private void DrawAtlasCountryDivider()
        {
            GUILayout.Space(4);
            Rect line = GUILayoutUtility.GetRect(0f, 1f, GUILayout.ExpandWidth(true));
            DrawPanel(line, AtlasSoft);
            GUILayout.Space(4);
        }

        private void DrawAtlasCountryWars(
            WorldData world,
            CountryData country,
            WarCampaignData[] campaigns,
            bool detailed)
        {
            // The rival list merges the sect's atWarWith ids with the opposing side of each
            // campaign, then drops ids of zero or below and the sect's own id, and removes
            // duplicates. For example, atWarWith [3, 5] plus campaigns against 5 and 7 gives [3,
            // 5, 7].
            int[] rivals = (country.atWarWith ?? Array.Empty<int>())
                .Concat(campaigns
                    .Select(w => w.attackerId == country.id ? w.defenderId : w.attackerId))
                .Where(id => id > 0 && id != country.id)
                .Distinct()
                .ToArray();
            if (rivals.Length == 0)
            {
                // The text tells missing data apart from peace: the not-provided text appears only
                // when both atWarWith and world.wars are null.
                DrawAtlasCountryRow(
                    "战事",
                    country.atWarWith == null && world.wars == null
                        ? "未提供记录"
                        : "暂无交战",
                    _mutedStyle
                );
                return;
            }
            DrawAtlasDossierSection(detailed ? "战事详情" : "当前战事");
            AtlasTextLayout.Label(
                "与 " + CountryNames(rivals) + " 交战",
                _bodyStyle
            );
            // The summary shows at most two campaigns, and the detailed view shows them all. A
            // rival can appear only through atWarWith with no campaign, which is why the
            // empty-campaign text below can follow a non-empty rival line.
            foreach (WarCampaignData war in detailed ? campaigns : campaigns.Take(2))
            {
                bool isAttacker = war.attackerId == country.id;
                ProvinceData goal = world.provinces == null
                    ? null
                    : world.provinces.FirstOrDefault(
                        p => p != null && p.id == war.goalProvinceId);
                // The cultivation goal row appears only for cultivation worlds whose war carries a
                // goal key.
                if (world.isCultivation && !string.IsNullOrEmpty(war.cultivationGoal))
                    DrawAtlasCountryRow("战役", CultivationWarGoalLabel(war.cultivationGoal));
                DrawAtlasCountryRow(
                    isAttacker ? "进攻目标" : "敌方目标",
                    goal != null
                        ? goal.name
                        : "未提供目标地区"
                );
                if (detailed)
                    AtlasTextLayout.Label(
                        "对手 " + CountryNames(
                            new[] { isAttacker ? war.defenderId : war.attackerId }) +
                        " · 进攻方战分 " + Number(war.attackerWarScore),
                        _mutedStyle
                    );
            }
            // With five campaigns in the summary, two are listed and the remaining count of 5 − 2
            // = 3 is reported.
            if (campaigns.Length == 0)
                AtlasTextLayout.Label("暂无战役目标记录。", _mutedStyle);
            else if (!detailed && campaigns.Length > 2)
                AtlasTextLayout.Label(
                    "另有 " + (campaigns.Length - 2) + " 场战事，可展开资料查看。",
                    _mutedStyle
                );
        }

        /// <summary>
        /// Turns a war goal key into its display label. Any key not listed here, null included,
        /// falls back to the generic label.
        /// </summary>
        private static string CultivationWarGoalLabel(string goal)
        {
            switch (goal)
            {
                case "SpiritVein":
                    return "有限争脉";
                case "BorderExpansion":
                    return "边境扩张";
                case "Conquest":
                    return "全面征伐";
                default:
                    return "征伐";
            }
        }

        /// <summary>
        /// The expanded dossier adds disposition, path, military, technology, treasury and the
        /// custom setting. It then shows a province section only when the selected province belongs
        /// to this sect, followed by army navigation buttons and a full war listing.
        /// </summary>
        private void DrawAtlasCountryDetails(
            WorldData world,
            CountryData country,
            FieldArmyData[] armies,
            WarCampaignData[] campaigns)
        {
            DrawAtlasCountryDivider();
            DrawAtlasCountryRow(
                "风格",
                SectDispositionCatalog.Name(AtlasSectDisposition(country))
            );
            DrawAtlasCountryRow(
                "道路",
                SectPathCatalog.Name(AtlasSectPath(country))
            );
            DrawAtlasCountryRow(
                "战力",
                Number(country.military)
            );
            DrawAtlasCountryRow(
                "传承",
                Number(country.technology)
            );
            DrawAtlasCountryRow(
                "灵石",
                Number(country.treasury)
            );
            if (!string.IsNullOrWhiteSpace(country.customSetting))
            {
                GUILayout.Space(4);
                AtlasTextLayout.Label("宗门简介", _headingStyle);
                AtlasTextLayout.Label(country.customSetting, _bodyStyle);
            }
            // The province section is shown only when the selected province belongs to this sect;
            // a selection inside another sect's territory is ignored here.
            ProvinceData focused = world.provinces == null
                ? null
                : world.provinces.FirstOrDefault(p =>
                    p != null && p.id == _selectedProvinceId && p.countryId == country.id);
            if (focused != null)
            {
                DrawAtlasCountryDivider();
                AtlasTextLayout.Label("所选地区 · " + focused.name, _headingStyle);
                DrawAtlasCountryRow(
                    "人口",
                    ShortPopulation(focused.population)
                );
                DrawAtlasCountryRow(
                    "驻军",
                    focused.garrisonStrength.ToString("N0", CultureInfo.InvariantCulture) + " 人"
                );
                DrawAtlasCountryRow(
                    "忠诚 / 基建",
                    Number(focused.loyalty) + " / " +
                        Number(focused.infrastructure)
                );
                DrawAtlasCountryRow(
                    "资源",
                    focused.resource
                );
            }
            if (armies.Length != 0)
            {
                DrawAtlasCountryDivider();
                AtlasTextLayout.Label("野战军详情", _headingStyle);
                // Armies are listed strongest first, and each button navigates the atlas to that
                // army.
                foreach (FieldArmyData army in armies.OrderByDescending(a => a.strength))
                    if (AtlasTextLayout.Button(
                            "修士 #" + army.id + " · " + army.strength.ToString("N0", CultureInfo.InvariantCulture) + " 人 ›",
                            _buttonStyle,
                            GUILayout.Height(AtlasControlHeight)))
                        NavigateAtlasArmy(army.id);
            }
            // Passing detailed = true lists every campaign with its opponent and the attacker's
            // war score.
            if (campaigns.Length != 0)
            {
                DrawAtlasCountryDivider();
                DrawAtlasCountryWars(world, country, campaigns, true);
            }
        }

        /// <summary>
        /// Produces a one-line preview: line breaks become spaces, and text longer than 56
        /// characters is cut and given an ellipsis.
        /// </summary>
        private static string AtlasCountryPreview(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "此条纪事没有正文。";
            text = text.Replace('\r', ' ').Replace('\n', ' ');
            if (text.Length <= 56)
                return text;
            // If character 55 is the high half of a surrogate pair, the cut moves back to 55 so
            // the pair is not split. A 60-character plain text keeps 56 characters plus "…".
            int cutLength = char.IsHighSurrogate(text[55]) ? 55 : 56;
            return text.Substring(0, cutLength) + "…";
        }

        /// <summary>
        /// Returns a single active modal chosen by fixed priority: the first set flag in this order
        /// wins, so confirmation hides every other prompt that may also be pending.
        /// </summary>
        private AtlasModal AtlasActiveModal
        {
            get
            {
                if (_confirmation != 0)
                    return AtlasModal.Confirmation;
                if (_atlasWelcomeOpen)
                    return AtlasModal.Welcome;
                if (_atlasWallpaperSetupOpen)
                    return AtlasModal.WallpaperSetup;
                if (_interventionConfirmation != null)
                    return AtlasModal.Intervention;
                if (_atlasDeleteMemoryPrompt)
                    return AtlasModal.DeleteMemory;
                if (_atlasDiscardPrompt)
                    return AtlasModal.Discard;
                return AtlasModal.None;
            }
        }

        private void DrawAtlasModal()
        {
            AtlasModal modal = AtlasActiveModal;
            // The modal is read once before the window is created, and the callback draws that
            // value. The full-screen window with fixed id 9700 covers the whole atlas so input
            // cannot reach anything behind it.
            GUI.ModalWindow(9700, new Rect(0f, 0f, _atlasWidth, _atlasHeight),
                id =>
                {
                    int previousScope = AtlasUiMotionControls.Scope;
                    // Each modal kind gets its own motion-control scope, 9700 plus its enum value.
                    // The finally block restores the previous scope even if a drawer throws, so
                    // later controls are not left in the modal's scope.
                    AtlasUiMotionControls.Scope = 9700 + (int)modal;
                    try
                    {
                        switch (modal)
                        {
                            case AtlasModal.Confirmation:
                                DrawConfirmation();
                                break;
                            case AtlasModal.Welcome:
                                DrawAtlasWelcome();
                                break;
                            case AtlasModal.WallpaperSetup:
                                DrawAtlasWallpaperSetup();
                                break;
                            case AtlasModal.Intervention:
                                DrawAtlasInterventionPrompt();
                                break;
                            case AtlasModal.DeleteMemory:
                                DrawAtlasDeleteMemoryPrompt();
                                break;
                            case AtlasModal.Discard:
                                DrawAtlasDiscardPrompt();
                                break;
                        }
                        // Keyboard handling runs inside the modal window while a modal is open;
                        // DrawAtlasInterfaceContent calls it only when no modal is active.
                        AtlasKeyboard();
                    }
                    finally
                    {
                        AtlasUiMotionControls.Scope = previousScope;
                    }
                },
                GUIContent.none, GUIStyle.none);
            // Bringing the window to front every time keeps the modal above floating atlas windows
            // that may have been focused since.
            GUI.BringWindowToFront(9700);
        }

        /// <summary>
        /// Returns the host window rect when the atlas is drawn inside a GUI window, and the rect
        /// of the current pane otherwise.
        /// </summary>
        private Rect GetAtlasFloatingRect()
        {
            return _atlasInsideGuiWindow
                ? _atlasGuiWindowRect
                : AtlasWindowRect(_atlasPane);
        }

/// <summary>
/// Stores the position of each pane under its own key. The coordinates are written only when a
/// position has been recorded, while the pinned flag is always written, so unpinning is saved too.
/// </summary>
private void SaveAtlasWindowPosition(AtlasPane pane)
        {
            string key = "WorldEvolution.Window.Multi.v1." + pane;
            if (_atlasWindowPositions.TryGetValue(pane, out Vector2 position))
            {
                PlayerPrefs.SetFloat(key + ".x", position.x);
                PlayerPrefs.SetFloat(key + ".y", position.y);
            }
            PlayerPrefs.SetInt(key + ".pinned",
                _atlasPinnedWindows.Contains(pane) ? 1 : 0);
        }

        /// <summary>
        /// Works in two phases. While a pane is being dragged, left-button drags move it, and the
        /// drag ends on mouse-up, when the GUI is disabled or when the pane closes, saving the
        /// position in each case. Otherwise, a left press inside the drag area of the top unpinned
        /// window starts a drag.
        /// </summary>
        private void HandleAtlasWindowDrag()
        {
            Event e = Event.current;
            if (_atlasDraggingPane != AtlasPane.None)
            {
                if (!GUI.enabled || !IsAtlasWindowOpen(_atlasDraggingPane) ||
                    e.type == EventType.MouseUp)
                {
                    SaveAtlasWindowPosition(_atlasDraggingPane);
                    _atlasDraggingPane = AtlasPane.None;
                    if (e.type == EventType.MouseUp)
                        e.Use();
                    return;
                }
                // The raw mouse position is stored first, then replaced by the position
                // AtlasWindowRect reports for the pane after that write. Whatever adjustment that
                // method applies to the stored position is therefore what the pane keeps.
                if (e.type == EventType.MouseDrag && e.button == 0)
                {
                    _atlasWindowPositions[_atlasDraggingPane] =
                        e.mousePosition - _atlasDragOffset;
                    _atlasWindowPositions[_atlasDraggingPane] =
                        AtlasWindowRect(_atlasDraggingPane).position;
                    e.Use();
                }
                return;
            }

            if (!GUI.enabled || e.type != EventType.MouseDown ||
                e.button != 0)
                return;
            AtlasPane pane = AtlasTopWindowAt(e.mousePosition);
            if (pane == AtlasPane.None || _atlasPinnedWindows.Contains(pane))
                return;
            Rect rect = AtlasWindowRect(pane);
            if (!AtlasVisualDragRect(rect).Contains(e.mousePosition))
                return;
            // Marking the pane as moved, resetting the map pointer state and consuming the event
            // keep the same press from also panning or selecting on the map beneath the window.
            _atlasMovedWindows.Add(pane);
            _atlasDraggingPane = pane;
            _atlasDragOffset = e.mousePosition - rect.position;
            FocusAtlasWindow(pane);
            _mapPointerPressed = false;
            _mapDragButton = -1;
            GUI.FocusControl(null);
            e.Use();
        }

        /// <summary>
        /// Called by Unity when the application gains or loses focus. The bulletin reset runs in
        /// both cases, and losing focus clears every in-progress drag, stroke and pointer press,
        /// because the matching mouse-up may never arrive. A window being dragged has its position
        /// saved before its drag state is cleared.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            ResetAtlasEventBulletinOnFocus(focused);
            if (focused)
                return;
            _atlasFullscreenKeyHeld = false;
            _mapEditPointerDown = _mapEditRiverBoxSelecting =
                _mapEditDraggingObject = false;
            _mapEditDraggedRiverPoint = -1;
            _mapEditDraggedRiverCells = null;
            _mapEditStroke.Clear();
            CancelAtlasChronicleCanvasInput();
            if (_atlasDraggingPane != AtlasPane.None)
                SaveAtlasWindowPosition(_atlasDraggingPane);
            _atlasDraggingPane = AtlasPane.None;
            _atlasDraggingLogWindow = null;
            _atlasNavigationDragging = AtlasMenu.None;
            _atlasPressedArmyId = 0;
            _mapDragButton = -1;
            _mapPointerPressed = false;
        }

        /// <summary>
        /// Draws the atlas between the UI sound pass calls and dims the background color's alpha to
        /// 0.94. The finally block restores the color so an exception in drawing does not leave the
        /// tint on later GUI.
        /// </summary>
        private void DrawAtlasInterface()
        {
            BeginAtlasUiSoundPass();
            Color previousBackgroundColor = GUI.backgroundColor;
            try
            {
                GUI.backgroundColor = previousBackgroundColor * new Color(1f, 1f, 1f, 0.94f);
                DrawAtlasInterfaceContent();
                ObserveAtlasUiSounds();
            }
            finally
            {
                GUI.backgroundColor = previousBackgroundColor;
            }
        }

        /// <summary>
        /// Draws every atlas layer from back to front. GUI.enabled is saved and narrowed around
        /// each input handler and drawer, so higher layers (modal, log drag, navigation overlay,
        /// hovered window) block interaction with the ones below.
        /// </summary>
        private void DrawAtlasInterfaceContent()
        {
            _atlasUiActive = true;
            ReleaseAtlasChronicleCanvasCapture();
            SyncAtlasWindows();
            // Queued window actions are applied only during Repaint, so the window set does not
            // change between the Layout and Repaint passes of one frame.
            if (Event.current.type == EventType.Repaint)
                FlushAtlasWindowActions();
            EnsureAtlasEventBulletinStyles();
            RefreshAtlasFeedback();
            RefreshAtlasDesktopSettingRequest();
            Rect rect = new Rect(0f, 0f, _atlasWidth, _atlasHeight);
            WorldData mapWorld = MapWorld;
            DrawAtlasBackdrop(rect, mapWorld);

            bool basePointerEnabled = GUI.enabled;
            bool modalVisible = AtlasActiveModal != AtlasModal.None;
            // An open modal disables all input below it; the modal window itself is drawn after
            // GUI.enabled is restored near the end.
            GUI.enabled = basePointerEnabled && !modalVisible;
            HandleAtlasLogWindowInput();
            if (AtlasLogWindowIsDragging) GUI.enabled = false;
            HandleAtlasNavigationInput();
            bool navigationPointerEnabled = GUI.enabled;
            // A drag that has already started continues even over the navigation overlay, while a
            // new drag cannot start there. Input is blocked entirely while a log window is being
            // dragged.
            GUI.enabled = basePointerEnabled && !modalVisible &&
                !AtlasLogWindowIsDragging &&
                (_atlasDraggingPane != AtlasPane.None ||
                    !IsAtlasNavigationOverlayAt(Event.current.mousePosition));
            HandleAtlasWindowDrag();
            GUI.enabled = navigationPointerEnabled;
            if (_map != null && mapWorld != null)
                DrawAtlasMapPresentation(mapWorld);
            else
                DrawAtlasBlankMap(mapWorld);
            if (!AtlasMapIsLoading)
                DrawSpiritEnergyLegend(new Rect(18f, AtlasBottomRect.y - 88f, 236f, 72f));

            // The history tab swaps the event bulletin for a header and the bottom bar for the
            // timeline.
            if (_tab == 2)
                DrawAtlasHeader();
            else
                DrawAtlasEventBulletin();
            if (_tab == 2)
                DrawAtlasTimeline();
            else
                DrawAtlasBottomBar();

            bool interfacePointerEnabled = GUI.enabled;
            // Pointer input is disabled over the navigation overlay so the log and windows drawn
            // next do not react beneath it.
            if (IsAtlasNavigationOverlayAt(Event.current.mousePosition))
                GUI.enabled = false;

            if (AtlasLogIsVisible)
            {
                bool logPointerEnabled = GUI.enabled;
                // The log ignores the pointer while a floating window is under it, because the
                // windows are drawn afterwards on top.
                if (AtlasWindowAt(Event.current.mousePosition)) GUI.enabled = false;
                DrawAtlasLog();
                GUI.enabled = logPointerEnabled;
            }
            DrawAtlasWindows();
            GUI.enabled = interfacePointerEnabled;
            if (AtlasMenuMotionVisible)
                DrawAtlasMenu();
            DrawAtlasFeedback();
            // The base enabled state is restored before the modal is drawn so the modal's own
            // controls remain usable. Keyboard handling then runs in exactly one place, inside the
            // modal or here.
            GUI.enabled = basePointerEnabled;
            if (AtlasActiveModal != AtlasModal.None)
                DrawAtlasModal();
            else
                AtlasKeyboard();
            // While the map is still loading, the map entry is flagged as presented after a
            // Repaint pass has drawn it.
            if (AtlasMapIsLoading && Event.current.type == EventType.Repaint)
                _atlasMapEntryPresented = true;
        }
    }
}
