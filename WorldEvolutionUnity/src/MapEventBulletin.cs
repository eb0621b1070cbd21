/*
 * Feeds a one-at-a-time bulletin from the world's event list. Synchronize finds events not yet
 * seen, scores them with Priority (using the caller's follow checks) and queues them, merging
 * duplicates with SameFact. Update advances Current once it has been shown for its read time,
 * measured from the realtime values passed in, and Advance picks the next entry by priority and
 * arrival order while keeping majors from crowding out everything else. The first event list seen
 * for a world only seeds the seen set, so old history never appears.
 */
using System;
using System.Collections.Generic;

namespace WorldEvolution.Unity
{
    internal sealed class MapEventBulletin
    {
        private const double OrdinarySeconds = 6d;
        private const double MajorSeconds = 8d;
        /// <summary>
        /// Event ids already processed for the current world; an id is added once and never queued
        /// again.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Entry> _pending = new List<Entry>();
        private string _worldId;
        private bool _hasWorld, _hasBaseline, _hasClock;
        /// <summary>
        /// Length and last non-null id of the event array at the previous Synchronize, used to
        /// detect an unchanged or appended array.
        /// </summary>
        private int _sourceCount;
        private string _sourceTailId;
        private long _sequence;
        private double _lastUpdate;
        private double _currentReadSeconds;
        /// <summary>
        /// Number of major entries shown in a row; Advance uses it to let other news through.
        /// </summary>
        private int _consecutiveMajor;

        internal sealed class Entry
        {
            internal WorldEventData Event { get; private set; }
            internal string Text { get; private set; }
            internal string DateText { get; private set; }
            internal readonly int Priority;
            internal bool IsFollowed { get; private set; }
            internal readonly long Sequence;
            internal readonly double ReceivedAt;
            /// <summary>
            /// Priority 3 is major: extinctions and deaths of followed people.
            /// </summary>
            internal bool IsMajor { get { return Priority == 3; } }
            internal Entry(WorldEventData fact, int priority, bool followed, long sequence, double receivedAt)
            {
                // Line breaks become spaces so the text stays on one line.
                Event = fact; Text = fact.text.Trim().Replace('\r', ' ').Replace('\n', ' ');
                // Month and day parts are omitted when zero, e.g. year 12 with month 3 and day 0
                // gives 12年3月.
                DateText = fact.year + "年" + (fact.month > 0 ? fact.month + "月" : "") + (fact.day > 0 ? fact.day + "日" : "");
                Priority = priority; IsFollowed = followed; Sequence = sequence; ReceivedAt = receivedAt;
            }
        }

        internal Entry Current { get; private set; }
        internal int PendingCount { get { return _pending.Count; } }

        internal void Clear()
        {
            _seen.Clear(); _pending.Clear(); _sourceCount = 0; _sourceTailId = null; _worldId = null;
            _hasWorld = _hasBaseline = _hasClock = false; _sequence = 0; _consecutiveMajor = 0;
            _lastUpdate = _currentReadSeconds = 0d; Current = null;
        }

        internal void Synchronize(WorldData world, Func<int, bool> followsCountry, Func<int, bool> followsPerson, double realtime)
        {
            if (world == null) { if (_hasWorld) Clear(); return; }
            // A different world id discards everything, including the seen set and the queue.
            if (!_hasWorld || !string.Equals(_worldId, world.worldId, StringComparison.Ordinal)) { Clear(); _worldId = world.worldId; _hasWorld = true; }
            WorldEventData[] source = world.events;
            if (source == null) return;
            string tailId = TailId(source);
            // Same length and same tail id is taken as an unchanged array and skipped.
            if (_hasBaseline && source.Length == _sourceCount && string.Equals(tailId, _sourceTailId, StringComparison.Ordinal)) return;
            bool receivedSnapshot = !_hasBaseline;
            int first = 0;
            // If the old tail is still at its old position the array was only appended to, so
            // scanning starts after it; otherwise the whole array is rescanned and _seen filters
            // old ids.
            if (!receivedSnapshot && _sourceCount > 0 && source.Length >= _sourceCount
                && source[_sourceCount - 1] != null && string.Equals(source[_sourceCount - 1].id, _sourceTailId, StringComparison.Ordinal))
                first = _sourceCount;
            _hasBaseline = true; _sourceCount = source.Length; _sourceTailId = tailId;
            for (int index = first; index < source.Length; index++)
            {
                WorldEventData fact = source[index];
                // _seen.Add runs before the snapshot test, so on the first snapshot every id is
                // recorded but none is queued; events without an id are ignored.
                if (fact == null || string.IsNullOrEmpty(fact.id) || !_seen.Add(fact.id) || receivedSnapshot || string.IsNullOrWhiteSpace(fact.text)) continue;
                bool followed = Follows(followsCountry, fact.countryId) || Follows(followsCountry, fact.otherCountryId)
                    || Follows(followsPerson, fact.cultivatorId) || Follows(followsPerson, fact.relatedCultivatorId);
                int priority = Priority(fact, followed);
                // Priority 0 events are dropped, not queued.
                if (priority == 0) continue;
                Enqueue(new Entry(fact, priority, followed, ++_sequence, realtime));
            }
        }

