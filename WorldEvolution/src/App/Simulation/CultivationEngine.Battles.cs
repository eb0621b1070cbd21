/*
 * Advances every war by one day and turns army clashes into territory changes. ResolveWarsDaily
 * walks the wars in Id order. For each side it picks one enemy province where it has ready armies,
 * then gets or creates the battle record with GetBattle and settles the day with FightDay. On a
 * win the province changes owner, the losing armies retreat through BeginRetreat or are
 * transferred, and CloseBattle posts the report. ResolveEncounters then handles field meetings
 * between warring armies. The shared state is the WorldState lists of wars, battles and armies,
 * plus a day stamp that keeps armies that moved today out of combat.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// 【逻辑】逐日推进各场战争：选择交战地区、结算当日战斗、攻占地区，并判定战争是否结束。
    /// 【作用】把部队交战、伤亡与撤退联动到领土变化，并把已结束的战报保留在固定数量之内。
    /// </summary>
    private static void ResolveWarsDaily(WorldState w, Random random, List<WorldEvent> events, IReadOnlyDictionary<int, CountryDecision>? supplied = null)
    {
        // The stamp folds the elapsed months and the current day into one number. Any army whose
        // LastMovedAtDay equals it moved today, so it cannot attack or take part in encounters.
        var adjacency = StrategyProvinceAdjacency(w); var provinces = WorldQueryIndex.ProvinceLookup(w); var stamp = w.ElapsedMonths * DayStampMonthLength + w.Day;
        // The wars are iterated over an ordered snapshot because EndWar and the border-expansion
        // step can remove wars from w.Wars mid-loop. The fixed Id order also keeps the sequence of
        // random draws repeatable.
        foreach (var war in w.Wars.OrderBy(x => x.Id).ToArray())
        {
            var attacker = w.GetCountry(war.AttackerId); var defender = w.GetCountry(war.DefenderId);
            // A war ends if either country is missing or dead. A non-limited war also ends when no
            // attacker province borders a defender province. EndWar is only called when both
            // country records exist.
            if (attacker?.IsAlive != true || defender?.IsAlive != true || (!IsLimitedWar(war) && !provinces.Values.Any(p => p.CountryId == attacker.Id && adjacency[p.Id].Any(id => provinces[id].CountryId == defender.Id)))) { if (attacker != null && defender != null) EndWar(w, attacker, defender, events, "战线结束"); continue; }
            // A limited war stops, rather than take the goal province, if that province is the
            // defender's only province or holds its capital city.
            if (IsLimitedWar(war) && provinces[war.GoalProvinceId].CountryId == defender.Id && (w.Provinces.Count(p => p.CountryId == defender.Id) <= 1 || provinces[war.GoalProvinceId].CityId == defender.CapitalCityId)) { EndWar(w, attacker, defender, events, war.CultivationGoal == CultivationWarGoal.BorderExpansion ? "边境扩张目标已成为最后的传承山门，停止有限争夺" : "争脉目标已成为最后的传承山门，停止有限争夺"); continue; }
            // Both sides get an attack each day, attacker first, so one war can produce two
            // battles on the same day.
            foreach (var pair in new[] { (attacker, defender), (defender, attacker) })
            {
                var (own, foe) = pair;
                // Only provinces of the foe that hold at least one ready army of this side
                // qualify. Ordering by a bool puts true first, so a province with this side's
                // ongoing battle wins, then the war goal, then the highest SpiritEnergy.
                var province = WorldQueryIndex.CountryProvinces(w, foe.Id).Where(p => LimitedWarAllowsProvince(w, war, own.Id, p) && WorldQueryIndex.ProvinceArmies(w, p.Id).Any(a => WarAttackerAtSite(w, war, a, own.Id, foe.Id, supplied) && !a.IsTraveling && !a.TreasureExpeditionId.HasValue && a.Health >= 35 && !a.IsRetreating && !a.PlayerDestinationProvinceId.HasValue && a.LastMovedAtDay != stamp)).OrderByDescending(p => w.CultivationBattles.Any(b => b.IsActive && b.WarId == war.Id && b.AttackerId == own.Id && b.ProvinceId == p.Id)).ThenByDescending(p => p.Id == war.GoalProvinceId).ThenByDescending(p => p.SpiritEnergy).FirstOrDefault();
                if (province is null) continue;
                // This uses the same filter as the province choice, so the array is never empty
                // here.
                var attackers = WorldQueryIndex.ProvinceArmies(w, province.Id).Where(a => WarAttackerAtSite(w, war, a, own.Id, foe.Id, supplied) && !a.IsTraveling && !a.TreasureExpeditionId.HasValue && a.Health >= 35 && !a.IsRetreating && !a.PlayerDestinationProvinceId.HasValue && a.LastMovedAtDay != stamp).ToArray();
                // Defenders have no health, retreat or moved-today filter, so weakened or
                // retreating foe armies still fight and take damage.
                var defenders = WorldQueryIndex.ProvinceArmies(w, province.Id).Where(a => !a.IsTraveling && !a.TreasureExpeditionId.HasValue && (a.CountryId == foe.Id || IsLimitedAlliedCombatant(w, war, a, foe.Id, own.Id, supplied))).ToArray();
                RecordLimitedAlliedParticipation(w, war, own.Id, attackers, events); RecordLimitedAlliedParticipation(w, war, foe.Id, defenders, events);
                var battle = GetBattle(w, war.Id, province.Id, own.Id, foe.Id, attackers, defenders, events);
                var won = FightDay(w, battle, attackers, defenders, province.GarrisonStrength, random, events);
                // The garrison erodes by 2.5% of total attacker strength each day whether or not
                // the attack wins. For example, attackers of 400 reduce a garrison of 30 to 20,
                // and the value never drops below 0.
                province.GarrisonStrength = Math.Max(0, province.GarrisonStrength - attackers.Sum(a => a.Strength) * 0.025);
                war.LastBattleAtMonth = w.ElapsedMonths + 1;
                if (won)
                {
                    // A captured province starts with loyalty 40.
                    province.CountryId = own.Id; province.Loyalty = 40;
                    province.LastConqueredAtMonth = w.ElapsedMonths + 1;
                    NotifySectProvinceLost(w, foe.Id, province.Id, own.Id);
                    war.ConqueredProvinceIds.Add(province.Id);
                    // HasArmy skips attackers destroyed during the fight. The survivors lose their
                    // travel targets so they stay and hold the province.
                    foreach (var a in attackers.Where(a => WorldQueryIndex.HasArmy(w, a))) { a.AttackCountryId = null; a.JourneyProvinceId = null; a.JourneyPurpose = ""; a.Activity = "占领地区"; }
                    // The SpiritVein hold timer starts only when the original attacker takes the
                    // goal province.
                    if (war.CultivationGoal == CultivationWarGoal.SpiritVein && own.Id == war.AttackerId && province.Id == war.GoalProvinceId) war.GoalHeldSinceDay = CultivationCalendarDay(w);
                    // Cells and totals are recalculated before the defenders are handled and
                    // before foe.IsAlive is read below.
                    SyncCells(w); Recalculate(w);
                    foreach (var a in defenders.Where(a => WorldQueryIndex.HasArmy(w, a)))
                    {
                        // Allied armies withdraw their support instead of retreating as the foe's
                        // own armies.
                        if (a.CountryId != foe.Id) { WithdrawAlliedSupport(w, a); continue; }
                        // Surviving foe armies retreat. If the foe is no longer alive, its armies
                        // are transferred to country 0 instead.
                        if (foe.IsAlive) BeginRetreat(w, a, adjacency);
                        else Transfer(w, a, 0, events);
                    }
                    CloseBattle(w, battle, own.Name + "获胜并夺取" + province.Name, events);
                    AddEvent(w, events, WorldEventType.ProvinceChanged, own.Id, foe.Id, war.CultivationGoal == CultivationWarGoal.SpiritVein ? own.Name + "在有限争脉中夺取" + province.Name + "，围绕这一处灵脉继续争守。" : war.CultivationGoal == CultivationWarGoal.BorderExpansion ? own.Name + "在边境扩张中实际夺取" + province.Name + "，重新核对能否继续推进。" : province.Name + "归入" + own.Name + "，灵脉与疆域随之易主。", province.Id, null, war.CultivationGoal == CultivationWarGoal.BorderExpansion ? "BorderExpansion" : "");
                    if (war.CultivationGoal == CultivationWarGoal.BorderExpansion && own.Id == war.AttackerId)
                    {
                        RecordBorderExpansionCapture(war, province, own.Id);
                        if (province.Id == war.GoalProvinceId) AdvanceBorderExpansionObjective(w, war, attacker, defender, events);
                        // The objective step may end the war. The break then skips the defender's
                        // counterattack in a war that no longer exists.
                        if (!w.Wars.Contains(war)) break;
                    }
                    if (!foe.IsAlive)
                    {
                        InheritSectTechniques(w, own, foe, events);
                        // All remaining foe armies are transferred over a snapshot, since Transfer
                        // changes army ownership while the loop runs.
                        foreach (var army in WorldQueryIndex.CountryArmies(w, foe.Id).ToArray()) { Transfer(w, army, 0, events); }
                        // Every country drops its alliance with the eliminated foe, and EndWar is
                        // called between the foe and each country, including the victor.
                        foreach (var third in w.Countries.ToArray()) { third.AlliedWith.Remove(foe.Id); EndWar(w, foe, third, events, "宗门覆灭"); }
                        AddEvent(w, events, WorldEventType.Extinction, foe.Id, own.Id, foe.Name + "失去最后的地盘而覆灭，幸存修士流落四方。", province.Id, null, "");
                    }
                }
            }
            // Wars removed during today's fighting skip the end checks.
            if (!w.Wars.Contains(war)) continue;
            // These checks form an else-if chain. A non-conquest war ends once its goal province
            // belongs to the attacker and at least one month has passed, and any other war ends
            // after 36 months. Limited wars take only their own end rule here.
            if (IsLimitedWar(war)) ResolveLimitedWarEnd(w, war, attacker, defender, events);
            else if (war.CultivationGoal != CultivationWarGoal.Conquest && provinces[war.GoalProvinceId].CountryId == attacker.Id && w.ElapsedMonths > war.StartedAtMonth) EndWar(w, attacker, defender, events, "争夺目标已易主，保留当前边界");
            else if (w.ElapsedMonths - war.StartedAtMonth >= 36) EndWar(w, attacker, defender, events, "久战损耗，暂息争端");
        }
        // Encounters run after the war fronts, so the battles opened above are already active and
        // block duplicate encounters in the same place.
        ResolveEncounters(w, random, events);
        // Active battles whose war no longer exists are closed, except those tied to a treasure
        // expedition.
        foreach (var battle in w.CultivationBattles.Where(b => b.IsActive).ToArray())
            if (battle.TreasureExpeditionId is null && w.Wars.All(war => war.Id != battle.WarId)) CloseBattle(w, battle, "交战中止", events);
        // Pruning starts above 240 records. It keeps the 200 most recently ended inactive battles
        // and never removes active ones. For example, 10 active and 240 inactive records lose the
        // 40 oldest inactive, leaving 210.
        if (w.CultivationBattles.Count > 240) { var expired = w.CultivationBattles.Where(b => !b.IsActive).OrderByDescending(b => b.EndedAtMonth).ThenByDescending(b => b.EndedAtDay).Skip(200).ToHashSet(); w.CultivationBattles.RemoveAll(expired.Contains); }
    }
    /// <summary>
    /// 【逻辑】在每个地区中让交战双方相遇的部队进行遭遇战；胜方击退守方，落败且战斗结束时进攻方撤退。
    /// </summary>
    private static void ResolveEncounters(WorldState w, Random random, List<WorldEvent> events)
    {
        foreach (var province in w.Provinces)
        {
            // Only ready armies are counted here, using the same readiness rules as war attackers.
            var stamp = w.ElapsedMonths * DayStampMonthLength + w.Day; var armies = WorldQueryIndex.ProvinceArmies(w, province.Id).Where(a => !a.IsTraveling && !a.PlayerDestinationProvinceId.HasValue && !a.TreasureExpeditionId.HasValue && a.Health >= 35 && !a.IsRetreating && a.LastMovedAtDay != stamp).ToArray();
            var countries = armies.Select(a => a.CountryId).Distinct().Order().ToArray();
            // The country ids are sorted and distinct, and first < second, so each pair is checked
            // once. It also requires first to list second in AtWarWith.
            foreach (var first in countries) foreach (var second in countries.Where(second => first < second && w.GetCountry(first)?.AtWarWith.Contains(second) == true))
            {
                // The war may be declared in either direction. An active battle between the two in
                // this province, in either orientation, is already handled by the war front, so
                // the pair is skipped.
                var war = w.Wars.FirstOrDefault(war => (war.AttackerId == first && war.DefenderId == second) || (war.AttackerId == second && war.DefenderId == first)); if (war is null || w.CultivationBattles.Any(b => b.IsActive && b.WarId == war.Id && b.ProvinceId == province.Id && ((b.AttackerId == first && b.DefenderId == second) || (b.AttackerId == second && b.DefenderId == first)))) continue;
                // The lower country id fights as the attacker regardless of who declared the war,
                // and no garrison is counted.
                var a = armies.Where(a => a.CountryId == first).ToArray(); var d = armies.Where(a => a.CountryId == second).ToArray(); var battle = GetBattle(w, war.Id, province.Id, first, second, a, d, events);
                // If first wins, second's armies retreat and the battle closes. If FightDay closed
                // the battle because first had no usable armies, first's armies retreat. Otherwise
                // the battle stays active.
                if (FightDay(w, battle, a, d, 0, random, events))
                {
                    foreach (var loser in d.Where(x => WorldQueryIndex.HasArmy(w, x))) BeginRetreat(w, loser, StrategyProvinceAdjacency(w));
                    CloseBattle(w, battle, w.GetCountry(first)!.Name + "在" + province.Name + "遭遇战获胜", events);
                }
                else if (!battle.IsActive) foreach (var retreating in a.Where(x => WorldQueryIndex.HasArmy(w, x))) BeginRetreat(w, retreating, StrategyProvinceAdjacency(w));
            }
        }
    }
    /// <summary>
    /// 【逻辑】取得同一战争、地区与双方之间正在进行的战斗，不存在时新建并记录开战事件；同时登记参战部队。
    /// </summary>
    private static CultivationBattleState GetBattle(WorldState w, int warId, int provinceId, int first, int second, FieldArmyState[] attackers, FieldArmyState[] defenders, List<WorldEvent> events)
    {
        // The match depends on orientation, so a battle with the two sides swapped counts as a
        // separate battle.
        var battle = w.CultivationBattles.FirstOrDefault(b => b.IsActive && b.WarId == warId && b.ProvinceId == provinceId && b.AttackerId == first && b.DefenderId == second);
        // A new battle gets an Id one above the current maximum, or 1 when the list is empty. Its
        // start stamps use the same ElapsedMonths + 1 month convention as the end stamps.
        if (battle is null) { battle = new CultivationBattleState { Id = w.CultivationBattles.Count == 0 ? 1 : w.CultivationBattles.Max(b => b.Id) + 1, WarId = warId, ProvinceId = provinceId, AttackerId = first, DefenderId = second, StartedAtMonth = w.ElapsedMonths + 1, StartedAtDay = w.Day }; w.CultivationBattles.Add(battle); AddEvent(w, events, WorldEventType.Battle, first, second, w.GetCountry(first)?.Name + "与" + w.GetCountry(second)?.Name + "在" + w.Provinces.First(p => p.Id == provinceId).Name + "交战。", provinceId, null, "BattleStarted"); }
        // Participants accumulate across days without duplicates.
        foreach (var id in attackers.Concat(defenders).Select(a => a.Id)) if (!battle.ParticipantIds.Contains(id)) battle.ParticipantIds.Add(id);
        return battle;
    }
    /// <summary>
    /// 【逻辑】结算一天的交战伤亡并记录陨落者；进攻方无可用部队时战斗失利，否则判断进攻方是否取得足够优势而获胜。
    /// </summary>
    private static bool FightDay(WorldState w, CultivationBattleState battle, FieldArmyState[] attackers, FieldArmyState[] defenders, double garrison, Random random, List<WorldEvent> events)
    {
        // Defense counts defender strength at 1.1 times plus the garrison.
        var a = attackers.Sum(x => x.Strength); var d = garrison + defenders.Sum(x => x.Strength) * 1.1;
        // Each side's damage scales with the other side's strength ratio, clamped to 2 through
        // 115. For example, attack 200 against defense 100 gives attackers 3 damage and defenders
        // 16.
        var attackerDamage = Math.Clamp(6.0 * d / Math.Max(1, a), 2, 115); var defenderDamage = Math.Clamp(8.0 * a / Math.Max(1, d), 2, 115);
        // Armies already removed from w.Armies are skipped. Random.Next has an exclusive upper
        // bound, so attackers take 1 to 8 extra damage and defenders take 1 to 10.
        foreach (var x in attackers.Where(w.Armies.Contains)) { Damage(w, x, attackerDamage + random.Next(1, 9), events); if (x.IsDead) battle.FallenNames.Add(x.Name); }
        foreach (var x in defenders.Where(w.Armies.Contains)) { Damage(w, x, defenderDamage + random.Next(1, 11), events); if (x.IsDead) battle.FallenNames.Add(x.Name); }
        // The end stamp moves forward every fought day, so it marks the last day of combat.
        battle.EndedAtMonth = w.ElapsedMonths + 1; battle.EndedAtDay = w.Day;
        // Both totals are recomputed after damage, and only attackers at 35 health or more count.
        var usable = attackers.Where(w.Armies.Contains).Where(a => a.Health >= 35).ToArray(); var activeAttack = usable.Sum(x => x.Strength); var activeDefense = defenders.Where(w.Armies.Contains).Sum(x => x.Strength) * 1.1 + garrison;
        // With no usable attacker the battle closes as a failed attack and returns false.
        // Otherwise the attack must exceed defense times 3 on its first day and times 1.35 later;
        // against 100 defense that means more than 300, then more than 135.
        if (usable.Length is 0) { CloseBattle(w, battle, w.GetCountry(battle.AttackerId)?.Name + "进攻失利", events); return false; }
        // 开战当日需要更悬殊的优势才能立即取胜，此后只需较小的优势。
        return activeAttack > Math.Max(1, activeDefense) * (battle.StartedAtDay == w.Day && battle.StartedAtMonth == w.ElapsedMonths + 1 ? 3 : 1.35);
    }
    /// <summary>
    /// 【逻辑】结束仍在进行的战斗，写入结果与结束日期，并发布包含陨落修士的战报。
    /// </summary>
    private static void CloseBattle(WorldState w, CultivationBattleState battle, string outcome, List<WorldEvent> events)
    {
        // A battle that is already closed is left untouched, so repeated calls never overwrite its
        // outcome or post a second report.
        if (!battle.IsActive) return; battle.IsActive = false; battle.Outcome = outcome; battle.EndedAtMonth = w.ElapsedMonths + 1; battle.EndedAtDay = w.Day;
        // At most four fallen names are listed. When there are more, the total is appended, so six
        // fallen show four names and a count of 6.
        var names = battle.FallenNames.ToArray(); var fallen = names.Length == 0 ? "无修士陨落" : "陨落：" + string.Join("、", names.Take(4)) + (names.Length > 4 ? $"等{names.Length}人" : "");
        AddEvent(w, events, WorldEventType.Battle, battle.AttackerId, battle.DefenderId, $"{w.Provinces.First(p => p.Id == battle.ProvinceId).Name}战报：{outcome}；{fallen}。", battle.ProvinceId, null, "BattleResult");
    }
    /// <summary>
    /// 【逻辑】清除部队的进攻与行军目标，令其撤往最近的安全地区；无处可退时标记为无路可退。
    /// </summary>
    private static void BeginRetreat(WorldState w, FieldArmyState a, Dictionary<int, HashSet<int>> adjacency) { a.AttackCountryId = null; a.JourneyProvinceId = null; a.JourneyPurpose = ""; a.IsRetreating = true; a.RetreatProvinceId = NearestSafeProvince(w, a, adjacency); a.TargetProvinceId = a.RetreatProvinceId; a.Activity = a.RetreatProvinceId.HasValue ? "战败撤退" : "无路可退"; }
}
