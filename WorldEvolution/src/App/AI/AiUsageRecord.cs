namespace WorldEvolution.App.AI;

/// <summary>
/// One AI call, success or failure. Deliberately free of prompt and response text: only sizes and token counts may
/// reach logs or sharing material.
/// </summary>
public sealed record AiUsageRecord(
    DateTimeOffset At,
    AiProvider Provider,
    string Operation,
    string Model,
    int Attempt,
    int? HttpStatus,
    bool Succeeded,
    bool WillRetry,
    AiTokenUsage Tokens,
    long ElapsedMilliseconds,
    string? FailureKind)
{
    /// <summary>Stamped after the call, when its request and raw response have been stored.</summary>
    public string? CallId { get; init; }
}
