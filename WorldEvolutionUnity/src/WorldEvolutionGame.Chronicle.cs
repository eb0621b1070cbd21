/*
 * Draws the atlas chronicle: the detail pane for one selected world event with its exploration
 * records and related events, the historical sect view, and a pannable, zoomable timeline canvas
 * of events grouped by year. RefreshAtlasChronicleYears filters World.events into cached year
 * groups in _atlasChronicleYears. DrawAtlasChronicleYears measures and lays those groups out,
 * applies any pending focus request, handles pointer input, and paints only on Repaint. Tapping a
 * canvas row or a related-event button calls SelectAtlasChronicleEvent, and the detail pane then
 * reads that selection back through SelectedAtlasChronicleEvent. Several caches compare the
 * World.events array by reference, so editing that same array in place does not make them
 * recompute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Returns the selected event only when it was chosen in the current world (matching
        /// worldId) and a non-empty id is stored. It returns null when there is no world, no events
        /// array or no matching id. If ids repeat, the first match wins.
        /// </summary>
        WorldEventData SelectedAtlasChronicleEvent()
        {
            return World != null && World.worldId == _atlasChronicleEventWorldId &&
                !string.IsNullOrEmpty(_atlasChronicleEventId)
                ? World.events?.FirstOrDefault(e => e != null && e.id == _atlasChronicleEventId)
                : null;
        }

        void DrawAtlasChronicleEventDetail()
        {
            // History state is updated before the selection is read, so the replay and location
            // controls below see the current frame and snapshot.
            UpdateAtlasHistoryState();
            var evt = SelectedAtlasChronicleEvent();
            // The selection can outlive its event, for example after the world changes. In that
            // case only a way back to the chronicle list is offered.
            if (evt == null)
            {
                AtlasTextLayout.Label("此事件已不在当前世界的记录中。", _bodyStyle);
                if (AtlasTextLayout.Button("查看世界纪事", _buttonStyle, GUILayout.Height(AtlasControlHeight))) OpenAtlasPane(AtlasPane.Chronicle);
                return;
            }
            AtlasTextLayout.Label(AtlasChronicleEventDate(evt), _headingStyle);
            GUILayout.Space(10f);
            DrawAtlasEventLabel(AtlasChronicleEventText(evt), evt, _bodyStyle);
            DrawAtlasChronicleOpportunityRecords(evt);
            GUILayout.Space(14f);
            // The rect is reserved through layout so the replay button, which draws into a fixed
            // rect, takes one full-width row of AtlasControlHeight.
            var rect = GUILayoutUtility.GetRect(0f, AtlasControlHeight, GUILayout.ExpandWidth(true));
            DrawAtlasChronicleReplay(evt, rect);
            var range = _snapshot == null ? null : _snapshot.historyRange;
            // These notes repeat the tests DrawAtlasChronicleReplay uses to disable its button,
            // telling the player why it is greyed out: the month falls outside the archived range,
            // or the snapshot is still busy.
            if (range == null || evt.elapsedMonth < range.firstElapsedMonth || evt.elapsedMonth > range.lastElapsedMonth)
                AtlasTextLayout.Label("此事件对应的月份没有历史快照。", _mutedStyle);
            else if (_snapshot != null && _snapshot.busy)
                AtlasTextLayout.Label("本月推演完成后可回看。", _mutedStyle);
            var battle = FindAtlasChronicleBattle(evt);
            // The battle report button is hidden while _tab is 2, the same state in which a
            // history frame is being viewed.
            if (_tab != 2 && battle != null && AtlasTextLayout.Button("查看战报", _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                SelectAtlasBattle(battle.id);
            // Only the label is used here; the country id from the out parameter is not read.
            int countryId; string locationLabel;
            if (TryAtlasChronicleEventLocation(evt, out countryId, out locationLabel) && AtlasTextLayout.Button(locationLabel, _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                FocusAtlasChronicleEventLocation(evt);
            DrawAtlasChronicleConnections(evt);
        }

        void DrawAtlasChronicleOpportunityRecords(WorldEventData selected)
        {
            // The returned records include the selected event itself, so fewer than two means
            // nothing else to list.
            var records = AtlasChroniclePolicy.OpportunityRecords(World, selected, AtlasChronicleThroughMonth);
            if (records.Length <= 1) return;
            GUILayout.Space(10f);
            // The summary line is shown only for the Manifestation and Opening subtypes.
            if (selected.subtype == "Manifestation" || selected.subtype == "Opening")
                AtlasTextLayout.Label(AtlasChroniclePolicy.Summary(World, selected, AtlasChronicleThroughMonth), _mutedStyle);
            // The count excludes the selected event. With four records the button reads "（3）".
            if (AtlasTextLayout.Button((_atlasChronicleOpportunityExpanded ? "收起探索记录" : "查看探索记录") + "（" + (records.Length - 1) + "）",
                _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                _atlasChronicleOpportunityExpanded = !_atlasChronicleOpportunityExpanded;
            if (!_atlasChronicleOpportunityExpanded) return;
            // The selected event is skipped by reference, because it is already drawn at the top
            // of the pane.
            foreach (var record in records) if (record != selected)
            {
                GUILayout.Space(8f);
                AtlasTextLayout.Label(AtlasChronicleEventDate(record), _mutedStyle);
                DrawAtlasEventLabel(AtlasChronicleEventText(record), record, _bodyStyle);
            }
        }

        void DrawAtlasChronicleConnections(WorldEventData selected)
        {
            // The related list is recomputed only when the events array reference or the selected
            // object changes, so it is not searched again every GUI pass.
            if (_atlasChronicleConnectionSource != World.events || !ReferenceEquals(_atlasChronicleConnectionSelected, selected))
            {
                _atlasChronicleConnectionSource = World.events;
                _atlasChronicleConnectionSelected = selected;
                var opportunity = AtlasChroniclePolicy.OpportunityId(World, selected);
                // When the event belongs to an opportunity (id above 0), that opportunity's other
                // records are removed from the candidates, because they already appear in the
                // exploration list. The selected event itself is kept. At most 4 related events
                // are kept.
                var visible = opportunity <= 0 ? World.events :
                    World.events.Where(record => record != null && (ReferenceEquals(record, selected) ||
                        AtlasChroniclePolicy.OpportunityId(World, record) != opportunity)).ToArray();
                _atlasChronicleConnections = AtlasChronicleConnections.Related(visible, selected, 4);
            }
            if (_atlasChronicleConnections == null || _atlasChronicleConnections.Length == 0) return;
            GUILayout.Space(18f);
            AtlasTextLayout.Label("相关经过", _headingStyle);
            foreach (var item in _atlasChronicleConnections)
            {
                // Preview width follows the detail window width minus 56, but never drops below
                // 100.
                var eventWidth = Mathf.Max(100f, AtlasWindowRect(AtlasPane.ChronicleEvent).width - 56f);
                GUILayout.Space(10f);
                AtlasTextLayout.Label(AtlasChronicleEventDate(item), _mutedStyle);
                DrawAtlasEventLabel(AtlasChroniclePreview(item, eventWidth), item, _bodyStyle);
                GUILayout.BeginHorizontal();
                if (AtlasTextLayout.Button("查看详情", _buttonStyle, GUILayout.Height(AtlasControlHeight))) SelectAtlasChronicleEvent(item);
                int countryId; string locationLabel;
                if (TryAtlasChronicleEventLocation(item, out countryId, out locationLabel) && AtlasTextLayout.Button(locationLabel, _buttonStyle, GUILayout.Height(AtlasControlHeight)))
                    FocusAtlasChronicleEventLocation(item);
                GUILayout.EndHorizontal();
            }
        }

        void DrawAtlasHistoricalCountry()
        {
            UpdateAtlasHistoryState();
            // A sect's state at a past time exists only while a history frame is loaded under _tab
            // 2.
            if (_tab != 2 || _historyFrame == null)
            {
                AtlasTextLayout.Label("进入月份回看后，可查看宗门当时的状态。", _bodyStyle);
                if (AtlasTextLayout.Button("打开纪事", _buttonStyle, GUILayout.Height(AtlasControlHeight))) OpenAtlasPane(AtlasPane.Chronicle);
                return;
            }
            AtlasTextLayout.Label(AtlasHistoryDate(_historyFrame.elapsedMonth), _mutedStyle);
            // The sect chosen on the map is looked up in the frame's own country list, not the
            // live world. A sect missing from that month shows the prompt instead.
            var country = _historyFrame.countries?.FirstOrDefault(c => c != null && c.id == _historyCountryId);
            if (country == null)
                AtlasTextLayout.Label("选择地图上的宗门，查看它的当时状态。", _bodyStyle);
            else
                ShowHistoricalCountry();
            GUILayout.Space(10f);
            AtlasTextLayout.Label("月度快照记录结算后的月初疆域。", _mutedStyle);
        }

        /// <summary>
        /// Formats an event date. The day part is omitted when day is 0 or negative, so month-level
        /// events show only year and month.
        /// </summary>
        static string AtlasChronicleEventDate(WorldEventData item) =>
            "第 " + item.year + " 年 " + item.month + " 月" + (item.day > 0 ? " " + item.day + " 日" : "");

        /// <summary>
        /// Shortens an event's text so it fits within two body lines at the given width, ending in
        /// an ellipsis. With a lineHeight of 18 the limit is max(20, 18) × 2 + 2 = 42. Text that
        /// already fits, or a width of 0 or less, is returned whole.
        /// </summary>
        string AtlasChroniclePreview(WorldEventData item, float width)
        {
            var text = AtlasChronicleEventText(item);
            var style = AtlasEventStyles(_bodyStyle).plain;
            var twoLineHeight = Mathf.Max(20f, _bodyStyle.lineHeight) * 2f + 2f;
            if (width <= 0f || style.CalcHeight(new GUIContent(text), width) <= twoLineHeight) return text;
            // Binary search over prefix length. low always holds a length whose prefix plus "…"
            // fits, and it ends at the longest such length.
            int low = 0, high = text.Length;
            while (low < high)
            {
                // Rounding mid up guarantees progress when high is low + 1. For example, low 4 and
                // high 5 give mid 5, not 4, so the loop cannot stall.
                var mid = (low + high + 1) / 2;
                if (style.CalcHeight(new GUIContent(text.Substring(0, mid) + "…"), width) <= twoLineHeight) low = mid;
                else high = mid - 1;
            }
            // Steps back one character if the cut would leave a lone high surrogate, so a
            // character outside the Basic Multilingual Plane is not split in half.
            if (low > 0 && char.IsHighSurrogate(text[low - 1])) low--;
            return text.Substring(0, low) + "…";
        }

        /// <summary>
        /// Drops null events and sorts them by year, month and day before grouping. GroupBy keeps
        /// first-appearance order, so years come out ascending and each year's events stay in date
        /// order.
        /// </summary>
        static AtlasChronicleYear[] GroupAtlasChronicleYears(IEnumerable<WorldEventData> events) =>
            (from item in events where item != null orderby item.year, item.month, item.day group item by item.year into yearGroup
             select new AtlasChronicleYear { year = yearGroup.Key, events = yearGroup.ToArray() }).ToArray();
        /// <summary>
        /// Rebuilds the cached year groups for the current filter. Filter 0 starts from
        /// AtlasChroniclePolicy.MajorEvents, 1 keeps events involving countryId on either side, 2
        /// keeps war events, and 3 keeps events touching a followed sect or a followed cultivator.
        /// </summary>
        void RefreshAtlasChronicleYears(int countryId)
        {
            var countryNamesChanged = RefreshAtlasChronicleCountryNames();
            // The country id only counts as a change under filter 1, and the followed sets are
            // only compared under filter 3, so changes to those inputs under other filters do not
            // trigger a rebuild.
            var queryChanged = _atlasChronicleWorldId != World.worldId || _atlasChronicleFilter != _historyFilter ||
                _atlasChronicleCountry != (_historyFilter == 1 ? countryId : 0) ||
                _historyFilter == 3 && !(_atlasChronicleFollowedCountries.SetEquals(_atlasFollowedCountries) &&
                _atlasChronicleFollowedPeople.SetEquals(_cultFollowedPeople));
            // A rebuild also happens without a query change when the events array is replaced, the
            // through-month moves, or a sect name or id changes. In those cases the view position
            // is kept.
            if (!queryChanged && !countryNamesChanged && ReferenceEquals(_atlasChronicleSource, World.events) &&
                _atlasChronicleThroughMonth == AtlasChronicleThroughMonth) return;
            _atlasChronicleSource = World.events;
            _atlasChronicleWorldId = World.worldId;
            _atlasChronicleThroughMonth = AtlasChronicleThroughMonth;
            _atlasChronicleFilter = _historyFilter;
            _atlasChronicleCountry = _historyFilter == 1 ? countryId : 0;
            // The followed sets are copied rather than referenced, so later edits to the live sets
            // show up as a SetEquals mismatch on the next call.
            _atlasChronicleFollowedCountries.Clear();
            _atlasChronicleFollowedCountries.UnionWith(_atlasFollowedCountries);
            _atlasChronicleFollowedPeople.Clear();
            _atlasChronicleFollowedPeople.UnionWith(_cultFollowedPeople);
            var source = _historyFilter == 0 ? AtlasChroniclePolicy.MajorEvents(World, AtlasChronicleThroughMonth) : World.events ?? new WorldEventData[0];
            _atlasChronicleYears = GroupAtlasChronicleYears(source.Where(item => item != null &&
                (_historyFilter != 1 || countryId > 0 && (item.countryId == countryId || item.otherCountryId == countryId)) &&
                (_historyFilter != 3 || _atlasFollowedCountries.Contains(item.countryId) || _atlasFollowedCountries.Contains(item.otherCountryId) ||
                    _cultFollowedPeople.Contains(item.cultivatorId) || _cultFollowedPeople.Contains(item.relatedCultivatorId)) &&
                (_historyFilter != 2 || IsWarEvent(item.type))));
            // The view is reset only for a new query: pan is cleared, zoom goes back to 0.85, and
            // focus 1 asks PositionAtlasChronicleCanvas to bring the newest year into view on the
            // next draw.
            if (queryChanged)
            {
                _atlasChronicleCanvasPressed = false;
                _atlasChronicleCanvasPan = Vector2.zero;
                _atlasChronicleCanvasZoom = .85f;
                _atlasChronicleCanvasFocus = 1;
            }
        }

        /// <summary>
        /// Compares the cached id and name pairs with World.countries position by position. It
        /// returns true and replaces the cache on any difference in length, id or name. Null
        /// entries are stored as (0, null).
        /// </summary>
        bool RefreshAtlasChronicleCountryNames()
        {
            var countries = World.countries ?? Array.Empty<CountryData>();
            var changed = _atlasChronicleCountryNames.Length != countries.Length;
            for (var i = 0; !changed && i < countries.Length; i++)
                changed = _atlasChronicleCountryNames[i].Key != (countries[i]?.id ?? 0) || _atlasChronicleCountryNames[i].Value != countries[i]?.name;
            if (!changed) return false;
            _atlasChronicleCountryNames = countries.Select(country => new KeyValuePair<int, string>(country != null ? country.id : 0, country != null ? country.name : null)).ToArray();
            return true;
        }

        void EnsureAtlasChronicleCardStyle()
        {
            // The card style is derived from the button style. It is rebuilt whenever the button's
            // background texture differs from the one it was copied from.
            if (_atlasChronicleCardStyle == null || _atlasChronicleCardStyle.normal.background != _buttonStyle.normal.background)
                _atlasChronicleCardStyle = new GUIStyle(_buttonStyle) { padding = new RectOffset(8, 8, 5, 6), margin = new RectOffset(0, 0, 2, 3), alignment = TextAnchor.UpperLeft, wordWrap = true };
        }

        /// <summary>
        /// Places each year card on a horizontal spine at y = 0. Card i sits at x = i ×
        /// AtlasChronicleCanvasYearStep. Even indices hang above the spine and odd ones below, each
        /// leaving a 24-unit gap. Bounds take in every card plus a 24-unit margin.
        /// </summary>
        void LayoutAtlasChronicleCanvas(float cardWidth)
        {
            var top = -24f; var bottom = 24f;
            for (var i = 0; i < _atlasChronicleYears.Length; i++)
            {
                var year = _atlasChronicleYears[i];
                // Row heights and previews are measured again only when a year is first laid out
                // or the card width changes, because CalcHeight is costly.
                if (year.heights == null || !Mathf.Approximately(year.measuredWidth, cardWidth))
                {
                    year.measuredWidth = cardWidth; year.heights = new float[year.events.Length]; year.previews = new string[year.events.Length]; year.rows = new Rect[year.events.Length]; year.contentHeight = 54f;
                    // Each row reads "month-day：" or "month月：" followed by a summary under filter
                    // 0, or the full event text otherwise. Height is max(20, text height) + 10.
                    // contentHeight starts at 54 for the heading and divider, so one 20-high row
                    // gives a card of 84.
                    for (var j = 0; j < year.events.Length; j++) { var evt = year.events[j]; var date = evt.month + (evt.day > 0 ? "-" + evt.day : "月"); year.previews[j] = date + "：" + (_historyFilter == 0 ? AtlasChroniclePolicy.Summary(World, evt, AtlasChronicleThroughMonth) : AtlasChronicleEventText(evt)); year.heights[j] = Mathf.Max(20f, AtlasEventStyles(_bodyStyle).plain.CalcHeight(new GUIContent(year.previews[j]), cardWidth - 24f)) + 10f; year.contentHeight += year.heights[j]; }
                }
                // An even card's y is -(contentHeight + 24), which puts its bottom edge 24 above
                // the spine.
                year.card = new Rect(i * AtlasChronicleCanvasYearStep, i % 2 == 0 ? -year.contentHeight - 24f : 24f, cardWidth, year.contentHeight);
                // Rows begin 42 below the card top, under the heading and its divider at 36. Each
                // row is 4 shorter than its measured height, which leaves a gap between rows.
                var rowY = year.card.y + 42f;
                for (var j = 0; j < year.rows.Length; j++) { year.rows[j] = new Rect(year.card.x + AtlasWindowGap, rowY, cardWidth - 24f, year.heights[j] - 4f); rowY += year.heights[j]; }
                top = Mathf.Min(top, year.card.y); bottom = Mathf.Max(bottom, year.card.yMax);
            }
            // With no years the bounds still span one card width.
            var right = _atlasChronicleYears.Length == 0 ? cardWidth : _atlasChronicleYears[_atlasChronicleYears.Length - 1].card.xMax;
            _atlasChronicleCanvasBounds = Rect.MinMaxRect(-24f, top - 24f, right + 24f, bottom + 24f);
        }

        /// <summary>
        /// The point is in canvas coordinates. The first row containing it is returned, checking
        /// only cards that contain it.
        /// </summary>
        WorldEventData HitAtlasChronicleCanvasEvent(Vector2 point)
        {
            foreach (var year in _atlasChronicleYears)
                if (year.card.Contains(point) && year.rows != null)
                    for (var i = 0; i < year.rows.Length; i++) if (year.rows[i].Contains(point)) return year.events[i];
            return null;
        }

        void HandleAtlasChronicleCanvasInput(Rect viewport)
        {
            var evt = Event.current;
            // The control id is requested on every event, including Layout, so IMGUI hands out the
            // same id across passes.
            var controlId = GUIUtility.GetControlID(93021, FocusType.Passive);
            ReleaseAtlasChronicleCanvasCapture();
            // While GUI is disabled, input is still processed if a press is already under way, so
            // a drag or release that began earlier can finish.
            if (evt == null || !GUI.enabled && !_atlasChronicleCanvasPressed) return;
            if (evt.type == EventType.ScrollWheel && GUI.enabled && viewport.Contains(evt.mousePosition) && !_atlasChronicleCanvasPressed)
            {
                // The canvas point under the cursor is recorded before zooming, and pan is solved
                // afterwards so that same point stays under the cursor.
                var before = evt.mousePosition - viewport.position;
                var world = (before - _atlasChronicleCanvasPan) / _atlasChronicleCanvasZoom;
                // Scrolling scales zoom exponentially, so equal wheel steps change it by equal
                // ratios. A delta.y of 3 multiplies zoom by exp(-0.27), about 0.76. The result is
                // clamped between 0.35 and 1.5.
                _atlasChronicleCanvasZoom = Mathf.Clamp(_atlasChronicleCanvasZoom * Mathf.Exp(-evt.delta.y * 0.09f), 0.35f, 1.5f);
                _atlasChronicleCanvasPan = before - world * _atlasChronicleCanvasZoom;
                evt.Use();
            }
            else if (evt.type == EventType.MouseDown && (evt.button == 0 || evt.button == 1) && GUI.enabled && viewport.Contains(evt.mousePosition))
            {
                // A press stores the pointer and pan at that moment and claims hotControl, so drag
                // and release events keep arriving even if the pointer leaves the viewport.
                // Keyboard focus is dropped.
                _atlasChronicleCanvasPressed = true; _atlasChronicleCanvasMoved = false; _atlasChronicleCanvasButton = evt.button; _atlasChronicleCanvasHotControl = controlId;
                _atlasChronicleCanvasPointerDown = evt.mousePosition; _atlasChronicleCanvasPanOnDown = _atlasChronicleCanvasPan; GUIUtility.hotControl = controlId; GUIUtility.keyboardControl = 0; evt.Use();
            }
            else if (_atlasChronicleCanvasPressed && evt.type == EventType.MouseDrag)
            {
                // Panning starts only after the pointer has moved 5 pixels (25 is 5 squared). Pan
                // is measured from the pan at press time, not added up per event, so it cannot
                // drift.
                var distance = evt.mousePosition - _atlasChronicleCanvasPointerDown; if (distance.sqrMagnitude >= 25f) _atlasChronicleCanvasMoved = true;
                if (_atlasChronicleCanvasMoved) _atlasChronicleCanvasPan = _atlasChronicleCanvasPanOnDown + distance;
                evt.Use();
            }
            else if (_atlasChronicleCanvasPressed && evt.rawType == EventType.MouseUp && evt.button == _atlasChronicleCanvasButton)
            {
                var distance = evt.mousePosition - _atlasChronicleCanvasPointerDown;
                // Only a left-button release that never crossed the drag threshold and lands
                // inside the viewport counts as a tap. A right-button press can only pan.
                var tap = !_atlasChronicleCanvasMoved && distance.sqrMagnitude < 25f && evt.button == 0 && viewport.Contains(evt.mousePosition);
                _atlasChronicleCanvasPressed = false; if (GUIUtility.hotControl == _atlasChronicleCanvasHotControl) GUIUtility.hotControl = 0;
                // Converts the pointer into canvas coordinates with the inverse of
                // AtlasChronicleCanvasScreenRect: subtract the viewport origin and pan, then
                // divide by zoom.
                var hit = tap ? HitAtlasChronicleCanvasEvent((evt.mousePosition - viewport.position - _atlasChronicleCanvasPan) / _atlasChronicleCanvasZoom) : null;
                evt.Use(); if (hit != null) SelectAtlasChronicleEvent(hit);
            }
        }

        void CancelAtlasChronicleCanvasInput()
        {
            // GUIUtility state is only touched when Event.current exists, that is, during a GUI
            // pass.
            _atlasChronicleCanvasPressed = _atlasChronicleCanvasMoved = false; if (Event.current != null) ReleaseAtlasChronicleCanvasCapture();
        }

        void ReleaseAtlasChronicleCanvasCapture()
        {
            // The capture is kept while a press is active. Otherwise hotControl is cleared only if
            // it still belongs to this canvas, so another control's capture is left alone.
            if (_atlasChronicleCanvasPressed || _atlasChronicleCanvasHotControl == 0) return;
            if (GUIUtility.hotControl == _atlasChronicleCanvasHotControl) GUIUtility.hotControl = 0;
            _atlasChronicleCanvasHotControl = 0;
        }

        /// <summary>
        /// Applies a one-shot focus request. Focus 2 fits the whole timeline, 1 shows the newest
        /// year, and any other non-zero value shows the oldest. The request is then reset to 0 so
        /// the player's own panning is not overridden on later frames.
        /// </summary>
        void PositionAtlasChronicleCanvas(Rect viewport)
        {
            if (_atlasChronicleCanvasFocus == 0 || _atlasChronicleYears.Length == 0) return;
            if (_atlasChronicleCanvasFocus == 2)
            {
                // The fit zoom leaves an AtlasPrimaryControlHeight margin on each axis and is
                // clamped to the same 0.35 to 1.5 range as wheel zooming.
                _atlasChronicleCanvasZoom = Mathf.Clamp(Mathf.Min((viewport.width - AtlasPrimaryControlHeight) / _atlasChronicleCanvasBounds.width,
                    (viewport.height - AtlasPrimaryControlHeight) / _atlasChronicleCanvasBounds.height), 0.35f, 1.5f);
                _atlasChronicleCanvasPan = viewport.size * .5f - _atlasChronicleCanvasBounds.center * _atlasChronicleCanvasZoom;
            }
            else
            {
                var newest = _atlasChronicleCanvasFocus == 1;
                var year = _atlasChronicleYears[newest ? _atlasChronicleYears.Length - 1 : 0];
                var width = _atlasChronicleCanvasBounds.width * _atlasChronicleCanvasZoom;
                // If the whole scaled timeline fits horizontally it is centred. Otherwise the
                // newest card's right edge, or the oldest card's left edge, is placed 20 pixels
                // inside the viewport. Vertically the spine is centred.
                _atlasChronicleCanvasPan.x = width <= viewport.width - AtlasPrimaryControlHeight ? (viewport.width - width) * .5f - _atlasChronicleCanvasBounds.x * _atlasChronicleCanvasZoom :
                    newest ? viewport.width - 20f - year.card.xMax * _atlasChronicleCanvasZoom : 20f - year.card.x * _atlasChronicleCanvasZoom;
                _atlasChronicleCanvasPan.y = viewport.height * .5f;
            }
            _atlasChronicleCanvasFocus = 0;
        }

        void DrawAtlasChronicleYears(Rect viewport)
        {
            // Layout runs on every event so card rects stay current for hit testing. Its
            // measurements are cached, so this is cheap unless the width changes.
            EnsureAtlasChronicleCardStyle(); LayoutAtlasChronicleCanvas(AtlasChronicleCanvasCardWidth);
            // On Layout, or while the viewport is still collapsed, only input is handled, which
            // keeps the control-id sequence consistent. The viewport is not stored and no focus is
            // applied.
            if (Event.current.type == EventType.Layout || viewport.width <= 1f) { HandleAtlasChronicleCanvasInput(viewport); return; }
            _atlasChronicleCanvasViewport = viewport; PositionAtlasChronicleCanvas(viewport);
            HandleAtlasChronicleCanvasInput(viewport); if (Event.current.type != EventType.Repaint) return;
            // The visible area is expressed in canvas coordinates, so cards and rows can be culled
            // before they are converted to the screen.
            var visible = new Rect(-_atlasChronicleCanvasPan / _atlasChronicleCanvasZoom, viewport.size / _atlasChronicleCanvasZoom);
            var pointer = (Event.current.mousePosition - viewport.position - _atlasChronicleCanvasPan) / _atlasChronicleCanvasZoom;
            if (_atlasChronicleCanvasTextStyle == null)
            {
                _atlasChronicleCanvasTextStyle = new GUIStyle(_bodyStyle);
                _atlasChronicleCanvasHeadingStyle = new GUIStyle(_headingStyle);
            }
            // Font sizes scale with zoom but stay at least 5 for body text and 6 for headings.
            // Body size 14 at zoom 0.85 rounds to 12.
            _atlasChronicleCanvasTextStyle.fontSize = Mathf.Max(5, Mathf.RoundToInt(_bodyStyle.fontSize * _atlasChronicleCanvasZoom));
            _atlasChronicleCanvasHeadingStyle.fontSize = Mathf.Max(6, Mathf.RoundToInt(_headingStyle.fontSize * _atlasChronicleCanvasZoom));
            GUI.BeginGroup(viewport);
            try
            {
                // The spine is a 2-unit-tall bar centred on y = 0 that spans the full canvas
                // bounds.
                DrawPanel(AtlasChronicleCanvasScreenRect(new Rect(_atlasChronicleCanvasBounds.x, -1f, _atlasChronicleCanvasBounds.width, 2f)), AtlasSoft);
                for (var i = 0; i < _atlasChronicleYears.Length; i++)
                {
                    // A year matching the history frame being viewed is drawn in green. Otherwise
                    // colours alternate gold and soft by index.
                    var year = _atlasChronicleYears[i]; var accent = _tab == 2 && _historyFrame != null && _historyFrame.year == year.year ? AtlasGreen : i % 2 == 0 ? AtlasGold : AtlasSoft;
                    var spineX = year.card.center.x;
                    // The connector stub and the spine node are drawn for every year before
                    // culling, so the spine stays marked even when a card is off screen.
                    DrawPanel(AtlasChronicleCanvasScreenRect(new Rect(spineX, i % 2 == 0 ? -24f : 0f, 1f, 24f)), accent);
                    DrawAtlasChronicleNode(AtlasChronicleCanvasScreenRect(new Rect(spineX - 5f, -5f, 10f, 10f)), accent);
                    if (!year.card.Overlaps(visible)) continue;
                    GUI.Box(AtlasChronicleCanvasScreenRect(year.card), GUIContent.none, _atlasChronicleCardStyle);
                    AtlasText.Label(AtlasChronicleCanvasScreenRect(new Rect(year.card.x + AtlasWindowGap, year.card.y + 8f, year.card.width - 24f, 27f)), "第 " + year.year + " 年", _atlasChronicleCanvasHeadingStyle);
                    DrawPanel(AtlasChronicleCanvasScreenRect(new Rect(year.card.x + AtlasWindowGap, year.card.y + 36f, year.card.width - 24f, 1f)), AtlasSoft);
                    for (var j = 0; j < year.rows.Length; j++) if (year.rows[j].Overlaps(visible))
                    {
                        var rowRect = AtlasChronicleCanvasScreenRect(year.rows[j]);
                        // The hover highlight is hidden while a press has turned into a drag.
                        if ((!_atlasChronicleCanvasPressed || !_atlasChronicleCanvasMoved) && year.rows[j].Contains(pointer)) DrawPanel(rowRect, new Color(AtlasGreen.r, AtlasGreen.g, AtlasGreen.b, 0.09f));
                        DrawAtlasEventLabel(rowRect, year.previews[j], year.events[j], _atlasChronicleCanvasTextStyle, "点击查看事件详情");
                    }
                }
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>
        /// Maps a canvas rect into viewport-local coordinates: scale by zoom, then offset by pan.
        /// </summary>
        Rect AtlasChronicleCanvasScreenRect(Rect rect) => new Rect(_atlasChronicleCanvasPan + rect.position * _atlasChronicleCanvasZoom, rect.size * _atlasChronicleCanvasZoom);

        void DrawAtlasChronicleNode(Rect rect, Color color)
        {
            // Creates, on first use, a 24 × 24 white disc whose alpha falls from 1 to 0 within
            // about one pixel of radius 11.5, giving a smooth edge. GUI.color tints it and is
            // restored afterwards.
            if (_atlasChronicleCanvasNode == null)
            {
                _atlasChronicleCanvasNode = new Texture2D(24, 24, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontSave };
                var pixels = new Color[24 * 24]; for (var y = 0; y < 24; y++) for (var x = 0; x < 24; x++) pixels[y * 24 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(11.5f - new Vector2(x - 11.5f, y - 11.5f).magnitude));
                _atlasChronicleCanvasNode.SetPixels(pixels); _atlasChronicleCanvasNode.Apply();
            }
            var previous = GUI.color; GUI.color = color; GUI.DrawTexture(rect, _atlasChronicleCanvasNode); GUI.color = previous;
        }

        /// <summary>
        /// Calls AtlasChroniclePolicy.EventText with null as its third argument.
        /// </summary>
        string AtlasChronicleEventText(WorldEventData item) => AtlasChroniclePolicy.EventText(World, item, null);

        /// <summary>
        /// Draws the replay button into the given rect. It is enabled only when the event's month
        /// lies within the snapshot's archived range, history is not loading, and the snapshot is
        /// not busy. The earlier GUI.enabled value is combined in and restored afterwards.
        /// </summary>
        void DrawAtlasChronicleReplay(WorldEventData item, Rect rect)
        {
            var range = _snapshot == null ? null : _snapshot.historyRange;
            var available = range != null && item.elapsedMonth >= range.firstElapsedMonth && item.elapsedMonth <= range.lastElapsedMonth;
            var selected = _tab == 2 && _historyFrame != null && item.elapsedMonth == _historyFrame.elapsedMonth;
            var wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && available && !AtlasHistoryLoading && (_snapshot == null || !_snapshot.busy);
            // The label reads "not archived" when out of range, "already viewing" when the frame
            // being viewed has this month, and "view then" otherwise.
            if (AtlasText.Button(rect, new GUIContent(
                !available ? "未存档" : selected ? "已回看" : "回看当时",
                "回看此事件对应的历史记录；月度事件显示结算后的月初疆域。"), selected ? _atlasSelectedButtonStyle : _buttonStyle))
                EnterAtlasHistory(item.elapsedMonth);
            GUI.enabled = wasEnabled;
        }
    }
}
