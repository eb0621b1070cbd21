using Xunit;

namespace WorldEvolution.Tests.Player;

/// <summary>Each job of the live interface, run from the player's start the way a person would.</summary>
public class GameJobTests
{
    [Fact]
    public void NewWorldFromTheOpeningScreenShowsItsSectsAndABadSeedIsRefused()
    {
        using var run = new PlayerRun();
        var output = run.Play("wait 2", "screen", "click 开始游玩", "click 生成地图", "wait 1", "focus AtlasOpeningSeed", "type 0", "screen",
            "key Backspace", "type 4242", "click 生成地图", "wait 15", "screen");
        Assert.Contains("尚无世界", output);
        Assert.Contains("请输入有效的数字种子。", output);
        var screen = PlayerRun.LastScreen(output);
        Assert.Contains("1年1月1日", screen);
        Assert.Contains("30 个宗门", output);
    }
}
