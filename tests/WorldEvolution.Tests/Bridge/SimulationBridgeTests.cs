/*
 * Drives SimulationBridge through BridgeSession, which feeds it one JSON command line at a time
 * and reads back the lines it writes. Each test sends commands and checks the reply: its id, ok
 * and either its snapshot or its error. It also reloads world.json to check what the bridge saved.
 * Pushes that are not replies, such as the one at start or one after a clock tick, carry a null
 * id. A successful reply's snapshot holds the world, the sync delta and the map-edit undo state.
 */
using Xunit;
using System.Text.Json;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Tests.Bridge;

public class SimulationBridgeTests
{
    [Fact]
    public async Task StartPushesASnapshotWithoutIdEvenWithoutWorld()
    {
        // Even with no world file, starting writes a push; its world is null because nothing was
        // loaded.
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
        // With ok: false, SendAsync asserts the refusal and returns the whole reply rather than a
        // snapshot. The later status command must still succeed, so a refused command leaves the
        // service answering.
        var reply = await session.SendAsync(line, ok: false);
        Assert.Equal("a", reply.GetProperty("id").GetString());
        Assert.Equal(error, reply.GetProperty("error").GetString());
        await session.SendAsync("""{"id":"b","cmd":"status"}""");
    }

    [Fact]
    public async Task RunningWorldAdvancesByTheClockAndPausedWorldDoesNot()
    {
        using var session = await BridgeSession.StartAsync();
        // Reads whichever line came last, so it is only valid right after a line that carries a
        // snapshot.
        int Day() => session.Last.GetProperty("snapshot").GetProperty("world").GetProperty("day").GetInt32();
        var later = DateTimeOffset.UtcNow.AddHours(1);
        var (day, lines) = (Day(), session.Lines.Length);
        await session.Bridge.TickAsync(later);
        // While the loaded world is still paused, a tick an hour ahead writes no line at all.
        Assert.Equal(lines, session.Lines.Length);
        Assert.Equal(4, (await session.SendAsync("""{"id":"1","cmd":"speed","value":4}""")).GetProperty("speed").GetInt32());
        Assert.Equal(2, (await session.SendAsync("""{"id":"2","cmd":"select","countryId":2}""")).GetProperty("selectedCountryId").GetInt32());
        Assert.False((await session.SendAsync("""{"id":"3","cmd":"start"}""")).GetProperty("world").GetProperty("isPaused").GetBoolean());
        await session.Bridge.TickAsync(later);
        // Once started, the tick an hour ahead is expected to advance exactly one day, even at
        // speed 4, and its push has no id.
        Assert.Equal(day + 1, Day());
        Assert.Equal(JsonValueKind.Null, session.Last.GetProperty("id").ValueKind);
        await session.SendAsync("""{"id":"4","cmd":"pause"}""");
        lines = session.Lines.Length;
        // After pause, even a tick two hours ahead writes nothing, yet 'step' still advances one
        // more day: day + 2.
        await session.Bridge.TickAsync(later.AddHours(1));
        Assert.Equal(lines, session.Lines.Length);
        await session.SendAsync("""{"id":"5","cmd":"step"}""");
        Assert.Equal(day + 2, Day());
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
        // The small map is expected to send every cell in a full sync: 384 × 216 = 82,944 entries.
        Assert.Equal(384 * 216, sync.GetProperty("cells").GetArrayLength());
    }

    [Fact]
    public async Task ImportSampleLoadsASavedWorldPausedAndRefusesADamagedOne()
    {
        using var session = await BridgeSession.StartAsync(withWorld: false);
        var path = Path.Combine(session.DataDirectory, "sample.json");
        await File.WriteAllBytesAsync(path, BridgeSession.SmallWorld.Value);
        var snapshot = await session.SendAsync(JsonSerializer.Serialize(new { id = "1", cmd = "importSample", path }));
        Assert.Equal((await WorldStorage.LoadAsync(path)).WorldId, snapshot.GetProperty("sync").GetProperty("worldId").GetGuid());
        Assert.True(snapshot.GetProperty("world").GetProperty("isPaused").GetBoolean());
        // Cutting the last 100 bytes truncates the saved JSON, which must be refused with the
        // damaged-save message.
        await File.WriteAllBytesAsync(path, BridgeSession.SmallWorld.Value[..^100]);
        var reply = await session.SendAsync(JsonSerializer.Serialize(new { id = "2", cmd = "importSample", path }), ok: false);
        Assert.Equal("存档地图或国家数据损坏。", reply.GetProperty("error").GetString());
    }

