/*
 * Stores per-province and per-city records: a province's owner, population with its cap, loyalty,
 * infrastructure, spirit energy and defense, and a city's cell, population and port flag. A
 * province names its city by CityId and a city names its province by ProvinceId; these are
 * separate fields, so a change to one link needs the other updated too.
 */
namespace WorldEvolution.App.Simulation;

public sealed class ProvinceState {
    public int Id { get; set; }
    public int CountryId { get; set; }
    public string Name { get; set; } = "";
    public int CapitalCell { get; set; }
    public int CityId { get; set; }
    public long Population { get; set; }
    public long MaximumPopulation { get; set; }
    public bool PopulationLocked { get; set; }
    public string Resource { get; set; } = "粮食";
    public double Loyalty { get; set; } = 65;
    public double Infrastructure { get; set; } = 35;
    public int DistrictId { get; set; }
    public bool SpiritLocked { get; set; }
    public double SpiritEnergy { get; set; } = 50;
    public int CoreCountryId { get; set; }
    public double GarrisonStrength { get; set; }
    public double DefenseCapacity { get; set; }
    public bool DefenseLocked { get; set; }
    public int LastConqueredAtMonth { get; set; }
}

public sealed class CityState {
    public int Id { get; set; }
    public int ProvinceId { get; set; }
    public int CellIndex { get; set; }
    public string Name { get; set; } = "";
    public long Population { get; set; }
    public bool IsPort { get; set; }
    public bool HasSettlement { get; set; } = true;
}
