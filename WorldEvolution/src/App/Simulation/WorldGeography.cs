/*
 * Holds three separate terrain classifications: coarse landform relief, detailed ecology, and
 * broader biome.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public enum LandformKind
{
    Water,
    Lowland,
    Hills,
    Mountain,
}

public enum EcologyKind
{
    /// <summary>
    /// This Water is a distinct member from LandformKind.Water, because the two enums share names
    /// but not type.
    /// </summary>
    Water,
    Grassland,
    TemperateForest,
    BorealForest,
    TropicalForest,
    Desert,
    ColdDesert,
    Steppe,
    Wetland,
    Tundra,
    Savannah,
    TropicalSeasonalForest,
    SubtropicalForest,
    Ice,
}

public enum BiomeKind
{
    Ocean,
    Plains,
    Forest,
    Desert,
    Steppe,
    Hills,
    Mountain,
    Snow,
    Wetland,
}
