/*
 * Chooses and refreshes each living sect's national policy. RefreshSectStrategies walks sects in
 * id order and uses a snapshot stored by ObserveStrategy (ready power, threat, leader, territory
 * count, war list) to decide whether a sect is due for reassessment. If it is,
 * EvaluateSectStrategy either handles an ongoing war or scores peaceful, diplomatic and war
 * options and returns the best one, keeping the current action when the gap is small. The
 * expedition helpers supply a per-world route cache, a cost and army eligibility for war planning.
 */
using System.Linq;
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// Uses the active query index's neighbor map when one exists, otherwise StrategyMap. A sect
    /// with no entry gets an empty array. Results are sorted by id so that later scoring and
    /// tie-breaks are deterministic.
    /// </summary>
    private static CountryState[] StrategyNeighbors(WorldState w, CountryState c)
    {
        var neighbors = WorldQueryIndex.Active(w)?.CountryNeighbors ?? StrategyMap(w).Neighbors;
        var ids = neighbors.GetValueOrDefault(c.Id) ?? [];
        return w.LivingCountries.Where(x => ids.Contains(x.Id)).OrderBy(x => x.Id).ToArray();
    }
    /// <summary>
    /// Threat is the largest ready power among neighbors that are not allied and are either at war
    /// with the sect or have relation below 10. Alliance wins even over an active war. With no such
    /// neighbor the threat is 0.
    /// </summary>
    private static double StrategyThreat(WorldState w, CountryState c) => StrategyNeighbors(w, c)
        .Where(n => !c.AlliedWith.Contains(n.Id) && (c.AtWarWith.Contains(n.Id) || c.Relations.GetValueOrDefault(n.Id) < 10))
        .Select(n => StrategyReadyPower(w, n.Id)).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Stores the baseline that RefreshSectStrategies compares against. It runs after ApplyPolicy,
    /// so whatever that call changed is already in the snapshot.
    /// </summary>
    private static void ObserveStrategy(WorldState w, CountryState c)
    {
        var s = c.CultivationStrategy ??= new CultivationStrategyState(); s.LastAssessmentDay = StrategyDay(w);
        s.AssessedReadyPower = StrategyReadyPower(w, c.Id); s.AssessedThreatPower = StrategyThreat(w, c);
        s.AssessedLeaderId = WorldQueryIndex.CountryArmies(w, c.Id).FirstOrDefault(a => a.Office == "宗主")?.Id ?? 0;
        s.AssessedTerritoryCount = WorldQueryIndex.CountryProvinces(w, c.Id).Count();
        // The war ids are sorted before joining, so the comparison string does not depend on set
        // order.
        s.AssessedWarIds = string.Join(",", c.AtWarWith.Order()); s.NeedsAssessment = false;
    }
    /// <summary>
    /// The threshold is 30% of the previous value, but never below 75. Previous 100 needs a move of
    /// more than 75; previous 500 needs more than 150.
    /// </summary>
    private static bool LargePowerChange(double previous, double current) => Math.Abs(current - previous) > Math.Max(75, previous * .30);
    private static void RefreshSectStrategies(WorldState w, IReadOnlyDictionary<int, CountryDecision>? supplied, List<WorldEvent> events)
    {
        // Loops over an id-ordered copy, so changes to the living list during the loop do not
        // disturb enumeration.
        foreach (var c in w.LivingCountries.OrderBy(c => c.Id).ToArray())
        {
            var day = StrategyDay(w); var state = c.CultivationStrategy;
            // && binds tighter than ||. A sect is skipped if the caller supplied its decision, or
            // if a player policy is still in force past today.
            if (supplied is not null && supplied.ContainsKey(c.Id) || state?.PlayerPolicyUntilDay > day) continue;
            var power = StrategyReadyPower(w, c.Id); var threat = StrategyThreat(w, c);
            bool changed = state is not null && (LargePowerChange(state.AssessedReadyPower, power) || LargePowerChange(state.AssessedThreatPower, threat));
            // Any difference from the stored snapshot, a missing snapshot, or an explicit
            // NeedsAssessment forces reassessment.
            bool membership = state is null || state.NeedsAssessment || changed
                || state.AssessedLeaderId != (WorldQueryIndex.CountryArmies(w, c.Id).FirstOrDefault(a => a.Office == "宗主")?.Id ?? 0)
                || state.AssessedTerritoryCount != WorldQueryIndex.CountryProvinces(w, c.Id).Count()
                || state.AssessedWarIds != string.Join(",", c.AtWarWith.Order());
            // A war preparation is urgent when its target is missing, dead, now allied or no
            // longer a neighbor.
            bool urgent = membership || (c.CurrentPolicy.Action == NationalAction.PrepareForWar && (c.CurrentPolicy.TargetCountryId is not int urgentTarget
                || w.GetCountry(urgentTarget)?.IsAlive != true || c.AlliedWith.Contains(urgentTarget)
                || !StrategyNeighbors(w, c).Any(n => n.Id == urgentTarget)));
            // Otherwise a cooldown applies: 2 days while preparing for war, 7 otherwise. Last
            // assessed on day 10, now day 14, not preparing: 4 < 7, so the sect is skipped.
            if (!membership && !urgent && state is not null && day - state.LastAssessmentDay < (c.CurrentPolicy.Action == NationalAction.PrepareForWar ? 2 : 7)) continue;
            if (state?.LastAssessmentDay == day && !membership && !urgent) continue;
            var decision = EvaluateSectStrategy(w, c);
            // The power-change note is added only when the new decision differs from the current
            // policy's action or target.
            if (changed && (decision.Action != c.CurrentPolicy.Action || decision.TargetCountryId != c.CurrentPolicy.TargetCountryId))
                decision.Reason = "敌我可调动力量发生显著变化，" + decision.Reason;
            ApplyPolicy(w, c, decision, events); ObserveStrategy(w, c);
        }
    }
    /// <summary>
    /// Whether the sect's own province borders land of the other sect, so that the sect can march to it from there.
    /// </summary>
    internal static bool OtherExpeditionApproach(WorldState w, int provinceId, int otherId, int ownId)
    {
        // The lookup and adjacency are indexed by province id. The result is true only if the
        // province is ownId's and at least one adjacent province is otherId's.
        var provinces = WorldQueryIndex.ProvinceLookup(w);
        return provinces[provinceId].CountryId == ownId &&
            StrategyProvinceAdjacency(w)[provinceId].Any(id => provinces[id].CountryId == otherId);
    }
    /// <summary>
    /// War options lose score for high ground on the front: the target's provinces bordering the sect cost their
    /// capital cell's elevation above 65 over 60 (the climb factor of ExpeditionRouteCost), averaged, times 8 and
    /// at most 12. Other options score 0.
    /// </summary>
    internal static double TerrainTradeoffScore(WorldState w, CountryState c, CountryDecision d)
    {
        if (d.Action is not (NationalAction.PrepareForWar or NationalAction.DeclareWar) || d.TargetCountryId is not int foeId) return 0;
        var provinces = WorldQueryIndex.ProvinceLookup(w);
        var adjacency = StrategyProvinceAdjacency(w);
        var front = WorldQueryIndex.CountryProvinces(w, foeId)
            .Where(p => adjacency[p.Id].Any(id => provinces[id].CountryId == c.Id)).ToArray();
        // Example: front capitals at elevation 125 and 65 give 1 and 0, averaging 0.5; times 8
        // gives a score of -4. The -12 floor is reached at an average excess of 1.5.
        return front.Length == 0 ? 0 : -Math.Min(12, front.Average(p => Math.Max(0, w.Elevation[p.CapitalCell] - 65) / 60d) * 8);
    }
    /// <summary>
    /// A sect at war leaves early through the war branch. Low stability or a low treasury returns a
    /// fixed action. Otherwise options are scored, adjusted for terrain, ranked, and damped against
    /// frequent plan changes.
    /// </summary>
    internal static CountryDecision EvaluateSectStrategy(WorldState w, CountryState c)
    {
        int day = StrategyDay(w); var ownPower = StrategyReadyPower(w, c.Id); var neighbors = StrategyNeighbors(w, c);
        var state = c.CultivationStrategy;
        bool expansionist = c.SectDisposition == SectDisposition.Expansionist;
        bool diplomatic = c.SectDisposition == SectDisposition.Diplomatic;
        bool defensive = c.SectDisposition == SectDisposition.Defensive;
        bool scholarly = c.SectDisposition == SectDisposition.Scholarly;
        bool demonic = c.SectPath == SectPath.Demonic;
        double threat = StrategyThreat(w, c);
        if (c.AtWarWith.Count > 0)
        {
            // Dead or missing rivals are dropped. The rest are sorted strongest first, so
            // rivals[0] is the main foe used as the peace target.
            var rivals = c.AtWarWith.Select(w.GetCountry).Cast<CountryState>().Where(x => x?.IsAlive == true)
                .OrderByDescending(x => StrategyReadyPower(w, x.Id)).ToArray();
            if (rivals.Length == 0) return Decision(NationalAction.Hold, "战线已经结束，休整门人。");
            // Only the first war in w.Wars involving this sect is examined; when one exists, the
            // limited-war branch decides.
            var limited = w.Wars.FirstOrDefault(x => c.Id == x.AttackerId || c.Id == x.DefenderId);
            if (limited is not null)
            {
                var rivalId = limited.AttackerId == c.Id ? limited.DefenderId : limited.AttackerId;
                var goal = w.Provinces.First(p => p.Id == limited.GoalProvinceId);
                string objective = limited.CultivationGoal == CultivationWarGoal.BorderExpansion ? "边境扩张" : "争脉";
                // The attacker retreats if it has not taken the goal province and LimitedWarLosses
                // holds. Either side retreats if stability is under 40 or the treasury is
                // negative.
                if (c.Stability < 40 || c.Treasury < 0 || (limited.AttackerId == c.Id && goal.CountryId != c.Id && LimitedWarLosses(w, limited, c.Id)))
                    return Decision(NationalAction.SeekPeace, objective + goal.Name + "已难承担伤亡与供养，撤回休整。", rivalId, limited.CultivationGoal);
                return Decision(NationalAction.Hold, (limited.CultivationGoal == CultivationWarGoal.SpiritVein ? "有限争脉" : "边境扩张") + "围绕" + goal.Name + "，维持这处战线并留力守住传承。", rivalId, limited.CultivationGoal);
            }
            double rivalReady = rivals.Sum(x => StrategyReadyPower(w, x.Id));
            // Collapse means ready power fell below 70% of the snapshot, or a battle defended by
            // this sect started within the last day. The day stamp is
            // (month-1)*DayStampMonthLength+day.
            bool ownCollapse = state is not null && ownPower < state.AssessedReadyPower * .7 || w.CultivationBattles.Any(b => b.DefenderId == c.Id && (b.StartedAtMonth - 1) * DayStampMonthLength + b.StartedAtDay >= StrategyDay(w) - 1);
            // Example: own power 60 against rivals totaling 100 is below 65, so a collapsing sect
            // seeks peace.
            if (c.Stability < 40 || c.Treasury < 0 || (ownCollapse && ownPower < rivalReady * .65))
                return Decision(NationalAction.SeekPeace, ownPower < rivalReady * .65 ? "主力已不足以支撑战线，止战保全传承。" : "宗门已难以承担战争损耗，止战休整。", rivals[0].Id);
            return Decision(NationalAction.Hold, ownPower < rivalReady * .65 ? "敌宗主力占优，集中门人守住战线，争取援助。" : "维持现有战线，集中可调动修士，避免再开战端。");
        }
        if (c.Stability < 55) return Decision(NationalAction.ReformGovernment, "凝聚不足，先整顿宗门。");
        if (c.Treasury < 150) return Decision(NationalAction.DevelopEconomy, "灵石不足以支撑出征，先经营灵脉。");
        // Baseline scores. Economy is 22 plus 1 per 20 treasury below 500 (treasury 300 gives 32).
        // Military is 34 for scholarly sects, else 27. Reform is 18 plus 1.4 per stability point
        // below 75, plus 6 if defensive (stability 60 gives 39).
        var options = new List<StrategyOption>
        {
                new(Decision(NationalAction.DevelopEconomy, "积蓄灵石，维持传承与修士供养。"), 22 + Math.Max(0, 500 - c.Treasury) / 20),
                new(Decision(NationalAction.BuildMilitary, scholarly ? "保障门人潜修，积累下一次突破的实力。" : "培养门人，补充可调动修士。"), scholarly ? 34 : 27),
                new(Decision(NationalAction.ReformGovernment, "稳固宗门与后方灵脉。"), 18 + Math.Max(0, 75 - c.Stability) * 1.4 + (defensive ? 6 : 0))
            };
        foreach (var other in neighbors.Where(n => !c.AtWarWith.Contains(n.Id)))
        {
            int relation = c.Relations.GetValueOrDefault(other.Id);
            // Pressure is threat over own power, with both floored at 90 in the divisor. It does
            // not depend on the neighbor being scored.
            double pressure = threat / Math.Max(90, ownPower);
            // Example: own power 720 against 90 gives log2(8) = 3. The value is clamped to 0..4.
            double ratio = Math.Clamp(Math.Log2(Math.Max(1, ownPower / Math.Max(90, StrategyReadyPower(w, other.Id)))), 0, 4);
            var action = relation >= 25 && CanFormSectAlliance(w, c, other) ? NationalAction.OfferAlliance : NationalAction.DiplomaticOutreach;
            string reason = pressure > 1.2 ? "邻境强宗带来压力，联络" + other.Name + "争取互保。"
                : diplomatic ? "以现有实力巩固交往，争取与" + other.Name + "互为支援。"
                : "改善与" + other.Name + "的关系，减少边境冲突。";
            // Example: a non-diplomatic sect with pressure 1.5 (+9), ratio 3 (+3) and relation 20
            // (+8) scores 19+9+3+8 = 39.
            double score = 19 + (diplomatic ? 25 : 0) + Math.Min(26, Math.Max(0, pressure - 1) * 18) + ratio * (diplomatic ? 4 : 1)
                + (relation >= 20 ? 8 : 0) - (relation < -25 ? 20 : 0);
            options.Add(new(Decision(action, reason, other.Id), score));
        }
        foreach (var rival in neighbors.Where(n => c.Relations.GetValueOrDefault(n.Id) < CountryStrategy.HostileRelationThreshold))
        {
            // A rival under a peace term that ends after today is not considered.
            if (state?.PeaceUntilDays.GetValueOrDefault(rival.Id) > day) continue;
            // The ally chosen is the lowest-id ally already at war with this rival that some
            // province of this sect borders.
            var boundRuler = w.LivingCountries.Where(a => a.AlliedWith.Contains(c.Id) && a.AtWarWith.Contains(rival.Id)
                && w.Provinces.Any(p => p.CountryId == c.Id && OtherExpeditionApproach(w, p.Id, a.Id, c.Id))).OrderBy(a => a.Id).FirstOrDefault();
            bool ally = boundRuler is not null;
            bool wary = c.SectPath.GetValueOrDefault() == SectPath.Immortal && rival.SectPath == SectPath.Demonic;
            int relation = c.Relations.GetValueOrDefault(rival.Id) - (wary ? 15 : 0);
            // Without an ally to support, the relation after the wary penalty must be below 10.
            if (!ally && relation >= 10) continue;
            foreach (CultivationWarGoal goal in new[] { CultivationWarGoal.SpiritVein, CultivationWarGoal.BorderExpansion, CultivationWarGoal.Conquest })
            {
                // While preparing against this rival, only the goal already being prepared is
                // scored.
                if (state?.PreparedTargetId == rival.Id && state.PreparationWarGoal is { } priorGoal && goal != priorGoal) continue;
                // Conquest needs an expansionist or demonic sect, relation at or below -25, a
                // rival holding provinces, and a sect at least 12 months old.
                if (goal == CultivationWarGoal.Conquest && ((!(expansionist || demonic) || relation > -25) || !w.Provinces.Any(p => p.CountryId == rival.Id)
                    || w.ElapsedMonths - c.FoundedAtMonth < 12)) continue;
                // Border expansion is never offered as support for an ally.
                if (goal == CultivationWarGoal.BorderExpansion && (ally || !CanConsiderBorderExpansion(w, c, rival))) continue;
                if (!HasPotentialExpeditionPower(w, c, rival.Id, goal)) continue;
                var plan = PlanExpedition(w, c.Id, rival.Id, goal);
                // The plan must reach the rival, name a goal province, and the treasury must cover
                // ExpeditionCost.
                if (!plan.CanReach || plan.GoalProvinceId is null || c.Treasury < ExpeditionCost(plan)) continue;
                var goalProvince = w.Provinces.First(p => p.Id == plan.GoalProvinceId);
                // For conquest, 35% of the ready power of every ally of the rival counts as extra
                // enemy power.
                double allianceEffect = goal == CultivationWarGoal.Conquest ? w.LivingCountries.Where(a => a.AlliedWith.Contains(rival.Id)).Sum(x => StrategyReadyPower(w, x.Id)) * .35 : 0;
                double net = plan.Power / Math.Max(90, plan.EnemyPower + allianceEffect);
                double prudentNet = goal switch { CultivationWarGoal.BorderExpansion => BorderExpansionAdvantage, CultivationWarGoal.Conquest => 2.5, _ => 1.25 };
                // Required advantage: 2.5 for conquest, 1.25 for spirit vein,
                // BorderExpansionAdvantage for border expansion.
                if (net < prudentNet) continue;
                double score = 16 + (expansionist ? 24 : 0) - (diplomatic ? 28 : 0) - (defensive ? 10 : 0)
                    - (scholarly ? 16 : 0) + Math.Clamp(Math.Log2(net), 0, 4) * 10 + goalProvince.SpiritEnergy * .14
                    - Math.Min(20, plan.TravelDays * .45)
                    + (ally ? 0 : (demonic ? 18 : 0) + (wary ? 14 : 0));
                if (goal == CultivationWarGoal.Conquest) score -= 12 + Math.Min(18, w.Provinces.Count(p => p.CountryId == rival.Id));
                if (goal == CultivationWarGoal.BorderExpansion) score += 10;
                if (ally) score += diplomatic ? 55 : defensive ? 30 : 15;
                // War is declared only after at least 3 days of preparation against this rival and
                // with at least 60% of the plan's power idle at the rally province.
                int preparationDays = state?.PreparedTargetId == rival.Id ? day - state.PreparationStartedDay : 0;
                var rallied = plan.Members.Where(a => !a.IsTraveling && a.CurrentProvinceId == plan.RallyProvinceId).Sum(a => a.Strength);
                bool committed = preparationDays >= 3 && rallied >= plan.Power * .6;
                var action = committed ? NationalAction.DeclareWar : NationalAction.PrepareForWar;
                string reason = goal switch
                {
                    CultivationWarGoal.BorderExpansion => $"以{goalProvince.Name}为起点进行边境扩张，依当地驻防与及时援军核对优势；每夺一处重新评估，至多争取3处相连边境，保留对方山门。",
                    CultivationWarGoal.SpiritVein => $"有限争脉以{goalProvince.Name}为目标，主力可压过当地驻防与{plan.ResponseWindowDays}日内可赶到的援军；占领后守住{SpiritVeinHoldDays}日再议停战。",
                    _ => "敌我全宗实力明显占优，准备全面征伐" + rival.Name + "；保留后方兵力并承担长战损耗。"
                };
                if (ally) reason = boundRuler!.Name + "正遭" + rival.Name + "进攻，支援可信盟友。" + reason;
                if (committed) reason = "主力已抵达边境，灵石储备充足。" + reason;
                if (!ally && demonic) reason = "魔道倾向主动征伐，" + reason;
                else if (!ally && wary) reason = "警惕魔道扩张，" + reason;
                options.Add(new(Decision(action, reason, rival.Id, goal), score));
            }
        }
        bool recompute = state is null || state.NeedsAssessment || LargePowerChange(state.AssessedReadyPower, ownPower)
            || LargePowerChange(state.AssessedThreatPower, threat);
        // Terrain is applied to every option. Ties go to the lower target id, with no target
        // counting as 0.
        var ranked = options.Select(o => o with { Score = o.Score + TerrainTradeoffScore(w, c, o.Decision) })
            .OrderByDescending(o => o.Score).ThenBy(o => o.Decision.TargetCountryId ?? 0).ToArray();
        var best = ranked[0]; var preferred = ranked.FirstOrDefault(o => o.Decision.Action == c.CurrentPolicy.Action);
        // Hysteresis: without a large change, within 7 days of the last plan change, an option
        // matching the current action is kept if the best beats it by less than 15.
        if (!recompute && state is not null && day - state.LastPlanChangeDay < 7 && preferred != default && best.Score - preferred.Score < 15)
            return preferred.Decision;
        return best.Decision;
    }
    /// <summary>
    /// Example: a 10-day route costs 140 plus the members' summed monthly upkeep.
    /// </summary>
    private static double ExpeditionCost(CultivationExpeditionPlan plan) => 120 + plan.TravelDays * 2 + plan.Members.Sum(a => CultivationRealmCatalog.MonthlyUpkeep(a.Realm));
    private static ExpeditionRoutes ExpeditionRoutesFor(WorldState w)
    {
        // The signature covers map geometry, each province's owner and capital, and every war
        // pair. A change in any of them clears the world's cached reachability and routes.
        var hash = new HashCode(); hash.Add(w.MapEditRevision); hash.Add(w.CoastlineVersion); hash.Add(w.Width); hash.Add(w.Height); hash.Add(w.Cells); hash.Add(w.ProvinceIds); hash.Add(w.MapGeometryVersion);
        foreach (var p in w.Provinces) { hash.Add(p.Id); hash.Add(p.CountryId); hash.Add(p.CapitalCell); }
        foreach (var c in w.Countries) foreach (var other in c.AtWarWith.Order()) { hash.Add(c.Id); hash.Add(other); }
        int signature = hash.ToHashCode();
        var cache = ExpeditionRouteCaches.GetOrCreateValue(w);
        if (cache.Signature != signature) { cache.Signature = signature; cache.Reachable.Clear(); cache.Routes.Clear(); }
        return cache;
    }
    /// <summary>
    /// An army qualifies if it is this sect's, alive, not player-directed, not on a treasure
    /// expedition, not attacking another country, not retreating, and has health 60 or more with
    /// enough loyalty or the listed trait.
    /// </summary>
    private static bool ExpeditionEligible(FieldArmyState a, int ownId, int foeId) => a.CountryId == ownId && !a.IsDead &&
        a.PlayerDestinationProvinceId is null && a.TreasureExpeditionId is null && (a.AttackCountryId is null || a.AttackCountryId == foeId)
        && !a.IsRetreating && a.Health >= 60 && (a.Loyalty >= 20 || a.Trait == "重义");
}
