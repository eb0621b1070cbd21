namespace WorldEvolution.App.Simulation;

/// <summary>
/// Kinds of natural opportunity. SecretRealmState.Kind stores the name as a string (the front end compares the same
/// strings); "MinorCave" is written as a plain string.
/// </summary>
public enum OpportunityKind
{
    SecretRealm,
    AncientBattlefield,
    GrandRealm,
}

/// <summary>
/// The smallest value of SecretRealmState.Scale (0 minor, 1 regional, 2 grand): realms of this scale or larger.
/// </summary>
public enum FantasyScale
{
    Continent = 0,
}

/// <summary>Realm thresholds named by stage; the values are CultivationRealmCatalog realms.</summary>
public enum CultivationRealmStage
{
    /// <summary>炼气: the game has no sub-stages, so the late stage is the realm itself.</summary>
    QiRefiningLate = 0,
    FoundationEstablishment = 1,
    JindanEarly = WorldEvolution.Shared.CultivationRealmCatalog.GoldenCoreRealm,
}
