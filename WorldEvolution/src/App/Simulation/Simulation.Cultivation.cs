/*
 * Moves cultivators through treasure expeditions: joining, travelling to the site, waiting or
 * fighting there, going home, recovering, and being released or cancelled. Joining writes a
 * participant record and points the cultivator's journey fields at the expedition province. The
 * travel tick then advances that participant's status each time it is called for the cultivator.
 * Three pieces of shared state are kept in step: the cultivator's TreasureExpeditionId and
 * TreasureTargetId, the treasure's SeekerIds, and the participant Status. Reconciliation cancels
 * expeditions whose site, treasure or map revision no longer match, or that are older than 360
 * days, and drops participants whose cultivator is gone or has new orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// Returns the existing participant untouched if the cultivator already joined, so a repeated
    /// call adds no duplicate entry, chain event or career line.
    /// </summary>
    private static TreasureExpeditionParticipantState JoinTreasureEncounter(WorldState w, SpiritualTreasureState t, TreasureExpeditionState e, FieldArmyState a, List<WorldEvent> events, string role = "Seeker", int? helped = null)
    {
        var existing = e.Participants.FirstOrDefault(p => p.CultivatorId == a.Id);
        if (existing != null) return existing;
        // The home province is used for the return only if it still exists and belongs to the
        // cultivator's country, or the cultivator has no country (CountryId 0). Otherwise the
        // current province is used.
        var returnProvince = w.Provinces.Any(p => p.Id == a.HomeProvinceId && (a.CountryId == 0 || p.CountryId == a.CountryId)) ? a.HomeProvinceId : a.CurrentProvinceId;
        var p = new TreasureExpeditionParticipantState { CultivatorId = a.Id, CountryId = a.CountryId, ReturnProvinceId = returnProvince, Role = role, SupportedCultivatorId = helped, JoinedAtDay = CultivationCalendarDay(w), IsPlayer = a.PlayerDestinationProvinceId is not null };
        e.Participants.Add(p);
        a.TreasureExpeditionId = e.Id;
        a.TreasureTargetId = t.Id;
        // Only seekers go into the treasure's SeekerIds. Supporters travel with the expedition but
        // are not counted as seekers.
        if (role == "Seeker" && !t.SeekerIds.Contains(a.Id)) t.SeekerIds.Add(a.Id);
        a.JourneyProvinceId = e.ProvinceId;
        a.TargetProvinceId = e.ProvinceId;
        a.JourneyPurpose = role == "Support" ? "驰援同伴" : "寻觅灵宝";
        var event_text = $"{a.Name}启程{(role == "Support" ? "驰援" : "寻访")}{t.Name}所在的{w.Provinces.First(x => x.Id == e.ProvinceId).Name}。";
        // The helped cultivator is looked up only to attach to the event. It is null when helped
        // is null or no longer among the armies.
        TreasureChainEvent(w, e, events, a, role == "Support" ? "SupportDeparted" : "Departed", event_text, w.Armies.FirstOrDefault(x => x.Id == helped));
        a.Career.Add($"{w.Year}年{w.Month}月：{event_text}");
        return p;
    }

    /// <summary>
    /// Does nothing for a participant who has already finished, so repeated releases neither
    /// overwrite the outcome nor emit a second event.
    /// </summary>
    private static void ReleaseTreasureParticipant(WorldState w, TreasureExpeditionState e, TreasureExpeditionParticipantState p, FieldArmyState? a, string status, string reason, List<WorldEvent> events)
    {
        if (TreasureParticipantFinished(p)) return;
        p.Status = status;
        p.Outcome = reason;
        p.FinishedAtDay = CultivationCalendarDay(w);
        // The cultivator's links are cleared only while it still points at this expedition, so a
        // cultivator already attached elsewhere is left alone.
        if (a?.TreasureExpeditionId == e.Id)
        {
            a.TreasureExpeditionId = null;
            if (a.TreasureTargetId == e.TreasureId)
                a.TreasureTargetId = null;
            // Travel is stopped only for the treasure-related journey purposes set in this code;
            // any other journey keeps going.
            if (a.JourneyPurpose is "寻觅灵宝" or "驰援同伴" or "携宝归返" or "寻宝归返" or "负伤归返")
            {
                StopTravel(w, a);
                a.JourneyProvinceId = null;
                a.JourneyPurpose = "";
            }
            // A 30-day cooldown before the cultivator can take on another treasure.
            a.TreasureAvailableAtDay = CultivationCalendarDay(w) + 30;
            // Activity is reset only when no player order, attack or retreat governs the
            // cultivator. Health below 60 means healing, a countryless cultivator wanders, and
            // anyone else cultivates.
            if (a.PlayerDestinationProvinceId == null && a.AttackCountryId == null && !a.IsRetreating)
                a.Activity = a.Health < 60 ? "疗伤" : a.CountryId == 0 ? "游历" : "修炼";
        }
        var treasure = w.SpiritualTreasures.FirstOrDefault(t => t.Id == e.TreasureId);
        treasure?.SeekerIds.Remove(p.CultivatorId);
        // Fallen participants get no chain event here. Stranded produces RouteBlocked, and every
        // other status produces JourneyCancelled.
        if (status != "Fallen") TreasureChainEvent(w, e, events, a, status == "Stranded" ? "RouteBlocked" : "JourneyCancelled", (a?.Name ?? "修士") + "结束此次寻宝行程：" + reason + "。");
    }

    private static void CancelTreasureExpeditions(WorldState w, int treasureId, List<WorldEvent> events, string reason)
    {
        // ToArray snapshots the list because releasing and finishing change the expedition and
        // participant state while the loop runs.
        foreach (var e in w.TreasureExpeditions.Where(e => e.TreasureId == treasureId && e.IsActive).ToArray())
        {
            foreach (var p in e.Participants.Where(p => !TreasureParticipantFinished(p)).ToArray()) ReleaseTreasureParticipant(w, e, p, w.Armies.FirstOrDefault(a => a.Id == p.CultivatorId), "Cancelled", reason, events);
            FinishTreasureEncounter(w, e, events, reason, true);
        }
    }
    private static void CancelPersonTreasureExpedition(WorldState w, FieldArmyState a, List<WorldEvent> events, string reason)
    {
        // If the expedition is gone, inactive, or lacks this participant, only the stale
        // expedition id is cleared; TreasureTargetId is left as it is.
        if (a.TreasureExpeditionId is not int expeditionId) return;
        var e = w.TreasureExpeditions.FirstOrDefault(e => e.Id == expeditionId && e.IsActive);
        var participant = e?.Participants.FirstOrDefault(p => p.CultivatorId == a.Id);
        if (e != null && participant != null) ReleaseTreasureParticipant(w, e, participant, a, "Cancelled", reason, events);
        else a.TreasureExpeditionId = null;
    }

    private static void ReconcileTreasureExpeditions(WorldState w, List<WorldEvent> events)
    {
        var day = CultivationCalendarDay(w);
        foreach (var e in w.TreasureExpeditions.Where(e => e.IsActive).ToArray())
        {
            var t = w.SpiritualTreasures.FirstOrDefault(t => t.Id == e.TreasureId);
            // Cancels the whole expedition when the treasure is missing or the cell is out of
            // range or negative. It also cancels when the cell now maps to another province or the
            // province is gone. A changed map revision, or more than 360 days since start, does
            // the same (start day 100, now day 461: 361 > 360).
            if (t == null || e.CellIndex < 0 || e.CellIndex >= w.Cells.Length || w.Cells[e.CellIndex] < 0 || w.ProvinceIds[e.CellIndex] != e.ProvinceId || !w.Provinces.Any(p => p.Id == e.ProvinceId) || e.MapEditRevision != w.MapEditRevision || day - e.StartedAtDay > 360)
            {
                foreach (var p in e.Participants.Where(p => !TreasureParticipantFinished(p)).ToArray()) ReleaseTreasureParticipant(w, e, p, w.Armies.FirstOrDefault(a => a.Id == p.CultivatorId), "Cancelled", "地点变动或行程已过期", events);
                FinishTreasureEncounter(w, e, events, "地点变动或行程已过期", true);
                continue;
            }
            foreach (var p in e.Participants.Where(p => !TreasureParticipantFinished(p)).ToArray())
            {
                var a = w.Armies.FirstOrDefault(a => a.Id == p.CultivatorId);
                if (a == null)
                {
                    // A cultivator missing from the armies counts as Fallen if listed among the
                    // deceased, otherwise as Cancelled.
                    ReleaseTreasureParticipant(w, e, p, null, w.Deceased.Any(a => a.Id == p.CultivatorId) ? "Fallen" : "Cancelled", "人物已不在行程中", events);
                    continue;
                }
                // A country change, player destination, attack order, retreat, or a link to a
                // different expedition all release the participant.
                if (a.CountryId != p.CountryId || a.PlayerDestinationProvinceId != null || a.AttackCountryId != null || a.IsRetreating || a.TreasureExpeditionId != e.Id)
                    ReleaseTreasureParticipant(w, e, p, a, "Cancelled", "遵从新的调遣或身份变化", events);
            }
            // A supporter still active whose supported cultivator is no longer travelling, present
            // or fighting starts home, so nobody supports an absent partner.
            foreach (var p in e.Participants.Where(p => p.Role == "Support" && p.Status is "Traveling" or "Present" or "Fighting").ToArray())
                if (!e.Participants.Any(principal => principal.CultivatorId == p.SupportedCultivatorId && principal.Status is "Traveling" or "Present" or "Fighting")) StartTreasureReturn(w, e, p, events, "受援同伴已离场，结束支援");
            // A treasure that already has a holder while the expedition is still gathering or
            // contested sends every participant home.
            if (e.Phase is "Gathering" or "Contested" && t.HolderId != null) ReturnTreasureEncounter(w, e, events, "灵宝已另有归属");
            // All returns true on an empty participant list, so an expedition with no participants
            // is finished here too. A prior outcome is kept in preference to the generic text.
            if (e.Participants.All(TreasureParticipantFinished)) FinishTreasureEncounter(w, e, events, string.IsNullOrEmpty(e.Outcome) ? "参与者已结束行程" : e.Outcome, false);
        }
    }

    /// <summary>
    /// Returns false only when the cultivator has no live expedition, clearing a stale id first. It
    /// returns true whenever it handled expedition state for this cultivator.
    /// </summary>
    private static bool TickTreasureExpeditionTravel(WorldState w, FieldArmyState a, List<WorldEvent> events)
    {
        if (a.TreasureExpeditionId is not int expeditionId) return false;
        var e = w.TreasureExpeditions.FirstOrDefault(e => e.Id == expeditionId && e.IsActive);
        var p = e?.Participants.FirstOrDefault(p => p.CultivatorId == a.Id);
        if (e == null || p == null) { a.TreasureExpeditionId = null; return false; }
        if (p.Status == "Traveling")
        {
            // TravelTo returning true means arrival. If it returns false and the cultivator is no
            // longer travelling, the route failed and the participant is stranded.
            if (TravelTo(w, a, e.ProvinceId, p.Role == "Support" ? "驰援同伴" : "寻觅灵宝", _ => true, e.CellIndex))
            {
                // FirstArrivalDay stays negative until someone arrives, so only the first arrival
                // sets it.
                p.Status = "Present"; p.ArrivedAtDay = CultivationCalendarDay(w); if (e.FirstArrivalDay < 0) e.FirstArrivalDay = p.ArrivedAtDay;
                a.JourneyProvinceId = null; a.JourneyPurpose = ""; a.Activity = p.Role == "Support" ? "支援同伴" : "守候灵宝";
                TreasureChainEvent(w, e, events, a, p.Role == "Support" ? "SupportArrived" : "Arrived", a.Name + "实际抵达寻宝地点" + w.Provinces.First(s => s.Id == e.ProvinceId).Name + "。", w.Armies.FirstOrDefault(x => x.Id == p.SupportedCultivatorId));
            }
            else if (!a.IsTraveling) ReleaseTreasureParticipant(w, e, p, a, "Stranded", "无法抵达寻宝地点", events);
            return true;
        }
        if (p.Status == "Returning")
        {
            // When the return province is invalid, the fallback is the own-country province whose
            // capital cell centre is nearest by summed x and y distance. For example, offsets 3
            // and 4 give 7, which beats offsets 5 and 5 giving 10.
            if (!w.Provinces.Any(home => home.Id == p.ReturnProvinceId && (a.CountryId == 0 || home.CountryId == a.CountryId)))
            {
                var fallback = w.Provinces.Where(home => home.CountryId == a.CountryId).OrderBy(home => Math.Abs(GeographyEngine.CellCenterX(w, home.CapitalCell) - a.MapX) + Math.Abs(GeographyEngine.CellCenterY(w, home.CapitalCell) - a.MapY)).FirstOrDefault();
                if (fallback == null) { ReleaseTreasureParticipant(w, e, p, a, "Stranded", "已无可返回的驻地", events); return true; }
                p.ReturnProvinceId = fallback.Id;
            }
            if (TravelTo(w, a, p.ReturnProvinceId, a.JourneyPurpose, _ => true))
            {
                a.JourneyProvinceId = null; a.JourneyPurpose = ""; a.TargetProvinceId = a.CurrentProvinceId;
                // Health below 60 leaves the participant Recovering with FinishedAtDay -1, so the
                // expedition link stays in place until healed.
                p.Status = a.Health < 60 ? "Recovering" : "Returned"; p.FinishedAtDay = p.Status == "Returned" ? CultivationCalendarDay(w) : -1;
                var result = $"{a.Name}{(e.HolderId == a.Id ? "携宝" : "")}归返{w.Provinces.First(home => home.Id == p.ReturnProvinceId).Name}，{(p.Status == "Recovering" ? "留下疗伤" : "结束此次行程")}。";
                TreasureChainEvent(w, e, events, a, "Returned", result); a.Career.Add($"{w.Year}年{w.Month}月：{result}");
                // A fully returned cultivator is unlinked, gets the 30-day cooldown, and keeps
                // healing until health reaches 100.
                if (p.Status == "Returned") { a.TreasureExpeditionId = null; a.TreasureAvailableAtDay = CultivationCalendarDay(w) + 30; a.Activity = a.Health < 100 ? "疗伤" : "修炼"; }
                else a.Activity = "疗伤";
            }
            else if (!a.IsTraveling) ReleaseTreasureParticipant(w, e, p, a, "Stranded", "归途受阻", events);
            return true;
        }
        if (p.Status == "Recovering")
        {
            // Heals 2 per call, capped at 100. Health 52 needs four calls to reach 60 and be
            // released.
            a.Activity = "疗伤"; a.Health = Math.Min(100, a.Health + 2); UpdatePower(a);
            if (a.Health >= 60)
            {
                p.Status = "Returned"; p.FinishedAtDay = CultivationCalendarDay(w); a.TreasureExpeditionId = null; a.TreasureAvailableAtDay = CultivationCalendarDay(w) + 30;
                TreasureChainEvent(w, e, events, a, "Recovered", a.Name + "在归返后恢复伤势，可重新历练。");
            }
            return true;
        }
        // Present and Fighting participants only have their activity refreshed while they wait at
        // the site.
        a.Activity = p.Status == "Fighting" ? "灵宝争夺" : p.Role == "Support" ? "支援同伴" : "守候灵宝";
        return true;
    }

    private static void StartTreasureReturn(WorldState w, TreasureExpeditionState e, TreasureExpeditionParticipantState p, List<WorldEvent> events, string outcome)
    {
        // Skips participants who are finished or already heading home, so repeated calls from
        // reconciliation or the encounter end are harmless.
        if (TreasureParticipantFinished(p) || p.Status is "Returning" or "Recovering") return;
        // A missing cultivator is marked Fallen directly, with no chain event.
        var a = w.Armies.FirstOrDefault(a => a.Id == p.CultivatorId); if (a == null) { p.Status = "Fallen"; p.FinishedAtDay = CultivationCalendarDay(w); return; }
        StopTravel(w, a); a.TreasureTargetId = null; w.SpiritualTreasures.FirstOrDefault(t => t.Id == e.TreasureId)?.SeekerIds.Remove(a.Id);
        // Wounded (health below 60) takes priority over carrying the treasure. Each purpose set
        // here is one that ReleaseTreasureParticipant recognises for stopping travel.
        p.Status = "Returning"; p.Outcome = outcome; a.TreasureAvailableAtDay = CultivationCalendarDay(w) + 30; a.JourneyProvinceId = p.ReturnProvinceId; a.TargetProvinceId = p.ReturnProvinceId; a.JourneyPurpose = a.Health < 60 ? "负伤归返" : e.HolderId == a.Id ? "携宝归返" : "寻宝归返"; a.Activity = a.JourneyPurpose;
        // The Withdrew event is chosen by matching the outcome text exactly.
        TreasureChainEvent(w, e, events, a, outcome == "负伤退出争夺" ? "Withdrew" : "ReturnStarted", a.Name + outcome + "，启程归返。");
    }

    private static void ReturnTreasureEncounter(WorldState w, TreasureExpeditionState e, List<WorldEvent> events, string outcome)
    {
        // The battle is closed before anyone starts home. The holder then receives the
        // acquired-treasure outcome instead of the shared one.
        e.Phase = "Returning"; e.Outcome = outcome; CloseTreasureBattle(w, e, events, outcome);
        foreach (var p in e.Participants.ToArray()) StartTreasureReturn(w, e, p, events, e.HolderId == p.CultivatorId ? "取得灵宝" : outcome);
    }
    private static void FinishTreasureEncounter(WorldState w, TreasureExpeditionState e, List<WorldEvent> events, string outcome, bool cancelled = false)
    {
        // The inactive guard keeps a second finish from re-closing the battle or emitting another
        // completion event.
        if (!e.IsActive) return;
        e.Phase = cancelled ? "Cancelled" : "Completed"; e.Outcome = outcome; e.EndedAtDay = CultivationCalendarDay(w);
        CloseTreasureBattle(w, e, events, outcome);
        TreasureChainEvent(w, e, events, null, cancelled ? "ExpeditionCancelled" : "ExpeditionCompleted", "此次寻宝行程结束：" + outcome + "。", null, 1);
    }

    /// <summary>
    /// Also runs for cultivators with no live expedition, and then only clears the two links.
    /// </summary>
    private static void RecordTreasureExpeditionDeath(WorldState w, FieldArmyState a, List<WorldEvent> events)
    {
        if (a.TreasureExpeditionId is not int expeditionId) return;
        var e = w.TreasureExpeditions.FirstOrDefault(e => e.Id == expeditionId && e.IsActive);
        var p = e?.Participants.FirstOrDefault(p => p.CultivatorId == a.Id);
        if (e != null && p != null)
        {
            p.Status = "Fallen"; p.FinishedAtDay = CultivationCalendarDay(w); p.Outcome = a.DeathReason;
            w.SpiritualTreasures.FirstOrDefault(t => t.Id == e.TreasureId)?.SeekerIds.Remove(a.Id);
            // Dropping a fallen holder leaves the expedition without one.
            if (e.HolderId == a.Id) e.HolderId = null;
            // Picks the latest death event for this cultivator already added to events. If there
            // is none, the death is recorded but no event is enriched.
            var death = events.LastOrDefault(evt => evt.Type == WorldEventType.Death && evt.CultivatorId == a.Id);
            if (death != null) { death.TreasureId = e.TreasureId; death.TreasureExpeditionId = e.Id; death.RelatedCultivatorId = a.KilledByCultivatorId; death.BattleId = e.BattleId; death.CellIndex = PersonCell(w, a); }
        }
        a.TreasureExpeditionId = null; a.TreasureTargetId = null;
    }
}
