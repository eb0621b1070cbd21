namespace WorldEvolution.Unity
{
    /// <summary>The names are the artwork names under MapAtlasSymbols.</summary>
    internal enum MapLandmarkKind
    {
        SectGate,
        Grotto,
        SecretRealm,
        SpiritVein,
        Outpost
    }

    internal enum ArmySymbolKind
    {
        Generic,
        Infantry,
        Cavalry,
        Archer
    }

    /// <summary>
    /// Exactly six members with values 0 to 5: MapEventIcons keeps arrays of six indexed by value.
    /// The names are the texture names under MapEventIcons.
    /// </summary>
    internal enum MapEventIcon
    {
        Treasure,
        March,
        Diplomacy,
        Peace,
        Alliance,
        Cultivation
    }

    /// <summary>The four human kinds come first: portraits cast a human index 0-3 to this enum.</summary>
    internal enum CultivatorPortraitKind
    {
        YoungMale,
        MiddleAgedMale,
        Female,
        TaoistElder,
        Fox,
        Tiger,
        Serpent,
        Dragon,
        Zheng,
        Gudiao,
        Zhuyan,
        Feiyi,
        Zhuhuai,
        Dangkang,
        Boshi,
        Fei
    }

    internal enum MapGeneratedIcon
    {
        Battle,
        Pennant,
        Formation,
        Cultivator,
        SpiritVein,
        SecretRealm,
        Report
    }
}
