using System;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Generated raster icons of the cultivation atlas, kept in one sheet
    /// (Resources/MapGeneratedIcons/Atlas): square cells side by side in MapGeneratedIcon order.
    /// Without the sheet nothing is drawn and callers fall back to their own symbols.
    /// </summary>
    internal static class MapGeneratedIcons
    {
        private const string AtlasPath = "MapGeneratedIcons/Atlas";
        private static readonly int IconCount = Enum.GetValues(typeof(MapGeneratedIcon)).Length;
        private static Texture2D _atlas;
        private static bool _loaded;

        internal static Texture2D Atlas
        {
            get
            {
                if (!_loaded)
                {
                    // Marked loaded first, so a missing sheet is looked up once.
                    _loaded = true;
                    _atlas = Resources.Load<Texture2D>(AtlasPath);
                }
                return _atlas;
            }
        }

        internal static bool Draw(Rect rect, MapGeneratedIcon icon, float opacity = 1f)
        {
            Texture2D atlas = Atlas;
            if (atlas == null || rect.width <= 0f || rect.height <= 0f) return false;
            float cell = 1f / IconCount;
            Color oldColor = GUI.color;
            try
            {
                GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * Mathf.Clamp01(opacity));
                GUI.DrawTextureWithTexCoords(rect, atlas, new Rect((int)icon * cell, 0f, cell, 1f), true);
            }
            finally
            {
                GUI.color = oldColor;
            }
            return true;
        }

        /// <summary>
        /// A small faction-coloured seal in the icon's lower right corner, with a dark rim, telling
        /// whose sect the icon belongs to.
        /// </summary>
        internal static void FactionMark(Rect rect, Color color, float opacity = 1f)
        {
            float size = Mathf.Max(4f, rect.width * 0.3f);
            var seal = new Rect(rect.xMax - size, rect.yMax - size, size, size);
            float rim = Mathf.Max(1f, size * 0.15f);
            Color oldColor = GUI.color;
            try
            {
                float alpha = oldColor.a * Mathf.Clamp01(opacity);
                GUI.color = new Color(0.11f, 0.15f, 0.17f, alpha);
                GUI.DrawTexture(seal, Texture2D.whiteTexture);
                GUI.color = new Color(color.r, color.g, color.b, alpha * color.a);
                GUI.DrawTexture(new Rect(seal.x + rim, seal.y + rim, size - rim * 2f, size - rim * 2f), Texture2D.whiteTexture);
            }
            finally
            {
                GUI.color = oldColor;
            }
        }

        /// <summary>
        /// The generated icon that stands for a landmark on the cultivation atlas: a sect gate
        /// flies its pennant; grottoes and outposts keep their artwork.
        /// </summary>
        internal static bool Landmark(MapLandmarkKind kind, out MapGeneratedIcon icon)
        {
            switch (kind)
            {
                case MapLandmarkKind.SectGate: icon = MapGeneratedIcon.Pennant; return true;
                case MapLandmarkKind.SpiritVein: icon = MapGeneratedIcon.SpiritVein; return true;
                case MapLandmarkKind.SecretRealm: icon = MapGeneratedIcon.SecretRealm; return true;
                default: icon = MapGeneratedIcon.Report; return false;
            }
        }
    }
}
