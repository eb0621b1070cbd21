/*
 * Draws the cultivation-mode panels for a sect's chronicle, a cultivator's heading and growth, and
 * the sect intervention tools, and tracks the feedback from interventions.
 * DrawCultivationSectActions picks a live sect and resets per-sect draft state through
 * EnsureCultivationSectDraft. A row of tool buttons sets _cultSectTool, and a switch draws the
 * matching form. Each form ends in DrawCultivationSectSubmit, whose button either sends the
 * command at once or routes it through ConfirmCultivationSectCommand.
 * RememberCultivationSubmission and RememberCultivationInterventionResult pass the submitted
 * world, pane and object through the _cult fields, so feedback is shown only where the command was
 * issued and only in the same world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Lists at most five of the sect's battles, newest id first, where the sect is attacker or
        /// defender. It then lists at most eight events that name the sect on either side, ordered
        /// by elapsedMonth and then id. Null world arrays count as empty.
        /// </summary>
        void DrawCultivationSectChronicle(CountryData c)
        {
            CultivationBattleData[] battles = (World.cultivationBattles ?? new CultivationBattleData[0])
                .Where(b => b != null && (b.attackerId == c.id || b.defenderId == c.id))
                .OrderByDescending(b => b.id).Take(5).ToArray();
            if (battles.Length > 0)
            {
                GUILayout.Space(4);
                AtlasTextLayout.Label("近期战报", _headingStyle);
                // Each battle row shows the province and either the active marker or the stored
                // outcome text, and clicking it selects that battle.
                foreach (CultivationBattleData battle in battles)
                    if (CultivationDetailButton(AtlasArmyProvinceName(battle.provinceId) + " · " + (battle.isActive ? "交战中" : battle.outcome) + " ›"))
                        SelectAtlasBattle(battle.id);
            }
            GUILayout.Space(4);
            WorldEventData[] events = (World.events ?? new WorldEventData[0])
                .Where(e => e != null && (e.countryId == c.id || e.otherCountryId == c.id))
                .OrderByDescending(e => e.elapsedMonth).ThenByDescending(e => e.id).Take(8).ToArray();
            if (events.Length == 0)
                AtlasTextLayout.Label("暂无宗门纪事。", _mutedStyle);
            foreach (WorldEventData evt in events)
                DrawAtlasChronicleEvent(evt);
            // Sets _historyFilter before opening the Chronicle pane, so the pane opens with that
            // filter already applied.
            if (AtlasTextLayout.Button("查看完整纪事 ›", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
            {
                _historyFilter = 1;
                OpenAtlasPane(AtlasPane.Chronicle);
            }
        }

        /// <summary>
        /// Lays out an 84-pixel portrait beside a vertical column holding the name and location
        /// link, realm and office, sect link, and current activity.
        /// </summary>
        void DrawCultivationPersonHeading(FieldArmyData person)
        {
            GUILayout.BeginHorizontal();
            // The rect is reserved in every IMGUI pass so the layout stays stable, but the
            // portrait is painted only during Repaint.
            Rect portraitRect = GUILayoutUtility.GetRect(84, 84, GUILayout.Width(84), GUILayout.Height(84));
            if (Event.current.type == EventType.Repaint)
                MapCultivatorPortraits.DrawDetail(World, person, portraitRect);
            GUILayout.Space(10);
            GUILayout.BeginVertical();
            Vector2 personLocation;
            // The fallback text for a missing map location depends on whether the cultivator is
            // dead.
            DrawAtlasDossierHeadingWithLocation(person.name, TryAtlasArmyLocation(person, out personLocation),
                () => FocusAtlasArmyLocation(person), person.isDead ? "已陨落，未记录可定位的陨落地点。" : "暂无有效地图位置");
            AtlasTextLayout.Label(CultivationRealm(person) + " · " + (string.IsNullOrEmpty(person.office) ? "无职" : person.office), _bodyStyle,
                GUILayout.ExpandWidth(true));
            // With no matching sect the label reads as unaffiliated and gets a null action, so it
            // is not clickable.
            CountryData sect = (World.countries ?? new CountryData[0]).FirstOrDefault(country => country != null && country.id == person.countryId);
            AtlasEntityLink(sect?.name ?? "散修", sect == null ? null : (Action)(() => NavigateAtlasCountry(sect.id)));
            AtlasTextLayout.Label(person.isDead ? "已陨落" : MapMilitaryOverlay.CombatActivity(World, person), _bodyStyle, GUILayout.ExpandWidth(true));
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
        }

        /// <summary>
        /// Returns the trimmed policy reason. It returns null when the sect, its policy or the
        /// reason is missing or whitespace.
        /// </summary>
        static string CultivationSectPolicyReason(CountryData sect)
        {
            string reason = sect?.currentPolicy?.reason;
            return string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        }

        /// <summary>
        /// Records the world and the pane to return to, plus the id of that pane's object, taken
        /// from the command field that fits the pane. For example, a Country return pane with
        /// command.countryId 7 stores 7. Panes not listed here store 0.
        /// </summary>
        void RememberCultivationSubmission(BridgeCommand command)
        {
            _cultSubmittedWorldId = World?.worldId;
            _cultSubmittedReturnPane = _cultReturnPane;
            _cultSubmittedReturnObjectId = _cultReturnPane == AtlasPane.Army ? command.personId
                : _cultReturnPane == AtlasPane.Country ? command.countryId
                : _cultReturnPane == AtlasPane.Region ? command.provinceId
                : _cultReturnPane == AtlasPane.Treasure ? command.treasureId : 0;
        }

        /// <summary>
        /// Acts only while a submission is pending. The reply's world id falls back to the current
        /// world when the reply has no snapshot.
        /// </summary>
        void RememberCultivationInterventionResult(BridgeReply reply)
        {
            string worldId = reply.snapshot?.world?.worldId ?? World?.worldId;
            // A mismatched or absent world leaves the pending record untouched, so a reply from
            // another world cannot publish this submission's feedback.
            if (string.IsNullOrEmpty(_cultSubmittedWorldId) || _cultSubmittedWorldId != worldId || World == null || World.worldId != _cultSubmittedWorldId)
                return;
            _cultResultWorldId = _cultSubmittedWorldId;
            _cultResultPane = _cultSubmittedReturnPane;
            _cultResultObjectId = _cultSubmittedReturnObjectId;
            // The result text and the toast both copy whatever _cultFeedback holds at this moment.
            _cultResultText = _cultFeedback;
            _cultToastText = _cultFeedback;
            _cultToastWorldId = _cultSubmittedWorldId;
            // Unscaled time keeps the eight-second toast running even when Time.timeScale is
            // paused or slowed.
            _cultToastUntil = Time.unscaledTime + 8f;
            // Clearing the pending world id means each submission publishes its result once.
            _cultSubmittedWorldId = null;
        }

        /// <summary>
        /// The toast shows only in the world it was raised for, before it expires, and while its
        /// text is not blank.
        /// </summary>
        bool CultivationInterventionToastVisible => World != null && World.worldId == _cultToastWorldId
            && Time.unscaledTime < _cultToastUntil && !string.IsNullOrWhiteSpace(_cultToastText);

        /// <summary>
        /// Shows the last result only on the pane and object recorded at submission. For example, a
        /// result for Country 7 appears on country 7's pane and not on country 8's.
        /// </summary>
        void DrawCultivationInterventionResult(AtlasPane pane, int objectId)
        {
            if (World == null || World.worldId != _cultResultWorldId || _cultResultPane != pane || objectId != _cultResultObjectId
                || string.IsNullOrWhiteSpace(_cultResultText))
                return;
            GUILayout.Space(3);
            AtlasTextLayout.Label("最近干预", _mutedStyle);
            AtlasTextLayout.Label(_cultResultText, _bodyStyle);
            GUILayout.Space(5);
        }

        /// <summary>
        /// Shows cultivation against the next breakthrough cost, a progress bar, the estimated
        /// monthly gain, a breakthrough hint, and optionally a breakdown of the gain. Dead
        /// cultivators get nothing.
        /// </summary>
        void DrawCultivationProgress(FieldArmyData person)
        {
            if (person == null || person.isDead || World == null) return;
            // Switching to another cultivator or world collapses the breakdown again.
            if (_cultivationGrowthPersonId != person.id || _cultivationGrowthWorldId != World.worldId)
            {
                _cultivationGrowthPersonId = person.id;
                _cultivationGrowthWorldId = World.worldId;
                _cultivationGrowthExpanded = false;
            }
            // Once the realm is capped there is no next cost, so the bar, the breakthrough hints
            // and the chance line are skipped.
            bool topRealm = person.realm >= CultivationRealmCatalog.MaxRealm;
            double cost = CultivationRealmCatalog.BreakthroughCost(person.realm);
            AtlasArmyRow("修为", topRealm ? person.cultivation.ToString("0.##") + " · 境界已封顶"
                : person.cultivation.ToString("0.##") + " / " + cost.ToString("0")
                + " · 突破" + CultivationRealmCatalog.Name(person.realm + 1), false);
            if (!topRealm)
            {
                Rect bar = GUILayoutUtility.GetRect(1, 5, GUILayout.ExpandWidth(true));
                if (Event.current.type == EventType.Repaint)
                {
                    DrawPanel(bar, new Color(0.30f, 0.40f, 0.36f, 0.13f));
                    Rect fill = bar;
                    // The bar fill is the ratio of cultivation to cost, clamped to 0..1. For
                    // example, 450 of 600 fills three quarters of the width.
                    fill.width *= Mathf.Clamp01((float)(person.cultivation / cost));
                    // A zero-width fill is not drawn.
                    if (fill.width > 0) DrawPanel(fill, new Color(0.29f, 0.49f, 0.42f, 0.78f));
                }
                GUILayout.Space(3);
            }
            ProvinceData where = (World.provinces ?? new ProvinceData[0]).FirstOrDefault(p => p != null && p.id == person.currentProvinceId);
            CountryData sect = (World.countries ?? new CountryData[0]).FirstOrDefault(c => c != null && c.id == person.countryId);
            // Without a current province there is no spirit energy to compute a gain from, so the
            // method stops after the bar.
            if (where == null) return;
            // The elder bonus applies if any cultivator in the same sect, including this one,
            // holds the elder office. A countryId of 0 or less never qualifies.
            bool elder = (World.armies ?? new FieldArmyData[0]).Any(p => p != null && p.countryId > 0 && p.countryId == person.countryId && p.office == "长老");
            bool military = sect != null && sect.currentPolicy != null && sect.currentPolicy.action == "BuildMilitary";
            SectTechniqueData primaryTechnique = CultivationPrimaryTechnique(sect);
            // Without a primary sect technique the multiplier stays 1.0.
            double techniqueMultiplier = primaryTechnique == null ? 1.0 : SectTechniqueCatalog.GrowthMultiplier(primaryTechnique.grade);
            // The estimate multiplies the rule's monthly gain by the technique multiplier. For
            // example, a base of 2 with a 1.5 multiplier shows +3.
            double gain = CultivationGrowthRules.MonthlyGain(where.spiritEnergy, person.talent, elder, military) * techniqueMultiplier;
            // Aging is true when the next month reaches the lifespan. For example, a 80-year
            // lifespan is 960 months, so an ageMonths of 959 already counts.
            bool aging = (person.ageMonths + 1) >= person.lifespanYears * 12;
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label("当前条件 +" + gain.ToString("0.##") + " / 月", _mutedStyle,
                GUILayout.ExpandWidth(true));
            if (AtlasTextLayout.Button(_cultivationGrowthExpanded ? "来源 ▲" : "来源 ▼", _buttonStyle,
                GUILayout.Width(76), GUILayout.Height(26)))
                _cultivationGrowthExpanded = !_cultivationGrowthExpanded;
            GUILayout.EndHorizontal();
            // The hints are checked in priority order: lifespan, then cultivation already enough,
            // then enough after this month's gain, then within 90 percent of the cost. For
            // example, with cost 600, cultivation 560 and gain 10, the total of 570 falls short,
            // so the within-90-percent hint shows that 40 is still needed.
            if (aging)
                AtlasTextLayout.Label("寿元将尽，下次月度结算先处理寿元。", _mutedStyle);
            else if (!topRealm && person.cultivation >= cost)
                AtlasTextLayout.Label("修为已足，下次月度结算尝试突破，仍可能失败。", _mutedStyle);
            else if (!topRealm && person.cultivation + gain >= cost)
                AtlasTextLayout.Label("按当前条件，下次月度结算可尝试突破，仍可能失败。", _mutedStyle);
            else if (!topRealm && person.cultivation >= cost * 0.9)
                AtlasTextLayout.Label("接近突破，尚需 " + Math.Max(0.0, cost - person.cultivation).ToString("0.##") + " 修为。", _mutedStyle);
            // Everything below is the breakdown, drawn only while it is expanded.
            if (!_cultivationGrowthExpanded) return;

            AtlasArmyRow("灵境", where.name + " · 灵气 " + where.spiritEnergy.ToString("0.##"), false);
            AtlasArmyRow("天资", person.talent.ToString("0.##"), false);
            AtlasArmyRow("功法", primaryTechnique == null
                ? "无宗门传承 · ×1"
                : primaryTechnique.name + " · " + SectTechniqueCatalog.GradeName(primaryTechnique.grade) + " · ×" + techniqueMultiplier.ToString("0.##"), false);
            // These percentages are fixed display text and are not read from
            // CultivationGrowthRules.
            AtlasArmyRow("助益", (elder ? "长老指导 +" + 15.0.ToString("0") + "%" : "无长老指导")
                + " · " + (military ? "培养修士 +" + 40.0.ToString("0") + "%" : "无培养方针加成"), false);
            AtlasTextLayout.Label("月初按当时的灵境、天资和宗门条件结算；行进与伤势不降低修炼增长。", _mutedStyle);
            // The success chance comes from talent alone and is shown as a percentage.
            if (!topRealm)
                AtlasTextLayout.Label("尝试突破会消耗 " + cost.ToString("0") + " 修为；按当前天资成功率 "
                    + (CultivationGrowthRules.BreakthroughChance(person.talent) * 100).ToString("0.##") + "%，失败可能受伤或陨落。", _mutedStyle);
        }

        /// <summary>
        /// Resets the sect tool draft only when the sect or the world changes, so the user's
        /// choices survive redraws.
        /// </summary>
        void EnsureCultivationSectDraft(CountryData country)
        {
            if (country == null || (_cultSectToolsCountryId == country.id && _cultSectToolsWorldId == World?.worldId)) return;
            _cultSectToolsCountryId = country.id;
            _cultSectToolsWorldId = World?.worldId;
            _cultSectTool = 0;
            _cultOtherSectId = _cultSectProvinceId = 0;
            // A pending player policy preselects its action, and Math.Max turns a not-found index
            // of -1 into 0. With no pending policy the index starts at 2.
            _cultSectPolicyIndex = country.pendingPlayerPolicy == null ? 2 : Math.Max(0, Array.IndexOf(InterventionActions, country.pendingPlayerPolicy.action));
            _cultSectPolicyTargetId = country.pendingPlayerPolicy?.targetCountryId ?? 0;
            _cultPicker = null;
            _cultFeedback = "";
        }

        /// <summary>
        /// Draws the sect picker, the immediate tools, the next-month policy toggle, the form for
        /// the selected tool, the pending-policy note and the edit link.
        /// </summary>
        void DrawCultivationSectActions()
        {
            bool oldEnabled = GUI.enabled;
            // Inputs are disabled while a cultivation request is in flight, and the previous
            // GUI.enabled is restored on both exit paths.
            GUI.enabled = oldEnabled && string.IsNullOrEmpty(_cultRequest);
            CultivationPicker("宗门", ref _cultSectId, CultivationSectOptions(false));
            // Only living sects are eligible, so a dead selection falls through to the empty
            // message.
            CountryData sect = World.countries.FirstOrDefault(c => c != null && c.id == _cultSectId && c.isAlive);
            if (sect == null)
            {
                GUI.enabled = oldEnabled;
                AtlasTextLayout.Label("暂无可干预的宗门。", _mutedStyle);
                return;
            }
            EnsureCultivationSectDraft(sect);
            GUILayout.Space(8);
            AtlasTextLayout.Label("立即干预", _mutedStyle);
            DrawCultivationSectToolRow("改善关系", 0, "促成结盟", 1);
            DrawCultivationSectToolRow("宣战", 2, "停战", 3);
            DrawCultivationSectToolRow("地区独立", 4, null, -1);
            GUILayout.Space(6);
            // The policy button toggles tool 5, and closing it returns to tool 0 rather than to
            // the tool used before.
            if (AtlasTextLayout.Button("安排下月方针 " + (_cultSectTool == 5 ? "▲" : "▼"),
                _cultSectTool == 5 ? _atlasSelectedButtonStyle : _buttonStyle,
                GUILayout.Height(AtlasControlHeight)))
                SelectCultivationSectTool(_cultSectTool == 5 ? 0 : 5);
            GUILayout.Space(AtlasWindowGap);
            // Tools 0 to 3 share the diplomacy form, which branches on _cultSectTool again inside.
            switch (_cultSectTool)
            {
                case 0: case 1: case 2: case 3:
                    DrawCultivationSectDiplomacy(sect); break;
                case 4: DrawCultivationSectIndependence(sect); break;
                case 5: DrawCultivationSectPolicy(sect); break;
            }
            // Shown under every tool, so a queued policy stays visible while other tools are used.
            if (sect.pendingPlayerPolicy != null)
            {
                GUILayout.Space(AtlasWindowGap);
                AtlasTextLayout.Label("待执行：下月" + CultivationSectPolicyLabel(sect.pendingPlayerPolicy.action)
                    + TargetLabel(sect.pendingPlayerPolicy.targetCountryId), _mutedStyle);
            }
            GUILayout.Space(16);
            if (AtlasTextLayout.Button("编辑宗门属性 ›", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
            {
                SelectCountry(sect.id);
                BeginAtlasEdit(AtlasPane.EditCountry);
            }
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Draws one or two equal-width tool buttons, highlighting the one that matches
        /// _cultSectTool. A null second label skips the second button and adds flexible space in
        /// its place.
        /// </summary>
        void DrawCultivationSectToolRow(string first, int firstValue, string second, int secondValue)
        {
            GUILayout.BeginHorizontal();
            if (AtlasTextLayout.Button(first, _cultSectTool == firstValue ? _atlasSelectedButtonStyle : _buttonStyle,
                GUILayout.MinWidth(0), GUILayout.ExpandWidth(true), GUILayout.Height(AtlasControlHeight)))
                SelectCultivationSectTool(firstValue);
            if (second != null && AtlasTextLayout.Button(second, _cultSectTool == secondValue ? _atlasSelectedButtonStyle : _buttonStyle,
                GUILayout.MinWidth(0), GUILayout.ExpandWidth(true), GUILayout.Height(AtlasControlHeight)))
                SelectCultivationSectTool(secondValue);
            if (second == null) GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// While window changes are deferred, the same call is queued and replayed later instead of
        /// changing state during the current pass.
        /// </summary>
        void SelectCultivationSectTool(int tool)
        {
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => SelectCultivationSectTool(tool));
                return;
            }
            _cultSectTool = tool;
            // Switching tools closes any open picker and clears keyboard focus.
            _cultPicker = null;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Chooses which other sects are valid targets for the current tool, then draws the tool's
        /// explanation and submit button.
        /// </summary>
        void DrawCultivationSectDiplomacy(CountryData country)
        {
            CountryData[] all = InterventionOtherCountries(country);
            // Ceasefire (3) offers only sects at war with this one, war (2) offers only those not
            // at war, and the relation tools offer every other sect.
            CountryData[] targets = _cultSectTool == 3 ? all.Where(c => InterventionAtWar(country, c)).ToArray()
                : _cultSectTool == 2 ? all.Where(c => !InterventionAtWar(country, c)).ToArray() : all;
            if (targets.Length == 0)
            {
                AtlasTextLayout.Label(_cultSectTool == 3 ? "当前没有交战宗门。" : _cultSectTool == 2 ? "没有尚未交战的宗门。" : "暂无其他现存宗门。", _mutedStyle);
                return;
            }
            CultivationPicker(_cultSectTool == 2 ? "宣战对象" : _cultSectTool == 3 ? "停战对象" : "对方宗门", ref _cultOtherSectId,
                targets.Select(c => new KeyValuePair<int, string>(c.id, c.name)));
            // The target must be in the current filtered list, so an id left over from another
            // tool selects nothing.
            CountryData target = targets.FirstOrDefault(c => c.id == _cultOtherSectId);
            if (target == null) return;
            AtlasTextLayout.Label(InterventionRelationSummary(country, target), _mutedStyle);
            if (_cultSectTool == 0)
            {
                AtlasTextLayout.Label("双方关系各提高 25，立即生效。", _mutedStyle);
                DrawCultivationSectSubmit("改善与" + target.name + "的关系", true, () => SubmitCultivationSectCommand(new BridgeCommand
                { cmd = "improveRelations", countryId = country.id, targetCountryId = target.id }));
            }
            else if (_cultSectTool == 1)
            {
                // The alliance button is disabled while the sects are at war or already allied.
                bool atWar = InterventionAtWar(country, target), allied = InterventionAllied(country, target);
                AtlasTextLayout.Label(atWar ? "两宗正在交战，请先停战。" : allied ? "两宗已经结盟。" : "需双方关系达到 20，立即生效。", _mutedStyle);
                DrawCultivationSectSubmit("与" + target.name + "结盟", !atWar && !allied, () => SubmitCultivationSectCommand(new BridgeCommand
                { cmd = "formAlliance", countryId = country.id, targetCountryId = target.id }));
            }
            else if (_cultSectTool == 2)
                DrawCultivationSectSubmit("向" + target.name + "宣战", true, () => ConfirmCultivationSectCommand(new BridgeCommand
                { cmd = "cultivation", action = "war", countryId = country.id, targetCountryId = target.id },
                    "向" + target.name + "宣战？", country.name + "将立即与" + target.name + "进入战争，可能造成伤亡与领土变化。"));
            else
                DrawCultivationSectSubmit("与" + target.name + "立即停战", true, () => SubmitCultivationSectCommand(new BridgeCommand
                { cmd = "cultivation", action = "peace", countryId = country.id, targetCountryId = target.id }));
        }

        /// <summary>
        /// Lists the sect's provinces, lowest loyalty first and then by name, as candidates to
        /// break away.
        /// </summary>
        void DrawCultivationSectIndependence(CountryData country)
        {
            ProvinceData[] provinces = (World.provinces ?? Array.Empty<ProvinceData>()).Where(p => p != null && p.countryId == country.id)
                .OrderBy(p => p.loyalty).ThenBy(p => p.name).ToArray();
            // The form requires two or more owned provinces.
            if (provinces.Length < 2) { AtlasTextLayout.Label("至少拥有两处地区才能独立。", _mutedStyle); return; }
            CultivationPicker("独立地区", ref _cultSectProvinceId, provinces.Select(p => new KeyValuePair<int, string>(p.id, p.name)));
            ProvinceData selected = provinces.FirstOrDefault(p => p.id == _cultSectProvinceId);
            if (selected == null) return;
            AtlasTextLayout.Label(selected.name + "将脱离" + country.name + "，建立新宗门。", _mutedStyle);
            // Independence is always confirmed first and is sent as a triggerRebellion command for
            // the chosen province.
            DrawCultivationSectSubmit("使" + selected.name + "独立", true, () => ConfirmCultivationSectCommand(new BridgeCommand
            { cmd = "triggerRebellion", countryId = country.id, provinceId = selected.id },
                "使" + selected.name + "独立？", selected.name + "将立即脱离" + country.name + "。门人另立传承后，疆域与后续历史将随之变化。"));
        }

        /// <summary>
        /// Builds a setNextPolicy command from the chosen action and, for directed actions, a
        /// target sect.
        /// </summary>
        void DrawCultivationSectPolicy(CountryData country)
        {
            // The stored index is clamped before use, so a stale value cannot read outside
            // InterventionActions.
            _cultSectPolicyIndex = Mathf.Clamp(_cultSectPolicyIndex, 0, InterventionActions.Length - 1);
            int oldPolicyIndex = _cultSectPolicyIndex;
            CultivationPicker("下月方针", ref _cultSectPolicyIndex,
                InterventionActions.Select((e, index) => new KeyValuePair<int, string>(index, CultivationSectPolicyLabel(e))));
            // Picking a different action clears the target, since target lists differ per action.
            if (_cultSectPolicyIndex != oldPolicyIndex) _cultSectPolicyTargetId = 0;
            string action = InterventionActions[_cultSectPolicyIndex];
            bool directed = CultivationSectPolicyNeedsTarget(action);
            CountryData[] targets = directed ? CultivationSectPolicyTargets(country, action) : Array.Empty<CountryData>();
            CountryData target = null;
            if (directed)
            {
                CultivationPicker(action == "PrepareForWar" ? "备战对象" : "目标宗门", ref _cultSectPolicyTargetId,
                    targets.Select(c => new KeyValuePair<int, string>(c.id, c.name)));
                target = targets.FirstOrDefault(c => c.id == _cultSectPolicyTargetId);
                // The target picker is still drawn when the list is empty, with an explanation
                // added below it.
                if (targets.Length == 0)
                    AtlasTextLayout.Label(action == "SeekPeace" ? "当前没有交战宗门。"
                        : action == "PrepareForWar" ? "没有可备战的非同盟邻宗。" : "没有符合条件的目标宗门。", _mutedStyle);
            }
            AtlasTextLayout.Label("下月执行一次；重新安排会替换待执行方针。", _mutedStyle);
            if (action == "OfferAlliance") AtlasTextLayout.Label("下月尝试结盟，结果仍取决于双方关系与结盟条件。", _mutedStyle);
            string targetSuffix = target == null ? "" : " · " + target.name;
            // Directed actions can be submitted only once a target is chosen. Undirected ones
            // always send target 0.
            DrawCultivationSectSubmit("安排下月" + CultivationSectPolicyLabel(action) + targetSuffix, !directed || target != null,
                () => { BridgeCommand command = new BridgeCommand { cmd = "setNextPolicy", countryId = country.id, action = action, targetCountryId = directed ? _cultSectPolicyTargetId : 0 };
                    // Only DeclareWar asks for confirmation. target is non-null here because the
                    // button is disabled for a directed action without one.
                    if (action == "DeclareWar") ConfirmCultivationSectCommand(command, "安排下月宣战？", country.name + "将在下月向" + target.name + "宣战。战争可能造成伤亡与领土变化。");
                    else SubmitCultivationSectCommand(command); });
        }

        /// <summary>
        /// Gives alliance and peace their own cultivation wording and defers every other action to
        /// ActionLabel.
        /// </summary>
        static string CultivationSectPolicyLabel(string action)
        {
            if (action == "OfferAlliance") return "尝试结盟";
            if (action == "SeekPeace") return "尝试求和";
            return ActionLabel(action);
        }

        /// <summary>
        /// Five actions need a target sect. All others act on the sect alone.
        /// </summary>
        static bool CultivationSectPolicyNeedsTarget(string action) =>
            action == "PrepareForWar" || action == "DiplomaticOutreach" || action == "OfferAlliance"
                || action == "DeclareWar" || action == "SeekPeace";

        /// <summary>
        /// Preparing for war targets non-allied adjacent sects. Declaring war removes allies from
        /// the shared target list. Other actions use the shared list unchanged.
        /// </summary>
        CountryData[] CultivationSectPolicyTargets(CountryData country, string action)
        {
            if (action == "PrepareForWar") return InterventionOtherCountries(country)
                .Where(c => !InterventionAllied(country, c) && InterventionAdjacent(country.id, c.id)).ToArray();
            if (action == "DeclareWar") return InterventionPolicyTargets(country, action)
                .Where(c => !InterventionAllied(country, c)).ToArray();
            return InterventionPolicyTargets(country, action);
        }

        /// <summary>
        /// Draws a full-width, word-wrapped accent button whose height grows to fit the label, and
        /// invokes submit on click.
        /// </summary>
        void DrawCultivationSectSubmit(string label, bool allowed, Action submit)
        {
            GUILayout.Space(10);
            bool oldEnabled = GUI.enabled;
            // Disabled unless the action is allowed, editing is permitted and no intervention
            // request is pending.
            GUI.enabled = oldEnabled && allowed && CultivationCanEdit && string.IsNullOrEmpty(_interventionRequestId);
            // The wrapped style is rebuilt only when the accent style instance changes, found by
            // reference comparison.
            if (!ReferenceEquals(_cultSectSubmitSource, _accentButtonStyle))
            {
                _cultSectSubmitSource = _accentButtonStyle;
                _cultSectSubmitStyle = new GUIStyle(_accentButtonStyle) { wordWrap = true };
            }
            // The label is measured at the drawer width less 40, with a minimum of 120. For
            // example, a 300-pixel drawer measures at 260.
            float cachedWidth = Mathf.Max(120f, AtlasDrawerRect.width - 40f);
            float buttonHeight = Mathf.Max(AtlasPrimaryControlHeight,
                _cultSectSubmitStyle.CalcHeight(new GUIContent(label), cachedWidth));
            if (AtlasTextLayout.Button(label, _cultSectSubmitStyle,
                GUILayout.MinWidth(0), GUILayout.ExpandWidth(true), GUILayout.Height(buttonHeight)))
                submit();
            GUI.enabled = oldEnabled;
        }

        /// <summary>
        /// Matches by reference, so only the exact command object stored for confirmation counts.
        /// </summary>
        bool IsCultivationSectConfirmation(BridgeCommand command) => command != null && ReferenceEquals(command, _cultSectConfirmationCommand);

        /// <summary>
        /// Validates the command first. An error goes to _cultFeedback and no dialog opens.
        /// Otherwise the command and its world are stored before the confirmation is shown.
        /// </summary>
        void ConfirmCultivationSectCommand(BridgeCommand command, string title, string detail)
        {
            string error = CultivationSectCommandError(command);
            if (error != null) { _cultFeedback = error; return; }
            _cultSectConfirmationCommand = command;
            _cultSectConfirmationWorldId = World.worldId;
            ConfirmIntervention(command, title, detail);
        }
    }
}
