
/*
 * Plans and dispatches cross-border expeditions for the cultivation war simulation.
 * ExpeditionCandidates picks a country's eligible armies and holds back the weakest as reserves;
 * both the quick feasibility test HasPotentialExpeditionPower and the full planner PlanExpedition
 * start from that list. PlanExpedition looks at up to three bordering enemy provinces, picks a
 * rally province for each and a group of armies that can meet the war goal's deadline, scores each
 * option and keeps the best. AssignPreparationParties runs the planner for each country preparing
 * for war and sends members toward the rally province. It then strips preparation state from every
 * army that was not assigned. Expedition routes are cached per country pair, endpoints and rally
 * mode, with ExpeditionPassage deciding which provinces may be crossed.
 */
namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// The result is ordered strongest first, with ties broken by id, and later code relies on this
    /// order, for example by treating element 0 as the lead army.
    /// </summary>
    static FieldArmyState[] ExpeditionCandidates(WorldState world, CountryState own, int foeId)
    {
        var candidates = WorldQueryIndex.CountryArmies(world, own.Id).Where(a => ExpeditionEligible(a, own.Id, foeId))
            .OrderByDescending(a => a.Strength).ThenBy(a => a.Id).ToArray();
        // No reserves are kept with fewer than four candidates. Otherwise one reserve is kept per
        // other war, at least one, and at least three armies always stay available. Example: six
        // candidates and two other wars give min(3, 2) = 2 reserves, so the four strongest armies
        // remain.
        int reserveCount = candidates.Length < 4 ? 0 :
            Math.Min(candidates.Length - 3, Math.Max(1, own.AtWarWith.Count(id => id != foeId)));
        var reserves = candidates.OrderBy(a => a.Strength).ThenBy(a => a.Id).Take(reserveCount)
            .Select(a => a.Id).ToHashSet();
        return candidates.Where(a => !reserves.Contains(a.Id)).ToArray();
    }

    /// <summary>
    /// A non-finite strength on any eligible army of either side returns true at once. Otherwise
    /// the summed non-negative candidate strength must reach 1.25 times the requirement computed
    /// below.
    /// </summary>
    internal static bool HasPotentialExpeditionPower(WorldState world, CountryState own, int foeId,
        CultivationWarGoal goal = CultivationWarGoal.Conquest)
    {
        if (world.Armies.Any(a => !double.IsFinite(a.Strength) &&
            (ExpeditionEligible(a, own.Id, foeId) || ExpeditionEligible(a, foeId, own.Id))))
            return true;
        var candidates = ExpeditionCandidates(world, own, foeId);
        if (candidates.Length == 0) return false;
        double power = candidates.Sum(a => Math.Max(0, a.Strength));
        // For finite goals the requirement is the weakest foe garrison. If the foe has no
        // provinces it is positive infinity, which the final finiteness check turns into true.
        // Otherwise it is the foe's eligible field strength times 1.1; for example, foe armies
        // totalling 100 call for 110 * 1.25 = 137.5 power.
        double required = IsFiniteWarGoal(goal)
            ? WorldQueryIndex.CountryProvinces(world, foeId).Select(p => Math.Max(0, p.GarrisonStrength)).DefaultIfEmpty(double.PositiveInfinity).Min()
            : WorldQueryIndex.CountryArmies(world, foeId).Where(a => ExpeditionEligible(a, foeId, own.Id)).Sum(a => a.Strength) * 1.1;
        return !double.IsFinite(power) || !double.IsFinite(required) || power >= required * 1.25;
    }

    static bool ExpeditionPassage(WorldState w, IReadOnlyDictionary<int, ProvinceState> provinces,
        int ownId, int foeId, int province, bool rally)
    {
        // Unknown provinces block passage. Foe provinces are open only outside rally mode, so a
        // rally route never cuts through enemy land.
        if (!provinces.TryGetValue(province, out var target)) return false;
        if (target.CountryId == foeId) return !rally;
        // Own and unowned (id 0) provinces are open, and so is any province whose owner the own
        // country is not at war with. If the own country cannot be found, the null comparison also
        // makes the province passable.
        return target.CountryId == ownId || target.CountryId == 0 ||
            w.GetCountry(ownId)?.AtWarWith.Contains(target.CountryId) != true;
    }

    static List<int> ExpeditionRoute(WorldState w, ExpeditionRoutes cache,
        IReadOnlyDictionary<int, ProvinceState> provinces, int ownId, int foeId, int from, int to, bool rally)
    {
        // The rally flag is part of the key because ExpeditionPassage gives different answers for
        // foe provinces depending on it.
        var key = (ownId, foeId, from, to, rally);
        if (cache.Routes.TryGetValue(key, out var route)) return route;
        // The whole cache is dropped once it reaches 384 entries, which bounds its size; later
        // lookups simply recompute.
        if (cache.Routes.Count >= 384) cache.Routes.Clear();
        // LandRoute may yield null when no path exists. The null is stored too, so a repeated
        // failed lookup returns null without searching again, and callers must check for it.
        route = LandRoute(w, from, to, p => ExpeditionPassage(w, provinces, ownId, foeId, p, rally))!;
        cache.Routes[key] = route!;
        return route!;
    }

    static double ExpeditionRouteCost(WorldState w, IReadOnlyList<int> route)
    {
        double cost = 0;
        var mapGraph = GeographyEngine.Graph(w);
        // Each step is measured through the midpoint of the shared cell edge when a map graph
        // exists, and along the straight line between centres otherwise.
        for (int i = 1; i < route.Count; i++)
        {
            int a = route[i - 1], b = route[i];
            double ax = GeographyEngine.CellCenterX(w, a), ay = GeographyEngine.CellCenterY(w, a);
            double bx = GeographyEngine.CellCenterX(w, b), by = GeographyEngine.CellCenterY(w, b);
            double distance;
            if (mapGraph != null)
            {
                var edge = mapGraph.SharedEdgeMidpoint(a, b);
                distance = Math.Sqrt((ax - edge.X) * (ax - edge.X) + (ay - edge.Y) * (ay - edge.Y)) +
                    Math.Sqrt((bx - edge.X) * (bx - edge.X) + (by - edge.Y) * (by - edge.Y));
            }
            else
                distance = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // Steps are weighted by the destination's height above 65, the climb or drop, and a
            // river penalty. Example: moving from elevation 80 to 95 gives 1 + 30/60 + 15/60 =
            // 1.75, or 2.05 with a river.
            cost += distance * (1 + Math.Max(0, w.Elevation[b] - 65) / 60d + Math.Abs(w.Elevation[b] - w.Elevation[a]) / 60d +
                (w.Rivers[b] ? .3 : 0));
        }
        return cost;
    }

    internal static CultivationExpeditionPlan PlanExpedition(WorldState world, int ownId, int foeId,
        CultivationWarGoal? requestedGoal = null)
    {
        var campaign = world.Wars.FirstOrDefault(war => IsPair(war, ownId, foeId));
        var strategy = world.GetCountry(ownId)?.CultivationStrategy;
        // The goal is taken from the request first, then from an existing war between the pair.
        // Next comes the country's prepared goal, but only when it targets this foe, and Conquest
        // is the fallback.
        var goalType = requestedGoal
            ?? campaign?.CultivationGoal
            ?? (strategy?.PreparedTargetId == foeId ? strategy.PreparationWarGoal : null)
            ?? CultivationWarGoal.Conquest;
        var plan = new CultivationExpeditionPlan { GoalType = goalType };
        // Self-targeting or a dead side returns the bare plan, which carries only the goal type.
        if (ownId == foeId || world.GetCountry(ownId) is not { IsAlive: true } own ||
            world.GetCountry(foeId) is not { IsAlive: true } foe)
            return plan;
        var provinces = WorldQueryIndex.ProvinceLookup(world);
        var adjacency = StrategyProvinceAdjacency(world);
        var candidates = ExpeditionCandidates(world, own, foeId);
        if (candidates.Length == 0) return plan;
        ExpeditionRoutesFor(world);
        // This is the foe's total strength eligible against ownId, used as the expected resistance
        // for non-finite goals.
        double attackerPower = WorldQueryIndex.CountryArmies(world, foeId).Where(a => ExpeditionEligible(a, foeId, ownId))
            .Sum(a => a.Strength);
        int? fixedGoal = null, fixedRally = null;
        // A stored preparation fixes both the goal and rally provinces only if it still targets
        // this foe, the goal is still foe land, the rally is still own land, and the two are
        // adjacent.
        if (own.CultivationStrategy is { PreparedTargetId: { } plannedTarget, PreparationGoalProvinceId: { } plannedGoal,
            PreparationRallyProvinceId: { } plannedRally } &&
            plannedTarget == foeId && provinces.TryGetValue(plannedGoal, out var plannedGoalProvince) &&
            provinces.TryGetValue(plannedRally, out var plannedRallyProvince) &&
            plannedGoalProvince.CountryId == foeId && plannedRallyProvince.CountryId == ownId &&
            adjacency[plannedGoal].Contains(plannedRally))
        {
            fixedGoal = plannedGoal;
            fixedRally = plannedRally;
        }
        else if (campaign is not null && (IsLimitedWar(campaign) || campaign.AttackerId == ownId) &&
            provinces.TryGetValue(campaign.GoalProvinceId, out var goalProvince) &&
            goalProvince.CountryId == foeId && adjacency[goalProvince.Id].Any(id => provinces[id].CountryId == ownId))
            fixedGoal = campaign.GoalProvinceId;
        plan.GoalProvinceId = fixedGoal;
        plan.RallyProvinceId = fixedRally;
        // Candidate targets are foe provinces bordering own land that satisfy any fixed goal and
        // the campaign's limits. For finite goals outside an existing war, the capital province is
        // excluded and the foe must hold more than one province. Provinces already under attack by
        // own armies rank first, then a resource-minus-defence heuristic, then id, and only three
        // are kept.
        var targets = world.Provinces.Where(p => p.CountryId == foeId &&
            (fixedGoal is null || p.Id == fixedGoal) &&
            (!IsFiniteWarGoal(goalType) || campaign is not null || p.CityId != foe.CapitalCityId &&
                world.Provinces.Count(region => region.CountryId == foeId) > 1) &&
            (campaign is null || LimitedWarAllowsProvince(world, campaign, ownId, p)) &&
            adjacency[p.Id].Any(id => provinces[id].CountryId == ownId))
            .OrderByDescending(p => WorldQueryIndex.ProvinceArmies(world, p.Id).Any(a => a.CountryId == ownId && a.AttackCountryId == foeId))
            .ThenByDescending(p => p.SpiritEnergy * 2 - p.GarrisonStrength * .03 -
                WorldQueryIndex.ProvinceArmies(world, p.Id).Where(a => a.CountryId == foeId).Sum(a => a.Strength) * .02)
            .ThenBy(p => p.Id).Take(3).ToArray();
        CultivationExpeditionPlan? best = null;
        double bestScore = double.NegativeInfinity;
        foreach (var target in targets)
        {
            // Without a fixed rally, the rally is the adjacent own province whose capital cell is
            // nearest the strongest candidate by grid Manhattan distance. Column is cell % Width
            // and row is cell / Width.
            ProvinceState rally = fixedRally is { } selected
                ? provinces[selected]
                : adjacency[target.Id].Select(id => provinces[id]).Where(p => p.CountryId == ownId)
                    .OrderBy(p => Math.Abs(p.CapitalCell % world.Width - PersonCell(world, candidates[0]) % world.Width) +
                        Math.Abs(p.CapitalCell / world.Width - PersonCell(world, candidates[0]) / world.Width))
                    .ThenBy(p => p.Id).First();
            // Spend part of the pre-battle window moving; score the enemy force
            // which can actually respond once that approach has been observed.
            int preparationDays = goalType == CultivationWarGoal.SpiritVein ? SpiritVeinHoldDays : 0;
            // For finite goals, the travel budget is the campaign limit minus 4 days, the
            // preparation days and the days already elapsed, floored at 0. Example: a limit of 30
            // with 5 hold days, 6 days into a campaign, leaves 15. Conquest has no budget.
            double campaignTravelDays = IsFiniteWarGoal(goalType)
                ? Math.Max(0, (goalType == CultivationWarGoal.BorderExpansion
                    ? BorderExpansionCampaignLimitDays : SpiritVeinCampaignLimitDays) - 4 - preparationDays -
                    (campaign?.StartedAtDay is >= 0 and var start ? CultivationCalendarDay(world) - start : 0))
                : double.PositiveInfinity;
            // An army qualifies if it already attacks this target from inside it, or if it can
            // reach the rally cell within its own speed times the budget.
            var frontierCandidates = candidates.Where(a => a.AttackCountryId == foeId && a.CurrentProvinceId == target.Id ||
                double.IsFinite(WarTravelCost(world, ownId, foeId, PersonCell(world, a),
                    rally.CapitalCell, true, a.MovementSpeed * campaignTravelDays))).ToArray();
            if (frontierCandidates.Length == 0) continue;
            // The rally-to-target leg is measured outside rally mode, so it may enter foe land,
            // and it is limited by the fastest qualifying army.
            double frontierCost = WarTravelCost(world, ownId, foeId, rally.CapitalCell,
                target.CapitalCell, false,
                frontierCandidates.Max(a => a.MovementSpeed) * campaignTravelDays);
            if (!double.IsFinite(frontierCost)) continue;
            if (IsFiniteWarGoal(goalType))
                // Each possible arrival group must be able to reach the
                // frontier and join the attack before its declared deadline.
                frontierCandidates = frontierCandidates.Where(a =>
                {
                    bool sameFront = a.AttackCountryId == foeId && a.CurrentProvinceId == target.Id;
                    double serviceCost = WarTravelCost(world, ownId, foeId, PersonCell(world, a),
                        sameFront ? target.CapitalCell : rally.CapitalCell, !sameFront,
                        a.MovementSpeed * campaignTravelDays);
                    // Speed is floored at 0.1 so a stalled army yields a large day count instead
                    // of dividing by zero. Armies already on the front pay only their short hop to
                    // the target.
                    return (serviceCost + (sameFront ? 0 : frontierCost)) / Math.Max(0.1, a.MovementSpeed) <= campaignTravelDays;
                }).ToArray();
            if (frontierCandidates.Length == 0) continue;
            // Choose the decisive columns, not necessarily the whole defensive
            // stack: weak earlier arrivals should not join and expose the front.
            int rallyDays = 0, latestArrivalDays = 0;
            bool allReachable = true;
            // Only the first three, which are the strongest, set the timing. latestArrivalDays is
            // the slowest arrival at the rally, and rallyDays also adds the leg to the target.
            foreach (var candidate in frontierCandidates.Take(3))
            {
                bool sameFront = candidate.AttackCountryId == foeId && candidate.CurrentProvinceId == target.Id;
                double serviceCost = WarTravelCost(world, ownId, foeId, PersonCell(world, candidate),
                    sameFront ? target.CapitalCell : rally.CapitalCell, !sameFront,
                    candidate.MovementSpeed * campaignTravelDays);
                if (!double.IsFinite(serviceCost)) { allReachable = false; break; }
                double serviceDays = serviceCost / Math.Max(0.1, candidate.MovementSpeed);
                latestArrivalDays = Math.Max(latestArrivalDays, sameFront ? 0 :
                    (int)Math.Ceiling(serviceDays));
                rallyDays = Math.Max(rallyDays, (int)Math.Ceiling(serviceDays +
                    (sameFront ? 0 : frontierCost / Math.Max(0.1, candidate.MovementSpeed))));
            }
            // A target is dropped if any lead army is unreachable or the full approach exceeds the
            // budget.
            if (!allReachable || rallyDays > campaignTravelDays) continue;
            // The enemy gets the approach time, the same 4-day allowance subtracted in the budget,
            // and any hold period to respond.
            int responseWindow = rallyDays + 4 + preparationDays;
            double undefendedEnemy = WorldQueryIndex.ProvinceArmies(world, target.Id)
                .Where(a => a.CountryId == foeId && !a.IsRetreating).Sum(a => a.Strength);
            double enemy = IsFiniteWarGoal(goalType)
                ? ResponseFieldPower(world, own, foe, target, responseWindow)
                : Math.Max(attackerPower, undefendedEnemy);
            // Example: garrison 20 and enemy 50 give required = 75, and a Conquest goal then wants
            // 75 * 2.75 = 206.25.
            double required = target.GarrisonStrength + enemy * 1.1;
            double wanted = Math.Max(1, required) * (goalType == CultivationWarGoal.Conquest ? 2.75
                : goalType == CultivationWarGoal.BorderExpansion ? BorderExpansionAdvantage : 1.35);
            var members = new List<FieldArmyState>();
            double power = 0;
            foreach (var candidate in frontierCandidates)
            {
                // Armies join strongest first until there are at least min(3, count) members and
                // power reaches the wanted level. If power never gets there, every frontier army
                // joins.
                if (members.Count >= Math.Min(3, frontierCandidates.Length) && power >= wanted) break;
                members.Add(candidate);
                power += candidate.Strength;
            }
            // The score repeats the target-ordering heuristic, subtracts 0.6 per rally day, and
            // adds 1000 when a member is already attacking there, so an ongoing assault is almost
            // always preferred.
            double score = target.SpiritEnergy * 2 - target.GarrisonStrength * .03 - undefendedEnemy * .02 -
                rallyDays * .6 + (members.Any(a => a.AttackCountryId == foeId && a.CurrentProvinceId == target.Id) ? 1000 : 0);
            // Written as a negated comparison so a NaN score still replaces the initial state. On
            // equal scores the earlier, higher-ordered target stays.
            if (!(score <= bestScore))
            {
                bestScore = score;
                best = new CultivationExpeditionPlan
                { GoalProvinceId = target.Id, RallyProvinceId = rally.Id, Members = members.ToArray(), Power = power,
                    EnemyPower = required, RequiredPower = wanted, TravelDays = rallyDays,
                    RallyTravelDays = latestArrivalDays,
                    ResponseWindowDays = responseWindow, GoalType = goalType, CanReach = true };
            }
        }
        // If every target was skipped, the bare plan comes back with the fixed goal and rally ids,
        // if any, recorded on it.
        return best ?? plan;
    }


    static void ClearPreparationJourney(WorldState w, FieldArmyState a)
    {
        // Travel is stopped only when no player destination, attack or retreat is already
        // controlling the army's movement.
        if (a.JourneyPurpose == "集结备战")
        {
            if (!a.PlayerDestinationProvinceId.HasValue && !a.AttackCountryId.HasValue && !a.IsRetreating)
                StopTravel(w, a);
            a.JourneyProvinceId = null;
            a.JourneyPurpose = "";
        }
        // Either preparation activity resets to an idle activity: one for health below 60, one for
        // armies with country id 0, and one for all others.
        if (a.Activity is "集结备战" or "集结待命")
            a.Activity = a.Health < 60 ? "疗伤" : a.CountryId == 0 ? "游历" : "修炼";
    }

    static void RelieveExpeditionGuard(WorldState w, FieldArmyState a, CultivationExpeditionPlan plan,
        List<WorldEvent> events)
    {
        // This only acts when the departing member holds the guard office over a province its own
        // country still owns.
        if (a.Office != "镇守" || a.OfficeProvinceId <= 0) return;
        var province = w.Provinces.FirstOrDefault(p => p.Id == a.OfficeProvinceId && p.CountryId == a.CountryId);
        if (province is null) return;
        var selected = plan.Members.Select(p => p.Id).ToHashSet();
        // A replacement must belong to the same country and not be in the plan. It must be
        // healthy, loyal or of the listed trait, idle, free of other offices or already guarding
        // this province, not selected for an open secret realm, and weaker than the departing
        // guard. An existing office holder there is preferred, then armies already in the
        // province, then the weakest.
        foreach (var other in w.Armies.Where(other => other.CountryId == a.CountryId && !selected.Contains(other.Id) &&
            other.Health >= 60 && (other.Loyalty >= 20 || other.Trait == "重义") && !other.IsRetreating &&
            !other.PlayerDestinationProvinceId.HasValue && !other.AttackCountryId.HasValue && !other.IsTraveling &&
            !other.JourneyProvinceId.HasValue && !other.TreasureTargetId.HasValue &&
            (other.Office.Length == 0 || other.Office == "镇守" && other.OfficeProvinceId == province.Id) &&
            !w.SecretRealms.Any(r => !r.Resolved && r.SelectedIds.Contains(other.Id)) &&
            other.Strength < a.Strength).OrderBy(p =>
            p.OfficeProvinceId == province.Id ? 0 : p.CurrentProvinceId == province.Id ? 1 : 2)
            .ThenBy(p => p.Strength).ThenBy(p => p.Id))
        {
            var provinces = WorldQueryIndex.ProvinceLookup(w);
            // Candidates that cannot reach the province through their own country's land are
            // skipped.
            if (LandRoute(w, PersonCell(w, other), province.CapitalCell, id => provinces[id].CountryId == a.CountryId) is null)
                continue;
            Appoint(w, other, "镇守", province.Id, events);
            if (other.CurrentProvinceId != province.Id)
            {
                other.JourneyProvinceId = province.Id;
                other.JourneyPurpose = "调任接防";
                other.TargetProvinceId = province.Id;
                other.Activity = "调任接防";
            }
            // Only the first reachable candidate is appointed; one replacement per departing
            // guard.
            break;
        }
    }

    static void AssignPreparationParties(WorldState world, List<WorldEvent> events)
    {
        var assigned = new HashSet<int>();
        // Only countries preparing for war against a named target, and not fighting any war yet,
        // send parties.
        foreach (var country in world.LivingCountries.Where(c => c.CurrentPolicy.Action == NationalAction.PrepareForWar &&
            c.CurrentPolicy.TargetCountryId is not null && c.AtWarWith.Count == 0))
        {
            int foeId = country.CurrentPolicy.TargetCountryId!.Value;
            var plan = PlanExpedition(world, country.Id, foeId);
            if (!plan.CanReach || plan.RallyProvinceId is null) continue;
            int rallyProvinceId = plan.RallyProvinceId.Value;
            foreach (var member in plan.Members)
            {
                assigned.Add(member.Id);
                // Members are released from treasure hunts and secret-realm selections so those
                // systems do not pull them elsewhere.
                if (member.TreasureTargetId.HasValue) ReleaseTreasureJourney(world, member);
                foreach (var opportunity in world.SecretRealms.Where(r => !r.Resolved && r.SelectedIds.Contains(member.Id)).ToArray())
                    ReleaseOpportunity(world, opportunity, member);
                RelieveExpeditionGuard(world, member, plan, events);
                // An army already travelling to this rally point for preparation keeps its current
                // route.
                if (member.JourneyPurpose == "集结备战" && member.JourneyProvinceId == rallyProvinceId && member.IsTraveling)
                    continue;
                // Reaching the muster point is not the same as destroying the
                // defence. Preparation occupies that province until campaign
                // start rather than letting a group idle and disband nearby.
                if (member.CurrentProvinceId == rallyProvinceId && !member.IsTraveling)
                {
                    member.JourneyProvinceId = null;
                    member.JourneyPurpose = "";
                    member.Activity = "集结待命";
                    member.TargetProvinceId = rallyProvinceId;
                    continue;
                }
                // Travel is stopped only when the army was heading somewhere else, which keeps a
                // matching journey's progress intact.
                if (member.JourneyProvinceId != rallyProvinceId || member.JourneyPurpose != "集结备战") StopTravel(world, member);
                member.JourneyProvinceId = rallyProvinceId;
                member.JourneyPurpose = "集结备战";
                member.TargetProvinceId = rallyProvinceId;
                member.Activity = "集结备战";
                var provinces = WorldQueryIndex.ProvinceLookup(world);
                // Finite goals use the war-aware route. Other goals use the cached expedition
                // route in rally mode, which avoids foe land.
                var rallyRoute = IsFiniteWarGoal(plan.GoalType)
                    ? WarTravelRoute(world, country.Id, foeId, PersonCell(world, member), provinces[rallyProvinceId].CapitalCell, true)
                    : ExpeditionRoute(world, ExpeditionRoutesFor(world), provinces, country.Id, foeId,
                        PersonCell(world, member), provinces[rallyProvinceId].CapitalCell, true);
                // An army with no route is taken out of the assigned set and cleared, so the final
                // sweep does not treat it as a party member.
                if (rallyRoute is null)
                {
                    assigned.Remove(member.Id);
                    ClearPreparationJourney(world, member);
                    continue;
                }
                member.TravelRoute = new List<int>(rallyRoute);
                // Index 1 skips the start cell, which is the army's current position; a
                // single-cell route stays at index 0.
                member.TravelRouteIndex = rallyRoute.Count > 1 ? 1 : 0;
                member.TravelRoutePhase = 0;
                member.TravelToProvinceId = rallyProvinceId;
            }
        }
        // Every army still carrying preparation state but not assigned this pass is cleared, which
        // also covers plans that were dropped since the last call.
        foreach (var member in world.Armies.Where(a => !assigned.Contains(a.Id) &&
            (a.JourneyPurpose == "集结备战" || a.Activity is "集结备战" or "集结待命")))
            ClearPreparationJourney(world, member);
    }
}
