/*
 * Draws the intervention pane of the atlas drawer for the selected country and turns the player's
 * choices into bridge commands. DrawAtlasIntervention rebuilds the draft when the country or world
 * changes and shows why submission is blocked. It then draws one of three sections: next-month
 * policy, immediate diplomacy, or provoking a rebellion. Each section keeps its picks in shared
 * draft fields and submits from a footer button, either directly through SubmitIntervention or by
 * staging the command with ConfirmIntervention. SubmitIntervention re-validates, sends and records
 * the request id, and HandleInterventionReply matches the reply by that id. Only one dropdown
 * picker is open at a time.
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
        /// As with any GUILayout code, this must emit the same sequence of controls in the Layout
        /// and Repaint events for a given state, so branches depend only on state and not on the
        /// event type.
        /// </summary>
        private void DrawAtlasIntervention()
        {
            // Returns early with a prompt when nothing is selected, because the rest of the method
            // and every section assume a non-null country.
            var country = SelectedCountry();
            if (country == null)
            {
                AtlasTextLayout.Label("请先选择一个宗门。", _bodyStyle);
                return;
            }

            // The draft belongs to one country in one world, so it is rebuilt as soon as either id
            // differs. A null World compares as a null world id.
            if (_interventionCountryId != country.id || _interventionWorldId != World?.worldId) ResetInterventionDraft(country);
            // Escape closes an open picker only while the GUI is enabled. Event.Use consumes the
            // key so later handlers in the same pass do not also act on it.
            if (_interventionOpenPicker != null && GUI.enabled && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { CloseInterventionPicker(); Event.current.Use(); }
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(country.name, _bodyStyle, GUILayout.MinWidth(0), GUILayout.ExpandWidth(true));
            // The first matching condition wins, in this order: destroyed, history tab (_tab 2),
            // month busy, paused, running. For example, a living country viewed on tab 2 of a
            // paused world shows the history label, not the paused one.
            var worldStatus = !country.isAlive ? "已灭亡" : _tab == 2 ? "历史回看" : _snapshot != null && _snapshot.busy ? "推演中" : World != null && World.isPaused ? "已暂停" : "运行中";
            AtlasTextLayout.Label(worldStatus, _mutedStyle, GUILayout.Width(68));
            GUILayout.EndHorizontal();
            // A destroyed country gets only the notice and a back button, with no sections.
            if (!country.isAlive)
            {
                AtlasTextLayout.Label("该宗门已灭亡，无法继续干预。", _mutedStyle);
                if (AtlasTextLayout.Button("返回宗门", _buttonStyle, GUILayout.Height(36))) CloseAtlasPane();
                return;
            }
            // These hints follow most of the checks in CanSubmitIntervention, in the same
            // priority, and show only the first reason the submit buttons are disabled.
            if (_tab == 2)
                AtlasTextLayout.Label("请返回现在后再提交干预。", _mutedStyle);
            else if (World != null && !World.isPaused)
            {
                AtlasTextLayout.Label("等待世界暂停后才能提交。", _mutedStyle);
                if (AtlasTextLayout.Button("暂停世界", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight))) Send("pause");
            }
            else if (_snapshot != null && _snapshot.busy)
                AtlasTextLayout.Label("本月推演中，请稍候再提交。", _mutedStyle);
            else if (!string.IsNullOrEmpty(_interventionRequestId))
                AtlasTextLayout.Label("正在等待干预结果…", _mutedStyle);
            // Gap between the status text and the tab row.
            GUILayout.Space(8);

            GUILayout.BeginHorizontal();
            // Section indices 0, 1 and 2 must match the cases of the switch below.
            InterventionTab("方针", 0);
            InterventionTab("外交", 1);
            InterventionTab("叛乱", 2);
            GUILayout.EndHorizontal();
            // Feedback stays on screen until SetInterventionFeedback or a successful send replaces
            // it. Errors use the body style so they stand out from the muted success text.
            if (!string.IsNullOrEmpty(_interventionFeedback))
                AtlasTextLayout.Label((_interventionFeedbackError ? "未完成 · " : "已完成 · ") + _interventionFeedback, _interventionFeedbackError ? _bodyStyle : _mutedStyle);
            GUILayout.Space(4);
            // Any other section value draws nothing below the tabs.
            switch (_interventionSection)
            {
                case 0: DrawInterventionPolicy(country); break;
                case 1: DrawInterventionDiplomacy(country); break;
                case 2: DrawInterventionRebellion(country); break;
            }
        }

        /// <summary>
        /// Switching sections resets the drawer scroll and closes any picker. It also clears
        /// keyboard focus so a focused search field does not keep the old text.
        /// </summary>
        private void InterventionTab(string label, int section)
        {
            if (DrawInterventionButton(label, _interventionSection == section, 35f))
            {
                _interventionSection = section;
                _atlasDrawerScroll = Vector2.zero;
                CloseInterventionPicker();
                GUI.FocusControl(null);
            }
        }

        private void DrawInterventionPolicy(CountryData country)
        {
            AtlasSubheading("指定下月方针");
            AtlasTextLayout.Label("下月执行一次。再次指定会替换待执行方针。", _mutedStyle);
            GUILayout.Space(6);
            // Two columns share the drawer width less 42 pixels, with 80 as the minimum. For
            // example, a drawer 402 wide gives buttons 180 wide.
            var choiceWidth = Mathf.Max(80, (AtlasDrawerRect.width - 42) * 0.5f);
            // Steps by two. With an odd number of actions the last row holds a single button.
            for (int row = 0; row < InterventionActions.Length; row += 2)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < Mathf.Min(InterventionActions.Length, row + 2); i++)
                    if (DrawInterventionButton(InterventionActions[i] == "BuildMilitary" ? "培养修士" : ActionLabel(InterventionActions[i]), _interventionPolicyIndex == i, 40f, choiceWidth)) { _interventionPolicyIndex = i; _interventionTargetId = 0; CloseInterventionPicker(); }
                GUILayout.EndHorizontal();
            }
            // Actions at index 4 and above take a target. InterventionCommandError uses the same
            // threshold, so the two must stay in step.
            var action = InterventionActions[_interventionPolicyIndex]; bool needsTarget = _interventionPolicyIndex >= 4; var targets = needsTarget ? InterventionPolicyTargets(country, action) : Array.Empty<CountryData>();
            if (needsTarget)
            {
                GUILayout.Space(7);
                // The picker replaces a stale _interventionTargetId with the first target, or 0
                // when there are none. This keeps the draft valid whenever targets is non-empty.
                DrawInterventionCountryPicker("目标宗门", targets, ref _interventionTargetId);
                var target = targets.FirstOrDefault(c => c.id == _interventionTargetId);
                if (target != null) AtlasTextLayout.Label(InterventionRelationSummary(country, target), _mutedStyle);
                if (targets.Length == 0) AtlasTextLayout.Label(action == "DeclareWar" ? "没有可宣战的邻宗。" : action == "SeekPeace" ? "当前没有交战宗门。" : "没有符合条件的目标宗门。", _mutedStyle);
            }
            if (action == "OfferAlliance") AtlasTextLayout.Label("寻求结盟仍受双方关系限制；可先改善关系。", _mutedStyle);
            if (action == "DeclareWar") AtlasTextLayout.Label("宣战将在下月触发，并改变双方关系与战局。", _mutedStyle);
            // A pending policy is shown in preference to the last applied one. The last applied
            // policy appears only with a positive month.
            if (country.pendingPlayerPolicy != null) AtlasTextLayout.Label("待执行：" + ActionLabel(country.pendingPlayerPolicy.action) + TargetLabel(country.pendingPlayerPolicy.targetCountryId), _mutedStyle);
            else if (country.lastAppliedPolicy != null && country.lastAppliedAtMonth > 0) AtlasTextLayout.Label("第 " + country.lastAppliedAtMonth + " 月已执行：" + ActionLabel(country.lastAppliedPolicy.action) + TargetLabel(country.lastAppliedPolicy.targetCountryId), _mutedStyle);
            // Submit requires a target that is still in this frame's list. The lambda captures
            // this frame's action and needsTarget.
            DrawInterventionFooter("指定下月方针", CanSubmitIntervention(country) && (!needsTarget || targets.Any(c => c.id == _interventionTargetId)), () =>
            {
                var command = new BridgeCommand { cmd = "setNextPolicy", countryId = country.id, action = action, targetCountryId = needsTarget ? _interventionTargetId : 0 };
                // Only declaring war is staged for confirmation. Every other policy is sent at
                // once.
                if (action == "DeclareWar") ConfirmIntervention(command, "确认下月宣战？", country.name + "将在下月向" + InterventionCountryName(_interventionTargetId) + "宣战。战争可能造成伤亡与领土变化。");
                else SubmitIntervention(command);
            });
        }

        /// <summary>
        /// Candidates come from the living other countries, filtered as follows. SeekPeace keeps
        /// only current enemies. DeclareWar keeps non-enemies that share a border. OfferAlliance
        /// drops both enemies and allies. Any other action accepts all of them. Unlike
        /// InterventionAtWar, only this country's own lists are consulted.
        /// </summary>
        private CountryData[] InterventionPolicyTargets(CountryData country, string action)
        {
            var others = InterventionOtherCountries(country);
            if (action == "SeekPeace") return others.Where(c => country.atWarWith != null && country.atWarWith.Contains(c.id)).ToArray();
            if (action == "DeclareWar") return others.Where(c => (country.atWarWith == null || !country.atWarWith.Contains(c.id)) && InterventionAdjacent(country.id, c.id)).ToArray();
            if (action == "OfferAlliance") return others.Where(c => (country.atWarWith == null || !country.atWarWith.Contains(c.id)) && (country.alliedWith == null || !country.alliedWith.Contains(c.id))).ToArray();
            return others;
        }

        /// <summary>
        /// Both diplomacy buttons send their command straight away, with no confirmation step.
        /// </summary>
        private void DrawInterventionDiplomacy(CountryData country)
        {
            AtlasSubheading("推动两宗关系");
            AtlasTextLayout.Label("以下操作立即生效，并写入世界纪事。", _mutedStyle);
            GUILayout.Space(8);
            var others = InterventionOtherCountries(country);
            // After the picker has run, target is null only when no other living country exists.
            DrawInterventionCountryPicker("目标宗门", others, ref _interventionDiplomacyTargetId);
            var target = others.FirstOrDefault(c => c.id == _interventionDiplomacyTargetId);
            if (target == null)
            {
                AtlasTextLayout.Label("暂无其他现存宗门。", _mutedStyle);
                // A null action makes the footer draw just the back button.
                DrawInterventionFooter(null, false, null);
                return;
            }
            AtlasTextLayout.Label(InterventionRelationSummary(country, target), _bodyStyle);
            GUILayout.Space(8);
            AtlasTextLayout.Label("改善关系：双方各提高 25，上限 100。", _mutedStyle);
            // GUI.enabled is saved and restored around each button, so an enclosing disabled state
            // is kept and nothing after this method inherits the change.
            var oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && CanSubmitIntervention(country);
            if (DrawInterventionButton("立即改善关系", true)) SubmitIntervention(new BridgeCommand { cmd = "improveRelations", countryId = country.id, targetCountryId = target.id });
            // Alliance is blocked when either side lists the other as an enemy or an ally.
            bool blockedByRelation = InterventionAtWar(country, target) || InterventionAllied(country, target);
            GUI.enabled = oldEnabled;
            GUILayout.Space(10);
            AtlasTextLayout.Label(blockedByRelation ? (InterventionAtWar(country, target) ? "两宗正在交战，请先寻求和平。" : "两宗已经结盟。") : "结盟要求双方关系达到 20；不足时会提示。", _mutedStyle);
            // The alliance button also needs the pair to be neither at war nor allied. The
            // relation threshold is left to the simulation's reply.
            GUI.enabled = oldEnabled && CanSubmitIntervention(country) && !blockedByRelation;
            if (DrawInterventionButton("立即促成结盟", false)) SubmitIntervention(new BridgeCommand { cmd = "formAlliance", countryId = country.id, targetCountryId = target.id });
            GUI.enabled = oldEnabled;
            DrawInterventionFooter(null, false, null);
        }

        private void DrawInterventionRebellion(CountryData country)
        {
            AtlasSubheading("挑动地方叛乱");
            AtlasTextLayout.Label("所选地区将立即独立为新宗门。", _mutedStyle);
            // Owned provinces are sorted by ascending loyalty, then by name, so the least loyal
            // province is listed first and becomes the default choice.
            var provinces = World?.provinces == null ? new ProvinceData[0] : World.provinces.Where(p => p != null && p.countryId == country.id).OrderBy(p => p.loyalty).ThenBy(p => p.name).ToArray();
            // Fewer than two owned provinces disables the action, and InterventionCommandError
            // repeats this check at send time.
            if (provinces.Length < 2) { AtlasTextLayout.Label("至少拥有两个地区才能挑动叛乱。", _mutedStyle); DrawInterventionFooter("挑动此省叛乱", false, null); return; }
            GUILayout.Space(8);
            DrawInterventionProvincePicker(provinces);
            var selected = provinces.FirstOrDefault(p => p.id == _interventionProvinceId);
            // Loyalty uses invariant formatting with at most one decimal, so 42.36 shows as
            // "42.4". Spirit energy is rounded to a whole number.
            if (selected != null) AtlasTextLayout.Label("灵气 " + selected.spiritEnergy.ToString("0") + " · 忠诚 " + selected.loyalty.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), _mutedStyle);
            AtlasTextLayout.Label("地区脱离后会改变疆域与后续历史；提交前需确认。", _mutedStyle);
            // The lambda captures selected. It can only run when the button is enabled, which
            // requires selected to be non-null.
            DrawInterventionFooter("挑动此省叛乱", CanSubmitIntervention(country) && selected != null, () => ConfirmIntervention(new BridgeCommand { cmd = "triggerRebellion", countryId = country.id, provinceId = selected.id }, "确认挑动叛乱？", selected.name + "会立即脱离" + country.name + "，成为新宗门。此操作会改变地图与后续历史。"));
        }

        /// <summary>
        /// When action is null, canSubmit and submit are ignored.
        /// </summary>
        private void DrawInterventionFooter(string action, bool canSubmit, Action submit)
        {
            GUILayout.Space(14);
            GUILayout.BeginHorizontal();
            // Leaving the pane closes any picker first, so the picker is not open when the pane
            // returns.
            if (DrawInterventionButton("返回宗门")) { CloseInterventionPicker(); CloseAtlasPane(); }
            if (action != null)
            {
                var oldEnabled = GUI.enabled;
                GUI.enabled = oldEnabled && canSubmit;
                if (DrawInterventionButton(action, true)) submit?.Invoke();
                GUI.enabled = oldEnabled;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A positive width fixes the button width; otherwise the button expands to fill the row.
        /// The press is read before a one-pixel border, gold for accent buttons, is drawn over the
        /// rect's four edges.
        /// </summary>
        private bool DrawInterventionButton(string label, bool accent = false, float minHeight = 40f, float width = 0f)
        {
            var style = accent ? _accentButtonStyle : _buttonStyle;
            var rect = width > 0 ? GUILayoutUtility.GetRect(new GUIContent(label), style, GUILayout.MinHeight(minHeight), GUILayout.Width(width)) : GUILayoutUtility.GetRect(new GUIContent(label), style, GUILayout.MinHeight(minHeight), GUILayout.MinWidth(0), GUILayout.ExpandWidth(true));
            bool pressed = AtlasText.Button(rect, label, style);
            var line = accent ? AtlasGold : AtlasSoft;
            DrawPanel(new Rect(rect.x, rect.y, rect.width, 1), line); DrawPanel(new Rect(rect.x, rect.yMax - 1, rect.width, 1), line); DrawPanel(new Rect(rect.x, rect.y, 1, rect.height), line); DrawPanel(new Rect(rect.xMax - 1, rect.y, 1, rect.height), line);
            return pressed;
        }

        /// <summary>
        /// This check is symmetric: a war recorded on either side counts.
        /// </summary>
        private static bool InterventionAtWar(CountryData country, CountryData target) => (country.atWarWith != null && country.atWarWith.Contains(target.id)) || (target.atWarWith != null && target.atWarWith.Contains(country.id));

        private static bool InterventionAllied(CountryData country, CountryData target) => (country.alliedWith != null && country.alliedWith.Contains(target.id)) || (target.alliedWith != null && target.alliedWith.Contains(country.id));

        private static string InterventionRelationSummary(CountryData country, CountryData target) => "当前与" + target.name + (InterventionAtWar(country, target) ? "交战。" : InterventionAllied(country, target) ? "结盟。" : "未交战，也未结盟。");

        /// <summary>
        /// Returns living countries other than this one, sorted by name, or an empty array when the
        /// world or its country list is missing.
        /// </summary>
        private CountryData[] InterventionOtherCountries(CountryData country)
        {
            if (World == null || World.countries == null) return new CountryData[0];
            return World.countries.Where(c => c != null && c.isAlive && c.id != country.id).OrderBy(c => c.name).ToArray();
        }

        /// <summary>
        /// Scans a row-major grid of owner ids and collects every id four-adjacent to a cell owned
        /// by firstId. The set is cached and reused while the same World object and firstId are
        /// asked about. For example, on a 3-wide grid, index 4 is x=1, y=1 and checks indices 3, 5,
        /// 1 and 7.
        /// </summary>
        private bool InterventionAdjacent(int firstId, int secondId)
        {
            if (World == null || World.cells == null || World.width <= 0 || World.height <= 0) return false;
            int width = World.width, height = World.height;
            // A grid whose length does not equal width times height is treated as having no
            // neighbours.
            if (World.cells.Length != width * height) return false;
            if (ReferenceEquals(_interventionAdjacencyWorld, World) && _interventionAdjacencyCountryId == firstId)
                return _interventionNeighbors.Contains(secondId);
            _interventionAdjacencyWorld = World; _interventionAdjacencyCountryId = firstId; _interventionNeighbors.Clear();
            for (int y = 0; y < height; ++y)
                for (int x = 0; x < width; ++x)
                {
                    int index = y * width + x;
                    if (World.cells[index] != firstId) continue;
                    if (x > 0) _interventionNeighbors.Add(World.cells[index - 1]);
                    if (x + 1 < width) _interventionNeighbors.Add(World.cells[index + 1]);
                    if (y > 0) _interventionNeighbors.Add(World.cells[index - width]);
                    if (y + 1 < height) _interventionNeighbors.Add(World.cells[index + width]);
                }
            // Removes the country's own id and id 0, so neither counts as a neighbour.
            _interventionNeighbors.Remove(firstId); _interventionNeighbors.Remove(0);
            return _interventionNeighbors.Contains(secondId);
        }

        /// <summary>
        /// selectedId is normalised by reference to an id in choices, or to 0 when there are none.
        /// The label also serves as the picker's key in _interventionOpenPicker.
        /// </summary>
        private void DrawInterventionCountryPicker(string label, CountryData[] choices, ref int selectedId)
        {
            AtlasTextLayout.Label(label, _mutedStyle);
            var currentId = selectedId;
            var selected = choices.FirstOrDefault(c => c.id == currentId);
            if (selected == null) { selected = choices.FirstOrDefault(); selectedId = selected == null ? 0 : selected.id; }
            var selectedName = selected != null ? selected.name : "无可选宗门";
            var oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && choices.Length > 0;
            if (DrawInterventionButton(selectedName + (_interventionOpenPicker == label ? "  ▲" : "  ▼"), false, 38f)) ToggleInterventionPicker(label);
            GUI.enabled = oldEnabled;
            if (_interventionOpenPicker != label) return;
            // The search field appears only when there are more than six choices. Its text
            // persists until CloseInterventionPicker clears it.
            if (choices.Length > 6) { AtlasTextLayout.Label("筛选宗门", _mutedStyle); _interventionPickerSearch = GUILayout.TextField(_interventionPickerSearch, _inputStyle, GUILayout.Height(AtlasControlHeight)); }
            // Matching is a case-insensitive ordinal substring test, and a null name counts as
            // empty.
            var filtered = choices.Where(c => string.IsNullOrEmpty(_interventionPickerSearch) || (c.name ?? "").IndexOf(_interventionPickerSearch, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // The height is one row per choice, each AtlasPrimaryControlHeight plus 4, plus 4,
            // clamped to 40–152. If the row height were 36, three choices give 124 and four give
            // 164, which is clamped to 152.
            _interventionPickerScroll = GUILayout.BeginScrollView(_interventionPickerScroll, GUILayout.Height(Mathf.Clamp(filtered.Length * (AtlasPrimaryControlHeight + 4f) + 4, 40, 152)));
            foreach (var choice in filtered)
                if (DrawInterventionButton(choice.name, selectedId == choice.id, AtlasPrimaryControlHeight)) { selectedId = choice.id; CloseInterventionPicker(); }
            if (filtered.Length == 0) AtlasTextLayout.Label("没有匹配的宗门。", _mutedStyle);
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// The province list uses the fixed key "province", has no search field, and caps its
        /// height at 152 without a lower limit.
        /// </summary>
        private void DrawInterventionProvincePicker(ProvinceData[] provinces)
        {
            AtlasTextLayout.Label("选择地区", _mutedStyle);
            if (provinces.Length == 0) { AtlasTextLayout.Label("无可选地区", _mutedStyle); return; }
            int selectedIndex = Array.FindIndex(provinces, p => p.id == _interventionProvinceId);
            // A stale or unset province id falls back to the first province, which is the least
            // loyal one.
            if (selectedIndex < 0) { selectedIndex = 0; _interventionProvinceId = provinces[0].id; }
            if (DrawInterventionButton(provinces[selectedIndex].name + (_interventionOpenPicker == "province" ? "  ▲" : "  ▼"), false, 38f)) ToggleInterventionPicker("province");
            if (_interventionOpenPicker != "province") return;
            _interventionPickerScroll = GUILayout.BeginScrollView(_interventionPickerScroll, GUILayout.Height(Mathf.Min(152, provinces.Length * (AtlasPrimaryControlHeight + 4f) + 4)));
            foreach (var province in provinces)
                if (DrawInterventionButton(province.name + " · 忠诚 " + province.loyalty.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), province.id == _interventionProvinceId, AtlasPrimaryControlHeight))
                { _interventionProvinceId = province.id; CloseInterventionPicker(); }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Closing first resets search and scroll. The picker reopens only if it was not already
        /// open, so clicking the open picker closes it and clicking another picker switches to it.
        /// </summary>
        private void ToggleInterventionPicker(string picker) { var wasOpen = _interventionOpenPicker == picker; CloseInterventionPicker(); if (!wasOpen) _interventionOpenPicker = picker; GUI.FocusControl(null); }
        /// <summary>
        /// Resetting search and scroll here means every picker opens unfiltered and scrolled to the
        /// top.
        /// </summary>
        private void CloseInterventionPicker() { _interventionOpenPicker = null; _interventionPickerSearch = ""; _interventionPickerScroll = Vector2.zero; }

        private string InterventionCountryName(int id)
        {
            var country = World == null || World.countries == null ? null : World.countries.FirstOrDefault(c => c != null && c.id == id);
            return country != null ? country.name : "目标宗门";
        }

        /// <summary>
        /// A non-empty _interventionRequestId means a request is still in flight, which allows one
        /// intervention at a time. Tab 2 is the history view. The country must also still be the
        /// selected one.
        /// </summary>
        private bool CanSubmitIntervention(CountryData country) => country != null && country.isAlive && country.id == _selectedId && World != null && World.isPaused && _tab != 2 && _snapshot != null && !_snapshot.busy && string.IsNullOrEmpty(_interventionRequestId);

        /// <summary>
        /// Cultivation sect confirmations are routed to their own handler before any intervention
        /// validation runs.
        /// </summary>
        private void SubmitIntervention(BridgeCommand command)
        {
            if (IsCultivationSectConfirmation(command)) { SubmitCultivationSectCommand(command); return; }
            var error = InterventionCommandError(command);
            if (error != null) { SetInterventionFeedback(error, true); return; }
            var id = Send(command);
            // An empty id from Send is treated as a failed send, and whatever _localMessage holds
            // is shown as the error.
            if (string.IsNullOrEmpty(id)) { SetInterventionFeedback(_localMessage, true); return; }
            // World is non-null here because validation passed CanSubmitIntervention. The pending
            // country and world ids are kept for the scope check when the reply arrives.
            _interventionRequestId = id; _interventionPendingCountryId = command.countryId; _interventionPendingWorldId = World.worldId; _interventionFeedback = null; CloseInterventionPicker();
        }

        private void HandleInterventionReply(BridgeReply reply)
        {
            // Replies are ignored unless their id matches the in-flight request.
            if (reply == null || string.IsNullOrEmpty(_interventionRequestId) || reply.id != _interventionRequestId) return;
            // Feedback is shown only if the draft is still for the same country and world the
            // request was sent from, and that world is still current.
            var scope = _interventionPendingCountryId == _interventionCountryId && _interventionPendingWorldId == _interventionWorldId && _interventionPendingWorldId == World?.worldId;
            if (scope) SetInterventionFeedback(reply.ok ? (string.IsNullOrEmpty(reply.snapshot?.status) ? "干预已生效。" : reply.snapshot.status) : "操作未保存，草稿已保留：" + (reply.error ?? "模拟服务未返回具体原因。"), !reply.ok);
            // The request id is cleared even when the reply is out of scope, so new submissions
            // are unblocked either way.
            _interventionRequestId = null;
        }

        /// <summary>
        /// The message is also copied into _localMessage.
        /// </summary>
        private void SetInterventionFeedback(string message, bool isError) { _interventionFeedback = message; _interventionFeedbackError = isError; _localMessage = message; }

        /// <summary>
        /// Returns null when the command is acceptable, or else a message to show. The command is
        /// re-checked against current state because the world can change between drawing,
        /// confirming and sending.
        /// </summary>
        private string InterventionCommandError(BridgeCommand command)
        {
            if (IsCultivationSectConfirmation(command)) return CultivationSectCommandError(command);
            var country = SelectedCountry();
            if (command == null || country == null || command.countryId != country.id) return "所选宗门已变化，请重新选择干预。";
            if (!CanSubmitIntervention(country)) return "请等待世界暂停且本月推演结束后重试。";
            var targets = InterventionOtherCountries(country);
            switch (command.cmd)
            {
                case "setNextPolicy":
                    {
                        // The action must appear in InterventionActions. For index 4 and above,
                        // the target is re-checked with the same filter the policy section uses.
                        var actionIndex = Array.IndexOf(InterventionActions, command.action);
                        if (actionIndex < 0) return "请选择有效的方针。";
                        if (actionIndex >= 4 && !InterventionPolicyTargets(country, command.action).Any(c => c.id == command.targetCountryId)) return "目标宗门已不符合该方针，请重新选择。";
                        break;
                    }
                case "improveRelations":
                case "formAlliance":
                    {
                        // Targets must be living other countries. Improving relations with an
                        // enemy or an ally passes this check.
                        var target = targets.FirstOrDefault(c => c.id == command.targetCountryId);
                        if (target == null) return "目标宗门已不可用，请重新选择。";
                        if (command.cmd == "formAlliance" && InterventionAtWar(country, target)) return "两宗正在交战，请先停战。";
                        if (command.cmd == "formAlliance" && InterventionAllied(country, target)) return "两宗已经结盟。";
                        break;
                    }
                case "triggerRebellion":
                    {
                        // World is non-null here because CanSubmitIntervention passed above.
                        // Ownership is recounted from the current provinces.
                        var local = World.provinces == null ? new ProvinceData[0] : World.provinces.Where(p => p != null && p.countryId == country.id).ToArray();
                        if (local.Length < 2 || !local.Any(p => p.id == command.provinceId)) return "地区归属已变化或剩余地区不足，请重新选择。";
                        break;
                    }
                default: return "无法识别此干预操作。";
            }
            return null;
        }

        /// <summary>
        /// Nothing is sent here. The command, its texts and the current world id are stored for the
        /// confirmation step, and any picker is closed and focus cleared.
        /// </summary>
        private void ConfirmIntervention(BridgeCommand command, string title, string detail)
        {
            _interventionConfirmation = command; _interventionConfirmationTitle = title; _interventionConfirmationDetail = detail; _interventionConfirmationWorldId = World?.worldId; _interventionConfirmScroll = Vector2.zero; CloseInterventionPicker(); GUI.FocusControl(null);
        }
    }
}
