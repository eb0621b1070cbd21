/*
 * Draws the map's circular cultivator portraits with IMGUI: a realm frame from a style or from
 * Resources, a generated affiliation dot and selection ring, masked portrait render textures and a
 * shared tinted backdrop. Portraits and the backdrop are rendered once with one lazily loaded
 * circle-shader material, whose `_Backdrop` flag picks the mode, and are cached until they are
 * lost. `CircularPortrait` and `Backdrop` save and restore `RenderTexture.active` and
 * `GL.sRGBWrite` around each blit. `Release` destroys every generated object and clears all
 * caches; it runs on quitting and when the runtime starts, and later calls rebuild on demand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapCultivatorPortraitFrame
    {
        private const int TextureSize = 512;
        /// <summary>
        /// Sent to the circle shader as `_Radius` when the material is created; internal so other
        /// code can match the same circle.
        /// </summary>
        internal const float PortraitRadius = 0.39453125f;

        /// <summary>
        /// Indexed by the clamped realm value from `FrameIndex`, so entry 0 is realm 0.
        /// </summary>
        private static readonly string[] RealmPaths;
        /// <summary>
        /// Parallel to `RealmPaths`; it holds each frame after its first load.
        /// </summary>
        private static readonly Texture2D[] RealmTextures;
        /// <summary>
        /// Keyed by the source portrait; the plain and paper-removed versions are cached apart, so
        /// one source can have one of each.
        /// </summary>
        private static readonly Dictionary<Texture2D, RenderTexture> CircularPortraits;
        private static readonly Dictionary<Texture2D, RenderTexture> AffiliationPortraits;
        private static Material _circleMaterial;
        private static RenderTexture _backdrop;
        private static Texture2D _affiliation;
        private static Texture2D _selection;

        static MapCultivatorPortraitFrame()
        {
            RealmPaths = new[]
            {
                "MapCultivatorPortraits/RealmFrames/qi",
                "MapCultivatorPortraits/RealmFrames/foundation",
                "MapCultivatorPortraits/RealmFrames/crystal",
                "MapCultivatorPortraits/RealmFrames/golden-core",
                "MapCultivatorPortraits/RealmFrames/spirit-manifestation",
                "MapCultivatorPortraits/RealmFrames/nascent-soul",
                "MapCultivatorPortraits/RealmFrames/spirit-transformation",
                "MapCultivatorPortraits/RealmFrames/dao-enlightenment",
                "MapCultivatorPortraits/RealmFrames/ascension",
                "MapCultivatorPortraits/RealmFrames/immortality"
            };
            RealmTextures = new Texture2D[RealmPaths.Length];
            CircularPortraits = new Dictionary<Texture2D, RenderTexture>();
            AffiliationPortraits = new Dictionary<Texture2D, RenderTexture>();
            // The static constructor runs once, so `Release` is subscribed only once.
            Application.quitting += Release;
        }

        /// <summary>
        /// Releases cached portrait resources and reloads them on the next use.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeResources()
        {
            // Runs at runtime start before scenes load, so objects left from an earlier play
            // session are destroyed even if the static fields kept their values.
            Release();
        }


        internal static UnityEngine.Texture2D Texture(int realm)
        {
            // This index always uses the ten built-in paths; the style's array is indexed
            // separately, because its length may select the grouped mapping.
            var index = FrameIndex(realm, RealmPaths.Length);
            var style = MapCultivatorPortraits.Style;
            if (style != null && style.realmFrames != null)
            {
                var styleIndex = FrameIndex(realm, style.realmFrames.Length);
                // `FrameIndex` can return an index past a short style array, so the bounds check
                // is needed before the array is read.
                if (styleIndex < style.realmFrames.Length && style.realmFrames[styleIndex] != null)
                {
                    return style.realmFrames[styleIndex];
                }
            }
            // A failed load leaves null here, so the load is tried again on the next call.
            if (RealmTextures[index] == null)
            {
                RealmTextures[index] = Resources.Load<UnityEngine.Texture2D>(RealmPaths[index]);
            }
            return RealmTextures[index];
        }

        /// <summary>
        /// Maps a realm to a frame slot; with exactly four frames, realms are grouped. For example,
        /// realm 3 clamps to 3, is neither 0 nor at most 2, and is below 5, so it returns 2. Realm
        /// 7 returns 3 and realm -4 returns 0. For any other count, the clamped realm is returned
        /// unchanged, and the caller must bounds-check it.
        /// </summary>
        internal static int FrameIndex(int realm, int frameCount)
        {
            var clamped = Mathf.Clamp(realm, 0, WorldEvolution.Shared.CultivationRealmCatalog.MaxRealm);
            if (frameCount == 4)
            {
                if (clamped == 0) return 0;
                if (clamped <= 2) return 1;
                return clamped < 5 ? 2 : 3;
            }
            return clamped;
        }

        internal static UnityEngine.RenderTexture Circle(UnityEngine.Texture2D portrait)
        {
            return CircularPortrait(portrait, false);
        }

        internal static UnityEngine.RenderTexture AffiliationPortrait(UnityEngine.Texture2D portrait, bool removePaper)
        {
            return CircularPortrait(portrait, removePaper);
        }

        /// <summary>
        /// Returns null when there is no portrait or no circle shader. The result is owned by the
        /// cache, so callers must not destroy it.
        /// </summary>
        private static UnityEngine.RenderTexture CircularPortrait(UnityEngine.Texture2D portrait, bool removePaper)
        {
            if (portrait == null)
            {
                return null;
            }
            var cache = removePaper ? AffiliationPortraits : CircularPortraits;

            // A cached texture whose GPU contents were lost fails `IsCreated` and is rebuilt
            // below.
            if (cache.TryGetValue(portrait, out var cached) && cached != null && cached.IsCreated())
            {
                return cached;
            }
            if (!EnsureCircleMaterial())
            {
                return null;
            }
            // A stale entry is destroyed before it is replaced, so its GPU memory does not leak.
            if (cached != null)
            {
                DestroyResource(cached);
            }
            cached = new RenderTexture(portrait.width, portrait.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
            {
                name = portrait.name + " (circular portrait)",
                useMipMap = true,
                autoGenerateMips = false,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 0,
                hideFlags = HideFlags.HideAndDontSave
            };
            cached.Create();

            var previous = RenderTexture.active;
            var previousSRgb = GL.sRGBWrite;
            Texture2D backgroundMask = null;
            try
            {
                if (removePaper)
                {
                    backgroundMask = MapCultivatorPortraitBackground.CreatePaperMask(portrait);
                }
                // The material is shared with `Backdrop`, so portrait mode must be set on every
                // call.
                _circleMaterial.SetFloat("_Backdrop", 0f);
                // Edge softness scales with size. For a 256-pixel portrait it is 0.75/256 ≈
                // 0.0029, so a larger texture gets a relatively thinner feather.
                _circleMaterial.SetFloat("_Feather", 0.75f / Mathf.Min(portrait.width, portrait.height));
                _circleMaterial.SetTexture("_BackgroundMask", backgroundMask != null ? backgroundMask : Texture2D.blackTexture);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(portrait, cached, _circleMaterial);
                // `autoGenerateMips` is off, so the mip chain is built by hand after the blit.
                cached.GenerateMips();
            }
            catch
            {
                // A failed render is destroyed and never cached, and the exception still reaches
                // the caller.
                DestroyResource(cached);
                throw;
            }
            finally
            {
                // The mask is reset to black before it is destroyed, so the material never keeps a
                // reference to a destroyed texture.
                _circleMaterial.SetTexture("_BackgroundMask", Texture2D.blackTexture);
                DestroyResource(backgroundMask);
                RenderTexture.active = previous;
                GL.sRGBWrite = previousSRgb;
            }
            cache[portrait] = cached;
            return cached;
        }

        private static bool EnsureCircleMaterial()
        {
            if (_circleMaterial != null)
            {
                return true;
            }
            // When the shader is missing, false is returned without caching anything, so each
            // later call tries the load again.
            var shader = Resources.Load<Shader>("MapCultivatorPortraitCircle");
            if (shader == null)
            {
                return false;
            }
            _circleMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // The radius is set only here, when the material is created, because no other code
            // changes it.
            _circleMaterial.SetFloat("_Radius", PortraitRadius);
            return true;
        }

        internal static UnityEngine.RenderTexture Backdrop()
        {
            if (_backdrop != null && _backdrop.IsCreated())
            {
                return _backdrop;
            }
            if (!EnsureCircleMaterial())
            {
                return null;
            }
            // Clears a backdrop that still exists but has lost its GPU contents.
            DestroyResource(_backdrop);
            _backdrop = new RenderTexture(TextureSize, TextureSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
            {
                name = "Cultivator shared affiliation backdrop",
                useMipMap = true,
                autoGenerateMips = false,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            _backdrop.Create();
            var previous = RenderTexture.active;
            var previousSRgb = GL.sRGBWrite;
            try
            {
                _circleMaterial.SetFloat("_Backdrop", 1f);
                _circleMaterial.SetFloat("_Feather", 0.75f / TextureSize);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                // In backdrop mode, a white source is drawn through the shader, so the result is a
                // plain circle that callers tint.
                Graphics.Blit(Texture2D.whiteTexture, _backdrop, _circleMaterial);
                _backdrop.GenerateMips();
            }
            catch
            {
                DestroyResource(_backdrop);
                // The field is cleared so the next call starts a fresh render.
                _backdrop = null;
                throw;
            }
            finally
            {
                // Switches the shared material back to portrait mode so later portrait blits are
                // not affected.
                _circleMaterial.SetFloat("_Backdrop", 0f);
                RenderTexture.active = previous;
                GL.sRGBWrite = previousSRgb;
            }
            return _backdrop;
        }

        /// <summary>
        /// Tints the shared backdrop with the affiliation's RGB. Its alpha is replaced by the
        /// clamped opacity, so the colour's own alpha is ignored here. `Color` is a struct, so the
        /// caller's value does not change.
        /// </summary>
        internal static void DrawBackground(UnityEngine.Rect rect, UnityEngine.Color affiliation, float opacity = 1f)
        {
            var backdrop = Backdrop();
            if (backdrop == null)
            {
                return;
            }
            var previousColor = GUI.color;
            try
            {
                affiliation.a = Mathf.Clamp01(opacity);
                GUI.color = affiliation;
                GUI.DrawTexture(rect, backdrop);
            }
            finally
            {
                GUI.color = previousColor;
            }
        }

        internal static void Draw(UnityEngine.Rect rect, UnityEngine.Color affiliation, bool selected,
            int realm, float opacity = 1f)
        {
            // Zero or negative sizes draw nothing and skip building the overlays.
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            EnsureOverlays();
            var previousColor = GUI.color;
            var previousContentColor = GUI.contentColor;
            var previousEnabled = GUI.enabled;
            try
            {
                GUI.enabled = true;
                GUI.contentColor = Color.white;
                var imageColor = new Color(1f, 1f, 1f, Mathf.Clamp01(opacity));
                GUI.color = imageColor;
                var frame = Texture(realm);
                if (frame != null)
                {
                    GUI.DrawTexture(rect, frame, ScaleMode.StretchToFill, true);
                }
                // Unlike `DrawBackground`, the affiliation alpha is kept and multiplied by
                // opacity: 0.8 alpha at 0.5 opacity draws at 0.4.
                affiliation.a = Mathf.Clamp01(affiliation.a) * imageColor.a;
                GUI.color = affiliation;
                GUI.DrawTexture(rect, _affiliation, ScaleMode.StretchToFill, true);
                if (selected)
                {
                    GUI.color = imageColor;
                    // The selection ring is drawn last, so it sits above the frame and the
                    // affiliation dot.
                    GUI.DrawTexture(rect, _selection, ScaleMode.StretchToFill, true);
                }
            }
            finally
            {
                GUI.color = previousColor;
                GUI.contentColor = previousContentColor;
                GUI.enabled = previousEnabled;
            }
        }

        /// <summary>
        /// Realm textures come from Resources or the style and are only dropped, not destroyed; the
        /// next `Texture` call loads them again.
        /// </summary>
        internal static void Release()
        {
            foreach (var cached in CircularPortraits.Values)
            {
                DestroyResource(cached);
            }
            CircularPortraits.Clear();
            foreach (var cached in AffiliationPortraits.Values)
            {
                DestroyResource(cached);
            }
            AffiliationPortraits.Clear();
            DestroyResource(_backdrop);
            _backdrop = null;
            DestroyResource(_circleMaterial);
            _circleMaterial = null;
            DestroyResource(_affiliation);
            _affiliation = null;
            DestroyResource(_selection);
            _selection = null;
            for (var index = 0; index < RealmTextures.Length; index++)
            {
                RealmTextures[index] = null;
            }
        }

        /// <summary>
        /// Builds both overlays from scratch if either one is missing.
        /// </summary>
        private static void EnsureOverlays()
        {
            if (_affiliation != null && _selection != null)
            {
                return;
            }
            var affiliation = new Color32[TextureSize * TextureSize];
            var selection = new Color32[affiliation.Length];
            var gold = new Color(0.98f, 0.94f, 0.79f, 1f);
            for (var y = 0; y < TextureSize; y++)
            {
                for (var x = 0; x < TextureSize; x++)
                {
                    // Pixel centres sit at +0.5, so an offset of 256 measures from the exact
                    // centre of the 512-pixel texture.
                    var fromCenter = x + 0.5f - 256f;
                    var y0 = y + 0.5f - 256f;
                    var distance = Mathf.Sqrt(fromCenter * fromCenter + y0 * y0);
                    // Distance to a point 231 pixels below the centre in texture rows. With
                    // `Coverage(5.5 - distance)`, this gives a dot about 5.5 pixels in radius near
                    // the bottom edge.
                    var ringDistance = Mathf.Sqrt(fromCenter * fromCenter + (y0 + 231f) * (y0 + 231f));
                    affiliation[y * TextureSize + x] = new Color(1f, 1f, 1f,
                        Coverage(5.5f - ringDistance));
                    // A ring of radius 249 with a half-width of 1.6. A pixel at distance 249 gets
                    // `Coverage(1.6)`, which is 1; at 251 it gets `Coverage(-0.4)`, which is about
                    // 0.14.
                    gold.a = Coverage(1.6f - Mathf.Abs(distance - 249f));
                    selection[y * TextureSize + x] = gold;
                }
            }
            _affiliation = CreateTexture("Cultivator sect marker", affiliation);
            _selection = CreateTexture("Cultivator circular selection", selection);
        }

        private static Texture2D CreateTexture(string name, Color32[] pixels)
        {
            var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true, false)
            { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 0,
              hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels32(pixels);
            // Builds the mipmaps, then drops the CPU copy of the pixels, so the texture can't be
            // read back afterwards.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Turns a signed distance inside an edge into soft coverage over 1.5 pixels: -0.75 gives
        /// 0, 0 gives 0.5, and 0.75 or more gives 1.
        /// </summary>
        private static float Coverage(float insideDistance)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.75f, 0.75f, insideDistance));
        }

        private static void DestroyResource(UnityEngine.Object resource)
        {
            // Unity's overloaded null check also skips objects that are already destroyed.
            if (resource == null)
            {
                return;
            }
            if (resource is RenderTexture renderTexture)
            {
                // Frees the render texture's GPU memory at once instead of waiting for the object
                // to be destroyed.
                renderTexture.Release();
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(resource);
            }

            else
            {
                // `Destroy` can't be used outside play mode, so edit mode needs
                // `DestroyImmediate`.
                UnityEngine.Object.DestroyImmediate(resource);
            }
        }
    }
}
