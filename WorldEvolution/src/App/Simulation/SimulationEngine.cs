/*
 * Builds a new world and advances it one month at a time. CreateNew sizes the map, generates
 * terrain and opening territory, adds countries with randomized statistics, then counts territory
 * and builds settlements. In AdvanceMonth, cultivation worlds go to a separate engine. For other
 * worlds, each living country in id order has a policy resolved, normalized and applied; then
 * growth, armies, wars and rebellions run. Ownership lives in Cells, and RecalculateTerritories
 * derives TerritoryCount and IsAlive from it, so it is re-run after each stage that can move
 * cells. Each month's Random is seeded from the world seed and the elapsed month count.
 */
using System.Collections.Generic;
using System.IO;

namespace WorldEvolution.App.Simulation;

public static class SimulationEngine
{
    /// <summary>
    /// Default map dimensions; at the minimum country count the automatic size equals exactly this
    /// 256 by 144.
    /// </summary>
    public const int MapWidth = 256;
    public const int MapHeight = 144;
    /// <summary>
    /// Country count used when a caller gives none; it must lie within the minimum and maximum
    /// below.
    /// </summary>
    public const int InitialCountryCount = 30;
    public const int MinimumInitialCountryCount = 10;
    public const int MaximumInitialCountryCount = 60;

    /// <summary>
    /// Returns a 16:9 map size. "auto" scales width with the square root of the country count,
    /// rounded up to a multiple of 128: 30 countries gives 256·√3/128 ≈ 3.46, ceiling 4, so 512 by
    /// 288; 10 gives 256 by 144; 60 gives 640 by 360.
    /// </summary>
    public static (int Width, int Height) OpeningMapSize(int countryCount, string mapSize = "auto")
    {
        // The count is checked before the size name, so a bad count throws even when a fixed size
        // is requested.
        if (countryCount is < MinimumInitialCountryCount or > MaximumInitialCountryCount)
            throw new ArgumentOutOfRangeException(nameof(countryCount), "开局宗门数量须为10至60个。");
        // A null size counts as empty and so as "auto"; names are trimmed and matched without
        // regard to case.
        switch ((mapSize ?? "").Trim().ToLowerInvariant())
        {
            case "" or "auto":
                int stages = (int)Math.Ceiling(MapWidth * Math.Sqrt(countryCount / 10D) / 128D);
                int autoWidth = 128 * stages;
                return (autoWidth, autoWidth * 9 / 16);
            case "small": return (384, 216);
            case "medium": return (512, 288);
            case "large": return (640, 360);
            default: throw new ArgumentException("请选择有效的地图大小。", nameof(mapSize));
        }
    }

    /// <summary>
    /// Returns null for an empty or "random" choice, which lets the terrain generator pick. Any
    /// other value must appear in TemplateNames after trimming only, so case is not folded here.
    /// </summary>
    internal static string? OpeningTerrainTemplate(string terrainTemplate)
    {
        string value = (terrainTemplate ?? "").Trim();
        if (value.Length == 0 || value == "random") return null;
        if (!FantasyMapTerrainGenerator.TemplateNames.Contains(value))
            throw new ArgumentException("请选择有效的地图形态。", nameof(terrainTemplate));
        return value;
    }

