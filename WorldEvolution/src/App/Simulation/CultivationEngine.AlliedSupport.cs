/*
 * Runs two parts of the daily cultivation simulation: armies seeking, carrying and dropping
 * spiritual treasures, and allied sects joining limited wars over a goal province.
 * AssignTreasureJourneys releases stale seekers, re-picks at most one seeker per country for each
 * unheld treasure once per elapsed month, and sends seekers into treasure encounters;
 * ResolveTreasuresDaily then moves held treasures with their holders or settles open encounters.
 * The war helpers decide which allied armies count as combatants, send allied relief parties that
 * can arrive within a reaction window, withdraw the ones no longer needed, and estimate the
 * opposing power that can reach a province.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    private static void AssignTreasureJourneys(WorldState w, List<WorldEvent> events)
    {
        // An army that has a target but no expedition keeps it only while the treasure is still
        // unheld and the army has no player destination, no attack order and is not retreating;
        // any other case releases the journey.
        foreach (var a in w.Armies.Where(a => a.TreasureTargetId.HasValue && !a.TreasureExpeditionId.HasValue).ToArray())
        {
            if (w.SpiritualTreasures.Any(t => t.Id == a.TreasureTargetId && !t.HolderId.HasValue) && a.PlayerDestinationProvinceId is null && a.AttackCountryId is null && !a.IsRetreating)
                continue;
            ReleaseTreasureJourney(w, a);
        }

        foreach (var t in w.SpiritualTreasures.Where(t => !t.HolderId.HasValue).OrderBy(t => t.Id))
        {
            // The stamp limits seeker selection to once per treasure per elapsed month, while
            // joining encounters below still runs on every call.
            if (t.SeekersAssignedAtMonth != w.ElapsedMonths)
            {
                t.SeekersAssignedAtMonth = w.ElapsedMonths;
                // Drops seeker ids whose army no longer exists or now targets a different
                // treasure, so the per-country check below sees only live seekers.
                t.SeekerIds.RemoveAll(id => !w.Armies.Any(a => a.Id == id && a.TreasureTargetId == t.Id));
                foreach (var group in w.Armies.Where(
                    a => a.TreasureTargetId is null && a.TreasureExpeditionId is null && a.Health >= 60 &&
                        a.TreasureAvailableAtDay <= CultivationCalendarDay(w) &&
                         a.PlayerDestinationProvinceId is null &&
                         a.Activity is not ("集结备战" or "集结待命") &&
                         a.JourneyPurpose != "集结备战" &&
                         a.AttackCountryId is null && !a.IsRetreating &&
                         !a.IsTraveling && a.Office != "镇守" &&
                         a.JourneyProvinceId is null &&
                         !w.SecretRealms.Any(r => !r.Resolved && r.SelectedIds.Contains(a.Id))).GroupBy(a => a.CountryId))
                {
                    // Each country gets at most one seeker per treasure, so a country that already
                    // has one is skipped.
                    if (t.SeekerIds.Any(id => w.Armies.Any(a => a.Id == id && a.CountryId == group.Key)))
                        continue;

                    // Ordering: the "求知" trait first (descending puts true before false), then
                    // Manhattan distance on the grid, then id. For example, with Width 10, cell 23
                    // is (3,2) and cell 47 is (7,4), a distance of 4 + 2 = 6.
                    foreach (var seeker in group.OrderByDescending(a => a.Trait == "求知")
                        .ThenBy(a => Math.Abs(PersonCell(w, a) % w.Width - t.CellIndex % w.Width) + Math.Abs(PersonCell(w, a) / w.Width - t.CellIndex / w.Width)).ThenBy(a => a.Id))
                    {
                        // A candidate with no land route is skipped and the next one in order is
                        // tried; the first reachable one is assigned and ends the loop.
                        if (LandRoute(w, PersonCell(w, seeker), t.CellIndex, _ => true) is null) continue;
                        seeker.TreasureTargetId = t.Id;
                        t.SeekerIds.Add(seeker.Id);
                        break;
                    }
                }
            }

            // The matching armies are collected into an array before joining, so changes made
            // while joining don't affect which armies are visited.
            foreach (var p in w.Armies.Where(a => a.TreasureTargetId == t.Id && a.TreasureExpeditionId is null).ToArray())
                JoinTreasureEncounter(w, t, EnsureTreasureEncounter(w, t), p, events, "Seeker");
        }
    }

    private static void ResolveTreasuresDaily(WorldState w, Random random,
        List<WorldEvent> events)
    {
        // Treasures are handled in id order, so the random draws in encounter resolution come in a
        // stable order.
        foreach (var t in w.SpiritualTreasures.OrderBy(t => t.Id))
        {
            if (t.HolderId is int id)
            {
                // First throws if the holder id matches no army, so a held treasure needs its
                // holder to still be in w.Armies.
                MoveTreasureWithHolder(w, t, w.Armies.First(a => a.Id == id));
                continue;
            }
            var open = OpenTreasureEncounter(w, t.Id);
            // An encounter is created only when an eligible visitor actually stands at the
            // treasure.
            if (open is null && w.Armies.Any(a => TreasureVisitorEligible(w, a) && AtTreasure(w, a, t)))
                open = EnsureTreasureEncounter(w, t);
            if (open is not null) ResolveTreasureEncounter(w, t, open, random, events);
        }
    }

    private static void DropTreasures(WorldState w, FieldArmyState a, List<WorldEvent> events)
    {
        // Each treasure held by the fallen army is unheld, given the army's location, and its
        // seeker list is cleared. Setting the month stamp to -1 makes the next assignment pass
        // pick seekers again (unless ElapsedMonths is itself -1).
        foreach (var t in w.SpiritualTreasures.Where(t => t.HolderId == a.Id))
        {
            t.HolderId = null;
            MoveTreasureWithHolder(w, t, a);
            t.SeekersAssignedAtMonth = -1;
            t.SeekerIds.Clear();
            TreasureEvent(w, t, events, a.CountryId, null,
                $"{a.Name}陨落，{t.Name}遗落于{w.Provinces.First(p => p.Id == t.ProvinceId).Name}，其传闻留待后人续写。", a.Id, "Lost");
        }
    }

    private static void TreasureEvent(WorldState w, SpiritualTreasureState t, List<WorldEvent> events,
        int sect, int? other, string text, int? person, string subtype)
    {
        t.History.Add($"{w.Year}年{w.Month}月{w.Day}日：{text}");
        // History keeps the latest 60 entries, and the oldest entry is removed first.
        if (t.History.Count > 60) t.History.RemoveAt(0);
        AddEvent(w, events, WorldEventType.SpiritualTreasure, sect, other, text, t.ProvinceId, person, subtype);
        // This relies on AddEvent appending the new event to the end of events.
        var e = events[^1];
        e.TreasureId = t.Id;
        e.CellIndex = t.CellIndex;
        // Links the event to the latest active expedition for this treasure; when a person is
        // given, only an expedition that person takes part in counts.
        var expedition = w.TreasureExpeditions.LastOrDefault(e => e.TreasureId == t.Id && e.IsActive &&
            (person is null || e.Participants.Any(p => p.CultivatorId == person)));
        e.TreasureExpeditionId = expedition?.Id;
        e.BattleId = expedition?.BattleId;
    }
    private static bool AllyHasPlayerHold(WorldState w, CountryState ally, IReadOnlyDictionary<int, CountryDecision>? supplied = null)
    {
        // && binds tighter than ||, so there are three ways to hold: a pending player Hold; an
        // active player policy window together with a current Hold policy; or a supplied decision
        // of Hold.
        return ally.PendingPlayerPolicy?.Action == NationalAction.Hold ||
            ally.CultivationStrategy?.PlayerPolicyUntilDay > StrategyDay(w) &&
                ally.CurrentPolicy.Action == NationalAction.Hold ||
            supplied is not null && supplied.TryGetValue(ally.Id, out var desired) &&
                desired.Action == NationalAction.Hold;
    }

    private static bool IsLimitedAlliedCombatant(WorldState w, WarCampaignState war, FieldArmyState a, int sideId,
        int enemyId, IReadOnlyDictionary<int, CountryDecision>? supplied = null)
    {
        // An ally counts only in a limited war, as a third country that is standing at the goal
        // province, alive and not withdrawing. It must be a reliable ally of the side and not
        // allied with the enemy, and may have no conflicting attack or player destination. A
        // player hold is ignored when the player sent it to this province.
        return IsLimitedWar(war) && a.CountryId > 0 && a.CountryId != sideId && a.CountryId != enemyId &&
            a.CurrentProvinceId == war.GoalProvinceId && !a.IsTraveling && !a.IsRetreating && a.Health > 0 &&
            a.JourneyPurpose != "盟约撤回" && (a.AttackCountryId is null || a.AttackCountryId == enemyId) &&
            (a.PlayerDestinationProvinceId is null || a.PlayerDestinationProvinceId == war.GoalProvinceId) &&
            IsReliableSectAlly(w, sideId, a.CountryId) && w.GetCountry(enemyId)?.AlliedWith.Contains(a.CountryId) != true &&
            (a.PlayerDestinationProvinceId == war.GoalProvinceId ||
                !AllyHasPlayerHold(w, w.GetCountry(a.CountryId)!, supplied));
    }

    private static bool WarAttackerAtSite(WorldState w, WarCampaignState war, FieldArmyState a, int sideId,
        int enemyId, IReadOnlyDictionary<int, CountryDecision> supplied)
    {
        // An army of the side itself counts only while attacking this enemy; allies go through the
        // limited-combatant test.
        return a.CountryId == sideId && a.AttackCountryId == enemyId || IsLimitedAlliedCombatant(w, war, a, sideId, enemyId, supplied);
    }

    private static void RecordLimitedAlliedParticipation(WorldState w, WarCampaignState war, int sideId,
        IEnumerable<FieldArmyState> participants, List<WorldEvent> events)
    {
        // The enemy is whichever war party sideId is not.
        foreach (var group in participants.Where(a => IsLimitedAlliedCombatant(w, war, a, sideId, war.AttackerId == sideId ? war.DefenderId : war.AttackerId, null)).GroupBy(a => a.CountryId))
        {
            // Checks both stored and pending events, so each ally country records at most one
            // allySupport event per side and goal province.
            if ((w.Events.Concat(events)).Any(e => e.Type == WorldEventType.Battle &&
                e.CountryId == group.Key && e.OtherCountryId == sideId &&
                e.ProvinceId == war.GoalProvinceId && e.Subtype == "allySupport"))
                continue;
            var names = string.Join("、", group.Take(3).Select(a => a.Name));
            AddEvent(w, events, WorldEventType.Battle, group.Key, sideId,
                $"{w.GetCountry(group.Key)!.Name}履行可信盟约，{names}在{w.Provinces.First(p => p.Id == war.GoalProvinceId).Name}实际参战，支援{w.GetCountry(sideId)!.Name}争守这处灵脉。",
                war.GoalProvinceId, null, "allySupport");
        }
    }

    private static void AssignLimitedAlliedParties(WorldState w, List<WorldEvent> events,
        IReadOnlyDictionary<int, CountryDecision>? supplied)
    {
        // Shared across all wars and both sides, so an army is assigned to at most one relief task
        // per call; wars go in id order and the defender side goes first.
        var assigned = new HashSet<int>();
        foreach (var war in w.Wars.Where(IsLimitedWar).OrderBy(war => war.Id))
        foreach (var (sideId, enemyId) in new[] { (war.DefenderId, war.AttackerId), (war.AttackerId, war.DefenderId) })
        {
            var target = w.Provinces.First(p => p.Id == war.GoalProvinceId);
            // Relief is only sent when one of the two sides owns the goal province.
            if (target.CountryId != sideId && target.CountryId != enemyId) continue;
            var plan = PlanExpedition(w, war.AttackerId, war.DefenderId, war.CultivationGoal);
            // When the attacker holds the goal with a running timer, the window is the hold time
            // left; if SpiritVeinHoldDays were 30 and the goal was held 12 days ago, it is 18.
            // Otherwise it is the larger of the plan's response window and 4 days (border
            // expansion) or SpiritVeinHoldDays.
            var reactionDays = target.CountryId == war.AttackerId && war.GoalHeldSinceDay >= 0
                ? Math.Max(0, SpiritVeinHoldDays - (CultivationCalendarDay(w) - war.GoalHeldSinceDay))
                : Math.Max(war.CultivationGoal == CultivationWarGoal.BorderExpansion
                    ? 4
                    : SpiritVeinHoldDays, plan.ResponseWindowDays);
            foreach (var ally in w.LivingCountries.Where(c => c.Id != sideId && c.Id != enemyId &&
                IsReliableSectAlly(w, sideId, c.Id) && w.GetCountry(enemyId)?.AlliedWith.Contains(c.Id) != true &&
                !AllyHasPlayerHold(w, c, supplied)))
            {
                // Only armies that can arrive within the window are taken, and armies withdrawing
                // from an earlier alliance are left out.
                var candidates = ExpeditionCandidates(w, ally, enemyId).Where(a => !assigned.Contains(a.Id) &&
                    a.JourneyPurpose != "盟约撤回" &&
                    ResponseArrivalDays(w, a, target, enemyId, reactionDays) <= reactionDays).ToArray();
                if (candidates.Length == 0) continue;
                var expedition = new CultivationExpeditionPlan { Members = candidates,
                    GoalType = war.CultivationGoal.GetValueOrDefault(), GoalProvinceId = target.Id, RallyProvinceId = target.Id, CanReach = true };
                foreach (var a in candidates)
                {
                    assigned.Add(a.Id);
                    // Other commitments (treasure seeking, secret realms, guard duty) are released
                    // before the army is re-routed.
                    if (a.TreasureTargetId is not null) ReleaseTreasureJourney(w, a);
                    foreach (var realm in w.SecretRealms.Where(r => !r.Resolved && r.SelectedIds.Contains(a.Id)).ToArray())
                        ReleaseOpportunity(w, realm, a);
                    RelieveExpeditionGuard(w, a, expedition, events);
                    // An army already at the target just takes up its post. An army already
                    // travelling there for this purpose keeps its journey, and any other army is
                    // stopped and sent there.
                    if (a.CurrentProvinceId == target.Id && !a.IsTraveling)
                    {
                        a.JourneyProvinceId = target.Id; a.JourneyPurpose = "盟约驰援";
                        a.TargetProvinceId = target.Id; a.Activity = "援盟守脉";
                    }
                    else if (!(a.IsTraveling && a.JourneyPurpose == "盟约驰援" && a.JourneyProvinceId == target.Id))
                    {
                        StopTravel(w, a);
                        a.JourneyProvinceId = target.Id; a.JourneyPurpose = "盟约驰援"; a.TargetProvinceId = target.Id;
                        a.Activity = "盟约驰援";
                        StartWarJourney(w, a, target.Id, enemyId, rally: false);
                    }
                }
            }
        }

        // Any relief army not assigned in this pass goes home, unless a player gave it a
        // destination.
        foreach (var a in w.Armies.Where(a => a.JourneyPurpose == "盟约驰援" && !assigned.Contains(a.Id)))
            if (a.PlayerDestinationProvinceId is null) WithdrawAlliedSupport(w, a);
    }

    private static void WithdrawAlliedSupport(WorldState w, FieldArmyState a)
    {
        if (a.PlayerDestinationProvinceId is not null) return;
        StopTravel(w, a);
        a.AttackCountryId = null;
        // The army returns to its home province if its country still owns it, otherwise to any
        // province of its country. If there is none, the journey is cleared and the army is marked
        // as healing.
        var home = w.Provinces.FirstOrDefault(p => p.Id == a.HomeProvinceId && p.CountryId == a.CountryId) ??
            w.Provinces.FirstOrDefault(p => p.CountryId == a.CountryId);
        a.JourneyProvinceId = home?.Id;
        a.JourneyPurpose = home == null ? "" : "盟约撤回";
        a.Activity = home == null ? "疗伤" : a.Health < 60 ? "援盟撤回疗伤" : "援盟结束，归宗休整";
    }

    internal static int CultivationCalendarDay(WorldState w)
    {
        int priorYear = w.Year - 1;
        // Day count in the proleptic Gregorian calendar, with 1 January of year 1 as day 0. For
        // example, year 5: priorYear 4 gives 1460 + 1 = 1461 for 1 January.
        int day = priorYear * 365 + priorYear / 4 - priorYear / 100 + priorYear / 400;
        for (int i = 1; i < w.Month; i++) day += DaysInMonth(w.Year, i);
        return day + w.Day - 1;
    }

    private static double ResponseFieldPower(WorldState w, CountryState own, CountryState foe, ProvinceState target, int arrivalWindow)
    {
        // Adds up the foe's armies plus reliable allies of the foe that are not allied to own.
        // Allies count at 35% strength unless already garrisoned at the target.
        double total = 0;
        foreach (var a in w.Armies.Where(a => a.CountryId > 0 && !a.IsDead && !a.IsRetreating &&
            (a.CountryId == foe.Id || a.CountryId != own.Id && !own.AlliedWith.Contains(a.CountryId) &&
                IsReliableSectAlly(w, foe.Id, a.CountryId))))
        {
            var presentGarrison = a.CurrentProvinceId == target.Id && !a.IsTraveling;
            // && binds tighter than ||: an ally is skipped if it is withdrawing, was sent by a
            // player elsewhere, or is under a player hold and not sent here.
            if (a.CountryId != foe.Id && (a.JourneyPurpose == "盟约撤回" ||
                (a.PlayerDestinationProvinceId is not null && a.PlayerDestinationProvinceId != target.Id ||
                    a.PlayerDestinationProvinceId != target.Id &&
                    AllyHasPlayerHold(w, w.GetCountry(a.CountryId)!)))) continue;
            // Armies not already present need health of at least 60 and expedition eligibility;
            // being player-sent here waives the eligibility check.
            if (!presentGarrison && (a.Health < 60 || !ExpeditionEligible(a, a.CountryId, own.Id) &&
                    a.PlayerDestinationProvinceId != target.Id)) continue;
            var dx = a.MapX - GeographyEngine.CellCenterX(w, target.CapitalCell);
            var dy = a.MapY - GeographyEngine.CellCenterY(w, target.CapitalCell);
            // Cheap straight-line check before the route cost. For example, distance 50 at speed 5
            // needs 10 days, so a 7-day window rejects it.
            if (!presentGarrison && Math.Sqrt(dx * dx + dy * dy) / Math.Max(0.1, a.MovementSpeed) > arrivalWindow) continue;
            var arrival = ResponseArrivalDays(w, a, target, own.Id, arrivalWindow);
            if (!presentGarrison && arrival > arrivalWindow)
                continue;
            total += a.Strength * ((a.CountryId == foe.Id || presentGarrison) ? 1 : 0.35);
        }
        return total;
    }

    private static int ResponseArrivalDays(WorldState w, FieldArmyState a, ProvinceState target, int enemyId, int maximumDays = int.MaxValue)
    {
        if (a.CurrentProvinceId == target.Id && !a.IsTraveling) return 0;
        // Capping the cost at speed × maximumDays bounds the route search; an unbounded call
        // passes infinity.
        var cost = WarTravelCost(w, a.CountryId, enemyId, PersonCell(w, a), target.CapitalCell, false,
            maximumDays == int.MaxValue ? double.PositiveInfinity : a.MovementSpeed * maximumDays);
        if (!double.IsFinite(cost)) return int.MaxValue;
        // Speed is floored at 0.1 and days round up; for example, cost 23 at speed 5 gives 5 days.
        // An unreachable route returns int.MaxValue.
        return (int)Math.Ceiling(cost / Math.Max(0.1, a.MovementSpeed));
    }

    private static bool IsFiniteWarGoal(CultivationWarGoal? goal) =>
        goal == CultivationWarGoal.SpiritVein || goal == CultivationWarGoal.BorderExpansion;
    private static bool IsLimitedWar(WarCampaignState war) => IsFiniteWarGoal(war.CultivationGoal);
    /// <summary>
    /// Border expansion defers to its own rule. Other limited wars allow only the goal province or
    /// provinces that ownId held at the start, and wars that are not limited allow every province.
    /// </summary>
    private static bool LimitedWarAllowsProvince(WorldState w, WarCampaignState war, int ownId, ProvinceState province) =>
        war.CultivationGoal == CultivationWarGoal.BorderExpansion
            ? BorderExpansionAllowsProvince(w, war, ownId, province)
            : !IsLimitedWar(war) || province.Id == war.GoalProvinceId ||
              war.InitialProvinceOwners.GetValueOrDefault(province.Id) == ownId;
}
