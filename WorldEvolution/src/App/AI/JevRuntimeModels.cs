/*
 * Holds one month's outcome: the model name, per-country decisions, token usage, and per-country
 * records that pair each decision with its date, candidate probabilities, input counts and SHA-256
 * digest strings of the inputs.
 */
using WorldEvolution.App.Simulation;

namespace WorldEvolution.App.AI;

public sealed record JevCountryDecisionRecord(
    int Year,
    int Month,
    string CountryId,
    string CountryName,
    string Model,
    string ActionId,
    string TargetCountryId,
    bool HoldsPreviousPolicy,
    double Confidence,
    IReadOnlyList<JevCandidateProbability> CandidateProbabilities,
    int EnabledMemoryCount,
    int RecentEventCount,
    string RawSettingSha256,
    string EnabledMemoriesSha256,
    string RecentEventsSha256,
    string InputSha256);

public sealed record JevMonthResult(
    string Model,
    IReadOnlyList<JevCountryDecision> Decisions,
    AiTokenUsage Tokens)
{
    /// <summary>
    /// Init-only with an empty-array default, so a result built from the constructor alone still
    /// exposes an empty record list.
    /// </summary>
    public IReadOnlyList<JevCountryDecisionRecord> DecisionRecords { get; init; } = Array.Empty<JevCountryDecisionRecord>();
}
