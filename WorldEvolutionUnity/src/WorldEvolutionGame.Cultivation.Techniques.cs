/*
 * Draws the sect technique list for cultivation worlds as clickable rank cards, and runs a draft
 * editor that grants a new technique or edits an existing one. The draft is validated, sent as a
 * bridge command, and closed when the reply whose id matches the stored request arrives. Draft and
 * expansion state belongs to one sect in one world, and that pairing resets it whenever either
 * changes. When AtlasDeferWindowChange is set, window-changing actions are queued and replayed
 * later instead of running at once. Map-layer names, the spirit-energy legend ramp and
 * transparent-background map panel buttons share the same lazily built texture and style caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Derived card styles are cached and rebuilt only when one of the three base styles is a
        /// different instance, or when the name style has not been built yet.
        /// </summary>
        private void EnsureCultivationRankCardStyles()
        {
            // Reference comparison is enough here, because a theme change assigns new GUIStyle
            // instances rather than mutating the old ones.
            if (ReferenceEquals(_rankCardBodySource, _bodyStyle)
                && ReferenceEquals(_rankCardMutedSource, _mutedStyle)
                && ReferenceEquals(_rankCardButtonSource, _buttonStyle)
                && _rankCardNameStyle != null)
            {
                return;
            }
            _rankCardBodySource = _bodyStyle;
            _rankCardMutedSource = _mutedStyle;
            _rankCardButtonSource = _buttonStyle;
            // The 12-pixel left and right padding here is the 24 that CultivationRankCard adds to
            // fixedTextWidth.
            _rankCardLayoutStyle = new GUIStyle(GUIStyle.none) { padding = new RectOffset(12, 12, 7, 7), margin = new RectOffset(), richText = false, stretchWidth = true };
            _rankCardHitStyle = new GUIStyle(GUIStyle.none) { richText = false, padding = new RectOffset(), margin = new RectOffset() };
            _rankCardNameStyle = new GUIStyle(_bodyStyle) { richText = false, wordWrap = true, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset() };
            _rankCardRoleStyle = new GUIStyle(_mutedStyle) { richText = false, wordWrap = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset() };
            _rankCardRankStyle = new GUIStyle(_bodyStyle) { richText = false, wordWrap = false, alignment = TextAnchor.MiddleRight, clipping = TextClipping.Clip, padding = new RectOffset(), margin = new RectOffset() };
            // The affordance font is 65% of the body size, rounded, with a floor of 9. For
            // example, body 16 gives round(10.4)=10, while body 12 gives round(7.8)=8, which is
            // raised to 9.
            _rankCardAffordanceStyle = new GUIStyle(_rankCardRankStyle)
            {
                fontSize = Mathf.Max(9, Mathf.RoundToInt(_bodyStyle.fontSize * 0.65f))
            };
            // Only the role colour stays at this value. The name, rank and affordance colours are
            // overwritten with the palette ink on every card draw.
            AtlasUiArtwork.SetLabelTextColor(_rankCardRoleStyle, AtlasInk);
            AtlasUiArtwork.SetLabelTextColor(_rankCardAffordanceStyle, AtlasMuted);
        }

        /// <summary>
        /// Lays out one row with name, optional role, rank and affordance, and returns true when
        /// the row is clicked. Rectangles are reserved first, then the button paints the
        /// background, then the labels are drawn on top so they are not hidden by it.
        /// </summary>
        private bool CultivationRankCard(string name, string rank, string role, string affordance, CultivationCardPalette palette)
        {
            EnsureCultivationRankCardStyles();
            // Nulls become empty strings so that the Length checks and width measurements below
            // never see null.
            name = name ?? "";
            rank = rank ?? "";
            role = role ?? "";
            affordance = affordance ?? "";
            Color ink = palette.Ink;
            // Alpha is forced to 1 so the text is opaque even if the palette ink is translucent.
            ink.a = 1f;
            AtlasUiArtwork.SetLabelTextColor(_rankCardNameStyle, ink);
            AtlasUiArtwork.SetLabelTextColor(_rankCardRankStyle, ink);
            AtlasUiArtwork.SetLabelTextColor(_rankCardAffordanceStyle, ink);
            GUIContent nameContent = new GUIContent(name);
            GUIContent roleContent = new GUIContent(role);
            GUIContent rankContent = new GUIContent(rank);
            GUIContent affordanceContent = new GUIContent(affordance);
            // Widths are measured only for non-empty strings and rounded up. A width of zero means
            // the element and the gap before it are left out entirely.
            float roleWidth = string.IsNullOrEmpty(role) ? 0f : Mathf.Ceil(_rankCardRoleStyle.CalcSize(roleContent).x);
            float rankWidth = string.IsNullOrEmpty(rank) ? 0f : Mathf.Ceil(_rankCardRankStyle.CalcSize(rankContent).x);
            float affordanceWidth = string.IsNullOrEmpty(affordance) ? 0f : Mathf.Ceil(_rankCardAffordanceStyle.CalcSize(affordanceContent).x);
            float actualWidth = _atlasDirectoryAvailableWidth;
            // This is the space every part except the name needs: 24 for padding, plus each width,
            // plus 8 before rank, 8 before affordance and 6 before role. For example, role 40,
            // rank 30 and affordance 12 give 24+30+12+8+8+40+6=128.
            float fixedTextWidth = 24f
                + rankWidth + affordanceWidth
                + (rankWidth > 0f ? 8f : 0f) + (affordanceWidth > 0f ? 8f : 0f)
                + roleWidth + (roleWidth > 0f ? 6f : 0f);
            // The role drops below the name when the width left for the name is under three name
            // line heights. With the 128 above and a line height of 20, a width of 200 leaves 72
            // (no stacking), while a width of 180 leaves 52, which is under 60, so the role
            // stacks. An unknown width of 0 never stacks.
            bool stackRose = roleWidth > 0f && actualWidth > 0f
                && actualWidth - fixedTextWidth < Mathf.Max(1f, _rankCardNameStyle.lineHeight) * 3f;

            GUILayout.BeginHorizontal(_rankCardLayoutStyle, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true), GUILayout.MinHeight(38f));
            if (stackRose)
            {
                // The vertical group places the role label underneath the name.
                GUILayout.BeginVertical(GUIStyle.none, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            }
            // The name stretches only when stacked. In single-row mode the FlexibleSpace below
            // takes the spare width instead, which pushes rank and affordance to the right edge.
            Rect nameRect = GUILayoutUtility.GetRect(nameContent, _rankCardNameStyle, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(stackRose), GUILayout.ExpandHeight(true));
            Rect roleRect = new Rect();
            if (roleWidth > 0f)
            {
                if (!stackRose)
                {
                    GUILayout.Space(6f);
                }
                // The role keeps its measured width. It fills the row height only in single-row
                // mode, so that when stacked it sits under the name.
                roleRect = GUILayoutUtility.GetRect(roleContent, _rankCardRoleStyle, GUILayout.Width(roleWidth), GUILayout.ExpandHeight(!stackRose));
            }
            if (stackRose)
            {
                GUILayout.EndVertical();
            }
            else
            {
                GUILayout.FlexibleSpace();
            }
            Rect rankRect = new Rect();
            Rect affordanceRect = new Rect();
            if (rankWidth > 0f)
            {
                GUILayout.Space(8f);
                rankRect = GUILayoutUtility.GetRect(rankContent, _rankCardRankStyle, GUILayout.Width(rankWidth), GUILayout.ExpandHeight(true));
            }
            if (affordanceWidth > 0f)
            {
                GUILayout.Space(8f);
                affordanceRect = GUILayoutUtility.GetRect(affordanceContent, _rankCardAffordanceStyle, GUILayout.Width(affordanceWidth), GUILayout.ExpandHeight(true));
            }
            GUILayout.EndHorizontal();
            // After EndHorizontal, the last rect is the whole row, and it serves as the button's
            // hit area.
            Rect row = GUILayoutUtility.GetLastRect();
            Rect visual = row;
            // The tooltip joins the name with the role and rank, skipping either one when it is
            // empty.
            string tooltip = name + (role.Length > 0 ? " · " + role : "") + (rank.Length > 0 ? " · " + rank : "");
            // The button itself has no text and a bare style. The callback captures whichever rect
            // it is given into visual, because the label positions must follow the painted
            // background.
            bool chosen = AtlasText.Button(row, new GUIContent("", tooltip), _rankCardHitStyle, drawRect =>
            {
                visual = drawRect;
                Color oldColor = GUI.color;
                // The tint is 88% of the way from white to the palette wash, made opaque.
                Color wash = Color.Lerp(Color.white, palette.Wash, 0.88f);
                wash.a = 1f;
                Texture2D neutralButton = AtlasUiArtwork.NeutralButton;
                if (neutralButton != null)
                {
                    try
                    {
                        // The tint multiplies the existing GUI.color, and the finally block
                        // restores that colour even if drawing throws.
                        GUI.color = oldColor * wash;
                        AtlasUiArtwork.DrawSliced(drawRect, neutralButton, AtlasUiArtwork.BorderFor(neutralButton), 8f);
                    }
                    finally
                    {
                        GUI.color = oldColor;
                    }
                }
                else
                {
                    // A flat panel is used when the neutral button artwork is unavailable.
                    DrawPanel(drawRect, wash);
                }
                // A 3-pixel edge-colour strip runs down the left side, inset 1 from the left and 3
                // from the top and bottom. Its height is clamped at 0 for rows shorter than 6
                // pixels.
                DrawPanel(new Rect(drawRect.x + 1f, drawRect.y + 3f, 3f, Mathf.Max(0f, drawRect.height - 6f)), palette.Edge);
            });
            // Every reserved rect is moved by the offset between the painted rect and the layout
            // rect, so the labels stay aligned with the background.
            Vector2 shift = visual.position - row.position;
            nameRect.position += shift;
            roleRect.position += shift;
            rankRect.position += shift;
            affordanceRect.position += shift;
            AtlasText.Label(nameRect, nameContent, _rankCardNameStyle);
            if (roleWidth > 0f)
            {
                AtlasText.Label(roleRect, roleContent, _rankCardRoleStyle);
            }
            if (rankWidth > 0f)
            {
                AtlasText.Label(rankRect, rankContent, _rankCardRankStyle);
            }
            if (affordanceWidth > 0f)
            {
                AtlasText.Label(affordanceRect, affordanceContent, _rankCardAffordanceStyle);
            }
            return chosen;
        }

        /// <summary>
        /// Picks the highest-grade technique, breaking ties by the lowest id. For example, entries
        /// with grade 3/id 7, grade 3/id 2 and grade 1/id 4 give id 2. It returns null for a null
        /// sect, an id of zero or below, or no non-null techniques.
        /// </summary>
        private static SectTechniqueData CultivationPrimaryTechnique(CountryData sect)
        {
            if (sect == null || sect.id <= 0)
            {
                return null;
            }
            IEnumerable<SectTechniqueData> entries = (sect == null ? new SectTechniqueData[0] : sect.techniques) ?? new SectTechniqueData[0];
            return entries.Where(technique => technique != null)
                .OrderByDescending(technique => technique.grade).ThenBy(technique => technique.id)
                .FirstOrDefault();
        }

        /// <summary>
        /// Shows either the draft editor or the list of technique cards, which carries the grant
        /// and edit buttons, one expandable detail block and the history entries.
        /// </summary>
        private void DrawCultivationSectTechniques(CountryData sect)
        {
            if (sect == null || World == null)
            {
                return;
            }
            // Running the context check first means a draft begun for another sect or world is
            // dropped before the editor decides whether to show.
            EnsureCultivationTechniqueContext(sect);
            if (_techniqueEditing)
            {
                DrawCultivationTechniqueEditor(sect);
                return;
            }
            // The grant button appears only when _tab is not 2 and the sect is alive. It is
            // disabled while a cultivation or intervention request is pending.
            if (_tab != 2 && sect.isAlive)
            {
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && string.IsNullOrEmpty(_cultRequest) && string.IsNullOrEmpty(_interventionRequestId);
                if (AtlasTextLayout.Button("赐予功法", _accentButtonStyle, GUILayout.Height(AtlasControlHeight)))
                {
                    BeginCultivationTechniqueDraft(sect, null);
                }
                // The caller's GUI.enabled value is put back so that later controls are not
                // disabled as well.
                GUI.enabled = enabled;
                GUILayout.Space(8f);
            }
            if (!string.IsNullOrEmpty(_techniqueFeedback))
            {
                AtlasTextLayout.Label(_techniqueFeedback, _bodyStyle);
            }
            // This filter and order match CultivationPrimaryTechnique, so the primary technique is
            // the first card in the list.
            SectTechniqueData[] techniques = (sect.techniques ?? new SectTechniqueData[0]).Where(technique => technique != null).OrderByDescending(technique => technique.grade).ThenBy(technique => technique.id).ToArray();
            if (techniques.Length == 0)
            {
                AtlasTextLayout.Label("本宗尚未收藏功法。", _mutedStyle);
                return;
            }
            SectTechniqueData primary = CultivationPrimaryTechnique(sect);
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(techniques.Length + " 部功法", _bodyStyle, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true));
            // The multiplier shows at most two decimals, so for example 1.5 prints as "1.5" and 2
            // prints as "2".
            AtlasTextLayout.Label(new GUIContent("全宗修炼 ×" + SectTechniqueCatalog.GrowthMultiplier(primary.grade).ToString("0.##"), "全宗修炼倍率由当前主修功法决定。"), _mutedStyle, GUILayout.MinWidth(0f));
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            // The expanded id is read once so that a click during this loop does not change which
            // card expands partway through the frame.
            int expandedId = _techniqueHistoryId;
            foreach (SectTechniqueData technique in techniques)
            {
                bool expanded = expandedId == technique.id;
                if (CultivationTechniqueButton(technique, technique.id == primary.id, expanded))
                {
                    // Clicking the open card collapses it (0), and clicking any other card opens
                    // that one, so at most one card is expanded.
                    _techniqueHistoryId = expanded ? 0 : technique.id;
                }
                if (expanded)
                {
                    if (!string.IsNullOrWhiteSpace(technique.description))
                    {
                        AtlasTextLayout.Label(technique.description, _bodyStyle);
                    }
                    AtlasTextLayout.Label(CultivationTechniqueProvenance(technique), _mutedStyle);
                    // The edit button follows the same _tab, alive and pending-request rules as
                    // the grant button.
                    if (_tab != 2 && sect.isAlive)
                    {
                        bool enabled = GUI.enabled;
                        GUI.enabled = enabled && string.IsNullOrEmpty(_cultRequest) && string.IsNullOrEmpty(_interventionRequestId);
                        if (AtlasTextLayout.Button("编辑功法", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                        {
                            BeginCultivationTechniqueDraft(sect, technique);
                        }
                        GUI.enabled = enabled;
                    }
                    // A null history counts as empty, and blank entries are skipped.
                    foreach (string entry in technique.history ?? new string[0])
                    {
                        if (!string.IsNullOrWhiteSpace(entry))
                        {
                            AtlasTextLayout.Label(entry, _bodyStyle);
                        }
                    }
                }
                GUILayout.Space(6f);
            }
        }

        /// <summary>
        /// The context key is the sect id plus the world id. A change in either clears the
        /// expansion, the draft fields, the editing flag and any feedback.
        /// </summary>
        private void EnsureCultivationTechniqueContext(CountryData sect)
        {
            if (_techniqueSectId != sect.id || _techniqueWorldId != World.worldId)
            {
                _techniqueSectId = sect.id;
                _techniqueWorldId = World.worldId;
                _techniqueHistoryId = 0;
                _techniqueEditing = false;
                _techniqueDraftId = _techniqueGrade = 0;
                _techniqueName = _techniqueDescription = "";
                _techniqueFeedback = null;
            }
        }

        /// <summary>
        /// A null technique starts a new grant with blank fields, and a non-null one loads it for
        /// editing. In deferred mode the call is queued and replayed only if the world and the
        /// selected country are still the same.
        /// </summary>
        private void BeginCultivationTechniqueDraft(CountryData sect, SectTechniqueData technique)
        {
            if (AtlasDeferWindowChange)
            {
                string worldId = World?.worldId;
                _atlasWindowActions.Enqueue(() =>
                {
                    if (World?.worldId == worldId && SelectedCountry()?.id == sect?.id)
                    {
                        BeginCultivationTechniqueDraft(sect, technique);
                    }
                });
                return;
            }
            // The draft starts only for a living sect in a cultivation world, with _tab not 2 and
            // no cultivation or intervention request pending.
            if (World == null || !World.isCultivation || sect == null || !sect.isAlive || _tab == 2 || !string.IsNullOrEmpty(_cultRequest) || !string.IsNullOrEmpty(_interventionRequestId))
            {
                return;
            }
            // A technique being edited must still be in the sect's list under the same id.
            if (technique != null && !(sect.techniques ?? new SectTechniqueData[0]).Any(entry => entry != null && entry.id == technique.id))
            {
                return;
            }
            EnsureCultivationTechniqueContext(sect);
            // A new grant gets draft id 0, and the submit path uses that value to choose between
            // grant and edit.
            _techniqueDraftId = technique?.id ?? 0;
            _techniqueName = technique?.name ?? "";
            _techniqueDescription = technique?.description ?? "";
            _techniqueGrade = technique == null ? 0 : technique.grade;
            _techniqueEditing = true;
            _techniqueFeedback = null;
            // Resetting the drawer scroll and clearing keyboard focus means the editor opens at
            // the top and no text field carries focus over from before.
            _atlasDrawerScroll = Vector2.zero;
            GUI.FocusControl(null);
            RequestCultivationPause();
        }

        /// <summary>
        /// Returns the first problem found as a message, or null when the draft can be sent. The
        /// checks run in order: context, tab, the technique still existing, name, grade, then
        /// description.
        /// </summary>
        private string CultivationTechniqueDraftError(CountryData sect)
        {
            if (World == null || !World.isCultivation || sect == null || !sect.isAlive || _techniqueSectId != sect.id || _techniqueWorldId != World.worldId)
            {
                return "所选宗门已变化，请重新打开功法。";
            }
            if (_tab == 2)
            {
                return "请先返回现在，再编辑功法。";
            }
            if (_techniqueDraftId > 0 && !(sect.techniques ?? new SectTechniqueData[0]).Any(entry => entry != null && entry.id == _techniqueDraftId))
            {
                return "这部功法已不在本宗，请重新选择。";
            }
            // Lengths are measured after trimming, so a name of only spaces fails as empty. The
            // limits of 80 and 500 are counted in string characters.
            string name = (_techniqueName ?? "").Trim();
            string description = (_techniqueDescription ?? "").Trim();
            if (name.Length == 0)
            {
                return "请输入功法名称。";
            }
            if (name.Length > 80)
            {
                return "功法名称不能超过80字。";
            }
            if (!SectTechniqueCatalog.IsValid(_techniqueGrade))
            {
                return "请选择有效的功法品级。";
            }
            if (description.Length == 0)
            {
                return "请输入功法简介。";
            }
            if (description.Length > 500)
            {
                return "功法简介不能超过500字。";
            }
            return null;
        }

        /// <summary>
        /// Cancelling is queued in deferred mode and ignored while a submission is still pending,
        /// so the editor stays open until the reply arrives.
        /// </summary>
        private void CancelCultivationTechniqueDraft()
        {
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(CancelCultivationTechniqueDraft);
                return;
            }
            if (!string.IsNullOrEmpty(_techniqueRequest))
            {
                return;
            }
            _techniqueEditing = false;
            _techniqueFeedback = null;
            GUI.FocusControl(null);
        }

        /// <summary>
        /// Draft id 0 maps to grantTechnique and any other id to editTechnique. The name and
        /// description are trimmed here just as they are in validation.
        /// </summary>
        private BridgeCommand CultivationTechniqueDraftCommand(CountryData sect)
        {
            return new BridgeCommand { cmd = "cultivation", action = _techniqueDraftId == 0 ? "grantTechnique" : "editTechnique", countryId = sect.id, techniqueId = _techniqueDraftId, name = (_techniqueName ?? "").Trim(), grade = _techniqueGrade, description = (_techniqueDescription ?? "").Trim() };
        }

        /// <summary>
        /// Before sending, the draft is validated again and CultivationCanEdit is checked. The
        /// shared request id and feedback are copied right after CultivationSubmit, so the
        /// technique reply can be matched by that id.
        /// </summary>
        private void SubmitCultivationTechnique(CountryData sect)
        {
            if (!_techniqueEditing || CultivationTechniqueDraftError(sect) != null || !CultivationCanEdit)
            {
                return;
            }
            // The return pane and world are recorded before the submit so that the shared
            // cultivation flow can route back to the country pane.
            _cultReturnPane = AtlasPane.Country;
            _cultReturnWorldId = World.worldId;
            CultivationSubmit(CultivationTechniqueDraftCommand(sect));
            _techniqueRequest = _cultRequest;
            // The world and sect at submit time are stored so that a reply arriving after the
            // selection changed does not touch another sect's draft.
            _techniqueSubmittedWorldId = World.worldId;
            _techniqueSubmittedSectId = sect.id;
            _techniqueFeedback = _cultFeedback;
        }

        /// <summary>
        /// Returns true whenever the reply id matches, which consumes the reply even if the context
        /// has since changed. Feedback and closing the editor are applied only when the world and
        /// sect still match the submission.
        /// </summary>
        private bool HandleCultivationTechniqueReply(BridgeReply reply)
        {
            if (reply == null || string.IsNullOrEmpty(_techniqueRequest) || reply.id != _techniqueRequest)
            {
                return false;
            }
            _techniqueRequest = null;
            if (World?.worldId == _techniqueSubmittedWorldId && _techniqueWorldId == _techniqueSubmittedWorldId && _techniqueSectId == _techniqueSubmittedSectId)
            {
                _techniqueFeedback = _cultFeedback;
                if (reply.ok)
                {
                    _techniqueEditing = false;
                    // On success the edited technique opens in the list. A new grant has draft id
                    // 0, so no card is expanded.
                    _techniqueHistoryId = _techniqueDraftId;
                }
            }
            return true;
        }

        /// <summary>
        /// Each frame this requests the pause, draws the fields and grade row, shows a single
        /// status line and gates the save button. The old values are kept so that any edit clears
        /// stale feedback.
        /// </summary>
        private void DrawCultivationTechniqueEditor(CountryData sect)
        {
            RequestCultivationPause();
            bool pending = !string.IsNullOrEmpty(_techniqueRequest);
            bool enabled = GUI.enabled;
            string oldName = _techniqueName;
            string oldDescription = _techniqueDescription;
            int oldGrade = _techniqueGrade;
            AtlasTextLayout.Label(_techniqueDraftId == 0 ? "赐予功法" : "编辑功法", _headingStyle);
            // All inputs are locked while a submission is pending.
            GUI.enabled = enabled && !pending;
            AtlasTextLayout.Label("名称", _mutedStyle);
            _techniqueName = GUILayout.TextField(_techniqueName, _inputStyle, GUILayout.Height(AtlasControlHeight));
            GUILayout.Space(8f);
            AtlasTextLayout.Label("品级", _mutedStyle);
            GUILayout.BeginHorizontal();
            // The grade range includes MaxGrade itself, so there are MaxGrade+1 buttons.
            for (int grade = 0; grade <= SectTechniqueCatalog.MaxGrade; grade++)
            {
                bool selected = grade == _techniqueGrade;
                if (AtlasTextLayout.Button(SectTechniqueCatalog.GradeName(grade), selected ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true), GUILayout.Height(AtlasControlHeight)))
                {
                    _techniqueGrade = grade;
                }
            }
            GUILayout.EndHorizontal();
            AtlasTextLayout.Label("修炼倍率 ×" + SectTechniqueCatalog.GrowthMultiplier(_techniqueGrade).ToString("0.##"), _mutedStyle);
            GUILayout.Space(8f);
            AtlasTextLayout.Label("简介", _mutedStyle);
            // The word-wrapping description style is rebuilt only when the input style instance
            // changes.
            if (!ReferenceEquals(_techniqueTextSource, _inputStyle))
            {
                _techniqueTextSource = _inputStyle;
                _techniqueTextStyle = new GUIStyle(_inputStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft, richText = false };
            }
            _techniqueDescription = GUILayout.TextArea(_techniqueDescription, _techniqueTextStyle, GUILayout.Height(110f));
            if (_techniqueName != oldName || _techniqueDescription != oldDescription || _techniqueGrade != oldGrade)
            {
                _techniqueFeedback = null;
            }
            GUI.enabled = enabled;
            GUILayout.Space(8f);
            string error = CultivationTechniqueDraftError(sect);
            // The status line takes the first that applies: saving while pending, then any
            // feedback, then the validation error, then a service-not-ready note, then a busy
            // snapshot, then an unpaused world, and otherwise empty.
            string status = pending ? "正在保存…" : string.IsNullOrEmpty(_techniqueFeedback) ? error ?? (!CultivationServiceReady ? "模拟服务未连接，草稿已保留。" : _snapshot != null && _snapshot.busy ? "正在结算，暂停后可保存。" : !World.isPaused ? "等待暂停后保存。" : null) : _techniqueFeedback;
            AtlasTextLayout.Label(status ?? "", _mutedStyle, GUILayout.Height(42f));
            GUILayout.BeginHorizontal();
            GUI.enabled = enabled && !pending;
            if (AtlasTextLayout.Button("取消", _buttonStyle, GUILayout.Height(AtlasControlHeight))) CancelCultivationTechniqueDraft();
            // Save needs no pending request, a valid draft and CultivationCanEdit. Cancel needs
            // only the first of these.
            GUI.enabled = enabled && !pending && error == null && CultivationCanEdit;
            if (AtlasTextLayout.Button(_techniqueDraftId == 0 ? "赐予本宗" : "保存修改", _accentButtonStyle, GUILayout.Height(AtlasControlHeight))) SubmitCultivationTechnique(sect);
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The grade name fills the rank slot, the primary marker fills the role slot, the arrow
        /// shows whether the card is expanded, and the palette comes from the grade.
        /// </summary>
        private bool CultivationTechniqueButton(SectTechniqueData technique, bool primary, bool expanded)
        {
            return CultivationRankCard(technique.name, SectTechniqueCatalog.GradeName(technique.grade), primary ? "主修" : "", expanded ? "▲" : "▼", TechniqueCardPalette(technique.grade));
        }

        /// <summary>
        /// The text starts from the source, or a default when the source is blank. The original
        /// sect is appended only if it is not already in that text, followed by the author and the
        /// improvement count when present.
        /// </summary>
        private static string CultivationTechniqueProvenance(SectTechniqueData technique)
        {
            string provenance = string.IsNullOrWhiteSpace(technique.source) ? "宗门传承" : technique.source;
            if (!string.IsNullOrWhiteSpace(technique.originalSectName) && !provenance.Contains(technique.originalSectName))
            {
                provenance += " · 源自" + technique.originalSectName;
            }
            if (!string.IsNullOrWhiteSpace(technique.authorName))
            {
                provenance += " · " + technique.authorName + "所创";
            }
            if (technique.improvementCount > 0)
            {
                provenance += " · 推演升品 " + technique.improvementCount + " 次";
            }
            return provenance;
        }

        /// <summary>
        /// Cultivation layer names are used only for a cultivation world when _tab is not 2, and
        /// the standard layer names are used in every other case.
        /// </summary>
        private string[] MapLayerNames(WorldData world)
        {
            return world != null && world.isCultivation && _tab != 2 ? CultivationMapLayers : StandardMapLayers;
        }

        /// <summary>
        /// The legend draws only on Repaint events, for _mapLayer 3 on a cultivation map world when
        /// _tab is not 2.
        /// </summary>
        private void DrawSpiritEnergyLegend(Rect rect)
        {
            if (_mapLayer != 3 || _tab == 2 || MapWorld == null || !MapWorld.isCultivation
                || _map == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (_spiritLegendRamp == null)
            {
                // A 256×1 linear ramp texture is built once. HideAndDontSave keeps it out of the
                // scene and out of unloading.
                _spiritLegendRamp = new Texture2D(256, 1, TextureFormat.RGBA32, false, true)
                {
                    name = "Spiritual concentration legend",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                Color[] colors = new Color[256];
                for (int index = 0; index < colors.Length; index++)
                {
                    // The sample position is index/255, so the first texel is 0 and the last is
                    // exactly 1.
                    colors[index] = MapSpiritEnergy.ColorAt(index / 255f);
                }
                _spiritLegendRamp.SetPixels(colors);
                _spiritLegendRamp.Apply(false, false);
            }
            // The end-label styles are rebuilt when the muted style's font changes.
            if (_spiritLegendLeft == null || _spiritLegendLeft.font != _mutedStyle.font)
            {
                _spiritLegendLeft = new GUIStyle(_mutedStyle) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
                _spiritLegendRight = new GUIStyle(_spiritLegendLeft) { alignment = TextAnchor.MiddleRight };
            }
            DrawAtlasSurface(rect);
            MapGeneratedIcons.Draw(new Rect(rect.x + AtlasWindowGap, rect.y + 4f, 24f, 24f), MapGeneratedIcon.SpiritVein, 1f);
            AtlasText.Label(new Rect(rect.x + 42f, rect.y + 4f, rect.width - 54f, 24f), "灵气浓度", _bodyStyle);
            // The ramp sits inset by AtlasWindowGap on the left, is 24 narrower than the legend,
            // and is AtlasWindowGap tall.
            GUI.DrawTexture(new Rect(rect.x + AtlasWindowGap, rect.y + 31f, rect.width - 24f, AtlasWindowGap), _spiritLegendRamp);
            AtlasText.Label(new Rect(rect.x + AtlasWindowGap, rect.y + 45f, 104f, 22f), "稀薄 · 0", _spiritLegendLeft);
            AtlasText.Label(new Rect(rect.xMax - 116f, rect.y + 45f, 104f, 22f), "100 · 浓郁", _spiritLegendRight);
        }

        /// <summary>
        /// Copies the source style with every state background replaced by a shared 1×1 transparent
        /// texture, and with border and overflow zeroed. The control keeps its text and metrics
        /// while the callback paints its artwork.
        /// </summary>
        private GUIStyle AtlasClearControlBackground(GUIStyle source)
        {
            if (_atlasMapPanelClearTexture == null)
            {
                _atlasMapPanelClearTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    name = "Atlas transparent control",
                    hideFlags = HideFlags.HideAndDontSave
                };
                _atlasMapPanelClearTexture.SetPixel(0, 0, Color.clear);
                // The second Apply argument makes the texture non-readable after upload, since it
                // is never read back.
                _atlasMapPanelClearTexture.Apply(false, true);
            }
            GUIStyle style = new GUIStyle(source);
            style.border = new RectOffset();
            style.overflow = new RectOffset();
            foreach (GUIStyleState state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused })
            {
                state.background = _atlasMapPanelClearTexture;
            }
            return style;
        }

        /// <summary>
        /// Both the normal and the selected clear styles are rebuilt whenever the navigation button
        /// style instance changes.
        /// </summary>
        private bool DrawAtlasMapPanelButton(Rect rect, GUIContent content, bool selected = false)
        {
            if (!ReferenceEquals(_atlasMapPanelControlSource, _atlasNavigationButton))
            {
                _atlasMapPanelControlSource = _atlasNavigationButton;
                _atlasMapPanelControl = AtlasClearControlBackground(_atlasNavigationButton);
                _atlasMapPanelSelectedControl = AtlasClearControlBackground(_atlasNavigationAccent);
            }
            return AtlasText.Button(rect, content, selected ? _atlasMapPanelSelectedControl : _atlasMapPanelControl, drawRect =>
            {
                Color oldColor = GUI.color;
                try
                {
                    // The artwork is drawn at 94% alpha, and that is halved again when GUI is
                    // disabled.
                    GUI.color = oldColor * new Color(1f, 1f, 1f, 0.94f * (GUI.enabled ? 1f : 0.5f));
                    Texture2D artwork = selected ? AtlasUiArtwork.SelectedTab : AtlasUiArtwork.NeutralButton;
                    AtlasUiArtwork.DrawSliced(drawRect, artwork, AtlasUiArtwork.BorderFor(artwork), 13f);
                }
                finally
                {
                    GUI.color = oldColor;
                }
            });
        }

        private bool DrawAtlasMapPanelOption(string text, bool selected)
        {
            // Reserves a full-width, 34-pixel row measured with the option style, then draws it as
            // a panel button.
            Rect rect = GUILayoutUtility.GetRect(new GUIContent(text), _atlasMapDisplayOption, GUILayout.Height(34f), GUILayout.ExpandWidth(true));
            return DrawAtlasMapPanelButton(rect, new GUIContent(text), selected);
        }
    }
}
