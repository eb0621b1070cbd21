/*
 * Keeps a short list of map cues for breakthrough events and draws them as layered, animated
 * textures over the cultivation atlas. Accept is fed each world snapshot. It resets state when the
 * world identity changes or the day counter goes backwards, then turns each new Breakthrough event
 * into a cue placed at the cultivator or at a province capital. Draw prunes expired cues, maps
 * each stored position to screen space through ProjectPosition and renders it with DrawSample. A
 * cue's age is measured on the shared MapMilitaryOverlay presentation clock.
 * MapBreakthroughFailureEffects reuses ProjectPosition and DrawSample.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Deterministic, presentation-only breakthrough cue.
    /// The helper keeps one bounded cue per accepted breakthrough fact and
    /// both owners use this one clock and playback path.
    /// </summary>
    internal static class MapBreakthroughEffects
    {
        /// <summary>
        /// Lifetime in presentation seconds: Prune drops a cue once its age reaches this, and
        /// DrawSample draws nothing at or past it.
        /// </summary>
        internal const float Duration = 3.6f;
        static readonly List<Cue> Cues = new List<Cue>();
        /// <summary>
        /// Keys of every breakthrough fact already considered, whether or not it produced a cue, so
        /// a fact that stays in the event list is not queued again.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>();
        /// <summary>
        /// World identity "worldId:seed" and flattened day from the last Accept; Draw also compares
        /// the identity before drawing anything.
        /// </summary>
        static string _world;
        static long _day;
        static Texture2D _seal, _vortex, _burst, _mote;

        sealed class Cue
        {
            internal string id;
            internal Vector2 position;
            /// <summary>
            /// Presentation-clock value at creation; the cue's age is the current clock minus this.
            /// </summary>
            internal float bornAt;
            /// <summary>
            /// Cultivator realm, or 1 when only the province was found; DrawSample enlarges higher
            /// realms.
            /// </summary>
            internal int realm;
        }

        internal static int ActiveCount
        {
            get { Prune(); return Cues.Count; }
        }

        internal static bool TexturesReady
        {
            get
            {
                // Loading is retried on each query until all four textures exist, because Unity's
                // object truth test treats missing or destroyed textures as false.
                Load();
                return _seal && _vortex && _burst && _mote;
            }
        }

        internal static void Clear()
        {
            // With no world identity, Draw returns early until the next Accept sets one.
            _world = null;
            _day = 0;
            Cues.Clear();
            Seen.Clear();
        }

        internal static void Accept(WorldData world)
        {
            if (world == null || !world.isCultivation)
            {
                Clear();
                return;
            }
            string world_id = world.worldId + ":" + world.seed;
            // Days are flattened at 32 per month, e.g. month 3, day 5 gives 101; the value is only
            // compared for ordering.
            long game_day = world.elapsedMonths * 32L + world.day;
            // On a rebase, facts in this call are only recorded in Seen and never shown, so a
            // loaded or rewound world does not replay its existing breakthroughs.
            bool rebased = _world != world_id || game_day < _day;
            if (rebased) Clear();
            _world = world_id;
            _day = game_day;
            Prune();
            if (world.events == null) return;
            foreach (WorldEventData fact in world.events)
            {
                if (fact == null || fact.type != "Breakthrough") continue;
                // Facts without an id get a composite key of month, day, cultivator and text.
                string cue_id = string.IsNullOrEmpty(fact.id)
                    ? fact.elapsedMonth + ":" + fact.day + ":" + fact.cultivatorId + ":" + fact.text
                    : fact.id;
                // Seen.Add runs first so a skipped fact is still marked; facts older than the
                // previous month are ignored, e.g. at month 10 only months 9 and later play.
                if (!Seen.Add(cue_id) || rebased || fact.elapsedMonth < world.elapsedMonths - 1) continue;
                FieldArmyData person = world.armies == null ? null : Array.Find(world.armies, p => p != null && p.id == fact.cultivatorId);
                ProvinceData province = world.provinces == null ? null : Array.Find(world.provinces, p => p != null && p.id == fact.provinceId);
                // A fact matching neither an army entry nor a province is dropped, though it stays
                // in Seen.
                if (person == null && province == null) continue;
                // The cultivator's own map point is preferred; otherwise the province capital, or
                // cell 0 if the province is missing too.
                Vector2 position = person != null && person.hasMapPosition
                    ? new Vector2(person.mapX, person.mapY)
                    : MapWorldGeometry.Center(world, province == null ? 0 : province.capitalCell);
                // At most six cues are live; the oldest is evicted first.
                if (Cues.Count >= 6) Cues.RemoveAt(0);
                // Each source fact is exposed once; its reappearance cannot
                // queue a duplicate cue.
                Cues.Add(new Cue { id = cue_id, position = position, realm = person == null ? 1 : person.realm, bornAt = MapMilitaryOverlay.CombatPresentationTime });
            }
            // Past 1024 keys, Seen is cut down to the ids still in the event list plus the ids of
            // live cues.
            if (Seen.Count > 1024)
            {
                HashSet<string> origins = new HashSet<string>();
                foreach (WorldEventData fact in world.events)
                    if (fact != null && fact.type == "Breakthrough" && !string.IsNullOrEmpty(fact.id)) origins.Add(fact.id);
                foreach (Cue live in Cues) origins.Add(live.id);
                Seen.IntersectWith(origins);
            }
        }

        static void Prune()
        {
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // Age is measured against the shared clock, so cues expire even when Accept is not
            // being called.
            Cues.RemoveAll(c => now - c.bornAt >= Duration);
        }

        static void Load()
        {
            if (!_seal) _seal = Resources.Load<Texture2D>("MapEffects/Breakthrough/seal");
            if (!_vortex) _vortex = Resources.Load<Texture2D>("MapEffects/Breakthrough/vortex");
            if (!_burst) _burst = Resources.Load<Texture2D>("MapEffects/Breakthrough/burst");
            if (!_mote) _mote = Resources.Load<Texture2D>("MapEffects/Breakthrough/mote");
        }

        /// <summary>Draws every live cue over the cultivation atlas. Alpha-blended
        /// layers give the frost, vortex and radial burst without destroying the
        /// atlas terrain.</summary>
        internal static void Draw(WorldData world, Rect map, Func<int, Vector2> project, float zoom)
        {
            // Draws only during Repaint, on the cultivation atlas, for the world last accepted,
            // and only once all textures are loaded.
            if (Event.current.type != EventType.Repaint || !MapVisualRenderer.IsCultivationAtlas || world == null || _world != world.worldId + ":" + world.seed || !TexturesReady)
                return;
            Prune();
            foreach (Cue cue in Cues)
            {
                Vector2 local = ProjectPosition(world, cue.position, project) - map.position;
                // Skips non-finite projections and cues far outside the map; the margins are 140
                // px, or 160 px on the left side, so partly visible effects still draw.
                if (float.IsNaN(local.x) || float.IsInfinity(local.x) || float.IsNaN(local.y) || float.IsInfinity(local.y) || local.x < -140 || local.y < -160 || local.x > map.width + 140 || local.y > map.height + 140) continue;
                // Scale is the square root of zoom clamped to 1–1.7, e.g. zoom 2 gives about 1.41
                // and zoom 4 is capped at 1.7.
                DrawSample(local, MapMilitaryOverlay.CombatPresentationTime - cue.bornAt, Mathf.Clamp(Mathf.Sqrt(zoom), 1f, 1.7f), cue.realm);
            }
        }

        /// <summary>Apply the same affine map-pixel projection as the cached
        /// atlas and field army.</summary>
        internal static Vector2 ProjectPosition(WorldData world, Vector2 position, Func<int, Vector2> project)
        {
            // Cell 0, the last cell of row 0 and the first cell of the last row, e.g. 0, 9 and 40
            // for a 10×5 map, anchor an affine frame.
            int max_x = Mathf.Max(0, world.width - 1);
            int max_y = Mathf.Max(0, (world.height - 1) * world.width);
            Vector2 origin = MapWorldGeometry.Center(world, 0);
            Vector2 basis_x = MapWorldGeometry.Center(world, max_x) - origin;
            Vector2 basis_y = MapWorldGeometry.Center(world, max_y) - origin;
            Vector2 relative = position - origin;
            float determinant = basis_x.x * basis_y.y - basis_x.y * basis_y.x;
            // A degenerate frame, where the two axes are parallel or zero, falls back to the
            // projection of cell 0.
            if (Mathf.Abs(determinant) < 0.00001f) return project(0);
            float x_amount = (relative.x * basis_y.y - relative.y * basis_y.x) / determinant;
            float y_amount = (basis_x.x * relative.y - basis_x.y * relative.x) / determinant;
            Vector2 image = project(0);
            return image + (project(max_x) - image) * x_amount + (project(max_y) - image) * y_amount;
        }

        /// <summary>
        /// Timeline: the seal fades in over 0.6 s; the vortex and motes fade out from 1.4 to 1.85
        /// s; the rupture runs from 1.35 to 2.15 s; everything fades out from 2.55 to 3.6 s.
        /// </summary>
        internal static void DrawSample(Vector2 center, float age, float scale = 1f, int realm = 2)
        {
            if (age < 0f || age >= Duration || !TexturesReady) return;
            // fade is 1 until age 2.55 and reaches 0 at 3.6, matching Duration.
            float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 2.55f) / 1.05f));
            float frost_in = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.6f));
            float rupture = Mathf.Clamp01((age - 1.35f) / 0.8f);
            // Realm 1 or lower gives 1, realm 2 gives 1.12, and realm 3 or higher gives 1.24.
            float realm_scale = 1f + Mathf.Clamp(realm - 1, 0, 2) * 0.12f;
            float size = 128f * scale * realm_scale;
            Vector2 mark_center = center + new Vector2(0f, 9f * scale);
            float frost_size = (0.72f + 0.28f * frost_in) * (1f + 0.2f * rupture);
            Layer(_seal, mark_center, new Vector2(size * frost_size, size * 0.64f * frost_size), 0f, 0.84f * frost_in * fade, new Color(.85f, .78f, .64f));
            // cast_front holds at frost_in until age 1.4, then falls linearly to 0 at 1.85.
            float cast_front = Mathf.Clamp01((1.85f - age) / 0.45f) * frost_in;
            Layer(_vortex, center, Vector2.one * size * (0.92f - 0.2f * Mathf.Clamp01(age / 1.5f)), -age * 42f, 0.52f * cast_front, Color.white);
            Layer(_seal, mark_center, new Vector2(size * 0.72f, size * 0.45f), age * 28f, 0.42f * frost_in * fade, Color.white);
            // Sixteen motes spaced by the golden angle spiral inward from 0.77·size to 9 px
            // scaled, each cycling about every 1.39 s with a sine fade.
            for (int i = 0; i < 16; i++)
            {
                float life = Mathf.Repeat(age * 0.72f + i * .137f, 1f);
                float angle = i * 2.399963f + age * 0.65f;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * .68f);
                float distance = Mathf.Lerp(size * .77f, 9f * scale, life * life);
                Vector2 mote_center = center + direction * distance;
                float visible = Mathf.Sin(life * Mathf.PI) * cast_front;
                Layer(_mote, mote_center, new Vector2(19, 39) * scale, angle * Mathf.Rad2Deg + 90f, visible * .86f, Color.white);
            }
            if (age >= 1.35f)
            {
                // Burst alpha rises and falls on a half sine over 0.8 s; the second burst is a
                // tall column raised 25 scaled px.
                float burst_life = Mathf.Sin(Mathf.Clamp01((age - 1.35f) / .8f) * Mathf.PI);
                Layer(_burst, center, Vector2.one * size * (.38f + .74f * rupture), 0f, burst_life * 0.92f, Color.white);
                Layer(_burst, center - new Vector2(0, 25 * scale), new Vector2(size * .32f, size * 1.7f), 0f, burst_life * 0.5f, Color.white);
                // From 1.47 s to 2.57 s the seal ring grows to 1.9× and nine motes fly outward to
                // 0.48·size while fading.
                float seal_fade = Mathf.Clamp01((age - 1.47f) / 1.1f);
                Layer(_seal, mark_center, new Vector2(size * (1f + seal_fade * .9f), size * .64f * (1f + seal_fade * .9f)), 0f, (1f - seal_fade) * .38f * fade, Color.white);
                for (int i = 0; i < 9; i++)
                {
                    float angle = i * Mathf.PI * 2f / 9f;
                    Vector2 mote_center = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size * .48f * seal_fade;
                    Layer(_mote, mote_center, new Vector2(12, 24) * scale, angle * Mathf.Rad2Deg + 90f, Mathf.Sin(seal_fade * Mathf.PI) * .6f, Color.white);
                }
            }
        }

        static void Layer(Texture2D texture, Vector2 center, Vector2 size, float angle, float alpha, Color tint)
        {
            // Near-invisible layers are skipped entirely.
            if (alpha <= .001f) return;
            Matrix4x4 matrix = GUI.matrix;
            Color colour = GUI.color;
            // GUI matrix and colour are restored in finally, so rotation and tint never leak into
            // later GUI drawing, even if a draw throws.
            try
            {
                GUI.color = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(alpha));
                GUIUtility.RotateAroundPivot(angle, center);
                GUI.DrawTexture(new Rect(center - size * .5f, size), texture, ScaleMode.StretchToFill, true);
            }
            finally { GUI.matrix = matrix; GUI.color = colour; }
        }
    }
}
