/*
 * Plays map cues for failed breakthroughs, recognised as Cultivation events whose text ends with a
 * fixed suffix. Accept places up to six cues and forwards each world to MapBreakthroughUnitMotion,
 * which Clear also resets; the Unit methods delegate to it. On every call Accept also rechecks
 * live cues and marks them fatal once their cultivator is known to have died. Draw projects
 * through MapBreakthroughEffects.ProjectPosition. DrawSample plays the success animation until
 * 1.35 s, then a rupture sequence, adding an injury mark only for non-fatal cues.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Deterministic, display-only breakthrough mishap. It consumes committed
    /// facts and local presentation time; it never feeds a result back into the
    /// simulation or the replay random stream. The first 1.35 seconds intentionally
    /// use exactly the success cue's samples.
    /// </summary>
    internal static class MapBreakthroughFailureEffects
    {
        /// <summary>
        /// One second longer than the success cue, leaving time for the injury mark to fade out
        /// between 3.6 and 4.6 s.
        /// </summary>
        internal const float Duration = 4.6f;
        internal const int MaximumActive = 6;
        /// <summary>
        /// Matches the age at which the success cue's burst begins, so the two cues look identical
        /// until here.
        /// </summary>
        const float RuptureAt = 1.35f;
        /// <summary>
        /// Exact ending required of the event text, compared ordinally.
        /// </summary>
        const string FailureSuffix = "突破失败，受伤闭关。";
        static readonly List<Cue> Cues = new List<Cue>();
        static readonly HashSet<string> Seen = new HashSet<string>();
        static string _world;
        static long _day;
        /// <summary>
        /// Clock value at the last Accept; a smaller clock counts as a rebase.
        /// </summary>
        static float _lastClock;
        static Texture2D _seal, _vortex, _mote, _brokenSeal, _escapeWisp,
            _fracture, _injuryMark;
        internal const float UnitShakeSeconds = 1.60f;

        sealed class Cue
        {
            internal string id;
            internal Vector2 position;
            internal float bornAt;
            internal int realm;
            /// <summary>
            /// Kept so later Accept calls can recheck this cultivator's death.
            /// </summary>
            internal int cultivatorId;
            // True only once a committed death/canonical defeat is known. It
            // suppresses the injury cross; it never stops the shared rupture.
            internal bool fatal;
        }

        internal static int ActiveCount
        {
            get { Prune(); return Cues.Count; }
        }

        internal static bool TexturesReady
        {
            get
            {
                Load();
                return _seal && _vortex && _mote && _brokenSeal && _escapeWisp &&
                    _fracture && _injuryMark;
            }
        }

        internal static void Clear()
        {
            _world = null; _day = 0; _lastClock = 0f;
            Cues.Clear(); Seen.Clear(); MapBreakthroughUnitMotion.Clear();
        }

        // The committed fact's fixed suffix is the only authority. Its
        // wording is fixed by the existing simulation; this deliberately does
        // not relax the exact resolution suffix.
        internal static bool IsConfirmedFailure(WorldEventData fact)
        {
            // A non-empty id is required because the id alone is the Seen key.
            return fact != null && fact.type == "Cultivation" &&
                fact.cultivatorId > 0 && !string.IsNullOrEmpty(fact.id) &&
                fact.text != null && fact.text.EndsWith(FailureSuffix, StringComparison.Ordinal);
        }

        internal static void Accept(WorldData world)
        {
            if (world == null || !world.isCultivation) { Clear(); return; }
            string world_id = world.worldId + ":" + world.seed;
            // The day is clamped to at least 1, matching the clamp applied to fact days below.
            long game_day = world.elapsedMonths * 32L + Mathf.Max(1, world.day);
            float clock = MapMilitaryOverlay.CombatPresentationTime;
            long previous_day = _day;
            bool rebased = _world != world_id || game_day < _day || clock < _lastClock;
            if (rebased) Clear();
            _world = world_id; _day = game_day; _lastClock = clock;
            Prune();
            MapBreakthroughUnitMotion.Accept(world);
            if (world.events == null) return;
            foreach (WorldEventData fact in world.events)
            {
                if (!IsConfirmedFailure(fact) || !Seen.Add(fact.id)) continue;
                // Fact days are flattened from elapsedMonth minus one, e.g. month 5, day 3 gives
                // 131.
                long fact_day = Mathf.Max(0, fact.elapsedMonth - 1) * 32L +
                    Mathf.Max(1, fact.day);
                // Only facts dated from one day before the previous Accept up to the current day
                // are shown; rebased calls only mark facts as seen.
                if (rebased || fact_day < previous_day - 1 || fact_day > game_day) continue;
                FieldArmyData person = world.armies == null ? null :
                    Array.Find(world.armies, p => p != null && p.id == fact.cultivatorId);
                // The deceased list is searched too, so a cultivator killed by the failure can
                // still supply a position and realm.
                if (person == null && world.deceased != null)
                    person = Array.Find(world.deceased, p => p != null && p.id == fact.cultivatorId);
                ProvinceData province = world.provinces == null ? null :
                    Array.Find(world.provinces, p => p != null && p.id == fact.provinceId);
                // Unlike the success cue, there is no cell-0 fallback: without a mapped person or
                // a province the fact is dropped.
                if ((person == null || !person.hasMapPosition) && province == null) continue;
                Vector2 position = person != null && person.hasMapPosition
                    ? new Vector2(person.mapX, person.mapY)
                    : MapWorldGeometry.Center(world, province.capitalCell);
                if (float.IsNaN(position.x) || float.IsInfinity(position.x) ||
                    float.IsNaN(position.y) || float.IsInfinity(position.y)) continue;
                // Same six-cue cap with oldest-first eviction as the success cue.
                if (Cues.Count >= MaximumActive) Cues.RemoveAt(0);
                // A cue starts fatal if the person is dead or has no health, or if a matching
                // death fact exists.
                Cues.Add(new Cue {
                    id = fact.id, position = position, bornAt = clock,
                    cultivatorId = fact.cultivatorId,
                    realm = person == null ? 1 : person.realm,
                    fatal = person != null && (person.isDead || person.health <= 0f) ||
                        HasFatalFact(world, fact) });
            }
            // Same Seen trimming as the success cue, limited to confirmed-failure ids.
            if (Seen.Count > 1024) {
                HashSet<string> origins = new HashSet<string>();
                foreach (WorldEventData fact in world.events) if (IsConfirmedFailure(fact)) origins.Add(fact.id);
                foreach (Cue live in Cues) origins.Add(live.id);
                Seen.IntersectWith(origins);
            }
            // Fatal is only ever set, never cleared. It flips once the originating fact gains a
            // death fact, or the cultivator appears dead in the deceased list or dead or without
            // health in the armies.
            foreach (Cue cue in Cues) {
                if (cue.fatal) continue;
                WorldEventData origin = Array.Find(world.events, e => e != null && e.id == cue.id);
                if (origin != null && HasFatalFact(world, origin)) { cue.fatal = true; continue; }
                if ((world.deceased != null && Array.Exists(world.deceased, p => p != null && p.id == cue.cultivatorId && p.isDead)) ||
                    (world.armies != null && Array.Exists(world.armies, p => p != null && p.id == cue.cultivatorId && (p.isDead || p.health <= 0f))))
                    cue.fatal = true;
            }
        }

        // A failure may be accompanied by a committed death fact on the same
        // day; it only changes the displayed verdict.
        static bool HasFatalFact(WorldData world, WorldEventData failure)
        {
            // Matches a Death event for the same cultivator on the same month and day whose text
            // contains a fixed marker.
            return world.events != null && Array.Exists(world.events, e => e != null && e.type == "Death" && e.cultivatorId == failure.cultivatorId && e.elapsedMonth == failure.elapsedMonth && e.day == failure.day && e.text != null && e.text.Contains("突破反噬"));
        }

        static void Prune()
        {
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // Cues born after the current clock are also removed, which covers a clock that moved
            // backwards.
            Cues.RemoveAll(c => now < c.bornAt || now - c.bornAt >= Duration);
        }

        static void Load()
        {
            if (!_seal) _seal = Resources.Load<Texture2D>("MapEffects/Breakthrough/seal");
            if (!_vortex) _vortex = Resources.Load<Texture2D>("MapEffects/Breakthrough/vortex");
            if (!_mote) _mote = Resources.Load<Texture2D>("MapEffects/Breakthrough/mote");
            if (!_brokenSeal) _brokenSeal = Resources.Load<Texture2D>("MapEffects/BreakthroughFailure/broken_seal");
            if (!_escapeWisp) _escapeWisp = Resources.Load<Texture2D>("MapEffects/BreakthroughFailure/escape_wisp");
            if (!_fracture) _fracture = Resources.Load<Texture2D>("MapEffects/BreakthroughFailure/fracture");
            if (!_injuryMark) _injuryMark = Resources.Load<Texture2D>("MapEffects/BreakthroughFailure/injury_mark");
        }

        // Same affine map-pixel projection as success.
        internal static void Draw(WorldData world, Rect map, Func<int, Vector2> project, float zoom)
        {
            // Same gating as the success Draw, with a wider 180 px margin for the outward wisps
            // and fractures.
            if (Event.current.type != EventType.Repaint || !MapVisualRenderer.IsCultivationAtlas || world == null || _world != world.worldId + ":" + world.seed || !TexturesReady) return;
            Prune();
            foreach (Cue cue in Cues) {
                Vector2 local = MapBreakthroughEffects.ProjectPosition(world, cue.position, project) - map.position;
                if (float.IsNaN(local.x) || float.IsInfinity(local.x) || float.IsNaN(local.y) || float.IsInfinity(local.y) || local.x < -180 || local.y < -180 || local.x > map.width + 180 || local.y > map.height + 180) continue;
                DrawSample(local, MapMilitaryOverlay.CombatPresentationTime - cue.bornAt, Mathf.Clamp(Mathf.Sqrt(zoom), 1f, 1.7f), cue.realm, cue.fatal);
            }
        }

        internal static bool HasActiveUnit(WorldData world, int cultivatorId)
        {
            // The unit helpers only forward to MapBreakthroughUnitMotion.
            return MapBreakthroughUnitMotion.HasActiveUnit(world, cultivatorId);
        }

        internal static Rect UnitDrawRect(WorldData world, FieldArmyData person,
            Rect bounds, float zoom)
        {
            return MapBreakthroughUnitMotion.UnitDrawRect(world, person, bounds, zoom);
        }

        internal static Vector2 UnitOffset(WorldData world, int cultivatorId, float zoom)
        {
            return MapBreakthroughUnitMotion.UnitOffset(world, cultivatorId, zoom);
        }

        internal static Vector2 SampleUnitOffset(float age, float scale = 1f)
        {
            return MapBreakthroughUnitMotion.SampleUnitOffset(age, scale);
        }

        internal static void DrawSample(Vector2 center, float age, float scale = 1f, int realm = 2, bool fatal = false)
        {
            if (age < 0f || age >= Duration || !TexturesReady) return;
            // This is the existing success cue exactly; the fork begins only at
            // the rupture clock.
            if (age < RuptureAt) { MapBreakthroughEffects.DrawSample(center, age, scale, realm); return; }
            // All later timing is measured from the rupture, so post 0 is age 1.35.
            float post = age - RuptureAt;
            float realm_scale = 1f + Mathf.Clamp(realm - 1, 0, 2) * 0.12f;
            float size = 128f * scale * realm_scale;
            Vector2 mark_center = center + new Vector2(0f, 9f * scale);
            // rupture goes from 0 to 1 within 0.28 s; field spreads over 1.45 s.
            float rupture = Mathf.Clamp01(post / 0.28f), field = Mathf.Clamp01(post / 1.45f);
            // field_fade holds at 1 until post 0.45 and reaches 0 at post 1.55, which is age 2.9.
            float field_fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((post - 0.45f) / 1.1f));
            // The intact seal and a dimmed vortex fade out as the rupture completes; e.g. at post
            // 0.14 the seal alpha is 0.31.
            float seal_alpha = (1f - rupture) * 0.62f;
            Layer(_seal, mark_center, new Vector2(size, size * 0.64f), 0f, seal_alpha, new Color(.80f, .70f, .60f));
            Layer(_vortex, center, Vector2.one * size * (0.74f + field * 0.15f), -age * 42f, seal_alpha * 0.32f, new Color(.67f, .74f, .74f));
            // Brief horizontal shake that dies out as the rupture completes.
            float shake = Mathf.Sin(post * 65f) * (1f - rupture) * 2f * scale;
            // The broken seal grows by up to 34% and turns at -8 degrees per second.
            Layer(_brokenSeal, mark_center + new Vector2(shake, 0), new Vector2(size * (1f + field * .34f), size * .66f * (1f + field * .34f)), -post * 8f, field_fade * .91f, Color.white);
            // Eleven wisps fly outward from 0.12 to 0.78·size, with start delays of 0, 0.045 or
            // 0.09 s and spans of 1.35 or 1.53 s.
            for (int i = 0; i < 11; i++) {
                float delay = (i % 3) * .045f, life = Mathf.Clamp01((post - delay) / (RuptureAt + (i % 2) * .18f));
                float angle = i * 2.399963f + .24f; Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * .67f);
                Vector2 wisp = center + direction * size * (.12f + life * .66f);
                float visible = Mathf.Sin(life * Mathf.PI) * (1f - life * .3f);
                Layer(_escapeWisp, wisp, new Vector2(18, 48) * scale * (1f - life * .24f), angle * Mathf.Rad2Deg + 90f, visible * .72f, Color.white);
            }
            // Seven evenly spaced fragments drift from 0.30 to 0.76·size, shrink from 16 to 10 px
            // and spin in alternating directions.
            for (int i = 0; i < 7; i++) {
                float life = Mathf.Clamp01(post / (1.15f + (i % 3) * .17f)), angle = i * Mathf.PI * 2f / 7f + .31f;
                Vector2 fracture_center = mark_center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * .55f) * size * (.30f + life * .46f);
                Layer(_fracture, fracture_center, Vector2.one * (16f - life * 6f) * scale, i * 37f + post * (i % 2 == 0 ? 90f : -80f), (1f - life) * 0.90f, Color.white);
            }
            // Only a surviving cultivator receives the injury mark.
            if (!fatal) {
                // The mark fades in between post 0.55 and 1.1, fades out between age 3.6 and 4.6,
                // and flickers between 0.78 and 0.96.
                float mark_in = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((post - 0.55f) / 0.55f));
                float mark_fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 3.6f) / 1f));
                float flicker = 0.87f + 0.09f * Mathf.Sin(post * 5f);
                Layer(_injuryMark, mark_center + new Vector2(0, 5 * scale), new Vector2(62, 43) * scale, 0f, mark_in * mark_fade * flicker, Color.white);
            }
        }

        static void Layer(Texture2D texture, Vector2 center, Vector2 size, float angle, float alpha, Color tint)
        {
            // Same save-and-restore layer drawing as the success cue.
            if (alpha <= .001f) return;
            Matrix4x4 matrix = GUI.matrix; Color colour = GUI.color;
            try { GUI.color = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(alpha));
                GUIUtility.RotateAroundPivot(angle, center);
                GUI.DrawTexture(new Rect(center - size * .5f, size), texture, ScaleMode.StretchToFill, true); }
            finally { GUI.matrix = matrix; GUI.color = colour; }
        }
    }
}
