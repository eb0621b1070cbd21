/*
 * Draws the chronicle pane, a month timeline and a floating log window, and runs a history-review
 * session against the bridge. Entering history pauses a running world with a "pause" command, then
 * asks for the month with "historyAt". Replies are matched by id through _atlasHistoryRequests,
 * and a valid frame replaces the map. ReturnToNow clears all session state, repaints the live
 * world and sends "start" when the world was running before the session. UpdateAtlasHistoryState,
 * called at draw and reply time, ends sessions whose world or tab changed and times out pending
 * requests; window-changing calls are queued while AtlasDeferWindowChange is set.
 */
using System;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Lays out the chronicle: a header row, status and error lines, the year canvas and a
        /// footer. In history mode (tab 2) the country is _historyCountryId when positive, else
        /// _selectedId, so the review keeps the country chosen when the session began.
        /// </summary>
        private void DrawAtlasChronicle()
        {
            // Runs before historyMode is read, so a session whose world or tab changed has already
            // ended when this frame is drawn.
            UpdateAtlasHistoryState();
            var historyMode = _tab == 2;
            var countryId = historyMode && _historyCountryId > 0 ? _historyCountryId : _selectedId;
            if (World == null)
            {
                AtlasTextLayout.Label("创建世界后可查看纪事。", _bodyStyle);
                return;
            }
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label(AtlasChronicleFilterTitle(countryId), _mutedStyle,
                GUILayout.MinWidth(140f), GUILayout.ExpandWidth(true));
            if (AtlasTextLayout.Button("筛选", _buttonStyle, GUILayout.Width(64f), GUILayout.Height(AtlasControlHeight)))
                OpenAtlasPane(AtlasPane.ChronicleFilters);
            if (historyMode)
            {
                var wasEnabled = GUI.enabled;
                // Enabled only once a history frame has loaded; restoring wasEnabled afterwards
                // keeps any outer disabled state intact.
                GUI.enabled = wasEnabled && _historyFrame != null;
                if (AtlasTextLayout.Button("当时国情", _buttonStyle,
                        GUILayout.Width(AtlasDossierLabelWidth), GUILayout.Height(AtlasControlHeight)))
                    OpenAtlasPane(AtlasPane.HistoricalCountry);
                GUI.enabled = wasEnabled;
            }
            else
            {
                var range = _snapshot == null ? null : _snapshot.historyRange;
                var wasEnabled = GUI.enabled;
                // A click needs the button enabled, which requires range to be non-null, so
                // range.lastElapsedMonth below is never read on null. Review also stays off while
                // a read is loading or while the snapshot is busy.
                GUI.enabled = wasEnabled && range != null && !AtlasHistoryLoading && (_snapshot == null || !_snapshot.busy);
                if (AtlasTextLayout.Button("月份回看", _buttonStyle,
                        GUILayout.Width(AtlasDossierLabelWidth), GUILayout.Height(AtlasControlHeight)))
                    EnterAtlasHistory(range.lastElapsedMonth);
                GUI.enabled = wasEnabled;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            CultivationFollows(0);
            // Filter 3 with no followed countries and no followed people shows a hint above the
            // list.
            if (_historyFilter == 3 && _atlasFollowedCountries.Count == 0 && _cultFollowedPeople.Count == 0)
                AtlasTextLayout.Label("关注宗门或修士后，这里会显示相关纪事。", _mutedStyle);
            // A pending resume id means a "start" is still unanswered, so that message replaces
            // the month-read message.
            if (AtlasHistoryLoading)
                AtlasTextLayout.Label(!string.IsNullOrEmpty(_atlasHistoryResumeId)
                    ? "正在恢复当前世界…"
                    : "正在读取 " + AtlasHistoryDate(_requestedHistoryMonth) + "…", _mutedStyle);
            if (!string.IsNullOrEmpty(_atlasHistoryError))
            {
                AtlasTextLayout.Label(_atlasHistoryError, _bodyStyle);
                // Retry is offered only in history mode, when nothing is loading and a scrub month
                // is known, i.e. not -1.
                if (historyMode && !AtlasHistoryLoading && _atlasHistoryScrubMonth >= 0
                    && AtlasTextLayout.Button("重试读取", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                    EnterAtlasHistory(_atlasHistoryScrubMonth);
            }
            // Rebuilds _atlasChronicleYears for the current country. When it is empty, filter 0
            // gets one message, and other filters tell a world with no events apart from a filter
            // that matched none.
            RefreshAtlasChronicleYears(countryId);
            if (_atlasChronicleYears.Length == 0)
            {
                AtlasTextLayout.Label(_historyFilter == 0
                    ? "世界尚无大事。"
                    : World.events == null || World.events.Length == 0
                        ? "世界尚无事件。"
                        : "此筛选下暂无事件。", _mutedStyle);
            }
            else
            {
                GUILayout.BeginHorizontal();
                // Total of events over all listed years; filter 0 uses a different noun than the
                // other filters.
                AtlasTextLayout.Label(_atlasChronicleYears.Sum(year => year.events.Length).ToString()
                    + (_historyFilter == 0 ? " 条大事" : " 条纪事"), _mutedStyle,
                    GUILayout.MinWidth(96f), GUILayout.ExpandWidth(true));
                // The three buttons set _atlasChronicleCanvasFocus to -1, 1 and 2 respectively.
                if (AtlasTextLayout.Button("最早", _buttonStyle, GUILayout.Width(60f), GUILayout.Height(AtlasControlHeight)))
                    _atlasChronicleCanvasFocus = -1;
                if (AtlasTextLayout.Button("最近", _buttonStyle, GUILayout.Width(60f), GUILayout.Height(AtlasControlHeight)))
                    _atlasChronicleCanvasFocus = 1;
                if (AtlasTextLayout.Button("全图", _buttonStyle, GUILayout.Width(60f), GUILayout.Height(AtlasControlHeight)))
                    _atlasChronicleCanvasFocus = 2;
                GUILayout.EndHorizontal();
                // History mode keeps 150 px below the canvas for the date line and return button,
                // live mode 80 px; the floor is 70. Example: body 400 gives 250 in history mode
                // and 320 live; body 180 in history mode gives 30, raised to 70.
                var canvasHeight = Mathf.Max(70f, _atlasChronicleBody.height - (historyMode ? 150f : 80f));
                var canvas = GUILayoutUtility.GetRect(0f, canvasHeight, GUILayout.ExpandWidth(true), GUILayout.Height(canvasHeight));
                DrawAtlasChronicleYears(canvas);
            }
            GUILayout.Space(4f);
            if (historyMode && _historyFrame != null)
                AtlasTextLayout.Label("历史回看 · " + AtlasHistoryDate(_historyFrame.elapsedMonth), _mutedStyle);
            else if (_snapshot != null && _snapshot.busy)
                AtlasTextLayout.Label("本月推演中，完成后可进入回看。", _mutedStyle);
            // The return button appears only during a review.
            if (historyMode && AtlasTextLayout.Button("返回现在", _accentButtonStyle, GUILayout.Height(AtlasControlHeight)))
                ReturnToNow();
        }

        /// <summary>
        /// The active filter is drawn with the selected style.
        /// </summary>
        private void DrawAtlasChronicleFilter(string label, int filter)
        {
            if (AtlasTextLayout.Button(label, _historyFilter == filter ? _atlasSelectedButtonStyle : _buttonStyle,
                    GUILayout.Height(AtlasControlHeight)))
                SetAtlasChronicleFilter(filter);
        }

        /// <summary>
        /// While window changes are deferred, the same call is queued and rerun later. Otherwise
        /// the drawer scroll resets so the new list starts at the top.
        /// </summary>
        private void SetAtlasChronicleFilter(int filter)
        {
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => SetAtlasChronicleFilter(filter));
                return;
            }
            _historyFilter = filter;
            _atlasDrawerScroll = Vector2.zero;
        }

        /// <summary>
        /// The card is as tall as the date plus preview text needs in the plain style at the card
        /// width, plus 4, and never under 66. The width is the drawer width minus 70, floored at
        /// 80.
        /// </summary>
        private void DrawAtlasChronicleEvent(WorldEventData item)
        {
            EnsureAtlasChronicleCardStyle();
            var width = Mathf.Max(80f, AtlasDrawerRect.width - 70f);
            var preview = AtlasChroniclePreview(item, width);
            var text = AtlasChronicleEventDate(item) + "\n" + preview + "  ›";
            var height = Mathf.Max(66f,
                AtlasEventStyles(_atlasChronicleCardStyle).plain.CalcHeight(new GUIContent(text), width) + 4f);
            if (DrawAtlasEventButton(text, item, _atlasChronicleCardStyle, GUILayout.MinHeight(height)))
                SelectAtlasChronicleEvent(item);
        }

        /// <summary>
        /// Draws the month timeline. The shown month is the frame's month; with no frame it is the
        /// scrub month, floored at 0 so an unset -1 reads as month 0.
        /// </summary>
        private void DrawAtlasTimeline()
        {
            UpdateAtlasHistoryState();
            var rect = AtlasTimelineRect;
            DrawAtlasSurface(rect);
            var range = _snapshot == null ? null : _snapshot.historyRange;
            var month = _historyFrame == null ? Math.Max(0, _atlasHistoryScrubMonth) : _historyFrame.elapsedMonth;
            var buttonsX = rect.xMax - 280f;
            AtlasText.Label(new Rect(rect.x + 16f, rect.y + 10f, Math.Max(80f, rect.width - 312f), AtlasControlHeight),
                _historyFrame == null
                    ? AtlasHistoryLoading ? "读取历史中" : "历史尚未载入"
                    : AtlasHistoryDate(month) + "初疆域", _bodyStyle);
            var wasEnabled = GUI.enabled;
            // Previous is enabled only above the first recorded month and next only below the
            // last, and neither while loading. Restoring wasEnabled before the return button keeps
            // it always usable.
            GUI.enabled = wasEnabled && range != null && !AtlasHistoryLoading && month > range.firstElapsedMonth;
            if (DrawButton(new Rect(buttonsX, rect.y + 8f, 72f, 34f), "上月", false))
                ReadAtlasHistoryMonth(month - 1);
            GUI.enabled = wasEnabled && range != null && !AtlasHistoryLoading && month < range.lastElapsedMonth;
            if (DrawButton(new Rect(buttonsX + 80f, rect.y + 8f, 72f, 34f), "下月", false))
                ReadAtlasHistoryMonth(month + 1);
            GUI.enabled = wasEnabled;
            if (DrawButton(new Rect(buttonsX + 160f, rect.y + 8f, 104f, 34f), "返回现在", true))
                ReturnToNow();
            // Without a history range there is nothing to scrub, so the slider and ticks are
            // skipped.
            if (range == null)
                return;
            var slider = new Rect(rect.x + 24f, rect.y + 54f, Math.Max(10f, rect.width - 48f), 20f);
            // A range of a single month leaves the slider disabled.
            GUI.enabled = wasEnabled && !AtlasHistoryLoading && range.lastElapsedMonth > range.firstElapsedMonth;
            // -1 means no scrub position yet, so the slider starts at the shown month.
            if (_atlasHistoryScrubMonth < 0)
                _atlasHistoryScrubMonth = month;
            var scrubbed = Mathf.RoundToInt(GUI.HorizontalSlider(slider, _atlasHistoryScrubMonth,
                range.firstElapsedMonth, range.lastElapsedMonth));
            // Only a change made while enabled starts a scrub. The read waits until the slider is
            // released (no hot control, or a mouse-up), so dragging across months sends one
            // request, not one per frame.
            if (GUI.enabled && scrubbed != _atlasHistoryScrubMonth)
                _atlasHistoryScrubbing = true;
            _atlasHistoryScrubMonth = Mathf.Clamp(scrubbed, range.firstElapsedMonth, range.lastElapsedMonth);
            if (GUI.enabled && _atlasHistoryScrubbing
                && (GUIUtility.hotControl == 0 || Event.current.rawType == EventType.MouseUp))
            {
                _atlasHistoryScrubbing = false;
                // Releasing on the month already shown sends no read.
                if (_atlasHistoryScrubMonth != month)
                    ReadAtlasHistoryMonth(_atlasHistoryScrubMonth);
            }
            GUI.enabled = wasEnabled;
            // Built once on first draw and reused afterwards.
            if (_atlasHistoryTickStyle == null)
                _atlasHistoryTickStyle = new GUIStyle(_mutedStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    padding = new RectOffset()
                };
            // At most 5 ticks, fewer for short ranges. Example: months 10 to 22 give 5 ticks at t
            // 0, 0.25, 0.5, 0.75, 1, which are months 10, 13, 16, 19, 22. A single month gives one
            // tick centred at t 0.5. Labels are 120 px wide, centred on points inset 56 px from
            // each slider end.
            var ticks = Math.Min(5, range.lastElapsedMonth - range.firstElapsedMonth + 1);
            for (var i = 0; i < ticks; i++)
            {
                var t = ticks == 1 ? 0.5f : (float)i / (ticks - 1);
                var tickMonth = Mathf.RoundToInt(Mathf.Lerp(range.firstElapsedMonth, range.lastElapsedMonth, t));
                AtlasText.Label(new Rect(Mathf.Lerp(slider.x + 56f, slider.xMax - 56f, t) - 60f, rect.y + 76f, 120f, 23f),
                    AtlasHistoryDate(tickMonth), _atlasHistoryTickStyle);
            }
            // The status line is drawn only when the timeline is at least 120 px tall; it shows
            // loading, then any error, else the scrub month.
            if (rect.height >= 120f)
                AtlasText.Label(new Rect(rect.x + 18f, rect.y + 100f, rect.width - 36f, 26f),
                    AtlasHistoryLoading
                        ? "读取中 · " + AtlasHistoryDate(_requestedHistoryMonth)
                        : !string.IsNullOrEmpty(_atlasHistoryError)
                            ? _atlasHistoryError
                            : "拖动选择月份 · " + AtlasHistoryDate(_atlasHistoryScrubMonth), _mutedStyle);
        }

        /// <summary>
        /// Converts an elapsed-month value to a year/month label. The reference point is the loaded
        /// frame, else the live world, else year 1 month 1 at elapsed 0. Example: reference year 3
        /// month 5 at elapsed 40, query 37: total = 24 + 4 + 37 − 40 = 25, which is year 3 month 2.
        /// Negative totals clamp to year 1 month 1.
        /// </summary>
        private string AtlasHistoryDate(int elapsedMonth)
        {
            var year = _historyFrame != null ? _historyFrame.year : World == null ? 1 : World.year;
            var month = _historyFrame != null ? _historyFrame.month : World == null ? 1 : World.month;
            var current = _historyFrame != null ? _historyFrame.elapsedMonth : World == null ? 0 : World.elapsedMonths;
            var total = Math.Max(0, (year - 1) * 12 + month - 1 + elapsedMonth - current);
            return "第 " + (total / 12 + 1) + " 年 " + (total % 12 + 1) + " 月";
        }

        /// <summary>
        /// Starts or moves a review. The checks run in order: map loading, deferral, leaving the
        /// draft, range, busy, already loading.
        /// </summary>
        private void EnterAtlasHistory(int elapsedMonth)
        {
            if (AtlasMapIsLoading)
                return;
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => EnterAtlasHistory(elapsedMonth));
                return;
            }
            if (!CanLeaveAtlasDraft())
                return;
            var range = _snapshot == null ? null : _snapshot.historyRange;
            if (World == null || range == null || elapsedMonth < range.firstElapsedMonth || elapsedMonth > range.lastElapsedMonth)
            {
                _localMessage = "这个月份没有可回看的历史记录。";
                return;
            }
            // _snapshot is non-null here, because range came from it.
            if (_snapshot.busy)
            {
                _localMessage = "本月推演中，请完成后再回看历史。";
                return;
            }
            if (AtlasHistoryLoading)
                return;
            _atlasHistoryError = null;
            // Captured only when a session starts, so later calls in the same session keep the
            // original running state, world id and country, which ReturnToNow uses to decide on
            // resuming.
            if (!_atlasHistorySession)
            {
                _atlasHistorySession = true;
                _atlasHistoryWorldId = World.worldId;
                _atlasHistoryWasRunning = !World.isPaused;
                _historyCountryId = _selectedId;
            }
            _tab = 2;
            if (_atlasPane != AtlasPane.Chronicle)
                OpenAtlasPane(AtlasPane.Chronicle);
            _atlasMenu = AtlasMenu.None;
            _atlasHistoryScrubMonth = elapsedMonth;
            _requestedHistoryMonth = elapsedMonth;
            // A running world is paused first; the pause reply handler then reads the stored
            // month. An already paused world is read directly. A failed send ends loading with an
            // error.
            if (!World.isPaused)
            {
                _atlasHistoryPauseId = SendAtlasHistoryCommand("pause", elapsedMonth);
                if (string.IsNullOrEmpty(_atlasHistoryPauseId))
                    FailAtlasHistoryRead("暂停失败，请重试。" + _localMessage);
            }
            else
                ReadAtlasHistoryMonth(elapsedMonth);
        }

        /// <summary>
        /// Needs an open session on the same world. If the world runs again, the request goes back
        /// through EnterAtlasHistory to pause it first. The month is clamped into the recorded
        /// range.
        /// </summary>
        private void ReadAtlasHistoryMonth(int elapsedMonth)
        {
            var range = _snapshot == null ? null : _snapshot.historyRange;
            if (!_atlasHistorySession || range == null || World == null || World.worldId != _atlasHistoryWorldId)
                return;
            if (!World.isPaused)
            {
                EnterAtlasHistory(elapsedMonth);
                return;
            }
            elapsedMonth = Mathf.Clamp(elapsedMonth, range.firstElapsedMonth, range.lastElapsedMonth);
            _atlasHistoryError = null;
            _requestedHistoryMonth = elapsedMonth;
            _atlasHistoryScrubMonth = elapsedMonth;
            _atlasHistoryReadId = SendAtlasHistoryCommand("historyAt", elapsedMonth);
            if (string.IsNullOrEmpty(_atlasHistoryReadId))
                FailAtlasHistoryRead("历史读取失败：" + _localMessage);
        }

        /// <summary>
        /// Send returns an id, and null or empty means nothing was sent, so nothing is recorded.
        /// Each request stores the session world id and resets the timer that
        /// UpdateAtlasHistoryState checks for its 20 s timeout.
        /// </summary>
        private string SendAtlasHistoryCommand(string command, int month)
        {
            var id = Send(new BridgeCommand { cmd = command, elapsedMonth = month });
            if (!string.IsNullOrEmpty(id))
            {
                _atlasHistoryRequests[id] = new AtlasHistoryRequest
                {
                    command = command,
                    month = month,
                    worldId = _atlasHistoryWorldId
                };
                _atlasHistoryRequestTime = Time.unscaledTime;
            }
            return id;
        }

        /// <summary>
        /// Returns false for replies not sent from here, so other handlers can take them. A matched
        /// request is removed first. A reply for another world is consumed but ignored.
        /// </summary>
        private bool HandleAtlasHistoryReply(BridgeReply reply)
        {
            UpdateAtlasHistoryState();
            if (string.IsNullOrEmpty(reply.id) || !_atlasHistoryRequests.TryGetValue(reply.id, out var request))
                return false;
            _atlasHistoryRequests.Remove(reply.id);
            if (World == null || World.worldId != request.worldId
                || reply.snapshot != null && reply.snapshot.world != null && reply.snapshot.world.worldId != request.worldId)
                return true;
            if (request.command == "historyAt")
            {
                // Ignored if the session ended, the tab changed, or a newer read replaced this
                // one, since _atlasHistoryReadId holds only the latest id.
                if (!_atlasHistorySession || _tab != 2 || reply.id != _atlasHistoryReadId)
                    return true;
                _atlasHistoryReadId = null;
                var frame = reply.history;
                // The frame must have cells for exactly width × height tiles, computed in long so
                // large sizes cannot overflow int, and the same size as the live world. Example:
                // 200 × 100 needs 20000 cells.
                if (!reply.ok || frame == null || frame.cells == null || frame.width <= 0 || frame.height <= 0
                    || (long)frame.width * frame.height != frame.cells.Length
                    || frame.width != World.width || frame.height != World.height)
                {
                    FailAtlasHistoryRead("历史读取失败：" + (reply.error ?? "记录缺失或格式无效。"));
                    return true;
                }
                // The snapshot is applied before the frame. The history world is then stripped of
                // armies and wars and marked paused at the frame's month.
                if (reply.snapshot != null)
                    ApplySnapshot(reply.snapshot);
                ApplyHistoryFrame(frame);
                _historyWorld.armies = null;
                _historyWorld.wars = null;
                _historyWorld.elapsedMonths = frame.elapsedMonth;
                _historyWorld.isPaused = true;
                _atlasHistoryScrubMonth = frame.elapsedMonth;
                // When the bridge returns a different month than asked, the note explains that the
                // nearest record is shown.
                _atlasHistoryError = frame.elapsedMonth == request.month ? null : "该月无独立快照，已显示最近的历史记录。";
                return true;
            }
            // Non-read replies apply their snapshot before their command-specific handling.
            if (reply.snapshot != null)
                ApplySnapshot(reply.snapshot);
            // Only the current pause id counts. The read goes ahead only if the session is still
            // open and the world is now paused.
            if (request.command == "pause" && reply.id == _atlasHistoryPauseId)
            {
                _atlasHistoryPauseId = null;
                if (_atlasHistorySession)
                {
                    if (!reply.ok || World == null || !World.isPaused)
                        FailAtlasHistoryRead("暂停失败：" + (reply.error ?? "世界仍在运行，请重试。"));
                    else
                        ReadAtlasHistoryMonth(request.month);
                }
            }
            // A failed "start" from ReturnToNow is reported; the session is already closed.
            if (request.command == "start" && !reply.ok)
                _localMessage = "已返回现在，恢复运行失败：" + (reply.error ?? "请手动继续。");
            // Clears the pending resume marker, which the chronicle's loading message also reads.
            if (reply.id == _atlasHistoryResumeId)
                _atlasHistoryResumeId = null;
            return true;
        }

        /// <summary>
        /// Clears the pending read and pause ids, so late replies with those ids fail the id checks
        /// and are ignored. The session stays open, so the user can retry or return.
        /// </summary>
        private void FailAtlasHistoryRead(string error)
        {
            _atlasHistoryReadId = null;
            _atlasHistoryPauseId = null;
            _requestedHistoryMonth = -1;
            _atlasHistoryError = error;
            _atlasHistoryScrubbing = false;
            _localMessage = error;
        }

        /// <summary>
        /// A session whose world vanished or changed ends without resuming, and the chronicle jumps
        /// to the latest events; leaving tab 2 also ends it. Pending requests time out after 20 s
        /// of unscaled time.
        /// </summary>
        private void UpdateAtlasHistoryState()
        {
            if (_atlasHistorySession && (World == null || World.worldId != _atlasHistoryWorldId))
            {
                _atlasHistoryWasRunning = false;
                ReturnToNow();
                _atlasChronicleCanvasFocus = 1;
            }
            else if (_atlasHistorySession && _tab != 2)
                ReturnToNow();
            if (AtlasHistoryLoading && Time.unscaledTime - _atlasHistoryRequestTime > 20f)
            {
                var resuming = !string.IsNullOrEmpty(_atlasHistoryResumeId);
                _atlasHistoryResumeId = null;
                FailAtlasHistoryRead(resuming ? "恢复状态未确认，请检查当前暂停状态。" : "历史读取超时，请重试或返回现在。");
            }
        }

        /// <summary>
        /// resume is computed before the session fields are cleared. The live map is repainted, and
        /// "start" is sent only when the same world was running when the session began.
        /// </summary>
        private void ReturnToNow()
        {
            if (AtlasDeferWindowChange)
            {
                _atlasWindowActions.Enqueue(() => ReturnToNow());
                return;
            }
            var resume = _atlasHistoryWasRunning && World != null && World.worldId == _atlasHistoryWorldId;
            _atlasHistorySession = false;
            _atlasHistoryReadId = null;
            _atlasHistoryPauseId = null;
            _historyFrame = null;
            _historyWorld = null;
            _historyCountryId = 0;
            _requestedHistoryMonth = -1;
            _atlasHistoryScrubMonth = -1;
            _atlasHistoryScrubbing = false;
            _atlasHistoryError = null;
            _tab = 0;
            if (World != null)
                PaintMap(World);
            if (resume)
            {
                // "start" needs no month, so 0 is sent; its reply goes through
                // HandleAtlasHistoryReply.
                _atlasHistoryResumeId = SendAtlasHistoryCommand("start", 0);
                if (string.IsNullOrEmpty(_atlasHistoryResumeId))
                    _localMessage = "已返回现在，恢复运行失败：" + _localMessage;
            }
            _atlasHistoryWasRunning = false;
        }

        /// <summary>
        /// During a review on tab 2 with a history world, identities come from that world's
        /// countries, otherwise from the live world's, or null if there is none.
        /// </summary>
        private CountryData[] AtlasIdentityCountries
        {
            get
            {
                if (_tab != 2 || _historyWorld == null)
                    return World != null ? World.countries : null;
                return _historyWorld.countries;
            }
        }

        /// <summary>
        /// Without an event, both country ids are 0.
        /// </summary>
        private string AtlasEventIdentityText(string plainText, WorldEventData item = null)
        {
            return AtlasCountryIdentity.Highlight(plainText, AtlasIdentityCountries,
                item == null ? 0 : item.countryId, item == null ? 0 : item.otherCountryId);
        }

        /// <summary>
        /// Plain and rich-text copies are cached per source style. The cache is emptied whole at 32
        /// entries to bound its size, and font size is copied on each call in case the source
        /// changed after caching.
        /// </summary>
        private AtlasIdentityStyles AtlasEventStyles(GUIStyle source)
        {
            if (!_atlasIdentityStyles.TryGetValue(source, out var styles))
            {
                if (_atlasIdentityStyles.Count >= 32)
                    _atlasIdentityStyles.Clear();
                styles = new AtlasIdentityStyles
                {
                    plain = new GUIStyle(source) { richText = false },
                    marked = new GUIStyle(source) { richText = true }
                };
                _atlasIdentityStyles[source] = styles;
            }
            styles.plain.fontSize = styles.marked.fontSize = source.fontSize;
            return styles;
        }

        /// <summary>
        /// Both the plain text with its plain style and the highlighted text with its rich-text
        /// style go to the layout helper.
        /// </summary>
        private void DrawAtlasEventLabel(string text, WorldEventData item, GUIStyle source, params GUILayoutOption[] options)
        {
            var styles = AtlasEventStyles(source);
            AtlasTextLayout.Label(new GUIContent(text), styles.plain, AtlasEventIdentityText(text, item), styles.marked, options);
        }

        private void DrawAtlasEventLabel(Rect rect, string text, WorldEventData item, GUIStyle source, string tooltip = null)
        {
            var styles = AtlasEventStyles(source);
            AtlasText.Label(rect, new GUIContent(text, tooltip), styles.plain, AtlasEventIdentityText(text, item), styles.marked);
        }

        private bool DrawAtlasEventButton(string text, WorldEventData item, GUIStyle source, params GUILayoutOption[] options)
        {
            var styles = AtlasEventStyles(source);
            return AtlasTextLayout.Button(new GUIContent(text), styles.plain, AtlasEventIdentityText(text, item), styles.marked, options);
        }

        private bool AtlasLogWindowIsDragging => _atlasDraggingLogWindow != null;

        private bool AtlasLogOwnsFocus => AtlasLogIsVisible && _atlasLogFocused;

        /// <summary>
        /// A point counts as covered only while the log is visible and focused.
        /// </summary>
        private bool AtlasLogCoversPoint(Vector2 point)
        {
            return AtlasLogOwnsFocus && GetAtlasLogFloatingRect().Contains(point);
        }

        /// <summary>
        /// Focus follows only visibility changes: showing the log focuses it, hiding unfocuses it,
        /// otherwise focus stays as set by clicks.
        /// </summary>
        private void SyncAtlasLogFocus()
        {
            var visible = AtlasLogIsVisible;
            if (visible != _atlasLogWasVisible)
                _atlasLogFocused = visible;
            _atlasLogWasVisible = visible;
        }

        /// <summary>
        /// Requested size is 830 wide and 450 or 320 tall when expanded or collapsed; the first
        /// position is 16% and 18% of the atlas size.
        /// </summary>
        private Rect GetAtlasLogFloatingRect()
        {
            return GetAtlasLogWindowRect(_atlasLogWindow,
                new Vector2(830f, _atlasLogExpanded ? 450f : 320f),
                new Vector2(_atlasWidth * 0.16f, _atlasHeight * 0.18f));
        }

        /// <summary>
        /// Width is at most atlas width − 36 (not under 160), height at most atlas height − 112
        /// (not under 180). Saved state is read once per state object. The position keeps 18 px
        /// side margins, 16 px at the top and 94 px at the bottom. Example: atlas 1000 × 700,
        /// expanded: 830 × 450, x in 18–152, y in 16–156.
        /// </summary>
        private Rect GetAtlasLogWindowRect(AtlasLogWindowState state, Vector2 size, Vector2 initial)
        {
            size.x = Mathf.Min(size.x, Mathf.Max(160f, _atlasWidth - 36f));
            size.y = Mathf.Min(size.y, Mathf.Max(180f, _atlasHeight - 112f));
            if (!state.loaded)
            {
                state.position = new Vector2(
                    PlayerPrefs.GetFloat(state.key + ".x", initial.x),
                    PlayerPrefs.GetFloat(state.key + ".y", initial.y));
                state.pinned = PlayerPrefs.GetInt(state.key + ".pinned", 0) != 0;
                state.loaded = true;
            }
            return new Rect(new Vector2(
                Mathf.Clamp(state.position.x, 18f, Mathf.Max(18f, _atlasWidth - size.x - 18f)),
                Mathf.Clamp(state.position.y, 16f, Mathf.Max(16f, _atlasHeight - size.y - 94f))), size);
        }

        /// <summary>
        /// Writes under the state's key with ".x", ".y" and ".pinned" suffixes, matching the reads
        /// above.
        /// </summary>
        private static void SaveAtlasLogWindow(AtlasLogWindowState state)
        {
            PlayerPrefs.SetFloat(state.key + ".x", state.position.x);
            PlayerPrefs.SetFloat(state.key + ".y", state.position.y);
            PlayerPrefs.SetInt(state.key + ".pinned", state.pinned ? 1 : 0);
        }

        /// <summary>
        /// Handles dragging the log window. A disabled GUI cancels any drag. During a drag the
        /// position follows the mouse by the stored offset and is re-clamped, and it is saved on
        /// release.
        /// </summary>
        private void HandleAtlasLogWindowInput()
        {
            SyncAtlasLogFocus();
            var current = Event.current;
            if (!GUI.enabled)
            {
                _atlasDraggingLogWindow = null;
                return;
            }
            if (_atlasDraggingLogWindow != null)
            {
                if (current.type == EventType.MouseDrag && current.button == 0)
                {
                    _atlasDraggingLogWindow.position = current.mousePosition - _atlasLogDragOffset;
                    _atlasDraggingLogWindow.position = GetAtlasLogFloatingRect().position;
                    current.Use();
                    return;
                }
                if (current.type == EventType.MouseUp && current.button == 0)
                {
                    SaveAtlasLogWindow(_atlasDraggingLogWindow);
                    _atlasDraggingLogWindow = null;
                    current.Use();
                }
                return;
            }
            if (current.type != EventType.MouseDown || current.button != 0)
                return;
            // Clicks over the open menu or another window are left alone. A click on the log
            // focuses it, but only the unpinned header strip, the top 48 px without the right 174
            // px of buttons, starts a drag, which also cancels any map press.
            AtlasLogWindowState window = null;
            var windowRect = Rect.zero;
            if (_atlasMenu != AtlasMenu.None && AtlasMenuRect().Contains(current.mousePosition)
                || AtlasWindowAt(current.mousePosition))
                return;
            if (AtlasLogIsVisible && GetAtlasLogFloatingRect().Contains(current.mousePosition))
            {
                window = _atlasLogWindow;
                windowRect = GetAtlasLogFloatingRect();
            }
            if (window == null)
                return;
            _atlasLogFocused = true;
            GUI.FocusControl(null);
            if (window.pinned
                || !new Rect(windowRect.x, windowRect.y, Mathf.Max(0f, windowRect.width - 174f), 48f).Contains(current.mousePosition))
                return;
            _atlasDraggingLogWindow = window;
            _atlasLogDragOffset = current.mousePosition - windowRect.position;
            _mapPointerPressed = false;
            _mapDragButton = -1;
            GUI.FocusControl(null);
            current.Use();
        }

        /// <summary>
        /// The title gets 210 px less width with the expand button, 142 px less without, and is
        /// ellipsized with the full title as tooltip. Pinning stores the clamped position and saves
        /// it. Returns true when the close button is clicked.
        /// </summary>
        private bool DrawAtlasLogWindowHeader(Rect r, string title, AtlasLogWindowState state, bool expandable)
        {
            DrawAtlasSurface(r);
            AtlasText.Label(new Rect(r.x + AtlasWindowGap, r.y + AtlasWindowGap, 20f, 28f), "⋮", _mutedStyle);
            var titleStyle = new GUIStyle(_headingStyle) { wordWrap = false, richText = false };
            var titleRect = new Rect(r.x + 34f, r.y + 10f, r.width - (expandable ? 210f : 142f), AtlasPrimaryControlHeight);
            AtlasText.Label(titleRect, new GUIContent(EllipsizeAtlasLog(title, titleRect.width, titleStyle), title), titleStyle);
            if (expandable
                && DrawButton(new Rect(r.xMax - 166f, r.y + 10f, 60f, AtlasPrimaryControlHeight),
                    _atlasLogExpanded ? "收起" : "展开", false))
                _atlasLogExpanded = !_atlasLogExpanded;
            if (DrawButton(new Rect(r.xMax - 100f, r.y + 10f, 52f, AtlasPrimaryControlHeight),
                    state.pinned ? "已固" : "固定", state.pinned))
            {
                state.pinned = !state.pinned;
                state.position = GetAtlasLogFloatingRect().position;
                SaveAtlasLogWindow(state);
            }
            return DrawButton(new Rect(r.xMax - 42f, r.y + 10f, AtlasControlHeight, AtlasPrimaryControlHeight), "×", false);
        }

        /// <summary>
        /// Skips blank messages and a repeat of the latest entry, and keeps only the newest 100,
        /// dropping the oldest.
        /// </summary>
        private void RecordAtlasMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            if (_atlasRuntimeLog.Count > 0 && _atlasRuntimeLog[_atlasRuntimeLog.Count - 1].text == message)
                return;
            _atlasRuntimeLog.Add(new AtlasLogEntry { time = DateTime.Now.ToString("HH:mm:ss"), text = message });
            if (_atlasRuntimeLog.Count > 100)
                _atlasRuntimeLog.RemoveAt(0);
        }

        /// <summary>
        /// Window content is drawn at the origin with the full window size. Scope is set to the
        /// log's window id during drawing and restored afterwards.
        /// </summary>
        private void DrawAtlasLog()
        {
            SyncAtlasLogFocus();
            var r = GetAtlasLogFloatingRect();
            GUI.Window(AtlasLogGuiWindowId, r, id =>
            {
                var previousScope = AtlasUiMotionControls.Scope;
                // When the GUI is disabled, scroll events are swapped for EventType.Ignore
                // during drawing, so nothing inside the window scrolls. The original type and the
                // motion scope are restored in finally, even if drawing throws.
                var swallowScroll = Event.current.type == EventType.ScrollWheel && !GUI.enabled;
                AtlasUiMotionControls.Scope = AtlasLogGuiWindowId;
                if (swallowScroll)
                    Event.current.type = EventType.Ignore;
                try
                {
                    DrawAtlasLogContent(new Rect(0f, 0f, r.width, r.height));
                }
                finally
                {
                    if (swallowScroll)
                        Event.current.type = EventType.ScrollWheel;
                    AtlasUiMotionControls.Scope = previousScope;
                }
            }, GUIContent.none, GUIStyle.none);
        }
    }
}