    /// <summary>
    /// Both options are validated before any state is built, so an invalid argument throws before
    /// generation starts. WorldId is a fresh Guid each call, while the country statistics below
    /// come only from the seed.
    /// </summary>
    public static WorldState CreateNew(int seed, string sharedBackground = "", int countryCount = InitialCountryCount,
        bool cultivationOpening = false, string terrainTemplate = "random", string mapSize = "auto")
    {
        (int mapWidth, int mapHeight) = OpeningMapSize(countryCount, mapSize);
        string? openingTemplate = OpeningTerrainTemplate(terrainTemplate);
        // This Random draws only the country attributes, in id order, so the same seed and count
        // give the same cultures, religions and starting numbers.
        var random = new Random(seed);
        var world = new WorldState
        {
            WorldId = Guid.NewGuid(), Seed = seed, MapGeometryVersion = 1, CoastlineVersion = 2,
            TerrainGenerationVersion = 2, IsCultivation = cultivationOpening, SharedBackground = sharedBackground,
            Width = mapWidth, Height = mapHeight, Cells = new int[mapWidth * mapHeight]
        };
        // Terrain must exist before territory placement, because PopulateOpening works on the
        // populated world.
        GeographyEngine.PopulateTerrain(world, preserveLandMask: false, openingTemplate);
        // The returned list holds one seed cell per country; index i is later paired with country
        // id i + 1.
        List<int> seeds = TerritoryGenerator.PopulateOpening(world, countryCount, cultivationOpening);

        // Ids run from 1 to countryCount. Ranges drawn: Economy 35–70, Stability 55–85, Military
        // 12–32, Technology 30–70, Treasury 60–130, since Next(n) yields 0 to n − 1.
        for (int i = 0; i < countryCount; i++)
        {
            world.Countries.Add(new CountryState
            {
                Id = i + 1,
                Name = $"未命名国家 {i + 1}",
                Color = ColorFor(i),
                Culture = Cultures[random.Next(Cultures.Length)],
                Religion = Religions[random.Next(Religions.Length)],
                Economy = 35 + random.Next(36),
                Stability = 55 + random.Next(31),
                Military = 12 + random.Next(21),
                Technology = 30 + random.Next(41),
                Treasury = 60 + random.Next(71),
                FoundedAtMonth = 0,
                PendingAiSetup = true,
                FoundingReason = "世界开局国家"
            });
        }
        // Territory is counted before settlements are built so each country's TerritoryCount and
        // IsAlive are set.
        RecalculateTerritories(world);
        // Maps country id to its seed cell, relying on the list order from PopulateOpening
        // matching the id order above.
        var seedToProvince = seeds.Select((cell, index) => (Seed: index + 1, Cell: cell)).ToDictionary(item => item.Seed, item => item.Cell);
        GeographyEngine.BuildSettlements(world, seedToProvince, preserveCountryPopulation: false);
        return world;
    }

