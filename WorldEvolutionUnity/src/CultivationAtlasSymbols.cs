/*
 * Supplies map symbol textures for the cultivation atlas and draws them with a halo. Unit and
 * landmark textures are loaded from Resources under MapAtlasSymbols and cached in static fields
 * and dictionaries. The selection ring and the outpost dot are instead built as vector drawings
 * and rendered once into 128-pixel textures through the CultivationAtlas shader. Release empties
 * every cache, so the next property or method call reloads or rebuilds its texture.
 */
namespace WorldEvolution.Unity
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;

    internal static class CultivationAtlasSymbols
    {
        private static readonly Dictionary<MapLandmarkKind, Texture2D> Textures = new Dictionary<MapLandmarkKind, Texture2D>();
        private static readonly Dictionary<string, Texture2D> SpeciesTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// One-pixel directions that Draw shifts a copy of the texture along, outlining the symbol
        /// on all four sides.
        /// </summary>
        private static readonly Vector2[] HaloOffsets = new[] { Vector2.up, Vector2.down, Vector2.left, Vector2.right };
        private static Texture2D _unit, _selection, _settlement;

        /// <summary>
        /// Returns 49 points around the centre (30,30) of a 60-unit canvas, one every 7.5 degrees;
        /// the 49th sits at angle 2π and repeats the first, closing the loop. For radius 26 the
        /// ring spans 4 to 56 on each axis.
        /// </summary>
        private static Vector2[] Circle(float radius)
        {
            var points = new Vector2[49];
            for (int i = 0; i < points.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                points[i] = new Vector2(30f + Mathf.Cos(angle) * radius, 30f + Mathf.Sin(angle) * radius);
            }
            return points;
        }

        internal static Texture2D UnitTexture
        {
            get { if (_unit != null) return _unit; return _unit = Load("Cultivator"); }
        }

        internal static Texture2D SelectionTexture
        {
            get
            {
                if (_selection != null) return _selection;
                // The 60 by 60 canvas matches the centre that Circle assumes.
                var drawing = new CultivationAtlasDrawing(60f, 60f, false);
                drawing.Stroke(Circle(26f), 3.5f, CultivationAtlasStyle.Cinnabar, false);
                return _selection = Rasterize(drawing, "Cinnabar selection ring");
            }
        }

        internal static Texture2D UnitTextureFor(string species)
        {
            string file;
            switch (species)
            {
                case "fox": file = "Fox"; break;
                case "tiger": file = "Tiger"; break;
                case "serpent": file = "Serpent"; break;
                case "dragon": file = "Dragon"; break;
                case "zheng": file = "Zheng"; break;
                case "gudiao": file = "Gudiao"; break;
                case "zhuyan": file = "Zhuyan"; break;
                case "feiyi": file = "Feiyi"; break;
                case "zhuhuai": file = "Zhuhuai"; break;
                case "dangkang": file = "Dangkang"; break;
                case "boshi": file = "Boshi"; break;
                case "fei": file = "Fei"; break;
                // Unlisted or null species keys fall back to the generic cultivator texture.
                default: return UnitTexture;
            }
            Texture2D texture;
            if (SpeciesTextures.TryGetValue(file, out texture)) return texture;
            var loaded = Load(file);
            // A species whose file is missing is cached as the cultivator texture, so its load and
            // error log happen only once.
            SpeciesTextures[file] = loaded != null ? loaded : UnitTexture;
            return SpeciesTextures[file];
        }

        internal static Texture2D Texture(MapLandmarkKind kind)
        {
            if (kind == MapLandmarkKind.Outpost)
            {
                if (_settlement != null) return _settlement;
                var drawing = new CultivationAtlasDrawing(60f, 60f, false);
                // Outposts are not loaded from a file but drawn as a filled white disc, which Draw
                // then tints with the ink colour.
                drawing.Polygon(Circle(24f), Color.white, false);
                return _settlement = Rasterize(drawing, "Settlement point");
            }
            Texture2D texture;
            if (Textures.TryGetValue(kind, out texture)) return texture;
            var loaded = Load(kind.ToString());
            // A missing landmark is cached as null, so later calls return null at once without
            // logging again, and Draw silently skips it.
            Textures[kind] = loaded;
            return loaded;
        }

        private static Texture2D Load(string name)
        {
            var texture = Resources.Load<Texture2D>("MapAtlasSymbols/" + name);
            if (texture == null)
                Debug.LogError("Missing editable atlas SVG mask: " + name);
            return texture;
        }

        /// <summary>
        /// Draws four offset copies in paper, or in cinnabar when selected, then the inked copy on
        /// top; both share the given opacity. GUI.color is restored in the finally block even if
        /// drawing throws.
        /// </summary>
        internal static void Draw(Rect rect, Texture2D texture, Color ink, bool selected = false, float opacity = 1f)
        {
            if (texture == null) return;
            Color previous = GUI.color;
            try
            {
                Color cartouche = selected ? CultivationAtlasStyle.Cinnabar : CultivationAtlasStyle.Paper;
                cartouche.a = opacity;
                GUI.color = cartouche;
                // A selected symbol gets a wider halo, 1.5 pixels instead of 0.9.
                float spread = selected ? 1.5f : 0.9f;
                for (int i = 0; i < HaloOffsets.Length; i++)
                    GUI.DrawTexture(new Rect(rect.position + HaloOffsets[i] * spread, rect.size), texture, ScaleMode.StretchToFill, true);
                ink.a = opacity;
                GUI.color = ink;
                GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
            }
            finally { GUI.color = previous; }
        }

        /// <summary>
        /// Renders the drawing into a temporary render texture and copies the result into a new
        /// linear, mipmap-free texture. All intermediate objects are freed, and the previously
        /// active render target is restored.
        /// </summary>
        private static Texture2D Rasterize(CultivationAtlasDrawing drawing, string name)
        {
            const int size = 128;
            Mesh mesh = null;
            Material mat = null;
            RenderTexture target = null;
            RenderTexture previousTarget = RenderTexture.active;
            CommandBuffer cb = null;
            Texture2D texture = null;
            try
            {
                mesh = drawing.Build("Atlas " + name + " map symbol");
                mat = new Material(Resources.Load<Shader>("CultivationAtlas")) { hideFlags = HideFlags.HideAndDontSave };
                // Full unit view with a white geography texture, so the shader is assumed to pass
                // the drawing's own colours through unchanged.
                mat.SetVector("_AtlasView", new Vector4(0f, 0f, 1f, 1f));
                mat.SetTexture("_AtlasGeography", Texture2D.whiteTexture);
                mat.SetMatrix("_AtlasProjection", GL.GetGPUProjectionMatrix(Matrix4x4.identity, true));
                target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                cb = new CommandBuffer();
                cb.SetRenderTarget(target);
                cb.ClearRenderTarget(false, true, Color.clear);
                // Draws submesh 0 using shader pass 1 of the material.
                cb.DrawMesh(mesh, Matrix4x4.identity, mat, 0, 1);
                Graphics.ExecuteCommandBuffer(cb);
                texture = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
                {
                    name = "Geographic atlas " + name,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // ReadPixels copies from whichever render texture is active, so the target must be
                // set active before this call.
                RenderTexture.active = target;
                texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                texture.Apply(false, false);
            }
            finally
            {
                RenderTexture.active = previousTarget;
                if (cb != null) cb.Release();
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
                if (mat != null) UnityEngine.Object.DestroyImmediate(mat);
            }
            return texture;
        }

        /// <summary>
        /// Only the two generated textures are destroyed; loaded assets are just dropped from the
        /// caches, since they belong to Resources.
        /// </summary>
        internal static void Release()
        {
            Textures.Clear();
            SpeciesTextures.Clear();
            if (_selection != null) UnityEngine.Object.DestroyImmediate(_selection);
            if (_settlement != null) UnityEngine.Object.DestroyImmediate(_settlement);
            _settlement = null;
            _selection = null;
            _unit = null;
        }
    }
}
