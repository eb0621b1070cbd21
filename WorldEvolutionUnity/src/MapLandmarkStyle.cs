/*
 * Supplies the art, sizes, screen rectangles, hit tests and GUI drawing for map landmarks,
 * switching every answer on whether MapVisualRenderer.IsCultivationAtlas is set. MapLandmarkStyle
 * is an editable asset holding ink-mode textures, base sizes and the normalized visible outline of
 * each texture. MapLandmarkArtwork loads that asset lazily, and its methods build on one another:
 * Size feeds Bounds, Bounds gives the rectangle that InkBounds, ContainsInk and Draw take. Callers
 * should compute the rectangle with Bounds for the same kind and zoom before hit testing or
 * drawing.
 */
using System;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>开源正式样式入口；数值只来自资源或开源默认值。</summary>
    [CreateAssetMenu(menuName = "World Evolution/Map Landmark Style")]
    public sealed class MapLandmarkStyle : ScriptableObject
    {
        /// <summary>
        /// Ink-mode textures, one per landmark kind; Texture returns outpost for Outpost and any
        /// kind not matched.
        /// </summary>
        public Texture2D sectGate;
        public Texture2D outpost;
        public Texture2D grotto;
        public Texture2D spiritVein;
        public Texture2D secretRealm;
        public Texture2D selectionRing;

        /// <summary>
        /// Base sizes at 1× map scale; Size multiplies them by MapVisualRenderer.SymbolScale and
        /// passes them on with the zoom.
        /// </summary>
        [Header("1×地图尺寸；与地图同比例缩放")]
        [Min(24)] public float sectGateSize = 98;
        [Min(24)] public float outpostSize = 104;
        [Min(24)] public float grottoSize = 104;
        [Min(24)] public float spiritVeinSize = 102;
        [Min(24)] public float secretRealmSize = 106;

        /// <summary>
        /// Each rect gives x, y, width and height as fractions of the drawn rectangle, measured
        /// from its top-left, as InkBounds applies them.
        /// </summary>
        [Header("可见轮廓（贴图归一化坐标）")]
        public Rect sectGateInk = new Rect(.0390625f, .2519531f, .921875f, .6660156f);
        public Rect outpostInk = new Rect(.0390625f, .3027344f, .921875f, .6191406f);
        public Rect grottoInk = new Rect(.0390625f, .3046875f, .9199219f, .6171875f);
        public Rect spiritVeinInk = new Rect(.0410156f, .2871094f, .9199219f, .6328125f);
        public Rect secretRealmInk = new Rect(.0390625f, .3085938f, .9199219f, .6113281f);
    }

    internal static class MapLandmarkArtwork
    {
        /// <summary>
        /// Cached asset; stays null until a load succeeds.
        /// </summary>
        static MapLandmarkStyle _style;

        internal static MapLandmarkStyle Style
        {
            get
            {
                // Unity's null check is also true for a destroyed asset, so a missing or destroyed
                // style makes every access try Resources.Load again.
                if (_style == null) _style = Resources.Load<MapLandmarkStyle>("MapLandmarks/Style");
                return _style;
            }
        }

        /// <summary>
        /// A capital is always a SectGate; otherwise the city and province names are joined (C#
        /// treats a null part as empty) and searched ordinally for either of two substrings, giving
        /// Grotto on a match and Outpost otherwise.
        /// </summary>
        internal static MapLandmarkKind SettlementKind(bool capital, string cityName, string provinceName)
        {
            if (capital) return MapLandmarkKind.SectGate;
            var lore = cityName + provinceName;
            return lore.IndexOf("洞天", StringComparison.Ordinal) >= 0 ||
                lore.IndexOf("洞府", StringComparison.Ordinal) >= 0
                ? MapLandmarkKind.Grotto
                : MapLandmarkKind.Outpost;
        }

        internal static Texture2D Texture(MapLandmarkKind kind)
        {
            // 水墨母版为默认；客户端显式选择文化母版后，地标与其它实体共用
            // 浅石绿/古旧星芒色板，避免灰阶墨迹混入主地图。
            if (MapVisualRenderer.IsCultivationAtlas)
                return CultivationAtlasSymbols.Texture(kind);

            // Without a style asset there is no ink texture, so callers get null and Draw draws
            // nothing.
            var style = Style;
            if (style == null) return null;
            switch (kind)
            {
                case MapLandmarkKind.SectGate: return style.sectGate;
                case MapLandmarkKind.Grotto: return style.grotto;
                case MapLandmarkKind.SpiritVein: return style.spiritVein;
                case MapLandmarkKind.SecretRealm: return style.secretRealm;
                default: return style.outpost;
            }
        }

        /// <summary>
        /// Returns the on-screen edge length of a square landmark rectangle for the given zoom.
        /// </summary>
        internal static float Size(MapLandmarkKind kind, float zoom)
        {
            if (MapVisualRenderer.IsCultivationAtlas)
            {
                MapGeneratedIcon rasterIcon;
                // Generated raster icons use 40 for SpiritVein, 44 for SectGate and 52 for the
                // rest, scaled by EntityScale; without one, each kind has its own fallback base.
                if (MapGeneratedIcons.Landmark(kind, out rasterIcon))
                    return (kind == MapLandmarkKind.SpiritVein ? 40
                         : kind == MapLandmarkKind.SectGate ? 44
                         : 52) * MapIconSizing.EntityScale(zoom);
                switch (kind)
                {
                    case MapLandmarkKind.SectGate:
                        return 30 * MapIconSizing.EntityScale(zoom);
                    case MapLandmarkKind.Grotto:
                        return 24 * MapIconSizing.EntityScale(zoom);
                    case MapLandmarkKind.SpiritVein:
                        return 44 * MapIconSizing.EntityScale(zoom);
                    case MapLandmarkKind.Outpost:
                        return 8 * MapIconSizing.EntityScale(zoom);
                    default:
                        return 52 * MapIconSizing.EntityScale(zoom);
                }
            }

            // Fallback bases apply only when no style asset loads: 98 for SectGate, 104 for every
            // other kind.
            var style = Style;
            var value = kind == MapLandmarkKind.SectGate ? 98
                : (kind == MapLandmarkKind.Grotto || kind == MapLandmarkKind.SecretRealm) ? 104
                : 104;
            float size = value;
            if (style != null)
                switch (kind)
                {
                    case MapLandmarkKind.SectGate: size = style.sectGateSize; break;
                    case MapLandmarkKind.Grotto: size = style.grottoSize; break;
                    case MapLandmarkKind.SpiritVein: size = style.spiritVeinSize; break;
                    case MapLandmarkKind.SecretRealm: size = style.secretRealmSize; break;
                    default: size = style.outpostSize; break;
                }
            return MapIconSizing.Size(size * MapVisualRenderer.SymbolScale, zoom);
        }

        /// <summary>
        /// Turns a ground anchor into the drawing rectangle for the kind at this zoom.
        /// </summary>
        internal static Rect Bounds(Vector2 ground, MapLandmarkKind kind, float zoom)
        {
            var size = Size(kind, zoom);

            // Atlas symbols are centred on the ground point.
            if (MapVisualRenderer.IsCultivationAtlas)
                return new Rect(ground.x - size * .5f, ground.y - size * .5f,
                    size, size);

            // 水墨母版：墨迹锚点为全图底部中心。外矩形体积不变，只将墨迹下沿沉到地面。
            return new Rect(ground.x - size * .5f, ground.y - size * .921875f, size, size);
        }

        /// <summary>
        /// Maps the normalized ink outline into screen space; in atlas mode the whole rectangle
        /// counts.
        /// </summary>
        internal static Rect InkBounds(Rect rect, MapLandmarkKind kind)
        {
            if (MapVisualRenderer.IsCultivationAtlas) return rect;
            var style = Style;
            // Example with this fallback and rect (0,0,100,100): result is (4,25,92,67).
            var ink = new Rect(.04f, .25f, .92f, .67f);
            if (style != null)
                switch (kind)
                {
                    case MapLandmarkKind.SectGate: ink = style.sectGateInk; break;
                    case MapLandmarkKind.Grotto: ink = style.grottoInk; break;
                    case MapLandmarkKind.SpiritVein: ink = style.spiritVeinInk; break;
                    case MapLandmarkKind.SecretRealm: ink = style.secretRealmInk; break;
                    default: ink = style.outpostInk; break;
                }
            return new Rect(rect.x + rect.width * ink.x,
                rect.y + rect.height * ink.y,
                rect.width * ink.width,
                rect.height * ink.height);
        }

        /// <summary>
        /// Point-in-landmark test used with the rectangle from Bounds.
        /// </summary>
        internal static bool ContainsInk(Rect rect, MapLandmarkKind kind, Vector2 point)
        {
            // Generated icons hit on a padded box, and only while the generated atlas texture is
            // present.
            MapGeneratedIcon generatedIcon;
            if (MapVisualRenderer.IsCultivationAtlas &&
                MapGeneratedIcons.Landmark(kind, out generatedIcon))
                return MapGeneratedIcons.Atlas != null && InsetHit(rect).Contains(point);

            var texture = Texture(kind);
            if (MapVisualRenderer.IsCultivationAtlas)
            {
                // 紧凑图标的轮廓就是整张符号；不要再套水墨的上半部检测区。
                var pad = Mathf.Max(2, (28 - rect.width) * .5f);
                return texture != null && new Rect(rect.x - pad, rect.y - pad,
                    rect.width + 2 * pad, rect.height + 2 * pad).Contains(point);
            }

            var hit = InkBounds(rect, kind);
            // The cheap outline check runs first, so pixels are sampled only inside the ink box.
            if (!hit.Contains(point)) return false;
            // GetPixelBilinear needs a CPU-readable texture; a texture that is not readable never
            // hits.
            if (texture == null || !texture.isReadable) return false;
            var u = (point.x - rect.x) / rect.width;
            // GUI y grows downward while texture v grows upward, hence the flip.
            var v = 1f - (point.y - rect.y) / rect.height;
            // Pixels with alpha below 0.12 are treated as empty, so faint edges and transparent
            // gaps do not register clicks.
            return texture.GetPixelBilinear(u, v).a >= .12f;
        }

        /// <summary>
        /// Draws the landmark in rect with optional selection highlight and opacity multiplied into
        /// GUI.color alpha.
        /// </summary>
        internal static void Draw(Rect rect, MapLandmarkKind kind, bool selected = false,
            float opacity = 1f)
        {
            MapGeneratedIcon generatedIcon;
            if (MapVisualRenderer.IsCultivationAtlas &&
                MapGeneratedIcons.Landmark(kind, out generatedIcon))
            {
                if (selected)
                {
                    var selectedColor = GUI.color;
                    GUI.color = new Color(1, 1, 1, opacity);
                    GUI.DrawTexture(new Rect(rect.x - 2, rect.y - 2,
                            rect.width + 4, rect.height + 4),
                        CultivationAtlasSymbols.SelectionTexture,
                        ScaleMode.StretchToFill, true);
                    GUI.color = selectedColor;
                }
                // If the generated icon fails to draw, control falls through to the texture path
                // below.
                if (MapGeneratedIcons.Draw(rect, generatedIcon, opacity))
                {
                    if (kind == MapLandmarkKind.SectGate)
                        MapAmbientMotion.DrawBanner(rect, opacity);
                    return;
                }
            }

            var texture = Texture(kind);
            if (texture == null) return;
            // GUI colour, content colour and enabled state are saved and restored in finally, so
            // later GUI code is unaffected even if drawing throws.
            var color = GUI.color;
            var content = GUI.contentColor;
            var enabled = GUI.enabled;
            try
            {
                // Forcing enabled and white content keeps disabled-GUI tinting from dimming the
                // art.
                GUI.enabled = true;
                GUI.contentColor = Color.white;
                GUI.color = new Color(1, 1, 1, opacity);
                if (selected && MapVisualRenderer.IsCultivationAtlas)
                    // 与未选地标同画布、外扩 2px 的星芒底框；地标图标大小保持不变。
                    GUI.DrawTexture(new Rect(rect.x - 2, rect.y - 2,
                            rect.width + 4, rect.height + 4),
                        CultivationAtlasSymbols.SelectionTexture,
                        ScaleMode.StretchToFill, true);
                else if (selected && Style != null && Style.selectionRing != null)
                    GUI.DrawTexture(new Rect(rect.x - rect.width * .12f,
                            rect.y + rect.height * .52f,
                            rect.width * 1.24f, rect.height * .64f),
                        Style.selectionRing, ScaleMode.StretchToFill, true);
                // Atlas symbols are drawn through CultivationAtlasSymbols with a fixed colour; ink
                // textures keep aspect ratio inside rect.
                if (MapVisualRenderer.IsCultivationAtlas)
                    CultivationAtlasSymbols.Draw(rect, texture,
                        new Color32(45, 62, 50, 255), false, opacity);
                else
                    GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
                if (MapVisualRenderer.IsCultivationAtlas && kind == MapLandmarkKind.SectGate)
                    // 文化山门的旌旗绘制在符号之后，叠在山门柱上。
                    MapAmbientMotion.DrawBanner(rect, opacity);
            }
            finally
            {
                GUI.color = color;
                GUI.contentColor = content;
                GUI.enabled = enabled;
            }
        }

        /// <summary>
        /// Same padding rule as the atlas branch of ContainsInk: small rectangles grow to about 28
        /// px, larger ones by 2 px per side.
        /// </summary>
        static Rect InsetHit(Rect rect)
        {
            var pad = Mathf.Max(2, (28 - rect.width) * .5f);
            return new Rect(rect.x - pad, rect.y - pad,
                rect.width + 2 * pad, rect.height + 2 * pad);
        }
    }
}
