/*
 * Moves cultivators over land and settles what happens when they arrive at a place or meet at a
 * treasure. A breadth-first search finds a shortest cell path, and a flood fill collects every
 * cell connected to a destination. Both pass only cells with a non-negative value whose province
 * the caller's predicate allows. Treasure battles are linked through the expedition's BattleId, so
 * each is created once and closed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// Returns the cells from from to to, both included and in travel order. It returns null if an
    /// index is out of range, either end has a negative cell value, or no path exists.
    /// </summary>
    static List<int> LandRoute(WorldState w, int from, int to, Func<int, bool> permitted)
    {
        if (from < 0 || from >= w.Cells.Length || to < 0 || to >= w.Cells.Length || w.Cells[from] < 0 || w.Cells[to] < 0) return null;
        // -1 marks an unvisited cell. The start points at itself, which lets the backtrack loop
        // stop there.
        var parents = new int[w.Cells.Length]; Array.Fill(parents, -1);
        var queue = new Queue<int>();
        queue.Enqueue(from); parents[from] = from;
        while (queue.Count > 0 && parents[to] < 0)
        {
            var cell = queue.Dequeue();
            foreach (var n in GeographyEngine.Neighbors(w, cell)) Visit(n);
            // The start's province is never checked against permitted, but every other cell must
            // pass, including the target.
            void Visit(int next) { if (parents[next] >= 0 || w.Cells[next] < 0 || !permitted(w.ProvinceIds[next])) return; parents[next] = cell; queue.Enqueue(next); }
        }
        if (parents[to] < 0) return null;
        var result = new List<int>(); for (var cell = to;;cell = parents[cell]) { result.Add(cell); if (cell == from) break; } result.Reverse(); return result;
    }

    static HashSet<int> ReachableLandCells(WorldState w, int destination, Func<int, bool> permitted)
    {
        // Returns an empty set when the destination itself is blocked; otherwise the destination
        // is included.
        var seen = new HashSet<int>(); if (w.Cells[destination] < 0 || !permitted(w.ProvinceIds[destination])) return seen;
        var queue = new Queue<int>(); queue.Enqueue(destination); seen.Add(destination);
        while (queue.Count > 0)
        {
            var cell = queue.Dequeue(); foreach (var n in GeographyEngine.Neighbors(w, cell)) Visit(n);
            // seen.Add doubles as the visited check, so each cell is queued at most once.
            void Visit(int next) { if (w.Cells[next] < 0 || !permitted(w.ProvinceIds[next]) || !seen.Add(next)) return; queue.Enqueue(next); }
        }
        return seen;
    }

    static void CompleteJourney(WorldState w, FieldArmyState a, List<WorldEvent> events)
    {
        // Runs before the journey check, so reaching a player-chosen destination resets the army
        // even when no journey ends here.
        if (a.PlayerDestinationProvinceId == a.CurrentProvinceId) { a.PlayerDestinationProvinceId = null; a.Activity = "修炼"; a.TargetProvinceId = a.CurrentProvinceId; }
        if (a.JourneyProvinceId != a.CurrentProvinceId) return;
        if (a.JourneyPurpose == "开拓灵境")
        {
            var province = w.Provinces.First(p => p.Id == a.CurrentProvinceId);
            // Only unowned provinces (CountryId 0) are claimed, and only for a living country,
            // starting at loyalty 65 and garrison 30.
            if (province.CountryId == 0 && w.GetCountry(a.CountryId) is { IsAlive: true } country)
            {
                province.CountryId = country.Id; province.Loyalty = 65; province.GarrisonStrength = 30;
                SyncCells(w); Recalculate(w); AddEvent(w, events, WorldEventType.ProvinceChanged, country.Id, null, a.Name + "抵达" + province.Name + "，为" + country.Name + "开拓这处无主地区。", province.Id, a.Id);
            }
        }
        // Other purposes, including the claim above, fall back to cultivating.
        a.Activity = a.JourneyPurpose == "探索秘境" ? "探索秘境" : a.JourneyPurpose == "寻觅灵宝" ? "守候灵宝" : a.JourneyPurpose == "前往战线" ? "前线待命" : a.JourneyPurpose == "集结备战" ? "集结待命" : "修炼";
        a.JourneyProvinceId = null; a.JourneyPurpose = ""; a.TargetProvinceId = a.CurrentProvinceId;
    }

    /// <summary>Distance between two cells' centres along the map's x axis.</summary>
    static double Dx(WorldState w, int firstCell, int secondCell) =>
        Math.Abs(GeographyEngine.CellCenterX(w, firstCell) - GeographyEngine.CellCenterX(w, secondCell));
    /// <summary>Distance between two cells' centres along the map's y axis.</summary>
    static double Dy(WorldState w, int firstCell, int secondCell) =>
        Math.Abs(GeographyEngine.CellCenterY(w, firstCell) - GeographyEngine.CellCenterY(w, secondCell));

    static void RequestTreasureSupport(WorldState w, TreasureExpeditionState e, TreasureExpeditionParticipantState principal, List<WorldEvent> events)
    {
        // Support participants never ask for help. Add fails on a repeat, so each principal asks
        // at most once per expedition.
        if (principal.Role == "Support" || !e.SupportRequestedBy.Add(principal.CultivatorId)) return;
        var helped = w.Armies.FirstOrDefault(a => a.Id == principal.CultivatorId && a.Health > 0); var treasure = w.SpiritualTreasures.FirstOrDefault(t => t.Id == e.TreasureId);
        if (helped == null || treasure == null || e.Participants.Any(p => p.CultivatorId == helped.Id)) return;
        var elapsed = CultivationCalendarDay(w);
        // Candidates are ranked by affinity with the helped cultivator, then by x-plus-y distance
        // to the site, then by id. Only the first four are tried.
        foreach (var candidate in w.Armies.Where(a => a.Health > 0 && a.CountryId == helped.CountryId && a.Id != helped.Id && a.Id != principal.CultivatorId && a.TreasureExpeditionId == null && a.JourneyPurpose != "驰援同伴" && a.TreasureAvailableAtDay <= elapsed && !a.IsRetreating).OrderByDescending(a => TreasureRelationshipAffinity(w, a.Id, helped.Id)).ThenBy(a => Dx(w, PersonCell(w, a), e.CellIndex) + Dy(w, PersonCell(w, a), e.CellIndex)).ThenBy(a => a.Id).Take(4))
        {
            var route = LandRoute(w, PersonCell(w, candidate), e.CellIndex, _ => true); if (route == null) continue;
            // Path length runs from the candidate's exact map position through each cell centre in
            // turn.
            double distance=0; double previousX=candidate.MapX,previousY=candidate.MapY; foreach (var cell in route){double x=GeographyEngine.CellCenterX(w,cell),y=GeographyEngine.CellCenterY(w,cell);distance+=Math.Sqrt((x-previousX)*(x-previousX)+(y-previousY)*(y-previousY));previousX=x;previousY=y;}
            // Travel time is distance over speed, with speed floored at 0.1. The allowed time
            // falls by one per day since the contest, from 8 down to 2, so 3 days in allows 5. The
            // first candidate that fits joins as Support and ends the search.
            if (distance / Math.Max(0.1, candidate.MovementSpeed) <= Math.Max(2, 8 - (elapsed-e.ContestedAtDay))) {JoinTreasureEncounter(w,treasure,e,candidate,events,"Support",helped.Id);return;}
        }
    }

    static CultivationBattleState EnsureTreasureBattle(WorldState w, TreasureExpeditionState e, FieldArmyState first, FieldArmyState second, List<WorldEvent> events)
    {
        var battle = w.CultivationBattles.FirstOrDefault(b => b.Id == e.BattleId); if (battle != null) return battle;
        // DefaultIfEmpty makes the first id 1, and later battles take the highest id plus one. The
        // first army's country is the attacker.
        battle = new CultivationBattleState { Id = w.CultivationBattles.Select(b => b.Id).DefaultIfEmpty().Max()+1, TreasureExpeditionId=e.Id,CellIndex=e.CellIndex,ProvinceId=e.ProvinceId,AttackerId=first.CountryId,DefenderId=second.CountryId,StartedAtMonth=w.ElapsedMonths+1,StartedAtDay=w.Day };
        e.BattleId=battle.Id; w.CultivationBattles.Add(battle); TreasureChainEvent(w,e,events,first,"BattleStarted",first.Name+"与"+second.Name+"在灵宝所在地相遇对峙，准备争夺。",second,1,WorldEventType.Battle); return battle;
    }

    static void CloseTreasureBattle(WorldState w, TreasureExpeditionState e, List<WorldEvent> events,string outcome)
    {
        // Only an active linked battle is closed, so a repeated call adds no second result event.
        var b=w.CultivationBattles.FirstOrDefault(x=>x.Id==e.BattleId&&x.IsActive); if(b==null)return; b.IsActive=false;b.Outcome=outcome;b.EndedAtMonth=w.ElapsedMonths+1;b.EndedAtDay=w.Day;TreasureChainEvent(w,e,events,null,"BattleResult","灵宝争夺结束："+outcome+"。",null,1,WorldEventType.Battle);
    }
}
