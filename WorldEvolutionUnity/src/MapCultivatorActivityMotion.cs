/*
 * Computes a per-frame animation pose for a cultivator unit on the map and draws small IMGUI
 * effects around its drawn bounds from that pose. SampleAt picks combat, travel or meditation from
 * world and unit state. Zoom and selection give it an intensity, the clock gives it a looping
 * phase, and combat adds strike and recoil pulses. DrawBehind renders travel streaks and
 * meditation particles, DrawFront renders the combat slash, and both act only on Repaint events
 * and restore GUI.color. A lazily built glow texture is the only shared state; it is released on
 * application quit and at subsystem registration.
 */
using System;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapCultivatorActivityMotion
    {
        internal enum ActivityKind
        {
            Still,
            Travel,
            Meditation,
            Combat
        }

        /// <summary>
        /// A default Pose has kind Still and intensity 0, which both draw methods treat as nothing
        /// to draw.
        /// </summary>
        internal struct Pose
        {
            internal ActivityKind kind;
            internal Vector2 direction;
            internal float faceAngle;
            internal float intensity;
            internal float phase;
            internal float strike;
            internal float recoil;
            internal float scale;
        }

        /// <summary>
        /// Built on first use by EnsureGlow and shared by every Dot call until Release clears it.
        /// </summary>
        private static Texture2D _glow;
        private static readonly Color Spirit = new Color32(145, 220, 198, 255);
        private static readonly Color Sword = new Color32(250, 226, 158, 255);

        /// <summary>
        /// Hooks Release to quitting so the glow texture is destroyed when the application exits.
        /// </summary>
        static MapCultivatorActivityMotion()
        {
            Application.quitting += Release;
        }

        /// <summary>
        /// Drops any glow texture left from an earlier run before play starts, so EnsureGlow builds
        /// a fresh one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeResources()
        {
            Release();
        }

        internal static Pose Sample(
            WorldData world,
            FieldArmyData person,
            CultivationBattleData battle,
            float zoom,
            bool selected,
            bool important,
            bool grouped = false)
        {
            // Uses the overlay's shared combat clock so every unit animates on one time base;
            // SampleAt takes explicit seconds instead.
            return SampleAt(
                world,
                person,
                battle,
                zoom,
                selected,
                important,
                grouped,
                MapMilitaryOverlay.CombatPresentationTime);
        }

        internal static Pose SampleAt(
            WorldData world,
            FieldArmyData person,
            CultivationBattleData battle,
            float zoom,
            bool selected,
            bool important,
            bool grouped,
            float seconds)
        {
            // Missing or invalid input, a dead or grouped unit, a non-finite value or a unit with
            // an active breakthrough motion all yield the empty Still pose.
            if (world == null || !world.isCultivation ||
                person == null || person.isDead || person.health <= 0d ||
                grouped || !Finite(seconds) || !Finite(zoom) || zoom <= 0f ||
                MapBreakthroughUnitMotion.HasActiveUnit(world, person.id))
                return new Pose();
            // Ramps from 0 at zoom 1.45 to 1 at zoom 2.45; at zoom 1.95 InverseLerp gives 0.5 and
            // SmoothStep keeps 0.5, so an important unselected unit gets 0.38 and an ordinary one
            // 0.225.
            float detail = Mathf.SmoothStep(
                0f, 1f, Mathf.InverseLerp(1.45f, 2.45f, zoom));
            // Selected units stay visible when zoomed out: at zoom 1 detail is 0, but intensity is
            // max(0, 0.8) = 0.8.
            float intensity = selected
                ? Mathf.Max(detail, 0.8f * Mathf.Clamp01(zoom))
                : detail * (important ? 0.76f : 0.45f);
            // Below this threshold the effect would be nearly invisible, so sampling stops early.
            if (intensity < 0.02f)
                return new Pose();
            var pose = new Pose
            {
                intensity = intensity,
                scale = Mathf.Clamp(Mathf.Sqrt(zoom), 1f, 1.5f)
            };
            // Combat is chosen only when the passed battle is the very object the overlay reports
            // this unit fighting in.
            if (battle != null && (object)battle == MapMilitaryOverlay.FightingBattle(world, person))
            {
                pose.kind = ActivityKind.Combat;
                pose.direction = CombatDirection(world, person, battle);
                // Defenders run half a cycle behind attackers, so the two sides' strikes
                // alternate.
                float cycleOffset = person.countryId == battle.attackerId
                    ? 0f
                    : 0.5f;
                // The combat cycle lasts 1.6 s, and each unit adds a fixed stagger of up to 0.14
                // cycle from its id.
                pose.phase = Mathf.Repeat(
                    seconds / 1.6f +
                        cycleOffset + IdentityPhase(person.id) * 0.14f,
                    1f);
                // Strike peaks in phase 0.12..0.27 and recoil in 0.60..0.73; at phase 0.195 strike
                // is sin(0.5π) = 1.
                pose.strike = Pulse(pose.phase, 0.12f, 0.15f);
                pose.recoil = Pulse(pose.phase, 0.60f, 0.13f);
                // Tilts toward the horizontal heading on a strike and away from it on recoil,
                // scaled by intensity.
                pose.faceAngle = pose.direction.x *
                    (pose.strike * 3.5f - pose.recoil * 2f) * intensity;
            }
            else if (person.isTraveling)
            {
                pose.direction = TravelDirection(world, person);
                // TravelDirection returns a unit vector or zero, so this check only rejects the
                // no-heading case.
                if (pose.direction.sqrMagnitude < 0.5f)
                    return new Pose();
                pose.kind = ActivityKind.Travel;
                pose.phase = Mathf.Repeat(
                    seconds / 0.85f +
                        IdentityPhase(person.id),
                    1f);
                pose.faceAngle = pose.direction.x * 4f * intensity;
            }
            else if (person.activity == "修炼")
            {
                pose.kind = ActivityKind.Meditation;
                pose.phase = Mathf.Repeat(
                    seconds / 2.8f +
                        IdentityPhase(person.id),
                    1f);
            }
            else
                return new Pose();
            return pose;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Maps an id to a fixed fraction in [0,1): the product wraps unchecked, is read as uint,
        /// and modulo 997 divided by 997 gives steps of 1/997; id 0 gives 0.
        /// </summary>
        private static float IdentityPhase(int id)
        {
            return unchecked((uint)(id * -1640531535) % 997u) / 997f;
        }

        /// <summary>
        /// A half-sine hump over [start, start + length] and 0 elsewhere; it does not wrap past
        /// phase 1.
        /// </summary>
        private static float Pulse(float phase, float start, float length)
        {
            float local = (phase - start) / length;
            return local > 0f && local < 1f ? Mathf.Sin(local * Mathf.PI) : 0f;
        }

        /// <summary>
        /// Uses, in order, the offset from the last daily travel cell's center to the current
        /// position, then the step between the last two daily cells, then the heading toward the
        /// current route cell, and returns zero when none gives a usable vector.
        /// </summary>
        internal static Vector2 TravelDirection(
            WorldData world,
            FieldArmyData person)
        {
            if (world == null || person == null || !person.isTraveling ||
                world.width <= 0 || world.height <= 0)
                return Vector2.zero;
            var actual = new Vector2(person.mapX, person.mapY);
            int[] daily = person.dailyTravelCells;
            if (person.hasMapPosition && daily != null && daily.Length > 0)
            {
                int last = daily[daily.Length - 1];
                if (ValidCell(world, last))
                {
                    var delta = actual - MapWorldGeometry.Center(world, last);
                    // The 0.0001 floor avoids normalizing a near-zero offset when the unit sits on
                    // the cell center.
                    if (delta.sqrMagnitude > 0.0001f)
                        return delta.normalized;
                    if (daily.Length > 1 && ValidCell(world, daily[daily.Length - 2]))
                    {
                        delta = MapWorldGeometry.Center(world, last) -
                            MapWorldGeometry.Center(world, daily[daily.Length - 2]);
                        if (delta.sqrMagnitude > 0.0001f)
                            return delta.normalized;
                    }
                }
            }
            if (person.hasMapPosition && person.travelRoute != null &&
                person.travelRoute.Length > 0)
            {
                // Clamping keeps an index past the end pointing at the final route cell.
                int index = Mathf.Clamp(
                    person.travelRouteIndex, 0, person.travelRoute.Length - 1);
                int next = person.travelRoute[index];
                if (ValidCell(world, next))
                {
                    var delta = MapWorldGeometry.Center(world, next) - actual;
                    if (delta.sqrMagnitude > 0.0001f)
                        return delta.normalized;
                }
            }
            return Vector2.zero;
        }

        private static bool ValidCell(WorldData world, int cell)
        {
            return cell >= 0 && world.cells != null && cell < world.cells.Length;
        }

        /// <summary>
        /// Faces the nearest eligible opponent; with no opponent found, attackers face right and
        /// defenders face left.
        /// </summary>
        private static Vector2 CombatDirection(
            WorldData world,
            FieldArmyData person,
            CultivationBattleData battle)
        {
            var actual = new Vector2(person.mapX, person.mapY);
            var fallback = person.countryId == battle.attackerId
                ? Vector2.right
                : Vector2.left;
            float nearest = float.PositiveInfinity;
            if (person.hasMapPosition && world.armies != null &&
                battle.participantIds != null)
                foreach (FieldArmyData other in world.armies)
                {
                    // Keeps only living, stationary, placed units in the battle province that
                    // belong to the other side of this battle and are listed as participants.
                    // Because && binds tighter than ||, the attacker/defender test forms one term.
                    if (other == null || other.isDead || other.health <= 0d ||
                        other.isTraveling || other.isRetreating ||
                        !other.hasMapPosition ||
                        other.currentProvinceId != battle.provinceId ||
                        other.countryId == person.countryId ||
                        other.countryId != battle.attackerId &&
                        other.countryId != battle.defenderId ||
                        Array.IndexOf(battle.participantIds, other.id) < 0)
                        continue;
                    var delta = new Vector2(other.mapX, other.mapY) - actual;
                    // Skips units at the same spot and any not strictly closer than the current
                    // best.
                    if (delta.sqrMagnitude <= 0.0001f ||
                        delta.sqrMagnitude >= nearest)
                        continue;
                    nearest = delta.sqrMagnitude;
                    fallback = delta.normalized;
                }
            return fallback;
        }

        internal static void DrawBehind(
            Rect bounds,
            Pose pose,
            Color affiliation)
        {
            if (pose.kind == ActivityKind.Still || pose.intensity <= 0f ||
                Event.current.type != EventType.Repaint)
                return;
            // Line and Dot overwrite GUI.color, so it is restored in finally.
            Color old = GUI.color;
            try
            {
                if (pose.kind == ActivityKind.Travel)
                {
                    var baseCenter = new Vector2(
                        bounds.center.x,
                        bounds.yMax - bounds.height * 0.10f);
                    var perpendicular = new Vector2(-pose.direction.y, pose.direction.x);
                    Color effect = Color.Lerp(affiliation, Sword, 0.72f);
                    // Draws two streaks half a cycle apart, offset ±1.8 sideways, each sliding
                    // back 3 to 12 units times scale as it fades. At local 0.5 a streak sits 7.5
                    // back with alpha 0.24 × intensity.
                    for (int wake = 0; wake < 2; wake++)
                    {
                        float local = Mathf.Repeat(pose.phase + wake * 0.5f, 1f);
                        var center = baseCenter -
                            pose.direction * (3f + local * 9f) * pose.scale +
                            perpendicular * (wake == 0 ? -1.8f : 1.8f) * pose.scale;
                        effect.a = (1f - local) * 0.48f * pose.intensity;
                        Line(center - pose.direction * 5f * pose.scale,
                            center,
                            1.0f * pose.scale,
                            effect);
                    }
                }
                else if (pose.kind == ActivityKind.Meditation)
                {
                    // Three particles, a third of a cycle apart, drift inward from 0.64 to 0.28 of
                    // the width from the center, and their alpha peaks mid-cycle.
                    for (int particle = 0; particle < 3; particle++)
                    {
                        float local = Mathf.Repeat(pose.phase + particle / 3f, 1f);
                        // The ring's starting angle comes from the rounded bounds width, so the
                        // rotation differs between drawn sizes.
                        float angle = (particle / 3f +
                            IdentityPhase(Mathf.RoundToInt(bounds.width))) *
                            Mathf.PI * 2f;
                        var direction = new Vector2(
                            Mathf.Cos(angle), Mathf.Sin(angle));
                        var center = bounds.center +
                            direction * bounds.width * Mathf.Lerp(0.64f, 0.28f, local);
                        Color effect = Spirit;
                        effect.a = Mathf.Sin(local * Mathf.PI) * 0.58f * pose.intensity;
                        Dot(center, 3.8f * pose.scale, effect);
                    }
                }
            }
            finally
            {
                GUI.color = old;
            }
        }

        internal static void DrawFront(Rect bounds, Pose pose)
        {
            if (pose.kind != ActivityKind.Combat || pose.strike <= 0.01f ||
                Event.current.type != EventType.Repaint)
                return;
            Color old = GUI.color;
            try
            {
                var side = new Vector2(-pose.direction.y, pose.direction.x);
                // The slash sits 0.52 of the width ahead along the combat heading and is slanted
                // across it, fading with the strike pulse.
                var from = bounds.center + pose.direction * bounds.width * 0.52f;
                Color effect = Sword;
                effect.a = pose.strike * 0.62f * pose.intensity;
                Line(from - side * 4f * pose.scale - pose.direction * 2f * pose.scale,
                    from + side * 3f * pose.scale + pose.direction * 3f * pose.scale,
                    1.5f * pose.scale,
                    effect);
            }
            finally
            {
                GUI.color = old;
            }
        }

        /// <summary>
        /// Draws the glow as a square of the given side centered on the point, tinted by color.
        /// </summary>
        private static void Dot(Vector2 center, float side, Color color)
        {
            EnsureGlow();
            GUI.color = color;
            GUI.DrawTexture(
                new Rect(center.x - side * 0.5f, center.y - side * 0.5f, side, side),
                _glow,
                ScaleMode.StretchToFill,
                true);
        }

        /// <summary>
        /// Rotates the GUI matrix about from to the vector's angle, then draws a white rectangle as
        /// long as the vector. The matrix is restored, but GUI.color is left for the caller to
        /// restore.
        /// </summary>
        private static void Line(
            Vector2 from,
            Vector2 to,
            float thickness,
            Color color)
        {
            var vector = to - from;
            if (vector.sqrMagnitude < 0.001f)
                return;
            Matrix4x4 old = GUI.matrix;
            try
            {
                GUI.color = color;
                GUIUtility.RotateAroundPivot(
                    Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg,
                    from);
                GUI.DrawTexture(
                    new Rect(from.x, from.y - thickness * 0.5f, vector.magnitude, thickness),
                    Texture2D.whiteTexture,
                    ScaleMode.StretchToFill,
                    true);
            }
            finally
            {
                GUI.matrix = old;
            }
        }

        /// <summary>
        /// Builds a 24×24 radial falloff in which alpha = (1 − distance)^1.3 over pixel centers
        /// mapped to [−1,1], so edge-midpoint pixels are near 0 and corners are 0.
        /// </summary>
        private static void EnsureGlow()
        {
            if (_glow != null)
                return;
            _glow = new Texture2D(24, 24, TextureFormat.RGBA32, false)
            {
                name = "Cultivator activity light",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[24 * 24];
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    Vector2 uv = new Vector2(
                        ((x + 0.5f) / 24f) * 2f - 1f,
                        ((y + 0.5f) / 24f) * 2f - 1f);
                    float alpha = Mathf.Pow(
                        Mathf.Clamp01(1f - uv.magnitude), 1.3f);
                    pixels[y * 24 + x] = new Color(1f, 1f, 1f, alpha);
                }
            _glow.SetPixels(pixels);
            // makeNoLongerReadable frees the CPU copy once the pixels are uploaded.
            _glow.Apply(false, true);
        }

        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate in the editor, then nulls the field so
        /// the next Dot rebuilds the texture.
        /// </summary>
        internal static void Release()
        {
            if (_glow == null)
                return;
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(_glow);
            else
                UnityEngine.Object.DestroyImmediate(_glow);
            _glow = null;
        }
    }
}
