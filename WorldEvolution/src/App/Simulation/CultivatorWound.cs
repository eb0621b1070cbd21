namespace WorldEvolution.App.Simulation;

/// <summary>
/// An injury taken in a failed breakthrough. It heals one milestone per month; a healed wound stays on record.
/// </summary>
public sealed class CultivatorWound
{
    public int SeverityMilestone { get; set; }
}

public static class MedicalCatalog
{
    /// <summary>The milestone at which a wound counts as healed: three months after it was taken.</summary>
    public const int RecoveredMilestone = 3;
}