    public static MonthResult AdvanceMonth(WorldState world, IReadOnlyDictionary<int, CountryDecision>? decisions = null)
    {
        // Cultivation worlds are handed off entirely; none of the steps below run for them.
        if (world.IsCultivation) return CultivationEngine.AdvanceMonth(world, decisions);
        ValidateMap(world);
        // Year and month are captured before the counters advance, so events and the result
        // describe the month being processed.
        int year = world.Year;
        int month = world.Month;
        var events = new List<WorldEvent>();
        var newCountryIds = new List<int>();
        var pendingCompleted = new List<CountryState>();
        // A snapshot of countries alive at the start of the month; rebels created later this month
        // do not act until the next one.
        var orderedCountries = world.Countries.Where(c => c.IsAlive).OrderBy(c => c.Id).ToArray();
        var random = new Random(MonthSeed(world.Seed, world.ElapsedMonths));

        foreach (CountryState country in orderedCountries)
        {
            // Precedence: a pending player policy, then a supplied decision for this id, then the
            // country's current policy.
            CountryDecision pendingPolicy = country.PendingPlayerPolicy;
            CountryDecision requested = pendingPolicy ?? (decisions != null && decisions.TryGetValue(country.Id, out CountryDecision? value)
                ? value : country.CurrentPolicy);
            // Normalization can turn the request into a default decision when its action or target
            // is not allowed right now.
            CountryDecision proposed = NormalizeDecision(world, country, requested);
            CountryDecision previous = country.CurrentPolicy;
            country.CurrentPolicy = proposed;
            // A player policy always gets an event. It is reported as carried out only when the
            // normalized action and target still match it; otherwise it is reported as blocked.
            if (pendingPolicy != null)
            {
                string pendingDescription = pendingPolicy.Action == proposed.Action &&
                    pendingPolicy.TargetCountryId == proposed.TargetCountryId
                    ? $"{country.Name}本月执行玩家指定方针：{ActionLabel(proposed.Action)}。"
                    : $"{country.Name}的玩家指定方针因局势变化未能执行。";
                events.Add(new WorldEvent { Year = year, Month = month, ElapsedMonth = world.ElapsedMonths + 1, Type = WorldEventType.Policy, CountryId = country.Id, OtherCountryId = proposed.TargetCountryId, Text = pendingDescription });
            }
            else if (previous.Action != proposed.Action || previous.TargetCountryId != proposed.TargetCountryId)
            {
                const WorldEventType type = WorldEventType.Policy;
                int countryId = country.Id;
                int? otherCountryId = proposed.TargetCountryId;
                string description = country.Name + "调整方针：" + ActionLabel(proposed.Action) + "。";
                var target = events;
                target.Add(new WorldEvent { Year = year, Month = month, ElapsedMonth = world.ElapsedMonths + 1, Type = type, CountryId = countryId, OtherCountryId = otherCountryId, Text = description });
            }
            ApplyPolicy(world, country, proposed, events);
            // The last applied policy and its month (ElapsedMonths + 1, the value after this month
            // ends) are kept on the country.
            country.LastAppliedPolicy = proposed.Clone();
            country.LastAppliedAtMonth = world.ElapsedMonths + 1;
            // The pending policy is used once; these countries are remembered so their policy can
            // be reset at the end of the month.
            if (pendingPolicy != null) { country.PendingPlayerPolicy = null; pendingCompleted.Add(country); }
        }

        // Territory is recounted after all policies, before growth reads per-country state.
        RecalculateTerritories(world);
        // Countries that lost all cells during policy application are skipped for growth.
        foreach (CountryState country in orderedCountries.Where(c => c.IsAlive)) ApplyNaturalGrowth(world, country);
        CampaignEngine.UpdateArmies(world, events);
        ResolveWars(world, random, events);
        // Wars can move cells, so territory is recounted before rebellions check TerritoryCount.
        RecalculateTerritories(world);
        ResolveRebellions(world, random, events, newCountryIds);
        RecalculateTerritories(world);
        // A player-chosen policy lasts one month; afterwards the country falls back to a default
        // decision.
        foreach (CountryState country in pendingCompleted) country.CurrentPolicy = new CountryDecision();

        world.Events.AddRange(events);
        // The month wraps from 12 to 1 and the year then increments.
        world.ElapsedMonths++;
        world.Month++;
        if (world.Month > 12) { world.Month = 1; world.Year++; }
        // Reflection is due once any living country past its AI setup has gone 36 or more months
        // since LastReflectedAtMonth.
        return new MonthResult
        {
            ProcessedYear = year,
            ProcessedMonth = month,
            Events = events,
            NewCountryIds = newCountryIds,
            ReflectionDue = world.Countries.Any(c => c.IsAlive && !c.PendingAiSetup && world.ElapsedMonths - c.LastReflectedAtMonth >= 36)
        };
    }

    /// <summary>
    /// Zeroes every count, then tallies each owner id found in Cells. Negative ids are skipped, as
    /// is 0 in cultivation worlds; any other id with no country throws. A country with no cells
    /// becomes not alive, and one with cells becomes alive again.
    /// </summary>
    public static void RecalculateTerritories(WorldState world)
    {
        foreach (CountryState country in world.Countries) country.TerritoryCount = 0;
        foreach (int owner in world.Cells)
        {
            if (owner < 0 || world.IsCultivation && owner == 0) continue;
            CountryState? country = world.GetCountry(owner);
            if (country == null) throw new InvalidDataException($"地图引用了不存在的国家 ID {owner}。");
            country.TerritoryCount++;
        }
        foreach (CountryState country in world.Countries) country.IsAlive = country.TerritoryCount > 0;
    }

    /// <summary>
    /// Upgrades an older save to version 3. Cultivation worlds are returned unchanged and keep
    /// their version.
    /// </summary>
    public static void UpgradeLegacyWorld(WorldState world)
    {
        if (world.IsCultivation) return;
        ValidateMap(world);
        RecalculateTerritories(world);
        if (world.WorldId == Guid.Empty) world.WorldId = Guid.NewGuid();
        // Saves before version 2 get terrain rebuilt over the existing land mask and settlements
        // rebuilt with country populations kept, and all wars are cleared.
        if (world.SaveVersion < 2)
        {
            GeographyEngine.PopulateTerrain(world, preserveLandMask: true);
            GeographyEngine.BuildSettlements(world, preserveCountryPopulation: true);
            world.Wars = [];
        }
        // Drainage is restored when it is missing or sized for a different map.
        if (world.RiverDownstream == null || world.RiverDownstream.Length != world.Cells.Length)
            GeographyEngine.RestoreMissingDrainage(world);
        world.SaveVersion = 3;
    }

