using Xunit;
using System.Text.Json;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Tests.Bridge;

public class SimulationBridgeTests
{
    [Fact]
    public async Task StartPushesASnapshotWithoutIdEvenWithoutWorld()
    {
        using var session = await BridgeSession.StartAsync(withWorld: false);
        var push = session.Last;
        Assert.Equal(JsonValueKind.Null, push.GetProperty("id").ValueKind);
        Assert.Equal(JsonValueKind.Null, push.GetProperty("snapshot").GetProperty("world").ValueKind);
    }

    [Theory]
    [InlineData("""{"id":"a","cmd":"fly"}""", "未知命令：fly。")]
    [InlineData("""{"id":"a","cmd":"select"}""", "字段 countryId 必须是整数。")]
    [InlineData("""{"id":"a","cmd":"speed","value":3}""", "字段 value 必须是 1、2、4 或 8。")]
    [InlineData("""{"id":"a","cmd":"select","countryId":999}""", "宗门不存在。")]
    [InlineData("""{"id":"a","cmd":"cultivation","action":"bless","personId":99999}""", "修士不存在。")]
    public async Task BadCommandIsRefusedWithItsReasonAndTheServiceGoesOn(string line, string error)
    {
        using var session = await BridgeSession.StartAsync();
        var reply = await session.SendAsync(line, ok: false);
        Assert.Equal("a", reply.GetProperty("id").GetString());
        Assert.Equal(error, reply.GetProperty("error").GetString());
        await session.SendAsync("""{"id":"b","cmd":"status"}""");
    }

    [Fact]
    public async Task RunningWorldAdvancesByTheClockAndPausedWorldDoesNot()
    {
        using var session = await BridgeSession.StartAsync();
        var later = DateTimeOffset.UtcNow.AddHours(1);
        var day = session.World.Day;
        await session.Bridge.TickAsync(later);
        Assert.Equal(day, session.World.Day);
        Assert.Equal(4, (await session.SendAsync("""{"id":"1","cmd":"speed","value":4}""")).GetProperty("speed").GetInt32());
        Assert.Equal(2, (await session.SendAsync("""{"id":"2","cmd":"select","countryId":2}""")).GetProperty("selectedCountryId").GetInt32());
        Assert.False((await session.SendAsync("""{"id":"3","cmd":"start"}""")).GetProperty("world").GetProperty("isPaused").GetBoolean());
        await session.Bridge.TickAsync(later);
        Assert.Equal(day + 1, session.World.Day);
        Assert.Equal(JsonValueKind.Null, session.Last.GetProperty("id").ValueKind);
        await session.SendAsync("""{"id":"4","cmd":"pause"}""");
        var lines = session.Lines.Length;
        await session.Bridge.TickAsync(later.AddHours(1));
        Assert.Equal(day + 1, session.World.Day);
        Assert.Equal(lines, session.Lines.Length);
        await session.SendAsync("""{"id":"5","cmd":"step"}""");
        Assert.Equal(day + 2, session.World.Day);
    }

    [Fact]
    public async Task NewWorldArrivesWholeAndPaused()
    {
        using var session = await BridgeSession.StartAsync(withWorld: false);
        var snapshot = await session.SendAsync("""{"id":"n","cmd":"newWorld","seed":11,"countryCount":10,"mapSize":"small"}""");
        Assert.Equal(10, snapshot.GetProperty("world").GetProperty("countries").GetArrayLength());
        Assert.True(snapshot.GetProperty("world").GetProperty("isPaused").GetBoolean());
        var sync = snapshot.GetProperty("sync");
        Assert.True(sync.GetProperty("full").GetBoolean() && sync.GetProperty("hasGeography").GetBoolean());
        Assert.Equal(384 * 216, sync.GetProperty("cells").GetArrayLength());
    }

