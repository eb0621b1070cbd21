/*
 * Two static trackers drive animated map effects for cultivation worlds: secret realm portals and
 * sect extinction ruins. Each Accept takes a world snapshot and compares it with remembered state.
 * That state is tied to a world identity key and a clock of elapsedMonths*32+day. New transitions
 * become timed entries stamped with MapMilitaryOverlay.CombatPresentationTime. On IMGUI repaint,
 * each Draw projects those entries into the map rect and passes their age to DrawSample, which
 * stacks tinted, rotated textures. Draw does nothing until Accept has stored the same world key,
 * and a different key or a clock that runs backwards clears everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    // Continuous state for secret realm portals. A realm begins with the
    // ground ripple, condenses into its stable portal keyframe, and dissipates when
    // the simulation closes or removes it.
    internal static class MapSecretRealmEffects
    {
        /// <summary>
        /// OpeningSeconds is the age after which an open portal counts as stable. ClosingSeconds is
        /// how long a closed portal keeps fading before Prune drops it.
        /// </summary>
        internal const float OpeningSeconds = 3.8f, ClosingSeconds = 1.65f;
        /// <summary>
        /// When a new portal would exceed this cap, the entry at index 0 (the earliest added) is
        /// evicted.
        /// </summary>
        const int MaximumPortals = 8;
        /// <summary>
        /// The timestamps use the presentation clock, and closed stays at -1 while the portal is
        /// still open.
        /// </summary>
        sealed class Portal { internal int id; internal Vector2 position; internal float opened, closed = -1f; }
        static readonly List<Portal> Portals = new List<Portal>();
        /// <summary>
        /// Holds the open flag from the previous snapshot for each realm id, so a portal starts
        /// only on a closed-to-open change or on first sight.
        /// </summary>
        static readonly Dictionary<int, bool> Known = new Dictionary<int, bool>();
        /// <summary>
        /// _world holds the identity key of the last accepted world, and _day holds its
        /// month*32+day clock.
        /// </summary>
        static string _world; static long _day;
        static Texture2D _ripple, _portal, _bloom, _wisp;
        /// <summary>
        /// The count includes closing portals that are still fading, because Prune removes only
        /// finished ones.
        /// </summary>
        internal static int ActiveCount { get { Prune(); return Portals.Count; } }
        internal static int OpeningCount
        {
            // A portal counts here while open and younger than OpeningSeconds. For example, one
            // opened at 10.0 still counts at 12.5, since 2.5 < 3.8.
            get { Prune(); return Portals.FindAll(p => p.closed < 0f && MapMilitaryOverlay.CombatPresentationTime - p.opened < OpeningSeconds).Count; }
        }
        internal static int ClosingCount
        {
            get { Prune(); return Portals.FindAll(p => p.closed >= 0f).Count; }
        }
        /// <summary>
        /// Returns false when any texture failed to load, even if the portal is tracked.
        /// </summary>
        internal static bool HasPortal(int id) { return TexturesReady && Portals.Exists(p => p.id == id && p.closed < 0f); }
        /// <summary>
        /// Load runs on every call and only fetches missing textures. The implicit bool of a Unity
        /// object is false for a missing or destroyed texture.
        /// </summary>
        internal static bool TexturesReady { get { Load(); return _ripple && _portal && _bloom && _wisp; } }
        internal static void Clear()
        {
            _world = null; _day = 0L; Portals.Clear(); Known.Clear();
        }
        /// <summary>
        /// The world's identity is its id, seed and grid size, so a change to any of them looks
        /// like a new world.
        /// </summary>
        static string Key(WorldData world)
        {
            return world.worldId + ":" + world.seed + ":" + world.width + ":" + world.height;
        }
        internal static void Accept(WorldData world)
        {
            if (world == null || !world.isCultivation) { Clear(); return; }
            // The day clock orders dates as months*32+day. For example, month 3 day 5 gives 101,
            // and any smaller value later counts as a rewind.
            string key = Key(world); long day = world.elapsedMonths * 32L + world.day;
            // A restart wipes portals and known states so nothing carries over from another world
            // or an earlier save.
            bool restarted = _world != key || day < _day; if (restarted) Clear();
            // Pruning first keeps a fully closed portal from being found as running below.
            _world = key; _day = day; Prune();
            if (world.secretRealms == null) return;
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // Collects the realm ids present in this snapshot, used later to close vanished realms
            // and to trim Known.
            var observed = new HashSet<int>();
            foreach (var realm in world.secretRealms)
            {
                if (realm == null || realm.id <= 0) continue;
                observed.Add(realm.id);
                bool had = Known.TryGetValue(realm.id, out bool wasOpen);
                var running = Portals.Find(p => p.id == realm.id);
                bool open = realm.UsesPortal && realm.IsOpen(world.elapsedMonths);
                // A portal starts only when the realm is open now and was closed or unknown
                // before, so a realm that stays open is not restarted.
                if (open && (!had || !wasOpen))
                {
                    var province = world.provinces == null ? null : Array.Find(world.provinces, p => p != null && p.id == realm.provinceId);
                    // A realm whose province or capital cell is invalid gets no portal, yet Known
                    // still records it as open, so it will not retry until it closes and reopens.
                    if (province != null && province.capitalCell >= 0 && province.capitalCell < world.width * world.height)
                    {
                        // Replaces any earlier portal for this id, including one that is still
                        // fading out.
                        if (running != null) Portals.Remove(running);
                        if (Portals.Count >= MaximumPortals) Portals.RemoveAt(0);
                        // After a restart, opened is backdated by OpeningSeconds, so realms that
                        // are already open appear stable without replaying the opening.
                        Portals.Add(new Portal { id = realm.id, position = MapWorldGeometry.Center(world, province.capitalCell), opened = restarted ? now - OpeningSeconds : now });
                    }
                }
                else if (!open && running != null && running.closed < 0f) running.closed = now;
                // Recording the current state here makes the next snapshot detect only real
                // transitions.
                Known[realm.id] = open;
            }
            // A realm missing from this snapshot starts its closing fade as if it had closed.
            foreach (var portal in Portals)
                if (!observed.Contains(portal.id) && portal.closed < 0f) portal.closed = now;
            // Past 256 entries, ids that are neither in this snapshot nor held by a portal are
            // forgotten.
            if (Known.Count > 256)
            {
                var remove = new List<int>();
                foreach (int id in Known.Keys)
                    if (!observed.Contains(id) && !Portals.Exists(p => p.id == id)) remove.Add(id);
                foreach (int id in remove) Known.Remove(id);
            }
        }
        /// <summary>
        /// Drops portals whose closing fade has run for ClosingSeconds or longer.
        /// </summary>
        static void Prune()
        {
            float now = MapMilitaryOverlay.CombatPresentationTime;
            Portals.RemoveAll(p => p.closed >= 0f && now - p.closed >= ClosingSeconds);
        }
        static void Load()
        {
            if (!_ripple) _ripple = Resources.Load<Texture2D>("MapEffects/SecretRealmOpening/ripple");
            if (!_portal) _portal = Resources.Load<Texture2D>("MapEffects/SecretRealmOpening/portal");
            if (!_bloom) _bloom = Resources.Load<Texture2D>("MapEffects/SecretRealmOpening/bloom");
            if (!_wisp) _wisp = Resources.Load<Texture2D>("MapEffects/SecretRealmOpening/wisp");
        }
        static bool Finite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y);
        }
        /// <summary>
        /// Maps a screen point back to world space with an affine fit through three cells. These
        /// are cell 0, the last cell of row 0 and the first cell of the last row. u and v are
        /// solved in screen space and then applied to the same cells' world centres.
        /// </summary>
        static Vector2 Unproject(WorldData world, Vector2 point, Func<int, Vector2> project, Vector2 fallback)
        {
            // width is the index of the last cell in row 0, and lastRow is the first cell of the
            // last row. For a 10x5 grid these are 9 and 40.
            int width = Mathf.Max(0, world.width - 1), lastRow = Mathf.Max(0, (world.height - 1) * world.width);
            Vector2 origin = project(0), sampledU = project(width) - origin, sampledV = project(lastRow) - origin;
            Vector2 target = point - origin;
            float determinant = sampledU.x * sampledV.y - sampledU.y * sampledV.x;
            // A near-zero determinant means the three samples are collinear, for example a 1x1
            // world where all three are cell 0, so the stored position is kept.
            if (Mathf.Abs(determinant) < 0.00001f) return fallback;
            // Cramer's rule solves target = u*sampledU + v*sampledV for the two weights.
            float u = (target.x * sampledV.y - target.y * sampledV.x) / determinant;
            float v = (sampledU.x * target.y - sampledU.y * target.x) / determinant;
            Vector2 first = MapWorldGeometry.Center(world, 0);
            return first + (MapWorldGeometry.Center(world, width) - first) * u +
                (MapWorldGeometry.Center(world, lastRow) - first) * v;
        }
        internal static void Draw(WorldData world, Rect map, Func<int, Vector2> project, float zoom)
        {
            // Drawing only on Repaint keeps layout and input events from drawing each portal
            // again.
            if (Event.current.type != EventType.Repaint || !MapVisualRenderer.IsCultivationAtlas)
                return;
            // Skips drawing until Accept has run for this same world.
            if (world == null || _world != Key(world) || project == null) return;
            if (!TexturesReady) return;
            Prune();
            foreach (var portal in Portals)
            {
                // Positions are made relative to the map rect because the culling and drawing
                // below work in rect-local coordinates.
                Vector2 projected = MapBreakthroughEffects.ProjectPosition(world, portal.position, project) - map.position;
                // For an open portal with a landmark footprint, the draw snaps to the footprint
                // centre. The world position is rewritten from that point so later frames, the
                // icon and the fallback share one placement.
                if (portal.closed < 0f && MapGroundLandmarkLayout.TryBounds(world, map, project, zoom, MapLandmarkKind.SecretRealm, portal.id, out Rect footprint))
                {
                    // Use the same stored cell for the generated bloom and its fallback.
                    projected = footprint.center;
                    portal.position = Unproject(world, projected + map.position, project, portal.position);
                }
                // Portals more than 170 pixels outside the map rect are culled, and the margin
                // leaves room for effects larger than their anchor.
                if (!Finite(projected) || projected.x < -170f || projected.y < -170f || projected.x > map.width + 170f || projected.y > map.height + 170f)
                    continue;
                float time = MapMilitaryOverlay.CombatPresentationTime;
                // Once opening has finished, the generated icon is tried first. If that icon
                // draws, the animated sample is skipped, and otherwise the sample serves as the
                // fallback.
                if (portal.closed < 0f && time - portal.opened >= OpeningSeconds)
                {
                    float size = MapLandmarkArtwork.Size(MapLandmarkKind.SecretRealm, zoom);
                    if (MapGeneratedIcons.Draw(new Rect(projected - Vector2.one * size * 0.5f, Vector2.one * size), MapGeneratedIcon.SecretRealm, 1f))
                        continue;
                }
                // Open portals pass a closingAge of -1. The scale is sqrt(zoom) clamped to the
                // range 0.75 to 1.65, so zoom 4 gives 2, which is clamped to 1.65.
                DrawSample(projected, time - portal.opened, portal.closed < 0f ? -1f : time - portal.closed, Mathf.Clamp(Mathf.Sqrt(zoom), 0.75f, ClosingSeconds), portal.id);
            }
        }
        /// <summary>
        /// age is the number of seconds since opening, and a negative closingAge means still open.
        /// Nothing draws before opening or once the close has finished.
        /// </summary>
        internal static void DrawSample(Vector2 ground, float age, float closingAge = -1f, float scale = 1f, int id = 1)
        {
            if (age < 0f || closingAge >= ClosingSeconds || !TexturesReady) return;
            // Normalises closing progress to 0..1, so for example 0.825 seconds into a close gives
            // 0.5.
            float closing = closingAge < 0f ? 0f : Mathf.Clamp01(closingAge / ClosingSeconds);
            float opacity = 1f - Mathf.SmoothStep(0f, 1f, closing);
            // The portal body fades in between 0.65 s and 1.85 s.
            float form = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.65f) / 1.20f));
            // wave adds a per-id phase so neighbouring portals do not pulse in step. hold ramps up
            // from 2.7 s to 3.8 s, which equals OpeningSeconds, and enables breathing and the
            // wisp.
            float wave = Mathf.Sin(age * 1.25f + id * 0.67f), hold = Mathf.Clamp01((age - 2.7f) / 1.1f);
            // The portal centre sits 22 scaled pixels above its ground anchor.
            Vector2 center = ground - new Vector2(0f, 22f * scale);
            float steady = scale * (1f + 0.025f * wave * hold);
            // Three ground ripples start 0.32 s apart and each lasts 1.8 s, widening from 30 to
            // 180. Their alpha peaks halfway, so ripple 2 runs from 0.64 s to 2.44 s.
            for (int i = 0; i < 3; i++)
            {
                float t = (age - i * 0.32f) / 1.8f;
                if (t < 0f || t > 1f) continue;
                float width = Mathf.Lerp(30f, 180f, Mathf.SmoothStep(0f, 1f, t));
                Layer(_ripple, ground, new Vector2(width, width * 0.5f) * scale, 0f, Mathf.Sin(t * Mathf.PI) * 0.62f * opacity);
            }
            // The bloom pulses once between 1.5 s and 2.6 s and grows from 72 to 138 units.
            float glow = Mathf.Sin(Mathf.Clamp01((age - 1.5f) / 1.1f) * Mathf.PI);
            Layer(_bloom, center, Vector2.one * (72f + 66f * Mathf.Clamp01((age - 1.5f) / 1.1f)) * scale, 0f, glow * 0.58f * opacity);
            // While closing, the portal width shrinks quadratically towards 6% and its height
            // loses up to 34%.
            Layer(_portal, center, new Vector2(88f * Mathf.Lerp(1f, 0.06f, closing * closing), 118f * (1f - closing * 0.34f)) * steady, 0f, form * opacity * (0.92f - hold * 0.18f));
            Layer(_ripple, ground + new Vector2(0f, 10f * scale), new Vector2(79f, 31f) * scale * (1f + 0.035f * wave), 0f, form * opacity * 0.36f);
            Layer(_wisp, center, new Vector2(83f, 83f) * scale, age * 13f + id * 17f, 0.18f * form * hold * opacity);
            // Closing adds a burst of a shrinking ripple and a counter-rotating wisp, both
            // brightest halfway through the close.
            if (closingAge >= 0f)
            {
                float alpha = 1f - Mathf.SmoothStep(0f, 1f, closing);
                Layer(_ripple, ground, new Vector2(128f, 64f) * scale * (0.22f + 0.78f * alpha), 0f, Mathf.Sin(closing * Mathf.PI) * 0.64f);
                Layer(_wisp, center, Vector2.one * 83f * scale * alpha, -closingAge * 38f, Mathf.Sin(closing * Mathf.PI) * 0.28f);
            }
        }
        /// <summary>
        /// Near-invisible layers are skipped. The GUI matrix and colour are restored in finally so
        /// a rotation or tint never leaks into later drawing.
        /// </summary>
        static void Layer(Texture2D texture, Vector2 center, Vector2 size, float angle, float alpha)
        {
            if (alpha <= 0.001f) return;
            Matrix4x4 old = GUI.matrix; Color oldColor = GUI.color;
            try
            {
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
                GUIUtility.RotateAroundPivot(angle, center);
                GUI.DrawTexture(new Rect(center - size * 0.5f, size), texture, ScaleMode.StretchToFill, true);
            }
            finally { GUI.matrix = old; GUI.color = oldColor; }
        }
    }

    /// <summary>
    /// Turns the alive-to-dead transition of a country's capital gate into a collapse animation,
    /// then leaves ruins at that cell until a living country occupies it again.
    /// </summary>
    internal static class MapSectExtinctionEffects
    {
        /// <summary>
        /// Duration covers only the collapse, while the ruins layer keeps drawing after it.
        /// </summary>
        internal const float Duration = 4.8f;
        /// <summary>
        /// MaxPlaying caps simultaneous collapse animations, and MaxRuins caps the number of falls
        /// kept, including finished ones.
        /// </summary>
        internal const int MaxPlaying = 4, MaxRuins = 12;
        /// <summary>
        /// hasGate is true only when the capital resolved to a valid cell, and observed is the day
        /// clock at which the country was last read.
        /// </summary>
        sealed class Sect { internal bool alive, hasGate; internal int id, city, cell; internal long observed; internal Vector2 position; }
        sealed class Fall { internal int sect, city, cell; internal Vector2 position; internal float started; }
        static readonly Dictionary<int, Sect> Known = new Dictionary<int, Sect>();
        /// <summary>
        /// Stores the ids of extinction events already handled, so an event that stays in the log
        /// triggers at most once.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>();
        static readonly List<Fall> Falls = new List<Fall>();
        /// <summary>
        /// _lastClock is the last presentation time seen, and a lower value later is treated as a
        /// reset.
        /// </summary>
        static string _world; static long _day; static float _lastClock;
        static Texture2D _banner, _ward, _ruins, _dust;
        internal static int ActiveCount
        {
            get
            {
                int count = 0; float now = MapMilitaryOverlay.CombatPresentationTime;
                foreach (var fall in Falls) if (now >= fall.started && now - fall.started < Duration) count++;
                return count;
            }
        }
        internal static int RuinCount { get { return Falls.Count; } }
        internal static bool TexturesReady
        {
            get { Load(); return _banner && _ward && _ruins && _dust; }
        }

        internal static void Clear() { Known.Clear(); Seen.Clear(); Falls.Clear(); _world = null; _day = 0L; _lastClock = 0f; }

        static string Key(WorldData w) { return w.worldId + ":" + w.seed + ":" + w.width + ":" + w.height; }
        static bool Valid(WorldData w, int cell) { return cell >= 0 && cell < w.width * w.height; }
        /// <summary>
        /// Events without an id are keyed by month, day, country, type and text instead.
        /// </summary>
        static string EventId(WorldEventData e) { return string.IsNullOrEmpty(e.id) ? e.elapsedMonth + ":" + e.day + ":" + e.countryId + ":" + e.type + ":" + e.text : e.id; }
        internal static void Accept(WorldData world)
        {
            // An empty or invalid grid is treated like a missing world and clears all state.
            if (world == null || !world.isCultivation || world.width <= 0 || world.height <= 0) { Clear(); return; }
            float now = MapMilitaryOverlay.CombatPresentationTime; long clock = world.elapsedMonths * 32L + world.day;
            // Besides a new key or a rewound day, a presentation clock more than 0.001 behind its
            // last value also counts as a restart.
            bool restarted = _world != Key(world) || clock < _day || now + 0.001f < _lastClock; if (restarted) Clear();
            _world = Key(world); _day = clock; _lastClock = now;
            if (world.countries == null) return;
            var current = new Dictionary<int, Sect>();
            foreach (var country in world.countries)
                if (country != null && country.id > 0) { var sect = Read(world, country); sect.observed = clock; current[country.id] = sect; }
            var exact = new HashSet<int>();
            if (world.events != null)
                foreach (var record in world.events)
                    if (record != null && record.type == "Extinction" && Seen.Add(EventId(record)) && !restarted) exact.Add(record.countryId);
            // On a restart the snapshot becomes a baseline only, and no falls are created.
            if (!restarted)
            {
                foreach (var previous in Known.Values)
                {
                    // A sect has fallen if it is still listed but dead, or if it is unlisted and
                    // has a fresh extinction event. A country that is simply absent with no event
                    // does not count.
                    bool missing = current.TryGetValue(previous.id, out var now_record) ? !now_record.alive : exact.Contains(previous.id);
                    if (!previous.alive || !missing) continue;
                    // The gate location comes from the current record when it has one, and
                    // otherwise from the one remembered before.
                    Sect gate = now_record != null && now_record.hasGate ? now_record : previous;
                    if (!gate.hasGate) continue;
                    // A repeat fall for the same sect or cell replaces the older entry instead of
                    // stacking.
                    Falls.RemoveAll(f => f.sect == previous.id || f.cell == gate.cell);
                    // At MaxPlaying, the first still-playing fall is fast-forwarded to its end, so
                    // it switches to ruins immediately.
                    if (ActiveCount >= MaxPlaying)
                        foreach (var old in Falls)
                            if (now - old.started < Duration) { old.started = now - Duration; break; }
                    Falls.Add(new Fall { sect = previous.id, city = gate.city, cell = gate.cell, position = gate.position, started = now });
                    while (Falls.Count > MaxRuins) Falls.RemoveAt(0);
                    if (now_record == null) previous.alive = false;
                }
            }
            foreach (var pair in current) Known[pair.Key] = pair.Value;
            // Ruins disappear once their sect is alive again or a living country's capital
            // occupies the same cell.
            Falls.RemoveAll(f => IsReoccupied(world, f));
            // Past 512 entries, a sect is forgotten only if it is absent now and was last observed
            // more than 64 clock units ago, about two months at 32 per month.
            if (Known.Count > 512)
            {
                var absent = new List<int>();
                foreach (var pair in Known)
                    if (!current.ContainsKey(pair.Key) && clock - pair.Value.observed > 64L) absent.Add(pair.Key);
                foreach (int id in absent) Known.Remove(id);
            }
            // Past 1024 ids, Seen keeps only the extinction events that are still in the current
            // event list.
            if (Seen.Count > 1024)
            {
                var retained = new HashSet<string>();
                if (world.events != null)
                    foreach (var record in world.events)
                        if (record != null && record.type == "Extinction") retained.Add(EventId(record));
                Seen.IntersectWith(retained);
            }
        }
        /// <summary>
        /// Resolves the capital cell from the capital city and, if that fails, from a province
        /// owned by the country whose city matches the capital.
        /// </summary>
        static Sect Read(WorldData world, CountryData country)
        {
            // Defaulting cell to -1 makes hasGate false when there is no capital or it cannot be
            // resolved.
            var result = new Sect { id = country.id, alive = country.isAlive, cell = -1 };
            if (country.capitalCityId <= 0) return result;
            var city = world.cities == null ? null : Array.Find(world.cities, c => c != null && c.id == country.capitalCityId && Valid(world, c.cellIndex));
            if (city != null) { result.city = city.id; result.cell = city.cellIndex; }
            else
            {
                var province = world.provinces == null ? null : Array.Find(world.provinces, p => p != null && p.countryId == country.id && p.cityId == country.capitalCityId && Valid(world, p.capitalCell));
                if (province != null) { result.city = province.cityId; result.cell = province.capitalCell; }
            }
            result.hasGate = Valid(world, result.cell);
            if (result.hasGate) result.position = MapWorldGeometry.Center(world, result.cell);
            return result;
        }
        /// <summary>
        /// Reports whether a living country is the fallen sect itself or has its resolved capital
        /// on the fallen cell.
        /// </summary>
        static bool IsReoccupied(WorldData world, Fall fall)
        {
            if (world.countries == null) return false;
            foreach (var country in world.countries)
            {
                if (country == null || !country.isAlive) continue;
                if (country.id == fall.sect) return true;
                var sect = Read(world, country);
                if (sect.hasGate && sect.cell == fall.cell) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when the given city's cell holds a fall that is still unoccupied, and false
        /// for any other world key or an unknown city.
        /// </summary>
        internal static bool ReplacesSettlement(WorldData world, int cityId)
        {
            if (world == null || _world != Key(world) || world.cities == null) return false;
            var city = System.Array.Find(world.cities, c => c != null && c.id == cityId);
            if (city == null) return false;
            foreach (var fall in Falls) if (fall.cell == city.cellIndex && !IsReoccupied(world, fall)) return true;
            return false;
        }
        /// <summary>
        /// Returns the cell of the first fall recorded for the sect, or -1 if there is none.
        /// </summary>
        internal static int OldGateCell(int sectId)
        {
            foreach (var fall in Falls) if (fall.sect == sectId) return fall.cell;
            return -1;
        }
        static void Load()
        {
            if (!_banner) _banner = Resources.Load<Texture2D>("MapEffects/SectExtinction/banner");
            if (!_ward) _ward = Resources.Load<Texture2D>("MapEffects/SectExtinction/ward");
            if (!_ruins) _ruins = Resources.Load<Texture2D>("MapEffects/SectExtinction/ruins");
            if (!_dust) _dust = Resources.Load<Texture2D>("MapEffects/SectExtinction/dust");
        }
        internal static void Draw(WorldData world, Rect map, Func<int, Vector2> project, float zoom)
        {
            if (Event.current.type != EventType.Repaint || world == null || project == null || !MapVisualRenderer.IsCultivationAtlas || _world != Key(world) || !TexturesReady) return;
            float now = MapMilitaryOverlay.CombatPresentationTime;
            // A clock that moves backwards during drawing also clears everything, matching the
            // restart rule in Accept.
            if (now + 0.001f < _lastClock) { Clear(); return; }
            _lastClock = now;
            foreach (var fall in Falls)
            {
                if (IsReoccupied(world, fall)) continue;
                Vector2 at = MapBreakthroughEffects.ProjectPosition(world, fall.position, project) - map.position;
                if (float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsInfinity(at.x) || float.IsInfinity(at.y)) continue;
                // The cull margin scales with entity size, so it is 170 pixels at a scale of 1.
                float scale = MapIconSizing.EntityScale(zoom), bounds = 170f * scale;
                if (at.x < -bounds || at.y < -bounds || at.x > map.width + bounds || at.y > map.height + bounds) continue;
                DrawSample(at, now - fall.started, scale);
            }
        }
        /// <summary>
        /// The ruins fade in between 0.65 s and 1.7 s and stay afterwards. All the collapse layers
        /// stop once age reaches Duration.
        /// </summary>
        internal static void DrawSample(Vector2 at, float age, float scale = 1f)
        {
            if (age < 0f || !TexturesReady) return;
            float survive = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.65f, 1.7f, age));
            Layer(_ruins, at + new Vector2(0f, 15f) * scale, new Vector2(66f, 57f) * scale, 0f, 0.86f * survive);
            if (age >= Duration) return;
            // The intact gate symbol fades out between 0.25 s and 1.5 s as the collapse begins.
            float gate = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1.5f, age));
            if (gate > 0f) CultivationAtlasSymbols.Draw(new Rect(at - Vector2.one * 28f * scale, Vector2.one * 56f * scale), CultivationAtlasSymbols.Texture(MapLandmarkKind.SectGate), new Color32(45, 62, 50, 255), false, gate);
            // The banner tips from 0 to 88 degrees between 0.12 s and 1.3 s, then fades out
            // between 2.4 s and 4.1 s.
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 1.3f, age));
            float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.4f, 4.1f, age));
            Banner(at + new Vector2(-23f, 21f) * scale, rise * 88f, scale, fade);
            // The ward crumbles as progress runs from 0.35 s to 2.25 s. Each tile fades in over
            // the first 0.12 s, then fades out as progress grows.
            float progress = Mathf.Clamp01((age - 0.35f) / 1.9f), each = (1f - Mathf.SmoothStep(0f, 1f, progress)) * Mathf.Clamp01(age / 0.12f) * 0.86f;
            Vector2 block = new Vector2(103f, 71f) * scale;
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    // Each tile drifts outward by 23 scaled pixels times progress and drops 24
                    // times progress squared, so the fall accelerates.
                    Vector2 offset = new Vector2(col - 1, row - 1), fall = offset * (23f * progress) * scale + new Vector2(0f, 24f * progress * progress) * scale;
                    Vector2 center = at + new Vector2(0f, -9f) * scale + Vector2.Scale(offset, block / 3f) + fall;
                    // The UV row index is flipped because texture coordinates start at the bottom
                    // while rows are laid out downward. Side columns rotate in opposite directions
                    // by up to 27 degrees.
                    Tile(_ward, center, block / 3f, new Rect(col / 3f, (2 - row) / 3f, 1f / 3f, 1f / 3f), (col - 1) * progress * 27f, each);
                }
            // The dust alpha rises and falls once between 0.55 s and 3.05 s, peaking at 0.46.
            float dust = Mathf.Sin(Mathf.Clamp01((age - 0.55f) / 2.50f) * Mathf.PI) * 0.46f;
            for (int i = 0; i < 3; i++)
            {
                float served = Mathf.Clamp01((age - 0.65f) / 2.40f);
                // Three dust puffs spread sideways and rise as served goes from 0 to 1 between
                // 0.65 s and 3.05 s.
                Vector2 center = at + new Vector2((i - 1) * (16f + 25f * served), 22f - 11f * served) * scale;
                Layer(_dust, center, new Vector2(46f, 32f) * scale * (1f + served * 0.65f), (i - 1) * 16f, dust);
            }
        }
        static void Banner(Vector2 foot, float angle, float scale, float opacity)
        {
            Matrix4x4 old = GUI.matrix; Color oldColor = GUI.color;
            // The rect is offset so the pivot sits at 21% of the width and 97.5% of the height,
            // which makes the banner rotate about its foot.
            try { Vector2 size = new Vector2(40f, 70f) * scale; GUI.color = new Color(1, 1, 1, opacity); GUIUtility.RotateAroundPivot(angle, foot); GUI.DrawTexture(new Rect(foot - Vector2.Scale(size, new Vector2(0.21f, 0.975f)), size), _banner, ScaleMode.StretchToFill, true); }
            finally { GUI.matrix = old; GUI.color = oldColor; }
        }
        /// <summary>
        /// Layer is Tile with the full texture as its UV rect.
        /// </summary>
        static void Layer(Texture2D texture, Vector2 at, Vector2 size, float angle, float alpha) { Tile(texture, at, size, new Rect(0f, 0f, 1f, 1f), angle, alpha); }
        static void Tile(Texture2D texture, Vector2 at, Vector2 size, Rect uv, float angle, float alpha)
        {
            if (alpha <= 0.001f) return;
            Matrix4x4 old = GUI.matrix; Color oldColor = GUI.color;
            // The matrix and colour are restored in finally so tile rotation and alpha do not leak
            // into later GUI drawing.
            try { GUI.color = new Color(1, 1, 1, Mathf.Clamp01(alpha)); GUIUtility.RotateAroundPivot(angle, at); GUI.DrawTextureWithTexCoords(new Rect(at - size * 0.5f, size), texture, uv, true); }
            finally { GUI.matrix = old; GUI.color = oldColor; }
        }
    }
}
