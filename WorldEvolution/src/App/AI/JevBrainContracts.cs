/*
 * Immutable records that carry a month's request and its results: a month request holds world
 * text, the year and month, and one request per country, each listing its state text, events,
 * memories and the actions it may choose from. Decisions and candidate probabilities name those
 * actions by id.
 */
using System.Collections.Generic;

namespace WorldEvolution.App.AI;

public sealed record JevCountryRequest
{
    /// <summary>
    /// String members default to empty and list members to empty collections, so a request that
    /// leaves them unset has no nulls.
    /// </summary>
    public string CountryId { get; init; } = "";
    public string CountryName { get; init; } = "";
    public string RawSetting { get; init; } = "";
    public string StructuredState { get; init; } = "";
    public string CurrentSituation { get; init; } = "";
    public string CurrentPolicy { get; init; } = "";
    public JevCountryGoal PlayerGoal { get; init; }
    public IReadOnlyList<string> RecentEvents { get; init; } = [];
    public IReadOnlyList<string> EnabledMemories { get; init; } = [];
    public IReadOnlyList<JevActionChoice> AvailableActions { get; init; } = [];
}

public sealed record JevMonthRequest
{
    public string WorldBackground { get; init; } = "";
    public string WorldState { get; init; } = "";
    public int Year { get; init; }
    public int Month { get; init; }
    public IReadOnlyList<JevCountryRequest> Countries { get; init; } = [];
}

/// <summary>
/// Positional record: the constructor takes these values in this order.
/// </summary>
public sealed record JevCountryDecision(
    string CountryId,
    string ActionId,
    double Confidence,
    IReadOnlyDictionary<string, double> Probabilities);

public sealed record JevCandidateProbability(string ActionId, double Probability);