    [Fact]
    public async Task CountryEditsAndMemoriesAreSaved()
    {
        using var session = await BridgeSession.StartAsync();
        await session.SendAsync("""{"id":"1","cmd":"editCountry","countryId":1,"name":"青云宗","sectPath":"Demonic","economy":80}""");
        var sect = session.World.GetCountry(1)!;
        Assert.Equal(("青云宗", 80.0, WorldEvolution.Shared.SectPath.Demonic), (sect.Name, sect.Economy, sect.SectPath!.Value));
        await session.SendAsync("""{"id":"2","cmd":"addMemory","countryId":1,"text":"旧仇未报","enabled":true}""");
        var memory = sect.Memories[^1];
        await session.SendAsync($$"""{"id":"3","cmd":"editMemory","countryId":1,"memoryId":"{{memory.Id}}","text":"旧仇已报","enabled":false}""");
        Assert.Equal(("旧仇已报", false, true), (memory.Text, memory.Enabled, memory.PlayerEdited));
        await session.SendAsync($$"""{"id":"4","cmd":"deleteMemory","countryId":1,"memoryId":"{{memory.Id}}"}""");
        Assert.DoesNotContain(memory, sect.Memories);
        Assert.Contains("旧仇已报", sect.DeletedMemoryTexts);
        await session.SendAsync("""{"id":"5","cmd":"saveBackground","background":"群山之间"}""");
        Assert.Equal("群山之间", (await WorldStorage.LoadAsync(Path.Combine(session.DataDirectory, "world.json"))).SharedBackground);
    }

    [Fact]
    public async Task DiplomacyInterventionsTakeEffectAtOnce()
    {
        using var session = await BridgeSession.StartAsync();
        var (first, second) = (session.World.GetCountry(1)!, session.World.GetCountry(2)!);
        first.Relations[2] = second.Relations[1] = 0;
        var status = (await session.SendAsync("""{"id":"1","cmd":"improveRelations","countryId":1,"targetCountryId":2}""")).GetProperty("status").GetString();
        Assert.Equal((25, 25, status), (first.Relations[2], second.Relations[1], session.World.Events[^1].Text));
        await session.SendAsync("""{"id":"2","cmd":"formAlliance","countryId":1,"targetCountryId":2}""");
        Assert.Contains(1, second.AlliedWith);
        await session.SendAsync("""{"id":"3","cmd":"setNextPolicy","countryId":1,"action":"DevelopEconomy","targetCountryId":0}""");
        Assert.Equal(NationalAction.DevelopEconomy, first.PendingPlayerPolicy!.Action);
        var region = session.World.Provinces.GroupBy(p => p.CountryId).First(g => g.Key > 0 && g.Count() >= 2).Last();
        var sects = session.World.Countries.Count;
        await session.SendAsync($$"""{"id":"4","cmd":"triggerRebellion","countryId":{{region.CountryId}},"provinceId":{{region.Id}}}""");
        Assert.Equal(sects + 1, session.World.Countries.Count);
    }

    [Fact]
    public async Task CultivationActionsReachTheEngine()
    {
        using var session = await BridgeSession.StartAsync();
        var (region, person) = (session.World.Provinces[0], session.World.Armies[0]);
        await session.SendAsync($$"""{"id":"1","cmd":"cultivation","action":"spirit","provinceId":{{region.Id}},"amount":55}""");
        Assert.Equal(55, region.SpiritEnergy);
        await session.SendAsync($$"""{"id":"2","cmd":"cultivation","action":"editPerson","personId":{{person.Id}},"name":"李青","realm":2,"ageYears":50,"lifespanYears":300,"health":80,"talent":60,"loyalty":70}""");
        Assert.Equal(("李青", 2, 600), (person.Name, person.Realm, person.AgeMonths));
        await session.SendAsync($$"""{"id":"3","cmd":"cultivation","action":"bless","personId":{{person.Id}}}""");
        Assert.Equal(100, person.Health);
    }

