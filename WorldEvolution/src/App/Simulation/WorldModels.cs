/*
 * Enumerates the actions a nation can take and the types of events recorded about the world.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public enum NationalAction
{
    /// <summary>
    /// Hold is declared first, so it takes value 0 and is the default NationalAction.
    /// </summary>
    Hold,
    DevelopEconomy,
    ReformGovernment,
    BuildMilitary,
    PrepareForWar,
    DiplomaticOutreach,
    OfferAlliance,
    DeclareWar,
    SeekPeace,
}

public enum WorldEventType
{
    /// <summary>
    /// Founding takes value 0, so an unset WorldEventType reads as Founding.
    /// </summary>
    Founding,
    Policy,
    Diplomacy,
    Alliance,
    WarDeclared,
    Battle,
    Peace,
    Rebellion,
    Extinction,
    Mobilization,
    March,
    Siege,
    WarGoal,
    ProvinceChanged,
    Demobilization,
    Cultivation,
    Breakthrough,
    Death,
    Appointment,
    SpiritVein,
    SecretRealm,
    Recruitment,
    Chronicle,
    SpiritualTreasure,
}
