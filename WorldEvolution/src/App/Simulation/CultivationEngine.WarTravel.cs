/*
 * Runs the war side of the cultivation simulation: deciding which armies march or stand for a
 * limited war, ending such wars, finding war travel costs and routes over the cell map, and
 * opening a war. Route finding rests on three layers. WarMetrics builds per-world edge costs,
 * WarPassage picks which provinces are closed to an army, and WarTravelCost runs a resumable,
 * budgeted Dijkstra field for each target cell and closed-province set. WarTravelRoute walks down
 * that field one cell at a time, and StartWarJourney stores the walked route on the army. StartWar
 * records the war whose goal province the two limited-war methods read back each tick.
 */
using System.Text.Json;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// When the goal province belongs to the foe, the normal expedition planner handles the attack.
    /// When it belongs to this country, armies that can reach it are sent to guard it. In any other
    /// case nothing is assigned.
    /// </summary>
    private static void AssignLimitedWarParty(WorldState w, WarCampaignState war, int ownId, int foeId, List<WorldEvent> events)
    {
        var own = w.GetCountry(ownId);
        var target = w.Provinces.FirstOrDefault(p => p.Id == war.GoalProvinceId);
        if (own?.IsAlive != true || target is null) return;
        if (target.CountryId == foeId)
        {
            var offensive = PlanExpedition(w, ownId, foeId, war.CultivationGoal);
            if (offensive.CanReach) AssignExpeditionOrders(w, ownId, foeId, offensive, events);
            return;
        }

        if (target.CountryId != ownId) return;
        _ = WorldQueryIndex.ProvinceLookup(w);
        // Only candidates with a finite response time to the goal stay in the party, since
        // int.MaxValue is returned for an army that cannot get there.
        var members = ExpeditionCandidates(w, own, foeId)
            .Where(a => ResponseArrivalDays(w, a, target, foeId, int.MaxValue) != int.MaxValue)
            .ToArray();
        var selected = members.Select(a => a.Id).ToHashSet();
        var plan = new CultivationExpeditionPlan { GoalProvinceId = target.Id, RallyProvinceId = target.Id, Members = members, CanReach = true };
        // Armies still marked against this foe but left out of the party lose the mark. Any of
        // them heading to the front on their own, with no player-set destination, is halted so it
        // does not keep marching.
        foreach (var army in w.Armies.Where(a => a.CountryId == ownId && a.AttackCountryId == foeId && !selected.Contains(a.Id)))
        {
            army.AttackCountryId = null;
            if (army.PlayerDestinationProvinceId is null && army.JourneyPurpose == "前往战线")
            {
                army.JourneyProvinceId = null;
                army.JourneyPurpose = "";
                StopTravel(w, army);
            }
        }
        foreach (var army in members)
        {
            RelieveExpeditionGuard(w, army, plan, events);
            army.AttackCountryId = foeId;
            // An army already standing idle in the goal province just takes up guard there and
            // does not travel.
            if (army.CurrentProvinceId == target.Id && !army.IsTraveling)
            {
                army.JourneyProvinceId = null;
                army.JourneyPurpose = "";
                army.TargetProvinceId = target.Id;
                army.Activity = "守住灵脉";
            }
            else
            {
                // A march to this same goal already under way is left alone so its route is not
                // rebuilt. A rally journey is stopped first so that the new front-line journey
                // replaces it.
                if (army.IsTraveling && army.JourneyPurpose == "前往战线" && army.JourneyProvinceId == target.Id) continue;
                if (army.JourneyPurpose == "集结备战") StopTravel(w, army);
                army.JourneyProvinceId = target.Id;
                army.JourneyPurpose = "前往战线";
                army.TargetProvinceId = target.Id;
                StartWarJourney(w, army, target.Id, foeId, false);
            }
        }
    }

    /// <summary>
    /// Counts only this country's armies, living or dead, that fought in any battle of this war.
    /// The losses are judged heavy when at least half of them are dead, below 45 health, or
    /// retreating. For example, 2 bad out of 4 gives 2*2 &gt;= 4, so the result is true. With no
    /// participants the result is false.
    /// </summary>
    private static bool LimitedWarLosses(WorldState w, WarCampaignState war, int ownId)
    {
        var participants = w.CultivationBattles.Where(b => b.WarId == war.Id).SelectMany(b => b.ParticipantIds).Distinct().ToArray();
        var armies = w.Armies.Concat(w.Deceased).Where(a => a.CountryId == ownId && participants.Contains(a.Id)).ToArray();
        return armies.Length > 0 && armies.Count(a => a.IsDead || a.Health < 45 || a.IsRetreating) * 2 >= armies.Length;
    }

    /// <summary>
    /// The checks run in order and the first one that ends the war wins. A goal held long enough
    /// ends the war before the third-party, loss and time-limit checks are reached.
    /// </summary>
    private static void ResolveLimitedWarEnd(WorldState w, WarCampaignState war, CountryState attacker, CountryState defender, List<WorldEvent> events)
    {
        if (war.CultivationGoal == CultivationWarGoal.BorderExpansion)
        {
            ResolveBorderExpansionEnd(w, war, attacker, defender, events);
            return;
        }
        var day = CultivationCalendarDay(w);
        // Wars whose start day was never set get the current day here, so the time limit counts
        // from the first time they are resolved.
        if (war.StartedAtDay < 0) war.StartedAtDay = day;
        var target = w.Provinces.First(p => p.Id == war.GoalProvinceId);
        if (target.CountryId == attacker.Id)
        {
            if (war.GoalHeldSinceDay < 0) war.GoalHeldSinceDay = day;
            if (day - war.GoalHeldSinceDay >= SpiritVeinHoldDays)
            {
                EndWar(w, attacker, defender, events, $"有限争脉已守住{target.Name}{SpiritVeinHoldDays}日，仅保留这处灵脉");
                return;
            }
        }
        else
        {
            // Losing the goal resets the hold clock, so the hold days must be uninterrupted.
            war.GoalHeldSinceDay = -1;
        }
        if (target.CountryId != attacker.Id && target.CountryId != defender.Id)
        {
            EndWar(w, attacker, defender, events, "争脉目标已由第三宗持有，双方撤回休整");
            return;
        }
        // Heavy losses end the war only while the attacker does not hold the goal.
        if (LimitedWarLosses(w, war, attacker.Id) && target.CountryId != attacker.Id)
        {
            EndWar(w, attacker, defender, events, "争脉主力伤亡已重，撤回疗伤并恢复停战");
            return;
        }
        if (day - war.StartedAtDay >= SpiritVeinCampaignLimitDays)
            EndWar(w, attacker, defender, events, $"争脉{target.Name}未能稳固，停止有限战事并休整");
    }

    /// <summary>
    /// The metrics are rebuilt only when some map input differs from the cached copy. Array
    /// identity is compared as well as version numbers, so swapping in a new cells, provinces,
    /// elevation or rivers array also invalidates every cached field and query.
    /// </summary>
    private static WarTravelMetrics WarMetrics(WorldState w)
    {
        var cached = WarTravelCaches.GetOrCreateValue(w);
        if (cached.Revision == w.MapEditRevision
            && cached.Geometry == w.MapGeometryVersion
            && cached.Coast == w.CoastlineVersion
            && cached.Seed == w.Seed
            && cached.Width == w.Width
            && cached.Height == w.Height
            && ReferenceEquals(cached.Cells, w.Cells)
            && ReferenceEquals(cached.ProvinceIds, w.ProvinceIds)
            && ReferenceEquals(cached.Elevation, w.Elevation)
            && ReferenceEquals(cached.Rivers, w.Rivers))
            return cached;
        cached.Revision = w.MapEditRevision;
        cached.Geometry = w.MapGeometryVersion;
        cached.Coast = w.CoastlineVersion;
        cached.Seed = w.Seed;
        cached.Width = w.Width;
        cached.Height = w.Height;
        cached.Cells = w.Cells;
        cached.ProvinceIds = w.ProvinceIds;
        cached.Elevation = w.Elevation;
        cached.Rivers = w.Rivers;
        cached.Fields.Clear();
        cached.Queries.Clear();
        cached.RejectedBudgets.Clear();
        var graph = GeographyEngine.Graph(w);
        // Uses the geography graph's neighbour lists when a graph exists, and otherwise asks for
        // the neighbours of each cell one at a time.
        cached.Neighbors = graph?.Neighbors ?? Enumerable.Range(0, w.Cells.Length).Select(cell => GeographyEngine.Neighbors(w, cell).ToArray()).ToArray();
        // Builds flat adjacency offsets by prefix sums: the edges of cell c occupy EdgeCosts from
        // EdgeOffsets[c] up to EdgeOffsets[c+1].
        cached.EdgeOffsets = new int[w.Cells.Length + 1];
        for (var cell = 0; cell < w.Cells.Length; cell++)
            cached.EdgeOffsets[cell + 1] = cached.EdgeOffsets[cell] + cached.Neighbors[cell].Length;
        cached.EdgeCosts = new float[cached.EdgeOffsets[^1]];
        for (var cell = 0; cell < w.Cells.Length; cell++)
        {
            var ax = graph?.CentersX[cell] ?? cell % w.Width + 0.5;
            var ay = graph?.CentersY[cell] ?? cell / w.Width + 0.5;
            for (var edge = 0; edge < cached.Neighbors[cell].Length; edge++)
            {
                var next = cached.Neighbors[cell][edge];
                var bx = graph?.CentersX[next] ?? next % w.Width + 0.5;
                var by = graph?.CentersY[next] ?? next / w.Width + 0.5;
                double distance;
                // With a graph, the length runs from centre to shared border midpoint and on to
                // the neighbour's centre. Without one, it is the straight line between grid cell
                // centres.
                if (graph is not null)
                {
                    var midpoint = graph.SharedEdgeMidpoint(next, cell);
                    distance = Math.Sqrt((bx - midpoint.X) * (bx - midpoint.X) + (by - midpoint.Y) * (by - midpoint.Y))
                        + Math.Sqrt((ax - midpoint.X) * (ax - midpoint.X) + (ay - midpoint.Y) * (ay - midpoint.Y));
                }
                else
                {
                    distance = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                }
                // Cost is length times a terrain factor taken from the source cell. For example,
                // length 1, source elevation 95, neighbour 80 and a river gives
                // 1*(1+30/60+15/60+0.3)=2.05. The factor reads the source cell's elevation and
                // river, so the two directions of an edge can cost differently.
                cached.EdgeCosts[cached.EdgeOffsets[cell] + edge] = (float)(distance
                    * (1 + Math.Max(0, w.Elevation[cell] - 65) / 60d
                       + Math.Abs(w.Elevation[cell] - w.Elevation[next]) / 60d
                       + (w.Rivers[cell] ? .3 : 0)));
            }
        }
        return cached;
    }

    /// <summary>
    /// Provinces of every country this one is at war with are closed, except those of the foe being
    /// travelled to. A rally also closes the foe's own provinces. SetKey is the sorted province id
    /// list and is used to tell cached fields apart.
    /// </summary>
    private static (string SetKey, HashSet<int> BlockedProvinces) WarPassage(WorldState w, int ownId, int foeId, bool rally)
    {
        var own = w.GetCountry(ownId);
        var blocked = (own?.AtWarWith ?? new HashSet<int>()).Where(id => id != ownId && id != foeId).ToHashSet();
        if (rally) blocked.Add(foeId);
        var blockedProvinces = blocked.Count == 0 ? new HashSet<int>() : w.Provinces.Where(p => blocked.Contains(p.CountryId)).Select(p => p.Id).ToHashSet();
        return (blockedProvinces.Count == 0 ? "" : string.Join(',', blockedProvinces.Order()), blockedProvinces);
    }

    internal static double WarTravelCost(WorldState w, int ownId, int foeId, int from, int target, bool rally, double maximumCost = double.PositiveInfinity)
    {
        // An out-of-range cell or a negative cell value means no path, reported as infinity.
        if (from < 0 || target < 0 || from >= w.Cells.Length || target >= w.Cells.Length || w.Cells[from] < 0 || w.Cells[target] < 0) return double.PositiveInfinity;
        var metrics = WarMetrics(w);
        var passage = WarPassage(w, ownId, foeId, rally);
        // A closed target can never be reached.
        if (passage.BlockedProvinces.Contains(w.ProvinceIds[target])) return double.PositiveInfinity;
        var queryKey = (target, passage.SetKey, from);
        if (metrics.Queries.TryGetValue(queryKey, out var cached))
            return cached <= maximumCost + .0001 ? cached : double.PositiveInfinity;
        // If an earlier search already failed with a budget at least this large, a smaller budget
        // cannot succeed either.
        if (metrics.RejectedBudgets.TryGetValue(queryKey, out var rejected) && maximumCost <= rejected) return double.PositiveInfinity;
        var fieldKey = (target, passage.SetKey);
        if (!metrics.Fields.TryGetValue(fieldKey, out var field))
        {
            // At the cap, the least recently used field is evicted and its arrays are reset for
            // the new target instead of allocated again.
            if (metrics.Fields.Count >= MaximumWarTravelFields)
            {
                var stale = metrics.Fields.MinBy(pair => pair.Value.LastUsed);
                metrics.Fields.Remove(stale.Key);
                field = stale.Value;
                field.Reset(target, passage.BlockedProvinces);
            }
            else
            {
                field = new WarTravelField(w.Cells.Length, target, passage.BlockedProvinces);
            }
            metrics.Fields[fieldKey] = field;
        }
        field.LastUsed = ++metrics.Clock;
        // Distances are stored plus one so that a default 0 means unvisited. The real cost is
        // always Distance minus 1.
        if (field.Settled[from])
        {
            var cost = field.Distance[from] - 1;
            if (metrics.Queries.Count >= MaximumWarTravelQueries) metrics.Queries.Clear();
            metrics.Queries[queryKey] = cost;
            return cost <= maximumCost + .0001 ? cost : double.PositiveInfinity;
        }
        // Dijkstra expands outward from the target and stops as soon as the cheapest frontier
        // entry exceeds the budget. The frontier is left intact, so a later query on the same
        // field continues where this one stopped.
        while (field.Frontier.TryPeek(out var cell, out var priority) && priority <= maximumCost + .0001)
        {
            field.Frontier.Dequeue();
            var cellCost = field.Distance[cell] - 1;
            // Skips queue entries that are already settled, or whose priority no longer matches
            // the improved distance, as stale duplicates.
            if (field.Settled[cell] || Math.Abs(priority - cellCost) > .001) continue;
            field.Settled[cell] = true;
            if (cell == from)
            {
                if (metrics.Queries.Count >= MaximumWarTravelQueries) metrics.Queries.Clear();
                metrics.Queries[queryKey] = cellCost;
            }
            for (var edge = 0; edge < metrics.Neighbors[cell].Length; edge++)
            {
                var next = metrics.Neighbors[cell][edge];
                if (w.Cells[next] < 0 || field.BlockedProvinces.Contains(w.ProvinceIds[next])) continue;
                // The field grows from the target, so a cell's value is the cost of reaching it
                // from the target using the source-cell edge costs.
                var candidate = cellCost + metrics.EdgeCosts[metrics.EdgeOffsets[cell] + edge];
                var existing = field.Distance[next] == 0 ? double.PositiveInfinity : field.Distance[next] - 1;
                if (candidate >= existing - .0001) continue;
                field.Distance[next] = candidate + 1;
                field.Frontier.Enqueue(next, field.Distance[next] - 1);
            }
            // Returns once the requested cell settles, after its neighbours are relaxed so the
            // frontier stays consistent for later queries.
            if (cell == from) return cellCost;
        }
        // An empty frontier means every reachable cell is settled, so the start cell is
        // unreachable for good and infinity is cached for it.
        field.Complete = field.Frontier.Count == 0;
        if (field.Complete)
        {
            if (metrics.Queries.Count >= MaximumWarTravelQueries) metrics.Queries.Clear();
            metrics.Queries[queryKey] = float.PositiveInfinity;
        }
        else if (double.IsFinite(maximumCost))
        {
            if (metrics.RejectedBudgets.Count >= MaximumWarTravelQueries) metrics.RejectedBudgets.Clear();
            metrics.RejectedBudgets[queryKey] = Math.Max(maximumCost, metrics.RejectedBudgets.GetValueOrDefault(queryKey, double.NegativeInfinity));
        }
        return double.PositiveInfinity;
    }

    /// <summary>
    /// Walks from the start toward the target, each step moving to the neighbour whose cost plus
    /// the edge back to the current cell is lowest. The current cost serves as the budget, so each
    /// neighbour lookup explores no further than needed.
    /// </summary>
    private static List<int>? WarTravelRoute(WorldState w, int ownId, int foeId, int from, int target, bool rally)
    {
        var cost = WarTravelCost(w, ownId, foeId, from, target, rally);
        if (!double.IsFinite(cost)) return null;
        var route = new List<int> { from };
        var metrics = WarMetrics(w);
        var current = from;
        // The step cap of one per cell stops an endless loop if the costs ever fail to descend.
        while (current != target && route.Count <= w.Cells.Length)
        {
            var bestNext = -1;
            var bestTotalCost = double.PositiveInfinity;
            foreach (var neighbor in metrics.Neighbors[current])
            {
                var neighborCost = WarTravelCost(w, ownId, foeId, neighbor, target, rally, cost);
                if (!double.IsFinite(neighborCost)) continue;
                // The edge is read in the neighbour-to-current direction, matching how the field
                // added it.
                var edgeIndex = Array.IndexOf(metrics.Neighbors[neighbor], current);
                var totalCost = neighborCost + metrics.EdgeCosts[metrics.EdgeOffsets[neighbor] + edgeIndex];
                if (totalCost < bestTotalCost)
                {
                    bestTotalCost = totalCost;
                    bestNext = neighbor;
                }
            }
            // Fails if no neighbour continues a path within 0.01 of the current cost.
            if (bestNext < 0 || bestTotalCost > cost + 0.01) return null;
            current = bestNext;
            route.Add(current);
            cost = WarTravelCost(w, ownId, foeId, current, target, rally);
        }
        return current == target ? route : null;
    }

    private static void StartWarJourney(WorldState w, FieldArmyState a, int destination, int foeId, bool rally)
    {
        var target = w.Provinces.First(p => p.Id == destination);
        // Routes from the army's current cell to the destination province's capital cell. When no
        // route exists the army's travel state stays unchanged.
        var route = WarTravelRoute(w, a.CountryId, foeId, PersonCell(w, a), target.CapitalCell, rally);
        if (route is null) return;
        a.TravelRoute = route;
        // Index 1 skips the starting cell, which is the army's own position.
        a.TravelRouteIndex = route.Count > 1 ? 1 : 0;
        a.TravelRoutePhase = 0;
        a.TravelToProvinceId = destination;
    }

    public static void StartWar(WorldState w, CountryState first, CountryState second, List<WorldEvent> events, CultivationWarGoal? goal = null)
    {
        if (first.Id == second.Id || !first.IsAlive || !second.IsAlive) throw new ArgumentException("交战宗门无效。");
        // A war between the same two countries in either direction already exists, so nothing is
        // done.
        if (w.Wars.Any(x => IsPair(x, first.Id, second.Id))) return;
        var adjacent = GeographyEngine.ProvinceAdjacency(w);
        var provinceLookup = WorldQueryIndex.ProvinceLookup(w);
        var goalType = goal ?? CultivationWarGoal.Conquest;
        var plan = PlanExpedition(w, first.Id, second.Id, goalType);
        // For finite goals, the foe's capital province is excluded and the foe must hold more than
        // one province. The front is a foe province bordering the attacker, preferring the planned
        // goal province, then higher spirit energy.
        var frontline = w.Provinces.Where(p => p.CountryId == second.Id
            && ((!IsFiniteWarGoal(goalType) || p.CityId != second.CapitalCityId && w.Provinces.Count(region => region.CountryId == second.Id) > 1)
                && adjacent[p.Id].Any(id => provinceLookup[id].CountryId == first.Id)))
            .OrderByDescending(p => p.Id == plan.GoalProvinceId).ThenByDescending(p => p.SpiritEnergy).FirstOrDefault()
            ?? throw new ArgumentException("双方没有接壤地区。");
        RecordSectWarDeclaration(w, first, second, events);
        first.AlliedWith.Remove(second.Id); second.AlliedWith.Remove(first.Id);
        first.AtWarWith.Add(second.Id); second.AtWarWith.Add(first.Id); SetRelation(first, second, -35);
        // The new id is one above the largest id among current wars and battle records, so ids
        // still referenced by old battles are not reused. With no wars or battles the first id is
        // 1.
        var id = Math.Max(w.Wars.Select(x => x.Id).DefaultIfEmpty().Max(), w.CultivationBattles.Select(x => x.WarId).DefaultIfEmpty().Max()) + 1;
        w.Wars.Add(new WarCampaignState
        {
            Id = id,
            AttackerId = first.Id,
            DefenderId = second.Id,
            GoalProvinceId = frontline.Id,
            StartedAtMonth = w.ElapsedMonths,
            CultivationGoal = goalType,
            StartedAtDay = CultivationCalendarDay(w),
            InitialProvinceOwners = w.Provinces.Where(p => p.CountryId == first.Id || p.CountryId == second.Id).ToDictionary(p => p.Id, p => p.CountryId)
        });
        AddEvent(w, events, WorldEventType.WarDeclared, first.Id, second.Id,
            goalType == CultivationWarGoal.SpiritVein
                ? $"{first.Name}向{second.Name}发起有限争脉，以{frontline.Name}为唯一灵脉目标。"
                : goalType == CultivationWarGoal.BorderExpansion
                    ? $"{first.Name}向{second.Name}发起边境扩张，以{frontline.Name}为起点，至多争取{3}处相连边境，保留对方山门。"
                    : $"{first.Name}向{second.Name}发起全面征伐，首要战线为{frontline.Name}。",
            frontline.Id, subtype: goalType.ToString());
    }

    /// <summary>
    /// Matches the two countries in either order.
    /// </summary>
    private static bool IsPair(WarCampaignState w, int a, int b) => w.AttackerId == a && w.DefenderId == b || w.AttackerId == b && w.DefenderId == a;
}
