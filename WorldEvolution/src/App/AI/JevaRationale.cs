namespace WorldEvolution.App.AI;

/// <summary>
/// One ranked country goal, exactly as Jeva wrote it, with the resolution of its target: did the engine know that id,
/// and is the country still alive. A goal on a country Jeva invented has nothing behind it, and shows as such.
/// </summary>
public sealed record JevCountryGoal
{
    public string Text { get; init; } = "";
    /// <summary>
    /// Defaults to an empty string rather than null, so an unset target reads as blank text instead
    /// of failing.
    /// </summary>
    public string TargetCountryId { get; init; }  = "";
    public string TargetCountryName { get; init; }  = "";
    /// <summary>
    /// Defaults to false, so a goal whose target was never resolved shows as not alive.
    /// </summary>
    public bool TargetIsAlive { get; init; }
}

/// <summary>
/// One action Jeva weighed and did not take, and the reason she gave: the "Alternatives considered" of the player's
/// brief. Nothing checks it against the candidate list; like every goal and concern she writes, it is her account.
/// </summary>
public sealed record JevActionChoice
{
    /// <summary>
    /// Empty by default, never null when left unset.
    /// </summary>
    public string Id { get; init; } = "";
    public string Description { get; init; } = "";
}
