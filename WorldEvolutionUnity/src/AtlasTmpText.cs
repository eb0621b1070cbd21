using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Draws IMGUI control text with TextMeshPro, so Chinese text stays sharp at every GUI scale.
    /// Each Repaint lays the text out in a pooled hidden TextMeshPro and draws its mesh in GUI
    /// pixel space. It is available only when the TMP font assets (Resources/Fonts/TMP) load;
    /// otherwise AtlasText leaves the text to the native controls.
    /// </summary>
    internal static class AtlasTmpText
    {
        private const string FontFolder = "Fonts/TMP/";
        private const string DefaultFont = "NotoSansSC-Regular";
        private static readonly Dictionary<string, TMP_FontAsset> Fonts = new Dictionary<string, TMP_FontAsset>();
        private static readonly List<TextMeshPro> Pool = new List<TextMeshPro>();
        private static int _used;

        internal static bool Available
        {
            get { return Application.isPlaying && FontFor(null) != null; }
        }

        /// <summary>Starts a GUI pass: the pooled texts are reused from the first one.</summary>
        internal static void BeginFrame()
        {
            _used = 0;
        }

        internal static void Release()
        {
            foreach (TextMeshPro text in Pool)
                if (text != null) UnityEngine.Object.Destroy(text.gameObject);
            Pool.Clear();
            Fonts.Clear();
            _used = 0;
        }

        internal static void Draw(Rect rect, string text, GUIStyle style, bool hover, bool pressed, bool on)
        {
            TMP_FontAsset font = FontFor(style.font);
            if (font == null || string.IsNullOrEmpty(text)) return;
            TextMeshPro label = Next();
            // The text is laid out in GUI units inside the padded content rect and scaled to
            // pixels by the GUI matrix when drawn.
            Rect content = new Rect(rect.x + style.padding.left, rect.y + style.padding.top,
                Mathf.Max(0f, rect.width - style.padding.horizontal), Mathf.Max(0f, rect.height - style.padding.vertical));
            label.font = font;
            label.fontSize = style.fontSize > 0 ? style.fontSize : 13;
            label.fontStyle = FontStyles.Normal;
            label.richText = style.richText;
            label.enableWordWrapping = style.wordWrap;
            label.alignment = Alignment(style.alignment);
            label.color = StateColor(style, hover, pressed, on) * GUI.color * GUI.contentColor;
            label.rectTransform.pivot = new Vector2(0f, 1f);
            label.rectTransform.sizeDelta = content.size;
            label.ComputeMarginSize();
            label.SetText(text, true);
            label.ForceMeshUpdate(true, true);
            Vector2 origin = GuiPixelPosition(content.position);
            Vector2 unitX = GuiPixelPosition(content.position + Vector2.right) - origin;
            Vector2 unitY = GuiPixelPosition(content.position + Vector2.up) - origin;
            // TextMeshPro's y axis points up from the top-left pivot; GUI pixels grow downward.
            Matrix4x4 matrix = Matrix4x4.Translate(new Vector3(origin.x, origin.y, 0f))
                * Matrix4x4.Scale(new Vector3(unitX.magnitude, -unitY.magnitude, 1f));
            GL.PushMatrix();
            try
            {
                GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);
                label.fontSharedMaterial.SetPass(0);
                Graphics.DrawMeshNow(label.mesh, matrix);
            }
            finally
            {
                GL.PopMatrix();
            }
        }

        /// <summary>A GUI point of the current clip and matrix in screen pixels, y down.</summary>
        internal static Vector2 GuiPixelPosition(Vector2 guiPoint)
        {
            return GUIUtility.GUIToScreenPoint(guiPoint);
        }

        /// <summary>The screen in pixels; callers intersect it with the bounds they draw in.</summary>
        internal static Rect GuiVisiblePixelRect
        {
            get { return new Rect(0f, 0f, Screen.width, Screen.height); }
        }

        /// <summary>The TMP asset matching a GUI font: the Kai fonts by name, else Noto Sans.</summary>
        private static TMP_FontAsset FontFor(Font guiFont)
        {
            string name = guiFont == null ? "" : guiFont.name;
            string resource = name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0 ? "LXGWWenKaiTC-Bold"
                : name.IndexOf("Kai", StringComparison.OrdinalIgnoreCase) >= 0 ? "LXGWWenKaiTC-Regular" : DefaultFont;
            if (!Fonts.TryGetValue(resource, out TMP_FontAsset font))
                Fonts[resource] = font = Resources.Load<TMP_FontAsset>(FontFolder + resource + " SDF");
            return font != null || resource == DefaultFont ? font : FontFor(null);
        }

        private static TextMeshPro Next()
        {
            if (_used < Pool.Count && Pool[_used] != null) return Pool[_used++];
            var holder = new GameObject("Atlas TMP text") { hideFlags = HideFlags.HideAndDontSave };
            var label = holder.AddComponent<TextMeshPro>();
            // The mesh is drawn by hand in the GUI pass; the scene renderer stays off.
            holder.GetComponent<MeshRenderer>().enabled = false;
            label.enableAutoSizing = false;
            label.isOrthographic = true;
            label.parseCtrlCharacters = false;
            label.overflowMode = TextOverflowModes.Overflow;
            if (_used < Pool.Count) Pool[_used] = label; else Pool.Add(label);
            _used++;
            return label;
        }

        private static Color StateColor(GUIStyle style, bool hover, bool pressed, bool on)
        {
            GUIStyleState state = on
                ? pressed ? style.onActive : hover ? style.onHover : style.onNormal
                : pressed ? style.active : hover ? style.hover : style.normal;
            return state.textColor;
        }

        private static TextAlignmentOptions Alignment(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
                case TextAnchor.MiddleLeft: return TextAlignmentOptions.MidlineLeft;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.MidlineRight;
                default: return TextAlignmentOptions.Midline;
            }
        }
    }
}
