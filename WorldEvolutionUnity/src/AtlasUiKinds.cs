namespace WorldEvolution.Unity
{
    /// <summary>
    /// The Atlas window that a pane shows. The names are part of the saved window keys, and the
    /// GUI window id 9300 + value must stay below the log window's 9400.
    /// </summary>
    internal enum AtlasPane
    {
        None,
        Cultivation,
        Country,
        Army,
        Battle,
        Chronicle,
        ChronicleFilters,
        ChronicleEvent,
        HistoricalCountry,
        World,
        Search,
        Region,
        Treasure,
        Settings,
        EditCountry,
        EditMemory,
        EditWorld,
        NewWorld,
        Intervene,
        MapEdit,
        Appearance,
        Statistics
    }

    internal enum AtlasMenu
    {
        None,
        Layers,
        More,
        Speed
    }

    internal enum AtlasModal
    {
        None,
        Confirmation,
        Welcome,
        WallpaperSetup,
        Intervention,
        DeleteMemory,
        Discard
    }

    internal enum PendingKind
    {
        Country,
        Background,
        Memory,
        ReplaceWorld
    }

    internal enum AtlasStatisticsCategory
    {
        Territory,
        Population,
        Cultivators,
        MilitaryPower,
        Troops,
        Economy,
        Treasury,
        SpiritRealms
    }

    internal enum AtlasCountryFieldKind
    {
        Required,
        Rating,
        Population,
        Treasury
    }

    internal enum AtlasMapEntryPhase
    {
        Inactive,
        Blank,
        Terrain,
        Places,
        Ready
    }

    /// <summary>Values follow the order of AtlasLogTabs, which the log window casts from.</summary>
    internal enum AtlasLogTab
    {
        Notifications = 0,
        Runtime = 1
    }
}