    [Fact]
    public async Task CountryEditsAndMemoriesAreSaved()
    {
        using var session = await BridgeSession.StartAsync();
        await session.SendAsync("""{"id":"1","cmd":"editCountry","countryId":1,"name":"青云宗","sectPath":"Demonic","economy":80}""");
        // Reloads the saved file on every call, so each assertion sees what the bridge wrote to
        // disk.
        async Task<CountryState> Sect() => (await session.SavedAsync()).GetCountry(1)!;
        var sect = await Sect();
        Assert.Equal(("青云宗", 80.0, WorldEvolution.Shared.SectPath.Demonic), (sect.Name, sect.Economy, sect.SectPath!.Value));
        await session.SendAsync("""{"id":"2","cmd":"addMemory","countryId":1,"text":"旧仇未报","enabled":true}""");
        // A new memory is appended last; its id is taken from the saved file so the edit and
        // delete can name it.
        var id = (await Sect()).Memories[^1].Id;
        await session.SendAsync($$"""{"id":"3","cmd":"editMemory","countryId":1,"memoryId":"{{id}}","text":"旧仇已报","enabled":false}""");
        var memory = (await Sect()).Memories[^1];
        // The edit keeps the id and sets PlayerEdited, so it is told apart from generated
        // memories.
        Assert.Equal((id, "旧仇已报", false, true), (memory.Id, memory.Text, memory.Enabled, memory.PlayerEdited));
        await session.SendAsync($$"""{"id":"4","cmd":"deleteMemory","countryId":1,"memoryId":"{{id}}"}""");
        sect = await Sect();
        Assert.DoesNotContain(sect.Memories, kept => kept.Id == id);
        // The deleted memory's latest text, not its first one, is kept in DeletedMemoryTexts.
        Assert.Contains("旧仇已报", sect.DeletedMemoryTexts);
        await session.SendAsync("""{"id":"5","cmd":"saveBackground","background":"群山之间"}""");
        Assert.Equal("群山之间", (await WorldStorage.LoadAsync(Path.Combine(session.DataDirectory, "world.json"))).SharedBackground);
    }

    [Fact]
    public async Task DiplomacyInterventionsTakeEffectAtOnce()
    {
        // Setting both relations to 0 before the load fixes the start, so one improvement gives
        // exactly 25 on each side. The reply's status must equal the text of the newest event.
        using var session = await BridgeSession.StartAsync(setup: world => world.GetCountry(1)!.Relations[2] = world.GetCountry(2)!.Relations[1] = 0);
        var status = (await session.SendAsync("""{"id":"1","cmd":"improveRelations","countryId":1,"targetCountryId":2}""")).GetProperty("status").GetString();
        var world = await session.SavedAsync();
        Assert.Equal((25, 25, status), (world.GetCountry(1)!.Relations[2], world.GetCountry(2)!.Relations[1], world.Events[^1].Text));
        await session.SendAsync("""{"id":"2","cmd":"formAlliance","countryId":1,"targetCountryId":2}""");
        // An alliance asked for by country 1 shows up in country 2's AlliedWith as well.
        Assert.Contains(1, (await session.SavedAsync()).GetCountry(2)!.AlliedWith);
        await session.SendAsync("""{"id":"3","cmd":"setNextPolicy","countryId":1,"action":"DevelopEconomy","targetCountryId":0}""");
        world = await session.SavedAsync();
        Assert.Equal(NationalAction.DevelopEconomy, world.GetCountry(1)!.PendingPlayerPolicy!.Action);
        // Picks the last province of the first country with an id above 0 that owns at least two.
        // The rebellion then must add exactly one country.
        var region = world.Provinces.GroupBy(p => p.CountryId).First(g => g.Key > 0 && g.Count() >= 2).Last();
        await session.SendAsync($$"""{"id":"4","cmd":"triggerRebellion","countryId":{{region.CountryId}},"provinceId":{{region.Id}}}""");
        Assert.Equal(world.Countries.Count + 1, (await session.SavedAsync()).Countries.Count);
    }

    [Fact]
    public async Task CultivationActionsReachTheEngine()
    {
        using var session = await BridgeSession.StartAsync();
        var world = await session.SavedAsync();
        var (region, person) = (world.Provinces[0].Id, world.Armies[0].Id);
        FieldArmyState Person(WorldState saved) => saved.Armies.Single(a => a.Id == person);
        await session.SendAsync($$"""{"id":"1","cmd":"cultivation","action":"spirit","provinceId":{{region}},"amount":55}""");
        Assert.Equal(55, (await session.SavedAsync()).Provinces.Single(p => p.Id == region).SpiritEnergy);
        await session.SendAsync($$"""{"id":"2","cmd":"cultivation","action":"editPerson","personId":{{person}},"name":"李青","realm":2,"ageYears":50,"lifespanYears":300,"health":80,"talent":60,"loyalty":70}""");
        var edited = Person(await session.SavedAsync());
        // Age is given in years and stored in months: 50 × 12 = 600.
        Assert.Equal(("李青", 2, 600), (edited.Name, edited.Realm, edited.AgeMonths));
        await session.SendAsync($$"""{"id":"3","cmd":"cultivation","action":"bless","personId":{{person}}}""");
        Assert.Equal(100, Person(await session.SavedAsync()).Health);
    }

