// Stands for the Unity player executable (its frame loop): it creates the GameObject with WorldEvolutionGame, calls the
// [RuntimeInitializeOnLoadMethod] statics and Awake, then each frame Update, OnGUI (a Layout and an event pass per input
// event of the frame, then Layout and Repaint) and LateUpdate, until Application.Quit. Input lines stand for the mouse and
// keyboard (see Help and the README). Program runs it at about 30 frames a second on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Hosting;
using WorldEvolution.Unity;

namespace UnityPlayer
{
    /// <summary>
    /// Turns text input lines into queued IMGUI events and drives the game's callbacks frame by
    /// frame. Command parses each line into one or more steps, each a list of events. Frame takes
    /// at most one step per frame and passes its events to OnGUI. NextCommands reads no further
    /// line until the steps are used up, one frame has passed without events and any 'wait' has run
    /// out. The callbacks are bound by reflection in Start and run through Safely.
    /// </summary>
    public sealed class Player
    {
        public const int ScreenWidth = 1600, ScreenHeight = 900;

        public const string Help = "input lines: click LABEL | mouse X Y [left|right|middle] | move X Y | drag X1 Y1 X2 Y2 [left|right|middle] | scroll X Y DY"
            + " | key [ctrl+|shift+|alt+]KEYCODE | focus N|NAME | type TEXT | file [PATH] | wait SECONDS | screen | app-focus on|off | quit";

        readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        readonly Queue<List<Event>> _steps = new Queue<List<Event>>();
        readonly TextWriter _output;
        Action _awake, _update, _onGui, _lateUpdate, _onDestroy;
        Action<bool> _onFocus;
        float _waitUntil;
        int _framesSinceStep;

