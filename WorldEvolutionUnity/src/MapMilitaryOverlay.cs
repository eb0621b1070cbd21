using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Static class: every field below lives for the whole session. Per-frame hit lists are rebuilt
    /// on each Repaint, while presentation state (clock, declarations, ownership cues, known
    /// battles) carries over from frame to frame until a Release or Reset method clears it.
    /// </summary>
    internal static class MapMilitaryOverlay
    {
        /// <summary>
        /// Follow predicates that are set only while DrawWithAttention runs. BuildArmyMarkers and
        /// UngroupedCultivator read _attentionPerson directly. Draw copies both into local tokens
        /// and passes those on to DrawArmies and the reward effects.
        /// </summary>
        private static Func<int, bool> _attentionCountry;
        private static Func<int, bool> _attentionPerson;
        private const float DeclarationSeconds = 3.2f;
        /// <summary>
        /// Campaign timeline memory kept by AcceptCultivationCampaigns: the world key, month and
        /// day last accepted, and the key of the newest event seen then. The next call uses the
        /// event key to start scanning just after that event, so each declaration is picked up
        /// once.
        /// </summary>
        private static string _campaignWorldKey;
        private static string _campaignEventTail;
        private static int _campaignMonth;
        private static int _campaignDay;
        private static bool _campaignInitialized;
        /// <summary>
        /// Created lazily by EnsureStyles on the first repaint, because GUI.skin can only be read
        /// during GUI calls; _symbolStyle's font size is set again on every Draw.
        /// </summary>
        private static GUIStyle _symbolStyle;
        private static GUIStyle _countStyle;
        private static GUIStyle _tooltipStyle;
        /// <summary>
        /// World key that the hit lists were built for. Every hit query returns nothing when the
        /// key differs, so clicks cannot reach markers that were drawn for another world.
        /// </summary>
        private static string _hitWorldKey;
        /// <summary>
        /// While _deferTooltip is set, Draw stores its tooltip and the map rectangle and pixel here
        /// instead of drawing it. DrawDeferredMapTooltip draws it later, so it can sit above GUI
        /// drawn after the map.
        /// </summary>
        private static bool _deferTooltip;
        private static string _pendingTooltip;
        private static Vector2 _pendingTooltipAt;
        private static Rect _pendingTooltipMap;
        private static Texture2D _pendingTooltipPixel;
        /// <summary>
        /// Lifetime of an ownership cue, in seconds of the presentation clock, not game days.
        /// </summary>
        private const float OwnershipCueDuration = 9f;
        /// <summary>
        /// Ownership tracking state. The key also includes the geography and geometry versions, so
        /// a map rebuild resets the cues. The day and clock detect time running backwards.
        /// _ownershipBaseline stays false until one snapshot exists, so the first observation
        /// records owners without creating cues.
        /// </summary>
        private static string _ownershipWorldKey;
        private static long _ownershipDay;
        private static float _ownershipClock;
        private static bool _ownershipBaseline;
        /// <summary>
        /// Lifetime in presentation seconds of a battle result report and of a war-declaration
        /// arrow.
        /// </summary>
        private const float BattleResultSeconds = 3.2f;
        /// <summary>
        /// Combat presentation state: key and day ordinal of the last accepted world, a flag set
        /// while history playback suspends the presentation, and the presentation clock that drives
        /// every animation here.
        /// </summary>
        private static string _combatWorldKey;
        private static long _combatDay;
        private static bool _combatHistory;
        private static float _combatTime;
        /// <summary>
        /// World object last passed to AcceptCombatPresentation. ObserveCombatDraw compares
        /// references with it so that the same instance is not accepted again on every frame.
        /// </summary>
        private static WorldData _acceptedPresentationWorld;

        /// <summary>
        /// Installs the follow predicates only for one Draw call. The finally block restores the
        /// previous values even when Draw throws, so a nested call puts back the outer caller's
        /// predicates rather than null.
        /// </summary>
        internal static bool DrawWithAttention(
            WorldData world,
            Rect mapRect,
            Func<int, Vector2> project,
            float zoom,
            int country,
            int province,
            bool history,
            Texture2D pixel,
            IList<Rect> labels,
            bool hover,
            Func<FieldArmyData, Vector2> position,
            int person,
            bool relations,
            bool military,
            MapMonthPlayback playback,
            bool landmarks,
            Func<int, bool> followsCountry,
            Func<int, bool> followsPerson)
        {
            var countryBackup = _attentionCountry;
            var personBackup = _attentionPerson;
            _attentionCountry = followsCountry;
            _attentionPerson = followsPerson;
            try
            {
                return Draw(world, mapRect, project, zoom, country, province, history, pixel,
                    labels, hover, position, person, relations, military, playback, landmarks);
            }
            finally
            {
                _attentionCountry = countryBackup;
                _attentionPerson = personBackup;
            }
        }
        private static List<ArmyMarker> GroupCultivatorsWithBreakthroughFailure(
            WorldData world, List<ArmyMarker> markers, float zoom)
        {
            return GroupCultivatorsWithBreakthrough(world, markers, zoom);
        }
        /// <summary>
        /// Markers whose army has an active breakthrough motion are never merged into gatherings:
        /// their group list is cleared and they are appended after the grouped ordinary markers.
        /// Then any selected marker is moved to the end of the list, so it is drawn last and gets
        /// the highest hit order. Without breakthroughs the plain grouping is returned, whose
        /// ascending priority order already puts the selected marker (+10000) last.
        /// </summary>
        private static List<ArmyMarker> GroupCultivatorsWithBreakthrough(
            WorldData world, List<ArmyMarker> markers, float zoom)
        {
            List<ArmyMarker> breakthroughs = new List<ArmyMarker>();
            List<ArmyMarker> ordinary = new List<ArmyMarker>();
            foreach (ArmyMarker marker in markers)
            {
                if (MapBreakthroughUnitMotion.HasActiveUnit(world, marker.army.id))
                {
                    marker.groupMembers = null;
                    breakthroughs.Add(marker);
                }
                else ordinary.Add(marker);
            }

            if (breakthroughs.Count == 0) return GroupCultivators(markers, zoom);

            List<ArmyMarker> groups = GroupCultivators(ordinary, zoom);
            groups.AddRange(breakthroughs);
            List<ArmyMarker> selected = new List<ArmyMarker>();
            // The reverse walk with Insert(0) keeps selected markers in their original relative
            // order while removing them from the list safely.
            for (int index = groups.Count - 1; index >= 0; index--)
                if (groups[index].selectedArmy)
                {
                    selected.Insert(0, groups[index]);
                    groups.RemoveAt(index);
                }
            groups.AddRange(selected);
            return groups;
        }
        /// <summary>
        /// Turns newly appended WarDeclared events into short-lived declaration arrows. It resumes
        /// after the event key remembered from the last call, so each event becomes an arrow at
        /// most once. On the first call, on a different world, or when the date moved backwards, it
        /// clears the arrows and only records the new tail, so loading a world does not replay its
        /// whole history.
        /// </summary>
        internal static void AcceptCultivationCampaigns(WorldData world)
        {
            if (world == null || !world.isCultivation)
            {
                ReleaseCultivationCampaigns();
                return;
            }
            string key = WorldKey(world);
            // The flag is true when there is no previous state, the world key changed, or the
            // month/day went backwards. For example, with a stored month 12 day 5 and a world at
            // month 12 day 3, it is true and the arrows are cleared.
            bool sameTimeline = !_campaignInitialized || _campaignWorldKey != key ||
                                world.elapsedMonths < _campaignMonth || (world.elapsedMonths == _campaignMonth &&
                                                                         world.day < _campaignDay);
            WorldEventData[] events = world.events;
            int lastIndex = LastCampaignEventIndex(events);
            int firstIndex = -1;
            // Searches backwards from the newest event for the remembered tail key; firstIndex
            // stays -1 when there was no tail or it is no longer in the array.
            if (!sameTimeline && _campaignEventTail != null && events != null)
                for (int index = lastIndex; index >= 0; index--)
                    if (CampaignEventKey(events[index]) == _campaignEventTail)
                    {
                        firstIndex = index;
                        break;
                    }
            // A lost tail (the remembered event vanished from the list) clears the arrows instead
            // of guessing where to resume. When no tail was stored, firstIndex is -1 and the loop
            // scans from index 0.
            if (sameTimeline || (_campaignEventTail != null && firstIndex < 0))
                CampaignDeclarations.Clear();
            else if (events != null)
                for (int index = firstIndex + 1; index <= lastIndex; index++)
                {
                    // Only declarations with both an attacker and a target province become arrows.
                    // A paused world does not advance the clock, so bornAt is backdated by .65 s;
                    // the arrow then starts fully extended (extent reaches 1 at age .65) instead
                    // of staying frozen as a stub.
                    WorldEventData fact = events[index];
                    if (fact != null && fact.type == "WarDeclared" &&
                        fact.countryId > 0 && fact.provinceId > 0)
                        CampaignDeclarations.Add(new CampaignDeclaration
                        {
                            attackerId = fact.countryId,
                            targetProvinceId = fact.provinceId,
                            bornAt = CombatPresentationTime - (world.isPaused ? .65f : 0f)
                        });
                }
            // Arrows older than BattleResultSeconds are dropped, and at most the four most
            // recently added survive; RemoveRange trims from the front, where the oldest were
            // appended.
            CampaignDeclarations.RemoveAll(c => CombatPresentationTime - c.bornAt > BattleResultSeconds);
            if (CampaignDeclarations.Count > 4)
                CampaignDeclarations.RemoveRange(0, CampaignDeclarations.Count - 4);
            _campaignInitialized = true;
            _campaignWorldKey = key;
            _campaignMonth = world.elapsedMonths;
            _campaignDay = world.day;
            // The newest non-null event becomes the resume point for the next call; it is null
            // when the world has no events.
            _campaignEventTail = lastIndex >= 0 ? CampaignEventKey(events[lastIndex]) : null;
        }
        /// <summary>
        /// Clears arrows and timeline memory, so the next accept counts as a first observation.
        /// </summary>
        internal static void ReleaseCultivationCampaigns()
        {
            CampaignDeclarations.Clear();
            _campaignInitialized = false;
            _campaignEventTail = null;
            _campaignWorldKey = null;
            _campaignMonth = _campaignDay = 0;
        }
        /// <summary>
        /// Index of the last non-null event, skipping trailing nulls, or -1 for a null or all-null
        /// array.
        /// </summary>
        private static int LastCampaignEventIndex(WorldEventData[] events)
        {
            if (events != null)
                for (int index = events.Length - 1; index >= 0; index--)
                    if (events[index] != null) return index;
            return -1;
        }
        /// <summary>
        /// Identifies an event by its id, or, when the id is empty, by a composite of its fields.
        /// For example, month 3, day 7, WarDeclared, countries 2 and 5, province 9 and text "x"
        /// give "3:7:WarDeclared:2:5:9:x".
        /// </summary>
        private static string CampaignEventKey(WorldEventData fact)
        {
            return fact == null ? null : string.IsNullOrEmpty(fact.id)
                ? fact.elapsedMonth + ":" + fact.day + ":" + fact.type + ":" + fact.countryId + ":" +
                  fact.otherCountryId + ":" + fact.provinceId + ":" + fact.text
                : fact.id;
        }
        /// <summary>
        /// Two passes, on Repaint only. First the persistent arrows from BuildCampaignDirections,
        /// each drawn from the nearest traveling member of a crowd to its target province. Then the
        /// transient declaration arrows, which grow out of the attacker's capital and end in an
        /// expanding ring at the target.
        /// </summary>
        private static void DrawCultivationCampaigns(WorldData world, Rect mapRect,
            Func<int, Vector2> project, Texture2D pixel, Dictionary<int, ProvinceData> provinces,
            Dictionary<int, CountryData> countries, float zoom, int selectedCountryId, int selectedArmyId,
            Func<FieldArmyData, Vector2> armyPosition, IList<Rect> labels)
        {
            if (!world.isCultivation || Event.current.type != EventType.Repaint) return;
            float annotationScale = MapIconSizing.AnnotationScale(zoom);
            // Protected labels are grown by 4 scaled pixels on each side (a negative inset), so
            // ring segments stop a little short of the label text.
            List<Rect> safeLabels = new List<Rect>();
            if (labels != null)
                foreach (Rect label in labels) safeLabels.Add(Inset(label, -4 * annotationScale));
            // Ring points are map-local while labels are in screen coordinates, hence the
            // mapRect.position offset.
            Func<Vector2, bool> blocked = point => PointCovered(safeLabels, point + mapRect.position);
            List<CampaignDirection> directions = BuildCampaignDirections(world, provinces, selectedCountryId, selectedArmyId);
            // The budget counts only curves that were actually drawn: 8 when a sect or cultivator
            // is selected, otherwise 4.
            int drawn = 0, limit = selectedCountryId > 0 || selectedArmyId > 0 ? 8 : 4;
            // Highest priority first, then war id and side id, so ties resolve the same way every
            // frame and the chosen arrows don't flicker.
            foreach (CampaignDirection direction in directions
                .OrderByDescending(d => d.priority).ThenBy(d => d.war.id).ThenBy(d => d.sideId))
            {
                CountryData side;
                ProvinceData target;
                if (!countries.TryGetValue(direction.sideId, out side) || !side.isAlive ||
                    !provinces.TryGetValue(direction.targetProvinceId, out target)) continue;
                Vector2 targetPoint = ToLocal(project(target.capitalCell), mapRect);
                Vector2 nearest = Vector2.zero;
                float nearestDistance = float.PositiveInfinity;
                int involved = 0;
                // Finds the crowd member nearest the target. Members whose position is not finite
                // or who are within 45 scaled pixels of the target are skipped, which is also the
                // minimum length DrawCampaignCurve accepts. The selected cultivator gets distance
                // -1, so it always starts the arrow when it qualifies.
                foreach (FieldArmyData person in direction.people)
                {
                    ProvinceData province;
                    if (!provinces.TryGetValue(person.currentProvinceId, out province)) continue;
                    Vector2 rawPosition = armyPosition == null ? project(province.capitalCell)
                        : armyPosition(person);
                    if (!FiniteCampaignPoint(rawPosition)) continue;
                    Vector2 point = ToLocal(rawPosition, mapRect);
                    if ((point - targetPoint).sqrMagnitude < 45f * annotationScale * 45f * annotationScale)
                        continue;
                    float distance = person.id == selectedArmyId ? -1f : (point - targetPoint).sqrMagnitude;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = point;
                    }
                    involved++;
                }
                // A crowd whose members are all unknown, non-finite or already at the target draws
                // nothing.
                if (involved == 0) continue;
                // The selected crowd is drawn strongest; arrows of wars the
                // selected sect takes no part in are dimmed.
                bool crowdFocus = direction.sideId == selectedCountryId ||
                    direction.people.Any(p => p.id == selectedArmyId);
                bool participant = crowdFocus || direction.war.attackerId == selectedCountryId ||
                    direction.war.defenderId == selectedCountryId;
                Color color = MapVisualRenderer.CountryDisplayColor(world, side);
                // Example with a sect selected: its own crowd .96, a war it takes part in on the
                // other side .88, an unrelated war .30; with no selection every arrow is .88.
                color.a = crowdFocus ? .96f : selectedCountryId > 0 && !participant ? .30f : .88f;
                float width = crowdFocus ? 40f * annotationScale : 32f * annotationScale;
                if (DrawCampaignCurve(nearest, targetPoint, direction.war.id, mapRect, color, width, annotationScale, 1))
                    if (++drawn >= limit) break;
            }

            // Declarations belong to the world that AcceptCultivationCampaigns last saw; a
            // different world skips them instead of drawing foreign arrows.
            if (_campaignWorldKey != WorldKey(world)) return;
            foreach (CampaignDeclaration declaration in CampaignDeclarations)
            {
                // Negative ages can occur when bornAt was stored before the clock was reset, and
                // they are skipped.
                float age = CombatPresentationTime - declaration.bornAt;
                if (age < 0 || age > BattleResultSeconds) continue;
                ProvinceData target;
                CountryData attacker;
                if (!provinces.TryGetValue(declaration.targetProvinceId, out target) ||
                    !countries.TryGetValue(declaration.attackerId, out attacker) ||
                    !attacker.isAlive) continue;
                // The arrow starts at the attacker's capital city, or at its province capital
                // nearest the target. It is skipped when neither exists.
                int origin = CampaignOriginCell(world, provinces, declaration.attackerId, target.capitalCell);
                if (!ValidCell(world, origin)) continue;
                Vector2 from = ToLocal(project(origin), mapRect);
                Vector2 to = ToLocal(project(target.capitalCell), mapRect);
                // Fades in over .18 s, starting at .08/.18 ≈ .44 at age 0, and fades out over the
                // last .65 s. At age 3.0: min((3.08)/.18, .2/.65) = .31.
                float alpha = Mathf.Clamp01(Mathf.Min((age + .08f) / .18f, (BattleResultSeconds - age) / .65f));
                Color color = MapVisualRenderer.CountryDisplayColor(world, attacker);
                color.a = alpha;
                // The head advances along the curve during the first .65 s, from 8% of its length
                // to all of it.
                float extent = Mathf.SmoothStep(.08f, 1f, Mathf.Clamp01(age / .65f));
                // The bend id is the matching war's id, so a declaration bends to the same side as
                // that war's persistent arrow; without a war the attacker id is used.
                int warId = world.wars?.FirstOrDefault(w => w != null &&
                    w.attackerId == declaration.attackerId && w.goalProvinceId == declaration.targetProvinceId)?.id
                    ?? declaration.attackerId;
                DrawCampaignCurve(from, to, warId, mapRect, color, 40f * annotationScale, annotationScale, extent);
                // After .6 s a ring at the target grows from 17 to 42 scaled pixels over 1.3 s
                // while fading out, and only when the target is on screen.
                if (age >= .6f && InView(to, mapRect, 0))
                {
                    float arrival = Mathf.Clamp01((age - .6f) / 1.3f);
                    color.a *= 1f - arrival;
                    DrawCampaignTargetRing(to, (17f + arrival * 25f) * annotationScale,
                        color, annotationScale, mapRect, pixel, blocked);
                }
            }
        }
        /// <summary>
        /// Builds at most one direction per war side. It collects living, traveling, non-retreating
        /// people of that side that the player has not sent elsewhere, that attack the enemy, that
        /// have a fixed journey purpose and that head to a known province. It then picks one target
        /// group and turns it into a direction with a priority.
        /// </summary>
        private static List<CampaignDirection> BuildCampaignDirections(WorldData world,
            Dictionary<int, ProvinceData> provinces, int selectedCountryId, int selectedArmyId)
        {
            List<CampaignDirection> directions = new List<CampaignDirection>();
            if (world.armies == null || world.wars == null) return directions;
            foreach (WarCampaignData war in world.wars)
            {
                if (war == null) continue;
                foreach (int sideId in new[] { war.attackerId, war.defenderId })
                {
                    int enemyId = sideId == war.attackerId ? war.defenderId : war.attackerId;
                    FieldArmyData[] people = world.armies.Where(p => p != null && !p.isDead && p.health > 0 &&
                        p.isTraveling && !p.isRetreating && p.playerDestinationProvinceId <= 0 &&
                        p.countryId == sideId && p.attackCountryId == enemyId &&
                        p.journeyPurpose == "前往战线" && provinces.ContainsKey(p.targetProvinceId)).ToArray();
                    if (people.Length == 0) continue;
                    // Prefer a province the side has already entered. Otherwise
                    // keep traveling on one shared aggressor line rather than
                    // creating separate routes to every defender in a border
                    // wall. Larger concentrations win ties.
                    var groups = people.GroupBy(p => p.targetProvinceId)
                        .Where(g => provinces[g.Key].countryId == enemyId ||
                            (sideId == war.attackerId && provinces[g.Key].countryId == sideId &&
                            provinces.TryGetValue(war.goalProvinceId, out ProvinceData goal) &&
                            goal.countryId == enemyId))
                        .OrderByDescending(g => g.Any(p => p.id == selectedArmyId))
                        .ThenByDescending(g => provinces[g.Key].countryId == enemyId)
                        .ThenByDescending(g => g.Count())
                        .ThenBy(g => g.Key)
                        .FirstOrDefault();
                    // The grouping keeps targets held by the enemy, or, for the attacker, its own
                    // provinces while the war goal is still enemy-held. The group with the
                    // selected cultivator wins first, then enemy-held targets, then the biggest
                    // crowd, then the lowest province id.
                    if (groups == null) continue;
                    int targetId = groups.Key;
                    // A side still inside its own lands bends toward the
                    // province it had announced as its campaign goal.
                    if (sideId == war.attackerId && provinces[targetId].countryId == sideId &&
                        provinces.TryGetValue(war.goalProvinceId, out ProvinceData announcedGoal) &&
                        announcedGoal.countryId == enemyId)
                        targetId = announcedGoal.id;
                    // After the goal redirect the target must be enemy-held. A defender crowd
                    // heading into its own land never gets an arrow.
                    if (provinces[targetId].countryId != enemyId) continue;
                    bool selectedCrowd = groups.Any(p => p.id == selectedArmyId);
                    // Example: the selected sect attacking with 12 travelers scores 1000 + 50 + 12
                    // = 1062. Its defender side, if it also had a crowd, would score 500 + size.
                    // The crowd term is capped at 30, so size never outweighs the role bonuses.
                    int priority = (selectedCrowd ? 10000 : 0) +
                        (sideId == selectedCountryId ? 1000 : war.attackerId == selectedCountryId ||
                        war.defenderId == selectedCountryId ? 500 : 0) +
                        (sideId == war.attackerId ? 50 : 0) + Math.Min(groups.Count(), 30);
                    directions.Add(new CampaignDirection
                    {
                        war = war, sideId = sideId, targetProvinceId = targetId,
                        people = groups.ToList(), priority = priority
                    });
                }
            }
            return directions;
        }
        /// <summary>
        /// Origin of a declaration arrow. It is the country's capital city cell when that city
        /// exists with a valid cell. Otherwise it is the capital cell of the country's province
        /// nearest the target by grid Manhattan distance, with x = cell % width and y = cell /
        /// width; width 100 puts cell 250 at (50, 2). It returns -1 when the country has no
        /// province.
        /// </summary>
        private static int CampaignOriginCell(WorldData world,
            Dictionary<int, ProvinceData> provinces, int countryId, int targetCell)
        {
            CountryData country = world.countries?.FirstOrDefault(c => c != null && c.id == countryId);
            CityData capital = world.cities?.FirstOrDefault(c => c != null && c.id == country?.capitalCityId &&
                ValidCell(world, c.cellIndex));
            if (capital != null) return capital.cellIndex;
            return provinces.Values.Where(p => p.countryId == countryId)
                .OrderBy(p => Mathf.Abs(p.capitalCell % world.width - targetCell % world.width) +
                              Mathf.Abs(p.capitalCell / world.width - targetCell / world.width))
                .Select(p => p.capitalCell).DefaultIfEmpty(-1).First();
        }
        /// <summary>
        /// Rejects NaN and infinities that a position delegate might return, before they reach
        /// geometry or drawing.
        /// </summary>
        private static bool FiniteCampaignPoint(Vector2 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y);
        }
        /// <summary>
        /// Quadratic Bézier point, found by repeated linear interpolation at parameter t.
        /// </summary>
        private static Vector2 CampaignCurvePoint(Vector2 from, Vector2 control, Vector2 to, float t)
        {
            return Vector2.Lerp(Vector2.Lerp(from, control, t), Vector2.Lerp(control, to, t), t);
        }
        /// <summary>
        /// Builds a closed outline of a curved arrow into the shared buffers and hands it to
        /// MapCampaignArrowRenderer, whose result is returned. The outline is the outer edge from
        /// tail to neck, three head points, then the inner edge back from neck to tail. It returns
        /// false for non-finite points, a span under 45 scaled pixels, or a revealed part under 6.
        /// </summary>
        private static bool DrawCampaignCurve(Vector2 from, Vector2 to, int bendId, Rect map,
            Color color, float width, float size, float extent)
        {
            if (!FiniteCampaignPoint(from) || !FiniteCampaignPoint(to)) return false;
            Vector2 axis = to - from;
            float distance = axis.magnitude;
            if (distance < 45f * size) return false;
            Vector2 forward = axis / distance;
            // Both ends are pulled in, by at most 24/28 scaled pixels or 23%/27% of the span, so
            // the arrow clears the marker it leaves and the target it points at.
            Vector2 start = from + forward * Mathf.Min(24f * size, distance * .23f);
            Vector2 end = to - forward * Mathf.Min(28f * size, distance * .27f);
            Vector2 side = new Vector2(-forward.y, forward.x);
            // Even ids bend one way and odd ids the other, so arrows of neighbouring wars tend to
            // separate.
            float sign = bendId % 2 == 0 ? 1 : -1;
            float controlDistance = Vector2.Distance(start, end);
            // The bow is 27% of the chord, plus a slow sine sway of up to 3 scaled pixels whose
            // phase is offset by the id.
            float bend = controlDistance * .27f + Mathf.Sin(CombatPresentationTime * .85f + bendId * .71f) * 3f * size;
            Vector2 control = start + forward * controlDistance * .58f + side * bend * sign;
            float revealed = Mathf.Clamp01(extent);
            // With extent below 1 only the curve up to t = extent is outlined, which is how
            // declaration arrows grow.
            Vector2 drawnEnd = CampaignCurvePoint(start, control, end, revealed);
            float drawnLength = Vector2.Distance(start, drawnEnd);
            if (drawnLength < 6f * size) return false;
            // `neckT` is the one place where the body and the head share the
            // same touching pair of points, giving a robust hollow arrow.
            float bodyWidth = Mathf.Min(width * 1.7f, drawnLength * .24f);
            // Example: a 200-pixel revealed length with width 32 gives bodyWidth min(54.4, 48) =
            // 48, headWidth min(86.4, 60) = 60, and neckT = revealed × 0.7, so the head takes the
            // last 30%.
            float headWidth = Mathf.Min(bodyWidth * 1.8f, drawnLength * .30f);
            float neckT = revealed * (1f - headWidth / drawnLength);
            Vector2 neck = CampaignCurvePoint(start, control, end, neckT);
            Vector2 neckOut = (drawnEnd - neck).normalized;
            Vector2 neckSide = new Vector2(-neckOut.y, neckOut.x);
            // One sample per 12 pixels, clamped to 12..64. That gives at most 2 × 65 + 3 = 133
            // vertices, within the buffers' initial capacity of 136.
            int samples = Mathf.Clamp(Mathf.CeilToInt(drawnLength / 12f), 12, 64);
            // Stroke widths follow the size factor but shrink for thin arrows whose body is
            // narrower than 36 pixels.
            float strokeScale = Mathf.Min(size, bodyWidth / 36f);
            // The buffers are shared statics, so they are cleared on every call and hold only the
            // arrow being drawn.
            CampaignContour.Clear();
            CampaignStrokeWidths.Clear();
            CampaignVertexOpacity.Clear();
            for (int index = 0; index <= samples; index++)
            {
                float localT = index / (float)samples;
                AddCampaignEdge(start, control, end, neckT, bodyWidth, localT, 1, sign > 0, strokeScale);
            }
            // The head corner on the outer side of the bend gets the heavier stroke (5.4 against
            // 3), matching the heavier outer edge.
            AddCampaignVertex(neck + neckSide * bodyWidth * .85f, (sign > 0 ? 5.4f : 3f) * strokeScale, 1);
            AddCampaignVertex(drawnEnd, 2.6f * strokeScale, 1);
            AddCampaignVertex(neck - neckSide * bodyWidth * .85f, (sign < 0 ? 5.4f : 3f) * strokeScale, 1);
            // The inner edge is walked backwards, so the vertex list goes once around the shape
            // without crossing itself.
            for (int index = samples; index >= 0; index--)
            {
                float localT = index / (float)samples;
                AddCampaignEdge(start, control, end, neckT, bodyWidth, localT, -1, sign < 0, strokeScale);
            }
            // The ink outline takes the fill's alpha, so fading arrows fade their outline too.
            Color ink = Ink;
            ink.a = color.a;
            return MapCampaignArrowRenderer.Draw(CampaignContour, CampaignStrokeWidths,
                CampaignVertexOpacity, color, ink, map);
        }
        /// <summary>
        /// Adds one edge vertex at a fraction of the body. The half-width tapers from half the body
        /// to 21% of it. The outer edge's stroke grows from 2.6 to 5.8 and the inner one's from 1.8
        /// to 3. Opacity ramps from 0 over the first 18%, so the tail fades in.
        /// </summary>
        private static void AddCampaignEdge(Vector2 start, Vector2 control, Vector2 end,
            float neckT, float bodyWidth, float progress, float sign, bool outside, float strokeScale)
        {
            // Both progress arms terminate at the same phase. The body's
            // inner edge, the single-line neck, and the head's inner edge are
            // therefore one topological curve and cannot produce a second seam.
            float appliedT = neckT * progress;
            Vector2 point = CampaignCurvePoint(start, control, end, appliedT);
            Vector2 tangent = Vector2.Lerp(control - start, end - control, appliedT).normalized;
            Vector2 normal = new Vector2(-tangent.y, tangent.x);
            float tapered = Mathf.SmoothStep(0, 1, progress);
            // Example: bodyWidth 48 gives a half-width of 24 at the tail and about 10 at the neck.
            float half = bodyWidth * Mathf.Lerp(.5f, .21f, tapered);
            float weight = outside ? Mathf.Lerp(2.6f, 5.8f, tapered) : Mathf.Lerp(1.8f, 3f, tapered);
            float indicator = Mathf.SmoothStep(0, 1, Mathf.Clamp01(progress / .18f));
            AddCampaignVertex(point + normal * half * sign, weight * strokeScale, indicator);
        }
        /// <summary>
        /// Appends to the three buffers together, keeping the vertex, stroke and opacity at one
        /// shared index.
        /// </summary>
        private static void AddCampaignVertex(Vector2 point, float stroke, float opacity)
        {
            CampaignContour.Add(point);
            CampaignStrokeWidths.Add(stroke);
            CampaignVertexOpacity.Add(opacity);
        }
        /// <summary>
        /// Draws the ring as 28 chords. Each chord is clipped to the map size, and parts over
        /// labels are skipped through the blocked test.
        /// </summary>
        private static void DrawCampaignTargetRing(Vector2 center, float radius, Color color,
            float size, Rect map, Texture2D pixel, Func<Vector2, bool> blocked)
        {
            const int segments = 28;
            for (int index = 0; index < segments; index++)
            {
                float first = index * Mathf.PI * 2 / segments;
                float second = (index + 1) * Mathf.PI * 2 / segments;
                Vector2 a = center + new Vector2(Mathf.Cos(first), Mathf.Sin(first)) * radius;
                Vector2 b = center + new Vector2(Mathf.Cos(second), Mathf.Sin(second)) * radius;
                if (ClipLine(ref a, ref b, map.width, map.height))
                    DrawLine(a, b, 1.8f * size, color, pixel, blocked);
            }
        }
        /// <summary>
        /// A battle round counts as current on the day it ended (or started, when no end is set)
        /// and on the day after. Example: ended month 5 day 10 and a world at elapsedMonths 4 day
        /// 11 give DayOrdinal(5, 11) − DayOrdinal(5, 10) = 1, so it is current. A missing month or
        /// day returns false.
        /// </summary>
        private static bool BattleRoundIsCurrent(WorldData world, CultivationBattleData battle)
        {
            if (world == null || battle == null || !battle.isActive) return false;
            int month = battle.endedAtMonth > 0 ? battle.endedAtMonth : battle.startedAtMonth;
            int day = battle.endedAtDay > 0 ? battle.endedAtDay : battle.startedAtDay;
            if (month <= 0 || day <= 0) return false;
            long ordinalAge = DayOrdinal(world.elapsedMonths + 1, world.day) - DayOrdinal(month, day);
            return ordinalAge >= 0 && ordinalAge <= 1;
        }
        /// <summary>
        /// Counts days from the start of month 1. Whole years give 365 each plus the leap days of
        /// the finished one-based years, by the Gregorian rule. A leap current year adds a day
        /// after February. Example: DayOrdinal(14, 3) is year 1, month index 1, so 365 + 31 + 3 =
        /// 399. Month values of 0 or below count as month 1.
        /// </summary>
        private static long DayOrdinal(int totalMonth, int day)
        {
            long year = Math.Max(0, totalMonth - 1) / 12;
            int month = Math.Max(0, totalMonth - 1) % 12;
            long oneBased = year + 1;
            bool leap = (oneBased % 4 == 0) && (oneBased % 100 != 0 || oneBased % 400 == 0);
            return year * 365 + year / 4 - year / 100 + year / 400 +
                DaysBeforeMonth[month] + (leap && month > 1 ? 1 : 0) + day;
        }
        /// <summary>
        /// Returns the battle that a stationary, living cultivator is fighting in this round:
        /// current, in the cultivator's province, involving its sect, and listing it as a
        /// participant. The first match in list order wins. Members of a treasure expedition count
        /// only when their activity is the fixed contest string.
        /// </summary>
        internal static CultivationBattleData FightingBattle(WorldData world, FieldArmyData person)
        {
            if (world == null || !world.isCultivation || person == null ||
                person.isDead || person.isTraveling || person.isRetreating ||
                person.health <= 0 || world.cultivationBattles == null) return null;
            if (person.treasureExpeditionId > 0 && person.activity != "灵宝争夺") return null;
            foreach (CultivationBattleData battle in world.cultivationBattles)
            {
                if (!BattleRoundIsCurrent(world, battle) || battle.provinceId != person.currentProvinceId)
                    continue;
                if (person.countryId != battle.attackerId && person.countryId != battle.defenderId) continue;
                if (battle.participantIds == null ||
                    Array.IndexOf(battle.participantIds, person.id) < 0) continue;
                // The move stamp is compared with the battle's end day written as (month − 1) × 32
                // + day; month 3 day 5 gives 69. A cultivator whose stamp equals that value is not
                // treated as fighting this battle.
                bool movedThisMonth = person.lastMovedAtDay ==
                    (battle.endedAtMonth - 1) * 32 + battle.endedAtDay;
                if (!movedThisMonth) return battle;
            }
            return null;
        }
        /// <summary>
        /// True when the person has an attack target and some war pairs its sect with that target,
        /// in either attacker/defender order.
        /// </summary>
        private static bool IsWarParty(WorldData world, FieldArmyData person)
        {
            return world != null && person != null && person.attackCountryId > 0 &&
                   world.wars != null && world.wars.Any(war => war != null &&
                       ((war.attackerId == person.countryId && war.defenderId == person.attackCountryId) ||
                        (war.defenderId == person.countryId && war.attackerId == person.attackCountryId)));
        }
        /// <summary>
        /// Status text shown in tooltips. It checks, in order, fighting in a battle (naming the
        /// opposing sect, or a fixed fallback), retreating, belonging to a war party (traveling or
        /// waiting), and otherwise the person's own activity.
        /// </summary>
        internal static string CombatActivity(WorldData world, FieldArmyData person)
        {
            if (person == null) return "";
            CultivationBattleData battle = FightingBattle(world, person);
            if (battle != null)
            {
                int enemy = person.countryId == battle.attackerId ? battle.defenderId : battle.attackerId;
                string opponent = world.countries?.FirstOrDefault(c => c != null && c.id == enemy)?.name ?? "敌方";
                return "与" + opponent + "交战中";
            }
            if (person.isRetreating) return "撤退中";
            if (IsWarParty(world, person)) return person.isTraveling ? "前往战场" : "前线待命";
            return person.activity;
        }
        /// <summary>
        /// Uses the generated battle icon when one is available. Otherwise it draws two crossed
        /// swords: a wider dark pass under a narrower hostile-colored one, which gives an outline.
        /// </summary>
        internal static void DrawWarBadge(Rect rect, float zoom, Texture2D pixel)
        {
            if (rect.width <= 0) return;
            if (MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Battle)) return;
            DrawCrossedSwords(rect.center, rect.width * .95f, Ink, pixel);
            DrawCrossedSwords(rect.center, rect.width * .82f, Hostile, pixel);
        }
        /// <summary>
        /// Tries a square badge to the right, left, below and then above a name rectangle, and
        /// keeps the first one that stays 3 pixels inside the map and touches no label. It returns
        /// a zero rectangle when none fits, which callers detect by width.
        /// </summary>
        internal static Rect WarBadgeBounds(Rect name, Rect map, IList<Rect> labels, float zoom)
        {
            float scale = MapIconSizing.AnnotationScale(zoom);
            Vector2 size = Vector2.one * 32 * scale;
            Vector2[] anchors =
            {
                new Vector2(name.xMax + size.x / 2 + 5 * scale, name.center.y - size.y / 2),
                new Vector2(name.xMin - size.x / 2 - 5 * scale, name.center.y - size.y / 2),
                new Vector2(name.center.x, name.yMax + 5 * scale),
                new Vector2(name.center.x, name.yMin - size.y - 5 * scale)
            };
            foreach (Vector2 anchor in anchors)
            {
                Rect candidate = new Rect(anchor.x - size.x / 2, anchor.y, size.x, size.y);
                if (candidate.xMin < map.xMin + 3 || candidate.xMax > map.xMax - 3 ||
                    candidate.yMin < map.yMin + 3 || candidate.yMax > map.yMax - 3) continue;
                if (labels != null && labels.Any(other => other.Overlaps(candidate))) continue;
                return candidate;
            }
            return Rect.zero;
        }
        /// <summary>
        /// Each pass draws one blade along a diagonal, mirrored by flip, with a crossguard a sixth
        /// of the side behind the centre; line widths never go below 1.5 pixels.
        /// </summary>
        private static void DrawCrossedSwords(Vector2 center, float side, Color color, Texture2D pixel)
        {
            foreach (float flip in new[] { -1f, 1f })
            {
                Vector2 axis = new Vector2(flip, -1f).normalized;
                Vector2 normal = new Vector2(-axis.y, axis.x);
                Vector2 hilt = center - axis * side * .35f;
                Vector2 tip = center + axis * side * .5f;
                DrawLine(hilt, tip, Mathf.Max(1.5f, side * .12f), color, pixel);
                Vector2 bar = center - axis * side * .17f;
                DrawLine(bar - normal * side * .19f, bar + normal * side * .19f,
                    Mathf.Max(1.5f, side * .1f), color, pixel);
            }
        }
        /// <summary>
        /// Tints the portrait selection-ring texture, if one exists, and restores GUI.color even if
        /// drawing throws.
        /// </summary>
        private static void CombatRing(Rect rect, Color color)
        {
            Texture2D texture = MapCultivatorPortraits.Style?.selectionRing;
            if (texture == null) return;
            Color backup = GUI.color;
            try { GUI.color = color; GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true); }
            finally { GUI.color = backup; }
        }
        /// <summary>
        /// For every marker in a battle, draws a pulsing hostile ring (alpha .57–.93) when zoomed
        /// in to 2.2 or more, or when hovered or selected. A health bar appears only for hovered or
        /// selected markers, or for the selected sect's fighters when zoomed in.
        /// </summary>
        private static void DrawCultivationCombatants(WorldData world, Rect mapRect, Texture2D pixel,
            List<ArmyMarker> markers, float zoom, int selectedCountryId, Vector2 mouse)
        {
            float annotation = MapIconSizing.AnnotationScale(zoom);
            float flash = .75f + .18f * Mathf.Sin(CombatPresentationTime * 4f);
            for (int index = 0; index < markers.Count; index++)
            {
                ArmyMarker marker = markers[index];
                FieldArmyData person = marker.army;
                if (marker.battle == null) continue;
                bool important = ImportantCultivator(marker, selectedCountryId);
                float size = MapCultivatorPortraits.UnitSize(person, important, zoom);
                Rect body = new Rect(marker.anchor.x - size / 2, marker.anchor.y - size / 2, size, size);
                bool hovered = marker.selectedArmy || Inset(body, -4).Contains(mouse);
                if (zoom >= 2.2f || hovered)
                    CombatRing(Inset(body, -3 * annotation), new Color(Hostile.r, Hostile.g, Hostile.b, flash));
                // The health bar sits above the portrait.
                if (!hovered && !(zoom >= 2.2f && marker.country.id == selectedCountryId)) continue;
                Rect bar = new Rect(body.x, body.y - 7 * annotation, body.width, 3 * annotation);
                Fill(Inset(bar, -.7f * annotation), Ink, pixel);
                Fill(bar, new Color32(91, 48, 42, 255), pixel);
                // Health is read on a 0–100 scale and clamped, so 40 fills 40% of the bar. Below
                // 35 the fill turns hostile red.
                Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01((float)person.health / 100), bar.height),
                    person.health < 35 ? Hostile : Goal, pixel);
            }
        }
        /// <summary>
        /// Shows at most 8 battle badges: current rounds first, then active battles, then newer
        /// ids. It records each badge's screen rectangle for HitBattle, and sets a tooltip naming
        /// province, sides and state when the mouse is over a badge.
        /// </summary>
        private static void DrawCultivationBattles(WorldData world, Rect mapRect, Func<int, Vector2> project,
            Texture2D pixel, List<Rect> occupied, IList<Rect> labels, List<ArmyMarker> markers,
            Dictionary<int, ProvinceData> provinces, Dictionary<int, CountryData> countries,
            float zoom, Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt, int selectedCountryId,
            int selectedProvinceId)
        {
            if (world.cultivationBattles == null) return;
            int drawn = 0;
            HashSet<int> shownReportProvinces = new HashSet<int>();
            foreach (CultivationBattleData battle in world.cultivationBattles.Where(b => b != null)
                         .OrderByDescending(b => BattleRoundIsCurrent(world, b))
                         .ThenByDescending(b => b.isActive).ThenByDescending(b => b.id))
            {
                if (!provinces.TryGetValue(battle.provinceId, out ProvinceData province)) continue;
                // Days since the battle ended; a battle with no end date gives a large age.
                long age = DayOrdinal(world.elapsedMonths + 1, world.day) -
                    DayOrdinal(battle.endedAtMonth, battle.endedAtDay);
                // A result fade is read only when the combat state belongs to this world;
                // otherwise it counts as 0.
                float outcome = _combatWorldKey == WorldKey(world) ? BattleResultOpacity(battle.id) : 0;
                bool involvesFocus = battle.provinceId == selectedProvinceId || selectedCountryId > 0 &&
                    (battle.attackerId == selectedCountryId || battle.defenderId == selectedCountryId);
                // A finished battle is shown only while its result report is fading, or when it
                // touches the selected province or sect and ended within the last 8 days.
                if (!battle.isActive && outcome <= 0 && (!involvesFocus || age < 0 || age > 8)) continue;
                // Only one finished-battle report per province, and the best-ordered one wins.
                if (!battle.isActive && shownReportProvinces.Contains(battle.provinceId)) continue;
                ArmyMarker[] combatants = markers.Where(m => m.battle == battle).ToArray();
                Vector2 point = ToLocal(project(province.capitalCell), mapRect);
                // With fighters present the badge centres on their average anchor, not on the
                // province capital.
                if (combatants.Length > 0)
                    point = combatants.Aggregate(Vector2.zero, (sum, m) => sum + m.anchor) / combatants.Length;
                float scale = MapIconSizing.AnnotationScale(zoom);
                if (!InView(point, mapRect, 45 * scale)) continue;
                bool current = BattleRoundIsCurrent(world, battle);
                if (current && zoom >= 2.2f)
                    DrawBattleClashes(world, battle, combatants, point, scale, pixel);

                float badge = battle.isActive ? 40f * scale : 32f * scale;
                // Lifts the badge above the largest fighter portrait: half its size plus 7 scaled
                // pixels; without fighters the lift is 12.
                float hitRadius = combatants.Length > 0
                    ? combatants.Max(m => MapCultivatorPortraits.UnitSize(m.army,
                        ImportantCultivator(m, selectedCountryId), zoom)) * .5f + 7f * scale
                    : 12f * scale;
                Vector2 anchor = point + new Vector2(0, -hitRadius);
                Vector2 size = Vector2.one * badge;
                Rect candidate = PlaceBattleBadge(anchor, size, mapRect, occupied, labels);
                if (candidate.width <= 0) continue;
                // Active battles get the swords symbol, animated when the round is current.
                // Finished ones get a report stone at their fading opacity, or at .62 for
                // focus-only reports.
                if (battle.isActive)
                    DrawBattleSymbol(candidate, battle.id, current, scale, pixel);
                else
                    DrawBattleReportSymbol(candidate, outcome > 0 ? outcome : .62f, scale, pixel);
                occupied.Add(candidate);
                if (!battle.isActive) shownReportProvinces.Add(battle.provinceId);
                // Hit rectangles are stored in screen coordinates, since drawing happens inside
                // the map clip.
                if (Event.current.type == EventType.Repaint)
                    BattleHits.Add(new BattleHit
                    {
                        rect = new Rect(candidate.position + mapRect.position, candidate.size),
                        battleId = battle.id
                    });
                if (candidate.Contains(mouse))
                {
                    string attacker = countries.TryGetValue(battle.attackerId, out CountryData one)
                        ? one.name : "一方", defender = countries.TryGetValue(battle.defenderId,
                            out CountryData two) ? two.name : "另一方";
                    tooltip = province.name + " · " + attacker + "与" + defender +
                              (current ? "交战中" : battle.isActive ? " · 等待下一轮交锋" : " · " + battle.outcome) + "\n点击查看战报";
                    tooltipAt = mouse;
                }
                // The cap counts every badge drawn, active or finished.
                if (++drawn >= 8) return;
            }
        }
        /// <summary>
        /// The generated icon pulses with the clash amount, between 94% and 100% size. The vector
        /// fallback draws a ring, two swords whose spread and hilt spacing follow the clash, and
        /// spark rays near the peak.
        /// </summary>
        private static void DrawBattleSymbol(Rect bounds, int battleId, bool fighting,
            float scale, Texture2D pixel)
        {
            // Two crossed swords mark an active battlefield; they clash while
            // the round is being fought.
            float clashScale = fighting ? 0.94f + .06f * BattleClashAmount(battleId) : .94f;
            if (MapGeneratedIcons.Draw(new Rect(bounds.center - bounds.size * clashScale * .5f,
                bounds.size * clashScale), MapGeneratedIcon.Battle, fighting ? 1 : .72f))
                return;

            Vector2 c = bounds.center;
            float clash = fighting ? BattleClashAmount(battleId) : .62f;
            float frameRadius = 16f * scale;
            CombatRing(new Rect(c.x - frameRadius, c.y - frameRadius, frameRadius * 2, frameRadius * 2),
                WithCombatAlpha(Light, .92f));
            DrawCombatCircle(c, frameRadius, 1.5f * scale, WithCombatAlpha(fighting ? Hostile : Ink, fighting ? .34f + clash * .30f : .25f), pixel);
            // Blades lean from 27° to 46° off vertical as the clash rises, and the hilts close in
            // from 5 scaled pixels apart to touching.
            float elevation = Mathf.Lerp(27f, 46f, clash) * Mathf.Deg2Rad;
            for (int index = 0; index < 2; index++)
            {
                float side = index == 0 ? -1f : 1f;
                Vector2 direction = new Vector2(side * Mathf.Sin(elevation), -Mathf.Cos(elevation));
                float swordScale = scale * 1.2f;
                Vector2 hilt = c + new Vector2(side * (1 - clash) * 5 * scale, 0);
                DrawBattleSword(hilt, direction, swordScale, fighting ? Light : WithCombatAlpha(Light, .72f), pixel);
            }
            // The four golden rays appear only in the top 10% of the clash and lengthen from 7 to
            // 10 scaled pixels.
            if (fighting && clash > .9f)
            {
                float flash = (clash - .9f) / .1f;
                for (int index = 0; index < 4; index++)
                {
                    float angle = (index * 90 + 20) * Mathf.Deg2Rad;
                    Vector2 axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    DrawLine(c + axis * 3 * scale, c + axis * (7 + flash * 3) * scale,
                        1.7f * scale, WithCombatAlpha(Goal, flash), pixel);
                }
            }
        }
        /// <summary>
        /// Layers a dark under-stroke, the blade, a thin golden edge, a two-layer crossguard and a
        /// red grip, each later line drawn over the earlier ones.
        /// </summary>
        private static void DrawBattleSword(Vector2 center, Vector2 axis, float scale, Color blade,
            Texture2D pixel)
        {
            Vector2 normal = new Vector2(-axis.y, axis.x);
            Vector2 pommel = center - axis * 12 * scale;
            Vector2 guard = center - axis * 6 * scale;
            Vector2 tip = center + axis * 14 * scale;
            DrawLine(pommel, tip, 6f * scale, Ink, pixel);
            DrawLine(guard, tip, 3.1f * scale, blade, pixel);
            DrawLine(guard + normal * .9f * scale, tip, .9f * scale, Goal, pixel);
            DrawLine(guard - normal * 5 * scale, guard + normal * 5 * scale, 4.5f * scale, Ink, pixel);
            DrawLine(guard - normal * 4 * scale, guard + normal * 4 * scale, 2f * scale, Goal, pixel);
            DrawLine(pommel, guard - axis * 2 * scale, 2f * scale, Hostile, pixel);
        }
        /// <summary>
        /// Vector fallback when the report icon is missing: a framed stone with two ink lines and a
        /// red seal, all at the given opacity.
        /// </summary>
        private static void DrawBattleReportSymbol(Rect bounds, float opacity, float scale, Texture2D pixel)
        {
            if (MapGeneratedIcons.Draw(bounds, MapGeneratedIcon.Report, opacity)) return;
            Vector2 c = bounds.center;
            Rect stone = new Rect(c.x - 11 * scale, c.y - 14 * scale, 22 * scale, 28 * scale);
            Fill(Inset(stone, -1.5f * scale), WithCombatAlpha(Ink, opacity), pixel);
            Fill(stone, WithCombatAlpha(Light, opacity), pixel);
            DrawLine(c + new Vector2(-6, -7) * scale, c + new Vector2(6, -7) * scale, 1.4f * scale,
                WithCombatAlpha(Ink, opacity), pixel);
            DrawLine(c + new Vector2(-6, -2) * scale, c + new Vector2(6, -2) * scale,
                1.4f * scale, WithCombatAlpha(Ink, opacity), pixel);
            Fill(new Rect(c.x - 4 * scale, c.y + 5 * scale, 8 * scale, 6 * scale),
                WithCombatAlpha(Hostile, opacity), pixel);
        }
        /// <summary>
        /// Multiplies the existing alpha instead of replacing it, unlike OutcomeAlpha below.
        /// </summary>
        private static Color WithCombatAlpha(Color color, float opacity)
        {
            color.a *= Mathf.Clamp01(opacity);
            return color;
        }
        /// <summary>
        /// Closed 28-segment polyline, starting and ending at the rightmost point.
        /// </summary>
        private static void DrawCombatCircle(Vector2 center, float radius, float width, Color color, Texture2D pixel)
        {
            const int segments = 28;
            Vector2 previous = center + Vector2.right * radius;
            for (int index = 1; index <= segments; index++)
            {
                float angle = index * Mathf.PI * 2 / segments;
                Vector2 next = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                DrawLine(previous, next, width, color, pixel);
                previous = next;
            }
        }
        /// <summary>
        /// Tries the anchor first, then 4 rings of 8 directions, each ring one badge width further
        /// out, starting straight up and turning clockwise in screen space. Each candidate hangs
        /// above its point. The result is not added to the occupied list; the caller does that
        /// after drawing.
        /// </summary>
        private static Rect PlaceBattleBadge(Vector2 anchor, Vector2 size, Rect map,
            List<Rect> occupied, IList<Rect> labels)
        {
            for (int ring = 0; ring <= 4; ring++)
            {
                int steps = ring == 0 ? 1 : 8;
                for (int step = 0; step < steps; step++)
                {
                    float angle = step * Mathf.PI / 4 - Mathf.PI / 2;
                    Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring * size.x;
                    Rect candidate = new Rect(anchor.x + offset.x - size.x / 2, anchor.y + offset.y - size.y,
                        size.x, size.y);
                    if (candidate.xMin < 3 || candidate.yMin < 3 || candidate.xMax > map.width - 3 ||
                        candidate.yMax > map.height - 3) continue;
                    if (OverlapsAny(candidate, occupied, null) || OverlapsLabels(candidate, map, labels)) continue;
                    return candidate;
                }
            }
            return Rect.zero;
        }
        /// <summary>
        /// Animates up to 3 attackers. Each is paired round-robin with a defender, or with the
        /// centre when there are none, and a short golden strike travels from 20% to 80% of the way
        /// across. A four-ray spark wanders near the centre. Pairs closer than 10 scaled pixels are
        /// skipped.
        /// </summary>
        private static void DrawBattleClashes(WorldData world, CultivationBattleData battle,
            ArmyMarker[] combatants, Vector2 center, float zoom, Texture2D pixel)
        {
            float phase = CombatPresentationTime;
            ArmyMarker[] attackers = combatants.Where(m => m.army.countryId == battle.attackerId)
                .Take(3).ToArray();
            ArmyMarker[] defenders = combatants.Where(m => m.army.countryId == battle.defenderId).ToArray();
            for (int index = 0; index < attackers.Length; index++)
            {
                Vector2 from = attackers[index].anchor;
                Vector2 to = defenders.Length == 0 ? center : defenders[index % defenders.Length].anchor;
                Vector2 axis = to - from;
                if (axis.magnitude < 10 * zoom) continue;
                // One strike sweep takes 1/1.4 ≈ .71 s, and each attacker is offset by .3 of a
                // cycle.
                float progress = Mathf.Repeat(phase * 1.4f + index * .3f, 1f);
                Vector2 hit = Vector2.Lerp(from, to, .2f + .6f * progress);
                DrawLine(hit - axis.normalized * 10 * zoom, hit, 3f * zoom, Ink, pixel);
                DrawLine(hit - axis.normalized * 8 * zoom, hit, 1.5f * zoom, Goal, pixel);
            }
            Vector2 spark = center + new Vector2(Mathf.Sin(phase * 3f), Mathf.Cos(phase * 2f)) * 5 * zoom;
            for (int burst = 0; burst < 4; burst++)
            {
                float angle = burst * Mathf.PI / 2 + phase;
                Vector2 ray = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                DrawLine(spark + ray * 4 * zoom, spark + ray * 10 * zoom, 2f * zoom, Goal, pixel);
            }
        }
        /// <summary>
        /// Clears army hits and display anchors only. InvalidateHits below also drops battle and
        /// treasure hits and the world key.
        /// </summary>
        internal static void InvalidateArmyHits()
        {
            ArmyHits.Clear();
            ArmyDisplayAnchors.Clear();
        }
        internal static void InvalidateHits()
        {
            ArmyHits.Clear();
            ArmyDisplayAnchors.Clear();
            BattleHits.Clear();
            TreasureHits.Clear();
            _hitWorldKey = null;
        }
        /// <summary>
        /// Searches from the end, so the badge added last, drawn over the others, wins where badges
        /// overlap.
        /// </summary>
        internal static int HitTreasure(WorldData world, Vector2 point)
        {
            if (world == null || _hitWorldKey != WorldKey(world)) return 0;
            for (int index = TreasureHits.Count - 1; index >= 0; index--)
                if (TreasureHits[index].rect.Contains(point)) return TreasureHits[index].treasureId;
            return 0;
        }
        internal static int HitBattle(WorldData world, Vector2 point)
        {
            if (world == null || _hitWorldKey != WorldKey(world)) return 0;
            for (int index = BattleHits.Count - 1; index >= 0; index--)
                if (BattleHits[index].rect.Contains(point)) return BattleHits[index].battleId;
            return 0;
        }
        /// <summary>
        /// Returns 0 when nothing is hit or the hit lists belong to another world.
        /// </summary>
        internal static int HitArmy(WorldData world, Vector2 point)
        {
            ArmyHit? hit = PickArmyHit(world, point);
            return hit == null ? 0 : hit.Value.armyId;
        }
        /// <summary>
        /// Returns the member ids of the gathering under the point, or null for a single marker,
        /// for no hit, or for a hit on a name label.
        /// </summary>
        internal static int[] HitArmyGroup(WorldData world, Vector2 point)
        {
            ArmyHit? hit = PickArmyHit(world, point);
            return hit == null ? null : hit.Value.groupMembers;
        }
        /// <summary>
        /// Picks the hit with the highest draw order, meaning the marker drawn on top. At equal
        /// order a name-label hit replaces a portrait hit, so the last one listed counts. Round
        /// portraits use the portrait's circular test; labels and atlas symbols use their
        /// rectangle.
        /// </summary>
        private static ArmyHit? PickArmyHit(WorldData world, Vector2 point)
        {
            if (world == null || _hitWorldKey != WorldKey(world)) return null;
            ArmyHit? best = null;
            int bestOrder = -1;
            bool bestLabel = false;
            foreach (ArmyHit hit in ArmyHits)
            {
                bool inside = hit.round
                    ? MapCultivatorPortraits.Contains(hit.rect, point)
                    : hit.rect.Contains(point);
                if (!inside) continue;
                if (hit.drawOrder <= bestOrder && (hit.drawOrder != bestOrder || !hit.label || bestLabel)) continue;
                best = hit;
                bestOrder = hit.drawOrder;
                bestLabel = hit.label;
            }
            return best;
        }
        /// <summary>
        /// Identifies a world by id, seed and size, so reloading the same save gives the same key.
        /// </summary>
        private static string WorldKey(WorldData world)
        {
            return world.worldId + ":" + world.seed + ":" + world.width + ":" + world.height;
        }
        /// <summary>
        /// Per-frame entry point. It returns false and clears every hit list when history mode is
        /// on or an input is unusable, and it returns false for non-Repaint events after applying
        /// the visibility switches. It returns true when some layer set a tooltip for the mouse.
        /// </summary>
        internal static bool Draw(WorldData world, Rect mapRect, Func<int, Vector2> mapCellToScreen,
            float zoom, int selectedCountryId, int selectedProvinceId, bool historyMode,
            Texture2D whitePixel, IList<Rect> protectedLabels = null, bool allowHover = true,
            Func<FieldArmyData, Vector2> armyPosition = null, int selectedArmyId = 0,
            bool showRelations = true, bool showMilitary = true,
            MapMonthPlayback playback = null, bool showLandmarks = true)
        {
            // Tokens are read once, so the whole frame uses the predicates installed by
            // DrawWithAttention.
            var countryToken = _attentionCountry;
            var personToken = _attentionPerson;
            if (historyMode || world == null || world.provinces == null || world.width <= 0 ||
                world.height <= 0 || mapCellToScreen == null || whitePixel == null ||
                mapRect.width <= 0 || mapRect.height <= 0)
            {
                // History playback has transient armies: clear stale hitboxes
                // and suspend the live combat presentation.
                if (historyMode) SuspendCombatPresentation();
                ArmyHits.Clear();
                ArmyDisplayAnchors.Clear();
                BattleHits.Clear();
                TreasureHits.Clear();
                _hitWorldKey = null;
                return false;
            }
            // Hiding the military layer drops army and battle hits and clears the world key, so
            // the hit queries report nothing until the next repaint.
            if (!showMilitary)
            {
                ArmyHits.Clear();
                ArmyDisplayAnchors.Clear();
                BattleHits.Clear();
                _hitWorldKey = null;
            }
            if (!showLandmarks)
            {
                TreasureHits.Clear();
            }
            if (Event.current.type != EventType.Repaint) return false;
            // Lets the combat presentation accept a new world object even when the host did not
            // call AcceptCombatPresentation.
            if (world.isCultivation) ObserveCombatDraw(world);
            // From here on zoom is the icon-sized value, and every threshold below (1.65, 2.2)
            // compares against it.
            zoom = MapIconSizing.Scale(zoom);
            EnsureStyles();
            _iconScale = MapIconSizing.Scale(zoom);
            _symbolStyle.fontSize = Mathf.RoundToInt(22 * _iconScale);
            if (Event.current.type == EventType.Repaint)
            {
                ArmyHits.Clear();
                ArmyDisplayAnchors.Clear();
                BattleHits.Clear();
                TreasureHits.Clear();
                // The lists are rebuilt from scratch on each repaint, and the key marks which
                // world they describe.
                _hitWorldKey = WorldKey(world);
            }

            // Lookups keep only entries with positive ids and in-range cells, so the drawing
            // passes can index without checking those again.
            var provinces = new Dictionary<int, ProvinceData>();
            foreach (ProvinceData province in world.provinces)
                if (province != null && province.id > 0 && ValidCell(world, province.capitalCell))
                    provinces[province.id] = province;
            var countries = new Dictionary<int, CountryData>();
            if (world.countries != null)
                foreach (CountryData country in world.countries)
                    if (country != null && country.id > 0) countries[country.id] = country;
            var cities = new Dictionary<int, CityData>();
            if (world.cities != null)
                foreach (CityData city in world.cities)
                    if (city != null && city.id > 0 && ValidCell(world, city.cellIndex))
                        cities[city.id] = city;

            bool detail = zoom >= 1.65f;
            int garrisonLimit = detail ? 12 : 6;
            var occupied = new List<Rect>();
            var markers = showMilitary
                ? BuildArmyMarkers(world, mapRect, mapCellToScreen, armyPosition, provinces, countries,
                    selectedCountryId, selectedProvinceId, selectedArmyId, zoom)
                : new List<ArmyMarker>();
            // With hover off the mouse sits at negative infinity, which no rectangle Contains, so
            // no tooltip or hover state fires.
            Vector2 mouse = allowHover ? Event.current.mousePosition - mapRect.position
                : new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            string tooltip = null;
            Vector2 tooltipPosition = Vector2.zero;
            // All passes inside draw in map-local coordinates; hit rectangles add mapRect.position
            // back.
            GUI.BeginClip(mapRect);
            try
            {
                if (showLandmarks)
                    MapGroundLandmarkLayout.BeginDraw(world, mapRect, mapCellToScreen, zoom);
                if (showMilitary && world.isCultivation )
                    DrawCultivationOwnershipRegions(world, mapRect, mapCellToScreen, zoom, provinces);
                if (showLandmarks)
                {
                    DrawSpiritualTreasures(world, mapRect, mapCellToScreen, zoom, whitePixel,
                        protectedLabels, occupied, mouse, ref tooltip, ref tooltipPosition);
                    List<Rect> realmFootprints = new List<Rect>();
                    DrawSecretRealms(world, mapRect, mapCellToScreen, zoom,
                        protectedLabels, realmFootprints, provinces, mouse, ref tooltip, ref tooltipPosition);
                    MapSecretRealmEffects.Draw(world, mapRect, mapCellToScreen, zoom);
                    MapSpiritVeinDecayEffects.Draw(world, mapRect, mapCellToScreen, zoom);
                    MapRewardEffects.Draw(world, mapRect, mapCellToScreen, zoom, selectedCountryId,
                        selectedProvinceId, selectedArmyId, armyPosition, countryToken, personToken,
                        false, true);
                    MapSectExtinctionEffects.Draw(world, mapRect, mapCellToScreen, zoom);
                    // Realm footprints join the occupied list only after all landmark effects are
                    // drawn, so the military badges placed later avoid them.
                    occupied.AddRange(realmFootprints);
                }
                if (showMilitary)
                {
                    if (world.isCultivation)
                        DrawCultivationCampaigns(world, mapRect, mapCellToScreen, whitePixel, provinces, countries, zoom,
                            selectedCountryId, selectedArmyId, armyPosition, protectedLabels);
                    DrawDirections(world, mapRect, mapCellToScreen, whitePixel, provinces, selectedCountryId, selectedArmyId,
                        detail ? 14 : 7, armyPosition, protectedLabels);
                    DrawArmies(world, mapRect, whitePixel, occupied, provinces, markers, selectedCountryId,
                        detail, zoom, mouse, ref tooltip, ref tooltipPosition, protectedLabels,
                        countryToken, personToken);
                    if (!world.isCultivation)
                        DrawGoals(world, mapRect, mapCellToScreen, whitePixel, protectedLabels, occupied,
                            provinces, countries, selectedCountryId, selectedProvinceId, garrisonLimit, mouse,
                            ref tooltip, ref tooltipPosition);
                    DrawRecentCombat(world, mapRect, mapCellToScreen, whitePixel, protectedLabels, occupied,
                        provinces, countries, selectedCountryId, selectedProvinceId, detail ? 16 : 8, mouse,
                        ref tooltip, ref tooltipPosition);
                }
                if (showRelations)
                    DrawRelations(mapRect, mapCellToScreen, whitePixel, protectedLabels, occupied, cities,
                        countries, selectedCountryId, detail ? 14 : 8, mouse, ref tooltip, ref tooltipPosition);
                if (showMilitary)
                    DrawGarrisons(world, mapRect, mapCellToScreen, whitePixel, protectedLabels, occupied, provinces,
                        selectedCountryId, selectedProvinceId, detail, zoom, mouse, ref tooltip,
                        ref tooltipPosition);
                // Monthly activity belongs with the military overlay; cultivation
                // combat events already have their own cues.
                if (showMilitary && playback != null && !CultivationCombatCue(world, playback))
                    DrawActivityCue(playback, world.isCultivation ? MapIconSizing.AnnotationScale(zoom) : _iconScale,
                        mapRect, mapCellToScreen, whitePixel, protectedLabels, occupied, mouse, ref tooltip,
                        ref tooltipPosition);
                if (showMilitary && world.isCultivation)
                {
                    DrawCultivationCombatants(world, mapRect, whitePixel, markers, zoom,
                        selectedCountryId, mouse);
                    DrawCultivationBattles(world, mapRect, mapCellToScreen, whitePixel,
                        occupied, protectedLabels, markers, provinces, countries, zoom,
                        mouse, ref tooltip, ref tooltipPosition, selectedCountryId, selectedProvinceId);
                    DrawCultivationOutcomes(world, mapRect, mapCellToScreen, whitePixel, provinces, countries,
                        zoom, protectedLabels, occupied, mouse, ref tooltip, ref tooltipPosition);
                    MapBreakthroughEffects.Draw(world, mapRect, mapCellToScreen, zoom);
                    MapBreakthroughFailureEffects.Draw(world, mapRect, mapCellToScreen, zoom);
                    MapDeathEffects.Draw(world, mapRect, mapCellToScreen, zoom);
                    MapRewardEffects.Draw(world, mapRect, mapCellToScreen, zoom, selectedCountryId,
                        selectedProvinceId, selectedArmyId, armyPosition, countryToken, personToken,
                        true, false);
                }
                // Each pass overwrites the tooltip when hovered, so the last pass in this order
                // wins where several overlap.
                if (!string.IsNullOrEmpty(tooltip))
                {
                    if (_deferTooltip) { _pendingTooltip = tooltip; _pendingTooltipAt = tooltipPosition; _pendingTooltipMap = mapRect; _pendingTooltipPixel = whitePixel; }
                    else DrawTooltip(tooltip, tooltipPosition, mapRect, whitePixel);
                }
            }
            finally
            {
                // EndDraw runs only if BeginDraw did, and EndClip always runs, even when a pass
                // throws.
                if (showLandmarks) MapGroundLandmarkLayout.EndDraw();
                GUI.EndClip();
            }
            return !string.IsNullOrEmpty(tooltip);
        }
        /// <summary>
        /// Drops hit lists, the deferred tooltip, all combat presentation state and the arrow
        /// renderer's resources.
        /// </summary>
        internal static void Release()
        {
            _deferTooltip = false; _pendingTooltip = null;
            ArmyHits.Clear();
            ArmyDisplayAnchors.Clear();
            BattleHits.Clear();
            _hitWorldKey = null;
            ReleaseCombatPresentation();
            MapCampaignArrowRenderer.Release();
        }
        /// <summary>
        /// True when the playback's active event is of a type this overlay already animates, so the
        /// generic activity cue is not drawn twice. The second group of types counts only on the
        /// cultivation atlas.
        /// </summary>
        private static bool CultivationCombatCue(WorldData world, MapMonthPlayback playback)
        {
            return world.isCultivation && playback.TryGetActive(out WorldEventData fact, out _, out _) &&
                   (fact.type == "WarDeclared" || fact.type == "Battle" || fact.type == "ProvinceChanged" ||
                    MapVisualRenderer.IsCultivationAtlas && (fact.type == "SecretRealm" || fact.type == "Death" || fact.type == "SpiritVein" ||
                     fact.type == "Extinction" || fact.type == "Breakthrough" || MapBreakthroughFailureEffects.IsConfirmedFailure(fact)));
        }

        /// <summary>
        /// Draws only unheld treasures with a valid cell, raised 32 scaled pixels above the cell,
        /// and records a hit for each badge. The tooltip shows the description cut to 38 characters
        /// plus an ellipsis, or the origin when there is no description.
        /// </summary>
        private static void DrawSpiritualTreasures(WorldData world, Rect mapRect, Func<int, Vector2> project,
            float zoom, Texture2D pixel, IList<Rect> labels, List<Rect> occupied,
            Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt)
        {
            if (!world.isCultivation || world.spiritualTreasures == null) return;
            // Unclaimed treasures remain map landmarks; held ones are not drawn.
            foreach (SpiritualTreasureData treasure in world.spiritualTreasures)
            {
                if (treasure.holderId > 0 || !ValidCell(world, treasure.cellIndex)) continue;
                float scale = MapIconSizing.Scale(zoom);
                float size = MapIconSizing.Size(40, zoom);
                // The emblem is raised above its cell.
                Vector2 anchor = ToLocal(project(treasure.cellIndex), mapRect) +
                    new Vector2(0, -32 * scale);
                if (!InView(anchor, mapRect, size) ||
                    !TryPlace(anchor, Vector2.one * size, mapRect, labels, occupied, true, out Rect badge) ||
                    !MapEventIcons.DrawTreasure(badge, 1)) continue;
                if (Event.current.type == EventType.Repaint)
                    TreasureHits.Add(new TreasureHit { rect = new Rect(badge.position + mapRect.position,
                        badge.size), treasureId = treasure.id });
                if (badge.Contains(mouse))
                {
                    string origin = string.IsNullOrEmpty(treasure.description)
                        ? treasure.origin
                        : (treasure.description.Length > 38
                            ? treasure.description.Substring(0, 38) + "…"
                            : treasure.description);
                    tooltip = treasure.name + " · 无主灵宝\n" + origin + "\n点击查看或编辑";
                    tooltipAt = mouse;
                }
            }
        }
        /// <summary>
        /// Layout comes from MapGroundLandmarkLayout for every unresolved realm in a known
        /// province. A faint connector runs from the callout point to the badge edge. The artwork
        /// is drawn at full strength while the realm is open and at .68 otherwise, and an ancient
        /// battlefield gets a battle badge.
        /// </summary>
        private static void DrawSecretRealms(WorldData world, Rect mapRect,
            Func<int, Vector2> project, float zoom, IList<Rect> labels, List<Rect> occupied,
            Dictionary<int, ProvinceData> provinces, Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt)
        {
            if (!world.isCultivation || world.secretRealms == null) return;
            foreach (SecretRealmData realm in world.secretRealms)
            {
                if (realm == null || realm.resolved ||
                    !provinces.TryGetValue(realm.provinceId, out ProvinceData province)) continue;
                MapLandmarkKind kind = realm.LandmarkKindAt(world.elapsedMonths);
                if (!MapGroundLandmarkLayout.TryBounds(world, mapRect, project, zoom,
                        kind, realm.id, out Rect badge)) continue;
                if (MapGroundLandmarkLayout.TryCallout(world, mapRect, project, zoom,
                        kind, realm.id, out Vector2 callout))
                {
                    Vector2 outward = (badge.center - callout).normalized;
                    // The connector ends .55 badge widths before the centre, at the art's edge,
                    // and skips label-covered points.
                    Vector2 connector = badge.center - outward * badge.width * .55f;
                    DrawLine(callout, connector, 1.2f * MapIconSizing.Scale(zoom),
                        new Color(Ink.r, Ink.g, Ink.b, .45f), Texture2D.whiteTexture,
                        point => PointCovered(labels, point + mapRect.position));
                }
                // On the atlas, a realm with a portal effect lets that effect replace the static
                // artwork.
                if (!MapVisualRenderer.IsCultivationAtlas || !MapSecretRealmEffects.HasPortal(realm.id))
                    MapLandmarkArtwork.Draw(badge, kind, false, realm.IsOpen(world.elapsedMonths)
                        ? 1 : .68f);
                if (realm.kind == "AncientBattlefield")
                    MapGeneratedIcons.Draw(AncientBattlefieldBadgeBounds(badge, zoom),
                        MapGeneratedIcon.Battle, .76f);
                if (MapLandmarkArtwork.ContainsInk(badge, kind, mouse))
                {
                    tooltip = realm.name + " · " + realm.StageAndTiming(world.elapsedMonths);
                    tooltipAt = mouse;
                }
            }
        }
        /// <summary>
        /// Example: a 40-pixel landmark at an entity scale of 1 gives an icon of max(11, 15.2) =
        /// 15.2 pixels, tucked into its lower-right corner.
        /// </summary>
        internal static Rect AncientBattlefieldBadgeBounds(Rect landmark, float zoom)
        {
            // The battle badge sits in the landmark's lower-right corner.
            float icon = Mathf.Max(MapIconSizing.EntityScale(zoom) * 11f,
                landmark.width * .38f);
            return new Rect(landmark.xMax - icon, landmark.yMax - icon, icon, icon);
        }

        /// <summary>
        /// Movement arrows, strongest priority first. Cultivation worlds draw only a short trail
        /// for the selected cultivator, and only when it is not a front-bound war party, then stop.
        /// Other worlds draw a solid arrow from the previous province when the army moved this
        /// month, and a dashed arrow toward its target. Only armies that drew an arrow count toward
        /// the limit.
        /// </summary>
        private static void DrawDirections(WorldData world, Rect mapRect, Func<int, Vector2> mapCellToScreen, Texture2D pixel,
            Dictionary<int, ProvinceData> provinces, int selectedId, int selectedArmyId, int limit,
            Func<FieldArmyData, Vector2> armyPosition, IList<Rect> labels)
        {
            if (world.armies == null) return;
            Func<Vector2, bool> blocked = point => PointCovered(labels, point + mapRect.position);
            var armies = new List<FieldArmyData>(world.armies);
            armies.Sort((a, b) => DirectionPriority(b, selectedId, selectedArmyId, world.wars).CompareTo(
                DirectionPriority(a, selectedId, selectedArmyId, world.wars)));
            int drawn = 0;
            foreach (FieldArmyData army in armies)
            {
                if (army == null || !provinces.TryGetValue(army.currentProvinceId, out ProvinceData current)) continue;
                if (world.isCultivation)
                {
                    // Only the selected cultivator's own journey gets a short
                    // trail; front-bound war parties are shown by campaign arrows.
                    if (army.id != selectedArmyId ||
                        !provinces.TryGetValue(army.targetProvinceId, out ProvinceData casualTarget) ||
                        casualTarget.id == current.id ||
                        army.isTraveling && !army.isRetreating && IsWarParty(world, army) &&
                        army.journeyPurpose == "前往战线") continue;
                    Vector2 from = ToLocal(armyPosition == null ? mapCellToScreen(current.capitalCell)
                        : armyPosition(army), mapRect);
                    Vector2 to = ToLocal(mapCellToScreen(casualTarget.capitalCell), mapRect);
                    Vector2 outward = to - from;
                    // A target within 30 pixels (900 squared) leaves no room for a trail; the loop
                    // ends either way, since only one army can be selected.
                    if (outward.sqrMagnitude <= 900f) break;
                    // A gentle trail immediately identifies the selected
                    // concentration without drawing a hostile-looking arrow.
                    DrawDirection(from, from + outward.normalized * 54 * _iconScale,
                        mapRect, Goal, true, pixel, blocked);
                    break;
                }
                bool movedJustNow = army.lastMovedAtMonth > 0 &&
                    army.lastMovedAtMonth == world.elapsedMonths && army.previousProvinceId != army.currentProvinceId;
                ProvinceData origin = null;
                bool arrowDrawn = false;
                if (movedJustNow && provinces.TryGetValue(army.previousProvinceId, out origin))
                    arrowDrawn |= DrawDirection(ToLocal(mapCellToScreen(origin.capitalCell), mapRect),
                        ToLocal(mapCellToScreen(current.capitalCell), mapRect), mapRect, Friendly, false, pixel,
                        blocked);
                if (army.targetProvinceId != army.currentProvinceId &&
                    provinces.TryGetValue(army.targetProvinceId, out ProvinceData target))
                    arrowDrawn |= DrawDirection(ToLocal(armyPosition == null ? mapCellToScreen(current.capitalCell)
                        : armyPosition(army), mapRect), ToLocal(mapCellToScreen(target.capitalCell), mapRect), mapRect,
                        Goal, true, pixel, blocked);
                if (!arrowDrawn) continue;
                if (++drawn >= limit) break;
            }
        }
        /// <summary>
        /// Selection dominates with +10000, followed by the sect, war and strength score.
        /// </summary>
        private static int DirectionPriority(FieldArmyData army, int selectedId, int selectedArmyId, WarCampaignData[] wars)
        {
            if (army == null) return -1;
            return (army.id == selectedArmyId ? 10000 : 0) + ArmyPriority(army, selectedId, wars, true);
        }
        /// <summary>
        /// Trims 10 scaled pixels at the start and 12 at the end, clips to the map and draws. It
        /// returns false for non-finite or sub-25-pixel spans and for lines fully off the map, so
        /// callers can count only drawn arrows.
        /// </summary>
        private static bool DrawDirection(Vector2 start, Vector2 end, Rect mapRect, Color color,
            bool dashed, Texture2D pixel, Func<Vector2, bool> blocked)
        {
            float distance = Vector2.Distance(start, end);
            if (float.IsNaN(distance) || float.IsInfinity(distance)) return false;
            if (distance < 25 * _iconScale) return false;
            Vector2 direction = (end - start) / distance;
            // Keep the line clear of both end markers.
            Vector2 visibleStart = start + direction * 10 * _iconScale;
            Vector2 visibleEnd = end - direction * 12 * _iconScale;
            if (!ClipLine(ref visibleStart, ref visibleEnd, mapRect.width, mapRect.height)) return false;
            // Draw an arrowhead only when the real target is on screen.
            bool hasVisibleTargetArrow = InView(end, mapRect, 0);
            DrawArrow(visibleStart, visibleEnd, color, pixel, dashed, hasVisibleTargetArrow, blocked);
            return true;
        }
        /// <summary>
        /// Parametric clipping of a segment against the rectangle [0, width] × [0, height], moving
        /// both ends in place. Example: (-10, 5) → (10, 5) in a 100 × 100 map gives enter .5 and
        /// leave 1, so the start becomes (0, 5). It returns false when no part is inside.
        /// </summary>
        private static bool ClipLine(ref Vector2 start, ref Vector2 end, float width, float height)
        {
            Vector2 delta = end - start;
            float enter = 0f, leave = 1f;
            if (!ClipEdge(-delta.x, start.x, ref enter, ref leave) ||
                !ClipEdge(delta.x, width - start.x, ref enter, ref leave) ||
                !ClipEdge(-delta.y, start.y, ref enter, ref leave) ||
                !ClipEdge(delta.y, height - start.y, ref enter, ref leave)) return false;
            end = start + delta * leave;
            start = start + delta * enter;
            return true;
        }
        /// <summary>
        /// One boundary test. A parallel segment (p ≈ 0) passes only when it lies inside (q ≥ 0).
        /// Otherwise t = q / p raises the entry parameter for p &lt; 0 or lowers the exit parameter
        /// for p &gt; 0, and it fails once entry would pass exit.
        /// </summary>
        private static bool ClipEdge(float p, float q, ref float enter, ref float leave)
        {
            if (Mathf.Abs(p) < 0.00001f) return q >= 0;
            float t = q / p;
            if (p < 0)
            {
                if (t > leave) return false;
                enter = Mathf.Max(enter, t);
            }
            else
            {
                if (t < enter) return false;
                leave = Mathf.Min(leave, t);
            }
            return true;
        }
        /// <summary>
        /// Non-cultivation war-goal targets, sorted by CampaignPriority. It skips wars with unknown
        /// parties, a dead attacker, or a goal the attacker already owns, and badges that won't
        /// fit, so the limit counts only placed targets.
        /// </summary>
        private static void DrawGoals(WorldData world, Rect mapRect, Func<int, Vector2> mapCellToScreen, Texture2D pixel,
            IList<Rect> labels, List<Rect> occupied, Dictionary<int, ProvinceData> provinces,
            Dictionary<int, CountryData> countries, int selectedId, int selectedProvinceId, int limit,
            Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt)
        {
            if (world.wars == null) return;
            var wars = new List<WarCampaignData>(world.wars);
            wars.Sort((a, b) => CampaignPriority(b, selectedId, selectedProvinceId).CompareTo(
                CampaignPriority(a, selectedId, selectedProvinceId)));
            int drawn = 0;
            foreach (WarCampaignData campaign in wars)
            {
                if (campaign == null || !provinces.TryGetValue(campaign.goalProvinceId, out ProvinceData target) ||
                    !countries.TryGetValue(campaign.attackerId, out CountryData attacker) ||
                    !countries.ContainsKey(campaign.defenderId) || !attacker.isAlive ||
                    target.countryId == campaign.attackerId) continue;
                Vector2 targetPoint = ToLocal(mapCellToScreen(target.capitalCell), mapRect);
                if (!InView(targetPoint, mapRect, 40 * _iconScale)) continue;
                bool important = campaign.attackerId == selectedId || campaign.defenderId == selectedId ||
                                 target.id == selectedProvinceId;
                if (!TryPlace(targetPoint, Vector2.one * 40 * _iconScale, mapRect, labels, occupied, important,
                        out Rect badge)) continue;
                DrawTarget(badge.center, pixel);
                if (badge.Contains(mouse)) { tooltip = attacker.name + "的战争目标：" + target.name; tooltipAt = mouse; }
                if (++drawn >= limit) break;
            }
        }
        /// <summary>
        /// Non-cultivation only. It gathers at most one recent fact per province: captures from the
        /// last 2 months, plus battle, siege and rebellion events from the last month. It then
        /// draws the highest-priority ones as activity icons with a status tooltip.
        /// </summary>
        private static void DrawRecentCombat(WorldData world, Rect mapRect, Func<int, Vector2> mapCellToScreen, Texture2D pixel,
            IList<Rect> labels, List<Rect> occupied, Dictionary<int, ProvinceData> provinces,
            Dictionary<int, CountryData> countries, int selectedId, int selectedProvinceId, int limit,
            Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt)
        {
            if (world.isCultivation) return;
            var recent = new Dictionary<int, RecentFact>();
            foreach (ProvinceData province in provinces.Values)
            {
                int age = world.elapsedMonths - province.lastConqueredAtMonth;
                if (province.lastConqueredAtMonth > 0 && age >= 0 && age <= 2)
                    recent[province.id] = new RecentFact { kind = RecentKind.Capture, age = age };
            }
            if (world.events != null)
            {
                // Reads at most 200 events from the newest backwards and stops at the first
                // non-null event more than a month old.
                for (int index = world.events.Length - 1, inspected = 0; index >= 0 && inspected < 200; index--, inspected++)
                {
                    WorldEventData fact = world.events[index];
                    if (fact != null && world.elapsedMonths - fact.elapsedMonth > 1) break;
                    if (fact == null || fact.provinceId <= 0 || !provinces.ContainsKey(fact.provinceId)) continue;
                    int age = world.elapsedMonths - fact.elapsedMonth;
                    if (age < 0 || age > 1) continue;
                    RecentKind kind;
                    if (fact.type == "Battle") kind = RecentKind.Battle;
                    else if (fact.type == "Siege") kind = RecentKind.Siege;
                    else if (fact.type == "Rebellion") kind = RecentKind.Rebellion;
                    else continue;
                    // A fact replaces the stored one when it is newer. At the same age, a battle
                    // replaces a siege or rebellion, but never a capture.
                    if (!recent.TryGetValue(fact.provinceId, out RecentFact existing) ||
                        age < existing.age || (age == existing.age &&
                        existing.kind != RecentKind.Capture &&
                        kind == RecentKind.Battle))
                        recent[fact.provinceId] = new RecentFact { kind = kind, age = age };
                }
            }
            var items = new List<KeyValuePair<int, RecentFact>>(recent);
            items.Sort((a, b) => CombatPriority(b, provinces, selectedId, selectedProvinceId).CompareTo(
                CombatPriority(a, provinces, selectedId, selectedProvinceId)));
            int drawn = 0;
            foreach (var item in items)
            {
                ProvinceData province = provinces[item.Key];
                Vector2 point = ToLocal(mapCellToScreen(province.capitalCell), mapRect);
                if (!InView(point, mapRect, 40 * _iconScale)) continue;
                bool important = province.countryId == selectedId || province.id == selectedProvinceId;
                if (!TryPlace(point, Vector2.one * 40 * _iconScale, mapRect, labels, occupied, important,
                        out Rect badge)) continue;
                string type = item.Value.kind == RecentKind.Capture ? "ProvinceChanged"
                    : item.Value.kind == RecentKind.Battle ? "Battle"
                    : item.Value.kind == RecentKind.Rebellion ? "Rebellion" : "Siege";
                if (!MapEventIcons.DrawActivity(badge, type, null)) continue;
                if (badge.Contains(mouse))
                {
                    string owner = countries.TryGetValue(province.countryId, out CountryData country)
                        ? country.name : "未知宗门";
                    string kind = item.Value.kind == RecentKind.Capture ? "近期易主"
                        : item.Value.kind == RecentKind.Battle ? "近期战斗"
                        : item.Value.kind == RecentKind.Rebellion ? "近期独立" : "进攻受阻";
                    tooltip = province.name + " · " + kind + " · 当前归属 " + owner;
                    tooltipAt = mouse;
                }
                if (++drawn >= limit) break;
            }
        }
        /// <summary>
        /// Marks the playback's active event. Four short bars frame the event cell unless a label
        /// covers it, and an icon sits 58 scaled pixels above. Both follow the playback opacity.
        /// The tooltip is the event text, or its type label, cut to 28 characters.
        /// </summary>
        private static void DrawActivityCue(MapMonthPlayback playback, float scale, Rect mapRect, Func<int, Vector2> mapCellToScreen, Texture2D pixel,
            IList<Rect> labels, List<Rect> occupied, Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt)
        {
            if (!playback.TryGetActive(out WorldEventData fact, out int cell, out float opacity) || opacity <= 0) return;
            Vector2 point = ToLocal(mapCellToScreen(cell), mapRect);
            if (!InView(point, mapRect, 40 * scale)) return;
            Color color = ActivityTint(fact.type, fact.subtype);
            color.a = opacity;
            if (!PointCovered(labels, point + mapRect.position))
            {
                // The bars drift outward as the cue fades: 25 scaled pixels from the centre at
                // opacity 1, 30 at .5.
                float gap = (25 + (1 - opacity) * 10) * scale;
                Fill(new Rect(point.x - gap - 8 * scale, point.y - scale, 8 * scale, 2 * scale), color, pixel);
                Fill(new Rect(point.x + gap, point.y - scale, 8 * scale, 2 * scale), color, pixel);
                Fill(new Rect(point.x - scale, point.y - gap - 8 * scale, 2 * scale, 8 * scale), color, pixel);
                Fill(new Rect(point.x - scale, point.y + gap, 2 * scale, 8 * scale), color, pixel);
            }
            if (!TryPlace(point + new Vector2(0, -58) * scale, Vector2.one * 40 * scale, mapRect, labels, occupied, false, out Rect badge)) return;
            if (!MapEventIcons.DrawActivity(badge, fact.type, fact.subtype, opacity)) return;
            if (badge.Contains(mouse))
            {
                string text = fact.text ?? ActivityLabel(fact.type, fact.subtype);
                tooltip = text.Length > 28 ? text.Substring(0, 28) + "…" : text;
                tooltipAt = mouse;
            }
        }
        /// <summary>
        /// Hostile red for fights, war declarations and betrayals; gold for ownership changes,
        /// rebellions and ended alliances; cyan otherwise.
        /// </summary>
        private static Color ActivityTint(string type, string subtype)
        {
            if (type == "Battle" || type == "Siege" || type == "WarDeclared" ||
                (type == "Alliance" && subtype == "AllianceBetrayed")) return Hostile;
            if (type == "ProvinceChanged" || type == "Rebellion" ||
                (type == "Alliance" && subtype == "AllianceEnded")) return Goal;
            return Friendly;
        }
        /// <summary>
        /// Fallback tooltip label by event type; Alliance is further split by subtype, and unknown
        /// types get a generic label.
        /// </summary>
        private static string ActivityLabel(string type, string subtype)
        {
            switch (type)
            {
                case "March": return "行军";
                case "Battle": return "交战";
                case "Siege": return "围攻";
                case "ProvinceChanged": return "易主";
                case "Rebellion": return "独立";
                case "Mobilization": return "动员";
                case "WarGoal": return "战果";
                case "WarDeclared": return "宣战";
                case "Peace": return "停战";
                case "Alliance": return subtype == "AllianceEnded" ? "退盟"
                    : subtype == "AllianceBetrayed" ? "背盟" : "结盟";
                case "Diplomacy": return "外交";
                case "Policy": return "决策";
                case "Founding": return "建国";
                case "Demobilization": return "复员";
                case "Breakthrough": return "突破";
                case "Death": return "陨落";
                case "SpiritVein": return "灵脉";
                case "SecretRealm": return "机缘";
                case "SpiritualTreasure": return "灵宝";
                case "Cultivation": return "修炼";
                case "Appointment": return "任职";
                case "Recruitment": return "新修士";
                default: return "动态";
            }
        }
        /// <summary>
        /// Marks the capitals of the selected sect's enemies first, then its allies with whatever
        /// remains of the shared limit.
        /// </summary>
        private static void DrawRelations(Rect mapRect, Func<int, Vector2> mapCellToScreen, Texture2D pixel,
            IList<Rect> labels, List<Rect> occupied, Dictionary<int, CityData> cities,
            Dictionary<int, CountryData> countries, int selectedId, int limit,
            Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt)
        {
            if (selectedId <= 0 || !countries.TryGetValue(selectedId, out CountryData selected)) return;
            int drawn = 0;
            drawn += DrawRelationSet(selected.atWarWith, true, mapRect, mapCellToScreen, labels, occupied,
                cities, countries, limit - drawn, mouse, ref tooltip, ref tooltipAt);
            if (drawn < limit)
                DrawRelationSet(selected.alliedWith, false, mapRect, mapCellToScreen, labels, occupied, cities,
                    countries, limit - drawn, mouse, ref tooltip, ref tooltipAt);
        }
        /// <summary>
        /// Returns how many badges were drawn. Countries that are dead, unknown or without a known
        /// capital city are skipped, and so are badges that won't fit.
        /// </summary>
        private static int DrawRelationSet(int[] ids, bool hostile, Rect mapRect, Func<int, Vector2> mapCellToScreen,
            IList<Rect> labels, List<Rect> occupied, Dictionary<int, CityData> cities,
            Dictionary<int, CountryData> countries, int limit, Vector2 mouse,
            ref string tooltip, ref Vector2 tooltipAt)
        {
            if (ids == null || limit <= 0) return 0;
            int drawn = 0;
            foreach (int id in ids)
            {
                if (!countries.TryGetValue(id, out CountryData country) || !country.isAlive ||
                    !cities.TryGetValue(country.capitalCityId, out CityData city)) continue;
                Vector2 point = ToLocal(mapCellToScreen(city.cellIndex), mapRect);
                if (!InView(point, mapRect, 40 * _iconScale) ||
                    !TryPlace(point, Vector2.one * 40 * _iconScale, mapRect, labels, occupied, false,
                        out Rect badge)) continue;
                if (!MapEventIcons.DrawRelation(badge, hostile)) continue;
                if (badge.Contains(mouse))
                { tooltip = country.name + (hostile ? " · 交战中" : " · 盟友"); tooltipAt = mouse; }
                if (++drawn >= limit) break;
            }
            return drawn;
        }
        /// <summary>
        /// Builds one marker per army in a known province and sect, sorted so the highest priority
        /// ends up last, drawn on top. On the cultivation atlas it also flags portraits still
        /// moving and merges resting cultivators into gatherings.
        /// </summary>
        private static List<ArmyMarker> BuildArmyMarkers(WorldData world, Rect mapRect, Func<int, Vector2> mapCellToScreen,
            Func<FieldArmyData, Vector2> armyPosition,
            Dictionary<int, ProvinceData> provinces, Dictionary<int, CountryData> countries,
            int selectedId, int selectedProvinceId, int selectedArmyId, float zoom = 1f)
        {
            var markers = new List<ArmyMarker>();
            if (world.armies == null) return markers;
            var armies = new List<FieldArmyData>(world.armies);
            // The atlas needs a position delegate and a world-to-screen mapping solvable from the
            // projection. Without both, no portrait is flagged as moving.
            Vector2 atlasOrigin = Vector2.zero, axisX = Vector2.zero, axisY = Vector2.zero;
            bool usingAtlasCoordinates = world.isCultivation && MapVisualRenderer.IsCultivationAtlas &&
                armyPosition != null && TryAtlasWorldProjection(world, mapRect, mapCellToScreen,
                    out atlasOrigin, out axisX, out axisY);
            // Sorting by id, with nulls last, makes layout and grouping independent of array
            // order.
            armies.Sort((a, b) => (a == null ? int.MaxValue : a.id).CompareTo(b == null ? int.MaxValue : b.id));
            foreach (FieldArmyData army in armies)
            {
                if (army == null || !provinces.TryGetValue(army.currentProvinceId, out ProvinceData province))
                    continue;
                if (!countries.TryGetValue(army.countryId, out CountryData country))
                {
                    // Only in cultivation worlds does country id 0 get a synthetic living sect for
                    // independent cultivators; other unknown sects drop the marker.
                    if (!world.isCultivation || army.countryId != 0) continue;
                    country = new CountryData { id = 0, name = "散修", color = "#BEC8CC", isAlive = true };
                }
                if (!country.isAlive) continue;
                Vector2 anchor = ToLocal(armyPosition == null
                    ? mapCellToScreen(province.capitalCell) : armyPosition(army), mapRect);
                // The cultivation atlas keeps off-screen portraits; other maps
                // drop markers outside a portrait-sized margin.
                if (!(world.isCultivation && MapVisualRenderer.IsCultivationAtlas) &&
                    !InView(anchor, mapRect, 48 * zoom)) continue;
                ArmySymbolKind kind = MapArmySymbols.Kind(army.unitType);
                // Priority adds the sect, war and strength score (strength only outside
                // cultivation), +5000 for a followed person and +10000 for the selection.
                var marker = new ArmyMarker
                {
                    country = country, province = province, anchor = anchor, kind = kind, army = army,
                    layoutId = army.id,
                    strength = Math.Max(0, army.strength),
                    priority = ArmyPriority(army, selectedId, world.wars, !world.isCultivation) +
                               (_attentionPerson != null && _attentionPerson.Invoke(army.id) ? 5000 : 0) +
                               (army.id == selectedArmyId ? 10000 : 0),
                    selectedProvince = province.id == selectedProvinceId,
                    selectedArmy = army.id == selectedArmyId
                };
                if (usingAtlasCoordinates && army.hasMapPosition)
                {
                    // Screen point of the person's recorded map position, from the affine mapping
                    // solved by TryAtlasWorldProjection.
                    Vector2 homeAnchor = atlasOrigin + axisX * army.mapX + axisY * army.mapY;
                    // A portrait away from its recorded map position is still
                    // moving and stays out of gatherings.
                    marker.portraitInFlight =
                        Vector2.Distance(anchor, homeAnchor) > MapIconSizing.EntityScale(zoom);
                }
                // The battle is resolved once here, and the drawing, ring, name and grouping code
                // reuse it.
                marker.battle = FightingBattle(world, army);
                markers.Add(marker);
            }
            // Descending priority with ascending id, then reversed: ascending priority with
            // descending id among ties. Example: priorities 10000, 1100, 1100 with ids 3, 4, 7
            // come out as 7, 4, 3.
            markers.Sort((a, b) => b.priority != a.priority ? b.priority.CompareTo(a.priority) :
                a.layoutId.CompareTo(b.layoutId));
            markers.Reverse();
            return !world.isCultivation || !MapVisualRenderer.IsCultivationAtlas ? markers :
                GroupCultivatorsWithBreakthrough(world, markers, zoom);
        }
        /// <summary>
        /// Draws each marker in list order, so later ones land on top. It adds each drawn marker's
        /// rectangle to the occupied list, records portrait and label hits with increasing draw
        /// order, and builds the tooltip for the hovered marker.
        /// </summary>
        private static void DrawArmies(WorldData world, Rect mapRect, Texture2D pixel, List<Rect> occupied,
            Dictionary<int, ProvinceData> provinces, List<ArmyMarker> markers, int selectedId,
            bool detail, float zoom, Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt,
            IList<Rect> protectedLabels, Func<int, bool> followsCountry, Func<int, bool> followsPerson)
        {
            // On the atlas the label font stops growing beyond zoom 1.5.
            _countStyle.fontSize = Mathf.RoundToInt((world.isCultivation ? 13f : 18f) *
                (MapVisualRenderer.IsCultivationAtlas ? Mathf.Min(zoom, 1.5f) : zoom));
            HashSet<int> visibleNames = world.isCultivation
                ? VisibleCultivatorNames(markers, selectedId, detail, zoom, mapRect, protectedLabels)
                : null;
            int hitOrder = 0;
            foreach (ArmyMarker marker in markers)
            {
                FieldArmyData army = marker.army;
                Texture2D symbol = world.isCultivation ? MapCultivatorPortraits.Texture(army)
                    : MapArmySymbols.Texture(marker.kind);
                if (symbol == null) continue;
                bool importantCultivator = world.isCultivation
                    ? ImportantCultivator(marker, selectedId) ||
                      followsCountry != null && followsCountry(army.countryId) ||
                      followsPerson != null && followsPerson(army.id)
                    : marker.selectedArmy || marker.country.id == selectedId || marker.selectedProvince;
                float side = world.isCultivation
                    ? MapCultivatorPortraits.UnitSize(army, importantCultivator, zoom) : 50 * zoom;
                // Cultivation labels show the name only when VisibleCultivatorNames gave it room;
                // other worlds show strength with invariant thousands separators.
                string count = world.isCultivation ? visibleNames.Contains(army.id) ? army.name : "" :
                    marker.strength.ToString("N0", CultureInfo.InvariantCulture);
                Vector2 countSize = _countStyle.CalcSize(new GUIContent(count));
                float nameHeight = world.isCultivation && string.IsNullOrEmpty(count)
                    ? 0 : Mathf.Max(24 * zoom, countSize.y + 4 * zoom);
                float width = Mathf.Max(side + 6 * zoom, countSize.x + 8 * zoom);
                Rect marked = ArmyRect(marker.anchor, new Vector2(width, side + nameHeight + 4 * zoom), side);
                // Markers whose whole rectangle is off the map are neither drawn nor hit-tested;
                // the atlas keeps them only up to this point.
                if (!marked.Overlaps(new Rect(0, 0, mapRect.width, mapRect.height))) continue;
                occupied.Add(marked);
                Color markInk = MapArmySymbols.CountryInk(marker.country.color);
                Rect bounds = new Rect(marked.center.x - side * .5f, marked.y + 2,
                    side, side);
                if (world.isCultivation)
                {
                    if (marker.groupMembers != null)
                        MapCultivatorPortraits.DrawMapStack(world, army,
                            new Rect(bounds.position + new Vector2(4, -3), bounds.size), false);
                    MapCultivatorPortraits.DrawMap(world, army, bounds, symbol,
                        markInk, marker.selectedArmy, importantCultivator, zoom, marker.battle,
                        marker.groupMembers != null);
                    // The portrait centre in screen coordinates, for TryArmyDisplayAnchor.
                    ArmyDisplayAnchors[army.id] = bounds.center + mapRect.position;
                }
                else
                    MapArmySymbols.Draw(bounds, symbol, markInk, importantCultivator ? 2.3f : 2f);
                Rect countRect = new Rect(marked.x + 2 * zoom, world.isCultivation ? bounds.yMax + zoom
                    : marked.y + side - 2 * zoom, marked.width - 4 * zoom, nameHeight);
                if (!string.IsNullOrEmpty(count)) MapArmySymbols.DrawCount(countRect, count, _countStyle, markInk, 1.4f * zoom);
                if (marker.selectedArmy && !world.isCultivation)
                {
                    Rect route = new Rect(marked.center.x - 20 * zoom, marked.yMax - 3, 40 * zoom, 3);
                    Fill(new Rect(route.x - 1, route.y - 1, route.width + 2, route.height + 2), Light, pixel);
                    Fill(route, Goal, pixel);
                }
                Rect hitArea = Inset(bounds, -2);
                if (marker.groupMembers != null)
                {
                    // Cover the stacked portrait drawn behind the group.
                    hitArea.xMax += 4;
                    hitArea.yMin -= 3;
                }
                if (Event.current.type == EventType.Repaint)
                {
                    // The portrait hit and its label hit share a draw order, which PickArmyHit
                    // relies on to prefer the label at equal order.
                    ArmyHits.Add(new ArmyHit
                    {
                        rect = new Rect(hitArea.position + mapRect.position, hitArea.size),
                        armyId = army.id,
                        drawOrder = hitOrder,
                        round = world.isCultivation && !MapCultivatorPortraits.UsesAtlasSymbol(army),
                        groupMembers = marker.groupMembers?.ToArray()
                    });
                    if (!string.IsNullOrEmpty(count))
                        ArmyHits.Add(new ArmyHit
                        {
                            rect = new Rect(countRect.position + mapRect.position, countRect.size),
                            armyId = army.id,
                            drawOrder = hitOrder,
                            label = true
                        });
                }
                // The order advances for every marker drawn, so later markers win overlapping
                // clicks.
                hitOrder++;
                bool labelHovered = !string.IsNullOrEmpty(count) && countRect.Contains(mouse);
                if (!((world.isCultivation && !MapCultivatorPortraits.UsesAtlasSymbol(army)
                            ? MapCultivatorPortraits.Contains(hitArea, mouse) : hitArea.Contains(mouse)) ||
                      labelHovered)) continue;
                // The destination shown follows the player's order first, then the retreat, then
                // the journey, then the army's own target.
                int target = army.playerDestinationProvinceId > 0 ? army.playerDestinationProvinceId
                    : army.retreatProvinceId > 0 ? army.retreatProvinceId
                    : army.journeyProvinceId > 0 ? army.journeyProvinceId : army.targetProvinceId;
                string destination = provinces.TryGetValue(target, out ProvinceData destinationData) &&
                                     target != army.currentProvinceId
                    ? " · 目标 " + destinationData.name : "";
                string status = army.lastMovedAtMonth > 0 && army.lastMovedAtMonth == world.elapsedMonths
                    ? " · 本月调动" : " · 驻防";
                if (!world.isCultivation)
                    tooltip = marker.country.name + "第 " + army.id + " 军 · " +
                              MapArmySymbols.Label(marker.kind) + " · " + marker.province.name + status +
                              (army.isMobilized ? " · 动员军" : " · 常备军") + "\n战力 " +
                              Math.Max(0, army.strength).ToString("N0", CultureInfo.InvariantCulture) +
                              " · 士气 " + Mathf.RoundToInt((float)army.morale) + "% · 补给 " +
                              Mathf.RoundToInt((float)army.supply * 100) + "%" + destination;
                else tooltip = army.name + " · " + WorldEvolution.Shared.CultivationRealmCatalog.Name(army.realm) +
                               " · " + marker.country.name + "\n" + army.office + " " +
                               CombatActivity(world, army) + " · 健康 " +
                               army.health.ToString("0") + "%" + destination;
                tooltipAt = mouse;
                // A gathering replaces the single-member tooltip with a summary of the group.
                if (marker.groupMembers != null)
                    tooltip = GatheringTooltip(world, marker, zoom);
            }
        }
        /// <summary>
        /// Cultivators that are selected, in the selected sect or province, fighting, retreating or
        /// attacking count as important and get larger portraits.
        /// </summary>
        private static bool ImportantCultivator(ArmyMarker marker, int selectedId)
        {
            return marker.selectedArmy || selectedId > 0 && marker.country.id == selectedId ||
                marker.selectedProvince || marker.battle != null || marker.army.isRetreating ||
                marker.army.attackCountryId > 0;
        }
        /// <summary>
        /// Claims name space from the top marker down, so names of markers drawn above win. A name
        /// is refused when it leaves the map or overlaps another portrait, an earlier name or a
        /// protected label. On the atlas only the selected cultivator is named; otherwise
        /// unimportant cultivators are named only in detail zoom.
        /// </summary>
        private static HashSet<int> VisibleCultivatorNames(List<ArmyMarker> markers, int selectedId,
            bool detail, float zoom, Rect mapRect, IList<Rect> protectedLabels)
        {
            HashSet<int> shown = new HashSet<int>();
            List<Rect> icons = new List<Rect>(markers.Count), names = new List<Rect>();
            foreach (ArmyMarker marker in markers)
            {
                bool important = ImportantCultivator(marker, selectedId);
                float side = MapCultivatorPortraits.UnitSize(marker.army, important, zoom);
                icons.Add(new Rect(marker.anchor.x - side * .5f - 2f, marker.anchor.y - side * .5f - 2f,
                    side + 4f, side + 4f));
            }
            for (int index = markers.Count - 1; index >= 0; index--)
            {
                ArmyMarker marker = markers[index];
                if (MapVisualRenderer.IsCultivationAtlas && !marker.selectedArmy) continue;
                bool important = ImportantCultivator(marker, selectedId);
                if (!important && !detail) continue;
                if (string.IsNullOrEmpty(marker.army.name)) continue;
                float side = MapCultivatorPortraits.UnitSize(marker.army, important, zoom);
                Vector2 textSize = _countStyle.CalcSize(new GUIContent(marker.army.name));
                float width = Mathf.Max(side + 6 * zoom, textSize.x + 8 * zoom);
                Rect rect = new Rect(marker.anchor.x - width * .5f + 2 * zoom, marker.anchor.y + side * .5f + zoom,
                    width - 4 * zoom, Mathf.Max(24 * zoom, textSize.y + 4 * zoom));
                if (NameSpaceBlocked(rect, index, icons, names, mapRect, protectedLabels)) continue;
                shown.Add(marker.army.id);
                names.Add(rect);
            }
            return shown;
        }
        /// <summary>
        /// The marker's own portrait is excluded by index, because the name sits right below it.
        /// Protected labels are converted from screen to map-local coordinates.
        /// </summary>
        private static bool NameSpaceBlocked(Rect rect, int ownIcon, List<Rect> icons, List<Rect> names,
            Rect mapRect, IList<Rect> protectedLabels)
        {
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > mapRect.width || rect.yMax > mapRect.height) return true;
            for (int index = 0; index < icons.Count; index++)
                if (index != ownIcon && icons[index].Overlaps(rect)) return true;
            foreach (Rect name in names) if (name.Overlaps(rect)) return true;
            if (protectedLabels != null)
                foreach (Rect label in protectedLabels)
                    if (new Rect(label.position - mapRect.position, label.size).Overlaps(rect)) return true;
            return false;
        }
        /// <summary>
        /// Only when a sect or province is selected. Cultivation worlds mark only the selected
        /// province's formation. Other worlds mark provinces with a garrison of at least 60,
        /// drawing the selected sect's in detail zoom and otherwise just the selected province.
        /// </summary>
        private static void DrawGarrisons(WorldData world, Rect mapRect, Func<int, Vector2> mapCellToScreen, Texture2D pixel,
            IList<Rect> labels, List<Rect> occupied, Dictionary<int, ProvinceData> provinces,
            int selectedId, int selectedProvinceId, bool detail, float zoom, Vector2 mouse,
            ref string tooltip, ref Vector2 tooltipAt)
        {
            if (selectedId <= 0 && selectedProvinceId <= 0) return;
            // This is a compact defensive mark rather than a second city
            // emblem; the numbers remain in its tooltip.
            int drawn = 0;
            foreach (ProvinceData province in provinces.Values)
            {
                if (world.isCultivation && province.id != selectedProvinceId) continue;
                if (province.garrisonStrength < 60) continue;
                if (!detail && province.id != selectedProvinceId) continue;
                if (detail && province.countryId != selectedId && province.id != selectedProvinceId) continue;
                Vector2 point = ToLocal(mapCellToScreen(province.capitalCell), mapRect);
                // Cultivation worlds size the formation mark like other map entities.
                float size = world.isCultivation ? 32f * MapIconSizing.EntityScale(zoom)
                    : MapIconSizing.Size(40f, zoom);
                if (!InView(point, mapRect, size) || !TryPlace(point, new Vector2(size, size), mapRect, labels,
                        occupied, false, out Rect badge)) continue;
                if (!world.isCultivation || !MapGeneratedIcons.Draw(badge, MapGeneratedIcon.Formation))
                    MapArmySymbols.Draw(badge, MapArmySymbols.GarrisonTexture, Ink, 1.3f);
                if (badge.Contains(mouse))
                {
                    tooltip = province.name + "地方驻军 · " +
                              Mathf.RoundToInt((float)province.garrisonStrength) + " 人\n战时可从这里动员野战军";
                    tooltipAt = mouse;
                    if (world.isCultivation)
                        tooltip = province.name + " · 阵法防御 " + province.garrisonStrength.ToString("0");
                }
                // Up to 24 marks in detail zoom, otherwise one.
                if (++drawn >= (detail ? 24 : 1)) break;
            }
        }
        /// <summary>
        /// Example: a selected sect's army of strength 20000 in any war scores 1000 + 100 + 40 =
        /// 1140. The strength term is strength / 500, capped at 90, and only one war bonus is
        /// counted.
        /// </summary>
        private static int ArmyPriority(FieldArmyData army, int selectedId, WarCampaignData[] wars,
            bool includeStrength = true)
        {
            if (army == null) return -1;
            int score = army.countryId == selectedId ? 1000 : 0;
            if (wars != null)
                foreach (WarCampaignData campaign in wars)
                    if (campaign != null && (campaign.attackerId == army.countryId ||
                                             campaign.defenderId == army.countryId)) { score += 100; break; }
            return score + (includeStrength ? Mathf.RoundToInt((float)Math.Min(army.strength / 500d, 90d)) : 0);
        }
        /// <summary>
        /// Involvement and the goal province add 100 and 50, and subtracting the id lets older wars
        /// win ties.
        /// </summary>
        private static int CampaignPriority(WarCampaignData war, int selectedId, int selectedProvinceId)
        {
            if (war == null) return -1;
            return (war.attackerId == selectedId || war.defenderId == selectedId ? 100 : 0) +
                   (war.goalProvinceId == selectedProvinceId ? 50 : 0) - war.id;
        }
        /// <summary>
        /// Example: a capture one month old in the selected sect's province scores 100 + 40 − 10 =
        /// 130.
        /// </summary>
        private static int CombatPriority(KeyValuePair<int, RecentFact> item, Dictionary<int, ProvinceData> provinces,
            int selectedId, int selectedProvinceId)
        {
            ProvinceData province = provinces[item.Key];
            return (province.id == selectedProvinceId ? 200 : 0) + (province.countryId == selectedId ? 100 : 0) +
                   (item.Value.kind == RecentKind.Capture ? 40 : 0) - item.Value.age * 10;
        }
        /// <summary>
        /// Nested squares, ink, gold and ink, with four gold ticks, scaled by the icon scale.
        /// </summary>
        private static void DrawTarget(Vector2 point, Texture2D pixel)
        {
            float s = 1.8181819f * _iconScale;
            Rect outer = new Rect(point.x - 8 * s, point.y - 8 * s, 16 * s, 16 * s);
            Fill(outer, Ink, pixel);
            Fill(Inset(outer, 2 * s), Goal, pixel);
            Fill(Inset(outer, 5 * s), Ink, pixel);
            Fill(new Rect(point.x - s, point.y - 11 * s, 2 * s, 5 * s), Goal, pixel);
            Fill(new Rect(point.x - s, point.y + 6 * s, 2 * s, 5 * s), Goal, pixel);
            Fill(new Rect(point.x - 11 * s, point.y - s, 5 * s, 2 * s), Goal, pixel);
            Fill(new Rect(point.x + 6 * s, point.y - s, 5 * s, 2 * s), Goal, pixel);
        }
        /// <summary>
        /// Each line is an ink under-stroke twice as wide, with the color on top. Dashed mode uses
        /// 10-pixel dashes every 17 scaled pixels. The arrowhead is two 8-pixel barbs drawn the
        /// same way.
        /// </summary>
        private static void DrawArrow(Vector2 start, Vector2 end, Color color, Texture2D pixel,
            bool dashed = false, bool arrowhead = true, Func<Vector2, bool> blocked = null)
        {
            Vector2 direction = (end - start).normalized;
            Vector2 normal = new Vector2(-direction.y, direction.x);
            if (dashed)
            {
                float total = Vector2.Distance(start, end);
                for (float drawn = 0; drawn < total; drawn += 17 * _iconScale)
                {
                    Vector2 a = start + direction * drawn, b = start + direction * Mathf.Min(drawn + 10 * _iconScale, total);
                    DrawLine(a, b, 4 * _iconScale, Ink, pixel, blocked);
                    DrawLine(a, b, 2 * _iconScale, color, pixel, blocked);
                }
            }
            else
            {
                DrawLine(start, end, 5 * _iconScale, Ink, pixel, blocked);
                DrawLine(start, end, 2.5f * _iconScale, color, pixel, blocked);
            }
            if (!arrowhead) return;
            DrawLine(end, end - direction * 8 * _iconScale + normal * 5 * _iconScale, 4 * _iconScale, Ink, pixel, blocked);
            DrawLine(end, end - direction * 8 * _iconScale - normal * 5 * _iconScale, 4 * _iconScale, Ink, pixel, blocked);
            DrawLine(end, end - direction * 8 * _iconScale + normal * 5 * _iconScale, 2 * _iconScale, color, pixel, blocked);
            DrawLine(end, end - direction * 8 * _iconScale - normal * 5 * _iconScale, 2 * _iconScale, color, pixel, blocked);
        }
        /// <summary>
        /// Only on Repaint. Points that the blocked test reports as covered leave gaps, which is
        /// how lines pass behind labels.
        /// </summary>
        private static void DrawLine(Vector2 a, Vector2 b, float thickness, Color color, Texture2D pixel,
            Func<Vector2, bool> blocked = null)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Stamp the line as small axis-aligned pieces, one per screen pixel
            // along its main axis, so a scaled GUI matrix leaves no gaps.
            Vector2 d = b - a;
            float length = d.magnitude;
            if (length < 0.1f) return;
            bool horizontal = Mathf.Abs(d.x) >= Mathf.Abs(d.y);
            float axisLength = horizontal ? Mathf.Abs(d.x) : Mathf.Abs(d.y);
            Vector3 scaled = GUI.matrix.MultiplyVector(horizontal ? Vector3.right : Vector3.up);
            // Screen pixels per GUI unit along the main axis, from the GUI matrix, so the stamp
            // count follows the real drawn size.
            float linearScale = Mathf.Max(.1f, scaled.magnitude);
            int steps = Mathf.Max(1, Mathf.CeilToInt(axisLength * linearScale));
            float stampLength = axisLength / steps;
            // Widens the stamp on diagonals, because it is measured across the main axis. At 45°
            // the length is √2 times the axis length, so the stamp is about 1.41 times as wide.
            float stampWidth = thickness * length / axisLength;
            Color backup = GUI.color;
            try
            {
                GUI.color = color;
                for (int index = 0; index < steps; index++)
                {
                    Vector2 point = Vector2.Lerp(a, b, (index + .5f) / steps);
                    if (blocked != null && blocked(point)) continue;
                    GUI.DrawTexture(horizontal
                        ? new Rect(point.x - stampLength * 0.5f, point.y - stampWidth * 0.5f,
                            stampLength + .2f / linearScale, stampWidth)
                        : new Rect(point.x - stampWidth * 0.5f, point.y - stampLength * 0.5f,
                            stampWidth, stampLength + .2f / linearScale), pixel);
                }
            }
            finally
            {
                GUI.color = backup;
            }
        }
        /// <summary>
        /// Counts points within 2 pixels outside a rectangle as covered too.
        /// </summary>
        private static bool PointCovered(IList<Rect> rectangles, Vector2 point)
        {
            if (rectangles == null) return false;
            for (int index = 0; index < rectangles.Count; index++)
            {
                Rect rectangle = rectangles[index];
                if (point.x >= rectangle.xMin - 2 && point.x <= rectangle.xMax + 2 &&
                    point.y >= rectangle.yMin - 2 && point.y <= rectangle.yMax + 2) return true;
            }
            return false;
        }
        /// <summary>
        /// Passes straight through to the ground landmark layout.
        /// </summary>
        internal static IEnumerable<Rect> LandmarkFootprints(WorldData world, Rect mapRect,
            Func<int, Vector2> project, float zoom)
        {
            return MapGroundLandmarkLayout.Footprints(world, mapRect, project, zoom);
        }
        /// <summary>
        /// Tries the anchor's top, right, left, lower corners, bottom and finally its centre,
        /// scaled by the icon scale. A candidate must stay 3 pixels inside the map and avoid the
        /// occupied list, and unimportant ones must also avoid labels. The chosen rectangle is
        /// added to the occupied list.
        /// </summary>
        private static bool TryPlace(Vector2 anchor, Vector2 size, Rect mapRect, IList<Rect> labels,
            List<Rect> occupied, bool important, out Rect placed)
        {
            foreach (Vector2 offset in new[] { new Vector2(0, -20), new Vector2(21, -1), new Vector2(-21, -1),
                         new Vector2(19, 19), new Vector2(-19, 19), new Vector2(0, 21), Vector2.zero })
            {
                Rect candidate = new Rect(anchor.x + offset.x * _iconScale - size.x * .5f,
                    anchor.y + offset.y * _iconScale - size.y * .5f, size.x, size.y);
                if (candidate.xMin < 3 || candidate.yMin < 3 || candidate.xMax > mapRect.width - 3 ||
                    candidate.yMax > mapRect.height - 3) continue;
                if (OverlapsAny(candidate, occupied, null)) continue;
                // Important badges may cover map labels; others avoid them.
                if (!important && OverlapsLabels(candidate, mapRect, labels)) continue;
                occupied.Add(candidate);
                placed = candidate;
                return true;
            }
            placed = Rect.zero;
            return false;
        }
        /// <summary>
        /// The rectangle starts 2 pixels above the icon top, so the name row below fits inside its
        /// height.
        /// </summary>
        private static Rect ArmyRect(Vector2 anchor, Vector2 size, float iconSide)
        {
            return new Rect(anchor.x - size.x * .5f, anchor.y - iconSide * .5f - 2, size.x, size.y);
        }
        private static bool OverlapsAny(Rect candidate, List<Rect> occupied, Rect? ignore)
        {
            foreach (Rect other in occupied)
            {
                if (ignore.HasValue && other.Equals(ignore.Value)) continue;
                if (other.Overlaps(candidate)) return true;
            }
            return false;
        }
        /// <summary>
        /// Candidates are map-local and labels are screen rectangles, so the candidate is shifted
        /// by the map origin first.
        /// </summary>
        private static bool OverlapsLabels(Rect candidate, Rect mapRect, IList<Rect> labels)
        {
            if (labels == null) return false;
            Rect screen = new Rect(candidate.x + mapRect.x, candidate.y + mapRect.y, candidate.width, candidate.height);
            foreach (Rect label in labels) if (label.Overlaps(screen)) return true;
            return false;
        }
        /// <summary>
        /// Must be called before Draw on a frame; DrawDeferredMapTooltip then clears the flag and
        /// draws the stored text.
        /// </summary>
        internal static void DeferMapTooltip()
        { _deferTooltip = true; _pendingTooltip = null; }
        internal static void DrawDeferredMapTooltip()
        {
            _deferTooltip = false;
            if (string.IsNullOrEmpty(_pendingTooltip)) return;
            GUI.BeginClip(_pendingTooltipMap);
            try { DrawTooltip(_pendingTooltip, _pendingTooltipAt, _pendingTooltipMap, _pendingTooltipPixel); }
            finally { GUI.EndClip(); _pendingTooltip = null; _pendingTooltipPixel = null; }
        }
        /// <summary>
        /// Places the box 14 pixels right of and below the cursor, clamped to stay 6 pixels inside
        /// the map; its width is capped at the map width minus 12.
        /// </summary>
        private static void DrawTooltip(string text, Vector2 position, Rect mapRect, Texture2D pixel)
        {
            GUIContent content = new GUIContent(text);
            Vector2 size = _tooltipStyle.CalcSize(content);
            float width = Mathf.Min(mapRect.width - 12, size.x + 18);
            float height = size.y + 12;
            Rect rect = new Rect(Mathf.Clamp(position.x + 14, 6, mapRect.width - width - 6),
                Mathf.Clamp(position.y + 14, 6, mapRect.height - height - 6), width, height);
            Fill(rect, new Color(0.09f, 0.14f, 0.17f, 0.95f), pixel);
            AtlasText.Label(new Rect(rect.x + 9, rect.y + 5, rect.width - 18, rect.height - 10), content, _tooltipStyle);
        }
        /// <summary>
        /// A negative distance grows the rectangle on all four sides.
        /// </summary>
        private static Rect Inset(Rect rect, float distance)
        { return new Rect(rect.x + distance, rect.y + distance, rect.width - distance * 2, rect.height - distance * 2); }
        private static void Fill(Rect rect, Color color, Texture2D pixel)
        { Color backup = GUI.color; GUI.color = color; GUI.DrawTexture(rect, pixel); GUI.color = backup; }
        private static Vector2 ToLocal(Vector2 point, Rect mapRect) { return point - mapRect.position; }
        private static bool InView(Vector2 point, Rect mapRect, float margin)
        { return point.x >= -margin && point.y >= -margin && point.x <= mapRect.width + margin && point.y <= mapRect.height + margin; }
        /// <summary>
        /// A cell is valid within width × height; with any size of 0 no cell is valid.
        /// </summary>
        private static bool ValidCell(WorldData world, int index) { return index >= 0 && index < world.width * world.height; }
        private static void EnsureStyles()
        {
            if (_symbolStyle != null) return;
            _symbolStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold,
                padding = new RectOffset(0, 0, 0, 0)
            };
            AtlasUiArtwork.SetLabelTextColor(_symbolStyle, Light);
            _countStyle = new GUIStyle(_symbolStyle) { fontSize = 18, fontStyle = FontStyle.Bold };
            _tooltipStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperLeft, fontSize = 14, wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0)
            };
            AtlasUiArtwork.SetLabelTextColor(_tooltipStyle, Recent);
        }
        /// <summary>
        /// Merges resting cultivators at the same point into one gathering. Markers are visited by
        /// ascending layout id, so the first one at a point is the representative. Later ones join
        /// when the squared distance is within .0001 and their sect is at peace with every sect
        /// already in the group. Only representatives and unmergeable markers are returned, sorted
        /// by ascending priority with ties by descending id.
        /// </summary>
        private static List<ArmyMarker> GroupCultivators(List<ArmyMarker> markers, float zoom)
        {
            // Peaceful cultivators resting on the same point merge into one
            // gathering marker; moving, fighting, selected or followed ones
            // stay on their own.
            foreach (ArmyMarker marker in markers)
            {
                marker.groupMembers = null;
                marker.groupMixedCountries = false;
                marker.groupSamePoint = true;
            }
            List<ArmyMarker> units = new List<ArmyMarker>();
            Dictionary<long, List<ArmyMarker>> cells = new Dictionary<long, List<ArmyMarker>>();
            Dictionary<ArmyMarker, List<CountryData>> countries = new Dictionary<ArmyMarker, List<CountryData>>();
            List<ArmyMarker> ordered = new List<ArmyMarker>(markers);
            ordered.Sort((a, b) => a.layoutId.CompareTo(b.layoutId));
            foreach (ArmyMarker marker in ordered)
            {
                ArmyMarker group = null;
                float nearest = float.MaxValue;
                int cellX = Mathf.FloorToInt(marker.anchor.x);
                int cellY = Mathf.FloorToInt(marker.anchor.y);
                if (!UngroupedCultivator(marker))
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            // Packs the pixel cell into one key: x in the high 32 bits, y in the
                            // low 32 through a uint cast so negative y doesn't spill into x. The 3
                            // × 3 neighbourhood covers a match that straddles a cell boundary.
                            long key = ((long)(cellX + dx) << 32) | (uint)(cellY + dy);
                            List<ArmyMarker> neighbours;
                            if (!cells.TryGetValue(key, out neighbours)) continue;
                            foreach (ArmyMarker other in neighbours)
                            {
                                if (UngroupedCultivator(other) || !other.groupSamePoint) continue;
                                float distance = (other.anchor - marker.anchor).sqrMagnitude;
                                if (distance > 0.0001f || distance >= nearest ||
                                    !PeacefulGathering(marker.country, countries[other])) continue;
                                nearest = distance;
                                group = other;
                            }
                        }
                if (group == null)
                {
                    units.Add(marker);
                    countries[marker] = new List<CountryData> { marker.country };
                    long cellKey = ((long)cellX << 32) | (uint)cellY;
                    List<ArmyMarker> occupied;
                    if (!cells.TryGetValue(cellKey, out occupied)) cells[cellKey] = occupied = new List<ArmyMarker>();
                    occupied.Add(marker);
                }
                else
                {
                    if (group.groupMembers == null)
                        group.groupMembers = new List<int> { group.army.id };
                    group.groupMembers.Add(marker.army.id);
                    group.groupSamePoint &= nearest <= 1f;
                    group.groupMixedCountries |= group.country.id != marker.country.id;
                    if (!countries[group].Exists(country => country.id == marker.country.id))
                        countries[group].Add(marker.country);
                }
            }
            units.Sort((a, b) => a.priority != b.priority ? a.priority.CompareTo(b.priority) :
                b.layoutId.CompareTo(a.layoutId));
            return units;
        }
        /// <summary>
        /// Peaceful when neither side lists the other in its war list, checked against every sect
        /// in the group.
        /// </summary>
        private static bool PeacefulGathering(CountryData country, List<CountryData> members)
        {
            foreach (CountryData other in members)
            {
                if (country.id == other.id) continue;
                if ((country.atWarWith != null && Array.IndexOf(country.atWarWith, other.id) >= 0) ||
                    (other.atWarWith != null && Array.IndexOf(other.atWarWith, country.id) >= 0)) return false;
            }
            return true;
        }
        /// <summary>
        /// Selected, fighting, traveling, moving-portrait, retreating, attacking and followed
        /// cultivators always stand alone.
        /// </summary>
        private static bool UngroupedCultivator(ArmyMarker marker)
        {
            return marker.selectedArmy || marker.battle != null || marker.army.isTraveling ||
                   marker.portraitInFlight ||
                   marker.army.isRetreating || marker.army.attackCountryId > 0 ||
                   _attentionPerson != null && _attentionPerson.Invoke(marker.army.id);
        }
        /// <summary>
        /// Compares each province's owner with the last snapshot and starts a cue for every change
        /// to a living, known sect. A new change replaces any running cue for that province. Cues
        /// expire after OwnershipCueDuration presentation seconds or when their province
        /// disappears, and the cached highlight regions are rebuilt only when the cue set changed.
        /// </summary>
        internal static void UpdateCultivationOutcomes(WorldData world)
        {
            if (world == null || !world.isCultivation || world.provinces == null)
            {
                ResetCultivationOutcomes();
                return;
            }
            string key = WorldKey(world) + ":" + world.geographyVersion + ":" + world.mapGeometryVersion;
            long day = DayOrdinal(world.elapsedMonths + 1, world.day);
            float clock = CombatPresentationTime;
            // Starts over for a new world or map version, or when the day or clock went backwards
            // after a baseline existed.
            if (_ownershipWorldKey != key || (_ownershipBaseline && (day < _ownershipDay || clock < _ownershipClock)))
            {
                ResetCultivationOutcomes();
                _ownershipWorldKey = key;
            }
            // False on the first call after a reset, so that call only fills the snapshot and
            // creates no cues.
            bool firstObservation = _ownershipBaseline;
            _ownershipDay = day;
            _ownershipClock = clock;
            bool cuesChanged = false;
            for (int index = OwnershipCues.Count - 1; index >= 0; index--)
                if (clock - OwnershipCues[index].startedAt >= OwnershipCueDuration)
                {
                    OwnershipCues.RemoveAt(index);
                    cuesChanged = true;
                }
            OwnershipSeen.Clear();
            foreach (ProvinceData province in world.provinces)
            {
                if (province == null || province.id <= 0) continue;
                OwnershipSeen.Add(province.id);
                // A province missing from the snapshot is new and creates no cue, just a snapshot
                // entry.
                if (firstObservation && OwnershipSnapshot.TryGetValue(province.id, out int previous) &&
                    previous != province.countryId)
                {
                    OwnershipCues.RemoveAll(cue => cue.provinceId == province.id);
                    cuesChanged = true;
                    CountryData owner = OutcomeCountry(world, province.countryId);
                    if (owner != null && province.countryId > 0)
                    {
                        Color color;
                        if (!ColorUtility.TryParseHtmlString(owner.color, out color)) color = Goal;
                        CountryData old = OutcomeCountry(world, previous);
                        string source = previous == 0 ? "无主地区" : old?.name ?? "原宗派";
                        OwnershipCues.Add(new OwnershipCue
                        {
                            provinceId = province.id,
                            countryId = province.countryId,
                            startedAt = clock,
                            color = color,
                            description = province.name + " · 归入" + owner.name + "\n原归属：" + source
                        });
                    }
                }
                OwnershipSnapshot[province.id] = province.countryId;
            }
            // Collected first and removed after, because the dictionary can't be changed while it
            // is enumerated.
            OwnershipRemoved.Clear();
            foreach (int provinceId in OwnershipSnapshot.Keys)
                if (!OwnershipSeen.Contains(provinceId)) OwnershipRemoved.Add(provinceId);
            foreach (int removed in OwnershipRemoved)
                OwnershipSnapshot.Remove(removed);
            for (int index = OwnershipCues.Count - 1; index >= 0; index--)
                if (!OwnershipSeen.Contains(OwnershipCues[index].provinceId))
                {
                    OwnershipCues.RemoveAt(index);
                    cuesChanged = true;
                }
            if (cuesChanged) RebuildOwnershipRegions(world);
            _ownershipBaseline = true;
        }
        /// <summary>
        /// Maps each cued province to its new owner and asks the region renderer to rebuild the
        /// region cache from that.
        /// </summary>
        private static void RebuildOwnershipRegions(WorldData world)
        {
            OwnershipRegionOwners.Clear();
            foreach (OwnershipCue cue in OwnershipCues)
                OwnershipRegionOwners[cue.provinceId] = cue.countryId;
            MapOwnershipRegionRenderer.Build(world, OwnershipRegionOwners, OwnershipRegions);
        }
        /// <summary>
        /// Fills each cued province, whose owner still matches, with its fading region. It is
        /// skipped when the cues were built for another world or map version.
        /// </summary>
        private static void DrawCultivationOwnershipRegions(WorldData world, Rect mapRect,
            Func<int, Vector2> project, float zoom, Dictionary<int, ProvinceData> provinces)
        {
            if (!world.isCultivation || OwnershipCues.Count == 0 ||
                _ownershipWorldKey != WorldKey(world) + ":" + world.geographyVersion + ":" +
                    world.mapGeometryVersion) return;
            foreach (OwnershipCue cue in OwnershipCues)
            {
                float age = CombatPresentationTime - cue.startedAt;
                ProvinceData province;
                MapOwnershipRegionRenderer.Region region;
                if (!provinces.TryGetValue(cue.provinceId, out province) || province.countryId != cue.countryId ||
                    !OwnershipRegions.TryGetValue(cue.provinceId, out region)) continue;
                Color fill = OwnershipRegionColor(cue.color, age);
                if (fill.a <= 0) continue;
                MapOwnershipRegionRenderer.Draw(world, region, mapRect, project, zoom,
                    fill, OwnershipOutlineColor(age));
            }
        }
        /// <summary>
        /// Example: at age 0 the alpha is .30 × .55 = .165; it reaches .30 by .25 s and falls to 0
        /// over the last 1.5 s. It is 0 outside the cue lifetime.
        /// </summary>
        private static Color OwnershipRegionColor(Color owner, float age)
        {
            // The owner's color is blended toward gold and kept translucent;
            // it fades in quickly and fades out over the last seconds.
            Color color = Color.Lerp(owner, Goal, .58f);
            color.a = age < 0 || age >= OwnershipCueDuration ? 0
                : .30f * (.55f + .45f * Mathf.SmoothStep(0, 1,
                    Mathf.Clamp01(age / .25f))) * (1 - Mathf.SmoothStep(0, 1,
                    Mathf.Clamp01((age - OwnershipCueDuration + 1.5f) / 1.5f)));
            return color;
        }
        /// <summary>
        /// The outline is nearly opaque from the start and fades on the same 1.5-second tail.
        /// </summary>
        private static Color OwnershipOutlineColor(float age)
        {
            Color color = Goal;
            color.a = age < 0 || age >= OwnershipCueDuration ? 0
                : .88f * (1 - Mathf.SmoothStep(0, 1,
                    Mathf.Clamp01((age - OwnershipCueDuration + 1.5f) / 1.5f)));
            return color;
        }
        /// <summary>
        /// Linear search; it returns null for ids of 0 or below and for unknown ids.
        /// </summary>
        private static CountryData OutcomeCountry(WorldData world, int countryId)
        {
            if (countryId <= 0 || world.countries == null) return null;
            foreach (CountryData country in world.countries) if (country != null && country.id == countryId) return country;
            return null;
        }
        /// <summary>
        /// Also releases the region renderer's resources.
        /// </summary>
        internal static void ResetCultivationOutcomes()
        {
            _ownershipWorldKey = null;
            _ownershipDay = 0;
            _ownershipClock = 0f;
            _ownershipBaseline = false;
            OwnershipSnapshot.Clear();
            OwnershipSeen.Clear();
            OwnershipCues.Clear();
            OwnershipRemoved.Clear();
            OwnershipRegionOwners.Clear();
            OwnershipRegions.Clear();
            MapOwnershipRegionRenderer.Release();
        }
        /// <summary>
        /// Newest cues first, at most 6 flags. Each flag sits next to its province capital, rises
        /// in over .5 s and fades over the last .9 s, with a tooltip naming the new and the
        /// previous owner.
        /// </summary>
        private static void DrawCultivationOutcomes(WorldData world, Rect mapRect,
            Func<int, Vector2> project, Texture2D pixel, Dictionary<int, ProvinceData> provinces,
            Dictionary<int, CountryData> countries, float zoom, IList<Rect> labels,
            List<Rect> occupied, Vector2 mouse, ref string tooltip, ref Vector2 tooltipAt)
        {
            if (!world.isCultivation || OwnershipCues.Count == 0 ||
                _ownershipWorldKey != WorldKey(world) + ":" + world.geographyVersion + ":" +
                    world.mapGeometryVersion) return;
            float clock = CombatPresentationTime;
            float scale = MapIconSizing.AnnotationScale(zoom);
            int drawn = 0;
            for (int index = OwnershipCues.Count - 1; index >= 0; index--)
            {
                OwnershipCue cue = OwnershipCues[index];
                float age = clock - cue.startedAt;
                ProvinceData province;
                if (age < 0 || age >= OwnershipCueDuration ||
                    !provinces.TryGetValue(cue.provinceId, out province) ||
                    province.countryId != cue.countryId ||
                    !countries.ContainsKey(cue.countryId) || !ValidCell(world, province.capitalCell)) continue;
                Vector2 point = ToLocal(project(province.capitalCell), mapRect);
                if (!InView(point, mapRect, 58 * scale)) continue;
                // Example with a 9-second lifetime: fade is 1 until 8.1 s and then eases to 0 at 9
                // s.
                float fade = 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((age - OwnershipCueDuration + .9f) / .9f));
                float rise = .55f + .45f * Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / .5f));
                Rect flag = OwnershipFlagBounds(point, scale, mapRect, labels, occupied);
                if (flag.width <= 0) continue;
                DrawOwnershipFlag(flag, cue.color, rise, fade, age, scale, pixel);
                occupied.Add(flag);
                if (flag.Contains(mouse)) { tooltip = cue.description; tooltipAt = mouse; }
                if (++drawn >= 6) break;
            }
        }
        /// <summary>
        /// Tries right and then left at four steps. Each step moves 24 scaled pixels further out
        /// and 10 higher. The left offset of −37 puts the 27-wide flag's right edge 10 pixels left
        /// of the point, mirroring the right side. It returns a zero rectangle when every spot is
        /// blocked.
        /// </summary>
        private static Rect OwnershipFlagBounds(Vector2 center, float scale, Rect mapRect,
            IList<Rect> labels, List<Rect> occupied)
        {
            Vector2 size = new Vector2(27, 45) * scale;
            for (int step = 0; step < 4; step++)
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector2 offset = new Vector2(side > 0 ? 10 + step * 24 : -37 - step * 24,
                        -3 - step * 10);
                    Vector2 anchor = center + offset * scale;
                    Rect candidate = new Rect(anchor.x, anchor.y - size.y, size.x, size.y);
                    if (candidate.xMin < 3 || candidate.yMin < 3 || candidate.xMax > mapRect.width - 3 ||
                        candidate.yMax > mapRect.height - 3 || OverlapsLabels(candidate, mapRect, labels) ||
                        OverlapsAny(candidate, occupied, null)) continue;
                    return candidate;
                }
            return Rect.zero;
        }
        /// <summary>
        /// The vector fallback draws a pole that grows with rise, a cloth of 36 one-column strips
        /// over a gold edge, a top bar and a small diamond mark. Its colors mix the sect color with
        /// ink and light.
        /// </summary>
        private static void DrawOwnershipFlag(Rect rect, Color countryColor, float rise, float fade,
            float age, float scale, Texture2D pixel)
        {
            // The generated pennant rises from the bottom as the cue begins.
            if (MapGeneratedIcons.Draw(new Rect(rect.x, rect.yMax - rect.height * rise,
                rect.width, rect.height * rise), MapGeneratedIcon.Pennant, fade))
            {
                MapGeneratedIcons.FactionMark(rect, countryColor, fade);
                return;
            }
            Vector2 pole = new Vector2(rect.x + 3 * scale, rect.yMax - scale);
            Vector2 top = pole - new Vector2(0, 41 * scale * rise);
            Color dark = OutcomeAlpha(Color.Lerp(Ink, countryColor, .25f), fade);
            Color light = OutcomeAlpha(Light, fade * .85f);
            Color cloth = OutcomeAlpha(Color.Lerp(Color.Lerp(countryColor, Ink, .18f), Light, .1f), fade * .9f);
            Color edge = OutcomeAlpha(new Color32(187, 155, 91, 255), fade);
            DrawLine(pole, top, 3.2f * scale, light, pixel);
            DrawLine(pole, top, 1.4f * scale, dark, pixel);
            const int columns = 36;
            float length = 29 * scale, depth = 18 * scale;
            for (int index = 0; index < 2; index++)
                for (int column = 0; column < columns; column++)
                {
                    float u = column / (float)(columns - 1);
                    // A small wave that grows toward the free end (u = 1) and moves with the cue
                    // age.
                    float swallow = Mathf.Sin(age * 3 - u * 2) * .4f * scale * u;
                    Vector2 point = top + new Vector2(2 * scale + u * depth, 2 * scale + swallow);
                    float clothLength = length - Mathf.Abs(u - .5f) * 9 * scale;
                    if (index == 0)
                        Fill(new Rect(point.x - .55f * scale, point.y - .55f * scale,
                            1.1f * scale, clothLength + 1.1f * scale), edge, pixel);
                    else Fill(new Rect(point.x, point.y, .55f * scale, clothLength), cloth, pixel);
                }
            DrawLine(top + new Vector2(1, 1) * scale, top + new Vector2(21, 1) * scale, 1.4f * scale, edge, pixel);
            Vector2 swallowMark = top + new Vector2(11, 13) * scale;
            for (int index = 0; index < 4; index++)
            {
                float from = index * Mathf.PI / 2, to = (index + 1) * Mathf.PI / 2;
                DrawLine(swallowMark + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * 4 * scale,
                    swallowMark + new Vector2(Mathf.Cos(to), Mathf.Sin(to)) * 4 * scale,
                    1 * scale, light, pixel);
            }
        }
        private static Color OutcomeAlpha(Color color, float alpha) { color.a = alpha; return color; }

        /// <summary>
        /// Screen point where the person's portrait was last drawn, valid only while the hit lists
        /// belong to this world.
        /// </summary>
        internal static bool TryArmyDisplayAnchor(WorldData world, int personId, out Vector2 absolutePoint)
        {
            absolutePoint = Vector2.zero;
            return world != null && _hitWorldKey == WorldKey(world) &&
                   ArmyDisplayAnchors.TryGetValue(personId, out absolutePoint);
        }
        /// <summary>
        /// Solves the screen mapping from the geometry centres of three cells: the first cell, the
        /// end of the first row and the start of the last row. Cramer's rule gives a screen =
        /// origin + axisX·x + axisY·y mapping, which is exact when the projection is affine. It
        /// fails for grids narrower than 2 cells, collinear centres or collapsed axes.
        /// </summary>
        private static bool TryAtlasWorldProjection(WorldData world, Rect map,
            Func<int, Vector2> project, out Vector2 origin, out Vector2 axisX, out Vector2 axisY)
        {
            origin = axisX = axisY = Vector2.zero;
            if (world.width < 2 || world.height < 2) return false;
            int xEdge = world.width - 1;
            int yEdge = (world.height - 1) * world.width;
            Vector2 center = MapWorldGeometry.Center(world, 0);
            Vector2 xDelta = MapWorldGeometry.Center(world, xEdge) - center;
            Vector2 yDelta = MapWorldGeometry.Center(world, yEdge) - center;
            float determinant = xDelta.x * yDelta.y - xDelta.y * yDelta.x;
            if (Mathf.Abs(determinant) < 0.0001f) return false;
            Vector2 localOrigin = project(0) - map.position;
            Vector2 xTip = project(xEdge) - map.position - localOrigin;
            Vector2 yTip = project(yEdge) - map.position - localOrigin;
            axisX = (xTip * yDelta.y - yTip * xDelta.y) / determinant;
            axisY = (yTip * xDelta.x - xTip * yDelta.x) / determinant;
            if (axisX.sqrMagnitude < 0.0001f || axisY.sqrMagnitude < 0.0001f) return false;
            origin = localOrigin - axisX * center.x - axisY * center.y;
            return true;
        }
        /// <summary>
        /// Names the sect unless the group is mixed, lists up to three members with their realm,
        /// adds a count when there are more, and below zoom 2.2 invites a click to zoom in.
        /// </summary>
        private static string GatheringTooltip(WorldData world, ArmyMarker marker, float zoom)
        {
            string text = (marker.groupMixedCountries ? "" : marker.country.name + " · ") +
                          marker.groupMembers.Count + " 名修士聚集";
            int preview = Math.Min(3, marker.groupMembers.Count);
            for (int index = 0; index < preview; index++)
            {
                int id = marker.groupMembers[index];
                FieldArmyData person = Array.Find(world.armies, candidate => candidate != null && candidate.id == id);
                if (person != null)
                    text += "\n" + person.name + " · " +
                            WorldEvolution.Shared.CultivationRealmCatalog.Name(person.realm);
            }
            if (marker.groupMembers.Count > preview)
                text += "\n等 " + marker.groupMembers.Count + " 人";
            if (zoom < 2.2f) text += "\n点击放大查看";
            return text;
        }
        /// <summary>
        /// Seconds of unpaused presentation; it stays at 0 after a release until Advance runs.
        /// </summary>
        internal static float CombatPresentationTime { get { return _combatTime; } }
        /// <summary>
        /// The clock moves only for positive, finite, unpaused time outside history playback.
        /// Expired battle results are pruned on each step.
        /// </summary>
        internal static void AdvanceCombatPresentation(float realSeconds, bool paused)
        {
            if (paused || _combatHistory || realSeconds <= 0 || float.IsNaN(realSeconds) ||
                float.IsInfinity(realSeconds)) return;
            _combatTime += realSeconds;
            PruneCombatResults();
        }
        /// <summary>
        /// Accepts a new world state on the combat timeline. A new world or a backwards date
        /// releases everything first. Otherwise battles that turned inactive start a result report.
        /// Then the campaign arrows, ownership cues and every effect layer take the same state, in
        /// that order.
        /// </summary>
        internal static void AcceptCombatPresentation(WorldData world)
        {
            if (_combatHistory) return;
            if (world == null || !world.isCultivation)
            {
                ReleaseCombatPresentation();
                return;
            }
            string key = WorldKey(world);
            long day = DayOrdinal(world.elapsedMonths + 1, Mathf.Max(1, world.day));
            bool sameTimelineContinues = _combatWorldKey == key && day >= _combatDay;
            long previousDay = _combatDay;
            if (!sameTimelineContinues) ReleaseCombatPresentation();
            _combatWorldKey = key;
            _combatDay = day;
            if (world.cultivationBattles != null)
            {
                foreach (CultivationBattleData battle in world.cultivationBattles)
                {
                    if (battle == null) continue;
                    bool known = KnownCombatBattles.TryGetValue(battle.id, out bool wasActive);
                    long endedDay = DayOrdinal(battle.endedAtMonth, battle.endedAtDay);
                    // A known battle reports when it was active last time and is now finished. A
                    // battle seen for the first time reports only if it ended between the day
                    // before the previous accept and today, so old battles of a loaded world stay
                    // quiet.
                    if (sameTimelineContinues && !battle.isActive && (known ? wasActive
                            : battle.endedAtMonth > 0 && endedDay >= previousDay - 1 && endedDay <= day))
                        CombatResults[battle.id] = _combatTime;
                    KnownCombatBattles[battle.id] = battle.isActive;
                }
                // Forget battles the world no longer lists once the table grows large.
                if (KnownCombatBattles.Count > 480)
                {
                    // Above 480 tracked battles, ids the world no longer lists are dropped, which
                    // bounds the table without forgetting live battles.
                    HashSet<int> current = new HashSet<int>();
                    foreach (CultivationBattleData battle in world.cultivationBattles)
                        if (battle != null) current.Add(battle.id);
                    List<int> stale = new List<int>();
                    foreach (int id in KnownCombatBattles.Keys)
                        if (!current.Contains(id)) stale.Add(id);
                    foreach (int id in stale) KnownCombatBattles.Remove(id);
                }
            }
            PruneCombatResults();
            AcceptCultivationCampaigns(world);
            UpdateCultivationOutcomes(world);
            MapBreakthroughEffects.Accept(world);
            MapBreakthroughFailureEffects.Accept(world);
            MapSecretRealmEffects.Accept(world);
            MapDeathEffects.Accept(world);
            MapSpiritVeinDecayEffects.Accept(world);
            MapSectExtinctionEffects.Accept(world);
            MapRewardEffects.Accept(world);
            _acceptedPresentationWorld = world;
        }
        /// <summary>
        /// Removes results older than BattleResultSeconds, using the reused expiry list so no
        /// allocation happens per frame.
        /// </summary>
        private static void PruneCombatResults()
        {
            if (CombatResults.Count == 0) return;
            ExpiredCombatResults.Clear();
            foreach (KeyValuePair<int, float> entry in CombatResults)
                if (_combatTime - entry.Value >= BattleResultSeconds)
                    ExpiredCombatResults.Add(entry.Key);
            foreach (int battleId in ExpiredCombatResults) CombatResults.Remove(battleId);
            ExpiredCombatResults.Clear();
        }
        /// <summary>
        /// Leaving history playback releases the suspended state. A world object not yet accepted
        /// is accepted now unless another timeline is active.
        /// </summary>
        private static void ObserveCombatDraw(WorldData world)
        {
            if (_combatHistory) { _combatHistory = false; ReleaseCombatPresentation(); }
            // A world object first seen at draw time is accepted unless it
            // belongs to a different timeline than the one already accepted.
            if (!ReferenceEquals(_acceptedPresentationWorld, world) &&
                (_combatWorldKey == null || _combatWorldKey == WorldKey(world)))
                AcceptCombatPresentation(world);
        }
        /// <summary>
        /// The first suspend releases state; later ones only keep the flag set.
        /// </summary>
        private static void SuspendCombatPresentation()
        {
            if (!_combatHistory) ReleaseCombatPresentation();
            _combatHistory = true;
        }
        /// <summary>
        /// Resets the clock, the battle tracking, the campaign arrows, the ownership cues and every
        /// effect layer together.
        /// </summary>
        internal static void ReleaseCombatPresentation()
        {
            _combatWorldKey = null;
            _combatDay = 0;
            _combatTime = 0f;
            _combatHistory = false;
            _acceptedPresentationWorld = null;
            KnownCombatBattles.Clear();
            CombatResults.Clear();
            ExpiredCombatResults.Clear();
            ReleaseCultivationCampaigns();
            ResetCultivationOutcomes();
            MapBreakthroughEffects.Clear();
            MapBreakthroughFailureEffects.Clear();
            MapSecretRealmEffects.Clear();
            MapDeathEffects.Clear();
            MapSpiritVeinDecayEffects.Clear();
            MapSectExtinctionEffects.Clear();
            MapRewardEffects.Clear();
        }
        /// <summary>
        /// Full opacity until the last .7 s of the report. Example: reported 2.8 s ago gives (3.2 −
        /// 2.8) / .7 ≈ .57, and 0 once nothing is recorded.
        /// </summary>
        internal static float BattleResultOpacity(int battleId)
        {
            float reportedAt;
            if (!CombatResults.TryGetValue(battleId, out reportedAt)) return 0f;
            return Mathf.Clamp01((BattleResultSeconds - (_combatTime - reportedAt)) / .7f);
        }
        internal static float BattleClashAmount(int battleId)
        {
            // Not every active battle swings at once. Its phase is derived
            // from the battle id, so repainting neither changes the answer
            // nor synchronizes every map marker.
            float phase = Mathf.Repeat(_combatTime / 1.15f + .28f + battleId * .173f, 1f);
            // Each 1.15-second cycle swings up and back from phase .12 to .82 (sine of 0..π) and
            // rests at 0 for the remaining 30%.
            float cycle = Mathf.Clamp01((phase - .12f) / .70f);
            return Mathf.Sin(cycle * Mathf.PI);
        }

        /// <summary>
        /// Kind and age in months of one province's most notable recent fact.
        /// </summary>
        private struct RecentFact { internal RecentKind kind; internal int age; }
        private enum RecentKind { Siege, Battle, Capture, Rebellion }
        /// <summary>
        /// Screen rectangle of a marker portrait or name label; the draw order ranks overlapping
        /// hits and round selects the circular test.
        /// </summary>
        private struct ArmyHit
        {
            internal Rect rect; internal int armyId;
            internal int drawOrder; internal bool label; internal bool round;
            internal int[] groupMembers;
        }
        private struct BattleHit { internal Rect rect; internal int battleId; }
        private struct TreasureHit { internal Rect rect; internal int treasureId; }
        /// <summary>
        /// Live declaration arrows, at most four after each accept, oldest first.
        /// </summary>
        private static readonly List<CampaignDeclaration> CampaignDeclarations = new List<CampaignDeclaration>();
        /// <summary>
        /// Shared contour buffers for DrawCampaignCurve; the capacity of 136 covers its largest
        /// arrow of 133 vertices.
        /// </summary>
        private static readonly List<Vector2> CampaignContour = new List<Vector2>(136);
        private static readonly List<float> CampaignStrokeWidths = new List<float>(136);
        private static readonly List<float> CampaignVertexOpacity = new List<float>(136);
        /// <summary>
        /// An arrow from the attacker toward a target province; bornAt is on the presentation
        /// clock.
        /// </summary>
        private sealed class CampaignDeclaration
        {
            internal int attackerId;
            internal int targetProvinceId;
            internal float bornAt;
        }
        /// <summary>
        /// One crowd's arrow: its war, side, target, ordering priority and traveling members.
        /// </summary>
        private sealed class CampaignDirection
        {
            internal WarCampaignData war;
            internal int sideId;
            internal int targetProvinceId;
            internal int priority;
            internal List<FieldArmyData> people;
        }
        /// <summary>
        /// Per-frame layout record of one army or cultivator. The anchor is map-local. layoutId is
        /// the army id and orders ties. The group fields are reset and filled by GroupCultivators.
        /// </summary>
        private sealed class ArmyMarker
        {
            public CountryData country; public ProvinceData province; public Vector2 anchor;
            public bool portraitInFlight;
            public ArmySymbolKind kind; public FieldArmyData army; public double strength;
            public int priority; public int layoutId;
            public bool selectedProvince; public bool selectedArmy; public CultivationBattleData battle;
            public List<int> groupMembers;              // Representative plus the gathered members' ids.
            public bool groupMixedCountries;            // Members belong to more than one sect.
            public bool groupSamePoint;                 // All members share the representative's point.
        }
        /// <summary>
        /// A running ownership cue: the province, its new owner, the start on the presentation
        /// clock, the owner color and the tooltip text.
        /// </summary>
        private sealed class OwnershipCue
        {
            internal int provinceId;
            internal int countryId;
            internal float startedAt;
            internal Color color;
            internal string description;
        }
        /// <summary>
        /// Icon scale for the current frame, set in Draw and read by the placement and arrow
        /// helpers.
        /// </summary>
        private static float _iconScale = 1f;
        private static readonly Color Ink = new Color32(29, 38, 43, 255);
        private static readonly Color Light = new Color32(250, 244, 221, 255);
        private static readonly Color Goal = new Color32(245, 207, 107, 255);
        private static readonly Color Hostile = new Color32(190, 69, 57, 255);
        private static readonly Color Friendly = new Color32(66, 210, 221, 255);
        private static readonly Color Recent = new Color32(245, 228, 170, 255);
        /// <summary>
        /// Hit lists rebuilt on each Repaint and answered against _hitWorldKey.
        /// </summary>
        private static readonly List<ArmyHit> ArmyHits = new List<ArmyHit>();
        private static readonly List<BattleHit> BattleHits = new List<BattleHit>();
        private static readonly List<TreasureHit> TreasureHits = new List<TreasureHit>();
        /// <summary>
        /// Province id to the owner at the last observation.
        /// </summary>
        private static readonly Dictionary<int, int> OwnershipSnapshot = new Dictionary<int, int>();
        private static readonly HashSet<int> OwnershipSeen = new HashSet<int>();
        private static readonly List<OwnershipCue> OwnershipCues = new List<OwnershipCue>();
        private static readonly List<int> OwnershipRemoved = new List<int>();
        /// <summary>
        /// Input and output of the region renderer, rebuilt only when the cue set changes.
        /// </summary>
        private static readonly Dictionary<int, int> OwnershipRegionOwners = new Dictionary<int, int>();
        private static readonly Dictionary<int, MapOwnershipRegionRenderer.Region> OwnershipRegions
            = new Dictionary<int, MapOwnershipRegionRenderer.Region>();
        private static readonly Dictionary<int, Vector2> ArmyDisplayAnchors = new Dictionary<int, Vector2>();
        /// <summary>
        /// Battle id to its active state when last accepted, used to detect the moment it ends.
        /// </summary>
        private static readonly Dictionary<int, bool> KnownCombatBattles = new Dictionary<int, bool>();
        /// <summary>
        /// Battle id to the presentation time its result was reported.
        /// </summary>
        private static readonly Dictionary<int, float> CombatResults = new Dictionary<int, float>();
        private static readonly List<int> ExpiredCombatResults = new List<int>();
        /// <summary>
        /// Day offset for each zero-based month index used by DayOrdinal; the extra leap day is
        /// added separately.
        /// </summary>
        private static readonly int[] DaysBeforeMonth =
            { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };
    }
}
