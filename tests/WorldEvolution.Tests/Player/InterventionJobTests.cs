/*
 * Drives the intervention panes from the player's start, each test on a fresh copy of the small
 * world. Lines prefixes the shared Start lines and flattens string arrays into the script, so
 * ClearField can sit among single input lines. Each test saves once with a bad value to see the
 * validation message, then saves a good value and checks the result message or the last screen.
 */
using Xunit;

namespace WorldEvolution.Tests.Player;

/// <summary>The cultivation interventions (天道干预), run from the player's start against the real service.</summary>
public class InterventionJobTests
{
    /// <summary>
    /// The wait gives the world time to load before the intervention buttons are used.
    /// </summary>
    static readonly string[] Start = ["wait 1", "click 开始游玩", "wait 8"];
    /// <summary>
    /// Six Backspaces empty any field of up to six characters, such as the rejected "100001".
    /// </summary>
    static readonly string[] ClearField = [.. Enumerable.Repeat("key Backspace", 6)];

    /// <summary>
    /// An array part is spliced in line by line and any other part is cast to string; a part that
    /// is neither throws InvalidCastException.
    /// </summary>
    static string[] Lines(params object[] parts) => [.. Start, .. parts.SelectMany(part => part as string[] ?? [(string)part])];

    [Fact]
    public void PersonIsBlessedMovedAppointedTransferredAndEdited()
    {
        using var run = PlayerRun.WithWorld();
        // The first save runs with the name field emptied and hits the 1 to 30 character rule; the
        // second types a name and saves it. The scrolls move down to the save button and back up
        // to read the header.
        var output = run.Play(Lines("click 天道干预", "wait 1", "click 赐福", "wait 2", "screen", "click 派往", "wait 2", "screen",
            "click 任免", "click 宗主", "click 任命为宗主", "wait 2", "screen",
            "click 转宗", "click 加入宗门", "click 散修", "click 转为散修", "wait 2", "screen",
            "click 编辑属性", "focus 1", ClearField, "scroll 780 400 600", "wait 0.5", "click 保存修士属性", "scroll 780 400 -600", "wait 1", "screen",
            "focus 1", "type 林照夜", "scroll 780 400 600", "wait 0.5", "click 保存修士属性", "wait 2", "scroll 780 400 -600", "wait 1", "screen"));
        Assert.Contains("伤势尽复", output);
        Assert.Contains("将遵天命前往", output);
        Assert.Contains("宗主 · ", output);
        Assert.Contains("无职 · 散修", output);
        Assert.Contains("姓名须为 1 至 30 字。", output);
        Assert.Contains("修士 · 林照夜", PlayerRun.LastScreen(output));
    }

    [Fact]
    public void RegionSpiritDefenseAndSecretRealmShowInItsPane()
    {
        using var run = PlayerRun.WithWorld();
        // The defense is first set to 100001, one above the limit, and refused; the field is
        // cleared and set to 4321, which is accepted.
        var output = run.Play(Lines("click 世界概览", "click 灵境", "mouse 1260 235", "wait 1",
            "click 天道干预", "wait 1", "mouse 966 416", "click 将灵气调至", "wait 2", "screen",
            "click 天道干预", "wait 1", "click 调整防御", "focus 2", ClearField, "type 100001", "click 将防御调至", "wait 1", "screen",
            ClearField, "type 4321", "click 将防御调至", "wait 2", "click 天道干预", "wait 1", "click 开启秘境", "wait 2", "screen"));
        Assert.Contains("变为98", output);
        Assert.Contains("防御须为 0 至 100000。", output);
        var screen = PlayerRun.LastScreen(output);
        // Both new values must appear as label lines in the region pane's last listing.
        Assert.Matches(@"label +98 ", screen);
        Assert.Matches(@"label +4321 ", screen);
        Assert.Contains("秘境 · 探索", screen);
    }

    [Fact]
    public void TreasureDescendsAndIsRenamed()
    {
        using var run = PlayerRun.WithWorld();
        // The treasure is dropped with a typed name; in the edit pane its name is then emptied to
        // hit the 1 to 60 rule, and set again to get the rename message.
        var output = run.Play(Lines("click 天道干预", "wait 1", "click 灵境", "click 投放灵宝", "focus 1", ClearField, "type 照世神镜",
            "scroll 780 400 600", "wait 0.5", "click 投放至", "wait 2", "screen",
            "click 世界概览", "click 灵宝", "mouse 1260 235", "wait 1", "click 编辑灵宝", "wait 1", "focus 2", ClearField,
            "scroll 780 400 600", "wait 0.5", "click 保存灵宝", "wait 2", "scroll 780 400 -600", "wait 1", "screen",
            "focus 2", "type 青铜古镜", "scroll 780 400 600", "wait 0.5", "click 保存灵宝", "wait 2", "screen"));
        Assert.Contains("天降照世神镜", output);
        Assert.Contains("灵宝名称须为1至60字。", output);
        Assert.Contains("更名为青铜古镜", PlayerRun.LastScreen(output));
    }

    [Fact]
    public void TechniqueIsGrantedAndEdited()
    {
        using var run = PlayerRun.WithWorld();
        // The first listing shows the missing name error. The edit deletes the last two characters
        // of 太清剑经 and types 玄经, so the name becomes 太清玄经.
        var output = run.Play(Lines("click 世界概览", "click 宗门", "mouse 1260 235", "wait 1", "click 藏经阁", "click 赐予功法", "wait 1", "screen",
            "focus 2", "type 太清剑经", "click 玄阶", "focus 3", "type 以剑入道的玄门正法。", "scroll 770 400 600", "wait 0.5", "click 赐予本宗", "wait 2",
            "mouse 780 410", "click 编辑功法", "focus 2", "key Backspace", "key Backspace", "type 玄经", "scroll 770 400 600", "wait 0.5", "click 保存修改", "wait 2", "screen"));
        Assert.Contains("请输入功法名称。", output);
        Assert.Contains("《太清剑经》，收入本宗藏经阁", output);
        Assert.Contains("《太清剑经》→《太清玄经》", PlayerRun.LastScreen(output));
    }
}
