/*
 * Splits one province off a living country into a new rebel country and then repairs the world
 * state around that change. Trigger checks its inputs and builds the rebel from scaled-down parent
 * stats. It then moves the province and its map cells to the rebel, shrinks the parent, and makes
 * both sides hostile. Next it rehomes the parent's armies and gives the rebel its own army. Last,
 * RepairCampaigns ends or retargets the parent's wars whose front lines changed. All events go
 * into one list, get the current elapsed month, and are appended to world.Events only at the end.
 */
namespace WorldEvolution.App.Simulation;


public static class PlayerRebellionIntervention
{
    /// <summary>
    /// Throws if world is null, if the country is missing or dead, if the province is missing or
    /// belongs to another country, if it is the country's only province, or if the province map
    /// does not line up with the cells.
    /// </summary>
    public static PlayerRebellionResult Trigger(WorldState world, int countryId, int provinceId)
    {
        ArgumentNullException.ThrowIfNull(world);
        CountryState parent = world.GetCountry(countryId)
                              ?? throw new ArgumentException("所选国家不存在。", nameof(countryId));
        if (!parent.IsAlive) throw new InvalidOperationException("已灭亡的国家无法发生叛乱。");

        ProvinceState province = world.Provinces.FirstOrDefault(p => p.Id == provinceId)
                                 ?? throw new ArgumentException("所选省份不存在。", nameof(provinceId));
        if (province.CountryId != countryId)
            throw new ArgumentException("所选省份不属于该国家。", nameof(provinceId));

        // The parent keeps these provinces, so they must not be empty; later steps take the
        // parent's population and its new capital from them.
        ProvinceState[] remaining = world.Provinces
            .Where(p => p.CountryId == countryId && p.Id != provinceId)
            .ToArray();
        if (remaining.Length == 0)
            throw new InvalidOperationException("该国只有一个省份，无法挑动分离叛乱。");
        // The cell loop reads ProvinceIds by cell index, so the two arrays must be the same
        // length, and at least one cell must belong to the province.
        if (world.ProvinceIds.Length != world.Cells.Length || !world.ProvinceIds.Contains(provinceId))
            throw new InvalidOperationException("省份地图数据无效，无法触发叛乱。");

        // The new id is one more than the largest existing id; checked throws an OverflowException
        // at int.MaxValue instead of wrapping.
        int rebelId = world.Countries.Count == 0 ? 1 : checked(world.Countries.Max(c => c.Id) + 1);
        // The rebel counts as one more share, so 3 remaining provinces give a portion of 0.25.
        // With parent military 60 the shift is 15; with 19 remaining (0.05) the 0.08 floor gives
        // 4.8. A negative treasury shifts nothing.
        double portion = 1.0 / (remaining.Length + 1);
        double militaryShift = parent.Military * Math.Max(0.08, portion);
        double treasuryShift = Math.Max(0.0, parent.Treasury * portion);
        int elapsed = world.ElapsedMonths;
        string rebelName = DistinctRebelName(world, province);
        string capitalName = world.Cities.First(c => c.Id == province.CityId).Name;
        string reason = $"从{parent.Name}的{province.Name}叛乱中独立";

        var rebel = new CountryState
        {
            Id = rebelId,
            Name = rebelName,
            Color = ColorFor(rebelId - 1),
            CustomSetting = $"{rebelName}由{parent.Name}的{province.Name}发生叛乱后建立，以{capitalName}为首都。"
                            + $"继承{parent.Culture}文化与{parent.Religion}传统，建国初期与{parent.Name}关系紧张。",
            Culture = parent.Culture,
            Religion = parent.Religion,
            ParentCountryId = parent.Id,
            CapitalCityId = province.CityId,
            FoundedAtMonth = elapsed,
            LastReflectedAtMonth = elapsed,
            PendingAiSetup = false,
            FoundingReason = reason,
            Population = province.Population,
            Economy = Clamp(parent.Economy * 0.84),
            Stability = 48.0,
            Military = Clamp(Math.Max(7.0, militaryShift)),
            Technology = Clamp(parent.Technology * 0.92),
            Treasury = treasuryShift
        };

        province.CountryId = rebelId;
        province.CoreCountryId = rebelId;
        // Loyalty never drops here: it is raised to 55 if it was lower.
        province.Loyalty = Math.Max(55.0, province.Loyalty);
        int transferredTerritory = 0;
        // Rewrites every cell of the province to the rebel id and counts them for the event text.
        for (int i = 0; i < world.Cells.Length; i++)
        {
            if (world.ProvinceIds[i] != provinceId) continue;
            world.Cells[i] = rebelId;
            transferredTerritory++;
        }

        // Parent population is summed again from the remaining provinces rather than reduced by
        // the province's population.
        parent.Population = remaining.Sum(p => p.Population);
        parent.Military = Clamp(parent.Military - militaryShift);
        parent.Stability = Clamp(parent.Stability - 4.0);
        parent.Treasury -= treasuryShift;
        if (parent.CapitalCityId == province.CityId)
            parent.CapitalCityId = remaining.MaxBy(p => p.Population)!.CityId;

        parent.Relations[rebelId] = -55;
        rebel.Relations[parent.Id] = -55;
        world.Countries.Add(rebel);
        // Runs only after the cells, the province owner and the new country are all in place.
        SimulationEngine.RecalculateTerritories(world);

        // Parent armies homed in the lost province move home to the province of the parent's
        // capital, which may just have changed; targets on the lost province are cleared.
        int parentHomeProvince = world.Cities.First(c => c.Id == parent.CapitalCityId).ProvinceId;
        foreach (FieldArmyState army in world.Armies.Where(a => a.CountryId == parent.Id))
        {
            if (army.HomeProvinceId == provinceId) army.HomeProvinceId = parentHomeProvince;
            if (army.TargetProvinceId == provinceId) army.TargetProvinceId = null;
        }

        world.Armies.Add(new FieldArmyState
        {
            Id = world.Armies.Count == 0 ? 1 : checked(world.Armies.Max(a => a.Id) + 1),
            CountryId = rebelId,
            CurrentProvinceId = provinceId,
            HomeProvinceId = provinceId,
            Strength = Math.Max(300.0, militaryShift * 25.0),
            Morale = 70.0
        });
        CampaignEngine.RelocateInvalidArmies(world);

        WorldEvent rebellion = NewEvent(world, WorldEventType.Rebellion, rebel.Id, parent.Id, provinceId,
            $"玩家在{province.Name}挑动叛乱，{rebel.Name}脱离{parent.Name}独立，控制1省、{transferredTerritory}块领土。");
        // RepairCampaigns may add war-ending events to this list, and all of them get the same
        // elapsed month below.
        List<WorldEvent> events = [rebellion];
        rebel.Memories.Add(new CountryMemory
        {
            Text = $"本国从{parent.Name}的{province.Name}独立，双方关系紧张。",
            CreatedAtMonth = elapsed,
            SourceEventIds = [rebellion.Id]
        });

        RepairCampaigns(world, parent, events);
        foreach (WorldEvent worldEvent in events) worldEvent.ElapsedMonth = elapsed;
        world.Events.AddRange(events);
        return new PlayerRebellionResult(rebel.Id, rebellion, events);
    }

