
/*
 * Runs the military side of the monthly simulation: standing field armies, provincial garrisons,
 * mobilized levies, and war campaigns between countries. UpdateArmies and ExpandArmies manage army
 * counts, strength, supply and peacetime positioning. ResolveWars first makes sure each pair of
 * countries in AtWarWith has a WarCampaignState, then lets each side's armies act through Act,
 * which marches or fights and can transfer provinces or annex a country. All state lives in
 * WorldState, so calls that move territory must be followed by RelocateInvalidArmies before any
 * code relies on armies standing on their owner's land. Events are stamped with ElapsedMonths + 1,
 * as are army moves and battle months.
 */
namespace WorldEvolution.App.Simulation;

internal static class CampaignEngine
{
    /// <summary>
    /// Splits the strongest army of each country into extra armies placed on unoccupied owned
    /// provinces, up to a target count that grows with territory and total strength.
    /// </summary>
    internal static void ExpandArmies(WorldState world)
    {
        if (world.Provinces.Count == 0) return;
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        var provinces = world.Provinces.ToDictionary(p => p.Id);
        foreach (var country in world.LivingCountries.OrderBy(c => c.Id))
        {
            var owned = world.Provinces.Where(p => p.CountryId == country.Id).ToArray();
            if (owned.Length == 0) continue;
            // Owned is non-empty here, so CapitalProvince finds a province and EnsureArmy creates
            // an army if none exists; the armies array below is therefore non-empty.
            EnsureArmy(world, country);
            var armies = world.Armies.Where(a => a.CountryId == country.Id).ToArray();
            var totalStrength = armies.Sum(a => a.Strength);
            // Example: 10 provinces give 1 + 9/3 = 4, total strength 1500 gives 1500/450 = 3, so 3
            // armies are desired; the result is clamped to 1..12.
            var desired = Math.Clamp(Math.Min(1 + (owned.Length - 1) / 3, (int)(totalStrength / 450)), 1, 12);
            var needed = desired - armies.Length;
            if (needed <= 0) continue;
            var source = armies.MaxBy(a => a.Strength)!;
            // Only half of the source may be split off, and each new army needs at least 200. For
            // example, a source of 1000 with 2 needed gives 1000*.5/200 = 2.5, truncated to 2.
            needed = Math.Min(needed, (int)(source.Strength * .5 / 200));
            if (needed <= 0) continue;
            // Each new army gets an equal part of half the source's strength. In the example above
            // that is 250 each, and the source keeps 500 once both are placed.
            var each = source.Strength * .5 / needed;
            var occupied = armies.Select(a => a.CurrentProvinceId).ToHashSet();
            var nextId = world.Armies.Max(a => a.Id) + 1;
            for (var i = 0; i < needed; i++)
            {
                // The score prefers provinces far from every occupied province (Manhattan distance
                // between capital cells, times 1000), adds 10000 for touching foreign land, then
                // uses population and a tiny lower-Id bonus as tie-breakers.
                var target = owned.Where(p => !occupied.Contains(p.Id)).MaxBy(p => occupied.Min(id => Math.Abs(provinces[id].CapitalCell % world.Width - p.CapitalCell % world.Width) + Math.Abs(provinces[id].CapitalCell / world.Width - p.CapitalCell / world.Width)) * 1000.0
                    + (adjacency[p.Id].Any(id => provinces[id].CountryId != country.Id) ? 10000 : 0)
                    + p.Population / 100000.0
                    - p.Id * .000001);
                // MaxBy returns null once every owned province holds an army, so fewer armies than
                // planned may be created and the source keeps the rest.
                if (target is null) break;
                source.Strength -= each;
                world.Armies.Add(new FieldArmyState
                {
                    Id = nextId++, CountryId = country.Id, CurrentProvinceId = target.Id,
                    HomeProvinceId = target.Id, UnitType = source.UnitType, Strength = each,
                    Morale = source.Morale, Supply = source.Supply
                });
                occupied.Add(target.Id);
            }
        }
    }

