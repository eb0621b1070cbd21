/*
 * Defines the whole saved world and the results one simulation step hands back. WorldState gathers
 * the map grids and overlays, provinces, cities, units, wars, battles, countries, treasures,
 * realms and the event log, plus id counters and the calendar. It also offers two lookups, one for
 * a country by id and one for a country's event history. WorldEvent is one log entry, tied to
 * countries, provinces, cultivators and the rest by optional ids. MonthResult and
 * CultivationDayResult are init-only records of what one processed month or day produced.
 */
using WorldEvolution.App.AI;
using WorldEvolution.Shared;
using System.Text.Json.Serialization;

namespace WorldEvolution.App.Simulation;

public sealed class WorldEvent {
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Year { get; set; }
    public int Month { get; set; }
    public int Day { get; set; }
    public int ElapsedMonth { get; set; }
    public WorldEventType Type { get; set; }
    public string Subtype { get; set; } = "";
    public int CountryId { get; set; }
    public int? OtherCountryId { get; set; }
    public int? ProvinceId { get; set; }
    public int? TreasureId { get; set; }
    public int? TreasureExpeditionId { get; set; }
    public int? RelatedCultivatorId { get; set; }
    public int? BattleId { get; set; }
    public int? CellIndex { get; set; }
    public int? CultivatorId { get; set; }
    public int ChronicleMetadataVersion { get; set; }
    public int? ChronicleImportance { get; set; }
    public int? OpportunityId { get; set; }
    public int? OpportunityScale { get; set; }
    public string Text { get; set; } = "";
}

