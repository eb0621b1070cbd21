/*
 * Renders an animated atmosphere overlay into an off-screen render texture using a shader loaded
 * from Resources, then stretches that texture over the map rect during IMGUI repaint. Draw and
 * DrawClouds both call DrawOverlay. Draw takes its seed and world aspect from MapVisualRenderer
 * and asks for detail effects. DrawClouds passes its own seed, turns detail off and derives zoom
 * from the view width. The shader output is cached and re-blitted only when an input changes or
 * either clock moves by at least 0.05. Release destroys the HideAndDontSave material and texture,
 * which scene loads do not remove.
 */
using UnityEngine;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    internal sealed class MapAmbientMotion
    {
        /// <summary>
        /// Created on the first draw that finds a supported shader; null before that and again
        /// after Release.
        /// </summary>
        Material _material;
        RenderTexture _texture;
        Rect _view;
        /// <summary>
        /// These fields hold the inputs of the last blit. The clocks start at -1 so the first
        /// comparison cannot match a real time.
        /// </summary>
        float _clock = -1f;
        float _cloudClock = -1f;
        float _zoom;
        float _worldAspect;
        int _seed;
        Texture2D _land;
        Texture2D _terrain;
        Texture2D _clouds;
        int _layer = -1;
        /// <summary>
        /// Set once the shader is missing or unsupported. After that every draw returns at once
        /// until Release clears it.
        /// </summary>
        bool _unavailable;
        bool _detailEffects;
        internal void Draw(Rect map, Rect view, int layer, float zoom)
        {
            DrawOverlay(
                map,
                view,
                layer,
                zoom,
                MapVisualRenderer.AmbientSeed,
                MapVisualRenderer.AmbientWorldAspect,
                true
            );
        }
        /// <summary>
        /// Zoom is the inverse of the view width, so a view width of 0.5 gives zoom 2. The 0.0001
        /// floor keeps a zero width from dividing by zero. With detail off, zoom only feeds the
        /// cache check, because _Detail is forced to 0.
        /// </summary>
        internal void DrawClouds(Rect map, Rect view, int seed, float aspect, int layer = 0)
        {
            DrawOverlay(
                map, view, layer, 1f / Mathf.Max(0.0001f, view.width), seed, aspect, false
            );
        }
        void DrawOverlay(
            Rect map, Rect view, int layer, float zoom, int seed, float worldAspect,
            bool detailEffects
        )
        {
            Texture2D land = MapVisualRenderer.AmbientLandMask;
            Texture2D terrain = MapVisualRenderer.AmbientTerrain;
            // Only Repaint events draw; layout and input events return without doing anything, as
            // do empty map rects.
            if (Event.current.type != EventType.Repaint || map.width <= 0f
                || map.height <= 0f || _unavailable)
                return;
            // Detail needs both the land mask and the terrain. If either is null, both are bound
            // as black, and _Detail and _MistStrength become 0.
            detailEffects = detailEffects && land != null && terrain != null;
            if (!_material)
            {
                Shader shader = Resources.Load<Shader>("AtlasAmbientMotion");
                if (!shader || !shader.isSupported)
                {
                    _unavailable = true;
                    return;
                }
                _material = new Material(shader) {
                    hideFlags = HideFlags.HideAndDontSave,
                    name = "Atlas quiet atmosphere"
                };
                // The cloud atlas is optional. If it does not load, black is bound and
                // _CloudStrength is set to 0 below.
                _clouds = Resources.Load<Texture2D>("MapAtmosphere/CloudAtlas");
                _material.SetTexture(
                    "_CloudAtlas",
                    _clouds ? (Texture)_clouds : Texture2D.blackTexture
                );
            }
            // Texture width follows the map's pixel width, capped at 960, and height keeps the
            // map's aspect. A 1920×1080 rect gives 960×540; a 300×100 rect gives 300×100.
            int width = Mathf.Clamp(Mathf.RoundToInt(map.width), 1, 960);
            int height = Mathf.Max(
                1,
                Mathf.RoundToInt(width * map.height / map.width)
            );
            bool resized = !_texture || !_texture.IsCreated()
                || _texture.width != width || _texture.height != height;
            if (resized)
            {
                ReleaseTexture();
                _texture = new RenderTexture(
                    width,
                    height,
                    0,
                    RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB
                ) {
                    hideFlags = HideFlags.HideAndDontSave,
                    name = "Atlas atmosphere overlay",
                    filterMode = FilterMode.Bilinear
                };
                _texture.Create();
            }
            // Two clocks: combat presentation time drives _Clock, and Time.unscaledTime, which
            // ignores Time.timeScale, drives _CloudClock.
            float clock = MapMilitaryOverlay.CombatPresentationTime;
            float cloudClock = Time.unscaledTime;
            // The 0.05 threshold means that when only time advances, the shader re-renders at most
            // about every 0.05 s. Frames in between reuse the cached texture.
            if (resized || view != _view || layer != _layer || _land != land
                || _terrain != terrain || Mathf.Abs(clock - _clock) >= 0.05f
                || Mathf.Abs(cloudClock - _cloudClock) >= 0.05f
                || !Mathf.Approximately(zoom, _zoom) || seed != _seed
                || !Mathf.Approximately(worldAspect, _worldAspect)
                || detailEffects != _detailEffects)
            {
                _material.SetTexture(
                    "_LandMask",
                    detailEffects ? land : (Texture)Texture2D.blackTexture
                );
                _material.SetTexture(
                    "_Terrain",
                    detailEffects ? terrain : (Texture)Texture2D.blackTexture
                );
                _material.SetVector(
                    "_MapView", new Vector4(view.x, view.y, view.width, view.height)
                );
                _material.SetFloat("_Clock", clock);
                _material.SetFloat("_CloudClock", cloudClock);
                _material.SetFloat("_CloudSeed", seed);
                _material.SetFloat("_WorldAspect", worldAspect);
                // Cloud strength by layer: 0 with no atlas, 0.5 on layer 3, 1 on layer 1 and 0.95
                // on any other layer.
                _material.SetFloat(
                    "_CloudStrength",
                    !_clouds
                        ? 0f
                        : layer == 3
                            ? 0.5f
                            : layer == 1 ? 1f : 0.95f
                );
                // Detail fades in as zoom goes from 1.1 to 2.4. At zoom 1.75, InverseLerp gives
                // 0.5 and SmoothStep keeps 0.5; zoom at or below 1.1 gives 0, and at or above 2.4
                // gives 1.
                _material.SetFloat(
                    "_Detail",
                    detailEffects
                        ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.1f, 2.4f, zoom))
                        : 0f
                );
                _material.SetFloat(
                    "_MistStrength",
                    !detailEffects ? 0f : layer == 3 ? 0.35f : layer == 1 ? 1f : 0.65f
                );
                // Blit changes the active render target. Restoring it in finally keeps later IMGUI
                // drawing from landing in the overlay, even if Blit throws.
                RenderTexture previous = RenderTexture.active;
                try
                {
                    Graphics.Blit(Texture2D.whiteTexture, _texture, _material);
                }
                finally
                {
                    RenderTexture.active = previous;
                }
                // The cache is updated only after the blit returns, so a throwing blit is retried
                // on the next repaint.
                _view = view;
                _layer = layer;
                _clock = clock;
                _land = land;
                _terrain = terrain;
                _zoom = zoom;
                _cloudClock = cloudClock;
                _seed = seed;
                _worldAspect = worldAspect;
                _detailEffects = detailEffects;
            }
            Color previousColor = GUI.color;
            try
            {
                // Forcing white stops the caller's GUI tint from colouring the overlay; the
                // previous colour is restored afterwards.
                GUI.color = Color.white;
                GUI.DrawTexture(map, _texture, ScaleMode.StretchToFill, true);
            }
            finally { GUI.color = previousColor; }
        }

        /// <summary>
        /// Draws a small flag waving on a pole near the top-right of the gate rect, skipping gates
        /// narrower than 44 px. Scale is width/98 clamped to 0.45–1.7: a width of 98 gives 1, 49
        /// gives 0.5, and 200 is capped at 1.7.
        /// </summary>
        internal static void DrawBanner(Rect gate, float opacity)
        {
            if (Event.current.type != EventType.Repaint || gate.width < 44f
                || opacity <= 0f)
                return;
            float scale = Mathf.Clamp(gate.width / 98f, 0.45f, 1.7f);
            // The pole sits 81% across and 20% down the gate rect.
            Vector2 pole = new Vector2(
                gate.x + gate.width * 0.81f,
                gate.y + gate.height * 0.20f
            );
            float clock = MapMilitaryOverlay.CombatPresentationTime;
            // Vector2.up is +y, which points down the screen in GUI space. So the staff runs
            // 18×scale pixels below the pole point.
            MapMotionDrawing.Line(
                pole,
                pole + Vector2.up * (18f * scale),
                scale,
                new Color(0.31f, 0.32f, 0.22f, opacity * 0.70f)
            );
            Color previous = GUI.color;
            try
            {
                // Multiplying by the previous GUI.color keeps any tint or fade set by the caller.
                GUI.color = previous * new Color(
                    0.58f, 0.43f, 0.20f, opacity * 0.72f
                );
                // Six thin strips step 1.5×scale to the right and get shorter, from 6 down to 3.75
                // at scale 1. Their sine offset grows from 0 at the pole to 1.2×scale at the tip.
                // The 0.55 phase lag per strip makes the wave travel outward.
                for (int i = 0; i < 6; i++)
                {
                    float wave = Mathf.Sin(clock * 1.8f - i * 0.55f)
                        * (i / 5f) * 1.2f * scale;
                    GUI.DrawTexture(
                        new Rect(
                            pole.x + i * 1.5f * scale,
                            pole.y + wave,
                            1.6f * scale,
                            (6f - i * 0.45f) * scale
                        ),
                        Texture2D.whiteTexture
                    );
                }
            }
            finally { GUI.color = previous; }
        }
        /// <summary>
        /// Frees the GPU memory, destroys the object and nulls the field. The next draw then sees
        /// the texture as resized and creates a new one.
        /// </summary>
        void ReleaseTexture()
        {
            if (!_texture)
                return;
            _texture.Release();
            Object.Destroy(_texture);
            _texture = null;
        }

        /// <summary>
        /// Resets the cache and the unavailable flag so the next draw reloads the shader and tries
        /// again. The cloud atlas came from Resources.Load, so it is only dropped, not destroyed.
        /// </summary>
        internal void Release()
        {
            ReleaseTexture();
            if (_material)
                Object.Destroy(_material);
            _material = null;
            _land = _terrain = null;
            _clouds = null;
            _clock = _cloudClock = -1f;
            _unavailable = _detailEffects = false;
        }
    }
}