    /// <summary>
    /// A country is never adjacent to itself. The scan covers the whole map and stops at the first
    /// cell of the first country that touches the second.
    /// </summary>
    public static bool AreAdjacent(WorldState world, int firstCountryId, int secondCountryId)
    {
        if (firstCountryId == secondCountryId) return false;
        // Geometry version 1 asks GeographyEngine for neighbours; other versions use the four grid
        // neighbours without wrapping at the edges.
        if (world.MapGeometryVersion == 1)
        {
            for (int cell = 0; cell < world.Cells.Length; cell++)
            {
                if (world.Cells[cell] != firstCountryId) continue;
                if (GeographyEngine.Neighbors(world, cell).Any(next => world.Cells[next] == secondCountryId)) return true;
            }
            return false;
        }
        for (int y = 0; y < world.Height; y++)
        {
            for (int x = 0; x < world.Width; x++)
            {
                if (world.Cells[y * world.Width + x] != firstCountryId) continue;
                if (x > 0 && world.Cells[y * world.Width + x - 1] == secondCountryId) return true;
                if (x < world.Width - 1 && world.Cells[y * world.Width + x + 1] == secondCountryId) return true;
                if (y > 0 && world.Cells[(y - 1) * world.Width + x] == secondCountryId) return true;
                if (y < world.Height - 1 && world.Cells[(y + 1) * world.Width + x] == secondCountryId) return true;
            }
        }
        return false;
    }

    // 处理方针校验逻辑。
    private static CountryDecision NormalizeDecision(WorldState world, CountryState country, CountryDecision proposed)
    {
        // A null decision or an undefined action becomes a default decision. Other changes are
        // made on a Clone of the request, and a null Reason becomes empty.
        if (proposed == null || !Enum.IsDefined(proposed.Action)) return new CountryDecision();
        var result = proposed.Clone();
        result.Reason ??= "";
        if (result.Action is NationalAction.DiplomaticOutreach or NationalAction.OfferAlliance or NationalAction.DeclareWar or NationalAction.SeekPeace)
        {
            // Targeted actions need a living country other than this one as target.
            CountryState? target = result.TargetCountryId is int targetId ? world.GetCountry(targetId) : null;
            if (target == null || !target.IsAlive || target.Id == country.Id) return new CountryDecision();
            // War needs an adjacent target not already at war with this country; peace needs an
            // existing war with the target.
            if (result.Action == NationalAction.DeclareWar && (country.AtWarWith.Contains(target.Id) || !AreAdjacent(world, country.Id, target.Id))) return new CountryDecision();
            if (result.Action == NationalAction.SeekPeace && !country.AtWarWith.Contains(target.Id)) return new CountryDecision();
        }
        else result.TargetCountryId = null;
        return result;
    }