    /// <summary>
    /// Monthly army upkeep for every living country: garrison recruitment, mobilization or
    /// demobilization, reinforcement, supply, morale, and peacetime moves toward a chosen rival's
    /// border.
    /// </summary>
    internal static void UpdateArmies(WorldState world, List<WorldEvent> events)
    {
        if (world.Provinces.Count == 0) return;
        // Relocation and the one-time garrison setup run before adjacency is read, so every army
        // below starts on a province its country owns.
        RelocateInvalidArmies(world);
        InitializeProvincialForces(world);
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        var provinces = world.Provinces.ToDictionary(p => p.Id);
        RecruitGarrisons(world);
        foreach (var country in world.LivingCountries.OrderBy(c => c.Id))
        {
            // This runs before the country's armies are listed, so newly mobilized armies are
            // reinforced this month and disbanded ones are already gone.
            if (country.AtWarWith.Count > 0) MobilizeAtFront(world, country, adjacency, provinces, events);
            else DemobilizeAtPeace(world, country, adjacency, provinces, events);
            var armies = world.Armies.Where(a => a.CountryId == country.Id).OrderBy(a => a.Id).ToArray();
            if (armies.Length == 0) continue;
            // Fielded (non-mobilized) armies share one strength cap. The lowest-Id fielded army
            // gets half and the rest split the other half.
            var fielded = armies.Where(a => !a.IsMobilized).ToArray();
            var offensive = country.CurrentPolicy.Action is NationalAction.PrepareForWar or NationalAction.DeclareWar;
            // Same formula as the starting strength in EnsureArmy. Example: Military 50 and
            // population 1,000,000 give 1400 + 400 = 1800.
            var baseCap = Math.Max(400, country.Military * 28 + country.Population / 2500.0);
            var reinforcement = Math.Max(5, country.Military * (offensive ? 2.4 : .8));
            foreach (var army in armies)
            {
                if (army.IsMobilized) ReinforceMobilized(world, country, army, provinces);
                else
                {
                    var fieldedIndex = Array.IndexOf(fielded, army);
                    // Example with three fielded armies and baseCap 1800: the first may reach 900
                    // and each other 450, and each gains reinforcement times that same share.
                    var share = fielded.Length == 1 ? 1 : fieldedIndex == 0 ? .5 : .5 / (fielded.Length - 1);
                    var cap = baseCap * share;
                    // Reinforcement needs a positive treasury but deducts nothing from it here.
                    // The Min stops strength from overshooting the cap.
                    if (country.Treasury > 0 && army.Strength < cap) army.Strength = Math.Min(cap, army.Strength + reinforcement * share);
                }
                // Supply is recomputed each month from the army's distance to the capital through
                // owned land.
                army.Supply = SupplyAt(world, army, country, adjacency, provinces);
                army.Morale = Math.Min(100, army.Morale + (offensive ? 1.5 : .5));
                // At war, ResolveWars decides movement. Mobilized armies at peace are being walked
                // home by DemobilizeAtPeace, so their targets are left alone.
                if (country.AtWarWith.Count > 0 || army.IsMobilized) continue;
                army.TargetProvinceId = null;
                if (country.CurrentPolicy.Action != NationalAction.PrepareForWar) continue;
                // The rival is the bordering, non-allied living country with the worst relation
                // (missing entries count as 0), then the strongest military, then the lowest Id.
                var enemy = world.LivingCountries.Where(c => c.Id != country.Id && !country.AlliedWith.Contains(c.Id) && HaveBorder(world, country.Id, c.Id, adjacency, provinces)).OrderBy(c => country.Relations.GetValueOrDefault(c.Id, 0)).ThenByDescending(c => c.Military).ThenBy(c => c.Id).FirstOrDefault();
                if (enemy is null) continue;
                var border = world.Provinces.Where(p => p.CountryId == country.Id && adjacency[p.Id].Any(id => provinces[id].CountryId == enemy.Id)).Select(p => p.Id).ToHashSet();
                // Moves one province per month. Null means the army already stands on the border
                // or cannot reach it through owned land.
                var next = NextStepToFront(army.CurrentProvinceId, country.Id, border, adjacency, provinces);
                if (next is null) continue;
                MoveArmy(world, army, next.Value);
                army.TargetProvinceId = next;
                army.Supply = SupplyAt(world, army, country, adjacency, provinces);
                Record(world, events, WorldEventType.March, country, enemy, $"{country.Name}第{army.Id}军在本国{provinces[next.Value].Name}集结备战；补给{army.Supply:P0}。", next.Value);
            }
        }
    }

    /// <summary>
    /// The only place army position changes. It keeps the previous province and stamps the move
    /// with the same month number used on events.
    /// </summary>
    private static void MoveArmy(WorldState world, FieldArmyState army, int destination)
    {
        army.PreviousProvinceId = army.CurrentProvinceId;
        army.LastMovedAtMonth = world.ElapsedMonths + 1;
        army.CurrentProvinceId = destination;
    }

