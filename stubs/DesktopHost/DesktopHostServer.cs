// Stands for the Windows desktop/wallpaper host program, which these files do not hold: its pipe, its status and the wallpaper instance it runs.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using WorldEvolution.Shared;

namespace WorldEvolution.DesktopHost;

/// <summary>
/// Serves the pipe: one JSON message per line each way. Each client first says whether it is the
/// main game or the wallpaper instance. Every change of state goes to all clients as a "status"
/// message; a command it cannot carry out is answered with a "response" holding the error and the
/// status. The wallpaper is a second player started with --wallpaper on this pipe.
/// </summary>
internal sealed class DesktopHostServer(string pipeName, string player, string? dataDirectory)
{
    /// <summary>The screen of this stand-in: one primary monitor.</summary>
    static readonly (string DeviceName, int Width, int Height, bool Primary)[] Monitors = [(@"\\.\DISPLAY1", 1920, 1080, true)];

    readonly object _gate = new();
    readonly List<Connection> _connections = [];
    readonly ManualResetEventSlim _exit = new();
    Connection? _main, _wallpaper;
    Process? _wallpaperProcess;
    bool _visible, _interactive;
    string _monitorDeviceName = "", _error = "";

    public void Run()
    {
        _ = Task.Run(AcceptAsync);
        new Thread(ReadControls) { IsBackground = true }.Start();
        _exit.Wait();
        StopWallpaper();
        lock (_gate) foreach (var connection in _connections) connection.Pipe.Dispose();
        Console.WriteLine("桌面宿主已退出。");
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            _ = Task.Run(() => Serve(new Connection(pipe)));
        }
    }

    void Serve(Connection connection)
    {
        lock (_gate) _connections.Add(connection);
        connection.Send(Status());
        try
        {
            string? line;
            while ((line = connection.Reader.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                try { Handle(connection, JsonNode.Parse(line)!.AsObject()); }
                catch (Exception exception) when (exception is not IOException)
                {
                    connection.Send(new JsonObject { ["type"] = "response", ["ok"] = false, ["error"] = "无法处理消息：" + exception.Message, ["status"] = Status() });
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // A client that went away: reported below as a disconnection.
        }
        lock (_gate)
        {
            _connections.Remove(connection);
            if (connection == _main) { _main = null; Console.WriteLine("主程序已断开。"); }
            if (connection != _wallpaper) return;
            _wallpaper = null;
            Console.WriteLine("壁纸程序已断开。");
        }
        Broadcast();
    }

    void Handle(Connection connection, JsonObject message)
    {
        var type = (string?)message["type"];
        switch (type)
        {
            case "hello":
                var wallpaper = (string?)message["role"] == "wallpaper";
                lock (_gate) { if (wallpaper) _wallpaper = connection; else _main = connection; }
                Console.WriteLine(wallpaper ? "壁纸程序已连接。" : "主程序已连接。");
                if (wallpaper) Broadcast();
                break;
            case "mainState":
                Console.WriteLine($"主程序：{((bool)message["hasWorld"]! ? "已有世界" : "尚无世界")}，{((bool)message["paused"]! ? "暂停" : "运行中")}");
                break;
            case "setWallpaper":
                var deviceName = (string?)message["value"] ?? "";
                if (!Monitors.Any(monitor => string.Equals(monitor.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase)))
                {
                    connection.Send(new JsonObject { ["type"] = "response", ["ok"] = false, ["error"] = "未找到屏幕：" + deviceName, ["status"] = Status() });
                    return;
                }
                lock (_gate) { _monitorDeviceName = deviceName; _visible = true; _interactive = false; }
                Console.WriteLine("设为壁纸：" + deviceName);
                StartWallpaper();
                Broadcast();
                break;
            case "setVisible":
                var visible = (bool)message["value"]!;
                lock (_gate) { _visible = visible; _interactive = false; }
                Console.WriteLine(visible ? "显示壁纸。" : "隐藏壁纸。");
                if (visible) StartWallpaper(); else StopWallpaper();
                Broadcast();
                break;
            case "returnToDesktop":
                lock (_gate) _interactive = _visible;
                Console.WriteLine("回到桌面：主窗口收起，" + (_interactive ? "可在壁纸上点选宗门。" : "壁纸未显示。"));
                Broadcast();
                break;
            case "selectCountry":
                var countryId = (int)message["countryId"]!;
                Console.WriteLine("壁纸点选宗门：" + countryId);
                SendToMain(new JsonObject { ["type"] = "wallpaper.select", ["countryId"] = countryId });
                break;
            case "exitHost":
                Console.WriteLine("主程序要求桌面宿主退出。");
                _exit.Set();
                break;
            default:
                connection.Send(new JsonObject { ["type"] = "response", ["ok"] = false, ["error"] = "未知命令：" + type, ["status"] = Status() });
                break;
        }
    }

    /// <summary>The controls of the host's tray menu, typed on its standard input.</summary>
    void ReadControls()
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var command = line.Trim();
            if (command == "pause" || command == "resume") SendToMain(new JsonObject { ["type"] = "main.setPaused", ["paused"] = command == "pause" });
            else if (command == "show")
            {
                lock (_gate) _interactive = false;
                SendToMain(new JsonObject { ["type"] = "main.activate" });
                Broadcast();
            }
            else if (command == "quit")
            {
                // The main game quits and then asks the host to exit; without it the host exits at once.
                if (!SendToMain(new JsonObject { ["type"] = "main.quit" })) _exit.Set();
            }
            else if (command.StartsWith("wallpaper ", StringComparison.Ordinal))
            {
                var process = _wallpaperProcess;
                if (process is null || process.HasExited) Console.WriteLine("壁纸程序未运行。");
                else process.StandardInput.WriteLine(command["wallpaper ".Length..]);
            }
            else if (command.Length > 0) Console.WriteLine("未知输入：" + command);
        }
    }

    bool SendToMain(JsonObject message)
    {
        var main = _main;
        if (main is null) { Console.WriteLine("主程序未连接。"); return false; }
        main.Send(message);
        return true;
    }

    void StartWallpaper()
    {
        lock (_gate)
        {
            if (_wallpaperProcess is { HasExited: false }) return;
            var start = new ProcessStartInfo(DotnetHost()) { UseShellExecute = false, RedirectStandardInput = true };
            foreach (var argument in new[] { player, "--wallpaper", "--wallpaper-pipe", pipeName }) start.ArgumentList.Add(argument);
            if (dataDirectory is not null) { start.ArgumentList.Add("--data-dir"); start.ArgumentList.Add(dataDirectory); }
            // This host stands for a Windows program, so its wallpaper player is a Windows player.
            start.Environment["UNITY_PLATFORM"] = "WindowsPlayer";
            try
            {
                _wallpaperProcess = Process.Start(start);
                _error = "";
                Console.WriteLine("壁纸程序已启动：" + player);
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or FileNotFoundException)
            {
                _visible = false;
                _error = "壁纸程序无法启动：" + exception.Message;
                Console.WriteLine(_error);
            }
        }
    }

    /// <summary>Asks the wallpaper player to quit; one still running after five seconds is killed.</summary>
    void StopWallpaper()
    {
        Process? process;
        lock (_gate) { process = _wallpaperProcess; _wallpaperProcess = null; }
        if (process is null) return;
        if (!process.HasExited)
        {
            try { process.StandardInput.WriteLine("quit"); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill(true);
        }
        process.Dispose();
        Console.WriteLine("壁纸程序已结束。");
    }

    JsonObject Status()
    {
        lock (_gate)
        {
            var monitors = new JsonArray();
            foreach (var monitor in Monitors)
                monitors.Add(new JsonObject { ["deviceName"] = monitor.DeviceName, ["width"] = monitor.Width, ["height"] = monitor.Height, ["primary"] = monitor.Primary });
            return new JsonObject
            {
                ["type"] = "status",
                ["visible"] = _visible, ["interactive"] = _interactive, ["wallpaperReady"] = _visible && _wallpaper is not null,
                ["wallpaperOccluded"] = false, ["wallpaperOccludingApp"] = "", ["monitorDeviceName"] = _monitorDeviceName,
                ["error"] = _error, ["monitors"] = monitors
            };
        }
    }

    void Broadcast()
    {
        Connection[] connections;
        lock (_gate) connections = [.. _connections];
        foreach (var connection in connections) connection.Send(Status());
    }

    static string DotnetHost() =>
        Environment.ProcessPath is { } current && Path.GetFileNameWithoutExtension(current) == "dotnet" ? current : "dotnet";

    sealed class Connection(NamedPipeServerStream pipe)
    {
        readonly StreamWriter _writer = new(pipe, new UTF8Encoding(false));
        public NamedPipeServerStream Pipe { get; } = pipe;
        public StreamReader Reader { get; } = new(pipe, new UTF8Encoding(false));

        public void Send(JsonObject message)
        {
            lock (_writer)
            {
                try
                {
                    _writer.WriteLine(message.ToJsonString());
                    _writer.Flush();
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                {
                    Console.WriteLine("发送失败：" + exception.Message);
                }
            }
        }
    }
}
