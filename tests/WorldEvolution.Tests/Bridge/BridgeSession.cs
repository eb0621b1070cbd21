using Xunit;
using System.Text.Json;
using WorldEvolution.App.Simulation;
using WorldEvolution.Bridge;

namespace WorldEvolution.Tests.Bridge;

/// <summary>The service as Program starts it, over its own data directory, fed one JSON line at a time.</summary>
sealed class BridgeSession : IDisposable
{
    internal static readonly Lazy<byte[]> SmallWorld = new(() => WorldStorage.CaptureSnapshot(CultivationEngine.CreateNew(7, "", 10, "random", "small")));
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("we-bridge-").FullName;
    readonly StringWriter _output = new();

    BridgeSession(bool withWorld)
    {
        if (withWorld) File.WriteAllBytes(Path.Combine(DataDirectory, "world.json"), SmallWorld.Value);
        Bridge = new(DataDirectory, _output);
    }

    public SimulationBridge Bridge { get; }
    /// <summary>The world as the service last saved it.</summary>
    public Task<WorldState> SavedAsync() => WorldStorage.LoadAsync(Path.Combine(DataDirectory, "world.json"));
    public string[] Lines => _output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    public JsonElement Last => JsonDocument.Parse(Lines[^1]).RootElement;

    /// <summary>Starts the service; a given setup changes the saved world before the service loads it.</summary>
    public static async Task<BridgeSession> StartAsync(bool withWorld = true, Action<WorldState>? setup = null)
    {
        var session = new BridgeSession(withWorld);
        if (setup is not null)
        {
            var world = await session.SavedAsync();
            setup(world);
            await WorldStorage.SaveAsync(world, Path.Combine(session.DataDirectory, "world.json"));
        }
        await session.Bridge.StartAsync();
        return session;
    }

    /// <summary>Sends one command and returns the line it wrote; a successful reply's snapshot is returned directly.</summary>
    public async Task<JsonElement> SendAsync(string line, bool ok = true)
    {
        await Bridge.HandleLineAsync(line);
        var reply = Last;
        Assert.True(reply.GetProperty("ok").GetBoolean() == ok, reply.ToString());
        return ok ? reply.GetProperty("snapshot") : reply;
    }

    public void Dispose() => Directory.Delete(DataDirectory, true);
}
