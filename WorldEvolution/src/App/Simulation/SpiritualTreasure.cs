/*
 * Holds the records for findable treasures and timed secret realms. A treasure sits at a province
 * and cell, may have a holder, and keeps its seeker ids and a text history. A realm has opening
 * and closing months, a participant cap, an exploration length and per-explorer arrival and settle
 * days.
 */
using System.Text.Json.Serialization;

namespace WorldEvolution.App.Simulation;

public sealed class SpiritualTreasureState {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Description { get; set; } = "";
    public int ProvinceId { get; set; }
    public int CellIndex { get; set; }
    public int? HolderId { get; set; }
    /// <summary>
    /// Starts at -1 so that it differs from month 0 until seekers are first assigned.
    /// </summary>
    public int SeekersAssignedAtMonth { get; set; } = -1;
    public List<int> SeekerIds { get; set; } = new();
    /// <summary>
    /// When Kind is null the property is left out of the written JSON instead of being written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Kind { get; set; }
    public List<string> History { get; set; } = new();
}

public sealed class SecretRealmState {
    public int Id { get; set; }
    public int ProvinceId { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "SecretRealm";
    public int Scale { get; set; } = 1;
    public int OpportunityVersion { get; set; }
    public int OpenedAtMonth { get; set; }
    public int OpensAtMonth { get; set; }
    public int ClosesAtMonth { get; set; }
    public bool OpeningAnnounced { get; set; }
    public int MaxParticipants { get; set; } = 20;
    public int ExplorationDays { get; set; } = 24;
    public int LastAssignedAtDay { get; set; } = -1;
    public List<int> ParticipantIds { get; set; } = new();
    public List<int> SelectedIds { get; set; } = new();
    public List<int> CompletedIds { get; set; } = new();
    public List<OpportunityExplorerState> Explorers { get; set; } = new();
    public List<int> TechniqueAssessedCountryIds { get; set; } = new();
    public bool Resolved { get; set; }
    public string Result { get; set; } = "";
}

/// <summary>
/// One explorer inside a realm, joined to a cultivator by CultivatorId, with its arrival and settle
/// days.
/// </summary>
public sealed class OpportunityExplorerState {
    public int CultivatorId { get; set; }
    public int ArrivedAtDay { get; set; }
    public int SettlesAtDay { get; set; }
}
