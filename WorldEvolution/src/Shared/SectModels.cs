/*
 * Defines sect temperaments and the two cultivation paths a sect may follow.
 */
namespace WorldEvolution.Shared;

public enum SectDisposition
{
    Balanced,
    Defensive,
    Expansionist,
    Diplomatic,
    Scholarly,
}

public enum SectPath
{
    Immortal,
    Demonic,
}
