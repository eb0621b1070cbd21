// Stands for Unity's immediate-mode GUI (UnityEngine.Event, GUI, GUILayout, GUILayoutUtility, GUIUtility, GUIStyle, GUISkin,
// GUIContent, TextEditor and their enums): only the members part 003 calls. Nothing is drawn; controls keep what a host
// needs: the current Event, each control's text and screen rect (ImguiHost), input handling for buttons, toggles,
// sliders, text fields, scroll views and windows, and a two-pass GUILayout (Layout event measures, later events place).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Hosting;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public enum KeyCode { Backspace = 8, Return = 13, Escape = 27, Space = 32, A = 97, Y = 121, Z = 122, Delete = 127, KeypadEnter = 271, F11 = 292 }

    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Overflow = 0, Clip = 1 }

    public sealed class Event
    {
        EventType _type;
        Vector2 _screenMouse, _screenDelta;
        internal bool _suppressed;
        internal string _typedText;

        internal Event(EventType type) { _type = type; rawType = type; }

        public static Event current { get; internal set; }

        /// <summary>Ignore for an input event that belongs to a window other than the one now drawn (or to a modal window).</summary>
        public EventType type { get => _suppressed && _type != EventType.Used ? EventType.Ignore : _type; set => _type = value; }
        public EventType rawType { get; }
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool shift { get; internal set; }
        public bool control { get; internal set; }
        public bool alt { get; internal set; }
        public bool command { get; internal set; }
        public bool isKey => _type == EventType.KeyDown || _type == EventType.KeyUp;
        public bool isMouse => _type == EventType.MouseDown || _type == EventType.MouseUp || _type == EventType.MouseMove || _type == EventType.MouseDrag;

        /// <summary>In the coordinates of the current GUI matrix, group, scroll view and window. Clicks and the wheel
        /// outside the visible clip land far away, so that clipped controls are not hit.</summary>
        public Vector2 mousePosition
        {
            get
            {
                if ((rawType == EventType.MouseDown || rawType == EventType.ScrollWheel || rawType == EventType.MouseMove) && !GUIClip.VisibleOnScreen(_screenMouse))
                    return new Vector2(-100000f, -100000f);
                return GUIClip.ToLocal(_screenMouse);
            }
        }
        public Vector2 delta
        {
            get => rawType == EventType.ScrollWheel ? _screenDelta : GUIClip.ToLocal(_screenDelta) - GUIClip.ToLocal(Vector2.zero);
            internal set => _screenDelta = value;
        }
        internal Vector2 screenMousePosition { get => _screenMouse; set => _screenMouse = value; }

        public void Use() { _type = EventType.Used; }
    }

    [Serializable]
    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none => new GUIContent("");
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    [Serializable]
    public class GUIStyle
    {
        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool richText = true;
        public bool wordWrap;
        public bool stretchWidth = true;
        public float fixedWidth;
        public float fixedHeight;
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; richText = other.richText; wordWrap = other.wordWrap; stretchWidth = other.stretchWidth;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }

        public static GUIStyle none => new GUIStyle { name = "none" };
        public static implicit operator GUIStyle(string styleName) => GUI.skin.GetStyle(styleName);

        internal float EffectiveFontSize => fontSize > 0 ? fontSize : font != null && font.size > 0 ? font.size : GUI.skin?.font != null && GUI.skin.font.size > 0 ? GUI.skin.font.size : 13;
        /// <summary>
        /// Unity takes the line height from the font's metrics. Here it is 1.3 times the effective
        /// size, e.g. the fallback size 13 gives round(16.9) = 17.
        /// </summary>
        public float lineHeight => MathF.Round(EffectiveFontSize * 1.3f);

        // No font is rasterised: a CJK character is one em wide, other characters about half an em.
        internal float TextWidth(string text)
        {
            float size = EffectiveFontSize, width = 0;
            foreach (char c in text) width += c >= 0x2E80 ? size : c == ' ' ? size * 0.3f : size * 0.55f;
            return width;
        }

        internal string Plain(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (!richText || text.IndexOf('<') < 0) return text;
            var plain = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > i && close - i < 40) { i = close; continue; }
                plain.Append(text[i]);
            }
            return plain.ToString();
        }

        // Lines of the text as wrapped into width (no wrap when width <= 0 or wordWrap is off).
        internal List<string> Lines(string text, float width)
        {
            var lines = new List<string>();
            foreach (string paragraph in Plain(text).Split('\n'))
            {
                if (!wordWrap || width <= 0) { lines.Add(paragraph); continue; }
                var line = new StringBuilder();
                foreach (char c in paragraph)
                {
                    if (line.Length > 0 && TextWidth(line.ToString() + c) > width) { lines.Add(line.ToString()); line.Clear(); }
                    line.Append(c);
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            float width = padding.horizontal, height = padding.vertical;
            if (content?.image != null) { width += content.image.width; height += content.image.height; }
            else
            {
                List<string> lines = Lines(content?.text ?? "", 0);
                float textWidth = 0;
                foreach (string line in lines) textWidth = MathF.Max(textWidth, TextWidth(line));
                width += MathF.Ceiling(textWidth);
                height += lineHeight * lines.Count;
            }
            return new Vector2(fixedWidth > 0 ? fixedWidth : width, fixedHeight > 0 ? fixedHeight : height);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            if (content?.image != null) return content.image.height + padding.vertical;
            return lineHeight * Lines(content?.text ?? "", width - padding.horizontal).Count + padding.vertical;
        }

        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            string text = content?.text ?? "";
            List<string> lines = Lines(text.Substring(0, Math.Clamp(cursorStringIndex, 0, text.Length)), position.width - padding.horizontal);
            string last = lines.Count > 0 ? lines[lines.Count - 1] : "";
            return new Vector2(position.x + padding.left + TextWidth(last), position.y + padding.top + lineHeight * Math.Max(0, lines.Count - 1));
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box, button, label, textArea, textField, toggle;
        public GUIStyle horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb;
        public GUIStyle horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton;
        public GUIStyle verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton;

        IEnumerable<GUIStyle> Styles => new[] { box, button, label, textArea, textField, toggle, horizontalSlider, horizontalSliderThumb, verticalSlider,
            verticalSliderThumb, horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton,
            verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton };

        public GUIStyle GetStyle(string styleName)
        {
            foreach (GUIStyle style in Styles) if (style != null && string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase)) return style;
            Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "'");
            return GUIStyle.none;
        }

        static GUIStyle Make(string name, int padH, int padV, int marginH, int marginV, bool wordWrap = false, TextAnchor alignment = TextAnchor.UpperLeft, bool stretchWidth = true, float fixedHeight = 0)
            => new GUIStyle { name = name, padding = new RectOffset(padH, padH, padV, padV), margin = new RectOffset(marginH, marginH, marginV, marginV), wordWrap = wordWrap, alignment = alignment, stretchWidth = stretchWidth, fixedHeight = fixedHeight };

        internal static GUISkin CreateDefault() => new GUISkin
        {
            name = "DefaultSkin",
            box = Make("box", 4, 4, 4, 4, true, TextAnchor.UpperCenter),
            button = Make("button", 6, 3, 4, 4, false, TextAnchor.MiddleCenter),
            label = Make("label", 2, 1, 4, 4, true),
            textArea = Make("textarea", 3, 3, 4, 4, true),
            textField = Make("textfield", 3, 3, 4, 4),
            toggle = Make("toggle", 15, 3, 4, 4),
            horizontalSlider = Make("horizontalslider", 0, 0, 4, 4, fixedHeight: 12),
            horizontalSliderThumb = Make("horizontalsliderthumb", 7, 0, 0, 0, stretchWidth: false, fixedHeight: 12),
            verticalSlider = Make("verticalslider", 0, 0, 4, 4, stretchWidth: false),
            verticalSliderThumb = Make("verticalsliderthumb", 0, 7, 0, 0, stretchWidth: false),
            horizontalScrollbar = Make("horizontalscrollbar", 0, 0, 4, 1, fixedHeight: 15),
            horizontalScrollbarThumb = Make("horizontalscrollbarthumb", 6, 0, 0, 0, fixedHeight: 13),
            horizontalScrollbarLeftButton = Make("horizontalscrollbarleftbutton", 0, 0, 0, 0),
            horizontalScrollbarRightButton = Make("horizontalscrollbarrightbutton", 0, 0, 0, 0),
            verticalScrollbar = Make("verticalscrollbar", 0, 0, 1, 4, stretchWidth: false),
            verticalScrollbarThumb = Make("verticalscrollbarthumb", 0, 6, 0, 0, stretchWidth: false),
            verticalScrollbarUpButton = Make("verticalscrollbarupbutton", 0, 0, 0, 0),
            verticalScrollbarDownButton = Make("verticalscrollbardownbutton", 0, 0, 0, 0),
        };

        internal override Object CloneObject(Transform parent)
        {
            GUIStyle Copy(GUIStyle style) => style == null ? null : new GUIStyle(style);
            return new GUISkin
            {
                name = name, font = font, box = Copy(box), button = Copy(button), label = Copy(label), textArea = Copy(textArea),
                textField = Copy(textField), toggle = Copy(toggle), horizontalSlider = Copy(horizontalSlider),
                horizontalSliderThumb = Copy(horizontalSliderThumb), verticalSlider = Copy(verticalSlider), verticalSliderThumb = Copy(verticalSliderThumb),
                horizontalScrollbar = Copy(horizontalScrollbar), horizontalScrollbarThumb = Copy(horizontalScrollbarThumb),
                horizontalScrollbarLeftButton = Copy(horizontalScrollbarLeftButton), horizontalScrollbarRightButton = Copy(horizontalScrollbarRightButton),
                verticalScrollbar = Copy(verticalScrollbar), verticalScrollbarThumb = Copy(verticalScrollbarThumb),
                verticalScrollbarUpButton = Copy(verticalScrollbarUpButton), verticalScrollbarDownButton = Copy(verticalScrollbarDownButton),
            };
        }
    }

    /// <summary>The per-control text editing state IMGUI keeps for the focused field.</summary>
    public class TextEditor
    {
        public int cursorIndex;
        internal bool allSelected;
    }

    // The GUI coordinate stack: matrix, then groups/clips/scroll views/windows, each an offset and a visible rect.
    static class GUIClip
    {
        struct Frame { public Vector2 Offset; public Rect Visible; }
        static readonly List<Frame> Frames = new List<Frame>();

        internal static void Reset() => Frames.Clear();
        static Vector2 Offset => Frames.Count == 0 ? Vector2.zero : Frames[Frames.Count - 1].Offset;
        static Rect Visible => Frames.Count == 0 ? new Rect(-1e6f, -1e6f, 2e6f, 2e6f) : Frames[Frames.Count - 1].Visible;

        internal static Vector2 ToLocal(Vector2 screen) => GUI.matrix.InversePoint2(screen) - Offset;
        internal static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint2(local + Offset);

        internal static bool VisibleOnScreen(Vector2 screen) => Visible.Contains(GUI.matrix.InversePoint2(screen));

        internal static Rect ScreenRect(Rect local)
        {
            Vector2 a = ToScreen(local.position), b = ToScreen(new Vector2(local.xMax, local.y)), c = ToScreen(new Vector2(local.x, local.yMax)), d = ToScreen(new Vector2(local.xMax, local.yMax));
            return Rect.MinMaxRect(MathF.Min(MathF.Min(a.x, b.x), MathF.Min(c.x, d.x)), MathF.Min(MathF.Min(a.y, b.y), MathF.Min(c.y, d.y)),
                MathF.Max(MathF.Max(a.x, b.x), MathF.Max(c.x, d.x)), MathF.Max(MathF.Max(a.y, b.y), MathF.Max(c.y, d.y)));
        }

        /// <summary>The part of a local rect left visible by the clips, in screen points; null when nothing shows.</summary>
        internal static Rect? VisibleScreenRect(Rect local)
        {
            Rect clipped = Intersect(new Rect(local.position + Offset, local.size), Visible);
            if (clipped.width <= 0 || clipped.height <= 0) return null;
            return ScreenRect(new Rect(clipped.position - Offset, clipped.size));
        }

        internal static void Push(Rect rect, Vector2 scroll)
        {
            Rect absolute = new Rect(rect.position + Offset, rect.size);
            Rect clipped = Intersect(absolute, Visible);
            if (clipped.width < 0) clipped.width = 0;
            if (clipped.height < 0) clipped.height = 0;
            Frames.Add(new Frame { Offset = absolute.position - scroll, Visible = clipped });
        }

        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(MathF.Max(a.xMin, b.xMin), MathF.Max(a.yMin, b.yMin), MathF.Min(a.xMax, b.xMax), MathF.Min(a.yMax, b.yMax));

        internal static void Pop() { if (Frames.Count > 0) Frames.RemoveAt(Frames.Count - 1); }
        internal static int Depth => Frames.Count;
        internal static void PopTo(int depth) { while (Frames.Count > depth) Pop(); }
    }

    public static class GUIUtility
    {
        static readonly Dictionary<int, object> States = new Dictionary<int, object>();
        internal static int _nextControlId;
        internal static string _nextControlName;

        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// Unity reads and writes the system clipboard here. In this stub it is a string held in
        /// memory that starts empty, so nothing copied here reaches other programs.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        public static int GetControlID(int hint, FocusType focus)
        {
            int id = ++_nextControlId;
            if (_nextControlName != null) { ImguiHost.NameControl(_nextControlName, id); _nextControlName = null; }
            return id;
        }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!States.TryGetValue(controlID, out object state) || state.GetType() != t) States[controlID] = state = Activator.CreateInstance(t);
            return state;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUIClip.ToScreen(guiPoint);

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = GUIClip.ToScreen(pivotPoint);
            GUI.matrix = Matrix4x4.Translate(new Vector3(pivot.x, pivot.y, 0)) * Matrix4x4.RotateZ(angle) * Matrix4x4.Translate(new Vector3(-pivot.x, -pivot.y, 0)) * GUI.matrix;
        }
    }

    internal sealed class ScrollViewState
    {
        public Vector2 pending;
        public bool apply;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin _skin;
        static readonly Stack<(Rect position, Rect view, Vector2 scroll, ScrollViewState state, int depth)> ScrollViews = new Stack<(Rect, Rect, Vector2, ScrollViewState, int)>();

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        public static GUISkin skin { get => _skin ??= GUISkin.CreateDefault(); set => _skin = value ?? GUISkin.CreateDefault(); }

        internal static void ResetState()
        {
            enabled = true; color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
            matrix = Matrix4x4.identity; skin = null; ScrollViews.Clear(); GUIClip.Reset();
        }

        static Event Current => Event.current;
        static bool Repainting => Current != null && Current.type == EventType.Repaint;
        internal static bool Contains(Rect rect) => Current != null && rect.Contains(Current.mousePosition);

        internal static void Record(string kind, Rect rect, GUIContent content, int id = 0, bool on = false)
        {
            if (!Repainting) return;
            if (content != null && !string.IsNullOrEmpty(content.tooltip) && Contains(rect)) tooltip = content.tooltip;
            ImguiHost.Record(kind, rect, content?.text, id, on);
        }

        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, new GUIContent(image), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", position, content);
        public static void Box(Rect position, Texture image) => Box(position, new GUIContent(image), skin.box);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, new GUIContent(image), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", position, content);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            Record("button", position, content, id);
            return Clicked(id, position);
        }

        // A press: MouseDown inside takes the mouse, MouseUp inside releases it and counts.
        static bool Clicked(int id, Rect position)
        {
            Event e = Current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && position.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return false;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return position.Contains(e.mousePosition);
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    return false;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            Record("toggle", position, content, id, value);
            return Clicked(id, position) ? !value : value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            Record("slider", position, new GUIContent(value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)), id);
            Event e = Current;
            if (e == null || position.width <= 0) return value;
            float At() => leftValue + (rightValue - leftValue) * Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && position.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); return At(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { e.Use(); return At(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); return At(); }
                    break;
            }
            return value;
        }

        // Text fields: a click focuses; KeyDown on the focused field edits (typed text, Backspace, Return in text areas).
        internal static string TextField(Rect position, string text, int maxLength, bool multiline, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Keyboard);
            text ??= "";
            Record(multiline ? "textarea" : "textfield", position, new GUIContent(text), id, GUIUtility.keyboardControl == id);
            Event e = Current;
            if (e == null) return text;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                if (enabled)
                {
                    GUIUtility.keyboardControl = id;
                    var clicked = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
                    // Unity puts the cursor where the click lands. Here a click always moves it to
                    // the end of the text.
                    clicked.cursorIndex = text.Length;
                    clicked.allSelected = false;
                }
                e.Use();
                return text;
            }
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != id || !enabled) return text;
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            // Ctrl+A selects the whole text; the next edit replaces it.
            if ((e.control || e.command) && e.keyCode == KeyCode.A) { editor.allSelected = true; e.Use(); return text; }
            // Unity edits at the cursor and handles arrow keys and Delete. Here every edit works
            // on the end of the text: typed characters are appended, Backspace drops the last
            // character, and Delete acts only on a full selection.
            string kept = editor.allSelected ? "" : text, edited;
            if (e._typedText != null) edited = kept + e._typedText;
            else if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete && editor.allSelected) edited = editor.allSelected || text.Length == 0 ? kept : text.Substring(0, text.Length - 1);
            else if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && multiline) edited = kept + "\n";
            else if (e.character != '\0' && !char.IsControl(e.character)) edited = kept + e.character;
            else return text;
            if (maxLength > 0 && edited.Length > maxLength) edited = edited.Substring(0, maxLength);
            editor.allSelected = false;
            editor.cursorIndex = edited.Length;
            e.Use();
            return edited;
        }

        /// <summary>
        /// Unity draws the texture during Repaint. These calls do nothing, and unlike labels and
        /// boxes they leave no record for the host.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginClip(Rect position) => GUIClip.Push(position, Vector2.zero);
        public static void EndClip() => GUIClip.Pop();
        public static void BeginGroup(Rect position) => GUIClip.Push(position, Vector2.zero);
        public static void EndGroup() => GUIClip.Pop();

        /// <summary>
        /// Unity draws scrollbars, lets them be dragged and keeps room for them inside position.
        /// Here the scrollbar styles and the alwaysShow flags are ignored, so only the wheel
        /// scrolls and all of position shows content.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = GUIUtility.GetControlID(0, FocusType.Passive);
            var state = (ScrollViewState)GUIUtility.GetStateObject(typeof(ScrollViewState), id);
            if (state.apply) { scrollPosition = state.pending; state.apply = false; }
            ScrollViews.Push((position, viewRect, scrollPosition, state, GUIClip.Depth));
            GUIClip.Push(position, scrollPosition - viewRect.position);
            return scrollPosition;
        }

        /// <summary>The wheel over the view scrolls it; the new position is returned by the next BeginScrollView.</summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            if (ScrollViews.Count == 0) return;
            var (position, view, scroll, state, depth) = ScrollViews.Pop();
            GUIClip.PopTo(depth);
            Event e = Current;
            if (!handleScrollWheel || e == null || e.type != EventType.ScrollWheel || !position.Contains(e.mousePosition)) return;
            var limit = new Vector2(MathF.Max(0, view.width - position.width), MathF.Max(0, view.height - position.height));
            state.pending = new Vector2(Mathf.Clamp(scroll.x + e.delta.x * 20f, 0, limit.x), Mathf.Clamp(scroll.y + e.delta.y * 20f, 0, limit.y));
            state.apply = true;
            e.Use();
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => ImguiHost.QueueWindow(id, clientRect, func, title, false);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => ImguiHost.QueueWindow(id, clientRect, func, title, true);
        public static void BringWindowToFront(int windowID) => ImguiHost.BringToFront(windowID);

        public static void SetNextControlName(string name) => GUIUtility._nextControlName = name;
        public static string GetNameOfFocusedControl() => ImguiHost.NameOf(GUIUtility.keyboardControl);
        public static void FocusControl(string name) => GUIUtility.keyboardControl = string.IsNullOrEmpty(name) ? 0 : ImguiHost.IdOf(name);
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MinHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1 : 0);

        public static void Space(float pixels) => GUILayoutUtility.Space(pixels);
        public static void FlexibleSpace() => GUILayoutUtility.Flexible();

        public static void Label(Texture image, params GUILayoutOption[] options) => Label(new GUIContent(image), GUI.skin.label, options);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(image), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static void Box(Texture image, params GUILayoutOption[] options) => Box(new GUIContent(image), GUI.skin.box, options);
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) => Box(new GUIContent(image), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(GUILayoutUtility.GetRect(new GUIContent(text ?? ""), style, options), text, maxLength, false, style);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(GUILayoutUtility.GetRect(new GUIContent(text ?? ""), style, options), text, -1, true, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.GetRect(new GUIContent(""), GUI.skin.horizontalSlider, options), value, leftValue, rightValue);

        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            xCount = Math.Max(1, xCount);
            int rows = (texts.Length + xCount - 1) / xCount;
            float cellWidth = 0, cellHeight = 0;
            foreach (string text in texts) { Vector2 size = style.CalcSize(new GUIContent(text)); cellWidth = MathF.Max(cellWidth, size.x); cellHeight = MathF.Max(cellHeight, size.y); }
            Rect rect = GUILayoutUtility.GetRect(cellWidth * xCount, cellHeight * rows, style, options);
            float width = rect.width / xCount, height = rows > 0 ? rect.height / rows : 0;
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                var cell = new Rect(rect.x + i % xCount * width, rect.y + i / xCount * height, width, height);
                if (GUI.Toggle(cell, i == selected, new GUIContent(texts[i]), style) != (i == selected)) result = i;
            }
            return result;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        public static void BeginArea(Rect screenRect) { GUI.BeginGroup(screenRect); GUILayoutUtility.BeginRoot(new Rect(0, 0, screenRect.width, screenRect.height)); }
        public static void EndArea() { GUILayoutUtility.EndRoot(); GUI.EndGroup(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar,
            params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginScroll(options, out Rect position, out Rect view);
            return GUI.BeginScrollView(position, scrollPosition, view, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar);
        }
        public static void EndScrollView() { GUILayoutUtility.EndGroup(); GUI.EndScrollView(true); }
    }

    /// <summary>GUILayout's two passes: the Layout event records each group and entry with its size wishes; at the end of the
    /// root (area, window or the screen) the rects are solved; later events of the frame hand out those rects in the same order.</summary>
    public static class GUILayoutUtility
    {
        // Sizes are solved one axis at a time (0 = x, 1 = y): widths first, then heights, so wrapped text is measured at its width.
        // An entry asks for min..max (max: wrapped text's width on one line); room goes to entries below their max, then to stretchers.
        internal class Entry
        {
            public readonly float[] min = new float[2], max = new float[2], fixedSize = { -1, -1 };
            public readonly bool[] stretch = new bool[2];
            public RectOffset margin = new RectOffset();
            public Rect rect = new Rect(0, 0, 1, 1);
            public GUIContent wrapped;
            public GUIStyle wrappedStyle;

            public void Apply(GUILayoutOption[] options)
            {
                if (options == null) return;
                foreach (GUILayoutOption option in options)
                    switch (option.kind)
                    {
                        case GUILayoutOption.Kind.Width: fixedSize[0] = option.value; stretch[0] = false; break;
                        case GUILayoutOption.Kind.Height: fixedSize[1] = option.value; stretch[1] = false; break;
                        case GUILayoutOption.Kind.MinWidth: min[0] = MathF.Max(min[0], option.value); break;
                        case GUILayoutOption.Kind.MinHeight: min[1] = MathF.Max(min[1], option.value); break;
                        case GUILayoutOption.Kind.ExpandWidth: stretch[0] = option.value > 0; break;
                        case GUILayoutOption.Kind.ExpandHeight: stretch[1] = option.value > 0; break;
                    }
            }
            public float Size(int axis) => fixedSize[axis] >= 0 ? fixedSize[axis] : min[axis];
            public float Largest(int axis) => fixedSize[axis] >= 0 ? fixedSize[axis] : MathF.Max(min[axis], max[axis]);
            public float Margin(int axis) => axis == 0 ? margin.horizontal : margin.vertical;
            public float MarginBefore(int axis) => axis == 0 ? margin.left : margin.top;
            public float MarginAfter(int axis) => axis == 0 ? margin.right : margin.bottom;
            public bool Stretches(int axis) => stretch[axis] && fixedSize[axis] < 0;
            public virtual void Measure(int axis)
            {
                if (axis == 1 && wrapped != null) min[1] = MathF.Max(min[1], wrappedStyle.CalcHeight(wrapped, rect.width));
            }
            public virtual void Place(int axis, float position, float size)
            {
                if (axis == 0) { rect.x = position; rect.width = size; }
                else { rect.y = position; rect.height = size; }
            }
        }

        internal class Group : Entry
        {
            public bool vertical = true, scroll;
            public RectOffset padding = new RectOffset();
            public readonly List<Entry> entries = new List<Entry>();
            public int cursor;
            public readonly bool[] explicitStretch = new bool[2];

            int Along => vertical ? 1 : 0;
            float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
            float PaddingBefore(int axis) => axis == 0 ? padding.left : padding.top;

            public override void Measure(int axis)
            {
                foreach (Entry entry in entries) entry.Measure(axis);
                if (scroll)
                {
                    // A scroll view asks little of its parent and stretches; its content is measured on its own.
                    if (!explicitStretch[axis]) stretch[axis] = true;
                    return;
                }
                float total = 0, largest = 0;
                bool anyStretch = false;
                for (int i = 0; i < entries.Count; i++)
                {
                    Entry entry = entries[i];
                    if (axis == Along) total += Gap(axis, i) + entry.Size(axis) + (i == entries.Count - 1 ? entry.MarginAfter(axis) : 0);
                    else total = MathF.Max(total, entry.Size(axis) + entry.Margin(axis));
                    largest = axis == Along ? largest + entry.Largest(axis) - entry.Size(axis) : MathF.Max(largest, entry.Largest(axis) + entry.Margin(axis));
                    anyStretch |= entry.stretch[axis];
                }
                min[axis] = MathF.Max(min[axis], total + Padding(axis));
                max[axis] = axis == Along ? total + largest + Padding(axis) : largest + Padding(axis);
                if (!explicitStretch[axis]) stretch[axis] = anyStretch;
            }

            public override void Place(int axis, float position, float size)
            {
                base.Place(axis, position, size);
                if (scroll)
                {
                    Entry content = entries[0];
                    content.Place(axis, 0, MathF.Max(size, content.Size(axis)));
                    return;
                }
                float start = position + PaddingBefore(axis), inner = MathF.Max(0, size - Padding(axis));
                if (axis != Along)
                {
                    foreach (Entry entry in entries)
                    {
                        float room = inner - entry.Margin(axis);
                        float length = entry.fixedSize[axis] >= 0 ? entry.fixedSize[axis] : entry.stretch[axis] ? room : MathF.Min(entry.Largest(axis), room);
                        entry.Place(axis, start + entry.MarginBefore(axis), MathF.Max(0, length));
                    }
                    return;
                }
                float used = 0, wanted = 0;
                int stretchers = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    used += Gap(axis, i) + entries[i].Size(axis) + (i == entries.Count - 1 ? entries[i].MarginAfter(axis) : 0);
                    wanted += entries[i].Largest(axis) - entries[i].Size(axis);
                    if (entries[i].Stretches(axis)) stretchers++;
                }
                float spare = MathF.Max(0, inner - used), grow = wanted > 0 ? MathF.Min(1, spare / wanted) : 0;
                float extra = stretchers > 0 ? MathF.Max(0, spare - wanted) / stretchers : 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    Entry entry = entries[i];
                    float length = entry.Size(axis) + (entry.Largest(axis) - entry.Size(axis)) * grow + (entry.Stretches(axis) ? extra : 0);
                    start += Gap(axis, i);
                    entry.Place(axis, start, length);
                    start += length;
                }
            }

            // Neighbouring margins along the group overlap: the gap before an entry is the larger of the two.
            float Gap(int axis, int index) =>
                index == 0 ? entries[0].MarginBefore(axis) : MathF.Max(entries[index - 1].MarginAfter(axis), entries[index].MarginBefore(axis));
        }

        static readonly Dictionary<int, List<Group>> RootsByScope = new Dictionary<int, List<Group>>();
        static List<Group> Roots = new List<Group>();
        static readonly Stack<Group> Open = new Stack<Group>();
        static readonly Stack<int> RootDepths = new Stack<int>();
        static int _rootCursor;
        static Rect _lastRect = new Rect(0, 0, 1, 1);
        static bool _mismatchReported;

        static bool Layout => Event.current != null && Event.current.type == EventType.Layout;

        /// <summary>Called by the host before each OnGUI call: a Layout event starts a fresh record, other events replay it.</summary>
        internal static void BeginPass(bool layout)
        {
            if (layout) RootsByScope.Clear();
            Open.Clear();
            RootDepths.Clear();
            _rootCursor = 0;
            _lastRect = new Rect(0, 0, 1, 1);
        }

        /// <summary>Main content and each window keep their own roots, so windows opened or closed in an event pass
        /// do not shift the others.</summary>
        internal static void BeginScope(int scope)
        {
            if (!RootsByScope.TryGetValue(scope, out Roots)) RootsByScope[scope] = Roots = new List<Group>();
            _rootCursor = 0;
        }

        internal static void BeginRoot(Rect area)
        {
            Group root;
            if (Event.current != null && Event.current.rawType == EventType.Layout) { root = new Group { rect = area }; Roots.Add(root); }
            else if (_rootCursor < Roots.Count) root = Roots[_rootCursor];
            else { root = new Group { rect = area }; Report("more GUILayout areas than in the Layout event"); }
            _rootCursor++;
            root.cursor = 0;
            root.rect = area;
            RootDepths.Push(Open.Count);
            Open.Push(root);
        }

        internal static void EndRoot()
        {
            if (RootDepths.Count == 0) return;
            int depth = RootDepths.Pop();
            while (Open.Count > depth + 1) Open.Pop();
            Group root = Open.Pop();
            if (Event.current != null && Event.current.rawType == EventType.Layout)
            {
                Rect area = root.rect;
                root.Measure(0);
                root.Place(0, area.x, area.width);
                root.Measure(1);
                root.Place(1, area.y, area.height);
            }
        }

        static void Report(string problem)
        {
            if (_mismatchReported) return;
            _mismatchReported = true;
            Debug.LogWarning("GUILayout: " + problem + " (controls differ between Layout and this event)");
        }

        static Group Current
        {
            get
            {
                if (Open.Count == 0) BeginRoot(new Rect(0, 0, Screen.width, Screen.height));
                return Open.Peek();
            }
        }

        static T Next<T>(Func<T> create) where T : Entry
        {
            Group group = Current;
            if (Event.current != null && Event.current.rawType == EventType.Layout) { T entry = create(); group.entries.Add(entry); return entry; }
            if (group.cursor < group.entries.Count && group.entries[group.cursor] is T existing) { group.cursor++; return existing; }
            Report("entry " + group.cursor + " of a group with " + group.entries.Count);
            group.cursor++;
            return create();
        }

        static Rect Take(Func<Entry> create)
        {
            Entry entry = Next(create);
            if (!Layout) _lastRect = entry.rect;
            return Layout ? new Rect(0, 0, 1, 1) : entry.rect;
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height, GUIStyle.none, options);

        internal static Rect GetRect(float width, float height, GUIStyle style, GUILayoutOption[] options) => Take(() =>
        {
            var entry = new Entry { margin = style.margin };
            entry.min[0] = width;
            entry.min[1] = height;
            entry.Apply(options);
            return entry;
        });

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Take(() =>
        {
            Vector2 size = style.CalcSize(content);
            var entry = new Entry { margin = style.margin };
            // Wrapped text needs no width of its own but asks for its width on one line; its height follows the width it is given.
            bool wraps = style.wordWrap && content?.image == null;
            entry.min[0] = wraps ? style.padding.horizontal : size.x;
            entry.min[1] = wraps ? 0 : size.y;
            entry.max[0] = size.x;
            if (wraps) { entry.wrapped = content; entry.wrappedStyle = style; }
            entry.stretch[0] = style.stretchWidth && style.fixedWidth <= 0;
            if (style.fixedWidth > 0) entry.fixedSize[0] = style.fixedWidth;
            if (style.fixedHeight > 0) entry.fixedSize[1] = style.fixedHeight;
            entry.Apply(options);
            return entry;
        });

        public static Rect GetLastRect() => _lastRect;

        internal static void Space(float pixels)
        {
            bool vertical = Current.vertical;
            Take(() =>
            {
                var entry = new Entry();
                entry.fixedSize[vertical ? 1 : 0] = pixels;
                return entry;
            });
        }

        internal static void Flexible()
        {
            bool vertical = Current.vertical;
            Take(() =>
            {
                var entry = new Entry();
                entry.stretch[vertical ? 1 : 0] = true;
                return entry;
            });
        }

        static void Options(Group group, GUILayoutOption[] options)
        {
            group.Apply(options);
            foreach (GUILayoutOption option in options ?? new GUILayoutOption[0])
            {
                group.explicitStretch[0] |= option.kind == GUILayoutOption.Kind.Width || option.kind == GUILayoutOption.Kind.ExpandWidth;
                group.explicitStretch[1] |= option.kind == GUILayoutOption.Kind.Height || option.kind == GUILayoutOption.Kind.ExpandHeight;
            }
        }

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            Group group = Next(() =>
            {
                var created = new Group { vertical = vertical, padding = style.padding, margin = style.margin };
                Options(created, options);
                return created;
            });
            group.cursor = 0;
            if (!Layout) _lastRect = group.rect;
            Open.Push(group);
        }

        internal static void BeginScroll(GUILayoutOption[] options, out Rect position, out Rect view)
        {
            Group scroll = Next(() =>
            {
                var created = new Group { scroll = true };
                Options(created, options);
                created.entries.Add(new Group { vertical = true });
                return created;
            });
            Group content = (Group)scroll.entries[0];
            content.cursor = 0;
            position = scroll.rect;
            view = content.rect;
            if (!Layout) _lastRect = scroll.rect;
            Open.Push(content);
        }

        /// <summary>As in Unity, GetLastRect after EndHorizontal/EndVertical gives the whole group's rect.</summary>
        internal static void EndGroup()
        {
            if (Open.Count > (RootDepths.Count == 0 ? 0 : RootDepths.Peek() + 1) && Open.Pop() is Group group && !Layout) _lastRect = group.rect;
        }

        /// <summary>Ends every root still open (the screen's implicit one, or areas left open).</summary>
        internal static void EndAllRoots() { while (RootDepths.Count > 0) EndRoot(); }
    }
}