        internal void Update(double realtime, bool frozen)
        {
            // The first call counts as zero elapsed time, and a realtime that goes backwards
            // counts as zero too.
            double frame = _hasClock ? Math.Max(0d, realtime - _lastUpdate) : 0d;
            _hasClock = true; _lastUpdate = realtime;
            if (Current == null) { if (!frozen) Advance(); return; }
            // While frozen the clock still advances _lastUpdate, so frozen time is never added to
            // the current entry's read time.
            if (frozen) return;
            _currentReadSeconds += frame;
            // Majors stay 8 seconds, other entries 6.
            if (_currentReadSeconds < (Current.IsMajor ? 8d : 6d)) return;
            Current = null; Advance();
        }

        /// <summary>
        /// Ids of zero or below, or a missing callback, never count as followed.
        /// </summary>
        private static bool Follows(Func<int, bool> follows, int id) { return id > 0 && follows != null && follows(id); }
        private static string TailId(WorldEventData[] source) { for (int index = source.Length - 1; index >= 0; index--) if (source[index] != null) return source[index].id; return null; }

        private static int Priority(WorldEventData fact, bool followed)
        {
            switch (fact.type)
            {
                case "Extinction": return 3;
                case "Founding": case "Rebellion": case "WarDeclared": case "Peace": case "Alliance": case "ProvinceChanged": return 2;
                // Deaths and breakthroughs appear only when someone involved is followed;
                // otherwise they score 0.
                case "Death": return followed ? 3 : 0;
                case "Breakthrough": return followed ? 1 : 0;
                case "Recruitment": return followed && fact.cultivatorId > 0 && fact.otherCountryId > 0 ? 1 : 0;
                case "SecretRealm": return fact.subtype == "Manifestation" || fact.subtype == "Opening" ? 2 : 0;
                case "SpiritualTreasure": return fact.subtype == "Manifestation" || fact.subtype == "Acquired" ? 2 : 0;
                default: return 0;
            }
        }

        private void Enqueue(Entry entry)
        {
            // A fact equal to the one on screen is dropped.
            if (Current != null && SameFact(Current.Event, entry.Event)) return;
            for (int index = 0; index < _pending.Count; index++)
                if (SameFact(_pending[index].Event, entry.Event))
                {
                    // A repeat of a queued fact takes the new data but keeps the old Sequence, so
                    // it keeps its place in line.
                    _pending[index] = new Entry(entry.Event, entry.Priority, entry.IsFollowed, _pending[index].Sequence, entry.ReceivedAt);
                    return;
                }
            _pending.Add(entry);
        }

        /// <summary>
        /// Compares every identifying field and the text, not the id, so the same happening under a
        /// new id counts as a repeat.
        /// </summary>
        private static bool SameFact(WorldEventData first, WorldEventData second)
        {
            return first.year == second.year && first.month == second.month && first.day == second.day
                && first.countryId == second.countryId && first.otherCountryId == second.otherCountryId && first.provinceId == second.provinceId
                && first.cultivatorId == second.cultivatorId && first.relatedCultivatorId == second.relatedCultivatorId
                && first.opportunityId == second.opportunityId && first.treasureId == second.treasureId
                && first.treasureExpeditionId == second.treasureExpeditionId && first.battleId == second.battleId
                && first.cellIndex == second.cellIndex && first.type == second.type && first.subtype == second.subtype && first.text == second.text;
        }

        private void Advance()
        {
            _currentReadSeconds = 0d;
            if (_pending.Count == 0) return;
            int selected = -1;
            // After three majors in a row, the oldest followed non-major entry goes next if there
            // is one.
            if (_consecutiveMajor >= 3)
                for (int index = 0; index < _pending.Count; index++)
                    if (_pending[index].IsFollowed && !_pending[index].IsMajor && (selected < 0 || _pending[index].Sequence < _pending[selected].Sequence)) selected = index;
            // Otherwise the highest priority wins and ties go to the lowest Sequence; e.g.
            // priorities 2 (seq 5) and 2 (seq 3) pick seq 3.
            if (selected < 0)
                for (int index = 0; index < _pending.Count; index++)
                    if (selected < 0 || _pending[index].Priority > _pending[selected].Priority || (_pending[index].Priority == _pending[selected].Priority && _pending[index].Sequence < _pending[selected].Sequence)) selected = index;
            Current = _pending[selected]; _pending.RemoveAt(selected);
            // Any non-major entry resets the streak.
            _consecutiveMajor = Current.IsMajor ? _consecutiveMajor + 1 : 0;
        }
    }
}