    private static void ApplyPolicy(WorldState world, CountryState country, CountryDecision decision, List<WorldEvent> events)
    {
        // Territory is floored at 1 so the cost formula is never zero or negative.
        int territory = Math.Max(1, country.TerritoryCount);
        CountryState? MandatoryTarget()
        {
            // Normalization already checked that targeted actions carry a living target, so the
            // null-forgiving uses below rely on NormalizeDecision having run first.
            if (decision.TargetCountryId is not int targetId)
                return null;
            return world.GetCountry(targetId);
        }

        switch (decision.Action)
        {
            case NationalAction.DevelopEconomy:
                country.Economy = Clamp(country.Economy + 0.45);
                // Cost grows with territory up to a cap: 40 cells costs 1.0 a month, and 100 or
                // more cells cost 2.5.
                country.Treasury -= Math.Min(2.5, territory * 0.025);
                foreach (ProvinceState province in world.Provinces.Where(p => p.CountryId == country.Id))
                    province.Infrastructure = Clamp(province.Infrastructure + 0.30);
                break;
            case NationalAction.ReformGovernment:
                country.Stability = Clamp(country.Stability + 0.80);
                country.Treasury -= 1.5;
                foreach (ProvinceState province in world.Provinces.Where(p => p.CountryId == country.Id))
                    province.Loyalty = Clamp(province.Loyalty + 0.45);
                break;
            case NationalAction.BuildMilitary:
                country.Military = Clamp(country.Military + 0.70);
                country.Treasury -= 2.3;
                break;
            case NationalAction.PrepareForWar:
                country.Military = Clamp(country.Military + 0.9);
                country.Stability = Clamp(country.Stability - 0.12);
                country.Treasury -= 3.0;
                break;
            case NationalAction.DiplomaticOutreach:
                ShiftRelations(country, MandatoryTarget()!, 3);
                break;
            case NationalAction.OfferAlliance:
                {
                    CountryState other = MandatoryTarget()!;
                    ShiftRelations(country, other, 2);
                    // The +2 shift is applied before the relation check, so a relation of 18 is
                    // enough to ally. The Add result keeps an existing alliance from being
                    // recorded a second time.
                    if (!country.AtWarWith.Contains(other.Id) && GetRelation(country, other.Id) >= 20 && country.AlliedWith.Add(other.Id))
                    {
                        other.AlliedWith.Add(country.Id);
                        Record(WorldEventType.Alliance, country, other, $"{country.Name}与{other.Name}结盟。", events, world);
                    }
                    break;
                }
            case NationalAction.DeclareWar:
                {
                    CountryState other = MandatoryTarget()!;
                    // A declaration breaks any alliance in both directions, drops relations by 55
                    // and costs 1.5 stability before the campaign starts.
                    if (!country.AtWarWith.Contains(other.Id) && AreAdjacent(world, country.Id, other.Id))
                    {
                        country.AtWarWith.Add(other.Id);
                        other.AtWarWith.Add(country.Id);
                        country.AlliedWith.Remove(other.Id);
                        other.AlliedWith.Remove(country.Id);
                        ShiftRelations(country, other, -55);
                        country.Stability = Clamp(country.Stability - 1.5);
                        Record(WorldEventType.WarDeclared, country, other, $"{country.Name}向{other.Name}宣战。", events, world);
                        CampaignEngine.StartWar(world, country, other, events);
                    }
                    break;
                }
            case NationalAction.SeekPeace:
                {
                    CountryState other = MandatoryTarget()!;
                    if (country.AtWarWith.Contains(other.Id)) CampaignEngine.EndWar(world, country, other, events, "双方接受现有疆界");
                    break;
                }
        }
    }

