namespace WorldEvolution.App.Simulation;

/// <summary>Thresholds of the rule-based sect strategy.</summary>
internal static class CountryStrategy
{
    /// <summary>A neighbour whose relation is below this counts as hostile: a threat and a possible war target.</summary>
    public const int HostileRelationThreshold = 10;
}
