/*
 * Loads the dialogue textures from Resources by fixed names, caches them, and applies them to
 * IMGUI styles and nine-slice drawing. The texture properties all go through Load, which caches
 * hits and warns once per missing name. The Bind methods copy those textures and text colours into
 * every normal and on state of a GUIStyle, and set the border that BorderFor picks by texture
 * name. DrawSliced draws a texture at a fixed corner size during Repaint events.
 * ControlTransparency supplies the per-side margin that both the style overflow and the drawn rect
 * use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Resource-backed UI artwork used by the floating dialogues.
    /// Keep texture names stable; regenerate the images without changing this API.
    /// </summary>
    public static class AtlasUiArtwork
    {
        public const string ResourceRoot = "UI/Cultivation/Textures/";
        /// <summary>
        /// Screen size in pixels of each corner when DrawSurface draws the panel, whatever the
        /// border is in texture pixels.
        /// </summary>
        private const float SurfaceCornerSize = 13f;

        /// <summary>
        /// Only textures that loaded are stored here, so a missing texture is looked up again
        /// through Resources.Load on every access.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures
            = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Names that have already been warned about, so each missing texture logs at most once.
        /// </summary>
        private static readonly HashSet<string> MissingWarnings
            = new HashSet<string>();

        internal static Texture2D PanelBody
        {
            get { return Load("panel_body"); }
        }

        internal static Texture2D TitleBar
        {
            get { return Load("title_bar"); }
        }

        internal static Texture2D NeutralButton
        {
            get { return Load("button_neutral"); }
        }

        internal static Texture2D AccentButton
        {
            get { return Load("button_accent"); }
        }

        internal static Texture2D InputField
        {
            get { return Load("input_field"); }
        }

        internal static Texture2D SelectedTab
        {
            get { return Load("tab_selected"); }
        }

        /// <summary>
        /// Reads all six properties, which loads or retries every texture; true only when each one
        /// is present.
        /// </summary>
        internal static bool HasCompleteArtwork
        {
            get
            {
                return PanelBody != null && TitleBar != null && NeutralButton != null
                    && AccentButton != null && InputField != null && SelectedTab != null;
            }
        }

        private static Texture2D Load(string name)
        {
            Texture2D cached;
            // The cached != null check also catches an entry whose Unity object has since been
            // destroyed, which then reloads.
            if (Textures.TryGetValue(name, out cached) && cached != null) return cached;
            cached = Resources.Load<Texture2D>(ResourceRoot + name);
            if (cached != null) Textures[name] = cached;
            else if (MissingWarnings.Add(name))
                Debug.LogWarning("Floating UI artwork is missing: " + ResourceRoot + name);
            return cached;
        }

        public static RectOffset BorderFor(Texture2D texture)
        {
            if (texture == null) return new RectOffset();
            int horizontal;
            int vertical;
            // Matches the texture's asset name, which for textures from Load is the file name
            // under ResourceRoot. button_neutral and tab_selected use the default 8 by 8 border.
            switch (texture.name)
            {
                case "panel_body":
                    horizontal = 96;
                    vertical = 96;
                    break;
                case "title_bar":
                    horizontal = 96;
                    vertical = 48;
                    break;
                case "button_accent":
                    horizontal = 24;
                    vertical = 14;
                    break;
                case "input_field":
                    horizontal = 10;
                    vertical = 8;
                    break;
                default:
                    horizontal = 8;
                    vertical = 8;
                    break;
            }
            // Clamps each side to (size - 1) / 2 so that the two borders never cover the whole
            // texture. For example, a 64-pixel-wide panel_body gets min(96, 63 / 2 = 31) = 31 on
            // the left and right, which leaves two centre columns.
            return new RectOffset(
                Mathf.Min(horizontal, (texture.width - 1) / 2),
                Mathf.Min(horizontal, (texture.width - 1) / 2),
                Mathf.Min(vertical, (texture.height - 1) / 2),
                Mathf.Min(vertical, (texture.height - 1) / 2));
        }

        /// <summary>
        /// Per-side margin (x left, y right, z top, w bottom) in texture pixels, used as the style
        /// overflow and to enlarge the rect in DrawSliced; it is zero for every texture here.
        /// </summary>
        private static Vector4 ControlTransparency(Texture2D texture)
        {
            return Vector4.zero;
        }

        private static void AlignControlBackground(GUIStyle style, Texture2D texture)
        {
            // A null texture leaves the style's existing border and overflow unchanged.
            if (texture == null) return;
            style.border = BorderFor(texture);
            Vector4 overflow = ControlTransparency(texture);
            style.overflow = new RectOffset(
                Mathf.RoundToInt(overflow.x),
                Mathf.RoundToInt(overflow.y),
                Mathf.RoundToInt(overflow.z),
                Mathf.RoundToInt(overflow.w));
        }

        /// <summary>
        /// Picks the background for the on or off state the toggle is about to show. It realigns
        /// border and overflow only when the stored overflow differs from that texture's margin, so
        /// repeated calls with the same state do nothing.
        /// </summary>
        internal static GUIStyle PrepareToggle(GUIStyle style, bool on)
        {
            Texture2D current = on ? style.onNormal.background : style.normal.background;
            Vector4 overflow = ControlTransparency(current);
            int left = Mathf.RoundToInt(overflow.x);
            int right = Mathf.RoundToInt(overflow.y);
            int top = Mathf.RoundToInt(overflow.z);
            int bottom = Mathf.RoundToInt(overflow.w);
            if (style.overflow.left != left || style.overflow.right != right
                || style.overflow.top != top || style.overflow.bottom != bottom)
            {
                AlignControlBackground(style, current);
            }
            return style;
        }

        internal static void SetLabelTextColor(GUIStyle style, Color color)
        {
            // Writes the same colour into all eight normal and on states, so hover, press, focus
            // and selection never change the text colour.
            style.normal.textColor = style.hover.textColor
                = style.active.textColor = style.focused.textColor = color;
            style.onNormal.textColor = style.onHover.textColor
                = style.onActive.textColor = style.onFocused.textColor = color;
        }

        internal static void BindButton(
            GUIStyle style, bool primary, Color ink, Color highlight)
        {
            Texture2D background = primary ? AccentButton : NeutralButton;
            // ?? binds tighter than ?:, so a primary button uses the accent texture for both
            // states. A neutral button uses SelectedTab for its on states, or the neutral texture
            // if SelectedTab is missing.
            Bind(style, background, primary ? background : SelectedTab ?? background, ink, highlight);
            style.wordWrap = false;
            style.fontStyle = FontStyle.Normal;
        }

        internal static void BindSelected(GUIStyle style, Color ink, Color highlight)
        {
            Bind(style, SelectedTab, SelectedTab, ink, highlight);
            style.wordWrap = false;
            style.fontStyle = FontStyle.Normal;
        }

        internal static void BindInput(GUIStyle style, Color ink)
        {
            Bind(style, InputField, InputField, ink, ink);
        }

        internal static void BindToggle(GUIStyle style, Color ink, Color highlight)
        {
            Bind(style, NeutralButton, SelectedTab, ink, highlight);
            style.wordWrap = false;
            // fixedHeight 0 lets the height follow content and padding instead of a fixed value.
            style.padding = new RectOffset(10, 8, 4, 4);
            style.alignment = TextAnchor.MiddleLeft;
            style.fixedHeight = 0f;
        }

        private static void Bind(
            GUIStyle style, Texture2D background, Texture2D selected, Color ink, Color highlight)
        {
            // Border and overflow come from the off-state background only; on-state textures reuse
            // them unless PrepareToggle realigns.
            AlignControlBackground(style, background);
            // Only the normal state gets the ink colour; the hover, active, focused and all on
            // states get the highlight colour.
            SetState(style.normal, background, ink);
            SetState(style.hover, background, highlight);
            SetState(style.active, background, highlight);
            SetState(style.focused, background, highlight);
            SetState(style.onNormal, selected, highlight);
            SetState(style.onHover, selected, highlight);
            SetState(style.onActive, selected, highlight);
            SetState(style.onFocused, selected, highlight);
        }

        private static void SetState(GUIStyleState state, Texture2D texture, Color textColor)
        {
            // A missing texture keeps whatever background the state already had, while the text
            // colour is still applied.
            if (texture != null) state.background = texture;
            state.textColor = textColor;
        }

        /// <summary>Draws the usual opaque surface plate. Returns false if artwork is missing.</summary>
        internal static bool DrawSurface(Rect rect)
        {
            Texture2D surface = PanelBody;
            if (surface == null) return false;
            DrawSliced(rect, surface, BorderFor(surface), SurfaceCornerSize);
            return true;
        }

        /// <summary>
        /// Scales texture corners to a fixed pixel size while stretching edges/centre.
        /// This is the primary invariant for PNG regeneration: never scale corners with rect.
        /// </summary>
        public static void DrawSliced(
            Rect rect, Texture2D texture, RectOffset border, float cornerSize = 13f)
        {
            // Draws only in Repaint events, so layout and input passes do nothing; empty or
            // negative rects are skipped too.
            if (texture == null || Event.current == null || Event.current.type != EventType.Repaint
                || rect.width <= 0f || rect.height <= 0f) return;

            // Border sizes become UV fractions of the texture, so they match the normalised
            // coordinates used in the DrawPiece calls.
            float left = (float)border.left / texture.width;
            float right = (float)border.right / texture.width;
            float bottom = (float)border.bottom / texture.height;
            float top = (float)border.top / texture.height;

            // Corners shrink to half the rect on a small side. For a 20 by 100 rect with
            // cornerSize 13, w = 10, mw = 0 and h = 13, mh = 74, so the middle column is skipped.
            float w = Mathf.Min(cornerSize, rect.width * 0.5f);
            float h = Mathf.Min(cornerSize, rect.height * 0.5f);
            float mw = Mathf.Max(0f, rect.width - w * 2f);
            float mh = Mathf.Max(0f, rect.height - h * 2f);
            Vector4 transparency = ControlTransparency(texture);
            // Converts the transparent margin from texture pixels to screen pixels at the corner's
            // scale. The border > 0 guards avoid division by zero.
            float textureLeft = border.left > 0 ? w * transparency.x / border.left : 0f;
            float textureRight = border.right > 0 ? w * transparency.y / border.right : 0f;
            float textureTop = border.top > 0 ? h * transparency.z / border.top : 0f;
            float textureBottom = border.bottom > 0 ? h * transparency.w / border.bottom : 0f;
            // The texture's transparent alignment margin enlarges the drawn rect;
            // its corners retain the exact requested size.
            rect = Rect.MinMaxRect(
                rect.xMin - textureLeft,
                rect.yMin - textureTop,
                rect.xMax + textureRight,
                rect.yMax + textureBottom);
            // The middle widths are recomputed because the rect may have grown, while w and h stay
            // the same.
            mw = Mathf.Max(0f, rect.width - w * 2f);
            mh = Mathf.Max(0f, rect.height - h * 2f);

            // UV origin is bottom-left and GUI y grows downward, so the top row samples from 1 -
            // top up to 1.
            DrawPiece(texture,
                new Rect(rect.x, rect.y, w, h), new Rect(0, 1 - top, left, top));
            DrawPiece(texture,
                new Rect(rect.x + w, rect.y, mw, h), new Rect(left, 1 - top, 1 - left - right, top));
            DrawPiece(texture,
                new Rect(rect.xMax - w, rect.y, w, h), new Rect(1 - right, 1 - top, right, top));

            DrawPiece(texture,
                new Rect(rect.x, rect.y + h, w, mh), new Rect(0, bottom, left, 1 - top - bottom));
            DrawPiece(texture, new Rect(rect.x + w, rect.y + h, mw, mh),
                new Rect(left, bottom, 1 - left - right, 1 - top - bottom));
            DrawPiece(texture, new Rect(rect.xMax - w, rect.y + h, w, mh),
                new Rect(1 - right, bottom, right, 1 - top - bottom));

            DrawPiece(texture,
                new Rect(rect.x, rect.yMax - h, w, h), new Rect(0, 0, left, bottom));
            DrawPiece(texture,
                new Rect(rect.x + w, rect.yMax - h, mw, h), new Rect(left, 0, 1 - left - right, bottom));
            DrawPiece(texture,
                new Rect(rect.xMax - w, rect.yMax - h, w, h), new Rect(1 - right, 0, right, bottom));
        }

        /// <summary>
        /// Skips zero-sized pieces such as collapsed middles; the last argument draws the texture
        /// with alpha blending.
        /// </summary>
        private static void DrawPiece(Texture2D texture, Rect target, Rect uv)
        {
            if (target.width <= 0f || target.height <= 0f) return;
            GUI.DrawTextureWithTexCoords(target, texture, uv, true);
        }
    }
}
