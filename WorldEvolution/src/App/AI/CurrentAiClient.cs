/*
 * Immutable records carrying country descriptions as plain text: seeds for existing countries,
 * opening countries with a custom setting, and new countries derived from an origin country with
 * inherited attributes, a reason and recent events.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.App.AI;

public sealed record AiCountrySeed
{
    public string Id { get; init; } = "";
    public string Attributes { get; init; } = "";
    public string Geography { get; init; } = "";
}

public sealed record AiOpeningCountry(
    string Id,
    string Name,
    string CustomSetting);

public sealed record AiNewCountrySeed
{
    public string Id { get; init; } = "";
    public string OriginCountryName { get; init; } = "";
    public string OriginSetting { get; init; } = "";
    public string InheritedAttributes { get; init; } = "";
    public string IndependenceReason { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null, so a seed built without events can still be
    /// enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> RecentActualEvents { get; init; } = Array.Empty<string>();
}
