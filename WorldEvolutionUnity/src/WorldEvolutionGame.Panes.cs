/*
 * Draws and drives the atlas window layer of the Unity front end: pane titles, the timed feedback
 * overlay, the discard and delete-memory prompts, keyboard handling, window open/close rules,
 * followed-country lists, looping background music, and the per-frame startup and reply pump.
 * Awake picks wallpaper mode or simulation mode from the command line. Update then polls either
 * wallpaper files or the bridge, and message assignments flow through _localMessage into the
 * central log and, for selected messages, into the overlay. Opening or closing an editable pane
 * first goes through CanLeaveAtlasDraft, which may block the change or raise the discard prompt.
 * Window changes requested while AtlasDeferWindowChange is true are queued as closures and
 * replayed later.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
public sealed partial class WorldEvolutionGame : MonoBehaviour
{
    /// <summary>
    /// Maps the active pane to its heading. The Country pane shows the selected country's name,
    /// falling back to a generic label when nothing is selected, and None or any unlisted pane
    /// yields an empty string.
    /// </summary>
    private string AtlasPaneTitle()
    {
        switch (_atlasPane)
        {
            case AtlasPane.Cultivation: return "天道干预";
            case AtlasPane.Country: return SelectedCountry() is not null ? SelectedCountry()!.name : "宗门";
            case AtlasPane.Army: return "修士详情";
            case AtlasPane.Battle: return "战报";
            case AtlasPane.Chronicle: return "世界纪事";
            case AtlasPane.ChronicleFilters: return "纪事筛选";
            case AtlasPane.ChronicleEvent: return "事件详情";
            case AtlasPane.HistoricalCountry: return "当时宗门";
            case AtlasPane.World: return "世界概览";
            case AtlasPane.Search: return "宗门名录";
            case AtlasPane.Region: return "灵境详情";
            case AtlasPane.Treasure: return "灵宝详情";
            case AtlasPane.Settings: return "设置";
            case AtlasPane.EditCountry: return "编辑宗门";
            case AtlasPane.EditMemory: return "管理宗门记忆";
            case AtlasPane.EditWorld: return "编辑世界背景";
            case AtlasPane.NewWorld: return "生成地图";
            case AtlasPane.Intervene: return "干预宗门";
            case AtlasPane.MapEdit: return "地图编辑";
            case AtlasPane.Appearance: return "地图外观";
            case AtlasPane.Statistics: return "统计信息";
            default: return "";
        }
    }

    /// <summary>
    /// Draws the feedback overlay as GUI window 9600 and raises it above other windows. It returns
    /// false without drawing when there is no current text, so callers can tell whether the overlay
    /// took space this frame.
    /// </summary>
    private bool DrawAtlasFeedback()
    {
        var message = AtlasCurrentFeedbackText;
        if (string.IsNullOrEmpty(message)) return false;

        var bounds = AtlasFeedbackRect();
        GUI.Window(9600, bounds, id =>
        {
            DrawAtlasSurface(new Rect(0, 0, bounds.width, bounds.height));
            AtlasText.Label(new Rect(AtlasWindowGap, 7, bounds.width - 24, bounds.height - 14), message, _bodyStyle!);
        }, GUIContent.none, GUIStyle.none);
        GUI.BringWindowToFront(9600);
        return true;
    }

    /// <summary>
    /// A fresh message wins while its 6-second timer runs; after that, the cultivation toast text
    /// is shown if that toast is visible, otherwise null.
    /// </summary>
    private string? AtlasCurrentFeedbackText
    {
        get
        {
            if (Time.unscaledTime < _atlasFeedbackUntil && !string.IsNullOrEmpty(_atlasSeenMessage))
                return _atlasSeenMessage;
            return CultivationInterventionToastVisible ? _cultToastText : null;
        }
    }

    /// <summary>
    /// Run once per frame. It logs a new service error only when lastError differs from the
    /// previous one, so the same error in repeated snapshots is recorded once.
    /// </summary>
    private void RefreshAtlasFeedback()
    {
        var serviceError = _snapshot?.lastError;
        if (serviceError != _atlasLastServiceError)
        {
            _atlasLastServiceError = serviceError;
            RecordAtlasMessage(serviceError);
        }
        // 轮询周期刷新的服务端快照会重放与窗口异步调用相同的最终结果；只消费一次，并从提示接收时起算浮层寿命。
        if (_atlasSeenMessage == _localMessage) return;
        _atlasSeenMessage = _localMessage;
        // Only messages that pass the keyword filter get an overlay lifetime; others are still
        // tracked as seen but expire at once (timer 0).
        _atlasFeedbackUntil = ShouldShowAtlasFeedback(_localMessage) ? Time.unscaledTime + 6f : 0f;
    }

    /// <summary>
    /// Overlay filter: the operation-help text, or any message containing one of a fixed set of
    /// keywords for failures, requests to the user, unsaved drafts or waiting. Other status text is
    /// logged but not shown as a floating notice.
    /// </summary>
    private static bool ShouldShowAtlasFeedback(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        return message == AtlasOperationHelpText
            || message.Contains("失败") || message.Contains("无法") || message.Contains("请") || message.Contains("未保存")
            || message.Contains("草稿") || message.Contains("错误") || message.Contains("中断") || message.Contains("尚未")
            || message.Contains("稍后");
    }

    private void ShowAtlasOperationHelp()
    {
        // Setting _atlasSeenMessage first and then _localMessage to the same text makes
        // RefreshAtlasFeedback see no change, so it keeps this explicit 6-second timer instead of
        // re-deciding it.
        _localMessage = _atlasSeenMessage = AtlasOperationHelpText;
        _atlasFeedbackUntil = Time.unscaledTime + 6f;
    }

    /// <summary>
    /// Sizes the overlay to its text measured at 326 px, which is the 350 px width minus 24 px of
    /// padding. It adds 14 px for the 7 px top and bottom insets, with a 63 px minimum. It sits 8
    /// px above the timeline on tab 2, or above the bottom bar otherwise, clamped to y ≥ 16.
    /// Example: controlTop 700 and height 63 give y = 629.
    /// </summary>
    private Rect AtlasFeedbackRect()
    {
        var controlTop = _tab == 2 ? AtlasTimelineRect.y : AtlasBottomRect.y;
        var height = _bodyStyle == null ? 63f : Mathf.Max(
            63f,
            _bodyStyle.CalcHeight(new GUIContent(AtlasCurrentFeedbackText ?? ""), 326f) + 14f);
        return new Rect(18, Mathf.Max(16, controlTop - height - 8), 350f, height);
    }

    // ----- Modal prompts -----

    private void DrawAtlasDiscardPrompt()
    {
        const float w = 460f, h = 185f;
        // Centered in the atlas area, e.g. width 1280 gives x = (1280 − 460) / 2 = 410.
        var bounds = new Rect((_atlasWidth - w) * 0.5f, (_atlasHeight - h) * 0.5f, w, h);
        DrawAtlasSurface(bounds);
        AtlasText.Label(new Rect(bounds.x + 22, bounds.y + 18, bounds.width - 44, 34), "未保存的修改", _headingStyle!);
        AtlasText.Label(new Rect(bounds.x + 22, bounds.y + 57, bounds.width - 44, 38), "离开编辑会丢失当前草稿。", _bodyStyle!);
        // "Keep editing" drops any pane that was waiting on this decision and returns focus to the
        // window that owns the draft.
        if (DrawButton(new Rect(bounds.x + 22, bounds.y + 125, 190, 40), "继续编辑", false))
        {
            _atlasDiscardPrompt = false;
            _atlasPendingPane = AtlasPane.None;
            if (_atlasDiscardOwner != AtlasPane.None) FocusAtlasWindow(_atlasDiscardOwner);
            _atlasDiscardOwner = AtlasPane.None;
        }
        var previous = GUI.enabled;
        // The discard button stays disabled while edits are still pending with the service, so a
        // draft cannot be reset under an in-flight save.
        GUI.enabled = previous && _pendingEdits.Count == 0;
        if (DrawButton(new Rect(bounds.x + 225, bounds.y + 125, 212, 40), "放弃修改", true))
        {
            _atlasDiscardPrompt = false;
            // Falls back to the active pane when no owner was recorded. Only the three editor
            // panes have a draft reset; any owner window is then removed.
            var owner = _atlasDiscardOwner != AtlasPane.None ? _atlasDiscardOwner : _atlasPane;
            if (owner == AtlasPane.EditCountry) { _draftDirty = false; LoadCountryDraft(false); }
            else if (owner == AtlasPane.EditMemory) ResetMemoryDraft();
            else if (owner == AtlasPane.EditWorld) { _backgroundDirty = false; _backgroundDraft = World?.sharedBackground ?? ""; }
            RemoveAtlasWindow(owner);
            _atlasDiscardOwner = AtlasPane.None;
            // The pane whose opening triggered this prompt is opened now that the draft is gone,
            // after clearing the pending field so the reopen does not loop.
            if (_atlasPendingPane != AtlasPane.None) { var pending = _atlasPendingPane; _atlasPendingPane = AtlasPane.None; OpenAtlasPane(pending); }
        }
        GUI.enabled = previous;
    }

    private void DrawAtlasDeleteMemoryPrompt()
    {
        const float w = 440f, h = 170f; var bounds = new Rect((_atlasWidth - w) * .5f, (_atlasHeight - h) * .5f, w, h);
        DrawAtlasSurface(bounds);
        AtlasText.Label(new Rect(bounds.x + 20, bounds.y + 18, bounds.width - 40, AtlasPrimaryControlHeight), "删除所选记忆？", _headingStyle!);
        AtlasText.Label(new Rect(bounds.x + 20, bounds.y + 53, bounds.width - 40, 36), "删除后将从宗门记忆中移除此记录。", _bodyStyle!);
        if (DrawButton(new Rect(bounds.x + 20, bounds.y + 113, 190, 40), "取消", false)) _atlasDeleteMemoryPrompt = false;
        // Confirming clears the prompt before DeleteMemory runs, so the modal is gone whatever the
        // deletion does.
        if (DrawButton(new Rect(bounds.x + 224, bounds.y + 113, 196, 40), "删除记忆", true)) { _atlasDeleteMemoryPrompt = false; DeleteMemory(); }
    }

    // ----- Input, opening, closing -----

    private void AtlasKeyboard()
    {
        // Display-mode keys are checked before the KeyDown filter, so that handler sees every
        // event type first.
        var current = Event.current;
        if (HandleAtlasDisplayKeyboard(current)) return;
        if (current.type != EventType.KeyDown) return;
        var modal = AtlasActiveModal;
        // While a modal is active, every key event is consumed here. Escape cancels that specific
        // modal, and Enter also closes the welcome modal, so no key reaches the map or panes
        // behind it.
        if (modal != AtlasModal.None)
        {
            if (current.keyCode == KeyCode.Escape)
            {
                switch (modal)
                {
                    case AtlasModal.Confirmation: _confirmation = 0; break;
                    case AtlasModal.Welcome: CloseAtlasWelcome(); break;
                    case AtlasModal.WallpaperSetup: CloseAtlasWallpaperSetup(); break;
                    case AtlasModal.Intervention: _interventionConfirmation = null; break;
                    case AtlasModal.DeleteMemory: _atlasDeleteMemoryPrompt = false; break;
                    case AtlasModal.Discard: _atlasDiscardPrompt = false; _atlasPendingPane = AtlasPane.None; break;
                }
            }
            else if (modal == AtlasModal.Welcome && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter)) CloseAtlasWelcome();
            current.Use(); return;
        }
        // With the event log focused, Escape only hides the log, and map-editing shortcuts are
        // skipped so typing in the log does not edit the map.
        if (AtlasLogOwnsFocus && current.keyCode == KeyCode.Escape) { _atlasLogVisible = false; current.Use(); return; }
        if (!AtlasLogOwnsFocus && HandleAtlasMapEditingKeyboard(current)) return;
        // Space toggles run/pause only when no IMGUI control has keyboard focus, the map is not
        // loading, navigation editing is off and the view is not tab 2, so typing a space in a
        // text field never pauses the world.
        if (current.keyCode == KeyCode.Space && !AtlasMapIsLoading && !AtlasNavigationEditing && _tab != 2 && GUIUtility.keyboardControl == 0 && World != null)
        { Send(World.isPaused ? "start" : "pause"); current.Use(); return; }
        if (current.keyCode != KeyCode.Escape) return;
        // Escape closes one layer per press in priority order: prompts, menu, active pane, history
        // view (returning to now), then the expanded log.
        if (_atlasDeleteMemoryPrompt) _atlasDeleteMemoryPrompt = false;
        else if (_atlasDiscardPrompt) _atlasDiscardPrompt = false;
        else if (_atlasMenu != AtlasMenu.None) _atlasMenu = AtlasMenu.None;
        else if (_atlasPane != AtlasPane.None) CloseAtlasPane();
        else if (_tab == 2 && _historyFrame != null) ReturnToNow();
        else if (_atlasLogExpanded) _atlasLogExpanded = false;
        current.Use();
    }


    private void OpenAtlasPane(AtlasPane pane)
    {
        // While window changes are deferred, the call is queued as a closure and replayed later
        // with the same pane.
        if (AtlasDeferWindowChange) { _atlasWindowActions.Enqueue(() => OpenAtlasPane(pane)); return; }
        // Windows belong to one world id; once the world changes, the whole window set is reset
        // before opening anything.
        if (_atlasWindowsWorldId is not null && World is not null && _atlasWindowsWorldId != World.worldId) ResetAtlasWindows();
        // 只读浏览窗口 — 名录跳转、详情和图鉴 — 始终独立打开，不能把未保存的宗门/记忆/地图编辑替换掉。
        if (!AtlasReadOnlyWindow(pane) && pane != _atlasPane && !CanLeaveAtlasDraft())
        {
            // Only when CanLeaveAtlasDraft raised the discard prompt is the target remembered, so
            // choosing discard then opens it. When blocked by an in-flight request, the request is
            // simply dropped.
            if (_atlasDiscardPrompt) _atlasPendingPane = pane;
            return;
        }
        OpenAtlasWindowCore(pane);
    }

    /// <summary>
    /// Not a pure check: it writes a user message or raises the discard prompt as a side effect.
    /// In-flight map saves, cultivation requests and pending saves block with a message first; a
    /// dirty draft owner then gets the prompt. It returns true only when none of these apply.
    /// </summary>
    private bool CanLeaveAtlasDraft()
    {
        if (IsAtlasWindowOpen(AtlasPane.MapEdit) && !string.IsNullOrEmpty(_mapEditRequestId)) { _localMessage = "正在保存地图修改，请稍候。"; return false; }
        if (IsAtlasWindowOpen(AtlasPane.Cultivation) && !string.IsNullOrEmpty(_cultRequest)) { _localMessage = "正在等待干预结果，请稍后再离开。"; return false; }
        if (HasPending(PendingKind.Country) || HasPending(PendingKind.Memory) || HasPending(PendingKind.Background)) { _localMessage = "正在等待保存结果，请稍后再离开。"; return false; }
        var draftOwner = AtlasDraftOwner();
        if (draftOwner != AtlasPane.None) { _atlasDiscardOwner = draftOwner; _atlasDiscardPrompt = true; return false; }
        return true;
    }

    private void BeginAtlasEdit(AtlasPane pane)
    {
        if (AtlasDeferWindowChange) { _atlasWindowActions.Enqueue(() => BeginAtlasEdit(pane)); return; }
        // The simulation is paused before an editor opens, so the world does not advance under the
        // draft.
        if (World is not null && !World.isPaused) Send("pause");
        OpenAtlasPane(pane);
    }

    private void CloseAtlasPane() => CloseAtlasWindow(_atlasPane);

    private void CloseAtlasWindow(AtlasPane pane)
    {
        if (AtlasDeferWindowChange) { _atlasWindowActions.Enqueue(() => CloseAtlasWindow(pane)); return; }
        // Clearing the pending pane here means a close never chains into a previously queued open.
        _atlasPendingPane = AtlasPane.None;
        if (!AtlasReadOnlyWindow(pane) && !CanLeaveAtlasDraft()) return;
        if (_atlasDraggingPane != AtlasPane.None) SaveAtlasWindowPosition(_atlasDraggingPane);
        _atlasDraggingPane = AtlasPane.None;
        // Editor panes return to their parent: intervene, country edit and memory edit go to
        // Country, world edit goes to World, and others have no parent.
        var parent = pane == AtlasPane.Intervene || pane == AtlasPane.EditCountry || pane == AtlasPane.EditMemory
            ? AtlasPane.Country : pane == AtlasPane.EditWorld ? AtlasPane.World : AtlasPane.None;
        if (pane == AtlasPane.Cultivation)
        {
            // 返回触发干预的窗口（宗门详情或其编辑态），而非一律回到宗门详情。
            parent = World is not null && _cultReturnWorldId == World.worldId ? _cultReturnPane : AtlasPane.None;
            _cultReturnPane = AtlasPane.None;
            _cultTreasureEditing = false;
        }
        RemoveAtlasWindow(pane);
        // The parent is reopened, which also focuses it, only if it is still visible; a closed
        // parent is not resurrected.
        if (parent != AtlasPane.None && AtlasWindowVisible(parent)) OpenAtlasPane(parent);
        if (pane == AtlasPane.EditMemory)
        {
            // "管理记忆"从宗门信息缩略页进入；返回时回到该缩略页而非完整页。
            SetAtlasWindowSection(AtlasPane.Country, World is not null && World.isCultivation ? 4 : 2);
        }
        _atlasMenu = AtlasMenu.None;
    }

    // ----- Follows -----

    private void SyncAtlasFollows()
    {
        if (World is null || World.seed == _atlasFollowedSeed) return;
        _atlasFollowedSeed = World.seed;
        _atlasFollowedCountries.Clear();
        foreach (var part in PlayerPrefs.GetString("WorldEvolution.Follows." + World.seed, "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0) _atlasFollowedCountries.Add(id);
    }

    private void ToggleAtlasFollow(int id)
    {
        // HashSet.Add returns false for an existing id, so the same call toggles: add if absent,
        // remove if present.
        if (!_atlasFollowedCountries.Add(id)) _atlasFollowedCountries.Remove(id);
        // Saved sorted and comma-joined, so {7, 3} is stored as "3,7", in the format
        // SyncAtlasFollows parses.
        if (World is not null) PlayerPrefs.SetString("WorldEvolution.Follows." + World.seed,
            string.Join(",", _atlasFollowedCountries.OrderBy(value => value)));
    }

    // ----- Text, metric, and divider helpers -----

    private void AtlasDivider(float x, float y, float h) => DrawPanel(new Rect(x, y, 1, h), AtlasSoft);

    private void AtlasSubheading(string value)
    {
        GUILayout.Space(4);
        AtlasTextLayout.Label(value, _headingStyle!);
        GUILayout.Space(3);
    }

    /// <summary>
    /// A fixed 158 px wide box, at least 67 px tall, with a muted label over a heading-styled
    /// value.
    /// </summary>
    private void AtlasMetric(string label, string value)
    {
        GUILayout.BeginVertical(_buttonStyle!, GUILayout.Width(158), GUILayout.MinHeight(67f));
        AtlasTextLayout.Label(label, _mutedStyle!);
        AtlasTextLayout.Label(value, _headingStyle!);
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Below 10,000, the full number is shown with current-culture grouping (9999 → "9,999"). From
    /// 10,000 up, it is divided by 10,000 to one optional decimal with the ten-thousand suffix, so
    /// 12,345 becomes "1.2" plus the suffix and 150,000 becomes "15" plus the suffix.
    /// </summary>
    private static string ShortPopulation(long count)
        => count < 10_000 ? count.ToString("N0") : (count / 10_000d).ToString("0.#", CultureInfo.InvariantCulture) + "万";

    // ----- Background music and settings audio -----

    private const string AtlasWallpaperOfferedPreference = "WorldEvolution.WallpaperOffered";
    private const string AtlasWelcomeOfferedPreference = "WorldEvolution.WelcomeOffered";
    // 只检查简体官网根路径；项目页和其他语言版本可由发布者设置 _latestReleaseCheckUrl。
    private const string AtlasOfficialSiteUrl = "http://www.sect-studio.example/";
    /// <summary>
    /// Resources path without extension, as Resources.Load expects.
    /// </summary>
    private const string AtlasMusicAssetPath = "Audio/Music/GuzhengCity";
    /// <summary>
    /// Seconds for the fade-in from silence to the chosen volume.
    /// </summary>
    private const float AtlasMusicFadeDuration = 0.8f;

    /// <summary>
    /// Runs its body once. A stored NaN or infinity falls back to the default, and other values are
    /// clamped to 0–1, so a corrupted preference cannot give an invalid volume.
    /// </summary>
    private void LoadAtlasMusicSettings()
    {
        if (_atlasMusicSettingsLoaded) return;
        _atlasMusicSettingsLoaded = true;
        var value = PlayerPrefs.GetFloat(AtlasMusicVolumePreference, AtlasDefaultMusicVolume);
        _atlasMusicVolume = float.IsNaN(value) || float.IsInfinity(value)
            ? AtlasDefaultMusicVolume
            : Mathf.Clamp01(value);
    }

    private void InitializeAtlasMusic()
    {
        LoadAtlasMusicSettings();
        // Called every frame through UpdateAtlasMusic; these guards make it a no-op once a source
        // exists, after the clip is found missing, or in wallpaper mode.
        if (_wallpaperMode || _atlasMusicSource != null || _atlasMusicUnavailable) return;
        var clip = Resources.Load<AudioClip>(AtlasMusicAssetPath);
        if (clip == null)
        {
            // 仅缺少可选背景音乐资源时保持静默可用；输出警告不会影响 UTF-8 错误日志或程序启动。
            _atlasMusicUnavailable = true;
            Debug.LogWarning("背景音乐资源未找到：" + AtlasMusicAssetPath);
            return;
        }

        // The player is a child of this object, so it goes away with it. It starts silent and
        // unpaused so UpdateAtlasMusic can fade it in from zero.
        var player = new GameObject("Atlas Background Music");
        player.transform.SetParent(transform, false);
        _atlasMusicSource = player.AddComponent<AudioSource>();
        _atlasMusicSource.playOnAwake = false;
        _atlasMusicSource.clip = clip;
        _atlasMusicSource.loop = true;
        _atlasMusicSource.spatialBlend = 0f;
        _atlasMusicSource.dopplerLevel = 0f;
        // Non-spatial, unaffected by listener pause or reverb zones, so the music plays the same
        // regardless of scene audio settings.
        _atlasMusicSource.ignoreListenerPause = true;
        _atlasMusicSource.bypassReverbZones = true;
        _atlasMusicSource.volume = 0f;
        _atlasMusicFade = 0f;
        _atlasMusicPaused = false;
    }

    private void UpdateAtlasMusic()
    {
        InitializeAtlasMusic();
        if (_atlasMusicSource == null) return;
        // Music is silenced in wallpaper mode, native preview, at zero volume, or when a built
        // player loses focus. Fade resets to zero so each return fades in again.
        if (_wallpaperMode || _nativeMapPreview || _atlasMusicVolume <= 0f || (!Application.isEditor && !Application.isFocused))
        {
            if (_atlasMusicSource.isPlaying)
            {
                _atlasMusicSource.Pause();
                _atlasMusicPaused = true;
            }
            _atlasMusicSource.volume = 0f;
            _atlasMusicFade = 0f;
            return;
        }

        // A paused clip resumes where it stopped; only a never-started or stopped clip restarts
        // from the beginning.
        if (_atlasMusicPaused) { _atlasMusicSource.UnPause(); _atlasMusicPaused = false; }
        else if (!_atlasMusicSource.isPlaying) _atlasMusicSource.Play();
        // Fade rises by frame time over 0.8 s; at 60 fps (dt ≈ 0.0167) it reaches 1 after about 48
        // frames, and the output volume is the setting scaled by it.
        _atlasMusicFade = Mathf.Min(1f, _atlasMusicFade + Time.unscaledDeltaTime / AtlasMusicFadeDuration);
        _atlasMusicSource.volume = _atlasMusicVolume * _atlasMusicFade;
    }

    private void SetAtlasMusicVolume(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        _atlasMusicVolume = Mathf.Clamp01(value);
        // Marking settings as loaded stops a later LoadAtlasMusicSettings from overwriting this
        // choice with the stored value.
        _atlasMusicSettingsLoaded = true;
        PlayerPrefs.SetFloat(AtlasMusicVolumePreference, _atlasMusicVolume);
        PlayerPrefs.Save();
        if (_atlasMusicSource != null) _atlasMusicSource.volume = _atlasMusicVolume * _atlasMusicFade;
    }

    private void ReleaseAtlasMusic()
    {
        if (_atlasMusicSource == null) return;
        // Simulation/HTTP shutdown has its own bounded path and must not wait for background streaming playback.
        _atlasMusicSource.Stop();
        Destroy(_atlasMusicSource.gameObject);
        _atlasMusicSource = null;
    }

    private void DrawAtlasAudioSettings()
    {
        LoadAtlasMusicSettings();
        AtlasSubheading("背景音乐");
        // 这是一个值，而非“再执行一次播放/暂停”命令。
        GUILayout.BeginHorizontal();
        // The slider result is rounded to hundredths, e.g. 0.437 → 0.44, matching the
        // whole-percent label.
        var newVolume = Mathf.Round(GUILayout.HorizontalSlider(_atlasMusicVolume, 0f, 1f,
            GUILayout.Height(AtlasPrimaryControlHeight)) * 100f) / 100f;
        AtlasTextLayout.Label(Mathf.RoundToInt(_atlasMusicVolume * 100f) + "%", _bodyStyle!,
            GUILayout.Width(54), GUILayout.Height(AtlasPrimaryControlHeight));
        if (AtlasTextLayout.Button("静音", _buttonStyle!, GUILayout.Width(66), GUILayout.Height(AtlasPrimaryControlHeight))) newVolume = 0f;
        GUILayout.EndHorizontal();
        // Saving only on a change of at least 0.005 keeps repaint passes with an unchanged slider
        // from writing and saving PlayerPrefs every frame.
        if (Mathf.Abs(newVolume - _atlasMusicVolume) >= 0.005f) SetAtlasMusicVolume(newVolume);

        GUILayout.Space(14);
        DrawAtlasUiSoundSettings();

        GUILayout.Space(20);
        // Keep these credits available when Windows font preparation fails or the Chinese UI font is unusable.
        AtlasTextLayout.Label("Guzheng City", _headingStyle!);
        AtlasTextLayout.Label("Kevin MacLeod (incompetech.com)", _bodyStyle!);
        AtlasTextLayout.Label("Creative Commons Attribution 4.0", _mutedStyle!);
        GUILayout.Space(8);
        GUILayout.BeginHorizontal();
        if (AtlasTextLayout.Button("音乐来源", _buttonStyle!, GUILayout.Height(AtlasPrimaryControlHeight))) Application.OpenURL(AtlasMusicSourceUrl);
        if (AtlasTextLayout.Button("CC BY 4.0", _buttonStyle!, GUILayout.Height(AtlasPrimaryControlHeight))) Application.OpenURL(AtlasMusicLicenseUrl);
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Each assignment, including one with an unchanged value, is passed to RecordAtlasMessage.
    /// </summary>
    private string _localMessage
    {
        // 全部入口（UI 动作、响应处理、错误、存档/保存/删除/更新结果）仍复用原字段；记录变化值避免每个控件重新实现中心事件日志。
        get => _localMessageValue;
        set { _localMessageValue = value; RecordAtlasMessage(value); }
    }
    /// <summary>
    /// Wallpaper mode reads its world from the wallpaper file; otherwise it comes from the latest
    /// service snapshot, and it is null if there is none.
    /// </summary>
    private WorldData? World => _wallpaperMode ? _wallpaperWorld : _snapshot?.world;
    /// <summary>
    /// While the map loads, the entry world is drawn; on tab 2 outside wallpaper mode the
    /// historical world is drawn if present, otherwise the live world.
    /// </summary>
    private WorldData? MapWorld => AtlasMapIsLoading ? _atlasMapEntryWorld : _wallpaperMode || _tab != 2
        ? World : _historyWorld ?? World;
    private Rect CurrentMapView => _wallpaperMode ? new Rect(0f, 0f, 1f, 1f) : _mapView;
    /// <summary>
    /// The view rect is in normalized map units, so a view width of 0.25 gives zoom 4.
    /// </summary>
    private float MapZoom => 1f / _mapView.width;

    private string DisplayDate(WorldData world, bool compact = false)
    {
        // Cultivation worlds use their own day counter, floored at 1; other worlds derive the day
        // from the month playback for that year and month.
        var day = world.isCultivation
            ? Mathf.Max(1, world.day)
            : _monthPlayback.Day(world.year, world.month);
        return compact
            ? $"{world.year}年{world.month}月{day}日"
            : $"第 {world.year} 年 {world.month} 月 {day} 日";
    }

    private void Awake()
    {
        RecordAtlasMessage(_localMessage);
        Application.runInBackground = true;
        // Removing before adding keeps a single quit handler even if Awake runs more than once.
        Application.quitting -= ShutdownApplicationServices;
        Application.quitting += ShutdownApplicationServices;
        _wallpaperMode = Environment.GetCommandLineArgs().Contains("--wallpaper");
        _samplePath = Path.Combine(Application.streamingAssetsPath, "Samples", "Doupo-Northwest.json");
        _chongzhenSamplePath = Path.Combine(Application.streamingAssetsPath, "Samples", "Chongzhen-1635.json");
        var appDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WorldEvolutionSimulatorUnity");
        _wallpaperPath = Path.Combine(DesktopHostEndpoint.GetWallpaperDirectory(appDataDirectory, DesktopHostClient.ResolvePipeName()), "wallpaper-world.json");
        var argumentsForData = Environment.GetCommandLineArgs();
        // A --data-dir value overrides the default wallpaper location; the i + 1 bound ignores a
        // trailing flag with no value, and the last occurrence wins.
        for (var i = 0; i + 1 < argumentsForData.Length; i++)
            if (argumentsForData[i] == "--data-dir") _wallpaperPath = Path.Combine(Path.GetFullPath(argumentsForData[i + 1]), "wallpaper-world.json");
        // The UI state file sits beside the wallpaper world file.
        _wallpaperUiPath = Path.Combine(Path.GetDirectoryName(_wallpaperPath)!, "wallpaper-ui.json");
        InitializeAtlasFonts();
        _atlasScale = LoadAtlasSettingsScale();
        // Clamped to 0–4 so a bad stored value cannot select a nonexistent date position.
        _atlasWallpaperDatePosition = Mathf.Clamp(PlayerPrefs.GetInt("WorldEvolution.WallpaperDatePosition", 1), 0, 4);
        _atlasShowEventBulletin = PlayerPrefs.GetInt(AtlasEventBulletinPreference, 1) != 0;
        InitializeAtlasDisplayMode();
        InitializeAtlasWelcome();
        InitializeAtlasMusic();
        // Wallpaper mode runs at 30 fps, shows a waiting message, reads the shared files
        // immediately and starts the desktop client with true. The main mode runs at 60 fps and
        // either opens native preview or starts the simulation services.
        if (_wallpaperMode)
        {
            Application.targetFrameRate = 30;
            _localMessage = "等待主窗口生成地图…";
            ReadWallpaperWorld();
            ReadWallpaperUi();
            _desktop = new DesktopHostClient(true);
            _desktop.Start();
        }
        else
        {
            Application.targetFrameRate = 60;
            if (PlayerPrefs.GetInt(NativePreviewStartupPreference, 0) != 0) EnterNativeMapPreview();
            else StartSimulationServices();
        }
    }

    private void StartSimulationServices(string? dataDirectory = null)
    {
        // Guarded so services start at most once.
        if (_nativeServicesStarted) return;
        _nativeServicesStarted = true;
        try
        {
            _bridge = new BridgeClient();
            _bridge.Start(dataDirectory);
        }
        catch (Exception exception)
        {
            // A failed bridge start is disposed and nulled, and its message is shown. The desktop
            // client below still starts, so the window stays usable without the simulation.
            _bridge?.Dispose();
            _bridge = null;
            _localMessage = exception.Message;
            Debug.LogError(exception);
        }
        _desktop = new DesktopHostClient(false);
        _desktop.Start();
    }

    private void Update()
    {
        UpdateAtlasDisplayMode();
        if (_nativeMapPreview) UpdateNativeMapPreview();
        UpdateAtlasMusic();
        ReadDesktopMessages();
        if (_wallpaperMode)
        {
            // Wallpaper mode polls both files every 0.25 s of unscaled time instead of every
            // frame, and never touches the bridge.
            if (Time.unscaledTime - _lastWallpaperRead >= 0.25f)
            {
                _lastWallpaperRead = Time.unscaledTime;
                ReadWallpaperWorld();
                ReadWallpaperUi();
            }
            return;
        }
        if (_bridge is null) return;

        BridgeReply reply;
        var delivered = 0;
        var deadline = Time.realtimeSinceStartup;
        // At most 4 replies are processed per frame, and the loop also stops once about 4 ms have
        // passed, so a burst of replies is spread across frames.
        while (delivered++ < 4 && _bridge.TryReadReply(out reply))
        {
            try
            {
                // The cultivation and map-edit handlers see every reply, including a null one,
                // before the null check guards HandleBridgeReply.
                HandleCultivationReply(reply);
                HandleAtlasMapEditReply(reply);
                if (reply is null) continue;
                HandleBridgeReply(reply);
            }
            catch (Exception exception)
            {
                _localMessage = "模拟服务响应格式错误。";
                Debug.LogWarning(exception.Message);
            }
            if (Time.realtimeSinceStartup - deadline >= 0.004f) break;
        }
        if (!_bridge.Running)
        {
            _localMessage = "模拟服务已退出，请重新启动游戏。";
            // Clearing the map-edit request id lets CanLeaveAtlasDraft stop blocking on a save
            // that can no longer finish.
            _mapEditRequestId = null;
            _mapEditFeedback = _localMessage;
        }
    }
}
}
