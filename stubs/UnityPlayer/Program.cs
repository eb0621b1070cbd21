// Stands for the Unity player executable: it creates the GameObject with WorldEvolutionGame, calls the
// [RuntimeInitializeOnLoadMethod] statics and Awake, then each frame (about 30 per second) Update, OnGUI (a Layout and an
// event pass per input event of the frame, then Layout and Repaint) and LateUpdate, until Application.Quit. Input lines
// on standard input stand for the mouse and keyboard (see Help below and the README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.Hosting;
using WorldEvolution.Unity;

namespace UnityPlayer
{
    internal static class Program
    {
        const int ScreenWidth = 1600, ScreenHeight = 900;
        const double FrameSeconds = 1.0 / 30;

        const string Help = "input lines: click LABEL | mouse X Y [left|right|middle] | move X Y | drag X1 Y1 X2 Y2 [left|right|middle] | scroll X Y DY"
            + " | key [ctrl+|shift+|alt+]KEYCODE | focus N|NAME | type TEXT | wait SECONDS | screen | app-focus on|off | quit";

        static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        static volatile bool _inputClosed;
        static readonly Queue<List<Event>> Steps = new Queue<List<Event>>();
        static double _waitUntil;
        static int _framesSinceStep;

        static int Main(string[] args)
        {
            PlayerHost.SetScreen(ScreenWidth, ScreenHeight);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; Lines.Enqueue("quit"); };
            new Thread(ReadInput) { IsBackground = true, Name = "stdin" }.Start();

            Assembly scripts = typeof(WorldEvolutionGame).Assembly;
            RunStatics(scripts, RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            var gameObject = new GameObject("WorldEvolution");
            WorldEvolutionGame game = gameObject.AddComponent<WorldEvolutionGame>();
            Action awake = Callback(game, "Awake"), update = Callback(game, "Update"), onGui = Callback(game, "OnGUI"),
                lateUpdate = Callback(game, "LateUpdate"), onDestroy = Callback(game, "OnDestroy");
            Action<bool> onFocus = Callback<bool>(game, "OnApplicationFocus");
            PlayerHost.BeginFrame();
            Safely(awake);
            RunStatics(scripts, RuntimeInitializeLoadType.AfterSceneLoad);
            Safely(() => onFocus?.Invoke(true));
            Console.WriteLine("[player] " + ScreenWidth + "x" + ScreenHeight + " running; " + Help);

            var clock = Stopwatch.StartNew();
            while (!PlayerHost.QuitRequested)
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                PlayerHost.BeginFrame();
                List<Event> events = Steps.Count > 0 ? Steps.Dequeue() : new List<Event>();
                _framesSinceStep = events.Count > 0 ? 0 : _framesSinceStep + 1;
                Safely(update);
                if (onGui != null)
                {
                    foreach (Event e in events)
                    {
                        Safely(() => ImguiHost.RunGUI(onGui, ImguiHost.Layout()));
                        Safely(() => ImguiHost.RunGUI(onGui, e));
                    }
                    Safely(() => ImguiHost.RunGUI(onGui, ImguiHost.Layout()));
                    Safely(() => ImguiHost.RunGUI(onGui, ImguiHost.Repaint()));
                }
                Safely(lateUpdate);
                if (PlayerHost.QuitRequested) break;
                NextCommands(clock.Elapsed.TotalSeconds, onFocus);
                double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            PlayerHost.Close();
            Safely(onDestroy);
            Console.WriteLine("[player] quit");
            return 0;
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null) Lines.Enqueue(line);
            _inputClosed = true;
        }

        /// <summary>Takes input lines once the previous one's events were delivered and drawn and any wait is over.
        /// When standard input ends and every line is done, the player quits as Application.Quit does.</summary>
        static void NextCommands(double now, Action<bool> onFocus)
        {
            while (Steps.Count == 0 && _framesSinceStep >= 1 && now >= _waitUntil)
            {
                if (!Lines.TryDequeue(out string line))
                {
                    if (_inputClosed && Lines.IsEmpty) Application.Quit();
                    return;
                }
                try { Command(line.Trim(), now, onFocus); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("[player] cannot read '" + line + "': " + e.Message + "; " + Help);
                }
            }
        }

        static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        static int Button(string[] parts, int index) =>
            parts.Length <= index ? 0 : parts[index] switch { "left" => 0, "right" => 1, "middle" => 2, _ => int.Parse(parts[index], CultureInfo.InvariantCulture) };

