/*
 * Settles contests over a spiritual treasure once per calendar day. Eligible cultivators standing
 * at the site join as seekers. Present cultivators who are hostile to each other fight in a shared
 * battle. When no hostility remains, a holder is drawn at random and the encounter is returned.
 * The helpers decide presence, eligibility and hostility, find or create the encounter record, and
 * write chain events that also go into the treasure's capped history.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    private static void ResolveTreasureEncounter(
        WorldState w,
        SpiritualTreasureState t,
        TreasureExpeditionState e,
        Random random,
        List<WorldEvent> events)
    {
        // The day is stamped before any other work, so a second call on the same day does nothing,
        // even if the first call returned early.
        var day = CultivationCalendarDay(w);
        if (e.LastResolvedDay == day) return;
        e.LastResolvedDay = day;

        // Only armies already standing at the site and free of other commitments join. Ordering by
        // Id keeps the join order and the event order the same from run to run.
        var newcomers = w.Armies
            .Where(a => CanTreasureParticipate(w, e, a) && TreasureVisitorEligible(w, a))
            .OrderBy(a => a.Id)
            .ToArray();
        foreach (var a in newcomers)
        {
            // An army with an unfinished entry is skipped. One whose earlier entry finished may
            // join again with a fresh entry.
            if (e.Participants.Any(p => p.CultivatorId == a.Id && !TreasureParticipantFinished(p))) continue;
            var p = JoinTreasureEncounter(w, t, e, a, events, "Seeker");
            p.Status = "Present";
            p.ArrivedAtDay = day;
            // A negative value means nobody has arrived yet. Only the first arrival sets it, and
            // that day starts the three-day wait for players below.
            if (e.FirstArrivalDay < 0) e.FirstArrivalDay = day;
            a.JourneyProvinceId = null;
            a.JourneyPurpose = "";
            a.Activity = "守候灵宝";
            TreasureChainEvent(w, e, events, a, "Arrived",
                a.Name + "在实际所在地点寻察" + t.Name + "。");
        }

        // Present means the entry is unfinished, the army record resolves, and the army stands at
        // the site. Ordering by army Id fixes the order in which opponents are listed.
        var present = e.Participants
            .Where(p => CanTreasureParticipate(w, p, out _))
            .Select(p => (p, WorldQueryIndex.Army(w, p.CultivatorId)))
            .Where(x => x.Item2 != null && AtTreasureEncounter(w, x.Item2, e))
            .Select(x => (x.Item1, x.Item2!))
            .OrderBy(x => x.Item2!.Id)
            .ToArray();
        if (present.Length == 0)
        {
            // The encounter is returned only when no participant anywhere can still take part. If
            // someone is still travelling, the encounter waits for them.
            if (!e.Participants.Any(p => CanTreasureParticipate(w, p, out _))) ReturnTreasureEncounter(w, e, events, "到场者已退出争夺");
            return;
        }

        // Keeps each present cultivator that is hostile to at least one other present cultivator.
        // Supporters are judged through the stance of the one they support.
        var opponents = present
            .Where(x => present.Any(y => y.Item1.CultivatorId != x.Item1.CultivatorId &&
                TreasureEncounterOpponents(w, e, x.Item2!, y.Item2!)))
            .ToArray();
        if (opponents.Length > 0)
        {
            // Is true only on the day the phase first turns to Contested. On that day the battle
            // is set up, but no blows are struck.
            var firstBattle = e.Phase != "Contested";
            e.Phase = "Contested";
            if (e.ContestedAtDay < 0) e.ContestedAtDay = day;
            // The battle is seeded with the first listed opponent and the first listed opponent
            // that is a different cultivator.
            var first = opponents.First(x => x.Item1.CultivatorId != opponents[0].Item1.CultivatorId);
            var b = EnsureTreasureBattle(w, e, opponents[0].Item2!, first.Item2!, events);
            foreach (var o in opponents)
            {
                o.Item1.Status = "Fighting"; o.Item2!.Activity = "灵宝争夺";
                if (!b.ParticipantIds.Contains(o.Item2.Id)) b.ParticipantIds.Add(o.Item2.Id);
                // 争夺开始后，参与者可请求援助。
                RequestTreasureSupport(w, e, o.Item1, events);
            }
            // Each contest day, a supporter standing beside the cultivator it helps has that aid
            // recorded.
            foreach (var x in present.Where(x => x.Item1.Role == "Support"))
            {
                var helped = w.Armies.FirstOrDefault(a => a.Id == x.Item1.SupportedCultivatorId);
                if (helped is not null && AtTreasureEncounter(w, helped, e) &&
                    present.Any(y => y.Item2!.Id == helped.Id))
                    RecordTreasureAid(w, e, x.Item2, helped, events);
            }
            if (firstBattle) return;    // 冲突起始日只交代会面局面，不立即战斗
            // Badly hurt fighters, at health 24 or lower, are sent home before any attacks this
            // day.
            foreach (var o in opponents.Where(o => o.Item2!.Health <= 24).ToArray())
                StartTreasureReturn(w, e, o.Item1, events, "负伤退出争夺");
            // On even days the list keeps its ascending-Id order; on odd days it is reversed. For
            // example, on day 5 the highest Id strikes first, so the same side does not always act
            // first.
            var orderedOpponents = day % 2 == 0
                ? opponents
                : opponents.Reverse();
            foreach (var x in orderedOpponents.ToArray())
            {
                // Skips dead fighters and anyone no longer marked Fighting, including those downed
                // earlier in this same pass.
                if (x.Item2!.IsDead || x.Item1.Status != "Fighting") continue;
                // A supporter whose supported cultivator has no entry at all in this encounter
                // gives up and leaves.
                if (x.Item1.Role == "Support" && !e.Participants.Any(p => p.CultivatorId == x.Item1.SupportedCultivatorId))
                {
                    StartTreasureReturn(w, e, x.Item1, events, "受援同伴已离场，结束支援");
                    continue;
                }
                var target = present.Where(c => c.Item1.CultivatorId != x.Item1.CultivatorId &&
                    c.Item1.Status == "Fighting" && !c.Item2!.IsDead &&
                    TreasureEncounterOpponents(w, e, x.Item2!, c.Item2)).ToArray();
                if (target.Length == 0) continue;
                // The target is picked at random from the hostile fighters still standing.
                var victim = target[random.Next(target.Length)];
                x.Item1.OpponentId = victim.Item2!.Id; victim.Item1.OpponentId = x.Item2.Id;
                RecordTreasureHostility(w, e, x.Item2, victim.Item2!, events);
                // Damage scales with the strength ratio and is clamped to 6..65 before 0..4 is
                // added. With strength 40 against 10, 72 clamps to 65, giving 65–69. With 5
                // against 30, 3 rises to 6, giving 6–10.
                var damage = Math.Clamp(18 * x.Item2.Strength / Math.Max(1, victim.Item2!.Strength), 6, 65) + random.Next(0, 5);
                victim.Item2.Health -= damage; victim.Item1.DamageTaken += damage;
                TreasureChainEvent(w, e, events, x.Item2, "TreasureAttack",
                    x.Item2.Name + "在灵宝争夺中攻击" + victim.Item2.Name + "，造成" + damage.ToString("0") + "点伤势。",
                    victim.Item2, 0, WorldEventType.Battle);
                if (victim.Item2.Health <= 0)
                {
                    victim.Item2.KilledByCultivatorId = x.Item2.Id;
                    Die(w, victim.Item2, "在灵宝争夺中被" + x.Item2.Name + "杀死", events);
                    // The most recent Death event in the list is taken to be the one Die just
                    // appended. It is then tagged with this treasure, expedition, battle and cell.
                    var death = events.Last(evt => evt.Type == WorldEventType.Death);
                    death.TreasureId = t.Id;
                    death.TreasureExpeditionId = e.Id;
                    death.RelatedCultivatorId = x.Item2.Id;
                    death.BattleId = e.BattleId;
                    death.CellIndex = e.CellIndex;
                    victim.Item1.Status = "Fallen"; victim.Item1.FinishedAtDay = day;
                    victim.Item2.TreasureExpeditionId = null;
                    b.FallenNames.Add(victim.Item2.Name);
                    RecordTreasureKilling(w, e, x.Item2, victim.Item2, events);
                }
                else UpdatePower(victim.Item2);
            }
            // The battle's end stamp moves forward on every fighting day, so it marks the latest
            // exchange.
            b.EndedAtMonth = w.ElapsedMonths + 1; b.EndedAtDay = w.Day;
            // Once eight days have passed since the contest began, only the best claimant keeps
            // fighting. For example, a seeker with strength 50 scores 60 and outranks a non-seeker
            // with 55. Ties go to the lower Id.
            if (day - e.ContestedAtDay >= 8)
            {
                var remaining = present.Where(c => c.Item1.Status == "Fighting" && !c.Item2!.IsDead).ToArray();
                if (remaining.Length > 0)
                {
                    var lead = remaining.OrderByDescending(c => TreasureHolderBasis(t, c.Item2!)).ThenBy(c => c.Item2!.Id).First();
                    foreach (var c in remaining.Where(c => c.Item2!.Id != lead.Item2!.Id))
                        StartTreasureReturn(w, e, c.Item1, events, "放弃此次争夺");
                }
            }
            return;
        }
        // 有玩家到场时，在首位到场后三日内等待其行动，暂不决定归属。
        if (e.Phase == "Gathering" &&
            e.FirstArrivalDay >= 0 && day - e.FirstArrivalDay < 3 &&
            e.Participants.Where(p => p.Status == "Present").Any(p => p.IsPlayer))
            return;
        // Non-player cultivators are preferred as the holder. The draw falls back to all present
        // cultivators only when every one of them is a player.
        var trustPresent = present.Where(x => !x.Item1.IsPlayer).ToArray();
        if (trustPresent.Length == 0) trustPresent = present;
        var holder = trustPresent[random.Next(trustPresent.Length)].Item2!;
        t.HolderId = holder.Id; e.HolderId = holder.Id;
        MoveTreasureWithHolder(w, t, holder);
        var place = w.Provinces.First(p => p.Id == t.ProvinceId).Name;
        var text = "机缘巧合，" + holder.Name + "在" + place + "发现" + t.Name + "，此物自此与其履历相连。";
        holder.Career.Add((w.Year) + "年" + (w.Month) + "月：" + text);
        TreasureChainEvent(w, e, events, holder, "Acquired", text,
            null, 2, WorldEventType.SpiritualTreasure);
        // Seekers are cleared once the treasure has a holder, so no one keeps the 1.2 seeker bonus
        // for it.
        t.SeekerIds.Clear();
        ReturnTreasureEncounter(
            w, e, events, holder.Name + "取得" + t.Name);
    }

    /// <summary>
    /// These statuses end an entry for good. Present, Fighting and travelling entries stay live.
    /// </summary>
    private static bool TreasureParticipantFinished(
        TreasureExpeditionParticipantState p) => p.Status is "Returned" or "Withdrawn" or
        "Fallen" or "Cancelled" or "Stranded";

    /// <summary>A cultivator takes part in an encounter while alive and standing at its site.</summary>
    internal static bool CanTreasureParticipate(WorldState w, TreasureExpeditionState e, FieldArmyState a) =>
        !a.IsDead && a.Health > 0 && AtTreasureEncounter(w, a, e);

    /// <summary>
    /// A participant can still take part while its entry is not finished and its cultivator lives; travellers
    /// count, as they may still arrive.
    /// </summary>
    internal static bool CanTreasureParticipate(WorldState w, TreasureExpeditionParticipantState p, out FieldArmyState? a)
    {
        a = TreasureParticipantFinished(p) ? null : WorldQueryIndex.Army(w, p.CultivatorId);
        return a is not null;
    }

    /// <summary>
    /// A fighter's claim to stay in a long contest: its current strength, a fifth more for a cultivator that set
    /// out to seek this treasure.
    /// </summary>
    internal static double TreasureHolderBasis(SpiritualTreasureState t, FieldArmyState a) =>
        a.Strength * (t.SeekerIds.Contains(a.Id) ? 1.2 : 1.0);

    /// <summary>
    /// A visitor needs health of at least 60 and a treasure cooldown that has passed. It must also
    /// have no march, attack, journey, other treasure, rally or allied-vein duty, and no selection
    /// for an unresolved secret realm.
    /// </summary>
    private static bool TreasureVisitorEligible(WorldState w, FieldArmyState a)
    {
        if (a.Health < 60 || a.TreasureAvailableAtDay > CultivationCalendarDay(w) ||
            a.IsRetreating || a.PlayerDestinationProvinceId is not null ||
            a.AttackCountryId is not null || a.TreasureExpeditionId is not null ||
            a.TreasureTargetId is not null || a.JourneyProvinceId is not null)
            return false;
        if (a.Activity is "集结备战" or "集结待命" or "援盟守脉") return false;
        return !w.SecretRealms.Any(r => !r.Resolved && r.SelectedIds.Contains(a.Id));
    }

    /// <summary>
    /// Gathering or Contested marks an open encounter. If several match, the first in list order is
    /// used.
    /// </summary>
    private static TreasureExpeditionState? OpenTreasureEncounter(
        WorldState w, int treasureId) => w.TreasureExpeditions
        .FirstOrDefault(e => e.TreasureId == treasureId &&
              e.Phase is "Gathering" or "Contested");

    /// <summary>
    /// Standing still within 0.05 map units of the cell centre on both axes counts as being at the
    /// site.
    /// </summary>
    private static bool AtTreasureEncounter(WorldState w, FieldArmyState a, TreasureExpeditionState e) =>
        !a.IsTraveling && a.HasMapPosition &&
        Math.Abs(a.MapX - GeographyEngine.CellCenterX(w, e.CellIndex)) <= 0.05 &&
        Math.Abs(a.MapY - GeographyEngine.CellCenterY(w, e.CellIndex)) <= 0.05;

    /// <summary>
    /// Checks run in order. Sharing a country, or an alliance in either direction, rules out
    /// hostility even when the two sides are at war. War then makes them hostile. Otherwise
    /// hostility needs a relationship affinity of -35 or lower.
    /// </summary>
    private static bool TreasureOpponents(WorldState w, FieldArmyState a, FieldArmyState b)
    {
        if (a.Id == b.Id || (a.CountryId > 0 && a.CountryId == b.CountryId)) return false;
        if (a.CountryId > 0 && b.CountryId > 0 &&
            ((w.GetCountry(a.CountryId)?.AlliedWith.Contains(b.CountryId) ?? false) ||
             (w.GetCountry(b.CountryId)?.AlliedWith.Contains(a.CountryId) ?? false)))
            return false;
        if ((w.GetCountry(a.CountryId)?.AtWarWith.Contains(b.CountryId) ?? false) ||
            (w.GetCountry(b.CountryId)?.AtWarWith.Contains(a.CountryId) ?? false)) return true;
        return TreasureRelationshipAffinity(w, a.Id, b.Id) <= -35;
    }

    private static bool TreasureEncounterOpponents(
        WorldState w, TreasureExpeditionState e, FieldArmyState a, FieldArmyState b)
    {
        // Maps a supporter to the cultivator it supports, searching the living and the deceased.
        // If there is no such link or no record is found, the actor itself is used.
        FieldArmyState Principal(FieldArmyState actor)
        {
            var id = e.Participants.FirstOrDefault(p => p.CultivatorId == actor.Id &&
                p.Role == "Support")?.SupportedCultivatorId;
            return id is null ? actor :
                w.Armies.Concat(w.Deceased).FirstOrDefault(f => f.Id == id.Value) ?? actor;
        }
        // A shared country or alliance between the actual pair blocks hostility, even if their
        // principals would be enemies.
        if (a.Id == b.Id || (a.CountryId > 0 &&
            (a.CountryId == b.CountryId ||
             (w.GetCountry(a.CountryId)?.AlliedWith.Contains(b.CountryId) ?? false))) ||
            (b.CountryId > 0 && (w.GetCountry(b.CountryId)?.AlliedWith.Contains(a.CountryId) ?? false)))
            return false;
        // 支援者另以其受援者（含已故者）的立场判别敌对。
        return TreasureOpponents(w, a, b) || TreasureOpponents(w, Principal(a), Principal(b));
    }

    private static TreasureExpeditionState EnsureTreasureEncounter(
        WorldState w, SpiritualTreasureState t)
    {
        var open = OpenTreasureEncounter(w, t.Id);
        if (open is not null) return open;
        var created = new TreasureExpeditionState
        {
            Id = w.NextTreasureExpeditionId++, TreasureId = t.Id,
            ProvinceId = t.ProvinceId, CellIndex = t.CellIndex,
            MapEditRevision = w.MapEditRevision, StartedAtDay = CultivationCalendarDay(w)
        };
        w.TreasureExpeditions.Add(created);
        // Gathers the ids of inactive encounters that fall outside the 64 highest-numbered ones,
        // and those are then removed. Active encounters are never trimmed.
        var keep = w.TreasureExpeditions.Where(e => !e.IsActive).OrderByDescending(e => e.Id)
            .Skip(64).Select(e => e.Id).ToHashSet();
        w.TreasureExpeditions.RemoveAll(e => keep.Contains(e.Id));
        return created;
    }

    private static void TreasureChainEvent(WorldState w, TreasureExpeditionState e,
        List<WorldEvent> events, FieldArmyState? person, string subtype, string text,
        FieldArmyState? related = null, int importance = 0, WorldEventType type = WorldEventType.SpiritualTreasure)
    {
        // The event is credited to the person's country, or to 0 when there is no person. Its
        // province falls back to the encounter's province.
        AddEvent(w, events, type, person?.CountryId ?? 0, related?.CountryId,
            text, person?.CurrentProvinceId ?? e.ProvinceId, person?.Id, subtype, importance);
        // The event AddEvent just appended is taken as the last item so it can be enriched.
        var ev = events[^1];
        ev.TreasureId = e.TreasureId; ev.TreasureExpeditionId = e.Id;
        ev.RelatedCultivatorId = related?.Id; ev.BattleId = e.BattleId;
        // The event is placed in the person's own cell when they have a map position, otherwise in
        // the encounter's cell. The province is then re-derived from that cell.
        ev.CellIndex = person is not null && person.HasMapPosition ? PersonCell(w, person) : e.CellIndex;
        ev.ProvinceId = w.ProvinceIds[ev.CellIndex!.Value];
        var t = w.SpiritualTreasures.FirstOrDefault(t => t.Id == e.TreasureId);
        if (t is not null)
        {
            t.History.Add($"{w.Year}年{w.Month}月{w.Day}日：{text}");
            // History keeps at most 60 entries; the oldest is dropped first.
            if (t.History.Count > 60) t.History.RemoveAt(0);
        }
    }
}