public sealed class WorldState {
    /// <summary>
    /// A newly constructed world starts at save version 3; a deserialized one takes the value held
    /// in its data.
    /// </summary>
    public int SaveVersion { get; set; } = 3;
    public int CultivationTechniqueVersion { get; set; }
    public int MapEditRevision { get; set; }
    public int MapGeometryVersion { get; set; }
    public int CoastlineVersion { get; set; }
    public int TerrainGenerationVersion { get; set; }
    public int EcologyVersion { get; set; }
    public int GeographyVersion { get; set; }
    public NovelWorldOrigin NovelOrigin { get; set; }
    public int[] MapEcoOverrides { get; set; } = [];
    public List<int> MapRiverErasedCells { get; set; } = new();
    public List<MapRiverState> MapRivers { get; set; } = new();
    public List<MapLabelState> MapLabels { get; set; } = new();
    public List<MapImageState> MapImages { get; set; } = new();
    public List<MapDistrictState> MapDistricts { get; set; } = new();
    public int NextSectTechniqueId { get; set; } = 1;
    public Guid WorldId { get; set; }
    public int Seed { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 36;
    public int[] Cells { get; set; } = Array.Empty<int>();
    public int[] Elevation { get; set; } = Array.Empty<int>();
    public int[] Temperature { get; set; } = Array.Empty<int>();
    public int[] Moisture { get; set; } = Array.Empty<int>();
    public int[] Biomes { get; set; } = Array.Empty<int>();
    public int[] Landforms { get; set; } = Array.Empty<int>();
    public int[] EcoBiomes { get; set; } = Array.Empty<int>();
    public bool[] SnowCover { get; set; } = Array.Empty<bool>();
    public string TerrainTemplate { get; set; } = "";
    public bool[] Rivers { get; set; } = Array.Empty<bool>();
    public int[] RiverDownstream { get; set; } = Array.Empty<int>();
    public double[] RiverFlow { get; set; } = Array.Empty<double>();
    public int[] WaterBodyIds { get; set; } = Array.Empty<int>();
    public List<LakeState> Lakes { get; set; } = new();
    public int[] ProvinceIds { get; set; } = Array.Empty<int>();
    public List<ProvinceState> Provinces { get; set; } = new();
    public List<CityState> Cities { get; set; } = new();
    public List<FieldArmyState> Armies { get; set; } = new();
    public List<WarCampaignState> Wars { get; set; } = new();
    public List<CultivationBattleState> CultivationBattles { get; set; } = new();
    public bool IsCultivation { get; set; }
    public int CultivationIdentityVersion { get; set; }
    public int CultivationRealmVersion { get; set; }
    public int ArmySystemVersion { get; set; }
    public int CultivationEventVersion { get; set; }
    /// <summary>
    /// Read from AiFeatureAvailability.IsEnabled when the world object is constructed.
    /// </summary>
    public bool AiEnabled { get; set; } = AiFeatureAvailability.IsEnabled;
    public int SettlementPlacementVersion { get; set; }
    public int SettlementSelectionVersion { get; set; }
    /// <summary>
    /// Id counters start at 1 rather than 0.
    /// </summary>
    public int NextCultivatorId { get; set; } = 1;
    public int NextProvinceId { get; set; } = 1;
    public int NextCityId { get; set; } = 1;
    public int NextSecretRealmId { get; set; } = 1;
    public int NextLocalOpportunityAtMonth { get; set; } = -1;
    public int NextRegionalOpportunityAtMonth { get; set; } = -1;
    public int NextGrandOpportunityAtMonth { get; set; } = -1;
    public int NextTreasureId { get; set; } = 1;
    public int NextTreasureExpeditionId { get; set; } = 1;
    public int LastStoryMonth { get; set; }
    public List<TreasureExpeditionState> TreasureExpeditions { get; set; } = new();
    public List<CultivatorRelationshipState> CultivatorRelationships { get; set; } = new();
    /// <summary>
    /// Dead units are kept as FieldArmyState, the same type as Armies.
    /// </summary>
    public List<FieldArmyState> Deceased { get; set; } = new();
    public List<SecretRealmState> SecretRealms { get; set; } = new();
    public List<SpiritualTreasureState> SpiritualTreasures { get; set; } = new();
    /// <summary>
    /// The calendar starts at year 1, month 1, day 1, and a new world starts paused.
    /// </summary>
    public int Year { get; set; } = 1;
    public int Month { get; set; } = 1;
    public int Day { get; set; } = 1;
    public bool CultivationMonthStarted { get; set; }
    public bool IsPaused { get; set; } = true;
    public int ElapsedMonths { get; set; }
    public string SharedBackground { get; set; } = "";
    public List<CountryState> Countries { get; set; } = new();
    public List<WorldEvent> Events { get; set; } = new();

    [JsonIgnore]
    public IReadOnlyList<CountryState> LivingCountries => Countries.Where(c => c.IsAlive).ToList();

    public CountryState? GetCountry(int id) {
        // When an active query index exists for this world, the country comes from its Countries
        // dictionary; otherwise it comes from a linear scan of Countries. Either way, a missing id
        // gives null.
        var index = WorldQueryIndex.Active(this);
        return index is null
            ? Countries.FirstOrDefault(c => c.Id == id)
            : index.Countries.GetValueOrDefault(id);
    }

    public IReadOnlyList<WorldEvent> GetCountryHistory(int countryId, int sinceElapsedMonth = 0) {
        // Keeps events whose ElapsedMonth is at or after sinceElapsedMonth and that name the
        // country as either CountryId or OtherCountryId, in log order. For example, with country 3
        // and since 12, an event at month 12 with OtherCountryId 3 is kept and one at month 11 is
        // not. The result is a new list.
        return Events.Where(e => e.ElapsedMonth >= sinceElapsedMonth && (e.CountryId == countryId || e.OtherCountryId == countryId)).ToList();
    }
}

/// <summary>
/// Init-only result of one processed month: its year and month, the events it raised, the ids of
/// new countries, and ReflectionDue.
/// </summary>
public sealed class MonthResult {
    public int ProcessedYear { get; init; }
    public int ProcessedMonth { get; init; }
    public IReadOnlyList<WorldEvent> Events { get; init; } = Array.Empty<WorldEvent>();
    public IReadOnlyList<int> NewCountryIds { get; init; } = Array.Empty<int>();
    public bool ReflectionDue { get; init; }
}

/// <summary>
/// The same shape for one processed day, with MonthCompleted in place of ReflectionDue.
/// </summary>
public sealed class CultivationDayResult {
    public int ProcessedYear { get; init; }
    public int ProcessedMonth { get; init; }
    public int ProcessedDay { get; init; }
    public IReadOnlyList<WorldEvent> Events { get; init; } = Array.Empty<WorldEvent>();
    public IReadOnlyList<int> NewCountryIds { get; init; } = Array.Empty<int>();
    public bool MonthCompleted { get; init; }
}
