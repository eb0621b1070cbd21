/*
 * Runs the monthly diplomacy step for cultivation worlds. It first clears stale alliance and
 * memory entries. Then, for every pair of living sects that are allied, neighboring, in an
 * interest conflict, or already remembered, it updates one shared pair memory holding trust,
 * conflict streak and alliance cooldown, adjusts mutual relations, may dissolve alliances, and
 * emits events. Interests come from AssessSectInterest, which picks a province a sect wants, and
 * from ExclusiveOpportunityConflicts, which covers unheld treasures sought by several sects;
 * SectInterestConflict picks the one that applies to a pair. Each sect's LastEvaluatedMonth stamp
 * keeps the pair pass to once per month. UpgradeSectDispositions is a separate migration of
 * disposition and culture.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// Sects are ordered by Id, so in every pair `first` has the lower Id; the treasure-conflict
    /// keys and the event actor order depend on this.
    /// </summary>
    internal static void TickSectDiplomacy(WorldState world, List<WorldEvent> events)
    {
        if (!world.IsCultivation) return;
        var sects = world.LivingCountries.OrderBy(c => c.Id).ToArray();
        var living = sects.Select(c => c.Id).ToHashSet();
        foreach (var nation in world.Countries)
        {
            // Runs on every country, dead ones included: a dead nation loses all alliances, and
            // any country drops self-links and links to sects that are no longer living.
            nation.AlliedWith.RemoveWhere(id => id == nation.Id || !nation.IsAlive || !living.Contains(id));
            var memory = nation.CultivationDiplomacy ??= new();
            memory.Counterparts ??= [];
            // Keys are copied with ToArray because removing from the dictionary while enumerating
            // its key view would throw.
            foreach (int id in memory.Counterparts.Keys.Where(id => id == nation.Id || !living.Contains(id)).ToArray()) memory.Counterparts.Remove(id);
            // A negative InitializedAtMonth means the memory has never been stamped.
            if (memory.InitializedAtMonth < 0) memory.InitializedAtMonth = world.ElapsedMonths;
        }
        // Cleanup above runs on every call, but pair evaluation happens at most once per month;
        // with no living sects All is true and the method returns here.
        if (sects.All(c => c.CultivationDiplomacy.LastEvaluatedMonth >= world.ElapsedMonths)) return;
        var adjacency = StrategyProvinceAdjacency(world);
        var provinces = WorldQueryIndex.ProvinceLookup(world);
        var interests = sects.ToDictionary(c => c.Id, c => AssessSectInterest(world, c, adjacency, provinces));
        var neighbors = sects.ToDictionary(c => c.Id,
            c => StrategyNeighbors(world, c).Select(n => n.Id).ToHashSet());
        var opportunityConflicts = ExclusiveOpportunityConflicts(world, provinces);
        for (int i = 0; i < sects.Length; i++) for (int j = i + 1; j < sects.Length; j++)
        {
            var first = sects[i]; var second = sects[j];
            bool allied = first.AlliedWith.Contains(second.Id) || second.AlliedWith.Contains(first.Id);
            var conflict = SectInterestConflict(first, second, interests, opportunityConflicts);
            // Pairs with no current tie are still visited if either side holds memory, so trust
            // and relations can keep recovering after a dispute ends.
            bool hasExistingMemory = !allied && !neighbors[first.Id].Contains(second.Id) && conflict is null
                && (DiplomaticMemory(first, second.Id) is not null || DiplomaticMemory(second, first.Id) is not null);
            bool evaluatePresent = allied || neighbors[first.Id].Contains(second.Id) || conflict is not null || hasExistingMemory;
            if (!evaluatePresent) continue;
            var memory = PairMemory(first, second);
            // An alliance contradicted by war is dropped on both sides before memory is read; the
            // WasAllied flag then triggers the breach penalty further down.
            if (allied && (first.AtWarWith.Contains(second.Id) || second.AtWarWith.Contains(first.Id)))
            {
                first.AlliedWith.Remove(second.Id);
                second.AlliedWith.Remove(first.Id);
                allied = false;
            }
            // Repairs one-sided alliance entries so both sides list each other.
            if (allied)
            {
                first.AlliedWith.Add(second.Id);
                second.AlliedWith.Add(first.Id);
            }
            // This runs after alliance symmetry, so symmetry is still enforced for pairs already
            // observed this month.
            if (memory.LastObservedMonth >= world.ElapsedMonths) continue;
            // The first observation only records a baseline and applies no trust or relation
            // change.
            if (memory.LastObservedMonth < 0)
            {
                memory.LastObservedMonth = world.ElapsedMonths;
                memory.WasAllied = allied;
                if (allied) memory.AllianceStartedAtMonth = world.ElapsedMonths;
                StorePairMemory(first, second, memory);
                continue;
            }
            memory.LastObservedMonth = world.ElapsedMonths;
            bool atWar = first.AtWarWith.Contains(second.Id) || second.AtWarWith.Contains(first.Id);
            // Breach: allied last month, now at war. For example, trust 30 becomes 5, and the
            // cooldown reaches at least six months ahead.
            if (memory.WasAllied && !allied && atWar)
            {
                memory.LastBreachMonth = world.ElapsedMonths;
                memory.AllianceCooldownUntilMonth = Math.Max(memory.AllianceCooldownUntilMonth, world.ElapsedMonths + 6);
                memory.Trust = Math.Max(0, memory.Trust - 25);
            }
            // SectProtectionValue yields 0, 8 or 10 and is only consulted for allies; non-allies
            // count as 0.
            int protection = allied ? SectProtectionValue(world, first, second, neighbors) : 0;
            // A protection of 8 or more overrides the conflict, and the pair takes the recovery
            // branch instead.
            if (!atWar && conflict is not null && protection < 8)
            {
                // A streak continues only for the same province and kind seen in the immediately
                // preceding month; any gap resets it to 1 and allows the announcements again.
                bool persistent = memory.ConflictProvinceId == conflict.Province.Id && memory.ConflictKind == conflict.Kind
                    && memory.LastConflictMonth == world.ElapsedMonths - 1;
                memory.ConflictObservations = persistent ? memory.ConflictObservations + 1 : 1;
                if (!persistent) memory.DisputeAnnounced = memory.StrainAnnounced = false;
                memory.ConflictProvinceId = conflict.Province.Id; memory.ConflictKind = conflict.Kind; memory.LastConflictMonth = world.ElapsedMonths;
                // Because protection here can only be 0, harm is 8, and trust drops by 10 each
                // month.
                int harm = Math.Max(2, 8 - protection);
                AdjustDiplomaticRelation(first, second, -harm);
                memory.Trust = Math.Max(0, memory.Trust - harm - 2);
                if (!memory.DisputeAnnounced)
                {
                    AddEvent(world, events, WorldEventType.Diplomacy, first.Id, second.Id,
                        $"{first.Name}与{second.Name}因{conflict.Reason}发生交涉，关系转冷。", conflict.Province.Id, null, "InterestDispute");
                    memory.DisputeAnnounced = true;
                }
                int relation = Math.Min(first.Relations.GetValueOrDefault(second.Id), second.Relations.GetValueOrDefault(first.Id));
                // The alliance ends on the third consecutive month of the same conflict if
                // relation is below 25 and trust is at most 15. For example, trust 40 falls to 30,
                // 20 and then 10, which qualifies.
                if (allied && memory.ConflictObservations >= 3 && relation < 25 && memory.Trust <= 15)
                {
                    first.AlliedWith.Remove(second.Id); second.AlliedWith.Remove(first.Id);
                    AdjustDiplomaticRelation(first, second, -15); memory.Trust = Math.Max(0, memory.Trust - 20);
                    // The cooldown is assigned outright here, not maxed with the earlier value as
                    // in the breach case.
                    memory.LastBreachMonth = world.ElapsedMonths; memory.AllianceCooldownUntilMonth = world.ElapsedMonths + 6;
                    AddEvent(world, events, WorldEventType.Alliance, first.Id, second.Id,
                        $"{first.Name}与{second.Name}因{conflict.Reason}持续未能达成共识，解除盟约；背盟损耗信任，暂不再结盟。", conflict.Province.Id, null, "AllianceEnded");
                    allied = false;
                    RequestStrategyAssessment(first); RequestStrategyAssessment(second);
                }
                else if (allied && memory.ConflictObservations >= 3 && !memory.StrainAnnounced)
                {
                    AddEvent(world, events, WorldEventType.Diplomacy, first.Id, second.Id,
                        $"{first.Name}与{second.Name}对{conflict.Province.Name}的利益分歧持续，盟约互信受损。", conflict.Province.Id, null, "AllianceStrained");
                    memory.StrainAnnounced = true;
                }
            }
            else if (!atWar)
            {
                // Reached when not at war and either no conflict exists or protection is at least
                // 8.
                bool wasDispute = memory.ConflictObservations > 0;
                memory.ConflictObservations = 0;
                // Trust recovers by 5 under strong protection, otherwise by 2, capped at 100.
                memory.Trust = Math.Min(100, memory.Trust + (protection >= 8 ? 5 : 2));
                // Allies below 65 drift up by 2 or 1 a month. Non-allies with a negative relation
                // gain 1 a month, but only after a conflict was recorded and at least two months
                // have passed since it.
                if (allied && Math.Min(first.Relations.GetValueOrDefault(second.Id), second.Relations.GetValueOrDefault(first.Id)) < 65)
                    AdjustDiplomaticRelation(first, second, protection >= 8 ? 2 : 1);
                else if (!allied && memory.LastConflictMonth >= 0
                         && world.ElapsedMonths - memory.LastConflictMonth >= 2
                         && Math.Min(first.Relations.GetValueOrDefault(second.Id), second.Relations.GetValueOrDefault(first.Id)) < 0)
                    AdjustDiplomaticRelation(first, second, 1);
                // The resolution event fires only if the broken streak had been announced as a
                // dispute.
                if (wasDispute && memory.DisputeAnnounced)
                    AddEvent(world, events, WorldEventType.Diplomacy, first.Id, second.Id,
                        $"{first.Name}与{second.Name}的利益分歧缓和，{(protection >= 8 ? "共同御敌使互信恢复" : "关系开始修复")}。",
                        memory.ConflictProvinceId, null, "DisputeResolved");
                memory.StrainAnnounced = memory.DisputeAnnounced = false;
            }
            // WasAllied feeds next month's breach check. Storing writes the same instance under
            // both sects, which also collapses any copies PairMemory merged.
            memory.WasAllied = allied;
            StorePairMemory(first, second, memory);
        }
        // Stamps every sect so later calls this month stop at the early return.
        foreach (var sect in sects) sect.CultivationDiplomacy.LastEvaluatedMonth = world.ElapsedMonths;
    }

    /// <summary>
    /// Returns the province a sect is contesting, or null. The sect must hold land and be at peace.
    /// An exploring army's unowned destination is taken even under player policy. Otherwise only
    /// expansionist, demonic or treasury-pressed sects with power of at least 90 and stability of
    /// at least 55 pick an adjacent rich province.
    /// </summary>
    private static SectInterest? AssessSectInterest(WorldState world, CountryState country,
        Dictionary<int, HashSet<int>> adjacency, Dictionary<int, ProvinceState> provinces)
    {
        var own = world.Provinces.Where(p => p.CountryId == country.Id).ToArray();
        if (own.Length == 0 || country.AtWarWith.Count > 0) return null;
        // Only the lowest-Id army with that journey purpose counts, and only while its destination
        // has no owner.
        if (world.Armies.Where(a => a.CountryId == country.Id && a.JourneyPurpose == "开拓灵境" && a.JourneyProvinceId.HasValue).OrderBy(a => a.Id).FirstOrDefault()?.JourneyProvinceId is { } seekingId
            && provinces.TryGetValue(seekingId, out var seekingVein) && seekingVein.CountryId == 0)
            return new(seekingVein, "UnclaimedVein", $"共同争取{seekingVein.Name}无主灵境");
        if (country.PendingPlayerPolicy is not null || country.CultivationStrategy?.PlayerPolicyUntilDay > StrategyDay(world)) return null;
        // For example, a spirit total of 500 and economy 200 give 500 × 0.3 = 150 income.
        double income = own.Sum(p => p.SpiritEnergy) * (.1 + country.Economy / 1000d);
        double upkeep = world.Armies.Where(a => a.CountryId == country.Id && !a.IsDead)
            .Sum(a => CultivationRealmCatalog.MonthlyUpkeep(a.Realm));
        // Pressure needs upkeep above income and less than six months of upkeep in the treasury;
        // upkeep 200, income 150 and treasury 1000 qualify because 1000 < 1200.
        bool treasuryPressure = upkeep > income && country.Treasury < upkeep * 6;
        if (country.SectDisposition is not SectDisposition.Expansionist && country.SectPath is not SectPath.Demonic && !treasuryPressure) return null;
        double ownPower = StrategyReadyPower(world, country.Id), meanSpirit = own.Average(p => p.SpiritEnergy);
        if (ownPower < 90 || country.Stability < 55) return null;
        // A target needs spirit of at least 70 and at least the sect's mean plus 12. An owned
        // target's sect power, floored at 90, times 1.25 must not exceed own power: owner power
        // 100 needs 125, owner power 50 needs 112.5.
        var target = own.SelectMany(p => adjacency.GetValueOrDefault(p.Id) ?? []).ToHashSet()
            .Where(provinces.ContainsKey).Select(id => provinces[id])
            .Where(p => p.CountryId != country.Id && p.SpiritEnergy >= 70 && p.SpiritEnergy >= meanSpirit + 12
                && (p.CountryId == 0 || (world.GetCountry(p.CountryId)?.IsAlive == true
                    && ownPower >= Math.Max(90, StrategyReadyPower(world, p.CountryId)) * 1.25)))
            .OrderByDescending(p => p.CountryId == 0).ThenByDescending(p => p.SpiritEnergy).ThenBy(p => p.Id).FirstOrDefault();
        // Unowned targets are preferred, then the highest spirit, then the lowest Id; the reason
        // text reflects the cause.
        return target is null ? null : new(target, target.CountryId == 0 ? "UnclaimedVein" : "BorderVein",
            target.CountryId == 0 ? $"共同争取{target.Name}无主灵境"
            : treasuryPressure ? $"{country.Name}供养不足而争取{target.Name}灵脉"
            : $"{country.Name}依扩张方针争取{target.Name}丰沛灵脉");
    }

    /// <summary>
    /// Priority: first's interest in second's province, then second's in first's, then both wanting
    /// the same unowned province, then a shared treasure pursuit.
    /// </summary>
    private static SectInterest? SectInterestConflict(CountryState first, CountryState second,
        Dictionary<int, SectInterest?> interests,
        Dictionary<(int FirstId, int SecondId), SectInterest> opportunities)
    {
        var firstInterest = interests[first.Id]; var secondInterest = interests[second.Id];
        if (firstInterest is not null && firstInterest.Province.CountryId == second.Id) return firstInterest;
        if (secondInterest is not null && secondInterest.Province.CountryId == first.Id) return secondInterest;
        if (firstInterest is not null && secondInterest is not null && firstInterest.Province.Id == secondInterest.Province.Id
            && firstInterest.Province.CountryId == 0) return firstInterest;
        // The lookup matches only because treasure keys hold ascending Ids and first.Id is always
        // the lower one.
        return opportunities.GetValueOrDefault((first.Id, second.Id));
    }

    /// <summary>本月既有无主灵宝在前往路线上的宗门一次性建立目标冲突。</summary>
    private static Dictionary<(int FirstId, int SecondId), SectInterest> ExclusiveOpportunityConflicts(
        WorldState world, Dictionary<int, ProvinceState> provinces)
    {
        // Treasures are visited in Id order and TryAdd keeps the earliest, so each pair reports
        // its lowest-Id contested treasure.
        Dictionary<(int FirstId, int SecondId), SectInterest> result = [];
        var people = world.Armies.ToDictionary(a => a.Id);
        foreach (var treasure in world.SpiritualTreasures.Where(t => t.HolderId is null).OrderBy(t => t.Id))
        {
            if (!provinces.TryGetValue(treasure.ProvinceId, out var province)) continue;
            // Seekers are living armies that belong to a sect and still target this treasure; they
            // are reduced to distinct, ascending country Ids.
            int[] seekers = treasure.SeekerIds.Where(people.ContainsKey).Select(id => people[id])
                .Where(p => p.CountryId > 0 && !p.IsDead && p.TreasureTargetId == treasure.Id)
                .Select(p => p.CountryId).Distinct().Order().ToArray();
            for (int i = 0; i < seekers.Length; i++) for (int j = i + 1; j < seekers.Length; j++)
                result.TryAdd((seekers[i], seekers[j]), new(province, $"ExclusiveTreasure:{treasure.Id}", $"双方门人正在争取同一件{treasure.Name}"));
        }
        return result;
    }

    private static int SectProtectionValue(WorldState world, CountryState first, CountryState second,
        Dictionary<int, HashSet<int>> neighbors)
    {
        // A living enemy both sides are at war with gives the maximum of 10.
        if (first.AtWarWith.Intersect(second.AtWarWith).Any(id => world.GetCountry(id)?.IsAlive == true)) return 10;
        // Allies of either side are not threats. The first qualifying threat decides the result,
        // so an earlier 8 is returned even if a later threat would give 10.
        foreach (var threat in world.LivingCountries.Where(c => c.Id != first.Id && c.Id != second.Id
            && !first.AlliedWith.Contains(c.Id) && !second.AlliedWith.Contains(c.Id)))
        {
            // Also counts as 10 when one side fights the threat while the other is preparing or
            // declaring war on it.
            bool mutualWar = first.AtWarWith.Contains(threat.Id) && second.CurrentPolicy.TargetCountryId == threat.Id
                && second.CurrentPolicy.Action is NationalAction.PrepareForWar or NationalAction.DeclareWar;
            mutualWar |= second.AtWarWith.Contains(threat.Id) && first.CurrentPolicy.TargetCountryId == threat.Id
                && first.CurrentPolicy.Action is NationalAction.PrepareForWar or NationalAction.DeclareWar;
            if (mutualWar) return 10;
            // Gives 8 when the threat borders both sides and is preparing or declaring war on
            // either of them.
            bool adjacentToBoth = neighbors[first.Id].Contains(threat.Id) && neighbors[second.Id].Contains(threat.Id)
                && (threat.CurrentPolicy.TargetCountryId == first.Id || threat.CurrentPolicy.TargetCountryId == second.Id)
                && threat.CurrentPolicy.Action is NationalAction.PrepareForWar or NationalAction.DeclareWar;
            if (adjacentToBoth) return 8;
        }
        return 0;
    }

    private static CultivationDiplomaticMemory? DiplomaticMemory(CountryState country, int otherId)
        => country.CultivationDiplomacy?.Counterparts?.GetValueOrDefault(otherId);

    /// <summary>
    /// Both sides get the same value: the lower of the two views plus delta, clamped to -100..100.
    /// For example, 30 and 10 with delta -8 give 2 for both.
    /// </summary>
    private static void AdjustDiplomaticRelation(CountryState first, CountryState second, int delta)
    {
        int relation = Math.Clamp(Math.Min(first.Relations.GetValueOrDefault(second.Id), second.Relations.GetValueOrDefault(first.Id)) + delta, -100, 100);
        first.Relations[second.Id] = second.Relations[first.Id] = relation;
    }

    /// <summary>
    /// If both sides hold memory, the one observed more recently wins, taking the later cooldown
    /// and the lower trust, with ties going to first's. A new memory starts with trust set to the
    /// lower relation clamped to 35..70, so -20 becomes 35.
    /// </summary>
    private static CultivationDiplomaticMemory PairMemory(CountryState first, CountryState second)
    {
        var a = DiplomaticMemory(first, second.Id); var b = DiplomaticMemory(second, first.Id);
        if (a is not null && b is not null)
        {
            var newer = a.LastObservedMonth >= b.LastObservedMonth ? a : b;
            newer.AllianceCooldownUntilMonth = Math.Max(a.AllianceCooldownUntilMonth, b.AllianceCooldownUntilMonth);
            newer.Trust = Math.Min(a.Trust, b.Trust);
            return newer;
        }
        return a ?? b ?? new() { Trust = Math.Clamp(Math.Min(first.Relations.GetValueOrDefault(second.Id), second.Relations.GetValueOrDefault(first.Id)), 35, 70) };
    }

    /// <summary>
    /// The same instance is stored under both sects, so later changes are seen from either side.
    /// </summary>
    private static void StorePairMemory(CountryState first, CountryState second, CultivationDiplomaticMemory memory)
    {
        var f = first.CultivationDiplomacy ??= new();
        (f.Counterparts ??= [])[second.Id] = memory;
        var s = second.CultivationDiplomacy ??= new();
        (s.Counterparts ??= [])[first.Id] = memory;
    }

    /// <summary>旧存档缺失方针时从当前风格迁移；合法方针则继续作为单一风格来源。</summary>
    public static void UpgradeSectDispositions(WorldState world)
    {
        // Does nothing outside cultivation worlds or when the country list is absent.
        if (!world.IsCultivation || world.Countries is null) return;
        foreach (var country in world.Countries)
        {
            // A missing disposition is derived from Culture; a valid one overwrites Culture with
            // its name; an invalid value is left untouched.
            if (!country.SectDisposition.HasValue)
                SetSectDisposition(country, WorldEvolution.Shared.SectDispositionCatalog.FromLegacyStyle(country.Culture));
            else if (WorldEvolution.Shared.SectDispositionCatalog.IsValid(country.SectDisposition.Value))
                country.Culture = WorldEvolution.Shared.SectDispositionCatalog.Name(country.SectDisposition.Value);
        }
    }
}
