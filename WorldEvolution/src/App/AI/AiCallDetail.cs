namespace WorldEvolution.App.AI;

/// <summary>
/// The stored request and raw response of one AI call, keyed by its <see cref="AiUsageRecord.CallId"/>.
/// </summary>
public sealed record AiCallDetail(string CallId, string RequestBody, string ResponseBody);

/// <summary>
/// Totals over the recorded calls, for the AI console and the key test.
/// </summary>
public sealed record AiUsageSummary(
    long Requests,
    long SuccessfulRequests,
    long InputTokens,
    long OutputTokens,
    long CachedInputTokens);
