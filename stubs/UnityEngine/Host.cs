// Stands for the part of Unity's player that feeds IMGUI (not a Unity API): the player stand-in runs each OnGUI call
// through ImguiHost.RunGUI with one event, sends input as events, and reads back the controls the last Repaint drew.
using System;
using System.Collections.Generic;

namespace UnityEngine.Hosting
{
    /// <summary>One control drawn in the last Repaint: its kind (label, box, button, toggle, slider, textfield,
    /// textarea, window), its text, and its visible rect in screen points.</summary>
    public sealed class DrawnControl
    {
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public Rect ScreenRect { get; internal set; }
        public bool Enabled { get; internal set; }
        /// <summary>A toggle's state, or a text field's keyboard focus.</summary>
        public bool On { get; internal set; }
        public string Name { get; internal set; }
        internal int ControlId { get; set; }
        internal bool Interactive => Kind == "button" || Kind == "toggle" || Kind == "slider" || Kind == "textfield" || Kind == "textarea";
    }

    public static class ImguiHost
    {
        sealed class Window
        {
            public int Id; public Rect Rect; public GUI.WindowFunction Function; public GUIContent Title; public bool Modal;
            public Matrix4x4 Matrix; public Color Color, ContentColor, BackgroundColor; public bool Enabled; public GUISkin Skin;
        }

        static List<DrawnControl> _drawing = new List<DrawnControl>();
        static List<DrawnControl> _lastFrame = new List<DrawnControl>();
        static Dictionary<string, int> _names = new Dictionary<string, int>(), _lastNames = new Dictionary<string, int>();
        static readonly List<Window> Queued = new List<Window>();
        static List<(int id, Rect screenRect, bool modal)> _lastWindows = new List<(int, Rect, bool)>();
        static readonly List<int> FrontRequests = new List<int>();
        const int MainTarget = int.MinValue;
        static readonly HashSet<int> LayoutWindows = new HashSet<int>();

        /// <summary>Where the mouse is, in screen points; every event carries it (hover reads it in Repaint).</summary>
        static Vector2 MousePosition { get; set; }

        /// <summary>The controls of the last Repaint, in draw order.</summary>
        public static IReadOnlyList<DrawnControl> Controls => _lastFrame;

        public static Event Layout() => Make(EventType.Layout);
        public static Event Repaint() => Make(EventType.Repaint);
        public static Event Mouse(EventType type, Vector2 screen, int button, Vector2 delta = default)
        {
            MousePosition = screen;
            Event e = Make(type);
            e.button = button;
            e.delta = delta;
            return e;
        }
        public static Event ScrollWheel(Vector2 screen, Vector2 delta) { MousePosition = screen; Event e = Make(EventType.ScrollWheel); e.delta = delta; return e; }
        public static Event Key(EventType type, KeyCode keyCode, char character = '\0', bool shift = false, bool control = false, bool alt = false)
        {
            Event e = Make(type);
            e.keyCode = keyCode; e.character = character; e.shift = shift; e.control = control; e.alt = alt;
            return e;
        }
        /// <summary>A KeyDown that types the whole text into the focused text field at once.</summary>
        public static Event Text(string text) { Event e = Make(EventType.KeyDown); e._typedText = text; return e; }

        static Event Make(EventType type) => new Event(type) { screenMousePosition = MousePosition };

        /// <summary>Gives keyboard focus to a text field the last frame drew (what a click on it would do).</summary>
        public static void Focus(DrawnControl control) => GUIUtility.keyboardControl = control?.ControlId ?? 0;