    [Fact]
    public async Task MapEditUndoThenRedoRestoresTheSameMap()
    {
        using var session = await BridgeSession.StartAsync();
        var world = await session.SavedAsync();
        // The first cell with an owner of 0 or more, so that the raise acts on an owned cell.
        var land = Array.FindIndex(world.Cells, owner => owner >= 0);
        var snapshot = await session.SendAsync($$"""{"id":"1","cmd":"mapEdit","action":"terrain_raise","cells":[{{land}}],"amount":5}""");
        Assert.True(snapshot.GetProperty("mapEditCanUndo").GetBoolean());
        var edited = (await session.SavedAsync()).Elevation;
        Assert.NotEqual(world.Elevation, edited);
        snapshot = await session.SendAsync("""{"id":"2","cmd":"mapEditUndo"}""");
        Assert.Equal(world.Elevation, (await session.SavedAsync()).Elevation);
        // After undoing the only edit nothing is left to undo, and one edit waits to be redone.
        Assert.Equal((false, true, 1), (snapshot.GetProperty("mapEditCanUndo").GetBoolean(), snapshot.GetProperty("mapEditCanRedo").GetBoolean(), snapshot.GetProperty("mapEditRedoCount").GetInt32()));
        snapshot = await session.SendAsync("""{"id":"3","cmd":"mapEditRedo"}""");
        Assert.Equal(edited, (await session.SavedAsync()).Elevation);
        Assert.Equal((1, 0), (snapshot.GetProperty("mapEditUndoCount").GetInt32(), snapshot.GetProperty("mapEditRedoCount").GetInt32()));
        // Ecology 13, the snow brush, is stored as ice under snow.
        await session.SendAsync($$"""{"id":"4","cmd":"mapEdit","action":"biome","cells":[{{land}}],"amount":2,"biome":13}""");
        world = await session.SavedAsync();
        Assert.Equal(((int)EcologyKind.Ice, true), (world.EcoBiomes[land], world.SnowCover[land]));
        // Saving the background empties the undo history, even though the biome edit just added an
        // entry to it.
        Assert.Equal(0, (await session.SendAsync("""{"id":"5","cmd":"saveBackground","background":"群山"}""")).GetProperty("mapEditUndoCount").GetInt32());
    }

    [Fact]
    public async Task HistoryAtReturnsAnEarlierMonthAndRefusesMonthsOutsideTheJournal()
    {
        using var session = await BridgeSession.StartAsync();
        var world = session.Last.GetProperty("snapshot").GetProperty("world");
        while (world.GetProperty("elapsedMonths").GetInt32() == 0) world = (await session.SendAsync("""{"id":"s","cmd":"step"}""")).GetProperty("world");
        // Called directly because this successful reply carries 'history' rather than 'snapshot',
        // which SendAsync would fail to read.
        await session.Bridge.HandleLineAsync("""{"id":"h","cmd":"historyAt","elapsedMonth":0}""");
        var history = session.Last.GetProperty("history");
        // The history map covers the whole grid: width × height cells.
        Assert.Equal((0, world.GetProperty("width").GetInt32() * world.GetProperty("height").GetInt32()), (history.GetProperty("elapsedMonth").GetInt32(), history.GetProperty("cells").GetArrayLength()));
        Assert.Equal("请求的历史月份超出范围。", (await session.SendAsync("""{"id":"h","cmd":"historyAt","elapsedMonth":2}""", ok: false)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task SyncDeltasCarryOnlyWhatChanged()
    {
        using var session = await BridgeSession.StartAsync();
        // The sequence of the start push, against which the next delta must be based.
        var sequence = session.Last.GetProperty("snapshot").GetProperty("sync").GetProperty("sequence").GetInt64();
        var sync = (await session.SendAsync("""{"id":"1","cmd":"improveRelations","countryId":1,"targetCountryId":2}""")).GetProperty("sync");
        // A relations change gives a delta based on the last sequence, with no geography, no cells
        // and no ownerChanges list.
        Assert.Equal((sequence, false, false, false), (sync.GetProperty("baseSequence").GetInt64(), sync.GetProperty("hasGeography").GetBoolean(), sync.GetProperty("hasCells").GetBoolean(), sync.TryGetProperty("ownerChanges", out _)));
        var world = await session.SavedAsync();
        // The delta carries only the one new event; eventBaseCount is the number of events before
        // it, so the receiver appends at that index.
        Assert.Equal((1, world.Events.Count - 1), (sync.GetProperty("events").GetArrayLength(), sync.GetProperty("eventBaseCount").GetInt32()));
        // A province of another country whose city is not that country's capital.
        var region = world.Provinces.First(p => p.CountryId > 1 && p.CityId != world.GetCountry(p.CountryId)!.CapitalCityId);
        await session.SendAsync($$"""{"id":"2","cmd":"mapEdit","action":"ownership","cells":[{{region.CapitalCell}}],"countryId":1}""");
        var changes = session.Last.GetProperty("snapshot").GetProperty("sync").GetProperty("ownerChanges").EnumerateArray().ToArray();
        // Setting ownership of one cell is expected to move the whole province. There is one owner
        // change per cell mapped to that province in ProvinceIds, each with owner 1.
        Assert.Equal(world.ProvinceIds.Count(id => id == region.Id), changes.Length);
        Assert.All(changes, change => Assert.Equal(1, change.GetProperty("owner").GetInt32()));
    }
}
