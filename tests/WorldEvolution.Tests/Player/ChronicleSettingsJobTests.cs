/*
 * Plays the game through PlayerRun against the small saved world and checks its printed `screen`
 * listings. One test replays an earlier month in the chronicle, returns to the present, filters by
 * sect and opens an event's details. Another plays twice on the same data directory, so the second
 * run reads the settings the first one wrote to the PlayerPrefs file kept there. The last quits a
 * running game and then checks the process list for the run's data directory.
 */
using System.Diagnostics;
using Xunit;

namespace WorldEvolution.Tests.Player;

/// <summary>The chronicle with its month history replay, settings and quit, run from the player's start the way a person would.</summary>
public class ChronicleSettingsJobTests
{

    [Fact]
    public void ChronicleOpensAnEventWithRelatedEventsAndReplaysAnEarlierMonth()
    {
        using var run = PlayerRun.WithWorld();
        // Four `screen` lines give four listings: the month replay after 上月, the live view after
        // 返回现在, the sect filter, and the hovered event; the speed clicks and 继续游戏 run the world so
        // an earlier month exists to replay.
        var screens = PlayerRun.Screens(run.Play("wait 2", "click 开始游玩", "wait 10", "click 1倍速", "wait 1", "click 2倍速", "wait 1", "click 4倍速", "wait 1",
            "click 继续游戏", "wait 12", "key Space", "wait 1", "click 世界纪事", "wait 0.5", "click 月份回看", "wait 3", "click 上月", "wait 3", "screen",
            "click 返回现在", "wait 2", "screen", "click 筛选", "click 本宗", "wait 0.5", "screen",
            "click 战事", "click 查看纪事", "wait 1", "mouse 700 220", "wait 1", "screen"));
        // Takes the number between `after` and the next "月"; for example, text "1年4月2日" with after
        // "1年" gives 4, and it throws if `after` is absent.
        static int Month(string screen, string after) => int.Parse(screen.Split(after)[1].Split("月")[0]);
        // Cuts the live listing at the paused label, so the last "1年" left belongs to the current
        // date.
        var bar = screens[1][..screens[1].IndexOf("已暂停")];
        // The replayed month must lie from 1 up to one less than the current month; if the bar
        // reads 1年4月, the replay may show months 1 to 3.
        Assert.InRange(Month(screens[0], "历史回看 · 第 1 年 "), 1, Month(bar[bar.LastIndexOf("1年")..], "1年") - 1);
        Assert.DoesNotContain("历史回看", screens[1]);
        Assert.Contains("月份回看", screens[1]);
        Assert.Contains("在地图上选择宗门后，显示它的相关事件。", screens[2]);
        Assert.Contains("条纪事", screens[3]);
        Assert.Contains("事件详情", screens[3]);
        Assert.Contains("相关经过", screens[3]);
    }

    [Fact]
    public void SettingsAreKeptAcrossRestarts()
    {
        using var run = PlayerRun.WithWorld();
        var first = PlayerRun.Screens(run.Play("wait 2", "click 开始游玩", "click 菜单选项", "click 设置", "click 声音", "wait 0.5", "mouse 1017 216",
            "click 显示", "click +", "wait 0.5", "screen", "click 无边框全屏", "wait 0.5", "screen"));
        // Same run and data directory, so this second player reads the PlayerPrefs file the first
        // one saved.
        var second = PlayerRun.Screens(run.Play("wait 2", "click 菜单选项", "click 设置", "click 显示", "wait 0.5", "screen", "click 声音", "wait 0.5", "screen"));
        // The whole title line, including what follows "@", is compared, so a change in window
        // mode shows as a different line.
        static string Title(string screen) => screen.Split('\n').First(line => line.StartsWith("label     设置  @"));
        Assert.Contains("105%", second[0]);
        Assert.NotEqual(Title(first[0]), Title(first[1]));
        Assert.Equal(Title(first[1]), Title(second[0]));
        // The sound pane must come back holding a 0% value and a 75% value.
        Assert.Contains("     0%  @", second[1]);
        Assert.Contains("     75%  @", second[1]);
    }

    [Fact]
    public void QuittingEndsTheService()
    {
        using var run = PlayerRun.WithWorld();
        var output = run.Play("wait 2", "click 开始游玩", "wait 10", "click 继续游戏", "wait 2", "screen");
        Assert.Contains("演化中", PlayerRun.LastScreen(output));
        // Lists every process's arguments; after quit none may still carry this run's data
        // directory.
        using var ps = Process.Start(new ProcessStartInfo("ps", "-eo args") { RedirectStandardOutput = true })!;
        Assert.DoesNotContain(run.DataDirectory, ps.StandardOutput.ReadToEnd());
    }
}