        /// <summary>Where 'screen' and the player's notes are written.</summary>
        public Player(TextWriter output)
        {
            _output = output;
            PlayerHost.SetScreen(ScreenWidth, ScreenHeight);
            // The stand-in for the OS file dialog (zenity) lies beside the player and is found first.
            Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public bool QuitRequested => PlayerHost.QuitRequested;

        /// <summary>No input line is waiting, every event was delivered and drawn, and no wait is running.</summary>
        public bool Idle => _lines.IsEmpty && Ready;

        /// <summary>Every event was delivered and drawn, and no wait is running: the next input line may be taken.</summary>
        bool Ready => _steps.Count == 0 && _framesSinceStep >= 1 && Time.realtimeSinceStartup >= _waitUntil;

        /// <summary>Queues an input line; it is taken once the lines before it are done. Safe from any thread.</summary>
        public void Enqueue(string line) => _lines.Enqueue(line);

        /// <summary>Runs the subsystem-registration statics, Awake and the first focus, as the player does before the first frame.</summary>
        public void Start()
        {
            Assembly scripts = typeof(WorldEvolutionGame).Assembly;
            // Only statics marked SubsystemRegistration run here. Unity also runs those with its
            // other load types, including AfterSceneLoad, the attribute's default, so such methods
            // never run in this stub.
            RunStatics(scripts, RuntimeInitializeLoadType.SubsystemRegistration);
            WorldEvolutionGame game = new GameObject("WorldEvolution").AddComponent<WorldEvolutionGame>();
            // Only these six callbacks are bound. Unity also calls OnEnable and Start before the
            // first Update, plus FixedUpdate and OnApplicationQuit, none of which this stub ever
            // calls.
            _awake = Callback(game, "Awake"); _update = Callback(game, "Update"); _onGui = Callback(game, "OnGUI");
            _lateUpdate = Callback(game, "LateUpdate"); _onDestroy = Callback(game, "OnDestroy");
            _onFocus = Callback<bool>(game, "OnApplicationFocus");
            PlayerHost.BeginFrame();
            Safely(_awake);
            Safely(() => _onFocus?.Invoke(true));
        }

        /// <summary>One frame: Update, OnGUI for this frame's input events, Layout and Repaint, LateUpdate; then the next input lines are read.</summary>
        public void Frame()
        {
            PlayerHost.BeginFrame();
            List<Event> events = _steps.Count > 0 ? _steps.Dequeue() : new List<Event>();
            _framesSinceStep = events.Count > 0 ? 0 : _framesSinceStep + 1;
            Safely(_update);
            if (_onGui != null)
            {
                foreach (Event e in events)
                {
                    Safely(() => ImguiHost.RunGUI(_onGui, ImguiHost.Layout()));
                    Safely(() => ImguiHost.RunGUI(_onGui, e));
                }
                Safely(() => ImguiHost.RunGUI(_onGui, ImguiHost.Layout()));
                Safely(() => ImguiHost.RunGUI(_onGui, ImguiHost.Repaint()));
            }
            Safely(_lateUpdate);
            if (!PlayerHost.QuitRequested) NextCommands();
        }

        /// <summary>OnDestroy, as the player calls it when it closes.</summary>
        public void Stop()
        {
            PlayerHost.Close();
            Safely(_onDestroy);
        }

        void NextCommands()
        {
            while (Ready && _lines.TryDequeue(out string line))
            {
                try { Command(line.Trim()); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    _output.WriteLine("[player] cannot read '" + line + "': " + e.Message + "; " + Help);
                }
            }
        }

        static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        static int Button(string[] parts, int index) =>
            parts.Length <= index ? 0 : parts[index] switch { "left" => 0, "right" => 1, "middle" => 2, _ => int.Parse(parts[index], CultureInfo.InvariantCulture) };

        void Command(string line)
        {
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "click":
                {
                    DrawnControl control = ImguiHost.Find(rest);
                    if (control == null) { _output.WriteLine("[player] nothing drawn reads '" + rest + "'"); return; }
                    if (!control.Enabled) _output.WriteLine("[player] '" + control.Text + "' is disabled");
                    Click(control.ScreenRect.center, 0);
                    return;
                }
                case "mouse": Click(new Vector2(Number(parts[0]), Number(parts[1])), Button(parts, 2)); return;
                case "move": _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseMove, new Vector2(Number(parts[0]), Number(parts[1])), 0) }); return;
                case "drag":
                {
                    Vector2 from = new Vector2(Number(parts[0]), Number(parts[1])), to = new Vector2(Number(parts[2]), Number(parts[3]));
                    int button = Button(parts, 4);
                    const int moves = 8;
                    _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseMove, from, button) });
                    _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseDown, from, button) });
                    for (int i = 1; i <= moves; i++)
                        _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseDrag, Vector2.Lerp(from, to, i / (float)moves), button, (to - from) / moves) });
                    _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseUp, to, button) });
                    return;
                }
                case "scroll":
                    _steps.Enqueue(new List<Event> { ImguiHost.ScrollWheel(new Vector2(Number(parts[0]), Number(parts[1])), new Vector2(0, Number(parts[2]))) });
                    return;
                case "key":
                {
                    string[] keys = rest.Split('+');
                    var modifiers = keys.Take(keys.Length - 1).Select(k => k.ToLowerInvariant()).ToList();
                    var keyCode = (KeyCode)Enum.Parse(typeof(KeyCode), keys[keys.Length - 1], true);
                    bool shift = modifiers.Contains("shift"), control = modifiers.Contains("ctrl") || modifiers.Contains("control"), alt = modifiers.Contains("alt");
                    _steps.Enqueue(new List<Event> { ImguiHost.Key(EventType.KeyDown, keyCode, keyCode == KeyCode.Space ? ' ' : '\0', shift, control, alt) });
                    _steps.Enqueue(new List<Event> { ImguiHost.Key(EventType.KeyUp, keyCode, '\0', shift, control, alt) });
                    return;
                }
                case "focus":
                {
                    var fields = ImguiHost.Controls.Where(c => c.Kind == "textfield" || c.Kind == "textarea").ToList();
                    DrawnControl field = int.TryParse(rest, out int number) && number >= 1 && number <= fields.Count ? fields[number - 1] : fields.FirstOrDefault(c => c.Name == rest);
                    if (field == null) { _output.WriteLine("[player] no text field '" + rest + "' (see the #N of text fields in 'screen')"); return; }
                    ImguiHost.Focus(field);
                    _steps.Enqueue(new List<Event>());
                    return;
                }
                case "type":
                    if (!ImguiHost.Controls.Any(c => (c.Kind == "textfield" || c.Kind == "textarea") && c.On)) _output.WriteLine("[player] no text field has focus; use 'focus N' or click it");
                    else _steps.Enqueue(new List<Event> { ImguiHost.Text(rest) });
                    return;
                // The file that the next file dialogs choose (none: they are cancelled); the zenity stand-in reads it.
                case "file": Environment.SetEnvironmentVariable("UNITY_PLAYER_FILE", rest.Length == 0 ? null : rest); return;
                case "wait": _waitUntil = Time.realtimeSinceStartup + Number(rest); return;
                case "screen": PrintScreen(); return;
                case "app-focus":
                {
                    bool focused = rest != "off";
                    PlayerHost.SetFocused(focused);
                    Safely(() => _onFocus?.Invoke(focused));
                    return;
                }
                case "quit": Application.Quit(); return;
                default: _output.WriteLine("[player] unknown input '" + verb + "'; " + Help); return;
            }
        }

        void Click(Vector2 point, int button)
        {
            _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseMove, point, button) });
            _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseDown, point, button) });
            _steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseUp, point, button) });
        }

        /// <summary>The texts the last frame drew, in draw order, with kind, state and screen rect; text fields are numbered for 'focus'.</summary>
        void PrintScreen()
        {
            IReadOnlyList<DrawnControl> controls = ImguiHost.Controls;
            _output.WriteLine("== screen: " + controls.Count + " controls ==");
            int field = 0;
            foreach (DrawnControl control in controls)
            {
                string text = control.Text.Replace("\r", "").Replace("\n", " ⏎ ");
                string state = control.Kind switch
                {
                    "toggle" => control.On ? " [x]" : " [ ]",
                    "textfield" or "textarea" => " #" + ++field + (control.On ? " (focused)" : "") + (control.Name != null ? " name=" + control.Name : ""),
                    _ => "",
                };
                Rect r = control.ScreenRect;
                _output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-9} {1}{2}{3}  @{4:0},{5:0} {6:0}x{7:0}",
                    control.Kind, text, state, control.Enabled ? "" : " (disabled)", r.x, r.y, r.width, r.height));
            }
            _output.WriteLine("== end ==");
        }

        static void RunStatics(Assembly assembly, params RuntimeInitializeLoadType[] order)
        {
            var methods = assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(method => (method, attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(pair => pair.attribute != null).ToList();
            foreach (RuntimeInitializeLoadType loadType in order)
                foreach (var (method, _) in methods.Where(pair => pair.attribute.loadType == loadType))
                    Safely(() => method.Invoke(null, null));
        }

        static Action Callback(object target, string name)
        {
            MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return method == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), target, method);
        }

        static Action<T> Callback<T>(object target, string name)
        {
            MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(T) }, null);
            return method == null ? null : (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), target, method);
        }

        /// <summary>As in Unity, an exception in a callback is logged and the player runs on.</summary>
        static void Safely(Action action)
        {
            if (action == null) return;
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
