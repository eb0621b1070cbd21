/*
 * Turns death events and newly dead people from each accepted world snapshot into short animated
 * cues drawn over the cultivation map. Accept compares the snapshot with state kept from the
 * previous call (seen death events, people already known dead, and last living positions) so each
 * person yields at most one cue. Queue stores a cue at the dead person's map position, or at their
 * last living position, and keeps only the newest six. Prune drops cues whose age on the combat
 * presentation clock has reached Duration, and clears everything if that clock runs backwards.
 * Draw projects each live cue and renders it through DrawSample and Layer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapDeathEffects
    {
        /// <summary>
        /// Seconds of presentation time that a cue lives; Prune removes cues at this age and
        /// DrawSample draws nothing from this age on.
        /// </summary>
        internal const float Duration = 3.8f;
        internal const int MaximumCues = 6;

        /// <summary>
        /// One queued death animation; appearance holds only the id, species and realm needed to
        /// pick the portrait texture and size.
        /// </summary>
        private sealed class Cue
        {
            internal int personId;
            internal Vector2 position;
            internal float bornAt;
            internal Color ink;
            internal FieldArmyData appearance;
        }
        /// <summary>
        /// Snapshot of a living person from the previous Accept, used as a fallback when the dead
        /// person has no usable position of their own.
        /// </summary>
        private sealed class LastPerson { internal Vector2 position; internal Color ink; internal string species; internal int realm; }
        private static readonly List<Cue> Cues = new List<Cue>();
        /// <summary>
        /// Keys from EventKey for death events already handled, so an event repeated in later
        /// snapshots never queues twice.
        /// </summary>
        private static readonly HashSet<string> SeenEvents = new HashSet<string>();
        /// <summary>
        /// Ids already given a cue or deliberately silenced; Queue refuses any id in here.
        /// </summary>
        private static readonly HashSet<int> KnownDead = new HashSet<int>();
        /// <summary>
        /// Ids alive in the previous snapshot; a newly deceased person gets a cue without a death
        /// event only if listed here.
        /// </summary>
        private static readonly HashSet<int> PreviousLiving = new HashSet<int>();
        private static readonly Dictionary<int, LastPerson> LastLiving = new Dictionary<int, LastPerson>();
        private static string _world;
        /// <summary>
        /// Last accepted snapshot clock, in the month*32+day units Accept computes.
        /// </summary>
        private static long _day;
        /// <summary>
        /// Last combat presentation time seen; a smaller value later means that clock was reset.
        /// </summary>
        private static float _observedClock;
        private static Texture2D _halo, _veil, _ember, _ash;

        /// <summary>
        /// Prunes first so expired cues are never counted.
        /// </summary>
        internal static int ActiveCount { get { Prune(); return Cues.Count; } }
        /// <summary>
        /// Uses Unity's object truth test, so a destroyed texture counts as missing and Load tries
        /// again.
        /// </summary>
        internal static bool TexturesReady { get { Load(); return _halo && _veil && _ember && _ash; } }

        internal static void Clear()
        {
            _world = null; _day = 0; _observedClock = 0f;
            Cues.Clear(); SeenEvents.Clear(); KnownDead.Clear(); PreviousLiving.Clear(); LastLiving.Clear();
        }

        /// <summary>
        /// Must run on each new snapshot before Draw; Draw skips any world whose id and seed differ
        /// from the last accepted one.
        /// </summary>
        internal static void Accept(WorldData world)
        {
            if (world == null || !world.isCultivation) { Clear(); return; }
            float now = MapMilitaryOverlay.CombatPresentationTime;
            string id = world.worldId + ":" + world.seed;
            // Example: elapsedMonths 4 and day 10 give (4+1)*32+10 = 170.
            long clock = (world.elapsedMonths + 1L) * 32L + world.day;
            long previousDay = _day;
            // A different world, a clock moving backwards or a reset presentation clock all mean
            // the snapshot is not a continuation, so nothing from it is animated.
            bool replace = _world != id || clock < _day || now + 0.0001f < _observedClock;
            if (replace) Clear();
            _world = id; _day = clock; _observedClock = now;
            Prune();

            Dictionary<int, FieldArmyData> dead = new Dictionary<int, FieldArmyData>();
            // Later duplicates of an id overwrite earlier ones; null entries are skipped.
            if (world.deceased != null) foreach (FieldArmyData person in world.deceased) if (person != null) dead[person.id] = person;
            if (world.events != null) foreach (WorldEventData fact in world.events)
            {
                if (fact == null || fact.type != "Death") continue;
                string key = EventKey(fact);
                // The key is recorded before the window test, so an event skipped here is not
                // considered again.
                if (!SeenEvents.Add(key)) continue;
                // Events are stamped with the month already counted from 1, as the clock's +1 is,
                // so a death on the day just processed sits one below the clock value; the window
                // below only admits events near the last accepted day.
                long factDay = fact.elapsedMonth * 32L + fact.day;
                // Example: previousDay 169 and clock 170 admit factDay 168 to 170; older deaths
                // are treated as history and snapshots after a replace animate nothing.
                if (replace || factDay < previousDay - 1L || factDay > clock) continue;
                FieldArmyData person;
                dead.TryGetValue(fact.cultivatorId, out person);
                // Falls back to the living army list when the person is not yet among the
                // deceased.
                if (person == null && world.armies != null) person = Array.Find(world.armies, p => p != null && p.id == fact.cultivatorId);
                Queue(world, fact.cultivatorId, person, now);
            }
            foreach (KeyValuePair<int, FieldArmyData> pair in dead)
            {
                if (!KnownDead.Contains(pair.Key))
                {
                    // Catches deaths without a matching event; on a replace every deceased id is
                    // only marked known, never animated.
                    if (!replace && PreviousLiving.Contains(pair.Key)) Queue(world, pair.Key, pair.Value, now);
                    KnownDead.Add(pair.Key);
                }
            }
            if (replace && world.events != null)
                foreach (WorldEventData fact in world.events) if (fact != null && fact.type == "Death") KnownDead.Add(fact.cultivatorId);

            // Rebuilt only after queueing, so Queue above still reads positions from the previous
            // snapshot.
            LastLiving.Clear(); PreviousLiving.Clear();
            if (world.armies != null) foreach (FieldArmyData person in world.armies)
            {
                // Dead or already known-dead people are left out so they can never be queued
                // through PreviousLiving.
                if (person == null || person.isDead || KnownDead.Contains(person.id)) continue;
                PreviousLiving.Add(person.id);
                Vector2 position;
                if (Position(world, person, out position)) LastLiving[person.id] = new LastPerson
                {
                    position = position, ink = Ink(world, person.countryId), species = person.species, realm = person.realm
                };
            }
            // Keeps the set bounded by dropping keys whose events no longer appear in the current
            // snapshot.
            if (SeenEvents.Count > 2048)
            {
                HashSet<string> current = new HashSet<string>();
                if (world.events != null) foreach (WorldEventData fact in world.events) if (fact != null && fact.type == "Death") current.Add(EventKey(fact));
                SeenEvents.IntersectWith(current);
            }
        }

        private static string EventKey(WorldEventData fact)
        {
            // Without an id, month, day, person and text together identify the event.
            if (!string.IsNullOrEmpty(fact.id)) return fact.id;
            return fact.elapsedMonth + ":" + fact.day + ":" + fact.cultivatorId + ":" + fact.text;
        }

        private static void Queue(WorldData world, int id, FieldArmyData person, float now)
        {
            // The id is marked known before the position checks, so a person with no position
            // anywhere is silenced for good rather than retried.
            if (id <= 0 || !KnownDead.Add(id)) return;
            Vector2 position; Color ink; string species; int realm;
            if (Position(world, person, out position))
            {
                ink = Ink(world, person.countryId); species = person.species; realm = person.realm;
            }
            else
            {
                LastPerson last;
                if (!LastLiving.TryGetValue(id, out last)) return;
                // Species and realm still come from the dead record when one exists; only position
                // and ink come from the last living snapshot.
                position = last.position; ink = last.ink; species = person == null ? last.species : person.species;
                realm = person == null ? last.realm : person.realm;
            }
            // At MaximumCues the oldest cue, always at index 0 since cues are appended, gives way.
            if (Cues.Count >= MaximumCues) Cues.RemoveAt(0);
            Cues.Add(new Cue
            {
                personId = id, position = position, bornAt = now, ink = ink,
                appearance = new FieldArmyData { id = id, species = species, realm = realm }
            });
        }

        private static bool Position(WorldData world, FieldArmyData person, out Vector2 position)
        {
            position = Vector2.zero;
            if (person == null || !person.hasMapPosition || double.IsNaN(person.mapX) || double.IsInfinity(person.mapX)
                || double.IsNaN(person.mapY) || double.IsInfinity(person.mapY)) return false;
            // Accepts only coordinates inside [0, width) by [0, height).
            if (person.mapX < 0d || person.mapY < 0d || person.mapX >= world.width || person.mapY >= world.height) return false;
            position = new Vector2(person.mapX, person.mapY); return true;
        }

        private static Color Ink(WorldData world, int countryId)
        {
            CountryData country = world.countries == null ? null : Array.Find(world.countries, c => c != null && c.id == countryId);
            // People with no matching country get a fixed slate tint.
            return country == null ? new Color(0.29f, 0.35f, 0.37f) : MapArmySymbols.CountryInk(country.color);
        }

        private static void Prune()
        {
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // A presentation clock that went backwards means a reset, so all tracking is dropped,
            // not just cues.
            if (now + 0.0001f < _observedClock) { Clear(); return; }
            _observedClock = now;
            Cues.RemoveAll(c => now - c.bornAt >= Duration);
        }

        private static void Load()
        {
            // Each texture loads lazily and is retried while missing.
            if (!_halo) _halo = Resources.Load<Texture2D>("MapEffects/Death/waning_halo");
            if (!_veil) _veil = Resources.Load<Texture2D>("MapEffects/Death/inward_veil");
            if (!_ember) _ember = Resources.Load<Texture2D>("MapEffects/Death/ember");
            if (!_ash) _ash = Resources.Load<Texture2D>("MapEffects/Death/ash");
        }

        internal static void Draw(WorldData world, Rect map, Func<int, Vector2> project, float zoom)
        {
            // Only draws during the Repaint pass, so layout passes and other events cost nothing.
            if (Event.current == null || Event.current.type != EventType.Repaint || !MapVisualRenderer.IsCultivationAtlas
                || world == null || _world != world.worldId + ":" + world.seed) return;
            Prune();
            if (Cues.Count == 0 || !TexturesReady) return;
            foreach (Cue cue in Cues)
            {
                Vector2 position = MapBreakthroughEffects.ProjectPosition(world, cue.position, project) - map.position;
                float side = MapCultivatorPortraits.UnitSize(cue.appearance, false, zoom);
                // Cues more than two unit sizes outside the map rect are culled; non-finite
                // projections are skipped too.
                if (!Finite(position.x) || !Finite(position.y) || position.x < -side * 2f || position.y < -side * 2f
                    || position.x > map.width + side * 2f || position.y > map.height + side * 2f) continue;
                DrawSample(position, MapMilitaryOverlay.CombatPresentationTime - cue.bornAt, side,
                    MapCultivatorPortraits.Texture(cue.appearance), cue.ink);
            }
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        internal static void DrawSample(Vector2 center, float age, float side, Texture2D silhouette, Color affiliation)
        {
            if (age < 0f || age >= Duration || !TexturesReady || !silhouette) return;
            // release eases 0 to 1 between ages 0.42 and 1.82; at age 1.12 it is 0.5, so memory
            // sits 40% of the way from center up to rise.
            float release = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.42f) / 1.4f));
            float flare = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.65f));
            Vector2 rise = center + Vector2.up * side * 0.36f;
            Vector2 memory = Vector2.Lerp(center, rise, release * 0.8f);
            // The silhouette body fades out between ages 0.7 and 1.88.
            float body = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.7f) / 1.18f));
            // pulse peaks near age 0.95 and is cut further as release grows.
            float pulse = Mathf.Sin(Mathf.Clamp01(age / 1.9f) * Mathf.PI) * (1f - release);
            float haloScale = Mathf.Lerp(1.65f, 0.23f, release);
            Layer(_halo, memory, new Vector2(side*haloScale, side*haloScale*1.3f), 0f, pulse*0.7f, Color.white);
            Layer(_veil, memory, Vector2.one*side*Mathf.Lerp(1.8f,0.12f,release), age*17f, pulse*0.72f,
                new Color(.76f,.82f,.82f));
            Color ghost = Color.Lerp(affiliation, new Color(.26f,.32f,.36f), flare);
            // Two faint silhouette echoes, one each side, converge toward the middle as release
            // approaches 1.
            for (int side2 = -1; side2 <= 1; side2 += 2)
            {
                Vector2 offset = new Vector2(side2*side*.1f*(1f-release), -side*.015f);
                Vector2 echoSize = Vector2.one*side*Mathf.Lerp(1.13f,.36f,release);
                Layer(silhouette, memory+offset, echoSize, 0f, pulse*.26f, new Color(.33f,.46f,.47f));
            }
            Vector2 size = new Vector2(side*Mathf.Lerp(1f,.12f,release), side*Mathf.Lerp(1f,.4f,release));
            // The main silhouette narrows more than it shortens while rising, and turns from the
            // country ink to slate over the first 0.65 seconds.
            if (body > .001f) CultivationAtlasSymbols.Draw(new Rect(memory-size*.5f,size),silhouette,ghost,false,body);
            // Seven ash flakes start 0.045 seconds apart; each drifts from its scattered spot
            // toward rise over 1.45 seconds, its spread shrinking with the square of the remaining
            // distance.
            for (int side2 = 0; side2 < 7; side2++)
            {
                float fall=Mathf.Clamp01((age-.36f-side2*.045f)/1.45f);
                float angle=side2*2.399963f;
                float spread=side*.82f*(1f-fall)*(1f-fall);
                Vector2 p=Vector2.Lerp(center,rise,fall)+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle)*.74f)*spread;
                Layer(_ash,p,new Vector2(side*.16f,side*.29f)*(1f-fall*.5f),angle*Mathf.Rad2Deg+fall*30f,
                    Mathf.Sin(fall*Mathf.PI)*.65f,Color.white);
            }
            // The ember fades in between ages 1.4 and 1.88 and out between 2.55 and 3.8, reaching
            // zero just as the cue expires.
            float ember=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((age-1.4f)/.48f))*
                (1f-Mathf.SmoothStep(0f,1f,Mathf.Clamp01((age-2.55f)/1.25f)));
            float grow=Mathf.Lerp(.36f,.21f,Mathf.Clamp01((age-1.65f)/2.15f));
            Layer(_ember,rise,new Vector2(side*grow,side*grow*1.3f),0f,ember*.98f,Color.white);
        }

        private static void Layer(Texture2D texture, Vector2 center, Vector2 size, float angle, float alpha, Color tint)
        {
            // Nearly invisible layers are skipped entirely.
            if (alpha <= .001f) return;
            // GUI matrix and color are global state; the finally block restores them even if
            // drawing throws, so later GUI code is unaffected by the rotation or tint.
            Matrix4x4 old = GUI.matrix; Color color = GUI.color;
            try
            {
                GUI.color = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(alpha));
                GUIUtility.RotateAroundPivot(angle, center);
                GUI.DrawTexture(new Rect(center - size*.5f, size), texture, ScaleMode.StretchToFill, true);
            }
            finally { GUI.matrix = old; GUI.color = color; }
        }
    }
}
