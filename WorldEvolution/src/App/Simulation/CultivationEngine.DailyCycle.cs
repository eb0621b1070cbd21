/*
 * Advances a sect-cultivation world simulation by one calendar day and does monthly bookkeeping at
 * the month's edges. AdvanceDay upgrades and validates the world, then seeds a Random from the
 * world seed, month and day. It calls BeginMonth once per month, guarded by
 * CultivationMonthStarted, and then runs the daily travel, war, treasure and opportunity ticks. On
 * the month's last day it calls EndMonth and rolls the calendar. Events gather in a local list
 * that is appended to world.Events only after EndMonth, so EndMonth reads both. Breadth-first
 * distance, retreat targeting and pair-memory alliance bookkeeping support these steps.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// Entries in decisions override the rule-based policy for that sect id in BeginMonth; when
    /// null, every sect without a pending player policy falls back to RuleDecision.
    /// </summary>
    public static CultivationDayResult AdvanceDay(WorldState world, IReadOnlyDictionary<int, CountryDecision>? decisions = null)
    {
        UpgradeSectDispositions(world);
        UpgradeSectPaths(world);
        UpgradeRealms(world);
        UpgradeSectTechniques(world);
        UpgradeWorldOpportunities(world);
        InitializeMovement(world);
        // Cleared before any travel tick so each army's list starts empty for this day.
        foreach (var a in world.Armies) a.DailyTravelCells.Clear();
        Validate(world);
        // The index is disposed when AdvanceDay returns, so it lives for exactly one processed
        // day.
        using var chunk = WorldQueryIndex.BeginDay(world);
        // Captured before the calendar moves, so the result reports the day that was processed,
        // not the next one.
        int y = world.Year, m = world.Month, d = world.Day;
        var events = new List<WorldEvent>();
        var newSects = new List<int>();
        // `*` binds tighter than `^`, so this is (Seed*397) ^ ((ElapsedMonths+1)*7919) ^
        // (d*104729); the same world state and day always replay the same random stream.
        var random = new Random(world.Seed * 397 ^ (world.ElapsedMonths + 1) * 7919 ^ d * 104729);
        ReconcileTreasureExpeditions(world, events);
        // The flag is cleared only at month rollover, so BeginMonth runs exactly once on whichever
        // day first advances a new month.
        if (!world.CultivationMonthStarted)
        {
            BeginMonth(world, decisions, random, events);
            world.CultivationMonthStarted = true;
        }
        RefreshSectStrategies(world, decisions, events);
        AssignPreparationParties(world, events);
        AssignWarParties(world, events, decisions);
        TickTravelDay(world, random, events);
        ResolveWarsDaily(world, random, events, decisions);
        ResolveTreasuresDaily(world, random, events);
        ResolveOpportunitiesDaily(world, random, events);
        bool monthComplete = d == DaysInMonth(y, m);
        if (monthComplete) EndMonth(world, random, events, newSects);
        world.Events.AddRange(events);
        if (monthComplete)
        {
            // ElapsedMonths is zero-based; e.g. going from 12 to 13 gives Month 13%12+1 = 2 and
            // Year 13/12+1 = 2.
            world.ElapsedMonths++; world.Month = world.ElapsedMonths % 12 + 1; world.Year = world.ElapsedMonths / 12 + 1; world.Day = 1; world.CultivationMonthStarted = false;
        }
        else world.Day++;
        Validate(world);
        return new CultivationDayResult { ProcessedYear = y, ProcessedMonth = m, ProcessedDay = d, MonthCompleted = monthComplete, Events = events, NewCountryIds = newSects };
    }

    private static void BeginMonth(WorldState world, IReadOnlyDictionary<int, CountryDecision>? decisions, Random random, List<WorldEvent> events)
    {
        AssignOffices(world, events);
        TickSectDiplomacy(world, events);
        // Ordered by id so RuleDecision draws random numbers in a repeatable order; ToArray
        // snapshots the list in case policies change who is alive.
        foreach (var sect in world.LivingCountries.OrderBy(c => c.Id).ToArray())
        {
            // Precedence: a pending player policy, then a caller-supplied decision, then
            // RuleDecision, which is the only branch that consumes random.
            var decision = sect.PendingPlayerPolicy ?? (decisions?.TryGetValue(sect.Id, out var supplied) == true ? supplied : RuleDecision(world, sect, random));
            bool playerDirected = sect.PendingPlayerPolicy is not null || decisions?.ContainsKey(sect.Id) == true;
            ApplyPolicy(world, sect, decision, events, monthlyEffects: true);
            if (playerDirected) // 玩家政令优先生效数日，期满后宗门才自行考虑更新
                sect.CultivationStrategy.PlayerPolicyUntilDay = (world.ElapsedMonths + 1) * DayStampMonthLength + 1;
            ObserveStrategy(world, sect);
            sect.PendingPlayerPolicy = null;
            sect.LastAppliedPolicy = sect.CurrentPolicy.Clone();
            sect.LastAppliedAtMonth = world.ElapsedMonths + 1;
        }
        foreach (var land in world.Provinces)
        {
            var owner = world.GetCountry(land.CountryId);
            // Locked land keeps its fixed capacity, ownerless land gets 0, otherwise e.g.
            // SpiritEnergy 10 and Technology 5 give 60+30+10 = 100; garrisons grow 8 per month
            // toward it only while the owner's treasury is positive.
            double cap = land.DefenseLocked ? land.DefenseCapacity : owner is null ? 0 : 60 + land.SpiritEnergy * 3 + owner.Technology * 2;
            if (owner is not null && owner.Treasury > 0)
                land.GarrisonStrength = Math.Min(cap, land.GarrisonStrength + 8);
            // Loyalty drifts with owner stability around 55, e.g. stability 80 adds 0.2 per month;
            // ownerless land uses 60 and gains 0.04.
            land.Loyalty = Math.Clamp(land.Loyalty + ((owner?.Stability ?? 60) - 55) * 0.008, 0, 100);
        }
        foreach (var sect in world.LivingCountries.ToArray())
        {
            var owned = WorldQueryIndex.CountryProvinces(world, sect.Id).ToArray(); var cultivators = WorldQueryIndex.CountryArmies(world, sect.Id).ToArray();
            // E.g. 50 total spirit energy at Economy 200 yields 50*(0.1+0.2) = 15 per month.
            double income = owned.Sum(p => p.SpiritEnergy) * (0.1 + sect.Economy / 1000.0);
            double upkeep = cultivators.Sum(a => CultivationRealmCatalog.MonthlyUpkeep(a.Realm));
            sect.Treasury = Math.Clamp(sect.Treasury + income - upkeep, -100, 1_000_000);
            // Stability gains 0.15 when solvent or loses 1.5 in debt, minus 0.45 per war and 0.06
            // per province beyond 15.
            sect.Stability = Math.Clamp(sect.Stability + (sect.Treasury < 0 ? -1.5 : 0.15) - sect.AtWarWith.Count * 0.45 - Math.Max(0, owned.Length - 15) * 0.06, 0, 100);
            int capacity = SectCultivatorCapacity(owned);
            // 仅在青黄不接时补充修士，保留平时游历、递送与战斗差异。
            if (world.ElapsedMonths % 6 == 5 && cultivators.Length < capacity && sect.Treasury >= 100 && world.Armies.Count < AutomaticCultivatorLimit)
            {
                // Recruitment prefers an unaffiliated cultivator (country 0) already standing on
                // sect land, otherwise trains a new one at the capital; both paths cost 100.
                var existing = world.Armies.FirstOrDefault(a => a.CountryId == 0 && owned.Any(p => p.Id == a.CurrentProvinceId));
                if (existing is not null) Transfer(world, existing, sect.Id, events);
                else
                {
                    var cultivator = CreateCultivator(world, sect.Id, Capital(world, sect.Id), random);
                    AddEvent(world, events, WorldEventType.Recruitment, sect.Id, null, sect.Name + "培养的新修士" + cultivator.Name + "开始历练。", cultivator.CurrentProvinceId, cultivator.Id);
                }
                sect.Treasury -= 100;
            }
        }
        TickPeople(world, random, events);
        GenerateNaturalTreasure(world, events);
    }

    private static void EndMonth(WorldState world, Random random, List<WorldEvent> events, List<int> newSects)
    {
        // Runs first because settling can create sects, whose ids go into newSects for the result.
        ExploreAndSettle(world, random, events, newSects);
        TickWorldEvents(world, random, events);
        TickSectPolitics(world, random, events, newSects);
        TickTechniqueInnovation(world, events);
        // Once a year, in the twelfth month, a rogue cultivator with country 0 appears in a random
        // province, subject to the same global cap as recruitment.
        if (world.ElapsedMonths % 12 == 11 && world.Armies.Count < AutomaticCultivatorLimit)
        { var land = world.Provinces[random.Next(world.Provinces.Count)]; var cultivator = CreateCultivator(world, 0, land.Id, random); AddEvent(world, events, WorldEventType.Recruitment, 0, null, $"散修{cultivator.Name}现身{land.Name}。", land.Id, cultivator.Id); }
        // Derived values and offices are refreshed after this month's territorial and political
        // changes.
        Recalculate(world);
        AssignOffices(world, events);
        // Combines events already stored for this month (stamped ElapsedMonths + 1) with this
        // day's pending ones, which are not yet in world.Events.
        var logs = world.Events.Where(e => e.ElapsedMonth == world.ElapsedMonths + 1).Concat(events).ToArray();
        foreach (var sect in world.Countries)
        {
            // Only the last two qualifying events per sect become memories each month.
            foreach (var log in logs.Where(e => e.CountryId == sect.Id && (e.Type is WorldEventType.Rebellion or WorldEventType.Extinction or WorldEventType.Death or WorldEventType.SecretRealm or WorldEventType.SpiritualTreasure)).TakeLast(2))
                sect.Memories.Add(new() { Text = log.Text, CreatedAtMonth = world.ElapsedMonths + 1, SourceEventIds = [log.Id] });
            // Keeps the twelve newest unedited memories; player-edited memories are never pruned
            // here.
            var excess = sect.Memories.Where(m => !m.PlayerEdited).OrderByDescending(m => m.CreatedAtMonth).Skip(12).ToHashSet();
            sect.Memories.RemoveAll(m => excess.Contains(m));
        }
    }

    private static void TickTravelDay(WorldState world, Random random, List<WorldEvent> events)
    {
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        var provinces = WorldQueryIndex.ProvinceLookup(world);
        AssignTreasureJourneys(world, events);
        AssignSecretRealmJourneys(world, adjacency);
        // Day stamp shared with LastMovedAtDay, so an army that already moved today is skipped.
        int daily = world.ElapsedMonths * DayStampMonthLength + world.Day;
        // Snapshot by id order; HasArmy below skips armies removed earlier in this same loop.
        foreach (var army in world.Armies.OrderBy(a => a.Id).ToArray())
        {
            if (!WorldQueryIndex.HasArmy(world, army) || army.LastMovedAtDay == daily) continue;
            if (TickTreasureExpeditionTravel(world, army, events)) continue;
            if (army.IsRetreating)
            {
                // Re-pick the retreat target when none is set, it is unknown, or it no longer
                // belongs to the army's sect.
                if (army.RetreatProvinceId is not int retreatId || !provinces.TryGetValue(retreatId, out var retreat) || retreat.CountryId != army.CountryId)
                    army.RetreatProvinceId = NearestSafeProvince(world, army, adjacency);
                if (army.RetreatProvinceId is int safe)
                {
                    // Retreat may only pass through the current province or own territory; on
                    // arrival the army stops retreating and heals, and with no owned province left
                    // it halts.
                    if (TravelTo(world, army, safe, "战败撤退", id => id == army.CurrentProvinceId || provinces[id].CountryId == army.CountryId))
                    { army.RetreatProvinceId = null; army.IsRetreating = false; army.Activity = "疗伤"; }
                }
                else { StopTravel(world, army); army.Activity = "无路可退"; }
                continue;
            }
            if (army.TreasureTargetId is int pursuedTreasureId && army.Activity == "守候灵宝" && !army.IsTraveling) continue;
            if (army.Activity == "集结待命" && world.GetCountry(army.CountryId)?.CurrentPolicy.Action == NationalAction.PrepareForWar) continue;
            // Destination priority is player order, then journey, then existing travel target.
            if ((army.PlayerDestinationProvinceId ?? army.JourneyProvinceId ?? army.TravelToProvinceId) is int dest)
            {
                if (!provinces.ContainsKey(dest)) { army.PlayerDestinationProvinceId = army.JourneyProvinceId = null; StopTravel(world, army); continue; }
                var treasure = world.SpiritualTreasures.FirstOrDefault(t => t.Id == army.TreasureTargetId && t.HolderId is null);
                // A step is blocked only when the province's owner is at war with the army's sect
                // and is not its attack target, unless it chases an unheld treasure, follows a
                // player order or is unaffiliated.
                bool SafePath(int id) => treasure is not null || army.PlayerDestinationProvinceId is not null || army.CountryId == 0 || provinces[id].CountryId == 0
                    || provinces[id].CountryId == army.CountryId || army.AttackCountryId == provinces[id].CountryId || !world.GetCountry(army.CountryId)!.AtWarWith.Contains(provinces[id].CountryId);
                // TravelTo returns true on arrival, which triggers CompleteJourney.
                if (TravelTo(world, army, dest, army.PlayerDestinationProvinceId is not null ? "遵天命调遣" : string.IsNullOrEmpty(army.JourneyPurpose) ? army.Activity : army.JourneyPurpose, SafePath, treasure?.CellIndex)) CompleteJourney(world, army, events);
                continue;
            }
            if (army.AttackCountryId is not null) continue;
            // Idle wandering needs no garrison office, health of at least 60, no pending secret
            // realm here, and a staggered day: e.g. day stamp 45 passes for Id 0 and Id 9 but not
            // Id 1.
            if (army.Office == "镇守" || army.Health < 60 || world.SecretRealms.Any(r => !r.Resolved && r.SelectedIds.Contains(army.Id) && r.ProvinceId == army.CurrentProvinceId) || (daily + army.Id * 17) % 9 != 0 || adjacency[army.CurrentProvinceId].Count == 0) continue;
            var sect = world.GetCountry(army.CountryId);
            // Neighbours held by war enemies are excluded, except that a warlike cultivator of
            // realm 1 or higher admits each one with an 18% chance.
            var desirable = adjacency[army.CurrentProvinceId].Select(id => provinces[id]).Where(p => (army.CountryId is 0 || sect?.AtWarWith.Contains(p.CountryId) != true || (army.Trait == "好战" && army.Realm >= 1 && random.NextDouble() < 0.18))).ToArray();
            if (desirable.Length > 0)
            {
                // Score is spirit energy plus 6 for own land plus 0–23 random, e.g. energy 12 on
                // own land scores 18 to 41.
                var land = desirable.OrderByDescending(p => p.SpiritEnergy + (p.CountryId == army.CountryId ? 6 : 0) + random.Next(24)).First();
                army.JourneyProvinceId = land.Id;
                army.JourneyPurpose = "游历寻访灵地";
                // The path filter allows only the current and chosen adjacent province, so this is
                // a single hop.
                TravelTo(world, army, land.Id, "游历寻访灵地", id => id == army.CurrentProvinceId || id == land.Id);
            }
        }
        // Drops participants whose armies no longer exist, then enrols selected, non-travelling
        // armies present in the realm's province.
        foreach (var realm in world.SecretRealms.Where(r => !r.Resolved)) foreach (var id in realm.ParticipantIds.ToArray()) if (WorldQueryIndex.Army(world, id) is null) realm.ParticipantIds.Remove(id);
        foreach (var realm in world.SecretRealms.Where(r => !r.Resolved))
            foreach (var a in WorldQueryIndex.ProvinceArmies(world, realm.ProvinceId).Where(a => realm.SelectedIds.Contains(a.Id) && !a.IsTraveling)) if (!realm.ParticipantIds.Contains(a.Id)) realm.ParticipantIds.Add(a.Id);
    }

    /// <summary>
    /// Breadth-first hop count; returns int.MaxValue when unreachable, and every reached id must be
    /// a key in adjacency.
    /// </summary>
    private static int Distance(int from, int to, Dictionary<int, HashSet<int>> adjacency)
    {
        if (from == to) return 0;
        var seen = new HashSet<int> { from };
        var queue = new Queue<(int Id, int Depth)>();
        queue.Enqueue((from, 0));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var id in adjacency[current.Id]) { if (!seen.Add(id)) continue; if (id == to) return current.Depth + 1; queue.Enqueue((id, current.Depth + 1)); }
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Closest owned province by hops, ties broken by lower id; null for unaffiliated armies or
    /// sects owning no land.
    /// </summary>
    private static int? NearestSafeProvince(WorldState world, FieldArmyState army, Dictionary<int, HashSet<int>> adjacency)
    {
        if (army.CountryId == 0) return null;
        return WorldQueryIndex.CountryProvinces(world, army.CountryId).OrderBy(p => Distance(army.CurrentProvinceId, p.Id, adjacency)).ThenBy(p => p.Id).Select(p => (int?)p.Id).FirstOrDefault();
    }

    // 宗门结盟/破盟：声誉与盟史物化为 DiplomaticMemory；背盟产生轻度敌意，不强制开战。
    internal static bool CanFormSectAlliance(WorldState world, CountryState first, CountryState second)
    {
        // No alliance with oneself, with a dead sect or across a war in either direction.
        if (first.Id == second.Id || !first.IsAlive || !second.IsAlive || first.AtWarWith.Contains(second.Id) || second.AtWarWith.Contains(first.Id)) return false;
        foreach (var m in new[] { DiplomaticMemory(first, second.Id), DiplomaticMemory(second, first.Id) })
            if (m is not null && (m.AllianceCooldownUntilMonth > world.ElapsedMonths || (m.LastConflictMonth >= world.ElapsedMonths - 1 && m.ConflictObservations > 0))) return false;
        return true;
    }
    internal static bool IsReliableSectAlly(WorldState world, int firstId, int secondId)
    {
        var a = world.GetCountry(firstId); var b = world.GetCountry(secondId);
        // Requires mutual listing, no war and relations of at least 25 both ways; a missing memory
        // does not block.
        if (a?.IsAlive != true || b?.IsAlive != true || !a.AlliedWith.Contains(secondId) || !b.AlliedWith.Contains(firstId) || a.AtWarWith.Contains(secondId) || b.AtWarWith.Contains(firstId) || a.Relations.GetValueOrDefault(secondId) < 25 || b.Relations.GetValueOrDefault(firstId) < 25) return false;
        return new[] { DiplomaticMemory(a, secondId), DiplomaticMemory(b, firstId) }.All(m => m is null || (m.Trust >= 25 && m.AllianceCooldownUntilMonth <= world.ElapsedMonths));
    }
    internal static void RecordSectAlliance(WorldState world, CountryState first, CountryState second, bool playerForced = false)
    {
        // A new alliance wipes conflict tracking and lifts trust to at least 45.
        var m = PairMemory(first, second); m.WasAllied = true; m.AllianceStartedAtMonth = world.ElapsedMonths; m.Trust = Math.Max(45, m.Trust); m.ConflictObservations = 0; m.ConflictProvinceId = null; m.ConflictKind = ""; m.LastConflictMonth = -1; m.DisputeAnnounced = m.StrainAnnounced = false;
        // A forced alliance drops the cooldown, lifts trust to 55 and sets both relations to the
        // lower of the two but at least 25, e.g. 10 and 40 become 25.
        if (playerForced) { m.AllianceCooldownUntilMonth = -1; m.Trust = Math.Max(55, m.Trust); m.LastObservedMonth = world.ElapsedMonths; int reputation = Math.Clamp(Math.Max(25, Math.Min(first.Relations.GetValueOrDefault(second.Id), second.Relations.GetValueOrDefault(first.Id))), -100, 100); first.Relations[second.Id] = second.Relations[first.Id] = reputation; }
        StorePairMemory(first, second, m);
    }

    internal static void RecordSectWarDeclaration(WorldState world, CountryState first, CountryState second, List<WorldEvent> events)
    {
        // Only a declaration against a listed ally counts as betrayal.
        if (!first.AlliedWith.Contains(second.Id) && !second.AlliedWith.Contains(first.Id)) return;
        // Betrayal blocks re-alliance for six months and cuts trust by 25, never below 0.
        var m = PairMemory(first, second); m.WasAllied = false; m.LastBreachMonth = world.ElapsedMonths; m.AllianceCooldownUntilMonth = world.ElapsedMonths + 6; m.Trust = Math.Max(0, m.Trust - 25);
        AdjustDiplomaticRelation(first, second, -15);
        StorePairMemory(first, second, m);
        AddEvent(world, events, WorldEventType.Alliance, first.Id, second.Id, first.Name + "向盟友" + second.Name + "动兵，旧约破裂，背盟使双方失去信任。", null, null, "AllianceBetrayed");
    }
}