    /// <summary>
    /// Works on the borders after the split. A war on either side of the parent ends when no
    /// defender province borders the attacker. When the goal province now belongs to neither side,
    /// the goal moves to the most populous defender province on the front. Last, the parent makes
    /// peace with any living enemy it no longer borders.
    /// </summary>
    private static void RepairCampaigns(WorldState world, CountryState parent, List<WorldEvent> events)
    {
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        Dictionary<int, ProvinceState> byId = world.Provinces.ToDictionary(p => p.Id);
        foreach (WarCampaignState war in world.Wars.Where(w => w.AttackerId == parent.Id
                                                               || w.DefenderId == parent.Id).ToArray())
        {
            // The loop walks a snapshot of the wars, so a war that is no longer in world.Wars is
            // skipped.
            if (!world.Wars.Contains(war)) continue;
            CountryState attacker = world.GetCountry(war.AttackerId)!;
            CountryState defender = world.GetCountry(war.DefenderId)!;
            ProvinceState[] candidates = world.Provinces.Where(p => p.CountryId == defender.Id
                && adjacency[p.Id].Any(id => byId[id].CountryId == attacker.Id)).ToArray();
            if (candidates.Length == 0)
            {
                CampaignEngine.EndWar(world, attacker, defender, events, "叛乱改变边界，双方失去相接战线");
                continue;
            }

            // This is when the goal belonged to the lost province, which is now the rebel's.
            int goalOwner = byId[war.GoalProvinceId].CountryId;
            if (goalOwner != attacker.Id && goalOwner != defender.Id)
            {
                war.GoalProvinceId = candidates.MaxBy(p => p.Population)!.Id;
            }
        }

        foreach (var opponentId in parent.AtWarWith.ToArray())
        {
            CountryState? opponent = world.GetCountry(opponentId);
            if (opponent is null || !opponent.IsAlive) continue;
            bool adjacent = world.Provinces.Any(p => p.CountryId == parent.Id
                && adjacency[p.Id].Any(id => byId[id].CountryId == opponentId));
            if (!adjacent)
            {
                CampaignEngine.EndWar(world, parent, opponent, events, "叛乱改变边界，双方失去相接战线");
            }
        }
    }

    private static WorldEvent NewEvent(WorldState world, WorldEventType type, int countryId, int otherCountryId,
        int provinceId, string description)
    {
        return new WorldEvent
        {
            Year = world.Year,
            Month = world.Month,
            ElapsedMonth = world.ElapsedMonths,
            Type = type,
            CountryId = countryId,
            OtherCountryId = otherCountryId,
            ProvinceId = provinceId,
            Text = description
        };
    }

    /// <summary>
    /// Used only for 0–100 ratings; treasury and population are never clamped.
    /// </summary>
    private static double Clamp(double value) => Math.Clamp(value, 0.0, 100.0);

    private static string DistinctRebelName(WorldState world, ProvinceState province)
    {
        // If the name is taken, it tries " 2", then " 3", and so on, until no country has that
        // exact name.
        string baseName = province.Name + "独立邦";
        string name = baseName;
        int suffix = 2;
        while (world.Countries.Any(c => string.Equals(c.Name, name, StringComparison.Ordinal)))
            name = $"{baseName} {suffix++}";
        return name;
    }

    private static string ColorFor(int index)
    {
        // Hues step by the golden angle, and the result is converted from HSL to RGB with fixed
        // saturation and lightness. Index 0 gives hue 0, chroma 0.6256 and m 0.2272, which is
        // #D93939.
        double hue = index * 137.508 % 360.0;
        double saturation = 0.68;
        double light = 0.54;
        double chroma = saturation * (1 - Math.Abs(2 * light - 1));
        double x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
        double m = light - chroma / 2;
        (double r1, double g1, double b1) = hue switch
        {
            < 60 => (chroma, x, 0.0),
            < 120 => (x, chroma, 0.0),
            < 180 => (0.0, chroma, x),
            < 240 => (0.0, x, chroma),
            < 300 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x)
        };
        // The int casts cut off fractions, so 217.46 becomes 217 (D9).
        return $"#{(int)((r1 + m) * 255):X2}{(int)((g1 + m) * 255):X2}{(int)((b1 + m) * 255):X2}";
    }
}
