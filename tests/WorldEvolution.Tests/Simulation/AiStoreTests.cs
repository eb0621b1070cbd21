using System.Text.Json;
using WorldEvolution.App.AI;
using Xunit;

namespace WorldEvolution.Tests.Simulation;

public class AiStoreTests
{
    [Fact]
    public async Task LedgerStampsEachCallAndKeepsItsBodies()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var ledger = new AiUsageLedger(directory);
        var record = new AiUsageRecord(DateTimeOffset.UtcNow, AiProvider.Jev, "decide", "jev-latest", 1, 500, false, true,
            AiTokenUsage.Empty, 12, "Server");
        await ledger.RecordCallAsync(record, "{\"q\":1}", null);
        await ledger.RecordCallAsync(record, "{\"q\":2}", "{\"a\":2}");

        var lines = await File.ReadAllLinesAsync(Path.Combine(directory, "ai-usage.jsonl"));
        var stamped = lines.Select(line => JsonSerializer.Deserialize<AiUsageRecord>(line)!).ToArray();
        Assert.Equal(2, stamped.Select(r => r.CallId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count());
        var detail = JsonSerializer.Deserialize<AiCallDetail>(
            await File.ReadAllTextAsync(Path.Combine(directory, "ai-calls", stamped[1].CallId + ".json")))!;
        Assert.Equal(("{\"q\":2}", "{\"a\":2}"), (detail.RequestBody, detail.ResponseBody));
    }
}
