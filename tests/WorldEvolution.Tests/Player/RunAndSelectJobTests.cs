/*
 * Checks running, pausing and speed, and selecting a sect and its panels. The first test reads
 * date and status label pairs from each listing in order. The second builds an evolved world
 * in-process with CultivationEngine and saves it as the run's world.json. It then picks names from
 * that world to click and search for, so the assertions can match panels against known counts and
 * names.
 */
using System.Text.RegularExpressions;
using WorldEvolution.App.Simulation;
using Xunit;

namespace WorldEvolution.Tests.Player;

/// <summary>Run/pause/speed, and selecting a sect and reading its panels, played as a person would.</summary>
public class RunAndSelectJobTests
{
    [Fact]
    public void TheDateMovesOnlyWhileRunningAndSpeedCycles()
    {
        using var run = PlayerRun.WithWorld();
        var output = run.Play("click 开始游玩", "wait 12", "screen", "wait 2", "screen", "click 继续游戏", "wait 4", "screen",
            "key Space", "wait 1", "screen", "wait 3", "screen",
            "click 1倍速", "wait 1", "click 2倍速", "wait 1", "click 4倍速", "wait 1", "click 8倍速", "wait 1", "screen");
        // Each match is a date label followed at once by a status label, and gives a string such
        // as "1年1月1日 已暂停".
        var states = Regex.Matches(output, @"label\s+(\d+年\d+月\d+日)\s+@\S+ \S+\nlabel\s+(已暂停|演化中|推演中|完成后暂停)\s").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
        // Two listings while paused show the same start date, and the one after 继续游戏 shows a later
        // date with the running label.
        Assert.Equal(["1年1月1日 已暂停", "1年1月1日 已暂停"], states[..2]);
        Assert.EndsWith("演化中", states[2]);
        Assert.NotEqual("1年1月1日", states[2].Split(' ')[0]);
        // After Space pauses the game, the date stays the same for three more seconds.
        Assert.Equal(states[3], states[4]);
        Assert.EndsWith("已暂停", states[4]);
        Assert.DoesNotContain("nothing drawn reads", output);
        Assert.Contains("1倍速", PlayerRun.LastScreen(output));
    }

    [Fact]
    public void SelectingASectByMapAndBySearchOpensItsPanels()
    {
        var world = EvolvedWorld();
        string Province(int id) => world.Provinces.First(p => p.Id == id).Name;
        var battle = world.CultivationBattles[0];
        // The sect is whichever side of the first battle holds more territory.
        var sect = new[] { battle.AttackerId, battle.DefenderId }.Select(id => world.GetCountry(id)!).MaxBy(c => c.TerritoryCount)!;
        // The leader belongs to another sect, so reaching that leader needs the search field.
        var leader = world.Armies.First(a => a.Office == "宗主" && a.CountryId != sect.Id);
        var treasure = world.SpiritualTreasures[0];
        using var run = new PlayerRun();
        File.WriteAllBytes(Path.Combine(run.DataDirectory, "world.json"), WorldStorage.CaptureSnapshot(world));
        // The leader's province is the travel destination if one is set, otherwise the current
        // province.
        var output = run.Play("click 开始游玩", "wait 12", "click " + sect.Name, "wait 1", "click 纪事", "wait 0.5",
            "click " + Province(battle.ProvinceId) + " · ", "wait 0.5", "screen",
            "click 世界概览", "wait 0.5", "screen", "click 宗门", "focus AtlasWorldSearch", "type " + world.GetCountry(leader.CountryId)!.Name, "wait 0.5", "click ›", "wait 1", "screen",
            "click " + leader.Name, "wait 0.5", "click " + Province(leader.TravelToProvinceId ?? leader.CurrentProvinceId) + " ›", "wait 0.5",
            "click 灵宝", "wait 0.5", "click " + treasure.Name, "wait 0.5", "click 统计信息", "wait 0.5", "screen");
        var screens = PlayerRun.Screens(output);
        Assert.All(["近期战报", "战报", "进攻方", "防守方"], text => Assert.Contains(text, screens[0]));
        Assert.Contains($"{world.LivingCountries.Count()} 个宗门 · {world.Armies.Count} 位修士", screens[1]);
        Assert.Contains(leader.Name, screens[2]);
        Assert.All(["修士详情", "灵境详情", "灵宝详情", treasure.Origin, "统计类别"], text => Assert.Contains(text, screens[3]));
    }

    static WorldState EvolvedWorld()
    {
        // Months advance until at least one battle and one treasure exist, so the panels clicked
        // below have content.
        var world = CultivationEngine.CreateNew(7, "", 10, "random", "small");
        while (world.CultivationBattles.Count == 0 || world.SpiritualTreasures.Count == 0) CultivationEngine.AdvanceMonth(world);
        // Saved paused, so the date holds while the player loads and clicks through the panels.
        world.IsPaused = true;
        return world;
    }
}
