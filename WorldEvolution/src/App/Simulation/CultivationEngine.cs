/*
 * Runs the cultivation variant of the world simulation: it builds a new cultivation world with
 * seeded sects, spirit-vein provinces and opening cultivators, creates individual cultivators, and
 * runs limited border-expansion wars. In such a war the attacker may take at most three defender
 * provinces. Each taken province must stay linked through attacker-held land to provinces it owned
 * at the war's start. Supply is recomputed by a breadth-first search whenever movement is checked,
 * occupations are withdrawn or the war settles. ResolveBorderExpansionEnd decides whether the war
 * advances to the next objective or ends, and it keeps the start day and current goal on the war
 * state.
 */
using System.Text.Json;
using WorldEvolution.Shared;
namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    const int AutomaticCultivatorLimit = 600;
    /// <summary>
    /// Slash-separated list of the valid species ids.
    /// </summary>
    public const string SpeciesIdList = "human/fox/tiger/serpent/dragon/zheng/gudiao/zhuyan/feiyi/zhuhuai/dangkang/boshi/fei";
    const int AutomaticPoliticsSectLimit = 120;
    const int PoliticsSplitCooldownMonths = 24;
    const int PoliticsFactionMemberLimit = 8;
    internal const int SpiritVeinHoldDays = 12;
    internal const int SpiritVeinCaptureAllowanceDays = 4;
    /// <summary>
    /// 12 * 8 = 96 days.
    /// </summary>
    const int SpiritVeinCampaignLimitDays = SpiritVeinHoldDays * 8;
    const int MaximumWarTravelFields = 32;
    // Day stamps are ElapsedMonths * DayStampMonthLength + Day; no month has that many days, so
    // each day gets its own stamp.
    const int DayStampMonthLength = 32;
    const int MonthsPerYear = 12;
    const int MaximumWarTravelQueries = 32768;
    internal const int BorderExpansionProvinceLimit = 3;
    internal const int BorderExpansionCampaignLimitDays = 160;
    internal const int BorderExpansionTruceDays = 128;
    const int BorderExpansionCooldownMonths = 6;
    const int BorderExpansionNewSectProtectionMonths = 24;
    const double BorderExpansionAdvantage = 1.50;
    /// <summary>
    /// Only splinter sects, those with a parent country, are protected, and only for their first 24
    /// months counted inclusively. A sect founded at month 10 is protected while ElapsedMonths is
    /// 32 (33 - 10 = 23) and exposed from 33 on.
    /// </summary>
    static bool BorderExpansionNewSectProtected(WorldState w, CountryState c)
        => c.ParentCountryId is not null && w.ElapsedMonths + 1 - c.FoundedAtMonth < BorderExpansionNewSectProtectionMonths;
    static bool CanConsiderBorderExpansion(WorldState w, CountryState own, CountryState foe)
    {
        // Because && binds tighter than ||, the sect must be Expansionist or Demonic; both sides
        // must be past new-sect protection; and six months must have passed since the last
        // expansion. The -1000 default lets a sect that never expanded pass.
        if (own.SectDisposition != SectDisposition.Expansionist && own.SectPath != SectPath.Demonic || BorderExpansionNewSectProtected(w, own) || BorderExpansionNewSectProtected(w, foe) || w.ElapsedMonths - (own.CultivationStrategy?.LastBorderExpansionAtMonth ?? -1000) < BorderExpansionCooldownMonths) return false;
        var provinces = WorldQueryIndex.ProvinceLookup(w);
        var adjacency = StrategyProvinceAdjacency(w);
        // The foe's capital province can never be a border objective.
        var available = w.Provinces.Where(p => p.CountryId == foe.Id && p.CityId != foe.CapitalCityId).Select(p => p.Id).ToHashSet();
        // A candidate must touch one of the attacker's provinces and also border another
        // non-capital foe province.
        return available.Any(id => adjacency[id].Any(n => provinces[n].CountryId == own.Id) && adjacency[id].Any(available.Contains));
    }
    static bool BorderExpansionAllowsProvince(WorldState w, WarCampaignState war, int ownId, ProvinceState p)
    {
        // Provinces the mover held when the war began are always open to it, which also covers the
        // defender moving inside its own land.
        int startOwner = war.InitialProvinceOwners.GetValueOrDefault(p.Id);
        if (startOwner == ownId) return true;
        // Otherwise only the attacker may enter, only into a defender province that is not the
        // capital, and only while the defender still holds more than one province.
        if (!(ownId == war.AttackerId && startOwner == war.DefenderId && w.GetCountry(war.DefenderId) is { } foeForExpansion && p.CityId != foeForExpansion.CapitalCityId && w.Provinces.Count(x => x.CountryId == foeForExpansion.Id) > 1)) return false;
        bool isReinforcedObjective = war.BorderExpansionProvinceIds.Contains(p.Id);
        // A new target is refused once three are taken, or when a goal is set and this is not it.
        if (!isReinforcedObjective && (war.BorderExpansionProvinceIds.Count >= BorderExpansionProvinceLimit || war.GoalProvinceId != 0 && p.Id != war.GoalProvinceId)) return false;
        var supplied = BorderExpansionSuppliedRegions(w, war);
        var adjacency = StrategyProvinceAdjacency(w);
        if (!adjacency[p.Id].Any(supplied.Contains)) return false;
        // The first capture just needs to border supplied land. Later ones must border a captured
        // province that is still supplied, so the front grows as one connected strip.
        return war.BorderExpansionProvinceIds.Count == 0 || isReinforcedObjective || war.BorderExpansionProvinceIds.Any(id => supplied.Contains(id) && adjacency[id].Contains(p.Id));
    }
    static HashSet<int> BorderExpansionSuppliedRegions(WorldState w, WarCampaignState war)
    {
        // A province can carry supply only if the attacker holds it now and it was either the
        // attacker's at the start or is a recorded capture.
        var allowed = w.Provinces.Where(p => p.CountryId == war.AttackerId && (war.InitialProvinceOwners.GetValueOrDefault(p.Id) == war.AttackerId || war.BorderExpansionProvinceIds.Contains(p.Id))).Select(p => p.Id).ToHashSet();
        // The search starts from home provinces that are still held and spreads only through
        // allowed land. A capture cut off from home therefore drops out.
        var supplied = w.Provinces.Where(p => allowed.Contains(p.Id) && war.InitialProvinceOwners.GetValueOrDefault(p.Id) == war.AttackerId).Select(p => p.Id).ToHashSet();
        var queue = new Queue<int>(supplied);
        var adjacency = StrategyProvinceAdjacency(w);
        while (queue.TryDequeue(out int id))
            foreach (int next in adjacency[id])
                if (allowed.Contains(next) && supplied.Add(next)) queue.Enqueue(next);
        return supplied;
    }
    static void WithdrawIsolatedBorderOccupations(WorldState w, WarCampaignState war, List<WorldEvent> events)
    {
        var supplied = BorderExpansionSuppliedRegions(w, war);
        // Captured provinces still held by the attacker but outside the supplied set are the ones
        // handed back.
        var isolated = w.Provinces.Where(p => p.CountryId == war.AttackerId && war.BorderExpansionProvinceIds.Contains(p.Id) && !supplied.Contains(p.Id)).ToArray();
        bool defenderSurvives = w.Provinces.Any(p => p.CountryId == war.DefenderId);
        // If the defender has no provinces left, the land becomes unowned (country id 0) instead.
        int owner = defenderSurvives ? war.DefenderId : 0;
        foreach (var p in isolated)
        {
            p.CountryId = owner;
            p.LastConqueredAtMonth = w.ElapsedMonths + 1;
            NotifySectProvinceLost(w, war.AttackerId, p.Id, owner);
            string restoration = defenderSurvives ? $"地区归还{w.GetCountry(war.DefenderId)?.Name}" : "原守方已覆灭，地区恢复无主";
            AddEvent(w, events, WorldEventType.ProvinceChanged, owner, war.AttackerId, $"{p.Name}与后方的相连战线已被切断，{w.GetCountry(war.AttackerId)?.Name}停战撤回孤立占领，{restoration}。", p.Id, null, "BorderExpansionWithdrawal");
        }
        // Events are added inside the loop, so the map sync, recalculation and retreats below run
        // only when something was actually handed back.
        if (isolated.Length == 0) return;
        SyncCells(w);
        Recalculate(w);
        var isolatedIds = isolated.Select(p => p.Id).ToHashSet();
        // Retreat is ordered only for armies without a player-set destination, so player orders
        // are left alone.
        foreach (var army in w.Armies.Where(a => a.CountryId == war.AttackerId && isolatedIds.Contains(a.CurrentProvinceId) && a.PlayerDestinationProvinceId is null))
            BeginRetreat(w, army, StrategyProvinceAdjacency(w));
    }
    static void RecordBorderExpansionCapture(WarCampaignState war, ProvinceState target, int capturingId)
    {
        // Only the attacker taking a province the defender owned at the start counts, and each
        // province is recorded once.
        if (capturingId == war.AttackerId && war.InitialProvinceOwners.GetValueOrDefault(target.Id) == war.DefenderId && !war.BorderExpansionProvinceIds.Contains(target.Id)) war.BorderExpansionProvinceIds.Add(target.Id);
    }
    static void SettleBorderExpansion(WorldState w, WarCampaignState war, CountryState attacker, CountryState defender, List<WorldEvent> events, string reason)
    {
        // Only captures still linked to home are counted as retained in the end-of-war message.
        int retained = BorderExpansionSuppliedRegions(w, war).Count(war.BorderExpansionProvinceIds.Contains);
        EndWar(w, attacker, defender, events, $"\u8fb9\u5883\u6269\u5f20{reason}\uff0c\u4fdd\u7559\u5df2\u5b9e\u9645\u63a7\u5236\u7684{retained}\u5904\u8fb9\u5883\uff0c\u64a4\u56de\u4f11\u6574");
    }
    static bool BorderExpansionContinuationAffordable(WorldState w, WarCampaignState war, CountryState attacker, CultivationExpeditionPlan plan, bool openingNextObjective = true)
        => !(attacker.Stability < 40 || LimitedWarLosses(w, war, attacker.Id) || !plan.CanReach || plan.GoalProvinceId is null || plan.Power / Math.Max(90.0, plan.EnemyPower) < BorderExpansionAdvantage) &&
            attacker.Treasury >= (openingNextObjective ? ExpeditionCost(plan) : 0);
    static void AdvanceBorderExpansionObjective(WorldState w, WarCampaignState war, CountryState attacker, CountryState defender, List<WorldEvent> events)
    {
        if (war.BorderExpansionProvinceIds.Count >= BorderExpansionProvinceLimit) { SettleBorderExpansion(w, war, attacker, defender, events, $"已达到{BorderExpansionProvinceLimit}处目标上限"); return; }
        // The current goal is blanked only while the next expedition is planned, then restored. If
        // the advance is refused, the war settles with its stored goal unchanged.
        int reservedHoldObjective = war.GoalProvinceId;
        war.GoalProvinceId = 0;
        var next = PlanExpedition(w, attacker.Id, defender.Id, CultivationWarGoal.BorderExpansion);
        war.GoalProvinceId = reservedHoldObjective;
        if (!BorderExpansionContinuationAffordable(w, war, attacker, next))
        {
            // The reason text is picked in the same order of precedence: treasury first, then
            // losses, then reachability, then relative strength.
            string reason = attacker.Treasury < ExpeditionCost(next) ? "灵石不足以维持下一处战线" : LimitedWarLosses(w, war, attacker.Id) ? "主力伤亡已难继续" : !next.CanReach || next.GoalProvinceId is null ? "已无可达且相连的安全目标" : "下一处驻防与及时援军已超过可承担优势";
            SettleBorderExpansion(w, war, attacker, defender, events, reason);
            return;
        }
        war.GoalProvinceId = next.GoalProvinceId ?? 0;
        // -1 marks the new goal as not yet held.
        war.GoalHeldSinceDay = -1;
        // The expedition cost is charged once per new objective, and the treasury may drop no
        // lower than -100.
        attacker.Treasury = Math.Max(-100.0, attacker.Treasury - ExpeditionCost(next));
        var goal = w.Provinces.First(p => p.Id == war.GoalProvinceId);
        AddEvent(w, events, WorldEventType.WarGoal, attacker.Id, defender.Id, $"{attacker.Name}已控制{war.BorderExpansionProvinceIds.Count}处边境，重新核对行军、伤亡、灵石与援军，继续争取相邻的{goal.Name}。", goal.Id, null, "BorderExpansionFrontAdvanced");
    }
    static void ResolveBorderExpansionEnd(WorldState w, WarCampaignState war, CountryState attacker, CountryState defender, List<WorldEvent> events)
    {
        int nowDay = CultivationCalendarDay(w);
        // The campaign clock starts the first time the war is resolved.
        if (war.StartedAtDay < 0) war.StartedAtDay = nowDay;
        var goal = w.Provinces.FirstOrDefault(p => p.Id == war.GoalProvinceId);
        if (goal is null || goal.CountryId != attacker.Id && goal.CountryId != defender.Id) { SettleBorderExpansion(w, war, attacker, defender, events, "目标已不属于交战双方"); return; }
        if (nowDay - war.StartedAtDay >= BorderExpansionCampaignLimitDays) { SettleBorderExpansion(w, war, attacker, defender, events, "已到战役期限"); return; }
        // Holding the goal records the capture and either opens the next objective or settles the
        // war at the three-province limit.
        if (goal.CountryId == attacker.Id) { RecordBorderExpansionCapture(war, goal, attacker.Id); AdvanceBorderExpansionObjective(w, war, attacker, defender, events); return; }
        if (LimitedWarLosses(w, war, attacker.Id)) { SettleBorderExpansion(w, war, attacker, defender, events, "主力伤亡已重"); return; }
        // Once something is already taken, the war also ends when even holding on (without paying
        // for a new front) no longer passes the continuation check.
        if (war.BorderExpansionProvinceIds.Count > 0 && !BorderExpansionContinuationAffordable(w, war, attacker, PlanExpedition(w, attacker.Id, defender.Id, CultivationWarGoal.BorderExpansion), false))
            SettleBorderExpansion(w, war, attacker, defender, events, "后续战线已难以承担");
    }
    /// <summary>
    /// One slot per 80 spirit energy on top of a base of 4, kept between 4 and 20. For example, a
    /// total of 500 gives 4 + 6 = 10.
    /// </summary>
    static int SectCultivatorCapacity(IEnumerable<ProvinceState> provinces) => Math.Clamp(4 + (int)(provinces.Sum(p => p.SpiritEnergy) / 80.0), 4, 20);
    public static WorldState CreateNew(int seed, string background = "", int countryCount = 30, string terrainTemplate = "random", string mapSize = "auto")
    {
        var world = SimulationEngine.CreateNew(seed, background, countryCount, true, terrainTemplate, mapSize);
        world.IsCultivation = true;
        world.SaveVersion = 4;
        world.ArmySystemVersion = 4;
        world.CultivationIdentityVersion = 1;
        world.CultivationRealmVersion = 1;
        world.Armies.Clear();
        world.Events.Clear();
        // An empty or whitespace background is replaced by the built-in setting text.
        world.SharedBackground = string.IsNullOrWhiteSpace(background) ? "人族与妖族诸宗并立的修仙天地。宗门争夺灵脉与疆域，具名修士各有志向；天道可随时干预。人妖共用境界与修行规则，种族不限制入宗与任职。没有凡人政权，也没有既定结局。" : background;
        var random = new Random(seed);
        AssignOpeningSpecies(world);
        foreach (var sect in world.Countries)
        {
            if (sect.Species == "human") sect.Name = SectNames[(sect.Id - 1) % SectNames.Length];
            SetSectDisposition(sect, OpeningDispositions[(sect.Id - 1) % OpeningDispositions.Length]);
            // Sect id 4 is the only sect that opens on the demonic path.
            sect.SectPath = sect.Id == 4 ? SectPath.Demonic : SectPath.Immortal;
            sect.Religion = SectPathCatalog.Name(sect.SectPath!.Value);
            sect.CustomSetting = $"{sect.Name}奉行{sect.Culture}，珍惜自身传承；行动会随灵脉、盟友与战争经历调整。";
            sect.PendingAiSetup = false;
            sect.Population = 0;
            sect.Treasury = 500;
            sect.Stability = 75;
            sect.FoundingReason = "开局宗门";
        }
        var capitalCities = world.Countries.Select(c => c.CapitalCityId).ToHashSet();
        foreach (var p in world.Provinces)
        {
            // Energy falls between 20 and 90, so garrisons range from 120 to 260.
            p.SpiritEnergy = 20 + random.Next(71);
            p.Resource = "灵脉";
            p.Population = 0;
            // Province names are built from the low and high four bits of the id, using the two
            // 16-entry name tables.
            p.Name = NamesA[p.Id % 16] + NamesB[(p.Id / 16) % 16] + (p.Id % 3 == 0 ? "山域" : "灵境");
            p.GarrisonStrength = 80.0 + p.SpiritEnergy * 2.0;
            var city = world.Cities.First(c => c.Id == p.CityId);
            city.Population = 0;
            city.Name = p.Name + "驻地";
        }
        ReserveOpeningWilderness(world, capitalCities);
        SyncCells(world);
        UpgradeSettlementPlacement(world);
        UpgradeSettlementSelection(world);
        var territories = world.Countries.Select(c => new { Sect = c, Provinces = world.Provinces.Where(p => p.CountryId == c.Id).ToArray() }).ToArray();
        var occupied = territories.ToDictionary(x => x.Sect.Id, _ => 4);
        // Opening ceilings use 100 energy per slot and are capped at 12.
        var ceilings = territories.ToDictionary(x => x.Sect.Id, x => Math.Clamp(4 + (int)(x.Provinces.Sum(p => p.SpiritEnergy) / 100.0), 4, 12));
        // The opening sect roster shares 588 slots, and every sect first gets 4. With 30 sects,
        // 588 - 120 = 468 extra slots remain.
        int remaining = 588 - territories.Length * 4;
        // Extra slots go out round-robin, one per sect per pass. The loop stops when the budget
        // runs out or every sect has reached its ceiling.
        while (remaining > 0)
        {
            bool opened = false;
            foreach (var territory in territories)
            {
                int sectId = territory.Sect.Id;
                if (occupied[sectId] >= ceilings[sectId]) continue;
                occupied[sectId]++;
                remaining--;
                opened = true;
                if (remaining == 0) break;
            }
            if (!opened) break;
        }
        foreach (var territory in territories)
        {
            var sect = territory.Sect;
            var sectProvinces = territory.Provinces;
            int roster = occupied[sect.Id];
            for (int i = 0; i < roster; i++)
            {
                // Each sect opens with one realm-3 leader, two realm-1 members, and the rest at
                // realm 0, spread across its provinces in turn.
                int realm = i == 0 ? 3 : i < 3 ? 1 : 0;
                CreateCultivator(world, sect.Id, sectProvinces[i % sectProvinces.Length].Id, random, realm);
            }
        }
        var wanderingSpace = world.Provinces.Where(p => p.CountryId == 0).ToArray();
        var openingWanderingSpecies = OpeningWanderingYaoSpecies(world);
        // Up to 12 wanderers are placed in unowned provinces. Every third one (i = 0, 3, 6, 9)
        // starts at realm 1, and i = 3 and i = 9 take the opening yao species instead of human.
        for (int i = 0; i < 12 && wanderingSpace.Length > 0; i++)
            CreateCultivator(world, 0, wanderingSpace[i % wanderingSpace.Length].Id, random, i % 3 == 0 ? 1 : 0, i == 3 ? openingWanderingSpecies[0] : i == 9 ? openingWanderingSpecies[1] : "human");
        AssignOffices(world, world.Events);
        Recalculate(world);
        foreach (var c in world.Countries) AddEvent(world, world.Events, WorldEventType.Founding, c.Id, null, $"{c.Name}立足于此，奉行{c.Culture}，共有{world.Armies.Count(a => a.CountryId == c.Id)}名修士。", Capital(world, c.Id));
        // Opening events are all set to month 0, whatever stamp AddEvent gave them.
        foreach (var e in world.Events) e.ElapsedMonth = 0;
        UpgradeSectTechniques(world);
        return world;
    }
    public static FieldArmyState CreateCultivator(WorldState world, int sectId, int provinceId, Random random, int realm = 0, string? species = null)
    {
        // Realm and species are both checked before NextCultivatorId is advanced, so a rejected
        // call does not use up an id.
        if (!WorldEvolution.Shared.CultivationRealmCatalog.IsValid(realm)) throw new ArgumentOutOfRangeException(nameof(realm), "境界须在0至9之间。");
        int id = world.NextCultivatorId;
        // An explicit species wins. Otherwise the sect's species is used, and unaffiliated or
        // unknown sects fall back to a species derived from the new id.
        species ??= world.GetCountry(sectId)?.Species ?? WanderingSpecies(world, id);
        if (!IsValidSpecies(species)) throw new ArgumentException("修士种族无效。", nameof(species));
        world.NextCultivatorId++;
        // Age is stored in months: 20 to 44 years plus the realm's opening bonus, times 12. Talent
        // is 25 to 90, loyalty 55 to 95, and ambition 10 to 90. Sect id 0 marks a wanderer, whose
        // activity is travel instead of cultivation.
        var army = new FieldArmyState { Id = id, CountryId = sectId, CurrentProvinceId = provinceId, HomeProvinceId = provinceId, PreviousProvinceId = provinceId, Species = species, Name = CultivatorName(world.Seed, id, species), Realm = realm, AgeMonths = (20 + random.Next(25) + WorldEvolution.Shared.CultivationRealmCatalog.OpeningAgeBonus(realm)) * 12, LifespanYears = WorldEvolution.Shared.CultivationRealmCatalog.Lifespan(realm), Talent = 25 + random.Next(66), Loyalty = 55 + random.Next(41), Ambition = 10 + random.Next(81), Trait = new[] { "稳重", "好战", "重义", "野心", "求知" }[random.Next(5)], UnitType = "cultivator", Activity = sectId == 0 ? "游历" : "修炼" };
        UpdatePower(army);
        army.Career.Add($"{world.Year}年{world.Month}月：{(sectId == 0 ? "以散修身份游历" : $"加入{world.GetCountry(sectId)!.Name}")}。");
        world.Armies.Add(army);
        // The cultivator is also added to the active query index, if one exists, so lookups see it
        // without a rebuild.
        WorldQueryIndex.Active(world)?.AddArmy(army);
        return army;
    }
    static CountryDecision RuleDecision(WorldState world, CountryState c, Random random) => EvaluateSectStrategy(world, c);
}
