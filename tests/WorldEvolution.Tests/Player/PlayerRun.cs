using System.Diagnostics;

// Player runs wait fixed seconds for the game and the service; one at a time keeps those waits long enough.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WorldEvolution.Tests.Player;

/// <summary>The game as a person runs it: the Unity player stand-in with its own frame loop, fed input lines, against the real service.</summary>
sealed class PlayerRun : IDisposable
{
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("we-player-").FullName;
    /// <summary>More arguments and environment variables for the player.</summary>
    public List<string> Arguments { get; } = [];
    public Dictionary<string, string> Variables { get; } = [];

    /// <summary>A data directory that already holds a small world, which the service loads paused at its start.</summary>
    public static PlayerRun WithWorld()
    {
        var run = new PlayerRun();
        File.WriteAllBytes(Path.Combine(run.DataDirectory, "world.json"), Bridge.BridgeSession.SmallWorld.Value);
        return run;
    }

    /// <summary>Plays the lines (then quits) and returns what the player printed, its `screen` listings included.</summary>
    public string Play(params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--data-dir", DataDirectory }.Concat(Arguments)) start.ArgumentList.Add(argument);
        start.Environment["UNITY_PLAYERPREFS"] = Path.Combine(DataDirectory, "PlayerPrefs.json");
        foreach (var (name, value) in Variables) start.Environment[name] = value;
        using var player = Process.Start(start)!;
        var error = player.StandardError.ReadToEndAsync();
        var output = player.StandardOutput.ReadToEndAsync();
        foreach (var line in lines.Append("quit")) player.StandardInput.WriteLine(line);
        player.StandardInput.Close();
        if (!player.WaitForExit(TimeSpan.FromMinutes(3))) player.Kill(true);
        return output.Result;
    }

    /// <summary>The `screen` listings of an output, in order.</summary>
    public static string[] Screens(string output) => output.Split("== screen")[1..];

    /// <summary>The texts of the last `screen` listing in an output, one control a line.</summary>
    public static string LastScreen(string output) => output[(output.LastIndexOf("== screen", StringComparison.Ordinal) is var at and >= 0 ? at : 0)..];

    public void Dispose() => Directory.Delete(DataDirectory, true);
}