    private static void ApplyNaturalGrowth(WorldState world, CountryState country)
    {
        bool atWar = country.AtWarWith.Count > 0;
        ProvinceState[] provinces = world.Provinces.Where(p => p.CountryId == country.Id).ToArray();
        if (provinces.Length == 0) return;
        long provinceTotal = provinces.Sum(p => p.Population);
        // Province populations are redistributed from the country total only when they differ by
        // more than one person per province.
        if (country.Population > 0 && Math.Abs(country.Population - provinceTotal) > provinces.Length)
            GeographyEngine.RedistributePopulation(world, country.Id, country.Population);

        // Falls back to the first province's capital cell when the country's capital city cannot
        // be found.
        int capitalCell = world.Cities.FirstOrDefault(c => c.Id == country.CapitalCityId)?.CellIndex ?? provinces[0].CapitalCell;
        double treasuryChange = 0;
        foreach (ProvinceState province in provinces)
        {
            BiomeKind biome = (BiomeKind)world.Biomes[province.CapitalCell];
            double biomeBonus = biome switch { BiomeKind.Plains or BiomeKind.Wetland => 1.25, BiomeKind.Forest => 1.08, BiomeKind.Steppe or BiomeKind.Hills => 0.85, BiomeKind.Desert or BiomeKind.Mountain or BiomeKind.Snow => 0.55, _ => 1.0 };
            double resourceBonus = province.Resource switch { "矿产" => 1.25, "渔业" => 1.12, "木材" => 1.08, "牧业" => 0.95, _ => 1.0 };
            // Monthly growth rate: at peace with Economy 50 on Plains it is 0.0005 + 0 +
            // 0.25·0.0004 = 0.0006, so 100 000 people become 100 060.
            double growth = (atWar ? -0.00055 : 0.00050) + (country.Economy - 50) / 120000 + (biomeBonus - 1) * 0.0004;
            if (!province.PopulationLocked)
                province.Population = Math.Max(100, (long)Math.Round(province.Population * (1 + growth)));
            // The cap is applied even to locked provinces.
            if (province.MaximumPopulation > 0) province.Population = Math.Min(province.Population, province.MaximumPopulation);
            CityState city = world.Cities.First(city => city.Id == province.CityId);
            city.Population = Math.Max(50, province.Population / 6);
            // Manhattan distance in cells between this province's capital and the country capital.
            int distance = Math.Abs(province.CapitalCell % world.Width - capitalCell % world.Width) + Math.Abs(province.CapitalCell / world.Width - capitalCell / world.Width);
            // With Stability 60, a core province, distance 14 and Treasury at least −30: 0.25 +
            // 0.08 − 0.06 = +0.27 loyalty.
            double loyaltyChange = (country.Stability - 50) * 0.025 + (province.CoreCountryId == country.Id ? 0.08 : -0.35) - Math.Max(0, distance - 10) * 0.015 + (country.Treasury < -30 ? -0.35 : 0);
            province.Loyalty = Clamp(province.Loyalty + loyaltyChange);
            treasuryChange += province.Population / 130000.0 * biomeBonus * resourceBonus * (0.7 + province.Infrastructure / 100.0) * (0.65 + country.Economy / 150.0);
        }
        country.Population = provinces.Sum(p => p.Population);
        double armyUpkeep = world.Armies.Where(a => a.CountryId == country.Id).Sum(a => a.Strength / 2800.0);
        // Income minus military and army upkeep, with the treasury kept between −100 and 10 000.
        country.Treasury = Math.Clamp(country.Treasury + treasuryChange - country.Military * 0.045 - armyUpkeep, -100, 10000);
        if (country.Treasury < -30) country.Stability = Clamp(country.Stability - 0.4);
        if (atWar) country.Stability = Clamp(country.Stability - 0.08);
        else country.Stability = Clamp(country.Stability + 0.025);
    }

    private static void ResolveWars(WorldState world, Random random, List<WorldEvent> events)
    {
        CampaignEngine.ResolveWars(world, random, events);
    }