    /// <summary>
    /// Opens a campaign record between two countries. A pair already at war in either direction is
    /// ignored. AtWarWith is not changed here.
    /// </summary>
    internal static void StartWar(WorldState world, CountryState attacker, CountryState defender, List<WorldEvent> events)
    {
        if (world.Wars.Any(w => IsPair(w, attacker.Id, defender.Id))) return;
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        var provinces = world.Provinces.ToDictionary(p => p.Id);
        // The war goal is the defender province next to attacker land with the best value.
        // Example: 200,000 people, infrastructure 30 and the capital city give 200 + 60 + 300 =
        // 560.
        var goal = world.Provinces.Where(p => p.CountryId == defender.Id && adjacency[p.Id].Any(id => provinces[id].CountryId == attacker.Id))
            .ToArray().MaxBy(p => p.Population / 1000.0 + p.Infrastructure * 2 + (p.CityId == defender.CapitalCityId ? 300 : 0));
        // With no shared border there is no goal, and no campaign is created.
        if (goal is null) return;
        world.Wars.Add(new WarCampaignState
        {
            Id = world.Wars.Count == 0 ? 1 : world.Wars.Max(w => w.Id) + 1,
            AttackerId = attacker.Id, DefenderId = defender.Id, GoalProvinceId = goal.Id,
            StartedAtMonth = world.ElapsedMonths, LastBattleAtMonth = world.ElapsedMonths
        });
        EnsureArmy(world, attacker); EnsureArmy(world, defender);
        Record(world, events, WorldEventType.Mobilization, attacker, defender, attacker.Name + "将" + goal.Name + "列为战争目标，双方军队开始向边境集结。", goal.Id);
    }

    /// <summary>
    /// Ends a war in both directions: mutual AtWarWith entries, every campaign record for the pair,
    /// and all targets of both countries' armies.
    /// </summary>
    internal static void EndWar(WorldState world, CountryState first, CountryState second, List<WorldEvent> events, string reason)
    {
        first.AtWarWith.Remove(second.Id); second.AtWarWith.Remove(first.Id);
        world.Wars.RemoveAll(w => IsPair(w, first.Id, second.Id));
        foreach (var army in world.Armies.Where(a => a.CountryId == first.Id || a.CountryId == second.Id)) army.TargetProvinceId = null;
        Record(world, events, WorldEventType.Peace, first, second, $"{first.Name}与{second.Name}停战：{reason}。");
    }

    /// <summary>
    /// Monthly war step: creates missing campaign records, then resolves every campaign in Id
    /// order, with attacker armies acting before defender armies.
    /// </summary>
    internal static void ResolveWars(WorldState world, Random random, List<WorldEvent> events)
    {
        if (world.Provinces.Count == 0) return;
        foreach (var country in world.Countries.Where(c => c.IsAlive).OrderBy(c => c.Id))
            foreach (var targetId in country.AtWarWith.Where(id => id > country.Id).OrderBy(id => id).ToArray())
            {
                var target = world.GetCountry(targetId);
                if (target is not null && target.IsAlive && world.Wars.All(w => !IsPair(w, country.Id, targetId)))
                    StartWar(world, country, target, events);
            }
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        var provinces = world.Provinces.ToDictionary(p => p.Id);
        // Shared across all campaigns in this call, so an army acts at most once per month even
        // when its country fights several wars.
        var acted = new HashSet<int>();
        foreach (var war in world.Wars.ToArray().OrderBy(w => w.Id))
        {
            var attacker = world.GetCountry(war.AttackerId);
            var defender = world.GetCountry(war.DefenderId);
            if (attacker is null || defender is null || !attacker.IsAlive || !defender.IsAlive) { world.Wars.Remove(war); continue; }
            // A campaign whose fronts no longer touch ends with the current borders.
            if (!HaveBorder(world, attacker.Id, defender.Id, adjacency, provinces)) { EndWar(world, attacker, defender, events, "两国已无相接战线，维持现有疆界"); continue; }
            // Each Act can annex a country or end the war, so the loop stops as soon as the
            // campaign or either side is gone.
            foreach (var army in world.Armies.Where(a => a.CountryId == attacker.Id).ToArray().OrderBy(a => a.Id)) { if (!attacker.IsAlive || !defender.IsAlive || !world.Wars.Contains(war)) break; Act(world, attacker, defender, army, war, adjacency, provinces, random, events, acted); }
            if (!attacker.IsAlive || !defender.IsAlive || !world.Wars.Contains(war)) continue;
            foreach (var army in world.Armies.Where(a => a.CountryId == defender.Id).ToArray().OrderBy(a => a.Id)) { if (!attacker.IsAlive || !defender.IsAlive || !world.Wars.Contains(war)) break; Act(world, defender, attacker, army, war, adjacency, provinces, random, events, acted); }
            if (!attacker.IsAlive || !defender.IsAlive || !world.Wars.Contains(war)) continue;
            // Months are counted inclusively: a war started this month gives 1.
            var months = world.ElapsedMonths - war.StartedAtMonth + 1;
            var goal = provinces[war.GoalProvinceId];
            // A captured goal ends the war from the second month on. Otherwise the war ends as a
            // stalemate after 18 months if there has been no battle for 6 months.
            if (goal.CountryId == attacker.Id && months >= 2) { Record(world, events, WorldEventType.WarGoal, attacker, defender, attacker.Name + "夺取战争目标" + goal.Name + "，提出以现有占领线停战。", goal.Id); EndWar(world, attacker, defender, events, goal.Name + "已被攻占，双方保留现有控制区"); }
            else if (months >= 18 && world.ElapsedMonths - war.LastBattleAtMonth >= 6) EndWar(world, attacker, defender, events, "战线长期僵持，双方按现有控制区停火");
        }
    }

