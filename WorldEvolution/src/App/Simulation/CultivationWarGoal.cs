/*
 * Lists the objectives a cultivation war can be fought for.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public enum CultivationWarGoal
{
    SpiritVein,
    Conquest,
    BorderExpansion,
}
