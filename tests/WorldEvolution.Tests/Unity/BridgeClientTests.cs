/*
 * Tests the Unity BridgeClient against pushes built by the app's WorldSnapshotStream. The first
 * push carries the whole world and a later push carries only changed fields plus sync data. The
 * client merges each delta into the world it holds and withholds the world when a delta does not
 * follow its last sequence. A second test checks that serialized commands omit unset fields.
 */
extern alias unity;
using System.Text.Json;
using WorldEvolution.App.AI;
using WorldEvolution.App.Simulation;
using WorldEvolution.Bridge;
using Game = unity::WorldEvolution.Unity;
using Xunit;

namespace WorldEvolution.Tests.Unity;

public class BridgeClientTests
{
    /// <summary>A pushed snapshot as the service writes it: the dynamic world plus the stream's sync.</summary>
    static string Push(WorldSnapshotStream stream, WorldState world)
    {
        // The same stream instance is used for every push in a test, because the second Capture on
        // it is expected to produce a delta against the first.
        var (state, sync) = stream.Capture(world);
        var snapshot = new BridgeSnapshot(state, null, 1, false, "", "", new Dictionary<string, bool>(),
            new Dictionary<string, AiUsageSummary>(), new HistoryRange(0, 0), [], 0, Sync: sync);
        return JsonSerializer.Serialize(new BridgeResponse(null, true, snapshot), BridgeProtocol.Json);
    }

    [Fact]
    public void SyncDeltaMergesIntoTheHeldWorld()
    {
        var world = CultivationEngine.CreateNew(7, "", 10, "random", "small");
        var stream = new WorldSnapshotStream();
        var client = new Game.BridgeClient();
        var first = client.ReadLine(Push(stream, world)).snapshot.world;
        // The test moves one owned cell to a different country, so the cell owners are the only
        // change between the two pushes.
        var cell = Array.FindIndex(world.Cells, owner => owner > 0);
        var owner = world.Countries.First(country => country.Id != world.Cells[cell]).Id;
        world.Cells[cell] = owner;
        var delta = Push(stream, world);
        Assert.DoesNotContain("\"elevation\"", delta);

        var merged = client.ReadLine(delta).snapshot.world;

        Assert.Equal(world.Cells, merged.cells);
        Assert.Equal(world.Elevation, merged.elevation);
        Assert.Equal(world.Events.Count, merged.events.Length);
        // The world returned by the first read still shows the old owner, so merging does not
        // write into arrays that were handed out earlier.
        Assert.NotEqual(owner, first.cells[cell]);
        // The same delta again no longer builds on the last sequence: the world is withheld.
        Assert.Null(client.ReadLine(delta).snapshot.world);
    }

    [Fact]
    public void CommandLeavesUnsetFieldsOut()
    {
        // ElapsedMonth is 0 here and is still expected in the output, so only fields that were
        // never set are dropped.
        var line = JsonDocument.Parse(Game.BridgeClient.CommandLine("3", new Game.BridgeCommand { cmd = "historyAt", elapsedMonth = 0 })).RootElement;

        Assert.Equal("3", line.GetProperty("id").GetString());
        Assert.Equal(0, line.GetProperty("elapsedMonth").GetInt32());
        Assert.False(line.TryGetProperty("name", out _));
        Assert.False(line.TryGetProperty("cells", out _));
        Assert.False(line.TryGetProperty("personId", out _));
        Assert.False(line.TryGetProperty("scale", out _));
    }
}
