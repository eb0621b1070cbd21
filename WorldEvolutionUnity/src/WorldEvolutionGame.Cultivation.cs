/*
 * Builds the shared IMGUI styles, shuts down host, bridge and map resources when the app quits,
 * and drives the cultivation intervention panel. The panel opens from whatever the atlas currently
 * has selected and records the target person, region and sect in _cult* fields. Edits are allowed
 * only while the world is paused and no request is pending. Submissions go out as bridge commands
 * whose request id is kept in _cultRequest until the matching reply clears it. Person dossiers
 * also keep a per-world list of followed cultivators in PlayerPrefs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        #region Styles

        /// <summary>
        /// Reads GUI.skin, which Unity only allows inside OnGUI, so this must run from the GUI
        /// pass. _stylesReady is set only after every style and CreateAtlasSkin are done, so an
        /// exception partway through leaves it false.
        /// </summary>
        private void CreateStyles()
        {
            // Runs before any style below reads _font or _mapFont.
            InitializeAtlasFonts();
            _white = Solid(Color.white);
            _panel = AtlasUiArtwork.PanelBody;
            _input = AtlasUiArtwork.InputField;

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = _mapFont,
                fontSize = 20,
                fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft
            };
            // The colour must be set before _headingStyle copies this style, because the GUIStyle
            // copy constructor takes the state colours as they are at that moment.
            AtlasUiArtwork.SetLabelTextColor(_titleStyle, AtlasInk);

            // Inherits the font and the AtlasInk colour from the title style and changes only size
            // and wrapping.
            _headingStyle = new GUIStyle(_titleStyle)
            {
                fontSize = AtlasHeadingFontSize,
                wordWrap = true
            };

            _bodyStyle = new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = 16,
                fontStyle = FontStyle.Normal,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 2, 2)
            };
            AtlasUiArtwork.SetLabelTextColor(_bodyStyle, AtlasInk);

            // Copies the body style's font, wrapping and margins, then replaces its text colour
            // with AtlasMuted.
            _mutedStyle = new GUIStyle(_bodyStyle)
            {
                fontSize = AtlasMutedFontSize
            };
            AtlasUiArtwork.SetLabelTextColor(_mutedStyle, AtlasMuted);

            _atlasLayerToggleStyle = new GUIStyle(GUI.skin.toggle)
            {
                font = _font,
                fontSize = 16
            };
            AtlasUiArtwork.BindToggle(_atlasLayerToggleStyle, AtlasInk, Accent);

            _inputStyle = new GUIStyle(GUI.skin.textField)
            {
                font = _font,
                fontSize = 16,
                padding = new RectOffset(6, 6, 2, 2)
            };
            AtlasUiArtwork.BindInput(_inputStyle, AtlasInk);

            _textAreaStyle = new GUIStyle(GUI.skin.textArea)
            {
                font = _font,
                fontSize = 16,
                wordWrap = true,
                padding = new RectOffset(9, 9, 7, 7)
            };
            AtlasUiArtwork.BindInput(_textAreaStyle, AtlasInk);

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                font = _font,
                fontSize = 16,
                fontStyle = FontStyle.Normal,
                wordWrap = false,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(6, 6, 2, 2),
                margin = new RectOffset(2, 2, 2, 2),
                clipping = TextClipping.Clip
            };
            AtlasUiArtwork.BindButton(_buttonStyle, false, AtlasInk, Accent);

            // Copied after BindButton has run on _buttonStyle, then rebound as the accent variant
            // with white text, so it must stay below that call.
            _accentButtonStyle = new GUIStyle(_buttonStyle)
            {
                font = _mapFont,
                fontStyle = FontStyle.Normal
            };
            AtlasUiArtwork.BindButton(_accentButtonStyle, true, Color.white, Color.white);

            // Same base as the accent button but bound to the selected look, for the currently
            // chosen atlas entry.
            _atlasSelectedButtonStyle = new GUIStyle(_buttonStyle);
            AtlasUiArtwork.BindSelected(_atlasSelectedButtonStyle, AtlasInk, Accent);

            // Map and city labels copy the body style's colour but never wrap and clip instead, so
            // a long name is cut at its rect rather than growing a second line.
            _mapLabelStyle = new GUIStyle(_bodyStyle)
            {
                font = MapNameFont, fontSize = 34, fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(2, 2, 1, 1)
            };
            _cityLabelStyle = new GUIStyle(_bodyStyle)
            {
                font = _mapFont, fontSize = 23, fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(2, 2, 1, 1)
            };

            CreateAtlasSkin();
            _stylesReady = true;
        }

        /// <summary>
        /// Makes a 1×1 RGBA texture with no mipmaps. Apply uploads the pixel, because SetPixel
        /// alone only changes the CPU copy. The caller owns the returned texture.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        #endregion

        #region Lifecycle and skin

        /// <summary>
        /// Can be reached both from Application.quitting and from direct calls. The flag is set
        /// before any work, so a second or re-entrant call returns at once and nothing is disposed
        /// twice.
        /// </summary>
        private void ShutdownApplicationServices()
        {
            if (_applicationServicesShutdown)
            {
                return;
            }

            _applicationServicesShutdown = true;
            // The host is told to exit only outside wallpaper mode and over a live connection.
            // This has to happen here, before _desktop is disposed further down.
            if (!_wallpaperMode && _desktop != null && _desktop.Connected)
            {
                try
                {
                    _desktop.SendCommand("exitHost");
                }
                catch (System.Exception error)
                {
                    // A failed notification is only logged, by exception type name, so the rest of
                    // the shutdown still runs.
                    Debug.LogWarning("桌面宿主退出通知失败：" + error.GetType().Name);
                }
            }
            StopWallpaperPublication();
            ReleaseAtlasMusic();
            // Unsubscribes so the quitting event no longer calls back into this component.
            Application.quitting -= ShutdownApplicationServices;
            CancelAtlasMapEntry();
            ReleaseAtlasMapEntryMotion();
            // Each connection is disposed and then nulled, so later code sees it as absent rather
            // than disposed.
            if (_bridge != null)
            {
                _bridge.Dispose();
                _bridge = null;
            }
            if (_desktop != null)
            {
                _desktop.Dispose();
                _desktop = null;
            }
            MapVisualRenderer.Release();
            MapMilitaryOverlay.Release();
            ReleaseNativeMapPreview();
            ReleaseAtlasMapEditImages();
            if (_spiritLegendRamp != null)
            {
                Destroy(_spiritLegendRamp);
            }
        }

        #endregion

        #region Cultivation tool panel

        /// <summary>
        /// Turns the numeric realm into its display name through the shared catalog.
        /// </summary>
        private static string CultivationRealm(FieldArmyData person) =>
            WorldEvolution.Shared.CultivationRealmCatalog.Name(person.realm);

        /// <summary>
        /// Reloads the follow set lazily whenever the world id differs from the cached one. The
        /// stored value is a comma-separated id list under "Cultivation.Follows.&lt;worldId&gt;",
        /// and parts that don't parse are skipped. For example "12,,7" loads {12, 7}, and an empty
        /// string loads nothing.
        /// </summary>
        private bool CultivationFollows(int id)
        {
            if (World == null) return false;
            if (_cultFollowWorldId != World.worldId)
            {
                _cultFollowWorldId = World.worldId;
                _cultFollowedPeople.Clear();
                foreach (string part in PlayerPrefs
                    .GetString("Cultivation.Follows." + World.worldId, "").Split(','))
                {
                    if (int.TryParse(part, out int followed)) _cultFollowedPeople.Add(followed);
                }
            }
            return _cultFollowedPeople.Contains(id);
        }

        /// <summary>
        /// Gates every cultivation edit. It requires that the tab is not 2, the world is paused,
        /// the snapshot is not busy, the service is ready, and neither a cultivation nor a general
        /// intervention request is pending, so only one request can be in flight.
        /// </summary>
        private bool CultivationCanEdit =>
            _tab != 2 && World != null && World.isPaused &&
            _snapshot != null && !_snapshot.busy &&
            CultivationServiceReady &&
            string.IsNullOrEmpty(_cultRequest) &&
            string.IsNullOrEmpty(_interventionRequestId);

        /// <summary>
        /// Replies are matched to the pending id; any other reply is ignored and leaves the pending
        /// request in place. Clearing _cultRequest first re-enables editing. Feedback uses a
        /// non-blank snapshot status on success, otherwise a default text, and on failure the
        /// reply's error or a fallback.
        /// </summary>
        private void HandleCultivationReply(BridgeReply reply)
        {
            if (reply == null || string.IsNullOrEmpty(_cultRequest) ||
                reply.id != _cultRequest) return;
            _cultRequest = null;
            _cultFeedback = reply.ok ? (!string.IsNullOrWhiteSpace(reply.snapshot?.status)
                ? reply.snapshot.status : "已生效") : (reply.error ?? "操作失败");
            if (reply.ok) {
                RememberCultivationInterventionResult(reply);
            }
            // The technique handler can consume the reply, in which case the treasure and
            // close-window steps below are skipped.
            if (HandleCultivationTechniqueReply(reply)) return;
            if (_cultTreasureSubmitting) {
                if (reply.ok) _cultTreasureEditing = false;
                _cultTreasureSubmitting = false;
            }
            // The window closes on success only when it was opened from another pane
            // (_cultReturnPane not None).
            if (reply.ok && IsAtlasWindowOpen(AtlasPane.Cultivation) && _cultReturnPane != AtlasPane.None)
                CloseAtlasWindow(AtlasPane.Cultivation);
        }

        /// <summary>
        /// Does nothing while editing is blocked. It fills in the default cmd on the caller's
        /// command object. SendCultivationToolCommand yields a request id, or an empty one when
        /// sending fails. Only a sent command is remembered, and the feedback text says which case
        /// happened.
        /// </summary>
        private void CultivationSubmit(BridgeCommand command)
        {
            if (!CultivationCanEdit) return;
            if (string.IsNullOrEmpty(command.cmd)) command.cmd = "cultivation";
            _cultRequest = SendCultivationToolCommand(command);
            if (!string.IsNullOrEmpty(_cultRequest)) {
                RememberCultivationSubmission(command);
            }
            _cultFeedback = string.IsNullOrEmpty(_cultRequest) ? "未能发送操作，请检查模拟服务。" : "正在提交…";
        }

        /// <summary>
        /// Saves and restores GUI.enabled, so a button inside an already disabled block stays
        /// disabled. The action runs at once during this GUI pass.
        /// </summary>
        private void CultivationButton(string text, System.Action action)
        {
            var wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && CultivationCanEdit;
            if (AtlasTextLayout.Button(text, _buttonStyle, GUILayout.Height(AtlasControlHeight))) action();
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Materializes the entries once per draw. An empty list shows a placeholder and leaves
        /// selected unchanged. _cultPicker holds the label of the one open picker, so opening
        /// another closes this one, and two pickers with the same label would share that state.
        /// </summary>
        private void CultivationPicker(string label, ref int selected,
            IEnumerable<KeyValuePair<int, string>> entries)
        {
            var list = entries.ToArray();
            if (list.Length == 0) { AtlasTextLayout.Label(label + "：暂无", _mutedStyle); return; }
            // Copied because lambdas cannot capture a ref parameter.
            var selectedId = selected;
            // Snaps a stale selection to the first entry. With selected 5 and keys {3, 8},
            // selected becomes 3 and is written back through the ref.
            if (!list.Any(p => p.Key == selectedId)) selected = list[0].Key;
            selectedId = selected;
            var name = list.First(p => p.Key == selectedId).Value;
            // The header toggles this picker open or closed and clears the search and scroll each
            // time.
            if (CultivationDetailButton(label + " · " + name + "  ▼")) {
                _cultPicker = _cultPicker == label ? null : label; _cultSearch = "";
                _cultPickerScroll = Vector2.zero;
            }
            if (_cultPicker != label) return;
            _cultSearch = GUILayout.TextField(_cultSearch, _inputStyle);
            _cultPickerScroll = GUILayout.BeginScrollView(_cultPickerScroll, GUILayout.Height(140));
            // An option matches if the search is empty, its name contains the search text ignoring
            // case, or its id equals the text exactly, so typing "8" finds id 8 as well as names
            // containing "8".
            foreach (var option in list.Where(p => string.IsNullOrEmpty(_cultSearch) ||
                p.Value.IndexOf(_cultSearch, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.Key.ToString() == _cultSearch))
            {
                if (CultivationDetailButton(option.Value)) { selected = option.Key; _cultPicker = null; }
            }
            GUILayout.EndScrollView();
        }

        // Tool forms may contain Chinese descriptions. Keep controls sized from
        // their content and wrap inside the fixed drawer instead of clipping
        // with ellipses.
        private bool CultivationDetailButton(string text, string tooltip = null)
        {
            // Created on first use from _buttonStyle, so it needs CreateStyles to have run first.
            // MinWidth(0) together with ExpandWidth below lets the button shrink to the drawer
            // width so wrapping takes effect. The tooltip defaults to the full text.
            if (_cultDetailButtonStyle == null)
            {
                _cultDetailButtonStyle = new GUIStyle(_buttonStyle)
                {
                    wordWrap = true,
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(
                        _buttonStyle.padding.left,
                        _buttonStyle.padding.right,
                        3,
                        3)
                };
            }
            return AtlasTextLayout.Button(
                new GUIContent(text, tooltip ?? text), _cultDetailButtonStyle,
                GUILayout.MinWidth(0), GUILayout.ExpandWidth(true));
        }

        /// <summary>
        /// A null province array yields no options.
        /// </summary>
        private IEnumerable<KeyValuePair<int, string>> CultivationProvinceOptions() =>
            (World.provinces ?? new ProvinceData[0]).Select(p => new KeyValuePair<int, string>(p.id, p.name));
        private IEnumerable<KeyValuePair<int, string>> CultivationSectOptions(bool allowRogue)
        {
            // Id 0 stands for rogue cultivators and is listed first only when allowed. After it
            // come the living countries.
            if (allowRogue) yield return new KeyValuePair<int, string>(0, "散修");
            foreach (var c in World.countries.Where(c => c.isAlive))
                yield return new KeyValuePair<int, string>(c.id, c.name);
        }

        /// <summary>
        /// The label shows the value rounded to a whole number. The slider runs from 0 to max,
        /// which defaults to 100.
        /// </summary>
        private float CultivationSlider(string label, float value, float max = 100f)
        {
            AtlasTextLayout.Label(label + "  " + Mathf.RoundToInt(value), _mutedStyle);
            return GUILayout.HorizontalSlider(value, 0f, max);
        }

        private void DrawCultivationTools() => DrawCultivationToolPanel();

        private void DrawCultivationPersonEditor(FieldArmyData person) => DrawCultivationPersonActions(person);

        private void DrawCultivationRegionEditor() => DrawCultivationRegionActions();

        /// <summary>
        /// With a null treasure this starts a new draft with id 0, default texts, the given
        /// province and no holder. Otherwise it copies the treasure, turning a null origin or
        /// description into an empty string. Draft id 0 later selects the "treasure" action rather
        /// than "editTreasure". The region picker is aligned to the treasure's province.
        /// </summary>
        private void BeginCultivationTreasureDraft(SpiritualTreasureData treasure, int provinceId)
        {
            _cultWorldId = World.worldId;
            _cultTab = 1;
            _cultTreasureEditing = true;
            _cultPicker = null;
            _cultTreasureDraftId = treasure == null ? 0 : treasure.id;
            _cultTreasureName = treasure == null ? "天外灵宝" : treasure.name;
            _cultTreasureOrigin = treasure == null ? "天道降下" : treasure.origin ?? "";
            _cultTreasureDescription = treasure == null ?
                "来历不明的灵宝现世，诸宗对其传闻各有解读。" : treasure.description ?? "";
            _cultTreasureProvince = treasure == null ? provinceId : treasure.provinceId;
            _cultTreasureHolder = treasure == null ? 0 : treasure.holderId;
            _cultProvinceId = _cultTreasureProvince;
            _atlasDrawerScroll = Vector2.zero;
        }

        /// <summary>
        /// _cultTreasureSubmitting is raised before submitting and dropped again if no request id
        /// came back. Otherwise HandleCultivationReply clears it and leaves edit mode on success.
        /// The back button is hidden while a submit is pending.
        /// </summary>
        private void DrawCultivationTreasureEditor()
        {
            AtlasTextLayout.Label(_cultTreasureDraftId == 0 ? "天降灵宝" : "编辑灵宝", _headingStyle);
            Field("名称", ref _cultTreasureName);
            Field("来历", ref _cultTreasureOrigin);
            AtlasTextLayout.Label("叙事设定", _mutedStyle);
            // Created once from the input style, with wrapping and top-left alignment for
            // multi-line text.
            if (_cultTreasureTextStyle == null)
            {
                _cultTreasureTextStyle = new GUIStyle(_inputStyle)
                {
                    wordWrap = true,
                    alignment = TextAnchor.UpperLeft
                };
            }
            _cultTreasureDescription = GUILayout.TextArea(
                _cultTreasureDescription, _cultTreasureTextStyle, GUILayout.Height(110));
            CultivationPicker("所在地区", ref _cultTreasureProvince, CultivationProvinceOptions());
            // Holder id 0 means no holder and is always offered first, before every army.
            CultivationPicker("持有者",
                ref _cultTreasureHolder,
                new[] { new KeyValuePair<int,string>(0, "无主") }
                .Concat((World.armies ?? new FieldArmyData[0]).Select(a => new KeyValuePair<int,string>(a.id, a.name))));
            if (_cultTreasureHolder > 0) AtlasTextLayout.Label("灵宝随持有者所在位置移动。", _mutedStyle);
            CultivationPrimaryButton(_cultTreasureDraftId == 0 ? "投放至" + CultivationRegionName(_cultTreasureProvince) : "保存灵宝",
                () => { _cultTreasureSubmitting = true; CultivationSubmit(new BridgeCommand { action = _cultTreasureDraftId == 0 ? "treasure" : "editTreasure",
                    treasureId = _cultTreasureDraftId, name = _cultTreasureName, origin = _cultTreasureOrigin,
                    description = _cultTreasureDescription, provinceId = _cultTreasureProvince, holderId = _cultTreasureHolder });
                    if (string.IsNullOrEmpty(_cultRequest)) _cultTreasureSubmitting = false; }, true);
            if (!_cultTreasureSubmitting && AtlasTextLayout.Button("返回灵境", _buttonStyle,
                GUILayout.Height(AtlasControlHeight))) _cultTreasureEditing = false;
        }

        private void DrawCultivationSectTools() => DrawCultivationSectActions();

        /// <summary>
        /// While window changes are deferred, the call queues itself with the same arguments and
        /// returns. It is refused outside cultivation worlds or on tab 2, and a pending request
        /// only posts a local message. Otherwise it resets all drafts and action choices before
        /// opening the pane.
        /// </summary>
        private void BeginCultivationIntervention(AtlasPane returnPane, int tab,
            int personId, int provinceId, int sectId)
        {
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() =>
                    BeginCultivationIntervention(returnPane, tab, personId, provinceId, sectId));
                return;
            }
            if (World == null || !World.isCultivation || _tab == 2) return;
            if (!string.IsNullOrEmpty(_cultRequest) ||
                !string.IsNullOrEmpty(_interventionRequestId))
            {
                _localMessage = "正在处理干预，请稍后。";
                return;
            }
            _cultReturnPane = returnPane;
            _cultReturnWorldId = World.worldId;
            _cultWorldId = World.worldId;
            _cultTab = tab;
            _cultPersonId = personId;
            _cultProvinceId = provinceId;
            _cultSectId = sectId;
            _cultDraftPersonId = _cultDraftProvinceId = 0;
            _cultTreasureEditing = false;
            _cultPersonAction = 0;
            _cultRegionAction = 0;
            _cultGuardProvinceId = 0;
            _cultPicker = null;
            _cultFeedback = "";
            OpenAtlasPane(AtlasPane.Cultivation);
            // Pause is requested only if the window really opened.
            if (IsAtlasWindowOpen(AtlasPane.Cultivation))
            {
                RequestCultivationPause();
            }
        }

        /// <summary>
        /// Picks the tab and target ids from the active pane. A living army gives tab 0 with the
        /// person, location and sect. A country gives tab 2, a region or treasure tab 1, and
        /// anything else opens an empty panel. The deferred path captures the source pane and
        /// refocuses it first, so the retry reads the same selection.
        /// </summary>
        private void OpenCultivationForSelection()
        {
            if (AtlasDeferWindowChange)
            {
                var source = _atlasPane;
                _atlasWindowActions.Enqueue(() =>
                {
                    FocusAtlasWindow(source);
                    OpenCultivationForSelection();
                });
                return;
            }
            if (_atlasPane == AtlasPane.Army)
            {
                var person = SelectedAtlasArmy();
                if (person != null && !person.isDead)
                {
                    BeginCultivationIntervention(AtlasPane.Army, 0, person.id,
                        person.currentProvinceId, person.countryId);
                    return;
                }
            }
            if (_atlasPane == AtlasPane.Country && SelectedCountry() != null)
            {
                BeginCultivationIntervention(AtlasPane.Country, 2, 0,
                    _selectedProvinceId, SelectedCountry().id);
                return;
            }
            if (_atlasPane == AtlasPane.Region)
            {
                BeginCultivationIntervention(AtlasPane.Region, 1, 0,
                    _atlasRegionId, 0);
                return;
            }
            if (_atlasPane == AtlasPane.Treasure)
            {
                var treasure = (World.spiritualTreasures ?? new SpiritualTreasureData[0])
                    .FirstOrDefault(t => t != null && t.id == _atlasTreasureId);
                if (treasure != null)
                {
                    BeginCultivationIntervention(AtlasPane.Treasure, 1, 0,
                        treasure.provinceId, 0);
                    // The intervention call can return without opening the panel, so the treasure
                    // draft starts only if the pane actually switched.
                    if (_atlasPane == AtlasPane.Cultivation)
                    {
                        BeginCultivationTreasureDraft(treasure, treasure.provinceId);
                    }
                    return;
                }
            }
            BeginCultivationIntervention(AtlasPane.None, 0, 0, 0, 0);
        }

        private void DrawCultivationPerson(FieldArmyData person)
        {
            DrawCultivationPersonHeading(person);
            // Age uses integer division, so 245 months shows as 20 years.
            AtlasArmyRow("年龄 / 寿元", (person.ageMonths / 12) + " / " + person.lifespanYears + " 年", false);
            DrawCultivationInterventionResult(AtlasPane.Army, person.id);
            if (person.isDead)
            {
                AtlasArmyRow("陨落", person.deathReason);
            }
            else
            {
                // A travelling person shows the destination province instead of the current one.
                // Province 0 or below shows no link.
                var location = person.isTraveling ? person.travelToProvinceId : person.currentProvinceId;
                AtlasEntityLinkRow(person.isTraveling ? "前往灵境" : "当前位置",
                    AtlasArmyProvinceName(location),
                    location > 0 ? () => NavigateAtlasRegion(location) : null);
                AtlasArmyRow("战力 / 健康", person.strength.ToString("0") + " / " + person.health.ToString("0") + "%", false);
                DrawAtlasDossierSection("修炼");
                DrawCultivationProgress(person);
                var battle = MapMilitaryOverlay.FightingBattle(World, person);
                if (battle != null && AtlasTextLayout.Button("查看当前战斗 ›", _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
                    SelectAtlasBattle(battle.id);
            }
            foreach (var treasure in (World.spiritualTreasures ?? new SpiritualTreasureData[0])
                .Where(t => t.holderId == person.id))
            {
                if (CultivationDetailButton(treasure.name + " ›", treasure.description))
                {
                    NavigateAtlasTreasure(treasure.id);
                }
            }
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (!person.isDead && AtlasTextLayout.Button("天道干预", _accentButtonStyle,
                GUILayout.Height(AtlasPrimaryControlHeight)))
                BeginCultivationIntervention(AtlasPane.Army, 0, person.id,
                    person.currentProvinceId, person.countryId);
            // Relies on CultivationFollows having loaded this world's set. A click toggles the id
            // and writes the whole set back in the same comma format, and PlayerPrefs.Save flushes
            // it to storage.
            var following = CultivationFollows(person.id);
            if (AtlasTextLayout.Button(following ? "取消关注" : "关注修士", _buttonStyle,
                GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                if (following) _cultFollowedPeople.Remove(person.id); else _cultFollowedPeople.Add(person.id);
                PlayerPrefs.SetString("Cultivation.Follows." + World.worldId,
                    string.Join(",", _cultFollowedPeople.Select(id => id.ToString()).ToArray()));
                PlayerPrefs.Save();
            }
            GUILayout.EndHorizontal();
            _atlasPersonStatsExpanded = AtlasDossierFoldout("详细属性", _atlasPersonStatsExpanded);
            if (_atlasPersonStatsExpanded)
            {
                AtlasArmyRow("天资 / 忠诚", person.talent.ToString("0") + " / " + person.loyalty.ToString("0"), false);
                AtlasArmyRow("性格", person.trait);
                if (!person.isDead)
                {
                    AtlasArmyRow("行进速度", person.movementSpeed.ToString("0.0") +
                        " 地图格/日");
                    // Destination priority is the player's order, then retreat, then journey, then
                    // the general target. It is shown only when positive and different from the
                    // current province.
                    var destination = person.playerDestinationProvinceId > 0
                        ? person.playerDestinationProvinceId
                        : person.retreatProvinceId > 0 ? person.retreatProvinceId
                        : person.journeyProvinceId > 0 ? person.journeyProvinceId
                        : person.targetProvinceId;
                    if (destination > 0 && destination != person.currentProvinceId)
                        AtlasEntityLinkRow("目的地",
                            AtlasArmyProvinceName(destination),
                            () => NavigateAtlasRegion(destination));
                }
            }
            _atlasPersonCareerExpanded = AtlasDossierFoldout("履历", _atlasPersonCareerExpanded);
            if (_atlasPersonCareerExpanded)
            {
                // The career is listed in reverse array order. A null career shows nothing.
                foreach (var entry in (person.career ?? new string[0]).Reverse())
                {
                    AtlasTextLayout.Label(entry, _bodyStyle);
                }
            }
            if (person.isDead) return;
            var nearby = CultivationNearbyPeople(person);
            // Cycling appears only with at least two living people in the province. The previous
            // index wraps with (index + length − 1) % length, so with 3 people index 0 goes to 2.
            if (nearby.Length > 1)
            {
                var index = System.Array.FindIndex(nearby, other => other.id == person.id);
                GUILayout.BeginHorizontal();
                if (AtlasTextLayout.Button(new GUIContent(
                    "‹", "上一位同地修士"), _buttonStyle, GUILayout.Width(38)))
                    NavigateAtlasArmy(nearby[(index + nearby.Length - 1) % nearby.Length].id);
                AtlasTextLayout.Label(
                    "同地修士 " + (index + 1) + " / " + nearby.Length, _mutedStyle);
                if (AtlasTextLayout.Button(new GUIContent(
                    "›", "下一位同地修士"), _buttonStyle, GUILayout.Width(38)))
                    NavigateAtlasArmy(nearby[(index + 1) % nearby.Length].id);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Returns an empty array for a null or dead person or a province id of 0 or below. Living
        /// people in the same province are sorted by id, so the cycling order is stable between
        /// frames.
        /// </summary>
        private FieldArmyData[] CultivationNearbyPeople(FieldArmyData person)
        {
            if (person == null || person.isDead || person.currentProvinceId <= 0)
                return new FieldArmyData[0];
            return (World.armies ?? new FieldArmyData[0])
                .Where(other => other != null && !other.isDead &&
                    other.currentProvinceId == person.currentProvinceId)
                .OrderBy(other => other.id)
                .ToArray();
        }

        /// <summary>
        /// No policy reads as "潜修". A policy with no target or targeting its own sect shows only
        /// the action label. Otherwise it appends "→ target name" when that country is found and
        /// has a name.
        /// </summary>
        private static string CultivationPolicySummary(WorldData world, CountryData sect)
        {
            var policy = sect.currentPolicy;
            if (policy == null) return "潜修";
            var action = ActionLabel(policy.action);
            if (policy.targetCountryId <= 0 || policy.targetCountryId == sect.id) return action;
            var target = (world.countries ?? new CountryData[0])
                .FirstOrDefault(c => c != null && c.id == policy.targetCountryId);
            return target != null && !string.IsNullOrWhiteSpace(target.name)
                ? action + " → " + target.name
                : action;
        }

        private void DrawCultivationSectPolicy(WorldData world, CountryData sect)
        {
            // Both rows use a 68-pixel label column. The reason row appears only when a reason
            // exists.
            DrawAtlasCountryRow("方针", CultivationPolicySummary(world, sect), null, 68f);
            var reason = CultivationSectPolicyReason(sect);
            if (!string.IsNullOrEmpty(reason)) DrawAtlasCountryRow("原因", reason, _mutedStyle, 68f);
        }

        private void DrawCultivationSect(CountryData c) => DrawCultivationSectDetails(c);

        #endregion
    }
}
