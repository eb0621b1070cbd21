/*
 * Plain mutable data: one state object owns an integer-keyed dictionary of memory records, and
 * month fields default to -1 until assigned.
 */
using System.Collections.Generic;

namespace WorldEvolution.App.Simulation;

public sealed class CultivationDiplomacyState
{
    public int InitializedAtMonth { get; set; } = -1;
    public int LastEvaluatedMonth { get; set; } = -1;
    /// <summary>
    /// Initialized eagerly, so a fresh instance can be read from and added to without a null check.
    /// </summary>
    public Dictionary<int, CultivationDiplomaticMemory> Counterparts { get; set; } = new();
}

public sealed class CultivationDiplomaticMemory
{
    public int LastObservedMonth { get; set; } = -1;
    /// <summary>
    /// A new record starts at 55, and nothing here limits the range.
    /// </summary>
    public int Trust { get; set; } = 55;
    public int AllianceStartedAtMonth { get; set; } = -1;
    public int AllianceCooldownUntilMonth { get; set; } = -1;
    public string ConflictKind { get; set; } = "";
    public int? ConflictProvinceId { get; set; }
    public int ConflictObservations { get; set; }
    public int LastConflictMonth { get; set; } = -1;
    public int LastBreachMonth { get; set; } = -1;
    public bool DisputeAnnounced { get; set; }
    public bool StrainAnnounced { get; set; }
    public bool WasAllied { get; set; }
}
