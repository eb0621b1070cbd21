using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WorldEvolution.Tests.Player;

/// <summary>Set as wallpaper, run the way a person would: the host stand-in, the game, and the wallpaper player the host starts.</summary>
public class WallpaperJobTests
{
    [Fact]
    public void WallpaperShowsTheGamesWorldItsSectClickReachesTheGameAndQuittingEndsBoth()
    {
        using var run = PlayerRun.WithWorld();
        // A pipe of its own, so that the players of other tests do not reach this host.
        var pipe = "WorldEvolutionDesktopHost.v2." + Guid.NewGuid().ToString("N");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "DesktopHost.dll"), "--player", Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--wallpaper-pipe", pipe, "--data-dir", run.DataDirectory })
            start.ArgumentList.Add(argument);
        start.Environment["UNITY_PLAYERPREFS"] = Path.Combine(run.DataDirectory, "WallpaperPrefs.json");
        using var host = Process.Start(start)!;
        var hostOutput = new StringBuilder();
        var clicked = false;
        host.OutputDataReceived += (_, line) =>
        {
            lock (hostOutput) hostOutput.AppendLine(line.Data);
            // Back on the desktop, a person looks at the wallpaper and clicks the first sect name it shows.
            if (line.Data?.StartsWith("回到桌面") == true) host.StandardInput.WriteLine("wallpaper screen");
            if (!clicked && Regex.Match(line.Data ?? "", @"^label +\S+ +@(\d+),(\d+) (\d+)x(\d+)$") is { Success: true } label)
            {
                clicked = true;
                int Number(int group) => int.Parse(label.Groups[group].Value);
                host.StandardInput.WriteLine($"wallpaper mouse {Number(1) + Number(3) / 2} {Number(2) + Number(4) / 2}");
            }
        };
        host.BeginOutputReadLine();
        run.Arguments.AddRange(["--wallpaper-pipe", pipe]);
        run.Variables["UNITY_PLATFORM"] = "WindowsPlayer";

        var output = run.Play("click 开始游玩", "wait 8", "click 设为壁纸", "wait 1", "click 设为壁纸", "wait 20", "screen", "click 回到桌面", "wait 8", "screen");

        Assert.True(host.WaitForExit(20000));
        string hostText;
        lock (hostOutput) hostText = hostOutput.ToString();
        Assert.Contains("壁纸已设置", output);
        Assert.Contains("label     1年1月1日", hostText);
        var sect = Regex.Match(hostText, @"^label +(\S+) +@", RegexOptions.Multiline).Groups[1].Value;
        Assert.Matches($"label +{sect} +@.*\nbutton +定位", PlayerRun.LastScreen(output));
        Assert.Contains("壁纸程序已结束", hostText);
    }
}
