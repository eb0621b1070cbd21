/*
 * Turns cultivation-world treasure changes, secret-realm rewards and rises in province spirit
 * energy into short map animations drawn with immediate-mode GUI. Accept takes each new world
 * snapshot. It queues cues for event facts it has not seen, compares province energy with the last
 * snapshot, and then records person positions and treasure holders for the next comparison. Draw
 * runs during Repaint. It drops expired cues, projects the rest onto the map, ranks them by
 * closeness to the current selection and renders three or six of them. All state is static and
 * shared, and timing comes from MapMilitaryOverlay.CombatPresentationTime.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity {
    internal static class MapRewardEffects {
        /// <summary>
        /// Each kind has its own lifetime, which DrawSample looks up: SpiritRecovery uses
        /// RecoverySeconds, both exploration kinds use ExplorationSeconds, and the two treasure
        /// kinds use TreasureSeconds.
        /// </summary>
        internal enum RewardKind {
            TreasureAcquired,
            TreasureLost,
            ExplorationReward,
            ExplorationInjury,
            SpiritRecovery
        }

        /// <summary>
        /// Lifetimes are in presentation-clock seconds. Once a cue's age reaches its duration,
        /// Prune removes it and DrawSample draws nothing for it.
        /// </summary>
        internal const float TreasureSeconds = 1.25f;
        internal const float ExplorationSeconds = 0.95f;
        internal const float RecoverySeconds = 1.9f;
        /// <summary>
        /// Add evicts the oldest cue at index 0 before appending, so the queue holds at most twelve
        /// cues.
        /// </summary>
        private const int CueLimit = 12;

        /// <summary>
        /// One queued animation. position is where it is drawn. origin is where acquisition motes
        /// start from. started is on the presentation clock. strength is 1 for fact cues and scales
        /// only recovery opacity.
        /// </summary>
        private sealed class Cue {
            internal string id;
            internal RewardKind kind;
            internal int personId, provinceId, countryId;
            internal Vector2 position, origin;
            internal float started, duration, strength;
        }

        /// <summary>
        /// Treasure holder and cell from the previous snapshot. QueueFact treats holder 0 as unheld
        /// when it matches a fact to the treasure that changed hands.
        /// </summary>
        private sealed class Treasure { internal int holder, cell; }

        /// <summary>
        /// A cue projected into map-local pixels for one Draw pass, with its Attention score as the
        /// sort key.
        /// </summary>
        private struct Candidate {
            internal Cue cue;
            internal Vector2 center, origin;
            internal int priority;
        }

        private static readonly List<Cue> Cues = new List<Cue>();
        /// <summary>
        /// Ids of facts already considered. On a reset, facts are added here without being queued,
        /// so history loaded with a save is not replayed.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static readonly Dictionary<int, Treasure> Treasures =
            new Dictionary<int, Treasure>();
        /// <summary>
        /// Map positions of living people from the last snapshot. QueueFact falls back to these
        /// when the cultivator has no current position.
        /// </summary>
        private static readonly Dictionary<int, Vector2> LastPositions =
            new Dictionary<int, Vector2>();
        /// <summary>
        /// Province spirit energy from the last snapshot, clamped to 0..100. ObserveRecovery
        /// compares against this baseline.
        /// </summary>
        private static readonly Dictionary<int, float> Energy =
            new Dictionary<int, float>();
        /// <summary>
        /// Scratch list that is cleared and refilled on every Draw.
        /// </summary>
        private static readonly List<Candidate> Visible = new List<Candidate>();
        private static string _world;
        private static long _day;
        private static float _clock;
        private static Texture2D _mote, _seal, _flow, _injury;
        private static readonly Color Gold = new Color(.83f, .72f, .41f);
        private static readonly Color Jade = new Color(.51f, .74f, .65f);
        private static readonly Color Hurt = new Color(.58f, .31f, .28f);

        /// <summary>
        /// Expired cues are pruned first, so they are not counted.
        /// </summary>
        internal static int ActiveCount { get { Prune(); return Cues.Count; } }
        /// <summary>
        /// Loads missing textures on demand. A Unity object tests false when missing or destroyed,
        /// so this is true only when all four loaded.
        /// </summary>
        internal static bool TexturesReady {
            get {
                Load();
                return _mote && _seal && _flow && _injury;
            }
        }

        /// <summary>
        /// Identity of a world. A different id, seed or size resets all state in Accept, and Draw
        /// refuses to draw for a world whose key differs.
        /// </summary>
        private static string Key(WorldData world) {
            return world.worldId + ":" + world.seed + ":" +
                   world.width + ":" + world.height;
        }

        internal static void Clear() {
            _world = null;
            _day = 0;
            _clock = 0;
            Cues.Clear();
            Seen.Clear();
            Treasures.Clear();
            LastPositions.Clear();
            Energy.Clear();
            Visible.Clear();
        }

        /// <summary>
        /// A null world, a non-cultivation world or one without a positive size clears everything.
        /// </summary>
        internal static void Accept(WorldData world) {
            if (world == null || !world.isCultivation || world.width <= 0 ||
                world.height <= 0) {
                Clear();
                return;
            }
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // Sortable day index with 32 slots per month. Example: elapsedMonths 3 and day 5 give
            // 3*32+5 = 101, and day 0 counts as 1.
            long day = world.elapsedMonths * 32L + Mathf.Max(1, world.day);
            long previous = _day;
            // A reset is triggered by a new world key, a day index that goes backwards, or the
            // clock moving back by more than the 0.0001 tolerance.
            bool reset = _world != Key(world) || day < _day ||
                         now + .0001f < _clock;
            if (reset) Clear();
            _world = Key(world);
            _day = day;
            // _clock is updated before Prune, so Prune does not treat this call as a rewind and
            // clear the cues just kept.
            _clock = now;
            Prune();
            if (world.events != null) {
                foreach (WorldEventData fact in world.events) {
                    if (!Relevant(fact) || string.IsNullOrEmpty(fact.id)) continue;
                    // Facts store a 1-based month, so it is lowered by one and floored at 0.
                    // Example: elapsedMonth 4 and day 5 give 3*32+5 = 101, the same index as the
                    // world example.
                    long factDay = Mathf.Max(0, fact.elapsedMonth - 1) * 32L +
                                   Mathf.Max(1, fact.day);
                    // Evaluation is short-circuit. A future fact is not marked seen, so it can
                    // still queue later. Every other fact is marked seen before the reset and age
                    // checks, so a reset or a fact older than previous-1 is recorded but never
                    // shown. With previous 101, day 100 passes and day 99 is skipped.
                    if (factDay > day || !Seen.Add(fact.id) || reset ||
                        factDay < previous - 1) continue;
                    QueueFact(world, fact, now);
                }
            }
            // These three must run in this order, after QueueFact. Fact matching and recovery
            // detection read the previous snapshot's positions, treasures and energy, and the
            // Remember calls then overwrite them.
            ObserveRecovery(world, reset, now);
            RememberPositions(world);
            RememberTreasures(world);
            if (Seen.Count > 2048 && world.events != null) {
                // Never create old facts from a large save. Keep the cues still
                // on screen and a recent window, not the entire lifetime ledger.
                HashSet<string> retained = new HashSet<string>();
                foreach (WorldEventData fact in world.events)
                    if (Relevant(fact) && !string.IsNullOrEmpty(fact.id))
                        retained.Add(fact.id);
                foreach (Cue cue in Cues) retained.Add(cue.id);
                // Ids outside the retained set are forgotten. If one reappeared in a later event
                // list, only the day checks would stop it queuing again.
                Seen.IntersectWith(retained);
            }
        }

        /// <summary>
        /// Only three type/subtype pairs produce cues: treasure Acquired, treasure Lost and
        /// SecretRealm Reward.
        /// </summary>
        private static bool Relevant(WorldEventData fact) {
            return fact != null &&
                   ((fact.type == "SpiritualTreasure" &&
                     (fact.subtype == "Acquired" || fact.subtype == "Lost")) ||
                    (fact.type == "SecretRealm" &&
                     fact.subtype == "Reward"));
        }

        /// <summary>
        /// The location is the cultivator's current map position, found among the living and then
        /// the deceased, or else the last remembered position. The origin starts at that location
        /// and may be replaced by the cell of the one treasure that changed hands.
        /// </summary>
        private static void QueueFact(WorldData world, WorldEventData fact,
                                      float now) {
            bool lost = fact.type == "SpiritualTreasure" &&
                        fact.subtype == "Lost";
            FieldArmyData actor = Person(world, fact.cultivatorId);
            Vector2 point;
            bool currentPoint = Position(world, actor, out point);
            if (!currentPoint && LastPositions.TryGetValue(fact.cultivatorId,
                out point)) currentPoint = true;
            Vector2 origin = point;
            SpiritualTreasureData treasure = null;
            int candidates = 0;
            if (fact.type == "SpiritualTreasure" &&
                world.spiritualTreasures != null) {
                foreach (SpiritualTreasureData item in world.spiritualTreasures) {
                    if (item == null || !Treasures.TryGetValue(item.id, out Treasure old))
                        continue;
                    // A loss matches a treasure previously held by the cultivator and now unheld.
                    // A gain matches one previously unheld and now held by the cultivator.
                    bool match = lost
                        ? old.holder == fact.cultivatorId && item.holderId == 0
                        : old.holder == 0 && item.holderId == fact.cultivatorId;
                    if (!match) continue;
                    treasure = item; candidates++;
                }
            }
            // Only one unambiguous match moves the origin. A gain uses the treasure's previous
            // cell, where it lay. A loss uses its current cell, which also becomes the draw point.
            // With zero or several matches the origin stays at the person.
            if (candidates == 1) {
                int cell = lost ? treasure.cellIndex : Treasures[treasure.id].cell;
                if (ValidCell(world, cell)) {
                    origin = MapWorldGeometry.Center(world, cell);
                    if (lost) { point = origin; currentPoint = true; }
                }
            }
            // Without a location or a positive cultivator id, no cue is queued.
            if (!currentPoint || fact.cultivatorId <= 0) return;
            bool exploration = fact.type == "SecretRealm";
            // An exploration fact whose text ends with this fixed suffix, compared ordinally,
            // becomes ExplorationInjury. Otherwise it is ExplorationReward.
            bool injury = exploration && fact.text != null &&
                          fact.text.EndsWith("，负伤退出。", StringComparison.Ordinal);
            // At age 0 the pulse is sin(0) = 0 and every layer with alpha ≤ .001 is skipped. The
            // 0.08 s backdating while paused therefore gives the first drawn frame a nonzero age.
            Add(new Cue {
                id = fact.id,
                kind = exploration
                    ? (injury ? RewardKind.ExplorationInjury
                              : RewardKind.ExplorationReward)
                    : lost ? RewardKind.TreasureLost
                           : RewardKind.TreasureAcquired,
                personId = fact.cultivatorId, provinceId = fact.provinceId,
                countryId = fact.countryId, position = point, origin = origin,
                started = now - (world.isPaused ? .08f : 0),
                duration = exploration ? ExplorationSeconds : TreasureSeconds,
                strength = 1});
        }

        /// <summary>
        /// When baseline is true, energies are only recorded. A drop of more than 0.01 cancels the
        /// province's recovery cue. A rise of more than 0.01, with a valid capital cell, replaces
        /// it with a fresh one whose strength is the rise / 20, clamped to .25..1. From 40 to 50
        /// gives .5; from 40 to 42 gives .1, raised to .25.
        /// </summary>
        private static void ObserveRecovery(WorldData world, bool baseline,
                                            float now) {
            if (world.provinces == null) return;
            HashSet<int> present = new HashSet<int>();
            foreach (ProvinceData province in world.provinces) {
                // A province with non-finite energy is skipped and so counts as absent below,
                // which drops its baseline and cues.
                if (province == null || !Finite((float)province.spiritEnergy)) continue;
                present.Add(province.id);
                float current = Mathf.Clamp((float)province.spiritEnergy,
                                            0, 100);
                if (!baseline && Energy.TryGetValue(province.id, out float old)) {
                    if (current < old - .01f)
                        Cues.RemoveAll(c => c.kind ==
                            RewardKind.SpiritRecovery &&
                            c.provinceId == province.id);
                    else if (current > old + .01f &&
                             ValidCell(world, province.capitalCell)) {
                        Cues.RemoveAll(c => c.kind ==
                            RewardKind.SpiritRecovery &&
                            c.provinceId == province.id);
                        Vector2 anchor = MapSpiritVeinDecayEffects.RecoveryAnchor(
                            world, province);
                        Add(new Cue {
                            id = "recovery:" + province.id,
                            kind = RewardKind.SpiritRecovery,
                            provinceId = province.id,
                            countryId = province.countryId,
                            position = anchor, origin = anchor,
                            started = now - (world.isPaused ? .08f : 0),
                            duration = RecoverySeconds,
                            strength = Mathf.Clamp((current - old) / 20f,
                                                   .25f, 1)});
                    }
                }
                Energy[province.id] = current;
            }
            // Ids are collected first because removing from Energy while enumerating its Keys
            // would throw.
            List<int> absent = new List<int>();
            foreach (int id in Energy.Keys) if (!present.Contains(id)) absent.Add(id);
            foreach (int id in absent) Energy.Remove(id);
            Cues.RemoveAll(c => c.kind == RewardKind.SpiritRecovery &&
                                !present.Contains(c.provinceId));
        }

        private static void Add(Cue cue) {
            if (Cues.Count >= CueLimit) Cues.RemoveAt(0);
            Cues.Add(cue);
        }

        /// <summary>
        /// The map is rebuilt only when armies is present, so a snapshot without armies keeps the
        /// older positions. Dead people and people without a valid position are left out.
        /// </summary>
        private static void RememberPositions(WorldData world) {
            if (world.armies == null) return;
            LastPositions.Clear();
            foreach (FieldArmyData person in world.armies) {
                if (person != null && !person.isDead &&
                    Position(world, person, out Vector2 point))
                    LastPositions[person.id] = point;
            }
        }

        /// <summary>
        /// As with positions, a snapshot without a treasure list keeps the previous holders.
        /// </summary>
        private static void RememberTreasures(WorldData world) {
            if (world.spiritualTreasures == null) return;
            Treasures.Clear();
            foreach (SpiritualTreasureData item in world.spiritualTreasures)
                if (item != null)
                    Treasures[item.id] = new Treasure {
                        holder = item.holderId, cell = item.cellIndex};
        }

        /// <summary>
        /// Searches living armies first, then the deceased. An id ≤ 0 always gives null.
        /// </summary>
        private static FieldArmyData Person(WorldData world, int id) {
            if (id <= 0) return null;
            FieldArmyData found = world.armies == null ? null :
                Array.Find(world.armies, p => p != null && p.id == id);
            return found != null || world.deceased == null ? found :
                Array.Find(world.deceased, p => p != null && p.id == id);
        }

        /// <summary>
        /// A position counts only if flagged, finite and inside [0,width) × [0,height). Otherwise
        /// point is zero and the result is false.
        /// </summary>
        private static bool Position(WorldData world, FieldArmyData person,
                                     out Vector2 point) {
            point = Vector2.zero;
            if (person == null || !person.hasMapPosition ||
                !Finite(person.mapX) || !Finite(person.mapY) ||
                person.mapX < 0 || person.mapY < 0 ||
                person.mapX >= world.width || person.mapY >= world.height)
                return false;
            point = new Vector2(person.mapX, person.mapY);
            return true;
        }

        /// <summary>
        /// Accepts indices 0 to width*height-1. For example, width 200 and height 100 allow
        /// 0..19999.
        /// </summary>
        private static bool ValidCell(WorldData world, int cell) {
            return cell >= 0 && cell < world.width * world.height;
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// A clock that moved backwards clears all state. Otherwise cues whose age has reached
        /// their duration are removed.
        /// </summary>
        private static void Prune() {
            float now = MapMilitaryOverlay.CombatPresentationTime;
            if (now + .0001f < _clock) { Clear(); return; }
            _clock = now;
            Cues.RemoveAll(c => now - c.started >= c.duration);
        }

        /// <summary>
        /// Each texture is requested only while missing. A texture that fails to load stays unset,
        /// and Mote falls back to Spark.
        /// </summary>
        private static void Load() {
            if (!_mote)
                _mote = Resources.Load<Texture2D>("MapEffects/Breakthrough/mote");
            if (!_seal)
                _seal = Resources.Load<Texture2D>("MapEffects/Breakthrough/seal");
            if (!_flow)
                _flow = Resources.Load<Texture2D>("MapEffects/SpiritVeinDecay/flow");
            if (!_injury)
                _injury = Resources.Load<Texture2D>(
                    "MapEffects/BreakthroughFailure/injury_mark");
        }

        /// <summary>
        /// Drawing happens only in Repaint events, on the cultivation atlas, and only for the world
        /// last passed to Accept.
        /// </summary>
        internal static void Draw(WorldData world, Rect map,
            Func<int, Vector2> project, float zoom, int selectedCountryId = 0,
            int selectedProvinceId = 0, int selectedArmyId = 0,
            Func<FieldArmyData, Vector2> armyPosition = null,
            Func<int, bool> followsCountry = null,
            Func<int, bool> followsPerson = null,
            bool showPeople = true, bool showGround = true) {
            if (Event.current == null || Event.current.type != EventType.Repaint ||
                world == null || project == null || !MapVisualRenderer.IsCultivationAtlas ||
                _world != Key(world)) return;
            Prune();
            if (Cues.Count == 0) return;
            Load();
            Visible.Clear();
            foreach (Cue cue in Cues) {
                if (cue.kind == RewardKind.SpiritRecovery ? !showGround : !showPeople)
                    continue;
                Vector2 center = MapBreakthroughEffects.ProjectPosition(
                                     world, cue.position, project) - map.position;
                // Every cue with a person except TreasureLost follows that person's live position,
                // through armyPosition when supplied. A lost treasure stays where it fell.
                if (cue.kind != RewardKind.TreasureLost && cue.personId > 0) {
                    FieldArmyData person = Person(world, cue.personId);
                    if (person != null && !person.isDead &&
                        Position(world, person, out Vector2 current))
                        center = (armyPosition == null
                            ? MapBreakthroughEffects.ProjectPosition(
                                world, current, project)
                            : armyPosition(person)) - map.position;
                }
                // Cues more than 90 px outside the map rect are culled.
                if (!Finite(center.x) || !Finite(center.y) ||
                    center.x < -90 || center.y < -90 ||
                    center.x > map.width + 90 ||
                    center.y > map.height + 90) continue;
                int focus = Attention(cue, selectedCountryId, selectedProvinceId,
                                      selectedArmyId, followsCountry, followsPerson);
                Vector2 origin = MapBreakthroughEffects.ProjectPosition(
                                     world, cue.origin, project) - map.position;
                Visible.Add(new Candidate {
                    cue = cue, center = center, origin = origin,
                    priority = focus});
            }
            // Higher attention comes first, and among equals the newest cue comes first.
            Visible.Sort((a, b) => a.priority != b.priority
                ? b.priority.CompareTo(a.priority)
                : b.cue.started.CompareTo(a.cue.started));
            // At zoom ≥ 1.65, up to six cues get full animations. Below that only three are drawn,
            // and only those with attention > 0 get detail. Scale is sqrt(zoom) clamped to
            // .7..1.5: zoom 4 gives 1.5, and zoom 0.25 gives .5, raised to .7.
            bool detailed = zoom >= 1.65f;
            int limit = detailed ? 6 : 3;
            float scale = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(.1f, zoom)), .7f, 1.5f);
            for (int i = 0; i < Visible.Count && i < limit; i++) {
                Candidate c = Visible[i];
                DrawSample(c.center, c.origin,
                           MapMilitaryOverlay.CombatPresentationTime - c.cue.started,
                           c.cue.kind, scale, c.cue.strength, detailed ||
                           c.priority > 0);
            }
        }

        /// <summary>
        /// Scores from 5 down to 0: the selected person, a followed person, the selected province,
        /// the selected country, then a followed country.
        /// </summary>
        private static int Attention(Cue cue, int country, int province,
                                     int person,
                                     Func<int, bool> followsCountry,
                                     Func<int, bool> followsPerson) {
            if (person > 0 && person == cue.personId) return 5;
            if (cue.personId > 0 && followsPerson != null &&
                followsPerson(cue.personId)) return 4;
            if (province > 0 && province == cue.provinceId) return 3;
            if (country > 0 && country == cue.countryId) return 2;
            return cue.countryId > 0 && followsCountry != null &&
                   followsCountry(cue.countryId) ? 1 : 0;
        }

        /// <summary>
        /// phase runs 0..1 over the kind's lifetime, and pulse = sin(phase·π) peaks at the
        /// midpoint. The non-detailed form is a single spark 9 px above the center.
        /// </summary>
        internal static void DrawSample(Vector2 center, Vector2 origin, float age,
                                        RewardKind kind, float scale = 1,
                                        float strength = 1, bool detailed = true) {
            float duration = kind == RewardKind.SpiritRecovery ? RecoverySeconds
                : kind == RewardKind.ExplorationReward ||
                  kind == RewardKind.ExplorationInjury
                    ? ExplorationSeconds : TreasureSeconds;
            if (age < 0 || age >= duration) return;
            Load();
            float phase = Mathf.Clamp01(age / duration);
            float pulse = Mathf.Sin(phase * Mathf.PI);
            Color tint = kind == RewardKind.SpiritRecovery ? Jade
                       : kind == RewardKind.ExplorationInjury ? Hurt : Gold;
            if (!detailed) {
                Spark(center + new Vector2(0, -9) * scale,
                      (7 + 3 * phase) * scale, pulse * .8f, tint);
                return;
            }
            if (kind == RewardKind.SpiritRecovery) {
                Vector2 renewed = center + new Vector2(0, 8) * scale;
                float eased = Mathf.SmoothStep(0, 1, phase);
                Layer(_flow, renewed, new Vector2(76, 59) * scale, 0,
                      pulse * .38f * strength, Jade);
                Layer(_seal, renewed,
                      new Vector2(61, 32) * scale * (.84f + eased * .16f), 0,
                      pulse * .32f * strength, Jade);
                // Five motes sit on a flattened ellipse whose vertical radius is 0.48 of the
                // horizontal. Their radius shrinks from 35 to 0 as eased goes from 0 to 1, so they
                // gather on the center.
                for (int i = 0; i < 5; i++) {
                    float angle = i * Mathf.PI * 2 / 5;
                    Vector2 gathered = new Vector2(Mathf.Cos(angle),
                                                   Mathf.Sin(angle) * .48f);
                    Mote(renewed + gathered * (35 * (1 - eased)) * scale,
                         (5 + strength * 2) * scale, pulse * .6f * strength,
                         Jade, angle * Mathf.Rad2Deg + 90);
                }
                return;
            }
            if (kind == RewardKind.ExplorationInjury) {
                Layer(_injury, center + new Vector2(0, 8) * scale,
                      new Vector2(40, 25) * scale, 0, pulse * .65f, Hurt);
                for (int i = 0; i < 3; i++)
                    Mote(center + new Vector2((i - 1) * (9 + phase * 6),
                         5 + phase * 12) * scale, 5 * scale,
                         pulse * .6f, Hurt, i * 35);
                return;
            }
            if (kind == RewardKind.TreasureLost) {
                // The spark falls from 22 px above to 1 px below within the first 60% of the
                // phase. The ring grows from 9 to 29 px while (1-phase) fades it.
                Vector2 floating = center + new Vector2(0,
                    Mathf.Lerp(-22, 1, Mathf.SmoothStep(0, 1,
                               Mathf.Clamp01(phase / .6f)))) * scale;
                Spark(floating, 8 * scale, pulse, Gold);
                Ring(center + new Vector2(0, 5) * scale,
                     (9 + phase * 20) * scale, pulse * (1 - phase) * .52f, Gold);
                return;
            }
            // Motes fly from the origin only if it is within 55·scale of the target. Otherwise
            // they rise from 15 px below the center.
            Vector2 target = center + new Vector2(0, -4) * scale;
            Vector2 start = Vector2.Distance(origin, target) <= 55 * scale
                ? origin : center + new Vector2(0, 15) * scale;
            int motes = kind == RewardKind.TreasureAcquired ? 5 : 3;
            for (int i = 0; i < motes; i++) {
                // Each mote starts .065 of the phase after the previous one and takes .63 of the
                // phase to arrive. Mote 4 starts at .26 and arrives at .89.
                float lag = Mathf.Clamp01((phase - i * .065f) / .63f);
                // Each mote is rotated by a fixed angular step, so their side drift spreads in
                // different directions.
                float around = i * 2.399963f;
                Vector2 drift = new Vector2(Mathf.Cos(around) * 15,
                    Mathf.Sin(around) * 11) * scale * (1 - lag);
                Mote(Vector2.Lerp(start, target,
                         Mathf.SmoothStep(0, 1, lag)) + drift, 6 * scale,
                     Mathf.Sin(lag * Mathf.PI) * .85f, Gold, -20 + i * 33);
            }
            Ring(center + new Vector2(0, 5) * scale, (11 + phase * 13) * scale,
                 pulse * .25f, Gold);
            // The target spark appears only after phase .36 and peaks at phase .68.
            Spark(target, (6 + 4 * phase) * scale,
                  Mathf.Sin(Mathf.Clamp01((phase - .36f) / .64f) * Mathf.PI) * .72f,
                  Gold);
        }

        /// <summary>
        /// Falls back to a cross-shaped spark when the mote texture did not load.
        /// </summary>
        private static void Mote(Vector2 at, float side, float alpha,
                                 Color tint, float angle) {
            if (_mote) Layer(_mote, at, new Vector2(side, side * 1.8f), angle,
                             alpha, tint);
            else Spark(at, side * .65f, alpha, tint);
        }

        /// <summary>
        /// GUI.matrix and GUI.color are restored in finally, so the rotation and tint do not leak
        /// into later GUI drawing even if drawing throws.
        /// </summary>
        private static void Layer(Texture2D texture, Vector2 at, Vector2 size,
                                  float angle, float alpha, Color tint) {
            if (!texture || alpha <= .001f) return;
            Matrix4x4 previous = GUI.matrix; Color color = GUI.color;
            try {
                tint.a = Mathf.Clamp01(alpha); GUI.color = tint;
                GUIUtility.RotateAroundPivot(angle, at);
                GUI.DrawTexture(new Rect(at - size * .5f, size), texture,
                                ScaleMode.StretchToFill, true);
            } finally { GUI.matrix = previous; GUI.color = color; }
        }

        /// <summary>
        /// A cross whose vertical arm is 1.2·side and horizontal arm 1.0·side.
        /// </summary>
        private static void Spark(Vector2 at, float side, float alpha, Color tint) {
            Line(at + Vector2.left * side * .5f, at + Vector2.right * side * .5f,
                 1.5f, alpha, tint);
            Line(at + Vector2.up * side * .6f, at + Vector2.down * side * .6f,
                 1.5f, alpha, tint);
        }

        /// <summary>
        /// Draws an ellipse as 18 line segments, with vertical radius 0.48 of the horizontal to
        /// match the mote rings.
        /// </summary>
        private static void Ring(Vector2 at, float radius, float alpha, Color tint) {
            Vector2 previous = at + Vector2.right * radius;
            for (int i = 1; i <= 18; i++) {
                float angle = i * Mathf.PI * 2 / 18;
                Vector2 point = at + new Vector2(Mathf.Cos(angle),
                                                 Mathf.Sin(angle) * .48f) * radius;
                Line(previous, point, 1, alpha, tint);
                previous = point;
            }
        }

        /// <summary>
        /// A segment is the white texture stretched to the segment's length and rotated about its
        /// midpoint.
        /// </summary>
        private static void Line(Vector2 from, Vector2 to, float width,
                                 float alpha, Color tint) {
            if (alpha <= .001f) return;
            Vector2 delta = to - from;
            Layer(Texture2D.whiteTexture, (from + to) * .5f,
                  new Vector2(delta.magnitude, width),
                  Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, alpha, tint);
        }
    }
}