        /// <summary>Runs one OnGUI call with one event, as Unity does for each event of a frame, then the windows it opened.
        /// Input for a window (or anything while a modal window shows) reaches the others as EventType.Ignore.</summary>
        public static void RunGUI(Action onGUI, Event e)
        {
            bool layout = e.rawType == EventType.Layout, repaint = e.rawType == EventType.Repaint;
            int? target = InputTarget(e);
            if (layout) LayoutWindows.Clear();
            _drawing = new List<DrawnControl>();
            _names = new Dictionary<string, int>();
            Queued.Clear();
            GUIUtility._nextControlId = 0;
            GUIUtility._nextControlName = null;
            GUI.ResetState();
            GUI.tooltip = "";
            GUILayoutUtility.BeginPass(layout);
            GUILayoutUtility.BeginScope(MainTarget);
            Event.current = e;
            try
            {
                e._suppressed = target != null && target != MainTarget;
                onGUI();
                GUILayoutUtility.EndAllRoots();
                GUIClip.Reset();
                var windows = new List<(int, Rect, bool)>();
                foreach (Window window in Ordered())
                {
                    // As in Unity, a window that the frame's Layout event did not see (opened by this event) waits for the next frame.
                    if (layout) LayoutWindows.Add(window.Id);
                    else if (!LayoutWindows.Contains(window.Id)) continue;
                    GUILayoutUtility.BeginScope(window.Id);
                    GUI.matrix = window.Matrix; GUI.color = window.Color; GUI.contentColor = window.ContentColor;
                    GUI.backgroundColor = window.BackgroundColor; GUI.enabled = window.Enabled; GUI.skin = window.Skin;
                    GUIClip.Reset();
                    GUI.Record("window", window.Rect, window.Title);
                    windows.Add((window.Id, GUIClip.ScreenRect(window.Rect), window.Modal));
                    e._suppressed = target != null && target != window.Id;
                    GUIClip.Push(window.Rect, Vector2.zero);
                    GUILayoutUtility.BeginRoot(new Rect(0, 0, window.Rect.width, window.Rect.height));
                    window.Function(window.Id);
                    GUILayoutUtility.EndAllRoots();
                    GUIClip.Reset();
                }
                _lastWindows = windows;
            }
            finally
            {
                e._suppressed = false;
                if (e.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
                Event.current = null;
                GUIClip.Reset();
                GUI.matrix = Matrix4x4.identity;
                _lastNames = _names;
                if (repaint) _lastFrame = _drawing;
            }
        }

        // Which window an input event belongs to: a modal window takes all input; else the topmost window under the mouse;
        // a drag or release while a control holds the mouse, and every other event, goes to everyone (null).
        static int? InputTarget(Event e)
        {
            bool mouse = e.rawType == EventType.MouseDown || e.rawType == EventType.MouseUp || e.rawType == EventType.MouseDrag
                || e.rawType == EventType.MouseMove || e.rawType == EventType.ScrollWheel;
            bool key = e.rawType == EventType.KeyDown || e.rawType == EventType.KeyUp;
            if (!mouse && !key) return null;
            for (int i = _lastWindows.Count - 1; i >= 0; i--) if (_lastWindows[i].modal) return _lastWindows[i].id;
            if (key || GUIUtility.hotControl != 0 && (e.rawType == EventType.MouseUp || e.rawType == EventType.MouseDrag)) return null;
            for (int i = _lastWindows.Count - 1; i >= 0; i--) if (_lastWindows[i].screenRect.Contains(e.screenMousePosition)) return _lastWindows[i].id;
            return MainTarget;
        }

        static IEnumerable<Window> Ordered()
        {
            var ordered = new List<Window>(Queued);
            foreach (int id in FrontRequests)
            {
                int index = ordered.FindIndex(window => window.Id == id);
                if (index < 0) continue;
                Window window = ordered[index];
                ordered.RemoveAt(index);
                ordered.Add(window);
            }
            ordered.Sort((a, b) => a.Modal.CompareTo(b.Modal));
            return ordered;
        }

        internal static Rect QueueWindow(int id, Rect rect, GUI.WindowFunction function, GUIContent title, bool modal)
        {
            Queued.Add(new Window
            {
                Id = id, Rect = rect, Function = function, Title = title, Modal = modal, Matrix = GUI.matrix, Color = GUI.color,
                ContentColor = GUI.contentColor, BackgroundColor = GUI.backgroundColor, Enabled = GUI.enabled, Skin = GUI.skin,
            });
            return rect;
        }

        internal static void BringToFront(int id)
        {
            FrontRequests.Remove(id);
            FrontRequests.Add(id);
        }

        internal static void Record(string kind, Rect rect, string text, int id, bool on)
        {
            Rect? visible = GUIClip.VisibleScreenRect(rect);
            if (visible == null) return;
            if (string.IsNullOrEmpty(text) && kind != "textfield" && kind != "textarea" && kind != "slider" && kind != "button" && kind != "toggle") return;
            string name = null;
            foreach (var pair in _names) if (pair.Value == id && id != 0) name = pair.Key;
            _drawing.Add(new DrawnControl { Kind = kind, Text = text ?? "", ScreenRect = visible.Value, Enabled = GUI.enabled, On = on, Name = name, ControlId = id });
        }

        internal static void NameControl(string name, int id) => _names[name] = id;
        internal static string NameOf(int id)
        {
            if (id == 0) return "";
            foreach (var pair in _names) if (pair.Value == id) return pair.Key;
            foreach (var pair in _lastNames) if (pair.Value == id) return pair.Key;
            return "";
        }
        internal static int IdOf(string name) => _names.TryGetValue(name, out int id) || _lastNames.TryGetValue(name, out id) ? id : 0;

        /// <summary>The control of the last frame with this text: an exact match first, else one whose text contains it;
        /// among those an enabled interactive control before others, and the last drawn (on top) on a tie; null when none.</summary>
        public static DrawnControl Find(string text)
        {
            DrawnControl best = null;
            int Rank(DrawnControl control) => (control.Interactive ? 2 : 0) + (control.Enabled ? 1 : 0);
            foreach (bool exact in new[] { true, false })
            {
                foreach (DrawnControl control in _lastFrame)
                    if ((exact ? control.Text.Trim() == text : control.Text.Contains(text)) && (best == null || Rank(control) >= Rank(best))) best = control;
                if (best != null) return best;
            }
            return null;
        }
    }

    /// <summary>The player's side of Time, Screen and Application.</summary>
    public static class PlayerHost
    {
        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
            Screen.mainWindowDisplayInfo = new DisplayInfo { width = width, height = height, workArea = new RectInt(0, 0, width, height) };
        }
        public static void BeginFrame() => Time.BeginFrame();
        public static void SetFocused(bool focused) => Application.isFocused = focused;
        public static bool QuitRequested => Application.QuitRequested;
        /// <summary>Raises Application.quitting and saves PlayerPrefs, as the player does when it closes after Quit.</summary>
        public static void Close() => Application.Close();
    }
}
