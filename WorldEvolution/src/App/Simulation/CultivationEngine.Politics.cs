/*
 * Runs the monthly sect politics of a cultivation world and the one-time upgrades of older saves.
 * For each living country, pressure wears down ambitious officers' loyalty, and a disloyal officer
 * with local backing who stays the chosen candidate for two straight monthly assessments breaks
 * away: a breadth-first pass picks the territory and RebelWithFaction founds the new sect.
 * UpgradeRealms, UpgradeSettlementSelection and UpgradeSettlementPlacement each check a version
 * field first and set it when they finish, so each runs once per world. The strategy helpers give
 * a day stamp, the ready power of a country, and a per-world neighbour map cached against the
 * adjacency instance and an ownership hash.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// Each new sect's id is added to newSects; sects created during this pass are not assessed
    /// until a later tick.
    /// </summary>
    private static void TickSectPolitics(WorldState world, Random random, List<WorldEvent> events, List<int> newSects)
    {
        // Once one country splits in this tick, every later country still gets loyalty pressure
        // but skips the split stage, because the check below resets its streak.
        var provincesChanged = false;
        var provinceAdjacency = GeographyEngine.ProvinceAdjacency(world);
        // The array is a snapshot, so a sect added by RebelWithFaction is not visited in this
        // loop, and ordering by id keeps the pass deterministic.
        foreach (var country in world.LivingCountries.OrderBy(c => c.Id).ToArray())
        {
            var politics = SectPolitics(world, country);
            if (politics.LastAssessmentMonth == world.ElapsedMonths) continue;
            // This is read before LastAssessmentMonth is overwritten; the streak below only grows
            // when the previous assessment was exactly one month ago.
            var attemptedLastMonth = politics.LastAssessmentMonth == world.ElapsedMonths - 1;
            politics.LastAssessmentMonth = world.ElapsedMonths;
            var localProvinces = world.Provinces.Where(p => p.CountryId == country.Id).ToArray();
            var armies = world.Armies.Where(a => a.CountryId == country.Id && !a.IsDead).ToArray();
            var leader = armies.FirstOrDefault(a => a.Office == "宗主");
            // The crisis window includes SuccessionUntilMonth itself.
            var successionCrisis = politics.SuccessionUntilMonth >= world.ElapsedMonths;
            if (leader is not null) politics.LastLeaderId = leader.Id;
            var gateOccupied = PoliticsGateOccupied(world, country, politics);
            // Loyalty erosion touches only officers with Ambition of 80 or more who are outside
            // the "宗主" office; the split search below uses the looser limit of 75.
            foreach (var officer in armies.Where(a =>
                         a.Office != "宗主" && a.Ambition >= 80
                         && PoliticsPersonAvailable(world, a)))
            {
                var strongerLeader = leader is not null && officer.Strength > leader.Strength * 1.25d;
                var unstable = officer.Loyalty < 75d || country.Stability < 65d;
                var locallyRecentConquest = localProvinces.FirstOrDefault(p => p.Id == officer.CurrentProvinceId) is { } officerProvince
                    && PoliticsRecentConquest(world, officerProvince);
                // Only an occupied gate adds pressure on its own; the other three need the officer
                // or the country to be unstable. Example: succession crisis (1.5) plus occupied
                // gate (2) gives 3.5, which is capped to 3 a month, and loyalty never drops below
                // 0.
                var pressure = (strongerLeader && unstable ? .8d : 0d)
                    + (successionCrisis && unstable ? 1.5d : 0d)
                    + (gateOccupied ? 2d : 0d)
                    + (locallyRecentConquest && unstable ? 1d : 0d);
                if (pressure > 0d)
                    officer.Loyalty = Math.Max(0d, officer.Loyalty - Math.Min(3d, pressure));
            }

            // A split needs at least 2 provinces, 4 living armies, a world below the sect limit,
            // 24 months since the last split, and, for a sect with a parent, 24 months since its
            // founding counted from next month; any failure also breaks the two-month streak.
            if (provincesChanged || localProvinces.Length < 2 || armies.Length < 4
                || world.LivingCountries.Count() >= AutomaticPoliticsSectLimit
                || world.ElapsedMonths - politics.LastSplitMonth < 24
                || country.ParentCountryId is not null && world.ElapsedMonths + 1 - country.FoundedAtMonth < 24)
            {
                politics.FactionPressureMonths = politics.FactionLeaderId = 0;
                continue;
            }

            FieldArmyState? candidate = null;
            ProvinceState? gate = null;
            FieldArmyState[] followers = [];
            var reason = "";
            // Officers are tried strongest first, ties by ambition and then id, and the first who
            // passes every check becomes the candidate.
            foreach (var officer in armies.Where(a => a.Office != "宗主"
                         && a.Ambition >= 75 && a.Loyalty < 45 && PoliticsPersonAvailable(world, a))
                         .OrderByDescending(a => a.Strength).ThenByDescending(a => a.Ambition).ThenBy(a => a.Id))
            {
                // The officer must stand in one of the country's own provinces other than the
                // capital's.
                var province = localProvinces.FirstOrDefault(p => p.Id == officer.CurrentProvinceId && p.CityId != country.CapitalCityId);
                if (province is null) continue;
                var strongerLeader = leader is not null && officer.Strength > leader.Strength * 1.25;
                var recentConquest = PoliticsRecentConquest(world, province);
                // At least one trigger is needed; Stability below 55 is enough on its own.
                if (!strongerLeader && !successionCrisis && !gateOccupied && !recentConquest && country.Stability >= 55) continue;
                // Up to min(8, armies/2) - 1 wingmen: with 4 armies that is 1, with 20 it is 7.
                // Since at least 4 armies passed the check above, at least one slot is always
                // allowed.
                var wingmen = armies.Where(a => a.Id != officer.Id && a.Office != "宗主" && a.Loyalty < 55
                    && a.CurrentProvinceId == province.Id && PoliticsPersonAvailable(world, a))
                    .OrderByDescending(a => a.Strength).ThenBy(a => a.Id)
                    .Take(Math.Max(0, Math.Min(8, armies.Length / 2) - 1)).ToArray();
                if (wingmen.Length == 0) continue;
                var splitPower = officer.Strength + wingmen.Sum(a => a.Strength);
                var loyalLocalPower = armies.Where(a => a.CurrentProvinceId == province.Id && a.Loyalty >= 55).Sum(a => a.Strength);
                // && binds tighter than ||, so a "镇守" only counts when posted to this very
                // province. Otherwise the split force must outweigh loyal local strength by 25%.
                var dutyHoldsGate = officer.Office == "长老"
                    || officer.Office == "镇守" && officer.OfficeProvinceId == province.Id
                    || splitPower > loyalLocalPower * 1.25d;
                if (province.Loyalty >= 55 && !dutyHoldsGate) continue;
                candidate = officer;
                gate = province;
                followers = wingmen;
                // The reason text follows a fixed priority: occupied gate, then succession crisis,
                // then stronger leader, then recent conquest, then the fallback.
                reason = gateOccupied ? "山门持续失守，地方门人不再信服宗门庇护"
                    : successionCrisis ? "宗主陨落后继任争议未息"
                    : strongerLeader ? "强势长老与宗主的权势争执扩大"
                    : recentConquest ? "新占地区尚未归心，地方门人争取自主传承"
                    : "宗门衰弱，地方门人不再服从";
                break;
            }

            if (candidate is null || gate is null)
            {
                politics.FactionPressureMonths = politics.FactionLeaderId = 0;
                continue;
            }

            // Each month a candidate is found, the origin province loses 3 loyalty, floored at 0,
            // which pushes it and its followers under the 55 limit.
            gate.Loyalty = Math.Max(0, gate.Loyalty - 3);
            // The streak continues only for the same candidate assessed in consecutive months.
            // Example: candidate 7 found in month 10 and again in month 11 gives 2 and splits; a
            // different candidate in month 11 restarts at 1.
            politics.FactionPressureMonths = attemptedLastMonth && politics.FactionLeaderId == candidate.Id
                ? politics.FactionPressureMonths + 1 : 1;
            politics.FactionLeaderId = candidate.Id;
            if (politics.FactionPressureMonths >= 2)
            {
                var selected = PoliticsFactionTerritory(
                    world, country, gate, [candidate, .. followers], provinceAdjacency);
                var faction = RebelWithFaction(world, country, gate, candidate, selected,
                    [candidate, .. followers], events, reason);
                politics.LastSplitMonth = world.ElapsedMonths;
                politics.FactionPressureMonths = politics.FactionLeaderId = 0;
                newSects.Add(faction.Id);
                provincesChanged = true;
            }
        }
    }

    /// <summary>
    /// Breadth-first from the origin, neighbours taken in ascending id order. A province joins if
    /// it is the country's own, is not the capital's, has loyalty below 55, and a follower holds
    /// office or stands there. The origin is always included.
    /// </summary>
    private static HashSet<int> PoliticsFactionTerritory(
        WorldState world, CountryState country, ProvinceState origin, FieldArmyState[] followers,
        Dictionary<int, HashSet<int>> adjacency)
    {
        // The limit keeps at least one province for the parent. With 2 provinces the limit is 1,
        // so only the origin is taken; with 5 or more it is 3.
        var limit = Math.Min(3, world.Provinces.Count(p => p.CountryId == country.Id) - 1);
        var selected = new HashSet<int> { origin.Id };
        var lookup = WorldQueryIndex.ProvinceLookup(world);
        var queue = new Queue<int>();
        queue.Enqueue(origin.Id);
        while (queue.Count > 0 && selected.Count < limit)
            foreach (var id in (adjacency.GetValueOrDefault(queue.Dequeue()) ?? []).Order())
            {
                var candidate = lookup[id];
                if (selected.Count >= limit || selected.Contains(id) || candidate.CountryId != country.Id
                    || candidate.CityId == country.CapitalCityId || candidate.Loyalty >= 55) continue;
                if (!followers.Any(a => a.OfficeProvinceId == id || a.CurrentProvinceId == id)) continue;
                selected.Add(id);
                queue.Enqueue(id);
            }
        return selected;
    }

    private static CountryState RebelWithFaction(
        WorldState w, CountryState old, ProvinceState province, FieldArmyState leader,
        HashSet<int> selected, FieldArmyState[] followers, List<WorldEvent> events, string reason)
    {
        // Taking the max over all countries plus one keeps the new id distinct from every existing
        // country.
        var id = w.Countries.Max(c => c.Id) + 1;
        var faction = NewSect(w, id, leader.Name + "宗", province,
            old.SectDisposition.GetValueOrDefault(),
            old.SectPath.GetValueOrDefault(), leader.Species);
        faction.ParentCountryId = old.Id;
        faction.FoundingReason = $"{reason}，{leader.Name}叛离{old.Name}，据{province.Name}立宗。";
        var heavenlyPath = PrimaryTechnique(old);
        if (heavenlyPath is not null) CopySectTechnique(w, faction, heavenlyPath, $"叛宗时从{old.Name}携出的传承");
        faction.CustomSetting = $"{faction.FoundingReason}自主传承，警惕母宗追讨。";
        // The faction gets 20% of the parent's non-negative treasury but at least 50, and the
        // parent pays that amount, floored at -100. Example: parent 1000 gives 200 and keeps 800;
        // parent -30 gives 50 and is left with -80.
        faction.Treasury = Math.Max(50, Math.Max(0, old.Treasury) * 0.2d); old.Treasury = Math.Max(-100, old.Treasury - faction.Treasury);
        foreach (var gate in w.Provinces.Where(p => selected.Contains(p.Id)))
        {
            // Every seized province restarts at 65 loyalty, above the 55 limit, so it cannot be
            // picked straight away by a later split.
            gate.CountryId = id; gate.Loyalty = 65d;
        }
        foreach (var person in followers)
        {
            // Followers already inside the new territory stay and settle; the rest are sent to the
            // founding province.
            Transfer(w, person, id, events); person.HomeProvinceId = province.Id;
            if (!selected.Contains(person.CurrentProvinceId))
                Move(w, person, province.Id, $"叛宗立派");
            else
            {
                person.TargetProvinceId = person.CurrentProvinceId; person.Activity = "立宗安顿";
            }
        }
        // The leader is given the "宗主" office only after every follower, the leader included, has
        // been transferred.
        Appoint(w, leader, "宗主", 0, events);
        faction.CultivationPolitics = new CultivationPoliticsState
        {
            MainGateProvinceId = province.Id, LastLeaderId = leader.Id,
            LastSplitMonth = w.ElapsedMonths, LastAssessmentMonth = w.ElapsedMonths
        };
        // Stamping both parent and child with LastSplitMonth puts each under the 24-month split
        // cooldown; LastAssessmentMonth set above makes the child skip this month.
        SectPolitics(w, old).LastSplitMonth = w.ElapsedMonths;
        if (old.CultivationStrategy is { } oldStrategy)
            oldStrategy.NeedsAssessment = true;
        // Ownership has just changed, so cells and derived values are refreshed before the event
        // and the adjacency test for war.
        SyncCells(w); Recalculate(w);
        old.Relations[id] = -70; faction.Relations[old.Id] = -70;
        AddEvent(w, events, WorldEventType.Rebellion, faction.Id, old.Id, $"{reason}，{leader.Name}叛离{old.Name}，{selected.Count}处地区与{followers.Length}名修士响应，建立{faction.Name}。", province.Id, leader.Id, "FactionSplit");
        // War starts at once only if the two sects share a border.
        if (SimulationEngine.AreAdjacent(w, old.Id, faction.Id)) StartWar(w, old, faction, events);
        return faction;
    }

    /// <summary>
    /// Moves version 0 realms (0 to 3) onto the current catalog, living and deceased alike. Every
    /// record is validated before any is changed, so bad data throws and leaves the world
    /// untouched.
    /// </summary>
    public static void UpgradeRealms(WorldState world)
    {
        if (!world.IsCultivation) return;
        if (world.CultivationRealmVersion == 1) return;
        if (world.CultivationRealmVersion is not 0) throw new InvalidDataException("不支持的修仙境界版本。");
        var people = world.Armies.Concat(world.Deceased).ToArray();
        if (people.Any(a => a.Realm is < 0 or > 3 || !double.IsFinite(a.Cultivation) || a.Cultivation < 0))
            throw new InvalidDataException("旧版修士境界或修为无效。");
        var oldRequirements = new[] { 160d, 420d, 1000d };
        foreach (var army in people)
        {
            var old = army.Realm;
            army.Realm = CultivationRealmCatalog.FromLegacyRealm(old);
            // Progress is kept as a fraction of the next breakthrough: old realm 1 with 210
            // cultivation is 210/420 = 0.5 of the new cost. Old realm 3 has no old requirement, so
            // it restarts at 0.
            army.Cultivation = old == 3 ? 0 : army.Cultivation / oldRequirements[old] * CultivationRealmCatalog.BreakthroughCost(army.Realm);
            UpdatePower(army);
        }
        world.CultivationRealmVersion = 1;
    }

    /// <summary>
    /// Counts cells per province as its area, builds one candidate per city, and marks the cities
    /// that MapSettlementSelection keeps as settlements.
    /// </summary>
    internal static void UpgradeSettlementSelection(WorldState world)
    {
        if (!world.IsCultivation || world.SettlementSelectionVersion >= 1) return;
        var areas = new Dictionary<int, int>();
        // Cells with province id 0 or below are not counted toward any area.
        foreach (var id in world.ProvinceIds)
            if (id > 0)
                areas[id] = areas.GetValueOrDefault(id) + 1;
        var provinces = WorldQueryIndex.ProvinceLookup(world);
        // Only capitals of living countries are flagged as capitals.
        var capitals = world.Countries.Where(c => c.IsAlive).Select(c => c.CapitalCityId).ToHashSet();
        var selected = WorldEvolution.Maps.MapSettlementSelection.Select(world.Cities.Select(city =>
        {
            var province = provinces[city.ProvinceId];
            return new WorldEvolution.Maps.MapSettlementSelection.Candidate
            {
                Id = city.Id, Owner = province.CountryId, Capital = capitals.Contains(city.Id),
                X = GeographyEngine.CellCenterX(world, city.CellIndex), Y = GeographyEngine.CellCenterY(world, city.CellIndex),
                Area = areas.GetValueOrDefault(province.Id), SpiritEnergy = province.SpiritEnergy,
                Biome = world.Biomes[city.CellIndex]
            };
        }), world.Width, world.Height, world.NovelOrigin is not null);
        foreach (var city in world.Cities) city.HasSettlement = selected.Contains(city.Id);
        world.SettlementSelectionVersion = 1;
    }

    /// <summary>
    /// Moves each province's city to an interior cell near the province centroid, favouring some
    /// biomes and spacing from cities already placed. Worlds with a NovelOrigin keep their layout
    /// and are only stamped.
    /// </summary>
    internal static void UpgradeSettlementPlacement(WorldState world)
    {
        if (!world.IsCultivation || world.SettlementPlacementVersion >= 1)
            return;
        if (world.NovelOrigin is not null)
        {
            world.SettlementPlacementVersion = 1;
            return;
        }

        // coast measures distance from sea or map edge; borders measures distance from the
        // province edge, staying inside the province.
        var coast = SettlementClearance(world, false);
        var borders = SettlementClearance(world, true);
        var regions = new Dictionary<int, List<int>>();
        for (var cell = 0; cell < world.Cells.Length; cell++)
        {
            // Negative cells belong to no region; the clearance pass and the port test both treat
            // them as sea.
            if (world.Cells[cell] < 0) continue;
            var provinceId = world.ProvinceIds[cell];
            if (!regions.TryGetValue(provinceId, out var region))
                regions[provinceId] = region = [];
            region.Add(cell);
        }

        var cities = world.Cities.ToDictionary(c => c.Id);
        var gates = world.Countries.Select(c => c.CapitalCityId).ToHashSet();
        var provinceGate = world.Provinces.ToDictionary(p => p.Id, p => p.CapitalCell);
        var placed = new List<int>();
        // Provinces holding a country capital go first, so the spacing penalty makes later cities
        // give way to them.
        foreach (var province in world.Provinces.OrderByDescending(p => gates.Contains(p.CityId)).ThenBy(p => p.Id))
        {
            if (!regions.TryGetValue(province.Id, out var region) ||
                !cities.TryGetValue(province.CityId, out var city)) continue;
            // The target depth is the deepest coast distance in the region, capped at 6. The
            // region's deepest cell always meets it, so interior is never empty; the same holds
            // for borderMargin, capped at 3.
            var seaMargin = Math.Min(6,
                region.Max(c => coast[c]));
            var interior = region.Where(c => coast[c] >= seaMargin).ToArray();
            var borderMargin = Math.Min(3, interior.Max(c => borders[c]));
            var centreX = region.Average(c => GeographyEngine.CellCenterX(world, c));
            var centreY = region.Average(c => GeographyEngine.CellCenterY(world, c));
            var cell = interior.Where(c => borders[c] >= borderMargin).MaxBy(cell =>
            {
                var dx = GeographyEngine.CellCenterX(world, cell) - centreX;
                var dy = GeographyEngine.CellCenterY(world, cell) - centreY;
                var terrainPreference = world.Biomes[cell] is (int)BiomeKind.Forest ? .06d
                    : world.Biomes[cell] is (int)BiomeKind.Plains or (int)BiomeKind.Wetland ? .12d : 0d;
                var settlementSpacing = placed.Count == 0 ? 0d :
                    Math.Max(0d, 6d - placed.Min(other => Math.Sqrt(Math.Pow(
                        GeographyEngine.CellCenterX(world, cell) - GeographyEngine.CellCenterX(world, other), 2) +
                        Math.Pow(GeographyEngine.CellCenterY(world, cell) - GeographyEngine.CellCenterY(world, other), 2))))
                    / 6d;
                // The score is the squared distance to the centroid divided by region size, plus a
                // biome bonus (0.12 plains or wetland, 0.06 forest), minus a spacing penalty of 1
                // at distance 0 falling to 0 at distance 6. Example: 3 units from the nearest
                // placed city costs 0.5.
                return -(dx * dx + dy * dy) / Math.Max(1, region.Count)
                    + terrainPreference - settlementSpacing;
            });
            province.CapitalCell = city.CellIndex = cell;
            // Port status is recomputed, since the new cell may or may not touch sea.
            city.IsPort = GeographyEngine.Neighbors(world, cell).Any(c => world.Cells[c] < 0);
            placed.Add(cell);
        }
        var provinces = WorldQueryIndex.ProvinceLookup(world);
        // People at rest within 2 units (squared distance at most 4) of the old city cell are
        // snapped to the new one and lose their queued daily route; travellers are left alone.
        foreach (var person in world.Armies.Where(a => a.HasMapPosition && !a.IsTraveling))
            if (provinceGate.TryGetValue(person.CurrentProvinceId, out var oldGate) &&
                provinces.TryGetValue(person.CurrentProvinceId, out var province) &&
                oldGate != province.CapitalCell &&
                Math.Pow(person.MapX - GeographyEngine.CellCenterX(world, oldGate), 2) +
                Math.Pow(person.MapY - GeographyEngine.CellCenterY(world, oldGate), 2) <= 4)
            {
                person.MapX = GeographyEngine.CellCenterX(world, province.CapitalCell);
                person.MapY = GeographyEngine.CellCenterY(world, province.CapitalCell);
                person.DailyTravelCells.Clear();
            }
        world.SettlementPlacementVersion = 1;
    }

    /// <summary>
    /// Multi-source breadth-first distance: sea is 0; land on the map edge, next to sea, or (with
    /// provinceEdges) next to another province is 1; each step outward adds 1. Cells never reached
    /// keep -1.
    /// </summary>
    private static int[] SettlementClearance(WorldState world, bool provinceEdges)
    {
        var distance = Enumerable.Repeat(-1, world.Cells.Length).ToArray();
        var queue = new Queue<int>();
        for (var cell = 0; cell < world.Cells.Length; cell++)
        {
            if (world.Cells[cell] < 0) distance[cell] = 0;
            else
            {
                var x = cell % world.Width;
                var y = cell / world.Width;
                if (x == 0 || y == 0 || x == world.Width - 1 || y == world.Height - 1 ||
                    GeographyEngine.Neighbors(world, cell).Any(next => world.Cells[next] < 0 ||
                        provinceEdges && world.ProvinceIds[next] != world.ProvinceIds[cell]))
                {
                    distance[cell] = 1;
                    queue.Enqueue(cell);
                }
            }
        }
        while (queue.TryDequeue(out var cell))
            foreach (var next in GeographyEngine.Neighbors(world, cell))
                if (distance[next] < 0 && (!provinceEdges || world.ProvinceIds[next] == world.ProvinceIds[cell]))
                {
                    distance[next] = distance[cell] + 1;
                    queue.Enqueue(next);
                }
        return distance;
    }

    /// <summary>
    /// A linear day counter: months times DayStampMonthLength plus the day within the month.
    /// </summary>
    private static int StrategyDay(WorldState w) =>
        w.ElapsedMonths * DayStampMonthLength + w.Day;

    /// <summary>
    /// Counts the strength of armies with at least 60 health that are neither retreating nor under
    /// a player destination, and whose loyalty is at least 20 or whose trait is "重义".
    /// </summary>
    internal static double StrategyReadyPower(WorldState w, int id) =>
        WorldQueryIndex.CountryArmies(w, id)
            .Where(a => a.Health >= 60d && !a.IsRetreating && a.PlayerDestinationProvinceId is null &&
                        (a.Loyalty >= 20d || a.Trait == "重义")).Sum(a => a.Strength);

    /// <summary>
    /// The per-world cache is rebuilt only when the adjacency dictionary is a different instance or
    /// the hash of (province id, owner) pairs changes.
    /// </summary>
    private static StrategyGeography StrategyMap(WorldState w)
    {
        var cache = StrategyGeographies.GetOrCreateValue(w);
        var provinceAdjacency = GeographyEngine.ProvinceAdjacency(w);
        var adjacency = !ReferenceEquals(cache.Adjacency, provinceAdjacency);
        if (adjacency) cache.Adjacency = provinceAdjacency;
        var ownership = new HashCode();
        foreach (var province in w.Provinces)
        {
            ownership.Add(province.Id);
            ownership.Add(province.CountryId);
        }
        var signature = ownership.ToHashCode();
        if (adjacency || cache.OwnerSignature != signature)
        {
            var lookup = WorldQueryIndex.ProvinceLookup(w);
            // Every country, dead ones included, gets a set; provinces whose owner is 0 or below
            // add no neighbours.
            cache.Neighbors = w.Countries.ToDictionary(c => c.Id, _ => new HashSet<int>());
            foreach (var province in w.Provinces.Where(p => p.CountryId > 0))
                foreach (var neighbor in cache.Adjacency.GetValueOrDefault(province.Id) ?? [])
                    if (lookup.TryGetValue(neighbor, out var other) && other.CountryId > 0 && other.CountryId != province.CountryId)
                        cache.Neighbors[province.CountryId].Add(other.CountryId);
            cache.OwnerSignature = signature;
        }
        return cache;
    }

    /// <summary>
    /// A plain pass-through to GeographyEngine.ProvinceAdjacency.
    /// </summary>
    private static Dictionary<int, HashSet<int>> StrategyProvinceAdjacency(WorldState w) =>
        GeographyEngine.ProvinceAdjacency(w);
}