    // 处理内乱状态刷新。
    private static void ResolveRebellions(WorldState world, Random random, List<WorldEvent> events, List<int> newCountries)
    {
        // Iterates a snapshot array because new rebel countries are added to the list during the
        // loop.
        Dictionary<int, HashSet<int>> adjacency = GeographyEngine.ProvinceAdjacency(world);
        Dictionary<int, ProvinceState> byId = world.Provinces.ToDictionary(p => p.Id);
        foreach (CountryState parent in world.Countries.Where(c => c.IsAlive).ToArray())
        {
            ProvinceState[] provinces = world.Provinces.Where(p => p.CountryId == parent.Id).ToArray();
            // Only countries with at least 3 provinces and 12 cells can split.
            if (provinces.Length < 3 || parent.TerritoryCount < 12) continue;
            ProvinceState lowest = provinces.MinBy(p => p.Loyalty)!;
            // Captured before the revolt lifts this province's loyalty to at least 55, so the
            // event text shows the value that caused it.
            double lowestLoyalty = lowest.Loyalty;
            if (parent.Stability >= 34 && lowest.Loyalty >= 35) continue;
            // With Stability 24 and lowest loyalty 25: 0.03 + 0.02 = 0.05, a 5% chance; odds are
            // held between 1% and 14%.
            double odds = Math.Clamp((34 - parent.Stability) * 0.003 + (35 - lowest.Loyalty) * 0.002, 0.01, 0.14);
            if (random.NextDouble() >= odds) continue;
            var selected = new List<ProvinceState> { lowest };
            foreach (int id in adjacency[lowest.Id].OrderBy(id => byId[id].Loyalty))
            {
                // At most three provinces leave, and always fewer than the parent owns, so the
                // parent keeps at least one.
                if (selected.Count >= Math.Min(3, provinces.Length - 1)) break;
                ProvinceState candidate = byId[id];
                // Neighbours join in ascending loyalty order, only if the parent still owns them
                // and their loyalty is below 47.
                if (candidate.CountryId == parent.Id && candidate.Loyalty < 47) selected.Add(candidate);
            }
            // New id is one above the highest existing id, so ids of dead countries are not
            // reused.
            int newCountryId = world.Countries.Max(c => c.Id) + 1;
            var selectedIds = selected.Select(p => p.Id).ToHashSet();
            foreach (ProvinceState province in selected)
            {
                province.CountryId = newCountryId; province.CoreCountryId = newCountryId; province.Loyalty = Math.Max(55, province.Loyalty);
            }
            int converted = 0;
            // Cells change owner by province membership, so the whole of each chosen province goes
            // to the rebel.
            for (int cell = 0; cell < world.Cells.Length; cell++)
            {
                if (!selectedIds.Contains(world.ProvinceIds[cell])) continue;
                world.Cells[cell] = newCountryId;
                converted++;
            }
            long populationMoved = selected.Sum(p => p.Population);
            parent.Population = Math.Max(100, parent.Population - populationMoved);
            double share = (double)selected.Count / provinces.Length;
            // At least 8% of military leaves: Military 40 with 2 of 5 provinces gives share 0.4,
            // so 16 moves and 24 stays.
            double militaryMoved = parent.Military * Math.Max(0.08, share);
            parent.Military = Clamp(parent.Military - militaryMoved);
            parent.Stability = Clamp(parent.Stability - 4);
            // If the capital's province left, the parent's most populous remaining province
            // becomes the capital.
            if (selected.Any(p => p.CityId == parent.CapitalCityId))
                parent.CapitalCityId = world.Provinces.Where(p => p.CountryId == parent.Id).MaxBy(p => p.Population)?.CityId ?? 0;
            var rebel = new CountryState
            {
                Id = newCountryId, Name = $"新国家 {newCountryId}", Color = ColorFor(newCountryId - 1), Culture = parent.Culture, Religion = parent.Religion,
                ParentCountryId = parent.Id, CapitalCityId = lowest.CityId, FoundedAtMonth = world.ElapsedMonths + 1, LastReflectedAtMonth = world.ElapsedMonths + 1,
                PendingAiSetup = true, FoundingReason = "从" + parent.Name + "的内部动乱中独立",
                Population = populationMoved, Economy = Clamp(parent.Economy * 0.84), Stability = 48, Military = Clamp(Math.Max(7, militaryMoved)),
                Technology = Clamp(parent.Technology * 0.92), Treasury = Math.Max(10, parent.Treasury * share)
            };
            rebel.Relations[parent.Id] = -55; parent.Relations[newCountryId] = -55;
            world.Countries.Add(rebel);
            // The rebel gets one army at its founding province with strength at least 300, e.g. 16
            // military moved gives 400.
            world.Armies.Add(new FieldArmyState { Id = world.Armies.Count == 0 ? 1 : world.Armies.Max(a => a.Id) + 1, CountryId = newCountryId, CurrentProvinceId = lowest.Id, HomeProvinceId = lowest.Id, Strength = Math.Max(300, militaryMoved * 25), Morale = 70 });
            CampaignEngine.RelocateInvalidArmies(world);
            WorldEvent rebellion = Record(WorldEventType.Rebellion, rebel, parent, $"{rebel.Name}因{parent.Name}的{lowest.Name}忠诚降至{lowestLoyalty:F0}而独立，控制{selected.Count}省、{converted}块领土。", events, world, lowest.Id);
            rebel.Memories.Add(new CountryMemory { Text = "本国从" + parent.Name + "内部动乱中独立，双方关系紧张。", SourceEventIds = [rebellion.Id], CreatedAtMonth = world.ElapsedMonths + 1 });
            newCountries.Add(newCountryId);
        }
    }

