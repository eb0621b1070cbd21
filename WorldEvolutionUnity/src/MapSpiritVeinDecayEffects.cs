/*
 * Tracks spirit energy per province across successive world states and plays a short decay
 * animation wherever energy falls. Accept must be called with each new world state. It resets
 * everything when the world key changes or when the day or presentation clock runs backwards, and
 * it creates a Site for each new province. A drop larger than .01 adds or extends a Cue, with at
 * most CueLimit alive. Prune expires cues older than Duration against
 * MapMilitaryOverlay.CombatPresentationTime. Draw, during repaint only, projects each live cue and
 * hands it to DrawSample, which stacks four textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    internal static class MapSpiritVeinDecayEffects
    {
        internal const float Duration = 6.4f;
        internal const int CueLimit = 6;
        private const int SiteLimit = 14;
        /// <summary>
        /// Energy is stored clamped to 0..100, and position is fixed when the site is created. Once
        /// shown is true it stays true until the site is removed or Clear runs.
        /// </summary>
        private sealed class Site { internal int id; internal float energy; internal Vector2 position; internal bool shown; }
        /// <summary>
        /// One cue covers a run of drops: fromEnergy is the value before the first drop, and
        /// toEnergy follows later drops while the cue lives.
        /// </summary>
        private sealed class Cue { internal int provinceId; internal Vector2 position; internal float bornAt, fromEnergy, toEnergy; }
        private static readonly Dictionary<int, Site> Sites = new Dictionary<int, Site>();
        private static readonly List<Cue> Cues = new List<Cue>();
        /// <summary>
        /// Province ids of current sites, sorted ascending at the end of each Accept.
        /// </summary>
        private static readonly List<int> Order = new List<int>();
        /// <summary>
        /// The world key, a combined day count and the last presentation time seen; Accept and
        /// Prune compare against these to detect a different world or time running backwards.
        /// </summary>
        private static string _world; private static long _day; private static float _lastClock;
        private static Texture2D _flow, _fracture, _dormant, _mote;
        internal static int ActiveCount { get { Prune(); return Cues.Count; } }
        internal static bool TexturesReady
        {
            get { Load(); return _flow && _fracture && _dormant && _mote; }
        }
        /// <summary>
        /// Counts sites that are shown and dimmed at all, meaning energy below 85.
        /// </summary>
        internal static int DimmedCount { get { int n = 0; foreach (Site s in Sites.Values) if (s.shown && Dim(s.energy) > .001f) n++; return n; } }
        internal static void Clear() { _world = null; _day = 0; _lastClock = 0; Sites.Clear(); Cues.Clear(); Order.Clear(); }
        private static string Key(WorldData w) { return w.worldId + ":" + w.seed + ":" + w.width + ":" + w.height; }
        /// <summary>
        /// Zero at 85 and above, rising linearly to 1 at 15 and below; energy 50 gives 35 / 70 =
        /// .5.
        /// </summary>
        private static float Dim(float energy) { return Mathf.Clamp01((85f - energy) / 70f); }
        internal static float DimAmount(int provinceId) { Site site; return Sites.TryGetValue(provinceId, out site) ? Dim(site.energy) : 0; }
        internal static Vector2 CuePosition(int provinceId) { Cue cue = Cues.Find(c => c.provinceId == provinceId); return cue == null ? Vector2.zero : cue.position; }

        internal static void Accept(WorldData world)
        {
            if (world == null || !world.isCultivation) { Clear(); return; }
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // Months times 32 plus the day keeps the count increasing as long as day stays below
            // 32.
            long day = world.elapsedMonths * 32L + world.day;
            bool reset = _world != Key(world) || day < _day || now < _lastClock;
            if (reset) Clear();
            _world = Key(world); _day = day; _lastClock = now;
            Prune();
            if (world.provinces == null) return;
            HashSet<int> seen = new HashSet<int>();
            foreach (ProvinceData province in world.provinces)
            {
                if (province == null || double.IsNaN(province.spiritEnergy) || double.IsInfinity(province.spiritEnergy)) continue;
                seen.Add(province.id);
                float energy = Mathf.Clamp((float)province.spiritEnergy, 0, 100);
                Site site;
                if (!Sites.TryGetValue(province.id, out site))
                {
                    // A new site is shown at once only at the extremes (85 or above, 45 or below);
                    // it never starts a cue, because there is no earlier value to compare with.
                    Sites.Add(province.id, new Site { id = province.id, energy = energy,
                        position = FindAnchor(world, province), shown = energy >= 85f || energy <= 45f });
                    Order.Add(province.id);
                    continue;
                }
                float previous = site.energy;
                site.energy = energy;
                site.shown = site.shown || energy >= 85f;
                if (reset) continue;
                // A rise cancels any pending cue for the province. The .01 band ignores tiny float
                // changes in either direction.
                if (energy > previous + .01f) Cues.RemoveAll(c => c.provinceId == province.id);
                else if (energy < previous - .01f)
                {
                    site.shown = true;
                    Cue existing = Cues.Find(c => c.provinceId == province.id);
                    // Extending only the target keeps the cue's start time and fromEnergy, so
                    // repeated drops continue one animation instead of restarting it.
                    if (existing != null) existing.toEnergy = energy;
                    else
                    {
                        // At the limit the oldest cue, which sits first in the list, is evicted.
                        if (Cues.Count >= CueLimit) Cues.RemoveAt(0);
                        Cues.Add(new Cue { provinceId = province.id, position = site.position,
                            bornAt = now, fromEnergy = previous, toEnergy = energy });
                    }
                }
            }
            // Provinces missing from this world state are removed from Order, Sites and Cues.
            Order.RemoveAll(id => !seen.Contains(id));
            List<int> missing = new List<int>();
            foreach (int id in Sites.Keys) if (!seen.Contains(id)) missing.Add(id);
            foreach (int id in missing) Sites.Remove(id);
            Cues.RemoveAll(cue => !seen.Contains(cue.provinceId));
            Order.Sort();
        }

        private static void Prune()
        {
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // If the clock runs backwards, every cue's bornAt lies in the future, so all cues are
            // dropped.
            if (now < _lastClock) Cues.Clear();
            _lastClock = now;
            Cues.RemoveAll(cue => now - cue.bornAt >= Duration);
        }

        private static void Load()
        {
            // A destroyed Unity texture compares as false and gets reloaded. A missing resource
            // leaves the field empty, so TexturesReady stays false and drawing is skipped.
            if (!_flow) _flow = Resources.Load<Texture2D>("MapEffects/SpiritVeinDecay/flow");
            if (!_fracture) _fracture = Resources.Load<Texture2D>("MapEffects/SpiritVeinDecay/fracture");
            if (!_dormant) _dormant = Resources.Load<Texture2D>("MapEffects/SpiritVeinDecay/dormant");
            if (!_mote) _mote = Resources.Load<Texture2D>("MapEffects/SpiritVeinDecay/mote");
        }
        internal static Vector2 RecoveryAnchor(WorldData world, ProvinceData province)
        {
            Site site;
            // Reuses the stored anchor while the same world is tracked, otherwise computes a fresh
            // one.
            return _world == Key(world) && Sites.TryGetValue(province.id, out site) ? site.position : FindAnchor(world, province);
        }

        /// <summary>
        /// Picks the province land cell nearest a point offset from the capital by 5.5% of the
        /// width and 3.5% of the height. It skips any cell inside a box around a city center, which
        /// spans ±4.7% of the width and ±5.5% of the height. On a 200 by 100 world that is an
        /// offset of (11, 3.5) and a box of ±9.4 by ±5.5. It falls back to the capital center when
        /// no cell qualifies.
        /// </summary>
        private static Vector2 FindAnchor(WorldData world, ProvinceData province)
        {
            Vector2 capital = MapWorldGeometry.Center(world, province.capitalCell);
            Vector2 preferred = capital + new Vector2(world.width * .055f, world.height * .035f), best = capital;
            float score = float.PositiveInfinity;
            if (world.cells == null || world.provinceIds == null) return best;
            // The cost grows with the number of cells times the number of cities, since every
            // province cell is checked against every city.
            for (int i = 0; i < Math.Min(world.cells.Length, world.provinceIds.Length); i++)
            {
                if (world.cells[i] < 0 || world.provinceIds[i] != province.id) continue;
                Vector2 candidate = MapWorldGeometry.Center(world, i);
                bool needsSeparation = false;
                if (world.cities != null) foreach (CityData city in world.cities)
                    {
                        if (city == null || city.cellIndex < 0 || city.cellIndex >= world.cells.Length) continue;
                        Vector2 delta = candidate - MapWorldGeometry.Center(world, city.cellIndex);
                        if (Mathf.Abs(delta.x) < world.width * .047f && Mathf.Abs(delta.y) < world.height * .055f)
                        { needsSeparation = true; break; }
                    }
                if (needsSeparation) continue;
                float d = (candidate - preferred).sqrMagnitude;
                if (d < score) { score = d; best = candidate; }
            }
            return best;
        }

        internal static void Draw(WorldData world, Rect map, Func<int, Vector2> project, float zoom)
        {
            // Draws only on Repaint events in cultivation atlas mode, for the world Accept last
            // tracked, and once textures have loaded.
            if (Event.current.type != EventType.Repaint || world == null || !MapVisualRenderer.IsCultivationAtlas
                || _world != Key(world) || !TexturesReady) return;
            Prune();
            // Zoom 2 gives about 1.41; zoom 4 would give 2 but is capped at 1.6, and zoom below 1
            // is held at 1.
            float scale = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(.01f, zoom)), 1f, 1.6f);
            foreach (Cue cue in Cues)
            {
                Vector2 center = MapBreakthroughEffects.ProjectPosition(world, cue.position, project) - map.position;
                if (!Visible(center, map)) continue;
                DrawSample(center, MapMilitaryOverlay.CombatPresentationTime - cue.bornAt,
                    cue.fromEnergy, cue.toEnergy, scale, MapLandmarkArtwork.Size(MapLandmarkKind.SpiritVein, zoom));
            }
        }

        private static bool Visible(Vector2 center, Rect map)
        {
            // The 140-pixel margin lets effects whose center is just off the map edge still draw
            // their visible part.
            return !float.IsNaN(center.x) && !float.IsNaN(center.y) && !float.IsInfinity(center.x)
                && !float.IsInfinity(center.y) && center.x > -140f && center.y > -140f
                && center.x < map.width + 140f && center.y < map.height + 140f;
        }

        internal static void DrawSample(Vector2 center, float age,
            float fromEnergy = 92f, float toEnergy = 25f, float scale = 1f, float landmarkSide = 0f)
        {
            // The default arguments let the animation draw without a tracked cue; age outside
            // 0..Duration draws nothing.
            if (age < 0f || age >= Duration || !TexturesReady) return;
            // SmoothStep eases the progress value p at both ends of the animation.
            float p = Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / Duration));
            center += new Vector2(0, 8) * scale;
            // For 92 falling to 25, the flow alpha starts at .08 + .276 = .356 with no dimming. It
            // ends at (.08 + .075) × (1 − .857 × .65), which is about .069. Strength is 67 / 50,
            // clamped to 1.
            float amount = Mathf.Lerp((.08f + Mathf.Clamp01(fromEnergy / 100f) * .3f)
                    * (1f - Dim(fromEnergy) * .65f),
                (.08f + toEnergy / 100f * .3f) * (1f - Dim(toEnergy) * .65f), p),
                strength = Mathf.Clamp01((fromEnergy - toEnergy) / 50f),
                contraction = Mathf.Sin(age * .58f) * 2f * (1f - p);
            Layer(_flow, center + new Vector2(contraction, 0) * scale, Vector2.one * 112 * scale, amount);
            // The sine peaks at p = .5, so the fracture texture is strongest midway through the
            // animation.
            float fracture = Mathf.Sin(p * Mathf.PI) * .48f * strength;
            Layer(_fracture, center, Vector2.one * 113 * scale, fracture * (.84f + .16f * Mathf.Sin(age * 3.1f)));
            Layer(_dormant, center, Vector2.one * 108 * scale, Dim(toEnergy) * .42f * p);
            // Seven motes are spaced by the golden angle. Each appears .25 s after the previous
            // one, starting at .8 s, and rises over 3.1 s, with alpha following a sine hump that
            // fades as p grows.
            for (int i = 0; i < 7; i++)
            {
                float appear = .8f + i * .25f, ascent = Mathf.Clamp01((age - appear) / 3.1f),
                    angle = i * 2.399963f;
                Layer(_mote, center + new Vector2(Mathf.Cos(angle) * (35 + ascent * 9),
                    Mathf.Sin(angle) * 13 - ascent * 30) * scale, new Vector2(9, 17) * scale,
                    Mathf.Sin(ascent * Mathf.PI) * .42f * (1f - p) * strength);
            }
        }

        private static void Layer(Texture2D texture, Vector2 center, Vector2 size, float alpha)
        {
            if (!texture || alpha <= .001f) return;
            // GUI.color is restored in finally so an exception cannot leave later GUI drawing
            // tinted.
            Color old = GUI.color;
            try
            {
                GUI.color = new Color(1, 1, 1, Mathf.Clamp01(alpha));
                GUI.DrawTexture(new Rect(center - size * .5f, size), texture,
                    ScaleMode.StretchToFill, true);
            }
            finally { GUI.color = old; }
        }
    }
}
