/*
 * Drives the cultivation-mode tool panel and the atlas window's display mode in Unity's
 * immediate-mode GUI. Sect commands pass through CultivationSectCommandError, which checks the
 * current world, the selection, the pause state and outstanding requests before CultivationSubmit
 * is called. Person and region editors keep draft fields that are refilled only when the selected
 * entity or world id changes, so edits survive from one frame to the next. The display-mode
 * methods switch between borderless fullscreen and a clamped window, save the choice in
 * PlayerPrefs, and ignore screen readings for one second after each change. BeginAtlasIntervention
 * sends sect selections either to the cultivation tools or to the ordinary intervention pane.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Validates first and sends nothing on rejection; the message is shown through
        /// _cultFeedback instead.
        /// </summary>
        private void SubmitCultivationSectCommand(BridgeCommand command)
        {
            string rejection = CultivationSectCommandError(command);
            if (rejection != null) { _cultFeedback = rejection; return; }
            CultivationSubmit(command);
            // The pending confirmation is cleared only after a successful submit, so a rejected
            // command leaves it in place.
            _cultSectConfirmationCommand = null;
        }

        /// <summary>
        /// Returns null when the command may be sent, otherwise a user-facing message. The checks
        /// run in a fixed order (world, selected sect, sect alive, paused and idle, service, then
        /// per-command rules), and the first one that fails decides the message.
        /// </summary>
        private string CultivationSectCommandError(BridgeCommand command)
        {
            // The tool state must belong to the current world. A confirmation command must also
            // have been confirmed in this same world.
            if (World == null
                || !World.isCultivation
                || _cultSectToolsWorldId != World.worldId
                || (IsCultivationSectConfirmation(command)
                    && _cultSectConfirmationWorldId != World.worldId))
            { return "世界已变化，请重新选择干预。"; }
            // The command's country must match both the selected sect and the sect the tools were
            // opened for, so a stale command for a previously selected sect is refused.
            if (command == null
                || command.countryId != _cultSectId
                || command.countryId != _cultSectToolsCountryId)
            { return "所选宗门已变化，请重新选择干预。"; }
            CountryData country = World.countries?.FirstOrDefault(
                c => c != null && c.id == command.countryId && c.isAlive);
            if (country == null) { return "该宗门已灭亡，无法继续干预。"; }
            // Edits need tab 2 closed, a paused world, a snapshot that is not busy, and no
            // cultivation or intervention request still waiting for an answer.
            if (_tab == 2 || !World.isPaused || _snapshot == null
                || _snapshot.busy || !string.IsNullOrEmpty(_cultRequest)
                || !string.IsNullOrEmpty(_interventionRequestId))
            { return "请等待世界暂停且当前操作完成后重试。"; }
            if (!CultivationServiceReady) { return "模拟服务未连接，暂时无法干预。"; }
            // target stays null when targetCountryId is not among the other countries returned for
            // this sect.
            var targets = InterventionOtherCountries(country);
            CountryData target = targets.FirstOrDefault(c => c.id == command.targetCountryId);
            switch (command.cmd)
            {
                // Only this case breaks out of the switch, so the policy-target check after the
                // switch applies to setNextPolicy alone; every other case returns directly.
                case "setNextPolicy":
                    if (!InterventionActions.Contains(command.action))
                    { return "请选择有效的方针。"; }
                    break;
                case "improveRelations":
                case "formAlliance":
                    if (target == null) { return "目标宗门已不可用，请重新选择。"; }
                    // improveRelations only needs a valid target, while formAlliance also requires
                    // that the two sects are neither at war nor already allied.
                    if (command.cmd == "formAlliance" && InterventionAtWar(country, target))
                    { return "两宗正在交战，请先停战。"; }
                    if (command.cmd == "formAlliance" && InterventionAllied(country, target))
                    { return "两宗已经结盟。"; }
                    return null;
                case "triggerRebellion":
                    // A rebellion needs the sect to hold at least two regions, and the chosen
                    // region must be one of them. For example, a sect holding regions 4 and 9
                    // passes with provinceId 9, but a sect holding only region 4 fails.
                    ProvinceData[] regions = (World.provinces ?? Array.Empty<ProvinceData>())
                        .Where(p => p != null && p.countryId == country.id).ToArray();
                    if (regions.Length < 2 || !regions.Any(p => p.id == command.provinceId))
                    { return "地区归属已变化或剩余地区不足，请重新选择。"; }
                    return null;
                // war requires that the sects are not fighting, and peace requires that they are.
                // Any other action reaches the invalid-operation message.
                case "cultivation":
                    if (target == null) { return "目标宗门已不可用，请重新选择。"; }
                    if (command.action == "war" && InterventionAtWar(country, target))
                    { return "两宗已经交战。"; }
                    if (command.action == "peace" && !InterventionAtWar(country, target))
                    { return "两宗当前没有交战。"; }
                    if (command.action != "war" && command.action != "peace")
                    { return "请选择有效的战争操作。"; }
                    return null;
                default: return "无法识别此干预操作。";
            }
            // Policies that take a target must name one of CultivationSectPolicyTargets; policies
            // without a target must carry targetCountryId 0.
            if (CultivationSectPolicyNeedsTarget(command.action))
            {
                if (!CultivationSectPolicyTargets(country, command.action).Any(c => c.id == command.targetCountryId))
                { return "目标宗门已不符合该方针，请重新选择。"; }
            }
            else if (command.targetCountryId != 0)
            { return "这个方针不需要目标宗门。"; }
            return null;
        }

        /// <summary>
        /// The simulation service counts as ready only when the bridge exists and reports Running.
        /// </summary>
        private bool CultivationServiceReady => _bridge != null && _bridge.Running;

        private string SendCultivationToolCommand(BridgeCommand command)
            => Send(command);

        /// <summary>
        /// Sends at most one pause per world id until a pause is observed. Once the world is
        /// paused, the marker is cleared so that a later unpause can trigger a fresh request.
        /// </summary>
        private void RequestCultivationPause()
        {
            if (World == null || _tab == 2) { return; }
            if (World.isPaused) { _cultPauseRequestedWorldId = null; return; }
            if (_cultPauseRequestedWorldId == World.worldId) { return; }
            // A null or empty result from Send leaves the marker unset, so the pause is retried on
            // the next draw.
            if (!string.IsNullOrEmpty(SendCultivationToolCommand(new BridgeCommand { cmd = "pause" })))
            { _cultPauseRequestedWorldId = World.worldId; }
        }

        /// <summary>
        /// The style is created lazily from the accent style with word wrap. The button is enabled
        /// only if the surrounding GUI is enabled, the caller marks it available and
        /// CultivationCanEdit holds. GUI.enabled is restored afterwards so later controls are
        /// unaffected.
        /// </summary>
        private void CultivationPrimaryButton(
            string text, Action submit, bool available = true)
        {
            if (_cultToolPrimaryStyle == null)
            { _cultToolPrimaryStyle = new GUIStyle(_accentButtonStyle) { wordWrap = true }; }
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && available && CultivationCanEdit;
            if (AtlasTextLayout.Button(
                    text, _cultToolPrimaryStyle, GUILayout.MinHeight(36f),
                    GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true)))
            { submit(); }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Choosing the tool that is already selected does nothing, which keeps an open picker.
        /// Switching tools resets the picker and the scroll position and drops keyboard focus, so a
        /// text field does not keep focus into the new tool.
        /// </summary>
        private void CultivationSelectTool(ref int selected, int action)
        {
            if (selected == action) { return; }
            selected = action;
            _cultPicker = null;
            _atlasDrawerScroll = Vector2.zero;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Returns true on the frame the button is clicked; the selected style marks the active
        /// choice.
        /// </summary>
        private bool CultivationToolChoice(string text, bool selected)
        {
            return AtlasTextLayout.Button(
                text, selected ? _atlasSelectedButtonStyle : _buttonStyle,
                GUILayout.MinHeight(36f), GUILayout.MinWidth(0f),
                GUILayout.ExpandWidth(true));
        }

        /// <summary>
        /// When the world id changes, every draft, selection and editing flag is reset so that ids
        /// from the previous world are not reused. A pause is requested on every draw.
        /// </summary>
        private void DrawCultivationToolPanel()
        {
            if (World == null)
            {
                AtlasTextLayout.Label("请先创建修仙世界。", _bodyStyle);
                return;
            }
            if (_cultWorldId != World.worldId)
            {
                _cultWorldId = World.worldId;
                _cultDraftPersonId = _cultDraftProvinceId = 0;
                _cultPersonId = _cultProvinceId = _cultSectId = _cultGuardProvinceId = 0;
                _cultPersonAction = _cultRegionAction = 0;
                _cultPicker = null;
                _cultFeedback = "";
                _cultEditPerson = false;
                _cultTreasureEditing = _cultTreasureSubmitting = false;
            }
            RequestCultivationPause();
            bool wasEnabled = GUI.enabled;
            // All controls in the panel are disabled while a cultivation or intervention request
            // is outstanding.
            GUI.enabled = wasEnabled && string.IsNullOrEmpty(_cultRequest)
                && string.IsNullOrEmpty(_interventionRequestId);
            // An out-of-range tab is clamped and written back; for example, 5 becomes 2.
            int selectedTab = Mathf.Clamp(_cultTab, 0, 2);
            _cultTab = selectedTab;
            GUILayout.BeginHorizontal();
            string[] tabs = { "修士", "灵境", "宗门" };
            for (int i = 0; i < tabs.Length; i++)
            {
                if (CultivationToolChoice(tabs[i], selectedTab == i))
                {
                    _cultTab = i; _cultPicker = null;
                    _atlasDrawerScroll = Vector2.zero;
                    GUI.FocusControl(null);
                }
            }
            GUILayout.EndHorizontal();
            // The status line shows the first condition that holds: service down, not yet paused,
            // simulation busy, or paused.
            if (!CultivationServiceReady)
            { AtlasTextLayout.Label(
                "模拟服务未连接，暂时无法干预。", _mutedStyle); }
            else if (!World.isPaused)
            { AtlasTextLayout.Label("正在暂停世界…", _mutedStyle); }
            else if (_snapshot != null && _snapshot.busy)
            { AtlasTextLayout.Label("当前推演结束后可干预。", _mutedStyle); }
            else { AtlasTextLayout.Label("已暂停", _mutedStyle); }
            if (!string.IsNullOrEmpty(_cultFeedback))
            { AtlasTextLayout.Label(_cultFeedback, _bodyStyle); }
            GUILayout.Space(10f);
            if (selectedTab == 0)
            {
                // Only living armies are offered, each labelled with its name and realm.
                CultivationPicker("修士", ref _cultPersonId, (World.armies ?? Array.Empty<FieldArmyData>())
                    .Where(a => a != null && !a.isDead).Select(a =>
                    new KeyValuePair<int, string>(
                        a.id, a.name + " · " + CultivationRealm(a))));
                FieldArmyData selectedPerson = (World.armies ?? Array.Empty<FieldArmyData>())
                    .FirstOrDefault(a => a != null && !a.isDead && a.id == _cultPersonId);
                // The editor is drawn only while the selected person still exists and is alive.
                if (selectedPerson != null) { DrawCultivationPersonEditor(selectedPerson); }
            }
            else if (selectedTab == 1) { DrawCultivationRegionEditor(); }
            else { DrawCultivationSectTools(); }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Copies the person into the draft fields only when the person id changes, so edits are
        /// kept across frames. Age is shown in whole years, at least 1: 30 months gives 2 and 5
        /// months gives 1.
        /// </summary>
        private void InitializeCultivationPersonDraft(FieldArmyData person)
        {
            if (_cultDraftPersonId == person.id) { return; }
            _cultDraftPersonId = person.id; _cultName = person.name;
            _cultRealm = Mathf.Clamp(person.realm, 0, WorldEvolution.Shared.CultivationRealmCatalog.MaxRealm);
            _cultAge = Math.Max(1, person.ageMonths / 12).ToString();
            _cultLifespan = person.lifespanYears.ToString();
            _cultHealth = (float)person.health;
            _cultTalent = (float)person.talent;
            _cultLoyalty = (float)person.loyalty;
            _cultTransferSect = person.countryId;
            _cultDestinationId = person.currentProvinceId;
            // The guard region defaults to the office region when one is set, otherwise to the
            // current region.
            _cultGuardProvinceId = person.officeProvinceId > 0
                ? person.officeProvinceId : person.currentProvinceId;
            // IndexOf returns -1 for an office not in the list, and Max turns that into index 0,
            // which an appointment treats as removing the current office.
            _cultOfficeIndex = Math.Max(0, Array.IndexOf(
                CultivationOffices, person.office));
            _cultEditPerson = false;
            _cultPersonAction = 0;
        }

        /// <summary>
        /// wasAction is read before any button, so this frame draws the previous selection and a
        /// click shows its effect on the next frame. Bless is submitted immediately and does not
        /// count as a tool.
        /// </summary>
        private void DrawCultivationPersonActions(FieldArmyData person)
        {
            InitializeCultivationPersonDraft(person);
            AtlasTextLayout.Label((string.IsNullOrEmpty(person.office) ? "无职" : person.office)
                + " · " + (World.countries.FirstOrDefault(
                    c => c.id == person.countryId)?.name ?? "散修"), _mutedStyle);
            GUILayout.Space(10f);
            int wasAction = _cultPersonAction;
            GUILayout.BeginHorizontal();
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && CultivationCanEdit;
            if (CultivationToolChoice("赐福", false))
            { CultivationSubmit(new BridgeCommand { action = "bless", personId = person.id }); }
            GUI.enabled = wasEnabled;
            if (CultivationToolChoice("调遣", wasAction == 0))
            { CultivationSelectTool(ref _cultPersonAction, 0); }
            if (CultivationToolChoice("转宗", wasAction == 1))
            { CultivationSelectTool(ref _cultPersonAction, 1); }
            if (CultivationToolChoice("任免", wasAction == 2))
            { CultivationSelectTool(ref _cultPersonAction, 2); }
            GUILayout.EndHorizontal();
            GUILayout.Space(AtlasWindowGap);
            // _cultEditPerson mirrors whether the attribute editor (action 3) is open.
            _cultEditPerson = wasAction == 3;
            switch (wasAction)
            {
                case 0:
                    CultivationPicker("调遣地点", ref _cultDestinationId,
                        CultivationProvinceOptions());
                    AtlasTextLayout.Label("下达后等待出发，继续演化后赶路。",
                        _mutedStyle);
                    // The button stays disabled until a destination id above 0 is chosen;
                    // SubmitCultivationMove checks again when clicked.
                    CultivationPrimaryButton("派往" + CultivationRegionName(
                            _cultDestinationId),
                        () => SubmitCultivationMove(person),
                        _cultDestinationId > 0);
                    break;
                case 1:
                    CultivationPicker("加入宗门", ref _cultTransferSect,
                        CultivationSectOptions(true));
                    // Sect id 0 means leaving to become a rogue cultivator, so this button is
                    // always available.
                    CultivationPrimaryButton(_cultTransferSect == 0
                            ? "转为散修" : "转入" + InterventionCountryName(
                                _cultTransferSect),
                        () => CultivationSubmit(new BridgeCommand
                        {
                            action = "transfer", personId = person.id,
                            countryId = _cultTransferSect,
                        }), true);
                    break;
                case 2:
                    // wasOffice holds the index from before the grid was drawn this frame, and the
                    // checks below use it. Index 0 means removal and index 3 means guard duty,
                    // which needs a region.
                    int wasOffice = _cultOfficeIndex;
                    _cultOfficeIndex = GUILayout.SelectionGrid(
                        _cultOfficeIndex, CultivationOffices, 4, _buttonStyle,
                        GUILayout.Height(36f));
                    // A person without a sect may only use index 0 (removal).
                    bool canAppoint = person.countryId > 0 || wasOffice == 0;
                    if (!canAppoint)
                    { AtlasTextLayout.Label("散修没有宗门职位，请先加入宗门。", _mutedStyle); }
                    if (wasOffice == 3)
                    {
                        var guardRegions = CultivationGuardOptions(person).ToArray();
                        CultivationPicker("镇守地点", ref _cultGuardProvinceId, guardRegions);
                        // A guard appointment also needs the chosen region to be one of the
                        // regions the person's sect owns.
                        canAppoint &= guardRegions.Any(p => p.Key == _cultGuardProvinceId);
                    }
                    string officeAction = wasOffice == 3
                        ? "任命为" + CultivationRegionName(_cultGuardProvinceId) + "镇守"
                        : (wasOffice == 0 ? "免去现任职位" : "任命为" + CultivationOffices[wasOffice]);
                    CultivationPrimaryButton(officeAction,
                        () => SubmitCultivationAppointment(person), canAppoint);
                    break;
                case 3: DrawCultivationPersonAttributes(person); break;
            }
            GUILayout.Space(14f);
            // Toggles between the attribute editor (3) and the dispatch tool (0).
            if (AtlasTextLayout.Button(
                    wasAction == 3 ? "收起属性 ▴" : "编辑属性 ›", _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
            { CultivationSelectTool(ref _cultPersonAction, wasAction == 3 ? 0 : 3); }
        }

        /// <summary>
        /// Falls back to a generic label when the id matches no region, for example 0.
        /// </summary>
        private string CultivationRegionName(int id)
            => World?.provinces?.FirstOrDefault(
                p => p != null && p.id == id)?.name ?? "所选灵境";

        /// <summary>
        /// Lists the regions owned by the person's sect; the list is empty for a person with
        /// countryId 0 or below.
        /// </summary>
        private IEnumerable<KeyValuePair<int, string>> CultivationGuardOptions(
            FieldArmyData person)
        {
            return (World?.provinces ?? Array.Empty<ProvinceData>())
                .Where(p => p != null && person.countryId > 0
                    && p.countryId == person.countryId)
                .Select(p => new KeyValuePair<int, string>(p.id, p.name));
        }

        /// <summary>
        /// Regions can change between drawing and clicking, so the destination is checked again at
        /// submit time.
        /// </summary>
        private void SubmitCultivationMove(FieldArmyData person)
        {
            if (!(World?.provinces ?? Array.Empty<ProvinceData>())
                .Any(p => p != null && p.id == _cultDestinationId))
            { _cultFeedback = "请选择有效的调遣地点。"; return; }
            CultivationSubmit(new BridgeCommand
            {
                action = "move", personId = person.id,
                provinceId = _cultDestinationId,
            });
        }

        /// <summary>
        /// Repeats the draw-time checks against the current _cultOfficeIndex. The office string is
        /// empty for removal, and provinceId is sent only for a guard appointment.
        /// </summary>
        private void SubmitCultivationAppointment(FieldArmyData person)
        {
            if (person.countryId <= 0 && _cultOfficeIndex != 0)
            { _cultFeedback = "散修没有宗门职位，请先加入宗门。"; return; }
            if (_cultOfficeIndex == 3
                && !CultivationGuardOptions(person).Any(
                    p => p.Key == _cultGuardProvinceId))
            { _cultFeedback = "镇守地点须属于当前宗门，请重新选择。"; return; }
            CultivationSubmit(new BridgeCommand
            {
                action = "appoint", personId = person.id,
                office = _cultOfficeIndex == 0 ? "" : CultivationOffices[_cultOfficeIndex],
                provinceId = _cultOfficeIndex == 3
                    ? _cultGuardProvinceId : 0,
            });
        }

        /// <summary>
        /// The fields hold text and slider values; all validation happens in the save callback.
        /// </summary>
        private void DrawCultivationPersonAttributes(FieldArmyData person)
        {
            Field("姓名", ref _cultName);
            _cultRealm = GUILayout.SelectionGrid(_cultRealm, CultivationRealms, 5,
                _buttonStyle, GUILayout.Height(72f));
            Field("年龄", ref _cultAge); Field("寿元", ref _cultLifespan);
            _cultHealth = CultivationSlider("健康", _cultHealth, 100f);
            _cultTalent = CultivationSlider("天资", _cultTalent, 100f);
            _cultLoyalty = CultivationSlider("忠诚", _cultLoyalty, 100f);
            CultivationPrimaryButton("保存修士属性", () =>
            {
                // The trimmed name must be 1 to 30 characters, and whitespace-only names are
                // refused.
                if (string.IsNullOrWhiteSpace(_cultName) || _cultName.Trim().Length
                    > 30)
                { _cultFeedback = "姓名须为 1 至 30 字。"; return; }
                int age;
                if (!int.TryParse(_cultAge, out age)
                    || age < 1
                    || age > 10000)
                { _cultFeedback = "年龄须为 1 至 10000 的整数。"; return; }
                int life;
                // Lifespan must exceed age and be at most 20000; for example, age 120 with
                // lifespan 120 is refused.
                if (!int.TryParse(_cultLifespan, out life) || life <= age
                    || life > 20000)
                { _cultFeedback = "寿元须大于年龄，且不超过 20000。"; return; }
                CultivationSubmit(new BridgeCommand
                {
                    action = "editPerson", personId = person.id,
                    name = _cultName.Trim(),
                    realm = _cultRealm,
                    ageYears = age, lifespanYears = life,
                    health = Math.Max(1f, _cultHealth),
                    talent = _cultTalent, loyalty = _cultLoyalty,
                });
            });
        }

        /// <summary>
        /// While a treasure draft is being edited, the treasure editor replaces the whole region
        /// view.
        /// </summary>
        private void DrawCultivationRegionActions()
        {
            if (_cultTreasureEditing)
            {
                DrawCultivationTreasureEditor();
                return;
            }
            CultivationPicker("灵境", ref _cultProvinceId,
                CultivationProvinceOptions());
            ProvinceData region = World.provinces.FirstOrDefault(
                p => p != null && p.id == _cultProvinceId);
            if (region == null) { return; }
            // The region draft is refilled only when the selected region changes. Defense is
            // formatted with the invariant culture and no decimals.
            if (_cultDraftProvinceId != region.id)
            {
                _cultDraftProvinceId = region.id;
                _cultSpirit = (float)region.spiritEnergy;
                _cultDefense = region.garrisonStrength
                    .ToString("0", CultureInfo.InvariantCulture);
                _cultRegionAction = 0;
            }
            AtlasTextLayout.Label(World.countries.FirstOrDefault(
                    c => c.id == region.countryId)?.name ?? "无主灵境", _mutedStyle);
            GUILayout.Space(10f);
            int action = _cultRegionAction;
            GUILayout.BeginHorizontal();
            if (CultivationToolChoice("调整灵气", action == 0))
            { CultivationSelectTool(ref _cultRegionAction, 0); }
            if (CultivationToolChoice("调整防御", action == 1))
            { CultivationSelectTool(ref _cultRegionAction, 1); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && CultivationCanEdit;
            // A secret realm is submitted at once; the treasure button only opens a draft for this
            // region.
            if (CultivationToolChoice("开启秘境", false))
            { CultivationSubmit(new BridgeCommand { action = "secret", provinceId = region.id }); }
            GUI.enabled = wasEnabled;
            if (CultivationToolChoice("投放灵宝 ›", false))
            { BeginCultivationTreasureDraft(null, region.id); }
            GUILayout.EndHorizontal();
            GUILayout.Space(AtlasWindowGap);
            if (action == 0)
            {
                _cultSpirit = CultivationSlider(
                    "灵气", _cultSpirit, 100f);
                // The label shows the rounded value, but the unrounded slider value is sent.
                CultivationPrimaryButton("将灵气调至 " + Mathf.RoundToInt(
                        _cultSpirit),
                    () => CultivationSubmit(new BridgeCommand {
                        action = "spirit", provinceId = region.id,
                        amount = _cultSpirit }), true);
                return;
            }
            Field("阵法防御", ref _cultDefense);
            CultivationPrimaryButton("将防御调至 " + _cultDefense, () =>
            {
                // Defense text is parsed only on click and must lie between 0 and 100000.
                if (!TryNumber(_cultDefense, 0d,
                        100000d, out double value))
                { _cultFeedback = "防御须为 0 至 100000。"; return; }
                CultivationSubmit(new BridgeCommand
                { action = "defense", provinceId = region.id, amount = value });
            }, true);
        }

        /// <summary>
        /// Runs once and is skipped in wallpaper mode. A stored mode of 1 (FullScreenWindow)
        /// restores fullscreen; any other value, including the default 3, gives Windowed. Stored
        /// sizes are raised to at least 640 by 360, with 1600 by 900 as the default.
        /// </summary>
        private void InitializeAtlasDisplayMode()
        {
            if (_wallpaperMode || _atlasDisplayInitialized) { return; }
            _atlasDisplayInitialized = true;
            _atlasDisplayMode = PlayerPrefs.GetInt(
                AtlasDisplayModePreference, 3) == 1
                ? FullScreenMode.FullScreenWindow
                : FullScreenMode.Windowed;
            _atlasWindowedWidth = Mathf.Max(640, PlayerPrefs.GetInt(
                AtlasWindowWidthPreference, 1600));
            _atlasWindowedHeight = Mathf.Max(360, PlayerPrefs.GetInt(
                AtlasWindowHeightPreference, 900));
            ApplyAtlasDisplayMode();
        }

        /// <summary>
        /// Only FullScreenWindow and Windowed are used; any other mode becomes Windowed. The
        /// current window size is saved before switching so it can be restored later.
        /// </summary>
        private void SetAtlasDisplayMode(FullScreenMode mode)
        {
            if (_wallpaperMode) { return; }
            InitializeAtlasDisplayMode();
            mode = mode == FullScreenMode.FullScreenWindow
                ? mode : FullScreenMode.Windowed;
            if (_atlasDisplayMode == mode) { return; }
            RememberAtlasWindowedSize();
            _atlasDisplayMode = mode;
            ApplyAtlasDisplayMode();
            SaveAtlasDisplayPreferences();
        }

        private void ToggleAtlasFullscreen()
        {
            SetAtlasDisplayMode(_atlasDisplayMode == FullScreenMode.Windowed
                ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        /// <summary>
        /// F11 toggles once per press. KeyDown repeats while the key is held are consumed without
        /// toggling, and KeyUp clears the held flag.
        /// </summary>
        private bool HandleAtlasDisplayKeyboard(Event e)
        {
            if (_wallpaperMode || e.keyCode != KeyCode.F11) { return false; }
            if (e.type == EventType.KeyUp)
            {
                _atlasFullscreenKeyHeld = false;
                e.Use();
                return true;
            }
            if (e.type != EventType.KeyDown) { return false; }
            if (!_atlasFullscreenKeyHeld) { ToggleAtlasFullscreen(); }
            _atlasFullscreenKeyHeld = true;
            e.Use();
            return true;
        }

        /// <summary>
        /// Outside the editor, reapplies the saved mode when the actual screen mode differs from
        /// it.
        /// </summary>
        private void RestoreAtlasDisplayMode()
        {
            if (_wallpaperMode) { return; }
            InitializeAtlasDisplayMode();
            if (!Application.isEditor && Screen.fullScreenMode != _atlasDisplayMode)
            { ApplyAtlasDisplayMode(); }
        }

        /// <summary>
        /// Uses the display size, or the current screen size (at least 640 by 360) when the display
        /// reports 0. In windowed mode the size is clamped to the work area minus 32 by 64. For
        /// example, a 1280 by 720 work area turns a saved 1600 by 900 into 1248 by 656.
        /// </summary>
        private void ApplyAtlasDisplayMode()
        {
            if (Application.isEditor || _wallpaperMode) { return; }
            DisplayInfo display = Screen.mainWindowDisplayInfo;
            int displayWidth = display.width > 0
                ? display.width : Mathf.Max(640, Screen.width);
            int displayHeight = display.height > 0
                ? display.height : Mathf.Max(360, Screen.height);
            if (_atlasDisplayMode == FullScreenMode.FullScreenWindow)
            {
                Screen.SetResolution(displayWidth, displayHeight, _atlasDisplayMode);
            }
            else
            {
                int maximumWidth = Mathf.Max(1,
                    (display.workArea.width > 0 ? display.workArea.width : displayWidth) - 32);
                int maximumHeight = Mathf.Max(1,
                    (display.workArea.height > 0 ? display.workArea.height : displayHeight) - 64);
                // The lower bound is Min(640, maximum), so a very small work area still gives a
                // valid clamp range.
                _atlasWindowedWidth = Mathf.Clamp(_atlasWindowedWidth,
                    Mathf.Min(640, maximumWidth), maximumWidth);
                _atlasWindowedHeight = Mathf.Clamp(_atlasWindowedHeight,
                    Mathf.Min(360, maximumHeight), maximumHeight);
                Screen.SetResolution(_atlasWindowedWidth, _atlasWindowedHeight,
                    FullScreenMode.Windowed);
            }
            // Resolution changes apply late, so screen readings are ignored for one second
            // afterwards.
            _atlasDisplaySettleUntil = Time.realtimeSinceStartup + 1f;
        }

        /// <summary>
        /// Once the settle period has passed, follows fullscreen changes made outside the app,
        /// reapplies when fullscreen is not borderless, and saves the new mode.
        /// </summary>
        private void UpdateAtlasDisplayMode()
        {
            if (_wallpaperMode || Application.isEditor || !_atlasDisplayInitialized
                || Time.realtimeSinceStartup < _atlasDisplaySettleUntil) { return; }
            FullScreenMode current = Screen.fullScreen
                ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            if (current != _atlasDisplayMode)
            {
                _atlasDisplayMode = current;
                if (current == FullScreenMode.FullScreenWindow
                    && Screen.fullScreenMode != current)
                { ApplyAtlasDisplayMode(); }
                SaveAtlasDisplayPreferences();
            }
            RememberAtlasWindowedSize();
        }

        /// <summary>
        /// Records the window size only when windowed, settled and nonzero. The PlayerPrefs values
        /// written here are flushed later by SaveAtlasDisplayPreferences.
        /// </summary>
        private void RememberAtlasWindowedSize()
        {
            if (Application.isEditor || _wallpaperMode
                || _atlasDisplayMode != FullScreenMode.Windowed
                || Screen.fullScreen || Time.realtimeSinceStartup
                    < _atlasDisplaySettleUntil
                || Screen.width <= 0 || Screen.height <= 0) { return; }
            if (_atlasWindowedWidth == Screen.width
                && _atlasWindowedHeight == Screen.height) { return; }
            _atlasWindowedWidth = Screen.width;
            _atlasWindowedHeight = Screen.height;
            PlayerPrefs.SetInt(AtlasWindowWidthPreference, _atlasWindowedWidth);
            PlayerPrefs.SetInt(AtlasWindowHeightPreference, _atlasWindowedHeight);
        }

        private void SaveAtlasDisplayPreferences()
        {
            if (_wallpaperMode) { return; }
            PlayerPrefs.SetInt(AtlasDisplayModePreference, (int)_atlasDisplayMode);
            PlayerPrefs.SetInt(AtlasWindowWidthPreference, _atlasWindowedWidth);
            PlayerPrefs.SetInt(AtlasWindowHeightPreference, _atlasWindowedHeight);
            // Writes the mode as its integer value, which InitializeAtlasDisplayMode reads back.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// While window changes are deferred, the same call is queued to run later.
        /// </summary>
        private void BeginAtlasIntervention(CountryData country)
        {
            if (AtlasDeferWindowChange)
            { _atlasWindowActions.Enqueue(() => BeginAtlasIntervention(country)); return; }
            if (country == null || !country.isAlive) { return; }
            if (_tab == 2)
            {
                _localMessage = "请先返回现在，再干预宗门。";
                return;
            }
            // Cultivation worlds go to the cultivation tools. If that window is already open on
            // this sect, the sect draft is ensured and tool 0 is selected.
            if (World != null && World.isCultivation)
            {
                BeginCultivationIntervention(
                    AtlasPane.Country, 2,
                    0, _selectedProvinceId, country.id);
                if (IsAtlasWindowOpen(AtlasPane.Cultivation)
                    && _cultSectId == country.id)
                {
                    EnsureCultivationSectDraft(country);
                    _cultSectTool = 0;
                }
                return;
            }
            if (!CanLeaveAtlasDraft()) { return; }
            if (World != null && !World.isPaused) { Send("pause"); }
            // The draft is reset only when the country or world differs, so reopening the pane for
            // the same sect keeps unsaved choices.
            if (_interventionCountryId != country.id
                || _interventionWorldId != World?.worldId)
            { ResetInterventionDraft(country); }
            OpenAtlasPane(AtlasPane.Intervene);
        }

        private void ResetInterventionDraft(CountryData country)
        {
            _interventionCountryId = country.id;
            _interventionWorldId = World?.worldId;
            _interventionSection = 0;
            // Starts from the country's pending player policy if there is one; an unknown action
            // gives index 0, and the target defaults to 0.
            _interventionPolicyIndex = country.pendingPlayerPolicy == null
                ? 0 : Math.Max(0, Array.IndexOf(
                    InterventionActions, country.pendingPlayerPolicy.action));
            _interventionTargetId =
                country.pendingPlayerPolicy?.targetCountryId ?? 0;
            _interventionDiplomacyTargetId = 0;
            _interventionProvinceId = 0;
            _interventionFeedback = null;
            CloseInterventionPicker();
        }
    }
}
