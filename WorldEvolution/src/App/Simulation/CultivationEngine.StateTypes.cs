/*
 * Plain mutable state records for the cultivation simulation: month-based political timers, a
 * planned military expedition, treasure expeditions with their participants, and a pairwise
 * relationship record. The types hold no logic beyond defaults and the IsActive check. Negative
 * defaults act as "no value recorded yet" markers for month and day fields. The partial
 * CultivationEngine declaration adds no members.
 */
using System;
using System.Collections.Generic;

namespace WorldEvolution.App.Simulation
{
    public static partial class CultivationEngine
    {
    }
}
namespace WorldEvolution.App.Simulation
{
    public sealed class CultivationPoliticsState
    {
        public int MainGateProvinceId { get; set; }
        public int LastLeaderId { get; set; }
        public int GateOccupierId { get; set; }
        public int FactionLeaderId { get; set; }
        public int FactionPressureMonths { get; set; }
        /// <summary>
        /// Month fields that default to -1 start out before any month from zero upward, so a fresh
        /// state has no recorded month.
        /// </summary>
        public int SuccessionUntilMonth { get; set; } = -1;
        public int GateLostAtMonth { get; set; } = -1;
        /// <summary>
        /// Defaults far into the past, so an elapsed-months check reads as long ago from the start:
        /// at month 0, 0 - (-1000) gives 1000 months.
        /// </summary>
        public int LastSplitMonth { get; set; } = -1000;
        public int LastAssessmentMonth { get; set; } = -1;
    }
}
namespace WorldEvolution.App.Simulation
{
    internal sealed class CultivationExpeditionPlan
    {
        /// <summary>
        /// Null means no province has been set for that role.
        /// </summary>
        internal int? GoalProvinceId;
        internal int? RallyProvinceId;
        internal double Power;
        internal double EnemyPower;
        internal double RequiredPower;
        internal int TravelDays;
        internal int RallyTravelDays;
        internal int ResponseWindowDays;
        internal CultivationWarGoal GoalType;
        internal bool CanReach;
        /// <summary>
        /// Starts as an empty array, so callers can iterate the members without a null check.
        /// </summary>
        internal FieldArmyState[] Members = Array.Empty<FieldArmyState>();
    }
}
namespace WorldEvolution.App.Simulation
{
    public sealed class TreasureExpeditionState
    {
        public int Id { get; set; }
        public int TreasureId { get; set; }
        public int ProvinceId { get; set; }
        public int CellIndex { get; set; }
        public int MapEditRevision { get; set; }
        public int StartedAtDay { get; set; }
        public int? BattleId { get; set; }
        public int? HolderId { get; set; }
        public string Phase { get; set; } = "Gathering";
        /// <summary>
        /// Day fields defaulting to -1 mark days not yet reached, kept apart from day 0.
        /// </summary>
        public int FirstArrivalDay { get; set; } = -1;
        public int ContestedAtDay { get; set; } = -1;
        /// <summary>
        /// A set, so repeated support requests from the same id are stored once.
        /// </summary>
        public HashSet<int> SupportRequestedBy { get; set; } = new HashSet<int>();
        public int LastResolvedDay { get; set; } = -1;
        public int EndedAtDay { get; set; } = -1;

        public string Outcome { get; set; } = "";

        public List<TreasureExpeditionParticipantState> Participants { get; set; }
            = new List<TreasureExpeditionParticipantState>();

        public bool IsActive
        {
            get
            {
                string e = Phase;
                // Only the exact, case-sensitive strings "Completed" and "Cancelled" end activity;
                // "Gathering", any other phase and any misspelled value count as active.
                return e is not ("Completed" or "Cancelled");
            }
        }
    }
}
namespace WorldEvolution.App.Simulation
{
    public sealed class TreasureExpeditionParticipantState
    {
        public int CultivatorId { get; set; }
        public int CountryId { get; set; }
        public int ReturnProvinceId { get; set; }
        public int? SupportedCultivatorId { get; set; }
        public int JoinedAtDay { get; set; }
        public int? OpponentId { get; set; }
        public double DamageTaken { get; set; }
        public string Role { get; set; } = "Seeker";
        public string Status { get; set; } = "Traveling";
        public int ArrivedAtDay { get; set; } = -1;
        public int FinishedAtDay { get; set; } = -1;
        public string Outcome { get; set; } = "";
        /// <summary>Set on joining when the cultivator was travelling on the player's order.</summary>
        public bool IsPlayer { get; set; }
    }
}
namespace WorldEvolution.App.Simulation
{
    public sealed class CultivatorRelationshipState
    {
        public int FirstId { get; set; }
        public int SecondId { get; set; }
        public int Affinity { get; set; }
        public int LastChangedAtDay { get; set; }
        public int? SourceExpeditionId { get; set; }
        public string Reason { get; set; } = "";
        public List<string> Evidence { get; set; } = new List<string>();
        /// <summary>
        /// A set of interaction keys, so recording the same key twice keeps one entry, and Add
        /// returns false for the repeat.
        /// </summary>
        public HashSet<string> RecordedInteractions { get; set; } = new HashSet<string>();
    }
}