    [Fact]
    public async Task MapEditUndoThenRedoRestoresTheSameMap()
    {
        using var session = await BridgeSession.StartAsync();
        var original = session.World.Elevation.ToArray();
        var land = Array.FindIndex(session.World.Cells, owner => owner >= 0);
        var snapshot = await session.SendAsync($$"""{"id":"1","cmd":"mapEdit","action":"terrain_raise","cells":[{{land}}],"amount":5}""");
        Assert.True(snapshot.GetProperty("mapEditCanUndo").GetBoolean());
        var edited = session.World.Elevation.ToArray();
        Assert.NotEqual(original, edited);
        snapshot = await session.SendAsync("""{"id":"2","cmd":"mapEditUndo"}""");
        Assert.Equal(original, session.World.Elevation);
        Assert.Equal((false, true, 1), (snapshot.GetProperty("mapEditCanUndo").GetBoolean(), snapshot.GetProperty("mapEditCanRedo").GetBoolean(), snapshot.GetProperty("mapEditRedoCount").GetInt32()));
        snapshot = await session.SendAsync("""{"id":"3","cmd":"mapEditRedo"}""");
        Assert.Equal(edited, session.World.Elevation);
        Assert.Equal((1, 0), (snapshot.GetProperty("mapEditUndoCount").GetInt32(), snapshot.GetProperty("mapEditRedoCount").GetInt32()));
        Assert.Equal(0, (await session.SendAsync("""{"id":"4","cmd":"saveBackground","background":"群山"}""")).GetProperty("mapEditUndoCount").GetInt32());
    }

    [Fact]
    public async Task HistoryAtReturnsAnEarlierMonthAndRefusesMonthsOutsideTheJournal()
    {
        using var session = await BridgeSession.StartAsync();
        while (session.World.ElapsedMonths == 0) await session.SendAsync("""{"id":"s","cmd":"step"}""");
        await session.Bridge.HandleLineAsync("""{"id":"h","cmd":"historyAt","elapsedMonth":0}""");
        var history = session.Last.GetProperty("history");
        Assert.Equal((0, session.World.Cells.Length), (history.GetProperty("elapsedMonth").GetInt32(), history.GetProperty("cells").GetArrayLength()));
        Assert.Equal("请求的历史月份超出范围。", (await session.SendAsync("""{"id":"h","cmd":"historyAt","elapsedMonth":2}""", ok: false)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task SyncDeltasCarryOnlyWhatChanged()
    {
        using var session = await BridgeSession.StartAsync();
        var sequence = session.Last.GetProperty("snapshot").GetProperty("sync").GetProperty("sequence").GetInt64();
        var sync = (await session.SendAsync("""{"id":"1","cmd":"improveRelations","countryId":1,"targetCountryId":2}""")).GetProperty("sync");
        Assert.Equal((sequence, false, false, false), (sync.GetProperty("baseSequence").GetInt64(), sync.GetProperty("hasGeography").GetBoolean(), sync.GetProperty("hasCells").GetBoolean(), sync.TryGetProperty("ownerChanges", out _)));
        Assert.Equal((1, session.World.Events.Count - 1), (sync.GetProperty("events").GetArrayLength(), sync.GetProperty("eventBaseCount").GetInt32()));
        var region = session.World.Provinces.First(p => p.CountryId > 1 && p.CityId != session.World.GetCountry(p.CountryId)!.CapitalCityId);
        await session.SendAsync($$"""{"id":"2","cmd":"mapEdit","action":"ownership","cells":[{{region.CapitalCell}}],"countryId":1}""");
        var changes = session.Last.GetProperty("snapshot").GetProperty("sync").GetProperty("ownerChanges").EnumerateArray().ToArray();
        Assert.Equal(session.World.ProvinceIds.Count(id => id == region.Id), changes.Length);
        Assert.All(changes, change => Assert.Equal(1, change.GetProperty("owner").GetInt32()));
    }
}
