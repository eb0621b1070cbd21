/*
 * Supplies military map symbols. It maps unit-type strings to symbol kinds and fixed labels, and
 * lazily loads silhouette masks from Resources. It derives a dark ink from a country colour and
 * draws masks and count text with two outline rings made of eight offset copies. The drawing
 * helpers change GUI.color or a style's text colour and restore it in finally blocks.
 */
using UnityEngine;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    internal static class MapArmySymbols
    {
        /// <summary>
        /// Slots follow the names array in Load: 0 infantry, 1 cavalry, 2 archer, 3 garrison.
        /// </summary>
        static readonly Texture2D[] Masks = new Texture2D[4];
        /// <summary>
        /// Set before loading, so a missing mask is logged once and never retried; its slot stays
        /// null and Draw skips it.
        /// </summary>
        static bool _loaded;
        /// <summary>
        /// Four axis and four diagonal unit directions; the diagonals are normalised so the ring
        /// has even thickness.
        /// </summary>
        static readonly Vector2[] OutlineOffsets = {
            Vector2.up, Vector2.down, Vector2.left, Vector2.right,
            new Vector2(0.7071f, 0.7071f), new Vector2(-0.7071f, 0.7071f),
            new Vector2(0.7071f, -0.7071f), new Vector2(-0.7071f, -0.7071f)
        };
        static readonly Color Edge = new Color32(29, 38, 43, 255);
        static readonly Color Halo = new Color32(255, 249, 222, 255);

        /// <summary>
        /// Matching trims and ignores case, so " Cavalry " maps to Cavalry. Null, blank or unknown
        /// types become Generic.
        /// </summary>
        internal static ArmySymbolKind Kind(string unitType)
        {
            if (string.IsNullOrWhiteSpace(unitType))
                return ArmySymbolKind.Generic;
            switch (unitType.Trim().ToLowerInvariant())
            {
            case "infantry": return ArmySymbolKind.Infantry;
            case "cavalry": return ArmySymbolKind.Cavalry;
            case "archer": return ArmySymbolKind.Archer;
            default: return ArmySymbolKind.Generic;
            }
        }

        /// <summary>
        /// Generic and any unlisted value fall through to the default label.
        /// </summary>
        internal static string Label(ArmySymbolKind kind)
        {
            switch (kind)
            {
            case ArmySymbolKind.Infantry: return "步兵";
            case ArmySymbolKind.Cavalry: return "骑兵";
            case ArmySymbolKind.Archer: return "弓兵";
            default: return "野战军";
            }
        }

        /// <summary>
        /// Generic shares the infantry mask in slot 0.
        /// </summary>
        internal static Texture2D Texture(ArmySymbolKind kind)
        {
            Load();
            return Masks[kind == ArmySymbolKind.Archer ? 2
                : kind == ArmySymbolKind.Cavalry ? 1 : 0];
        }

        internal static Texture2D GarrisonTexture
        {
            get { Load(); return Masks[3]; }
        }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            string[] names = { "Infantry", "Cavalry", "Archer", "Garrison" };
            for (int i = 0; i < names.Length; i++)
            {
                Masks[i] = Resources.Load<Texture2D>(
                    "MapMilitarySymbols/" + names[i]
                );
                if (Masks[i] == null)
                    Debug.LogError("Missing map military silhouette: "
                        + names[i]);
            }
        }

        /// <summary>
        /// An unparseable colour falls back to a fixed one. The colour is mixed 45% toward Edge,
        /// then scaled so its brightest channel is at most 0.43. White becomes about (0.601, 0.617,
        /// 0.626) and is then scaled by 0.687 to about (0.413, 0.424, 0.43).
        /// </summary>
        internal static Color CountryInk(string htmlColor)
        {
            if (!ColorUtility.TryParseHtmlString(htmlColor, out Color color))
                color = new Color32(61, 151, 135, 255);
            color = Color.Lerp(color, Edge, 0.45f);
            float brightest = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (brightest > 0.43f)
                color *= 0.43f / brightest;
            color.a = 1f;
            return color;
        }

        /// <summary>
        /// Layers from back to front: a dark Edge ring at outline+0.7, a Halo ring at outline, then
        /// the mask tinted with ink. A null mask draws nothing.
        /// </summary>
        internal static void Draw(
            Rect rect,
            Texture2D mask,
            Color ink,
            float outline = 2f
        )
        {
            if (mask == null) return;
            Color previous = GUI.color;
            try
            {
                DrawOutline(rect, mask, Edge, outline + 0.7f);
                DrawOutline(rect, mask, Halo, outline);
                GUI.color = ink;
                GUI.DrawTexture(rect, mask, ScaleMode.ScaleToFit, true);
            }
            finally { GUI.color = previous; }
        }

        /// <summary>
        /// Eight copies of the mask shifted by thickness along each offset form a ring around the
        /// silhouette.
        /// </summary>
        static void DrawOutline(
            Rect rect, Texture2D mask, Color color, float thickness
        )
        {
            GUI.color = color;
            foreach (Vector2 offset in OutlineOffsets)
                GUI.DrawTexture(
                    new Rect(
                        rect.position + offset * thickness,
                        rect.size
                    ),
                    mask,
                    ScaleMode.ScaleToFit,
                    true
                );
        }

        /// <summary>
        /// Eight Halo-coloured copies of the text form the outline, then the ink copy is drawn on
        /// top. The style's normal text colour is restored in finally, even if drawing throws.
        /// </summary>
        internal static void DrawCount(
            Rect rect,
            string count,
            GUIStyle style,
            Color ink,
            float outline = 1.4f
        )
        {
            Color normal = style.normal.textColor;
            try
            {
                AtlasUiArtwork.SetLabelTextColor(style, Halo);
                foreach (Vector2 offset in OutlineOffsets)
                    AtlasText.Label(
                        new Rect(
                            rect.position + offset * outline,
                            rect.size
                        ),
                        count,
                        style
                    );
                AtlasUiArtwork.SetLabelTextColor(style, ink);
                AtlasText.Label(rect, count, style);
            }
            finally
            {
                AtlasUiArtwork.SetLabelTextColor(style, normal);
            }
        }
    }
}