    // 处理国家关系基础逻辑。
    private static int GetRelation(CountryState country, int targetId) => country.Relations.GetValueOrDefault(targetId, 0);
    /// <summary>
    /// Changes both countries' view of each other by the same amount, each kept between −100 and
    /// 100.
    /// </summary>
    internal static void ShiftRelations(CountryState first, CountryState second, int amount)
    {
        first.Relations[second.Id] = Math.Clamp(GetRelation(first, second.Id) + amount, -100, 100);
        second.Relations[first.Id] = Math.Clamp(GetRelation(second, first.Id) + amount, -100, 100);
    }
    // 记录记录逻辑。
    private static WorldEvent Record(WorldEventType type, CountryState country, CountryState? other, string text, List<WorldEvent> events, WorldState world,
        int? provinceId = null)
    {
        // Stamped with the world's current year and month, which AdvanceMonth advances only after
        // all events are recorded.
        var evt = new WorldEvent { Year = world.Year, Month = world.Month, ElapsedMonth = world.ElapsedMonths + 1, Type = type, CountryId = country.Id, OtherCountryId = other?.Id, ProvinceId = provinceId, Text = text };
        events.Add(evt);
        return evt;
    }
    // 校验世界输入。
    private static void ValidateMap(WorldState world)
    {
        // Requires a positive size and exactly one owner entry per cell.
        if (world.Width <= 0 || world.Height <= 0 || world.Cells.Length != world.Width * world.Height)
            throw new InvalidDataException("地图尺寸或领土数据无效。");
    }
    /// <summary>
    /// Shared 0 to 100 range for economy, stability, military, technology, loyalty and
    /// infrastructure.
    /// </summary>
    private static double Clamp(double value) => Math.Clamp(value, 0, 100);
    // 计算月份种子。
    private static int MonthSeed(int seed, int elapsedMonths)
    {
        // Mixes the seed and month count with shifts, XOR and a multiply so each month gets its
        // own Random stream; unchecked lets the arithmetic wrap.
        unchecked
        {
            uint hash = (uint)seed ^ 0x9E3779B9U;
            hash ^= (uint)elapsedMonths + 0x85EBCA6BU + (hash << 6) + (hash >> 2);
            hash ^= hash >> 16;
            hash *= 0x7FEB352DU;
            hash ^= hash >> 15;
            return (int)hash;
        }
    }
    /// <summary>
    /// New countries draw these uniformly; rebels copy the parent's values instead.
    /// </summary>
    private static readonly string[] Cultures = ["河谷", "草原", "海岸", "山地", "森林", "高原"];
    private static readonly string[] Religions = ["祖灵信仰", "星辰信仰", "自然信仰", "太阳信仰", "世俗传统"];
    private static string ColorFor(int index)
    {
        // Hue steps 137.508 degrees per index modulo 360, then HSL with saturation 0.68 and
        // lightness 0.54 is converted to RGB. Index 0: chroma 0.6256, m 0.2272, giving #D93939.
        double hue = index * 137.508 % 360, saturation = .68, light = .54, chroma = saturation * (1 - Math.Abs(2 * light - 1)), x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1)), m = light - chroma / 2;
        var (r, g, b) = hue < 60 ? (chroma, x, 0d) : hue < 120 ? (x, chroma, 0d) : hue < 180 ? (0d, chroma, x) : hue < 240 ? (0d, x, chroma) : hue < 300 ? (x, 0d, chroma) : (chroma, 0d, x);
        int ToByte(double value) => (int)((value + m) * 255);
        return $"#{ToByte(r):X2}{ToByte(g):X2}{ToByte(b):X2}";
    }
    /// <summary>
    /// Any action not listed, including the default decision, is labelled as keeping the status
    /// quo.
    /// </summary>
    private static string ActionLabel(NationalAction action) => action switch
    {
        NationalAction.DevelopEconomy => "发展经济",
        NationalAction.ReformGovernment => "整顿内政",
        NationalAction.BuildMilitary => "扩军",
        NationalAction.PrepareForWar => "备战",
        NationalAction.DiplomaticOutreach => "外交接触",
        NationalAction.OfferAlliance => "寻求结盟",
        NationalAction.DeclareWar => "宣战",
        NationalAction.SeekPeace => "寻求和平",
        _ => "维持现状"
    };
}
