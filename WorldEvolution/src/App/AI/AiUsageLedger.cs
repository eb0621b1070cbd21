using System.Text.Json;

namespace WorldEvolution.App.AI;

/// <summary>
/// Writes every AI call to the data directory: the record, stamped with its call id, as one JSON line, and the
/// request and raw response under that id.
/// </summary>
public sealed class AiUsageLedger(string dataDirectory)
{
    private readonly string _recordsPath = Path.Combine(dataDirectory, "ai-usage.jsonl");
    private readonly string _detailsDirectory = Path.Combine(dataDirectory, "ai-calls");

    public async Task RecordCallAsync(AiUsageRecord record, string requestBody, string? responseBody,
        CancellationToken cancellationToken = default)
    {
        var stamped = record with { CallId = Guid.NewGuid().ToString("N") };
        Directory.CreateDirectory(_detailsDirectory);
        await File.WriteAllTextAsync(Path.Combine(_detailsDirectory, stamped.CallId + ".json"),
            JsonSerializer.Serialize(new AiCallDetail(stamped.CallId, requestBody, responseBody ?? "")), cancellationToken);
        await File.AppendAllTextAsync(_recordsPath, JsonSerializer.Serialize(stamped) + Environment.NewLine, cancellationToken);
    }
}