    /// <summary>
    /// Sends armies of living countries that stand on a missing or foreign province back to the
    /// capital's province, or else the first owned province, at a morale cost of 8 with a floor of
    /// 30.
    /// </summary>
    internal static void RelocateInvalidArmies(WorldState world)
    {
        var provinces = world.Provinces.ToDictionary(p => p.Id);
        foreach (var army in world.Armies)
        {
            var country = world.GetCountry(army.CountryId);
            if (country is null || !country.IsAlive) continue;
            if (!provinces.TryGetValue(army.CurrentProvinceId, out var current) || current.CountryId != country.Id)
            {
                MoveArmy(world, army, CapitalProvince(world, country) ?? world.Provinces.First(p => p.CountryId == country.Id).Id);
                army.TargetProvinceId = null;
                army.Morale = Math.Max(30, army.Morale - 8);
            }
        }
    }

    /// <summary>
    /// One army's turn in a war: march a step toward the front, or, if it leads the strongest stack
    /// on the border, fight for one adjacent enemy province.
    /// </summary>
    private static void Act(WorldState world, CountryState country, CountryState enemy, FieldArmyState army, WarCampaignState campaign,
        Dictionary<int, HashSet<int>> adjacency, Dictionary<int, ProvinceState> provinces, Random random, List<WorldEvent> events, HashSet<int> actedArmies)
    {
        // Already acted this month, either itself or as part of a stack led by another army.
        if (!actedArmies.Add(army.Id)) return;
        // Territory may have changed since the month began, so all misplaced armies are moved home
        // and this army's origin is read again.
        if (!provinces.TryGetValue(army.CurrentProvinceId, out var origin) || origin.CountryId != country.Id)
        {
            RelocateInvalidArmies(world);
            origin = provinces[army.CurrentProvinceId];
        }
        var border = world.Provinces.Where(p => p.CountryId == country.Id && adjacency[p.Id].Any(id => provinces[id].CountryId == enemy.Id)).Select(p => p.Id).ToHashSet();
        if (border.Count == 0) return;
        // Armies behind the front only march this turn and do not fight.
        if (!border.Contains(origin.Id))
        {
            var next = NextStepToFront(origin.Id, country.Id, border, adjacency, provinces);
            if (next is null) return;
            army.TargetProvinceId = next; MoveArmy(world, army, next.Value);
            army.Supply = SupplyAt(world, army, country, adjacency, provinces); army.Morale = Math.Min(100, army.Morale + 0.5);
            Record(world, events, WorldEventType.March, country, enemy, $"{country.Name}第{army.Id}军沿{provinces[next.Value].Name}向{enemy.Name}边境推进；补给{army.Supply:P0}。", next.Value);
            return;
        }
        var targets = adjacency[origin.Id].Select(id => provinces[id]).Where(p => p.CountryId == enemy.Id).ToArray();
        if (targets.Length == 0) return;
        // Example: the goal province on plains with 150,000 people scores 800 + 100 - 100 = 800.
        // Rough terrain subtracts 100 per point of its defense multiplier.
        var target = targets.MaxBy(p => (p.Id == campaign.GoalProvinceId ? 800 : 0) + (p.CityId == enemy.CapitalCityId ? 350 : 0)
            + p.Population / 1500.0 - TerrainDefense(world, p) * 100);
        army.TargetProvinceId = target.Id;
        army.Supply = SupplyAt(world, army, country, adjacency, provinces);
        var attackers = world.Armies.Where(a => a.CountryId == country.Id && a.CurrentProvinceId == origin.Id).ToArray();
        // Only the strongest army in the stack (lowest Id on ties) resolves the battle for all of
        // them. The others keep the target set above and return.
        if (attackers.OrderByDescending(a => a.Strength).ThenBy(a => a.Id).First().Id != army.Id) return;
        foreach (var allied in attackers) actedArmies.Add(allied.Id);
        var defenders = world.Armies.Where(a => a.CountryId == enemy.Id && a.CurrentProvinceId == target.Id).ToArray();
        // Attack scales with strength, morale (at least 30%), supply and technology, plus a random
        // factor of 0.85 to 1.15.
        var attackPower = attackers.Sum(a => a.Strength * Math.Max(.3, a.Morale / 100.0) * a.Supply) * (.8 + country.Technology / 200.0) * (.85 + random.NextDouble() * .3);
        // Defense has a base of 260 plus population, infrastructure, 70% of the garrison and
        // morale-weighted defending armies, multiplied by terrain and its own 0.85 to 1.15 roll.
        var defensePower = (260 + target.Population / 420.0 + target.Infrastructure * 2 + target.GarrisonStrength * .7 + defenders.Sum(a => a.Strength * a.Morale / 100.0 * .72))
            * TerrainDefense(world, target) * (.85 + random.NextDouble() * .3);
        var terrain = (BiomeKind)world.Biomes[target.CapitalCell];
        // Ties go to the defender.
        if (attackPower <= defensePower)
        {
            // A failed assault costs 6–12% of strength (floor 40) and 3 morale (floor 25). The
            // defenders lose only 4–6%.
            foreach (var attacker in attackers) { attacker.Strength = Math.Max(40, attacker.Strength * (.88 + random.NextDouble() * .06)); attacker.Morale = Math.Max(25, attacker.Morale - 3); }
            target.GarrisonStrength *= .94;
            foreach (var defender in defenders) defender.Strength *= .96;
            country.Military = Math.Max(0, country.Military - .25);
            Record(world, events, WorldEventType.Siege, country, enemy, $"{country.Name}第{army.Id}军进攻{target.Name}受阻；{terrain}地形与守军使防守占优，补给{army.Supply:P0}。", target.Id);
            return;
        }
        // Moves population between the countries' totals, at least 1 but never more than the
        // province holds, and not beyond what the enemy still has.
        var driven = Math.Min(Math.Max(1, enemy.Population), target.Population);
        // Casualties are 0.2–0.5% of the province's people, at least 80, and none if the
        // province's population is locked.
        var casualties = target.PopulationLocked ? 0L : Math.Max(80, (long)(target.Population * (.002 + random.NextDouble() * .003)));
        if (!target.PopulationLocked)
            target.Population = Math.Max(100, target.Population - casualties);
        if (target.MaximumPopulation > 0)
            target.Population = Math.Min(target.Population, target.MaximumPopulation);
        world.Cities.First(city => city.Id == target.CityId).Population = Math.Max(50, target.Population / 6);
        // The attacker gains the moved population minus casualties.
        country.Population += Math.Max(0, driven - casualties); enemy.Population = Math.Max(0, enemy.Population - driven);
        target.CountryId = country.Id; target.Loyalty = Math.Min(target.Loyalty, 38); target.GarrisonStrength = 0; target.LastConqueredAtMonth = world.ElapsedMonths + 1;
        // Repaints every map cell of the province with the new owner.
        for (int index = 0; index < world.Cells.Length; index++) if (world.ProvinceIds[index] == target.Id) world.Cells[index] = country.Id;
        // The whole stack advances into the province and loses 4–9% of its strength.
        foreach (var attacker in attackers) { MoveArmy(world, attacker, target.Id); attacker.Strength *= .91 + random.NextDouble() * .05; attacker.Morale = Math.Min(100, attacker.Morale + 1.5); }
        // Surviving defenders stay on what is now foreign land until RelocateInvalidArmies moves
        // them.
        foreach (var defender in defenders) defender.Strength *= .64;
        country.Military = Math.Max(0, country.Military - .12); enemy.Military = Math.Max(0, enemy.Military - .5); enemy.Stability = Math.Max(0, enemy.Stability - (target.CityId == enemy.CapitalCityId ? 3 : .7));
        // Example: capturing the goal with 100,000 people adds 4 + 15 = 19. The score is
        // subtracted when the war's defender wins the battle.
        var warScore = target.Population / 25000.0 + (target.Id == campaign.GoalProvinceId ? 15 : 4);
        campaign.AttackerWarScore += country.Id == campaign.AttackerId ? warScore : -warScore; campaign.LastBattleAtMonth = world.ElapsedMonths + 1;
        if (!campaign.ConqueredProvinceIds.Contains(target.Id)) campaign.ConqueredProvinceIds.Add(target.Id);
        Record(world, events, WorldEventType.Battle, country, enemy, $"{country.Name}第{army.Id}军在{target.Name}击败守军并占领全省；{terrain}地形、补给{army.Supply:P0}参与战力结算，约{casualties}人伤亡。", target.Id);
        // A fallen capital moves to the enemy's most populous remaining province, or to 0 if none
        // is left.
        if (target.CityId == enemy.CapitalCityId)
        {
            var replacement = world.Provinces.Where(p => p.CountryId == enemy.Id).MaxBy(p => p.Population);
            enemy.CapitalCityId = replacement?.CityId ?? 0;
            Record(world, events, WorldEventType.ProvinceChanged, country, enemy, replacement is null ? enemy.Name + "首都沦陷。" : enemy.Name + "首都沦陷，迁都" + world.Cities.First(city => city.Id == replacement.CityId).Name + "。", target.Id);
        }
        // The enemy survives, so its displaced armies are sent home now.
        if (world.Provinces.Any(p => p.CountryId == enemy.Id)) { RelocateInvalidArmies(world); return; }
        // Annexation clears the enemy from every country's war and alliance lists and deletes its
        // campaigns and armies. ResolveWars notices the missing campaign and stops.
        enemy.IsAlive = false; enemy.TerritoryCount = 0; enemy.Population = 0; enemy.CapitalCityId = 0;
        foreach (var third in world.Countries) { third.AtWarWith.Remove(enemy.Id); third.AlliedWith.Remove(enemy.Id); }
        enemy.AtWarWith.Clear(); enemy.AlliedWith.Clear(); world.Wars.RemoveAll(w => w.AttackerId == enemy.Id || w.DefenderId == enemy.Id); world.Armies.RemoveAll(a => a.CountryId == enemy.Id);
        Record(world, events, WorldEventType.Extinction, country, enemy, enemy.Name + "失去全部省份，被" + country.Name + "吞并。");
    }

