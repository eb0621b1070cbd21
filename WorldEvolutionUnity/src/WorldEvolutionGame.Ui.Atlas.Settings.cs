/*
 * Draws the Atlas settings drawer and the modal wallpaper setup dialog, and drives the Atlas UI
 * sound effects. The drawer shows a row of tabs, then the desktop, display, audio or contact
 * content for the selected tab. Desktop host changes go through RequestAtlasDesktopSetting, which
 * stores the current host status and a success predicate. RefreshAtlasDesktopSettingRequest then
 * resolves that request when a newer status satisfies the predicate, or fails it on a new host
 * error, a lost connection or a 20-second timeout. ApplyAtlasWallpaperSetup marks the dialog as
 * applying, and that refresh is what turns applying into applied or clears it. UI sounds are
 * queued through a static owner set by BeginAtlasUiSoundPass, detected as panel open/close by
 * ObserveAtlasUiSounds, and played after a short coalescing delay by FlushAtlasUiSound.
 */
namespace WorldEvolution.Unity
{
    using System;
    using UnityEngine;

    public sealed partial class WorldEvolutionGame
    {
        /// <summary>Atlas 设置内容面板：Tab 在顶部，内容按 Tab 切换，无底部固定反馈区。</summary>
        private void DrawAtlasSettings()
        {
            // A saved section index at or beyond the tab count falls back to the display tab
            // before anything is drawn.
            if (_atlasSettingsSection >= AtlasSettingsTabs.Length)
            {
                _atlasSettingsSection = AtlasSettingsDisplaySection;
            }
            // The pending desktop request is resolved before any controls are drawn, so the
            // disabled state of the desktop buttons and the feedback lines match the latest host
            // status in this pass.
            RefreshAtlasDesktopSettingRequest();
            // The tab styles are copies of _buttonStyle and _atlasSelectedButtonStyle, so those
            // styles must exist before this pass.
            EnsureAtlasSettingsStyles();
            GUILayout.BeginHorizontal();
            for (var i = 0; i < AtlasSettingsTabs.Length; i++)
            {
                var selected = _atlasSettingsSection == i;
                // The tab rect is reserved explicitly rather than drawn as a layout button, so the
                // same rect can be used to paint the underline below.
                var tabRect = GUILayoutUtility.GetRect(
                    new GUIContent(AtlasSettingsTabs[i]),
                    _atlasSettingsTabStyle,
                    GUILayout.Height(AtlasPrimaryControlHeight),
                    GUILayout.ExpandWidth(true));
                if (AtlasText.Button(tabRect, AtlasSettingsTabs[i], selected ? _atlasSettingsSelectedTabStyle : _atlasSettingsTabStyle))
                {
                    SelectAtlasSettingsSection(i);
                }
                // The underline is only painted on Repaint. It runs along the tab's bottom edge:
                // 2px in Accent for the selected tab, 1px in AtlasSoft for the others.
                if (Event.current.type == EventType.Repaint)
                {
                    DrawPanel(new Rect(tabRect.x, tabRect.yMax - 2f, tabRect.width, selected ? 2f : 1f), selected ? Accent : AtlasSoft);
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);

            // A section value that matches none of the four constants draws only the tab row.
            if (_atlasSettingsSection == AtlasSettingsDesktopSection)
            {
                DrawAtlasDesktopSettings();
            }
            else if (_atlasSettingsSection == AtlasSettingsDisplaySection)
            {
                DrawAtlasDisplaySettings();
            }
            else if (_atlasSettingsSection == AtlasSettingsAudioSection)
            {
                DrawAtlasAudioSettings();
            }
            else if (_atlasSettingsSection == AtlasSettingsContactSection)
            {
                DrawAtlasContact();
            }
        }

        private void DrawAtlasContact()
        {
            AtlasSubheading("联系我们");
            AtlasTextLayout.Label("游戏目前仍处于测试阶段，欢迎加入 QQ 群反馈问题与建议。", _bodyStyle);
            GUILayout.Space(AtlasWindowGap);
            AtlasTextLayout.Label("QQ 群：" + AtlasFeedbackQqGroup, _headingStyle);
            GUILayout.Space(8f);
            // The "copied" label lasts 3 seconds of unscaled time after a click, so a paused time
            // scale does not freeze it.
            var copied = Time.unscaledTime < _atlasContactCopiedUntil;
            if (AtlasTextLayout.Button(copied ? "已复制" : "复制群号", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                GUIUtility.systemCopyBuffer = AtlasFeedbackQqGroup;
                _atlasContactCopiedUntil = Time.unscaledTime + 3f;
            }
        }

        private void DrawAtlasDesktopSettings()
        {
            AtlasSubheading("桌面壁纸");
            var available = AtlasDesktopSettingsAvailable;
            // The status label chooses among four cases. Shown needs the host to be connected and
            // to report both visible and wallpaperReady; otherwise it reads not yet shown, hidden,
            // or, when the host is unavailable, editor preview or host not connected.
            var shown = available && _hostStatus.visible && _hostStatus.wallpaperReady;
            // The caller's GUI.enabled is saved, and each temporary disable below is ANDed with it
            // and then restored, so an outer disabled scope still holds.
            var enabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(
                available ? (shown ? "壁纸正在显示" : _hostStatus.visible ? "壁纸尚未显示" : "壁纸已隐藏") : (Application.isEditor ? "编辑器预览" : "桌面宿主未连接"),
                _bodyStyle,
                GUILayout.Height(AtlasPrimaryControlHeight));
            // Opening the setup dialog is blocked only while a request is pending. When the host
            // is unavailable, it is the dialog's own apply button that stays disabled.
            GUI.enabled = enabled && _atlasDesktopRequestApplied == null;
            if (AtlasTextLayout.Button("设为壁纸", _buttonStyle, GUILayout.Width(124f), GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                OpenAtlasWallpaperSetup();
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            // The hide button exists only while the wallpaper is shown. Its request counts as
            // confirmed once a newer host status reports not visible.
            GUI.enabled = enabled && available && _atlasDesktopRequestApplied == null;
            if (shown && AtlasTextLayout.Button("隐藏壁纸", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
            {
                RequestAtlasDesktopSetting(() => DesktopCommand("setVisible", false), status => !status.visible);
            }
            GUI.enabled = enabled;
            GUILayout.Space(8f);
            DrawAtlasSettingsRule();
            AtlasSubheading("壁纸日期位置");
            GUILayout.BeginHorizontal();
            for (var i = 0; i < AtlasDatePositions.Length; i++)
            {
                // Clicking the position that is already selected does nothing, so
                // SetAtlasWallpaperDatePosition runs only on a real change.
                if (AtlasTextLayout.Button(AtlasDatePositions[i], _atlasWallpaperDatePosition == i ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight), GUILayout.ExpandWidth(true))
                    && _atlasWallpaperDatePosition != i)
                {
                    SetAtlasWallpaperDatePosition(i);
                }
            }
            GUILayout.EndHorizontal();
            DrawAtlasDesktopSettingFeedback();
        }

        private void DrawAtlasDisplaySettings()
        {
            AtlasSubheading("显示模式");
            GUILayout.BeginHorizontal();
            // The highlighted mode comes from the stored _atlasDisplayMode field.
            if (AtlasTextLayout.Button("窗口", _atlasDisplayMode == FullScreenMode.Windowed ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                SetAtlasDisplayMode(FullScreenMode.Windowed);
            }
            if (AtlasTextLayout.Button(new GUIContent("无边框全屏", "F11 切换全屏"), _atlasDisplayMode == FullScreenMode.FullScreenWindow ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                SetAtlasDisplayMode(FullScreenMode.FullScreenWindow);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(AtlasWindowGap);
            AtlasSubheading("界面大小");
            GUILayout.BeginHorizontal();
            // The minus and plus buttons step by 0.05. SetAtlasSettingsScale rounds to hundredths
            // and clamps, so pressing minus at 1.00 stays at 1.00.
            if (AtlasTextLayout.Button("−", _buttonStyle, GUILayout.Width(42f), GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                SetAtlasSettingsScale(_atlasScale - 0.05f);
            }
            AtlasTextLayout.Label(Mathf.RoundToInt(_atlasScale * 100f) + "%", _headingStyle, GUILayout.Height(AtlasPrimaryControlHeight));
            if (AtlasTextLayout.Button("+", _buttonStyle, GUILayout.Width(42f), GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                SetAtlasSettingsScale(_atlasScale + 0.05f);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            // The slider returns the current value on every pass. After rounding to hundredths
            // (e.g. a drag to 1.237 gives 1.24), only a change of at least 0.005 is applied, so an
            // idle slider does not rewrite PlayerPrefs on every frame.
            var nextScale = Mathf.Round(GUILayout.HorizontalSlider(_atlasScale, 1f, AtlasMaximumScale) * 100f) / 100f;
            if (Mathf.Abs(nextScale - _atlasScale) >= 0.005f)
            {
                SetAtlasSettingsScale(nextScale);
            }
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(Mathf.RoundToInt(100f) + "%", _mutedStyle, GUILayout.Width(42f));
            GUILayout.FlexibleSpace();
            AtlasTextLayout.Label(Mathf.RoundToInt(250f) + "%", _mutedStyle, GUILayout.Width(42f));
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
            AtlasTextLayout.Label("地图名称、地点与修士可在“地图外观”中调整。", _mutedStyle);
            GUILayout.Space(8f);
            // The reset button restores the scale to 1, which shows as 100%.
            if (AtlasTextLayout.Button("恢复默认 · " + Mathf.RoundToInt(100f) + "%", _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)))
            {
                SetAtlasSettingsScale(1f);
            }
        }

        private void OpenAtlasWallpaperSetup()
        {
            // While window changes must be deferred, this method queues itself on
            // _atlasWindowActions and returns, leaving the dialog state untouched until it is
            // called again.
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(OpenAtlasWallpaperSetup);
                return;
            }
            // Opening the modal closes any menu and cancels pane dragging and the map pointer
            // press, so a gesture in progress does not carry on beneath the dialog.
            _atlasWallpaperSetupOpen = true;
            _atlasMenu = AtlasMenu.None;
            _atlasDraggingPane = AtlasPane.None;
            _mapPointerPressed = false;
            _mapDragButton = -1;
            // While a publication is still applying, the chosen monitor, the applied flag and the
            // error are kept, so reopening shows that progress. Otherwise the selection starts
            // from the host's current monitor and old feedback is cleared.
            if (!_atlasWallpaperSetupApplying)
            {
                _atlasWallpaperSetupMonitor = _hostStatus == null ? null : _hostStatus.monitorDeviceName;
            }
            _atlasWallpaperSetupScroll = Vector2.zero;
            if (!_atlasWallpaperSetupApplying)
            {
                _atlasWallpaperSetupApplied = false;
                _atlasDesktopRequestError = null;
            }
            EnsureAtlasWallpaperSetupMonitor();
            GUI.FocusControl(null);
        }

        private void CloseAtlasWallpaperSetup()
        {
            _atlasWallpaperSetupOpen = false;
            GUI.FocusControl(null);
        }

        private void EnsureAtlasWallpaperSetupMonitor()
        {
            // During an apply the selection is frozen, because the publication targets the monitor
            // chosen when it started.
            if (_atlasWallpaperSetupApplying)
            {
                return;
            }
            // The selection is checked against the host's monitor list in four steps. A current
            // selection that is still listed (compared case-insensitively) is kept; otherwise the
            // primary named monitor is chosen, then the first named one, then null. Any change
            // also resets the applied flag.
            var monitors = _hostStatus == null ? null : _hostStatus.monitors;
            if (monitors == null || monitors.Length == 0)
            {
                _atlasWallpaperSetupMonitor = null;
                _atlasWallpaperSetupApplied = false;
                return;
            }
            if (Array.Exists(monitors, item => item != null && !String.IsNullOrEmpty(item.deviceName)
                && String.Equals(item.deviceName, _atlasWallpaperSetupMonitor, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            var monitor = Array.Find(monitors, item => item != null && item.primary && !String.IsNullOrEmpty(item.deviceName))
                ?? Array.Find(monitors, item => item != null && !String.IsNullOrEmpty(item.deviceName));
            _atlasWallpaperSetupMonitor = monitor == null ? null : monitor.deviceName;
            _atlasWallpaperSetupApplied = false;
        }

        private static bool IsAtlasWallpaperSetupApplied(HostStatus status, string deviceName)
        {
            // Applied means the host reports this exact monitor, compared case-insensitively, with
            // the wallpaper visible, ready, non-interactive, not occluded and with no error. A
            // null status or an empty device name gives false.
            return status != null
                && !String.IsNullOrEmpty(deviceName)
                && status.visible
                && status.wallpaperReady
                && !status.interactive
                && !status.wallpaperOccluded
                && String.IsNullOrEmpty(status.error)
                && String.Equals(status.monitorDeviceName, deviceName, StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshAtlasWallpaperSetupApplied()
        {
            // This only ever clears the flag; it is set by RefreshAtlasDesktopSettingRequest. If
            // the host later goes interactive, becomes occluded or moves to another monitor, the
            // dialog drops back out of the applied state.
            if (_atlasWallpaperSetupApplied && !IsAtlasWallpaperSetupApplied(_hostStatus, _atlasWallpaperSetupMonitor))
            {
                _atlasWallpaperSetupApplied = false;
            }
        }

        /// <summary>壁纸被其他动态壁纸遮挡时的提示；否则返回 null。</summary>
        private static string AtlasWallpaperOcclusionMessage(HostStatus status)
        {
            if (status == null || !status.wallpaperOccluded)
            {
                return null;
            }
            // When the host does not name the occluding app, the message uses the generic "other
            // live wallpaper" wording.
            var occluder = String.IsNullOrEmpty(status.wallpaperOccludingApp) ? "其他动态壁纸" : status.wallpaperOccludingApp;
            return "壁纸被 " + occluder + " 遮挡，请重新设置或关闭该屏幕的其他壁纸。";
        }

        private void ApplyAtlasWallpaperSetup()
        {
            // These conditions match the enabled state of the apply button, so a repeated or stray
            // call does nothing.
            if (World == null || !AtlasDesktopSettingsAvailable || _atlasDesktopRequestApplied != null || _atlasWallpaperSetupApplying || String.IsNullOrEmpty(_atlasWallpaperSetupMonitor))
            {
                return;
            }
            var monitor = _atlasWallpaperSetupMonitor;
            _atlasWallpaperSetupApplying = true;
            _atlasWallpaperSetupApplied = false;
            // Applying is set before the hand-off. Only RefreshAtlasDesktopSettingRequest clears
            // it, either on success (which also sets applied) or on any failure.
            BeginWallpaperSetupPublication(monitor);
        }

        private void DrawAtlasWallpaperSetup()
        {
            // Both checks run on every draw, so the dialog follows changes to the monitor list and
            // to the wallpaper state while it is open.
            EnsureAtlasWallpaperSetupMonitor();
            RefreshAtlasWallpaperSetupApplied();
            const float inset = 22f;
            // The dialog is at most 560×370, shrinks by one control height on a small atlas, and
            // is centered.
            var width = Mathf.Min(560f, _atlasWidth - AtlasPrimaryControlHeight);
            var height = Mathf.Min(370f, _atlasHeight - AtlasPrimaryControlHeight);
            var window = new Rect((_atlasWidth - width) * .5f, (_atlasHeight - height) * .5f, width, height);
            // A 35% black overlay dims the whole atlas. The paper fill is forced opaque and inset
            // 2px, then the surface is drawn over the full window rect.
            DrawPanel(new Rect(0f, 0f, _atlasWidth, _atlasHeight), new Color(0f, 0f, 0f, .35f));
            var paper = AtlasPaper;
            paper.a = 1f;
            DrawPanel(new Rect(window.x + 2f, window.y + 2f, window.width - 4f, window.height - 4f), paper);
            DrawAtlasSurface(window);
            AtlasText.Label(new Rect(window.x + inset, window.y + 18f, window.width - inset * 2f, 34f), "设置桌面壁纸", _headingStyle);
            // The scroll area leaves 62px at the top for the heading and 70px at the bottom for
            // the button row.
            GUILayout.BeginArea(new Rect(window.x + inset, window.y + 62f, window.width - inset * 2f, window.height - 132f));
            _atlasWallpaperSetupScroll = GUILayout.BeginScrollView(_atlasWallpaperSetupScroll, false, false);
            AtlasTextLayout.Label("将当前世界显示在所选屏幕的桌面上，可从系统托盘返回游戏。", _bodyStyle);
            GUILayout.Space(AtlasWindowGap);
            AtlasSubheading("选择屏幕");
            var monitors = _hostStatus == null ? null : _hostStatus.monitors;
            var enabled = GUI.enabled;
            // The monitor buttons are disabled while applying, so the target cannot change during
            // a publication.
            GUI.enabled = enabled && !_atlasWallpaperSetupApplying;
            if (monitors != null)
            {
                for (var i = 0; i < monitors.Length; i++)
                {
                    var monitor = monitors[i];
                    // Null or unnamed entries are skipped, but labels still use the raw array
                    // index. For a list of [null, A], monitor A is labelled screen 2.
                    if (monitor == null || String.IsNullOrEmpty(monitor.deviceName))
                    {
                        continue;
                    }
                    var selected = String.Equals(monitor.deviceName, _atlasWallpaperSetupMonitor, StringComparison.OrdinalIgnoreCase);
                    // Clicking the already selected monitor does nothing; picking another one
                    // clears the applied state.
                    if (AtlasTextLayout.Button(AtlasSettingsMonitorLabel(monitor, i), selected ? _atlasSelectedButtonStyle : _buttonStyle, GUILayout.Height(AtlasPrimaryControlHeight)) && !selected)
                    {
                        _atlasWallpaperSetupMonitor = monitor.deviceName;
                        _atlasWallpaperSetupApplied = false;
                    }
                }
            }
            GUI.enabled = enabled;
            if (_atlasWallpaperSetupMonitor == null)
            {
                AtlasTextLayout.Label(Application.isEditor ? "屏幕选择在独立程序中可用。" : "正在获取屏幕信息…", _mutedStyle);
            }
            GUILayout.Space(8f);
            // Once applied, a confirmation line replaces the whole feedback block.
            if (_atlasWallpaperSetupApplied)
            {
                AtlasTextLayout.Label("壁纸已设置，可回到桌面查看。", _bodyStyle);
            }
            else
            {
                DrawAtlasDesktopSettingFeedback();
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // The two buttons split the width left after 22px insets on both sides and a 10px gap.
            // A 560px window gives 253px per button.
            var buttonWidth = (window.width - 54f) * .5f;
            var cancel = new Rect(window.x + inset, window.yMax - 58f, buttonWidth, 38f);
            var apply = new Rect(cancel.xMax + 10f, cancel.y, buttonWidth, cancel.height);
            // Once applying or applied, cancel becomes close. CloseAtlasWallpaperSetup only hides
            // the dialog, so an apply in progress continues.
            if (DrawButton(cancel, _atlasWallpaperSetupApplied || _atlasWallpaperSetupApplying ? "关闭" : "取消", false))
            {
                CloseAtlasWallpaperSetup();
            }
            // The apply button uses the same gate as ApplyAtlasWallpaperSetup. Once applied, the
            // same button turns into "return to desktop".
            GUI.enabled = enabled && AtlasDesktopSettingsAvailable && World != null && _atlasDesktopRequestApplied == null && !_atlasWallpaperSetupApplying
                && !String.IsNullOrEmpty(_atlasWallpaperSetupMonitor);
            if (DrawButton(apply, _atlasWallpaperSetupApplied ? "回到桌面" : _atlasWallpaperSetupApplying ? "正在设置…" : "设为壁纸", true))
            {
                if (_atlasWallpaperSetupApplied)
                {
                    CloseAtlasWallpaperSetup();
                    ReturnToDesktop();
                }
                else
                {
                    ApplyAtlasWallpaperSetup();
                }
            }
            GUI.enabled = enabled;
        }

        private void SelectAtlasSettingsSection(int section)
        {
            // An invalid index is coerced to the display tab. Reselecting the current tab returns
            // early, so its scroll position is kept.
            if (section < 0 || section >= AtlasSettingsTabs.Length)
            {
                section = AtlasSettingsDisplaySection;
            }
            if (_atlasSettingsSection == section)
            {
                return;
            }
            _atlasSettingsSection = section;
            // A newly selected tab starts scrolled to the top with no text field focused.
            _atlasDrawerScroll = Vector2.zero;
            GUI.FocusControl(null);
        }

        private static float LoadAtlasSettingsScale()
        {
            // The current key is read and clamped to [1, AtlasMaximumScale].
            if (PlayerPrefs.HasKey(AtlasScalePreference))
            {
                return Mathf.Clamp(PlayerPrefs.GetFloat(AtlasScalePreference), 1f, AtlasMaximumScale);
            }
            // Without the current key, the legacy value is read as an absolute scale and divided
            // by AtlasScaleBaseline. For example, a legacy value of 1.5×baseline becomes 1.5, and
            // a missing legacy key gives 1. The result is clamped and then written under the
            // current key.
            var migrated = Mathf.Clamp(PlayerPrefs.GetFloat(AtlasLegacyScalePreference, AtlasScaleBaseline) / AtlasScaleBaseline, 1f, AtlasMaximumScale);
            PlayerPrefs.SetFloat(AtlasScalePreference, migrated);
            return migrated;
        }

        private void SetAtlasSettingsScale(float value)
        {
            // The value is rounded to hundredths before clamping: 1.234 becomes 1.23 and 0.95
            // becomes 1.00. The stored preference always equals _atlasScale.
            _atlasScale = Mathf.Clamp(Mathf.Round(value * 100f) / 100f, 1f, AtlasMaximumScale);
            PlayerPrefs.SetFloat(AtlasScalePreference, _atlasScale);
        }

        private static string AtlasSettingsMonitorLabel(MonitorStatus monitor, int index)
        {
            // The label shows a 1-based index, a primary marker and the resolution, e.g. index 1,
            // primary, 1920×1080 gives "屏幕 2（主屏） · 1920 × 1080".
            return "屏幕 " + (index + 1) + (monitor.primary ? "（主屏）" : "") + " · " + monitor.width + " × " + monitor.height;
        }

        private void RequestAtlasDesktopSetting(Action send, Predicate<HostStatus> applied)
        {
            // Only one request can be pending. A call while the host is unavailable or another
            // request is waiting is dropped without feedback.
            if (!AtlasDesktopSettingsAvailable || _atlasDesktopRequestApplied != null)
            {
                return;
            }
            // The current status object is kept as a reference snapshot. Confirmation later
            // requires a different status object, and only a host error that differs from this
            // snapshot's error fails the request.
            _atlasDesktopRequestStatus = _hostStatus;
            _atlasDesktopRequestApplied = applied;
            _atlasDesktopRequestDeadline = Time.realtimeSinceStartup + 20f;
            _atlasDesktopRequestError = null;
            try
            {
                // If send throws, its message becomes the request error. The request stays
                // registered until the next refresh reports the error and clears it.
                send();
            }
            catch (Exception exception)
            {
                _atlasDesktopRequestError = exception.Message;
            }
        }

        private void RefreshAtlasDesktopSettingRequest()
        {
            if (_atlasDesktopRequestApplied == null)
            {
                return;
            }
            // A lost host connection fails the request with a "not confirmed" message.
            if (!AtlasDesktopSettingsAvailable)
            {
                _atlasDesktopRequestError = "桌面宿主连接已中断，设置未确认。";
            }
            else
            {
                // The predicate is only tested against a status object received after the request.
                // For example, hiding when the host already reports hidden still waits for the
                // next status update.
                if (String.IsNullOrEmpty(_atlasDesktopRequestError)
                    && !ReferenceEquals(_hostStatus, _atlasDesktopRequestStatus)
                    && _atlasDesktopRequestApplied(_hostStatus))
                {
                    // A wallpaper setup apply in progress is promoted to applied only here, on
                    // confirmation.
                    if (_atlasWallpaperSetupApplying)
                    {
                        _atlasWallpaperSetupApplied = true;
                        _atlasWallpaperSetupApplying = false;
                    }
                    _atlasDesktopRequestApplied = null;
                    _atlasDesktopRequestStatus = null;
                    return;
                }
                // An error that was already in the snapshot is ignored, so a stale host error does
                // not fail a new request. Otherwise the 20-second real-time deadline ends the
                // wait.
                if (!String.IsNullOrEmpty(_hostStatus.error) && _hostStatus.error != _atlasDesktopRequestStatus.error)
                {
                    _atlasDesktopRequestError = _hostStatus.error;
                }
                else if (Time.realtimeSinceStartup >= _atlasDesktopRequestDeadline)
                {
                    _atlasDesktopRequestError = "未收到桌面设置确认，请重试。";
                }
            }
            // With no error, the request simply stays pending.
            if (String.IsNullOrEmpty(_atlasDesktopRequestError))
            {
                return;
            }
            // A failure is also copied to _localMessage, and the error field stays set so the
            // feedback block keeps showing it.
            _localMessage = _atlasDesktopRequestError;
            _atlasWallpaperSetupApplying = false;
            _atlasDesktopRequestApplied = null;
            _atlasDesktopRequestStatus = null;
        }

        private void DrawAtlasDesktopSettingFeedback()
        {
            // The lines stack in order: an editor or connection note, a pending note, the
            // occlusion warning, then the request error, or the host error if there is no request
            // error.
            if (Application.isEditor)
            {
                AtlasTextLayout.Label("编辑器可预览设置；壁纸控制在独立程序中生效。", _mutedStyle);
            }
            else if (!AtlasDesktopSettingsAvailable)
            {
                AtlasTextLayout.Label(_atlasDesktopConnectionError ?? "等待桌面宿主连接，壁纸控制暂不可用。", _mutedStyle);
            }
            if (_atlasDesktopRequestApplied != null)
            {
                AtlasTextLayout.Label("正在应用，等待桌面宿主确认…", _mutedStyle);
            }
            var occlusion = AtlasWallpaperOcclusionMessage(_hostStatus);
            if (occlusion != null)
            {
                AtlasTextLayout.Label(occlusion, _mutedStyle);
            }
            if (!String.IsNullOrEmpty(_atlasDesktopRequestError))
            {
                AtlasTextLayout.Label(_atlasDesktopRequestError, _mutedStyle);
            }
            else if (AtlasDesktopSettingsAvailable && !String.IsNullOrEmpty(_hostStatus.error))
            {
                AtlasTextLayout.Label(_hostStatus.error, _mutedStyle);
            }
        }

        /// <summary>单条水平分隔线，与墨棕主题一致。</summary>
        private void DrawAtlasSettingsRule()
        {
            // A one-pixel, full-width rect is reserved in every event but painted only on Repaint,
            // then 6px of spacing follows.
            var rule = GUILayoutUtility.GetRect(0f, 1f, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                DrawPanel(rule, AtlasSoft);
            }
            GUILayout.Space(6f);
        }

        /// <summary>Tab 样式：选中态以文字高亮与下划线区分。</summary>
        private void EnsureAtlasSettingsStyles()
        {
            // The styles are built once, so later changes to _buttonStyle or
            // _atlasSelectedButtonStyle do not reach the tabs.
            if (_atlasSettingsTabStyle != null)
            {
                return;
            }
            _atlasSettingsTabStyle = new GUIStyle(_buttonStyle)
            {
                wordWrap = false
            };
            _atlasSettingsSelectedTabStyle = new GUIStyle(_atlasSelectedButtonStyle);
            _atlasSettingsSelectedTabStyle.normal.textColor = Accent;
            _atlasSettingsSelectedTabStyle.hover.textColor = Accent;
        }

        /// <summary>重启播放模式时随程序集域一起重置静态宿主（场景里的实例已被销毁）。</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetAtlasUiSoundOwner()
        {
            _atlasUiSoundOwner = null;
        }

        /// <summary>
        /// Sounds are audible only in play mode, while this component is active, outside wallpaper
        /// mode and native map preview, and while the app has focus. The editor counts as focused.
        /// </summary>
        private bool AtlasUiSoundsAudible => Application.isPlaying && isActiveAndEnabled
            && !_wallpaperMode && !_nativeMapPreview && (Application.isEditor || Application.isFocused);

        private void LoadAtlasUiSoundSettings()
        {
            // Settings load once. A NaN or infinite saved value falls back to the default; any
            // other value is clamped to 0–1.
            if (_atlasUiSoundSettingsLoaded)
            {
                return;
            }
            _atlasUiSoundSettingsLoaded = true;
            var saved = PlayerPrefs.GetFloat(AtlasUiSoundVolumePreference, AtlasDefaultUiSoundVolume);
            _atlasUiSoundVolume = float.IsNaN(saved) || float.IsInfinity(saved)
                ? AtlasDefaultUiSoundVolume
                : Mathf.Clamp01(saved);
        }

        private void BeginAtlasUiSoundPass()
        {
            // The instance that last ran this becomes the target of the static QueueAtlasUiClick.
            _atlasUiSoundOwner = this;
        }

        /// <summary>
        /// A click queues sound 1. It is ignored when there is no owner or in presentation-only
        /// mode.
        /// </summary>
        internal static void QueueAtlasUiClick()
        {
            if (_atlasUiSoundOwner != null && !AtlasUiMotionControls.PresentationOnly)
            {
                _atlasUiSoundOwner.QueueAtlasUiSound(1);
            }
        }

        private void QueueAtlasUiSound(int sound)
        {
            if (!AtlasUiSoundsAudible)
            {
                return;
            }
            LoadAtlasUiSoundSettings();
            if (_atlasUiSoundVolume <= 0f)
            {
                return;
            }
            // The due time is set only when nothing is pending, so a burst of requests plays once,
            // AtlasUiSoundCoalesceSeconds after the first one.
            if (_atlasPendingUiSound == 0)
            {
                _atlasUiSoundDue = Time.unscaledTime + AtlasUiSoundCoalesceSeconds;
            }
            // Sound ids are 1 click, 2 open and 3 close. An open or close replaces whatever is
            // pending, but a click never replaces a pending open or close. So a click followed by
            // an open in one window plays the open sound.
            if (sound != 1 || _atlasPendingUiSound == 0)
            {
                _atlasPendingUiSound = sound;
            }
        }

        private void ObserveAtlasUiSounds()
        {
            // The set of visible UI keys is rebuilt each pass. Pane ids come from the visible
            // windows, or from the single pane when there are no windows, and offset values are
            // added for the menu root, paired menus, modals and the log.
            _atlasUiSoundNext.Clear();
            foreach (var window in _atlasWindows)
            {
                if (window.pane != AtlasPane.None && AtlasWindowVisible(window.pane))
                {
                    _atlasUiSoundNext.Add((int)window.pane);
                }
            }
            if (_atlasWindows.Count == 0 && _atlasPane != AtlasPane.None && AtlasWindowVisible(_atlasPane))
            {
                _atlasUiSoundNext.Add((int)_atlasPane);
            }
            if (AtlasNavigationRoot != AtlasMenu.None)
            {
                _atlasUiSoundNext.Add(1000 + (int)AtlasNavigationRoot);
            }
            if (AtlasNavigationHasPairedMenus)
            {
                _atlasUiSoundNext.Add(1002);
            }
            if (AtlasActiveModal != AtlasModal.None)
            {
                _atlasUiSoundNext.Add(2000 + (int)AtlasActiveModal);
            }
            if (AtlasLogIsVisible)
            {
                _atlasUiSoundNext.Add(3000);
            }
            var worldId = World == null ? null : World.worldId;
            // A comparison happens only against a baseline from the same world. On the first pass
            // or after a world change, the pending sound is dropped and the set becomes the new
            // baseline silently.
            if (_atlasUiSoundBaselineReady && _atlasUiSoundWorldId == worldId)
            {
                var opened = false;
                var closed = false;
                foreach (var key in _atlasUiSoundNext)
                {
                    if (!_atlasUiSoundVisible.Contains(key))
                    {
                        opened = true;
                        break;
                    }
                }
                foreach (var key in _atlasUiSoundVisible)
                {
                    if (!_atlasUiSoundNext.Contains(key))
                    {
                        closed = true;
                        break;
                    }
                }
                // 打开优先：关闭 A 并同帧打开 B 时，显示专属“打开”音效。
                if (opened)
                {
                    QueueAtlasUiSound(2);
                }
                else if (closed)
                {
                    QueueAtlasUiSound(3);
                }
            }
            else
            {
                _atlasPendingUiSound = 0;
            }
            // The two collections swap roles instead of being reallocated. The old set is cleared
            // at the start of the next call.
            var previous = _atlasUiSoundVisible;
            _atlasUiSoundVisible = _atlasUiSoundNext;
            _atlasUiSoundNext = previous;
            _atlasUiSoundWorldId = worldId;
            _atlasUiSoundBaselineReady = true;
        }

        /// <summary>
        /// Clearing the baseline makes the next ObserveAtlasUiSounds record the current UI
        /// silently, without an open or close sound.
        /// </summary>
        private void ResetAtlasUiSoundBaseline()
        {
            _atlasUiSoundBaselineReady = false;
            _atlasUiSoundVisible.Clear();
            _atlasUiSoundNext.Clear();
            _atlasPendingUiSound = 0;
        }

        private void FlushAtlasUiSound()
        {
            // While inaudible, any pending sound is discarded and any playing sound is stopped.
            if (!AtlasUiSoundsAudible)
            {
                _atlasPendingUiSound = 0;
                if (_atlasUiSoundSource != null)
                {
                    _atlasUiSoundSource.Stop();
                }
                return;
            }
            // The sound stays pending until its due time and while deferred window actions remain
            // queued.
            if (_atlasPendingUiSound == 0 || Time.unscaledTime < _atlasUiSoundDue || _atlasWindowActions.Count > 0)
            {
                return;
            }
            var sound = _atlasPendingUiSound;
            // The pending slot is cleared before the volume check, so a muted sound is dropped
            // rather than kept.
            _atlasPendingUiSound = 0;
            LoadAtlasUiSoundSettings();
            if (_atlasUiSoundVolume <= 0f)
            {
                return;
            }
            // The clips are loaded once from Resources, at indices 0–2 for sounds 1–3. A missing
            // clip logs a warning once and is then skipped silently whenever it is requested.
            if (!_atlasUiSoundClipsLoaded)
            {
                _atlasUiSoundClipsLoaded = true;
                string[] names = { "Click", "PanelOpen", "PanelClose" };
                for (var i = 0; i < names.Length; i++)
                {
                    _atlasUiSoundClips[i] = Resources.Load<AudioClip>("Audio/UI/" + names[i]);
                    if (_atlasUiSoundClips[i] == null)
                    {
                        Debug.LogWarning("界面音效资源未找到：Audio/UI/" + names[i]);
                    }
                }
            }
            var clip = _atlasUiSoundClips[sound - 1];
            if (clip == null)
            {
                return;
            }
            // A 2D AudioSource is created lazily on a child object. It has no doppler, keeps
            // playing while the listener is paused, and bypasses reverb zones.
            if (_atlasUiSoundSource == null)
            {
                var child = new GameObject("Atlas UI Sounds");
                child.transform.SetParent(transform, false);
                _atlasUiSoundSource = child.AddComponent<AudioSource>();
                _atlasUiSoundSource.playOnAwake = false;
                _atlasUiSoundSource.loop = false;
                _atlasUiSoundSource.spatialBlend = 0f;
                _atlasUiSoundSource.dopplerLevel = 0f;
                _atlasUiSoundSource.ignoreListenerPause = true;
                _atlasUiSoundSource.bypassReverbZones = true;
            }
            // Stopping first lets a new sound cut off the previous one. Volume is set on every
            // play, so settings changes take effect at once.
            _atlasUiSoundSource.Stop();
            _atlasUiSoundSource.clip = clip;
            _atlasUiSoundSource.volume = _atlasUiSoundVolume;
            _atlasUiSoundSource.Play();
        }
    }
}
