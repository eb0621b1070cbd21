/*
 * Holds the saved records for the simulation's units and conflicts: a per-unit record with rank,
 * health, age, position, travel, retreat, treasure and death data, war campaigns and the battles
 * within them, and each country's stats, relations, policies, goals, memories and planning timers.
 * These types hold data; the only logic is in IsTraveling, MovementSpeed and GovernanceState, the
 * decision clone, and the length cap on a memory's text. Records point at each other through
 * integer ids such as CountryId, ProvinceId and WarId rather than object references, so nothing
 * here keeps those links consistent.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

/// <summary>
/// One unit's full record; the same type fills both WorldState.Armies and WorldState.Deceased, and
/// a dead unit keeps its shape with IsDead, DeathMonth and DeathReason filled.
/// </summary>
public sealed class FieldArmyState {
    public int Id { get; set; }
    public int CountryId { get; set; }
    public string Species { get; set; } = "human";
    public string Name { get; set; } = "";
    public int Realm { get; set; }
    public double Cultivation { get; set; }
    public double Health { get; set; } = 100;
    /// <summary>
    /// Age is counted in months while LifespanYears is in years; the default 20 * 12 starts a unit
    /// at 240 months, which is 20 years.
    /// </summary>
    public int AgeMonths { get; set; } = 20 * 12;
    public int LifespanYears { get; set; } = 100;
    public int CurrentProvinceId { get; set; }
    public int HomeProvinceId { get; set; }
    public bool IsMobilized { get; set; }
    public double Talent { get; set; } = 50;
    public double Loyalty { get; set; } = 70;
    public double Ambition { get; set; } = 40;
    public string Trait { get; set; } = "稳重";
    public string Office { get; set; } = "";
    public int OfficeProvinceId { get; set; }
    public int? PlayerDestinationProvinceId { get; set; }
    public string JourneyPurpose { get; set; } = "";
    public List<int> TravelRoute { get; set; } = new();
    public int PreviousProvinceId { get; set; }
    public int LastMovedAtMonth { get; set; }
    public int? TargetProvinceId { get; set; }
    public int? TreasureTargetId { get; set; }
    public int? TreasureExpeditionId { get; set; }
    public int TreasureAvailableAtDay { get; set; }
    public int? KilledByCultivatorId { get; set; }
    public int? JourneyProvinceId { get; set; }
    public int OpportunityAvailableAtDay { get; set; }
    public int? RetreatProvinceId { get; set; }
    public bool IsRetreating { get; set; }
    public int LastMovedAtDay { get; set; }
    public bool HasMapPosition { get; set; }
    public double MapX { get; set; }
    public double MapY { get; set; }
    public int? TravelToProvinceId { get; set; }
    public int TravelRouteIndex { get; set; }
    public int TravelRoutePhase { get; set; }
    public List<int> DailyTravelCells { get; set; } = new();
    public List<CultivatorWound> Wounds { get; set; } = new();
    /// <summary>
    /// Travel is judged on TravelToProvinceId alone, so setting it to null ends travel whatever
    /// TravelRoute or TravelRouteIndex still hold.
    /// </summary>
    public bool IsTraveling => TravelToProvinceId is not null;
    /// <summary>
    /// Scales the realm's base speed by a health factor from 0.5 to 1.0: health is clamped to
    /// 0..100, then divided by 200 and added to 0.5. For example, Health 60 gives 0.5 + 0.3 = 0.8,
    /// Health -10 gives 0.5 and Health 150 gives 1.0, so a unit at zero health still moves at half
    /// speed.
    /// </summary>
    public double MovementSpeed => CultivationRealmCatalog.MovementSpeed(Realm) * (0.5 + Math.Clamp(Health, 0, 100) / 200);
    public string Activity { get; set; } = "修炼";
    public int? AttackCountryId { get; set; }
    public bool IsDead { get; set; }
    public int DeathMonth { get; set; }
    public string DeathReason { get; set; } = "";
    public List<string> Career { get; set; } = new();
    public string UnitType { get; set; } = "";
    public double Morale { get; set; } = 75;
    public double Strength { get; set; }
    public double Supply { get; set; } = 1;
}

/// <summary>
/// One war between an attacker and a defender country; StartedAtDay and GoalHeldSinceDay start at
/// -1, a value distinct from day 0, until they are set.
/// </summary>
public sealed class WarCampaignState {
    public int Id { get; set; }
    public int AttackerId { get; set; }
    public int DefenderId { get; set; }
    public int GoalProvinceId { get; set; }
    public CultivationWarGoal? CultivationGoal { get; set; }
    public int StartedAtMonth { get; set; }
    public int StartedAtDay { get; set; } = -1;
    public int GoalHeldSinceDay { get; set; } = -1;
    public int LastBattleAtMonth { get; set; }
    public double AttackerWarScore { get; set; }
    public Dictionary<int, int> InitialProvinceOwners { get; set; } = new();
    public List<int> BorderExpansionProvinceIds { get; set; } = new();
    public List<int> ConqueredProvinceIds { get; set; } = new();
    /// <summary>The reason EndWar was given when the war ended; empty while it runs.</summary>
    public string EndReason { get; set; } = "";
}

/// <summary>
/// One fight in a province, linked to its war by WarId and optionally to a treasure expedition; it
/// starts active, and the end month and day stay 0 until filled.
/// </summary>
public sealed class CultivationBattleState {
    public int Id { get; set; }
    public int WarId { get; set; }
    public int ProvinceId { get; set; }
    public int AttackerId { get; set; }
    public int DefenderId { get; set; }
    public int StartedAtMonth { get; set; }
    public int StartedAtDay { get; set; }
    public int EndedAtMonth { get; set; }
    public int EndedAtDay { get; set; }
    public int? TreasureExpeditionId { get; set; }
    public int? CellIndex { get; set; }
    public bool IsActive { get; set; } = true;
    public List<int> ParticipantIds { get; set; } = new();
    public List<string> FallenNames { get; set; } = new();
    public string Outcome { get; set; } = "";
}

public sealed class CountryDecision {
    public CultivationWarGoal? WarGoal { get; set; }
    public NationalAction Action { get; set; }
    public int? TargetCountryId { get; set; }
    public string Reason { get; set; } = "";

    /// <summary>
    /// Copies the four properties into a new instance, so later assignments to the copy's
    /// properties leave the source decision untouched.
    /// </summary>
    public CountryDecision Clone() => new() {
        WarGoal = WarGoal,
        Action = Action,
        TargetCountryId = TargetCountryId,
        Reason = Reason
    };
}

public sealed class CountryGoal {
    public string Text { get; set; } = "";
    public int? TargetCountryId { get; set; }
    public int SetAtMonth { get; set; }
}

public sealed class CountryMemory {
    /// <summary>
    /// The cap counts text elements, meaning a base character with its combining marks or a
    /// surrogate pair, not UTF-16 chars.
    /// </summary>
    public const int MaximumCharacters = 100;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text {
        get => _text;
        set {
            // A null assignment is stored as the empty string, so Text never returns null.
            var requested = value ?? "";
            // ParseCombiningCharacters returns the starting char index of each text element. For
            // longer text, the start of element 101 is exactly where the first 100 end, so slicing
            // there keeps only whole elements. For example, 150 elements are cut to the first 100,
            // and an accented letter built from two chars counts once and is never split.
            var characters = System.Globalization.StringInfo.ParseCombiningCharacters(requested);
            _text = characters.Length <= MaximumCharacters ? requested : requested[..characters[MaximumCharacters]];
        }
    }
    public bool Enabled { get; set; } = true;
    public List<Guid> SourceEventIds { get; set; } = new();
    public bool PlayerEdited { get; set; }
    public int CreatedAtMonth { get; set; }
    private string _text = "";
}

public sealed class CountryState {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Species { get; set; } = "human";
    public string Color { get; set; } = "#808080";
    public string CustomSetting { get; set; } = "";
    public string Culture { get; set; } = "";
    public string Religion { get; set; } = "";
    public SectDisposition? SectDisposition { get; set; }
    public SectPath? SectPath { get; set; }
    public int? ParentCountryId { get; set; }
    public string FoundingReason { get; set; } = "";
    public int FoundedAtMonth { get; set; }
    public bool IsAlive { get; set; } = true;
    public int CapitalCityId { get; set; }
    public CountryDecision CurrentPolicy { get; set; } = new();
    public int LastReflectedAtMonth { get; set; }
    public bool PendingAiSetup { get; set; }
    public int TerritoryCount { get; set; }
    public long Population { get; set; }
    public double Economy { get; set; }
    public double Stability { get; set; }
    public double Military { get; set; }
    public double Technology { get; set; }
    public double Treasury { get; set; }
    public List<SectTechniqueState> Techniques { get; set; } = new();
    /// <summary>
    /// The negative default puts the last innovation before month 0, so at month 0 the gap since it
    /// already reads 60 months.
    /// </summary>
    public int LastTechniqueInnovationAtMonth { get; set; } = -60;
    public CountryDecision? PendingPlayerPolicy { get; set; }
    public CountryDecision? LastAppliedPolicy { get; set; }
    public int LastAppliedAtMonth { get; set; }
    public Dictionary<int, int> Relations { get; set; } = new();
    public HashSet<int> AtWarWith { get; set; } = new();
    public HashSet<int> AlliedWith { get; set; } = new();
    /// <summary>
    /// These three have no initializer; CultivationStrategyState is a class, so a newly built
    /// CountryState holds null here until one is assigned.
    /// </summary>
    public CultivationStrategyState CultivationStrategy { get; set; }
    public CultivationDiplomacyState CultivationDiplomacy { get; set; }
    public CultivationPoliticsState CultivationPolitics { get; set; }
    public CountryGoal? PlayerGoal { get; set; }
    public List<CountryMemory> Memories { get; set; } = new();
    public List<string> DeletedMemoryTexts { get; set; } = new();
    /// <summary>
    /// Sovereign while the sect holds land. Without land it is a Subject while its main gate city is still named,
    /// and Renounced once that is cleared too. Derived from the state Recalculate leaves, so never saved.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CountryGovernanceState GovernanceState =>
        IsAlive ? CountryGovernanceState.Sovereign : CapitalCityId != 0 ? CountryGovernanceState.Subject : CountryGovernanceState.Renounced;
}

/// <summary>
/// Members take the values 0, 1 and 2 in declaration order.
/// </summary>
public enum CountryGovernanceState
{
    Sovereign,
    Subject,
    Renounced,
}

/// <summary>
/// Per-country planning record: when the last assessment and plan change happened, the target and
/// rally point being prepared, the power figures read at that assessment, and per-country peace
/// deadlines in PeaceUntilDays.
/// </summary>
public sealed class CultivationStrategyState {
    public int LastAssessmentDay { get; set; } = -1;
    public int LastPlanChangeDay { get; set; } = -1;
    public int? PreparedTargetId { get; set; }
    public int? PreparationGoalProvinceId { get; set; }
    public int? PreparationRallyProvinceId { get; set; }
    public CultivationWarGoal? PreparationWarGoal { get; set; }
    public int PreparationStartedDay { get; set; } = -1;
    public double AssessedReadyPower { get; set; }
    public double AssessedThreatPower { get; set; }
    public int AssessedLeaderId { get; set; }
    public int AssessedTerritoryCount { get; set; }
    public string AssessedWarIds { get; set; } = "";
    public bool NeedsAssessment { get; set; }
    /// <summary>
    /// Negative defaults place these timestamps before the start: on day 0 the gap from
    /// LastDiplomacyDay is already 32 days, and the gap from LastBorderExpansionAtMonth below is
    /// 1000 months.
    /// </summary>
    public int LastDiplomacyDay { get; set; } = -32;
    public int PlayerPolicyUntilDay { get; set; } = -1;
    public Dictionary<int, int> PeaceUntilDays { get; set; } = new();
    public int LastBorderExpansionAtMonth { get; set; } = -1000;
}