        static void Command(string line, double now, Action<bool> onFocus)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "click":
                {
                    DrawnControl control = ImguiHost.Find(rest);
                    if (control == null) { Console.WriteLine("[player] nothing drawn reads '" + rest + "'"); return; }
                    if (!control.Enabled) Console.WriteLine("[player] '" + control.Text + "' is disabled");
                    Click(control.ScreenRect.center, 0);
                    return;
                }
                case "mouse": Click(new Vector2(Number(parts[0]), Number(parts[1])), Button(parts, 2)); return;
                case "move": Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseMove, new Vector2(Number(parts[0]), Number(parts[1])), 0) }); return;
                case "drag":
                {
                    Vector2 from = new Vector2(Number(parts[0]), Number(parts[1])), to = new Vector2(Number(parts[2]), Number(parts[3]));
                    int button = Button(parts, 4);
                    const int moves = 8;
                    Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseMove, from, button) });
                    Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseDown, from, button) });
                    for (int i = 1; i <= moves; i++)
                        Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseDrag, Vector2.Lerp(from, to, i / (float)moves), button, (to - from) / moves) });
                    Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseUp, to, button) });
                    return;
                }
                case "scroll":
                    Steps.Enqueue(new List<Event> { ImguiHost.ScrollWheel(new Vector2(Number(parts[0]), Number(parts[1])), new Vector2(0, Number(parts[2]))) });
                    return;
                case "key":
                {
                    string[] keys = rest.Split('+');
                    var modifiers = keys.Take(keys.Length - 1).Select(k => k.ToLowerInvariant()).ToList();
                    var keyCode = (KeyCode)Enum.Parse(typeof(KeyCode), keys[keys.Length - 1], true);
                    bool shift = modifiers.Contains("shift"), control = modifiers.Contains("ctrl") || modifiers.Contains("control"), alt = modifiers.Contains("alt");
                    Steps.Enqueue(new List<Event> { ImguiHost.Key(EventType.KeyDown, keyCode, keyCode == KeyCode.Space ? ' ' : '\0', shift, control, alt) });
                    Steps.Enqueue(new List<Event> { ImguiHost.Key(EventType.KeyUp, keyCode, '\0', shift, control, alt) });
                    return;
                }
                case "focus":
                {
                    var fields = ImguiHost.Controls.Where(c => c.Kind == "textfield" || c.Kind == "textarea").ToList();
                    DrawnControl field = int.TryParse(rest, out int number) && number >= 1 && number <= fields.Count ? fields[number - 1] : fields.FirstOrDefault(c => c.Name == rest);
                    if (field == null) { Console.WriteLine("[player] no text field '" + rest + "' (see the #N of text fields in 'screen')"); return; }
                    ImguiHost.Focus(field);
                    Steps.Enqueue(new List<Event>());
                    return;
                }
                case "type":
                    if (!ImguiHost.Controls.Any(c => (c.Kind == "textfield" || c.Kind == "textarea") && c.On)) Console.WriteLine("[player] no text field has focus; use 'focus N' or click it");
                    else Steps.Enqueue(new List<Event> { ImguiHost.Text(rest) });
                    return;
                case "wait": _waitUntil = now + Number(rest); return;
                case "screen": PrintScreen(); return;
                case "app-focus":
                {
                    bool focused = rest != "off";
                    PlayerHost.SetFocused(focused);
                    Safely(() => onFocus?.Invoke(focused));
                    return;
                }
                case "quit": Application.Quit(); return;
                case "help": Console.WriteLine("[player] " + Help); return;
                default: Console.WriteLine("[player] unknown input '" + verb + "'; " + Help); return;
            }
        }

        static void Click(Vector2 point, int button)
        {
            Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseMove, point, button) });
            Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseDown, point, button) });
            Steps.Enqueue(new List<Event> { ImguiHost.Mouse(EventType.MouseUp, point, button) });
        }

        /// <summary>The texts the last frame drew, in draw order, with kind, state and screen rect; text fields are numbered for 'focus'.</summary>
        static void PrintScreen()
        {
            IReadOnlyList<DrawnControl> controls = ImguiHost.Controls;
            Console.WriteLine("== screen: " + controls.Count + " controls ==");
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
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-9} {1}{2}{3}  @{4:0},{5:0} {6:0}x{7:0}",
                    control.Kind, text, state, control.Enabled ? "" : " (disabled)", r.x, r.y, r.width, r.height));
            }
            Console.WriteLine("== end ==");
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