    /// <summary>
    /// Returns any army of the country, creating one at the capital province only when it has none.
    /// Returns null if no capital province can be found.
    /// </summary>
    private static FieldArmyState? EnsureArmy(WorldState world, CountryState country)
    {
        var existing = world.Armies.FirstOrDefault(a => a.CountryId == country.Id);
        if (existing is not null) return existing;
        var capital = CapitalProvince(world, country);
        if (capital is null) return null;
        var army = new FieldArmyState { Id = world.Armies.Count == 0 ? 1 : world.Armies.Max(a => a.Id) + 1, CountryId = country.Id, CurrentProvinceId = capital.Value, HomeProvinceId = capital.Value, Strength = Math.Max(400, country.Military * 28 + country.Population / 2500.0) };
        world.Armies.Add(army);
        return army;
    }

    /// <summary>
    /// The capital city's province, whoever owns it now, otherwise the first province the country
    /// owns.
    /// </summary>
    private static int? CapitalProvince(WorldState world, CountryState country)
    {
        var capital = world.Cities.FirstOrDefault(c => c.Id == country.CapitalCityId);
        return capital?.ProvinceId ?? world.Provinces.FirstOrDefault(p => p.CountryId == country.Id)?.Id;
    }

    /// <summary>
    /// Breadth-first search through provinces owned by ownerId, starting at start. Returns the
    /// first step on a shortest path to any province in border, or null if start is itself in the
    /// set or none can be reached.
    /// </summary>
    private static int? NextStepToFront(int start, int ownerId, HashSet<int> border, Dictionary<int, HashSet<int>> adjacency, Dictionary<int, ProvinceState> provinces)
    {
        // previous maps each visited province to the one it was reached from. The -1 entry marks
        // start and ends the walk back.
        var queue = new Queue<int>(); var previous = new Dictionary<int, int> { [start] = -1 }; queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Walks back until the province whose predecessor is start, which is the single step
            // to take.
            if (border.Contains(current))
            {
                while (previous[current] != start && previous[current] >= 0) current = previous[current];
                return current == start ? null : current;
            }
            // Neighbors are visited in ascending Id, so paths of equal length resolve the same way
            // each run.
            foreach (var next in adjacency[current].OrderBy(id => id)) if (provinces[next].CountryId == ownerId && previous.TryAdd(next, current)) queue.Enqueue(next);
        }
        return null;
    }

    /// <summary>
    /// Supply falls by 0.075 per province of distance to the capital through owned land and rises
    /// with infrastructure at the army's position. The result is clamped to 0.45..1.05.
    /// </summary>
    private static double SupplyAt(WorldState world, FieldArmyState army, CountryState country, Dictionary<int, HashSet<int>> adjacency, Dictionary<int, ProvinceState> provinces)
    {
        var capital = CapitalProvince(world, country);
        // A country without a capital province gets a flat supply of 0.55.
        if (capital is null) return .55;
        var queue = new Queue<(int Id, int Distance)>(); var seen = new HashSet<int> { army.CurrentProvinceId }; queue.Enqueue((army.CurrentProvinceId, 0));
        while (queue.Count > 0)
        {
            var (id, distance) = queue.Dequeue();
            // Example: 4 steps away with infrastructure 70 gives 1 - .3 + .1 = 0.8.
            if (id == capital.Value) return Math.Clamp(1 - distance * .075 + provinces[army.CurrentProvinceId].Infrastructure / 700.0, .45, 1.05);
            foreach (var next in adjacency[id]) if (provinces[next].CountryId == country.Id && seen.Add(next)) queue.Enqueue((next, distance + 1));
        }
        // Cut off from the capital, supply is 0.42, below the 0.45 floor of any connected army.
        return .42;
    }

    /// <summary>
    /// Defense multiplier from the biome at the province's capital cell. It scales defense power in
    /// battles and lowers a province's appeal as an attack target.
    /// </summary>
    private static double TerrainDefense(WorldState world, ProvinceState province) => (BiomeKind)world.Biomes[province.CapitalCell] switch
    {
        BiomeKind.Mountain => 1.8, BiomeKind.Hills => 1.4, BiomeKind.Forest => 1.2,
        BiomeKind.Wetland or BiomeKind.Snow => 1.25, BiomeKind.Desert => 1.12, _ => 1
    };

    private static bool HaveBorder(WorldState world, int firstId, int secondId, Dictionary<int, HashSet<int>> adjacency, Dictionary<int, ProvinceState> provinces) =>
        world.Provinces.Any(p => p.CountryId == firstId && adjacency[p.Id].Any(id => provinces[id].CountryId == secondId));

    /// <summary>
    /// Matches a campaign between the two countries regardless of which one attacked.
    /// </summary>
    private static bool IsPair(WarCampaignState war, int firstId, int secondId) =>
        war.AttackerId == firstId && war.DefenderId == secondId || war.AttackerId == secondId && war.DefenderId == firstId;

    /// <summary>
    /// Events are stamped with ElapsedMonths + 1, the same month numbering as moves and battles.
    /// </summary>
    private static void Record(WorldState world, List<WorldEvent> events, WorldEventType type, CountryState country, CountryState other, string text, int? provinceId = null) =>
        events.Add(new WorldEvent { Year = world.Year, Month = world.Month, ElapsedMonth = world.ElapsedMonths + 1, Type = type, CountryId = country.Id, OtherCountryId = other.Id, ProvinceId = provinceId, Text = text });


    /// <summary>
    /// One-time setup gated by ArmySystemVersion. It fills missing or invalid home provinces and
    /// raises each living country's garrisons to at least 65% of capacity.
    /// </summary>
    internal static void InitializeProvincialForces(WorldState world)
    {
        if (world.ArmySystemVersion >= 1 || world.Provinces is null || world.Armies is null || world.Provinces.Count == 0) return;
        var provinces = world.Provinces.ToDictionary(p => p.Id);
        foreach (var army in world.Armies)
            if (army.HomeProvinceId == 0 || !provinces.ContainsKey(army.HomeProvinceId)) army.HomeProvinceId = army.CurrentProvinceId;
        foreach (var province in world.Provinces)
        {
            var owner = world.GetCountry(province.CountryId);
            if (owner is not null && owner.IsAlive)
                province.GarrisonStrength = Math.Max(province.GarrisonStrength, GarrisonCapacity(province, owner) * .65);
        }
        world.ArmySystemVersion = 1;
    }

    /// <summary>
    /// Capacity grows with the square root of population and with Military, clamped to 90..950.
    /// Example: 400,000 people and Military 40 give 80 + 20*9*1.0 = 260.
    /// </summary>
    private static double GarrisonCapacity(ProvinceState province, CountryState country)
        => Math.Clamp(80 + Math.Sqrt(Math.Max(0, province.Population) / 1000.0) * 9.0 * (.6 + country.Military / 100.0), 90, 950);

    /// <summary>
    /// Monthly garrison drift: excess garrison shrinks toward capacity, and garrisons below
    /// capacity recruit at the treasury's expense.
    /// </summary>
    private static void RecruitGarrisons(WorldState world)
    {
        foreach (var province in world.Provinces.OrderBy(p => p.Id))
        {
            var country = world.GetCountry(province.CountryId);
            if (country is null || !country.IsAlive) continue;
            var capacity = GarrisonCapacity(province, country);
            // Removes 12% of the excess each month, whatever the treasury.
            if (province.GarrisonStrength > capacity) { province.GarrisonStrength -= (province.GarrisonStrength - capacity) * .12; continue; }
            if (country.Treasury <= 0 || province.GarrisonStrength >= capacity) continue;
            var offensive = country.CurrentPolicy.Action is NationalAction.PrepareForWar or NationalAction.DeclareWar;
            // Growth per month is 2.5% of capacity, or 4.5% when preparing for or declaring war,
            // at least 2, and never past capacity. Example: capacity 260 at peace gives 6.5.
            var delta = Math.Min(capacity - province.GarrisonStrength, Math.Max(2, capacity * (offensive ? .045 : .025)));
            province.GarrisonStrength += delta;
            // Each man costs 1/220 of a treasury unit.
            country.Treasury -= delta / 220.0;
        }
    }

    /// <summary>
    /// At war, raises mobilized field armies from provincial garrisons, favoring provinces that
    /// border an enemy and then larger garrisons.
    /// </summary>
    private static void MobilizeAtFront(WorldState world, CountryState country, Dictionary<int, HashSet<int>> adjacency, Dictionary<int, ProvinceState> provinces, List<WorldEvent> events)
    {
        // Countries in debt beyond 50 raise no new levies.
        if (country.Treasury <= -50) return;
        var enemyIds = country.AtWarWith.Where(id => world.GetCountry(id)?.IsAlive == true).ToHashSet();
        if (enemyIds.Count == 0) return;
        var owned = world.Provinces.Where(p => p.CountryId == country.Id).ToArray();
        // Example: 12 provinces allow (12+4)/5 = 3 mobilized armies. The limit is clamped to 2..6.
        var maxMobilized = Math.Min(6, Math.Max(2, (owned.Length + 4) / 5));
        var current = world.Armies.Where(a => a.CountryId == country.Id && a.IsMobilized).ToArray();
        if (current.Length >= maxMobilized) return;
        var usedHomes = current.Select(a => a.HomeProvinceId).ToHashSet();
        var sources = owned.Where(p => !usedHomes.Contains(p.Id)).OrderByDescending(p => adjacency[p.Id].Any(id => enemyIds.Contains(provinces[id].CountryId))).ThenByDescending(p => p.GarrisonStrength).ThenBy(p => p.Id);
        // The lowest-Id enemy only names the other side in the mobilization event.
        var enemy = world.GetCountry(enemyIds.Min());
        var nextId = world.Armies.Count == 0 ? 1 : world.Armies.Max(a => a.Id) + 1;
        foreach (var province in sources)
        {
            if (current.Length >= maxMobilized) break;
            // Takes 65% of the garrison, up to 450. A garrison below about 185 yields less than
            // 120 and is skipped.
            var mobilized = Math.Min(450, Math.Floor(province.GarrisonStrength * .65));
            if (mobilized < 120) continue;
            province.GarrisonStrength -= mobilized;
            world.Armies.Add(new FieldArmyState { Id = nextId++, CountryId = country.Id, CurrentProvinceId = province.Id, HomeProvinceId = province.Id, IsMobilized = true, Strength = mobilized, Morale = 68, Supply = 1 });
            Record(world, events, WorldEventType.Mobilization, country, enemy, $"{country.Name}从{province.Name}驻军中动员{mobilized:0}人组成野战军。", province.Id);
            current = world.Armies.Where(a => a.CountryId == country.Id && a.IsMobilized).ToArray();
        }
    }

    /// <summary>
    /// Refills a mobilized army from its home garrison while the treasury is positive and the home
    /// is still owned. It stops at 80% of the home's garrison capacity.
    /// </summary>
    private static void ReinforceMobilized(WorldState world, CountryState country, FieldArmyState army, Dictionary<int, ProvinceState> provinces)
    {
        if (country.Treasury <= 0 || !provinces.TryGetValue(army.HomeProvinceId, out var home) || home.CountryId != country.Id) return;
        var capacity = GarrisonCapacity(home, country) * .8;
        // Each month takes at most 30 men or 8% of the home garrison, whichever is smaller.
        var taken = Math.Min(Math.Max(0, capacity - army.Strength), Math.Min(30, home.GarrisonStrength * .08));
        army.Strength += taken;
        home.GarrisonStrength -= taken;
    }

    /// <summary>
    /// At peace, walks each mobilized army one province per month toward its destination, then
    /// merges it into that province's garrison.
    /// </summary>
    private static void DemobilizeAtPeace(WorldState world, CountryState country, Dictionary<int, HashSet<int>> adjacency, Dictionary<int, ProvinceState> provinces, List<WorldEvent> events)
    {
        var returned = 0;
        foreach (var army in world.Armies.Where(a => a.CountryId == country.Id && a.IsMobilized).OrderBy(a => a.Id).ToArray())
        {
            // The destination is the home if still owned, otherwise the current province if owned,
            // otherwise the capital province.
            int? destination = provinces.TryGetValue(army.HomeProvinceId, out var home) && home.CountryId == country.Id ? home.Id
                : provinces.TryGetValue(army.CurrentProvinceId, out var current) && current.CountryId == country.Id ? current.Id : CapitalProvince(world, country);
            if (destination is null) continue;
            if (army.CurrentProvinceId != destination.Value)
            {
                var step = NextStepToFront(army.CurrentProvinceId, country.Id, new HashSet<int> { destination.Value }, adjacency, provinces);
                // A moving army is not disbanded until a later month, when it stands on its
                // destination.
                if (step is not null) { MoveArmy(world, army, step.Value); army.TargetProvinceId = destination; continue; }
                // With no owned path to the destination, the army disbands where it stands.
                destination = army.CurrentProvinceId;
            }
            provinces[destination.Value].GarrisonStrength += army.Strength;
            world.Armies.Remove(army);
            returned++;
        }
        // One summary event per country counts the armies disbanded this month. It has no other
        // country or province.
        if (returned > 0) events.Add(new WorldEvent { Year = world.Year, Month = world.Month, ElapsedMonth = world.ElapsedMonths + 1, Type = WorldEventType.Demobilization, CountryId = country.Id, Text = $"{country.Name}停战后有{returned}支野战军回归地方驻防。" });
    }
}
