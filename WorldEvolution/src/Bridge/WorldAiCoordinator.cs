/*
 * Connects the simulation's world state to an AI gateway. Each public method reads what it needs
 * from the world while holding the shared lock, awaits the model call with the lock released, then
 * writes results back under the lock. Country ids go to the gateway as invariant-culture strings
 * and are parsed back to ints on return. There are three workflows: monthly decisions, which are
 * built by BuildJevMonthRequest, sent, parsed by ParseJevDecisions and cached as records; naming
 * and memory setup for new countries; and memory reflection every 36 months. When the gateway
 * reports it cannot call models, each workflow exits early without any model call.
 */
using System.Globalization;
using WorldEvolution.App.AI;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Bridge;

/// <summary>
/// The caller supplies the lock object and shares it with other code that touches the same
/// WorldState, so every world read and write here goes through it.
/// </summary>
public sealed class WorldAiCoordinator(AiGateway gateway, object worldGate)
{
    private readonly AiGateway _gateway = gateway;
    private readonly object _worldGate = worldGate;
    /// <summary>
    /// Holds the records from the most recent successful decision call. It is replaced whole, never
    /// changed in place, and is reset to empty whenever a decision pass ends without a model call.
    /// </summary>
    private IReadOnlyList<JevCountryDecisionRecord> _lastSuccessfulDecisionRecords = [];

    /// <summary>
    /// Passes straight through to the gateway. It takes no lock and does not touch the world.
    /// </summary>
    public Task<string> NarrateAsync(string background, string[] facts, CancellationToken token) => _gateway.NarrateWorldAsync(background, facts, token);

    public IReadOnlyList<JevCountryDecisionRecord> LastSuccessfulDecisionRecords
    {
        get
        {
            // Copies under the lock, so the caller gets its own array that later assignments to
            // the field cannot affect.
            lock (_worldGate)
                return _lastSuccessfulDecisionRecords.ToArray();
        }
    }

    /// <summary>
    /// Convenience wrapper that drops the records and keeps only the decisions keyed by country id.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, CountryDecision>> DecideMonthAsync(WorldState world, CancellationToken cancellationToken)
        => (await DecideMonthWithRecordsAsync(world, cancellationToken)).Decisions;

    public async Task<MonthDecisionBatch> DecideMonthWithRecordsAsync(WorldState world, CancellationToken cancellationToken)
    {
        // With models unavailable, the cache is cleared and an empty batch is returned, so no
        // stale records outlive a month that had no decisions.
        if (!_gateway.CanCallModels)
        {
            lock (_worldGate) { _lastSuccessfulDecisionRecords = Array.Empty<JevCountryDecisionRecord>(); }
            return new MonthDecisionBatch(new Dictionary<int, CountryDecision>(), Array.Empty<JevCountryDecisionRecord>());
        }
        JevMonthRequest request;
        // Building the request reads many world collections, so it runs under the lock. The
        // awaited gateway call below runs without it, so the simulation is not blocked during the
        // model round trip.
        lock (_worldGate) request = BuildJevMonthRequest(world);
        // The request's Countries list holds only callers, meaning countries that are neither
        // awaiting setup nor holding a pending player policy. If every country is excluded, the
        // call is skipped and the cache is cleared.
        if (request.Countries.Count == 0)
        {
            lock (_worldGate) { _lastSuccessfulDecisionRecords = Array.Empty<JevCountryDecisionRecord>(); }
            return new MonthDecisionBatch(new Dictionary<int, CountryDecision>(), Array.Empty<JevCountryDecisionRecord>());
        }
        var response = await _gateway.DecideMonthAsync(request, cancellationToken);
        // These steps run only after the await completes. If the gateway throws, the cache keeps
        // the previous month's records.
        var decisions = ParseJevDecisions(response);
        var records = response.DecisionRecords.ToArray();
        lock (_worldGate) _lastSuccessfulDecisionRecords = records;
        return new MonthDecisionBatch(decisions, records);
    }

    /// <summary>
    /// Runs in two phases. Pending countries without a parent are named together in one batch call.
    /// Pending split-off countries, which have a parent, are then handled one call each.
    /// </summary>
    public async Task SetupPendingCountriesAsync(WorldState world, CancellationToken cancellationToken)
    {
        if (!_gateway.CanCallModels)
        {
            // This release-policy step is the only world change on the no-model path. Pending
            // flags stay set.
            lock (_worldGate) AiFeatureAvailability.ApplyReleasePolicy(world);
            return;
        }
        string background;
        AiCountrySeed[] pendingSeeds;
        lock (_worldGate)
        {
            background = world.SharedBackground;
            // Takes a snapshot of seed data for living, pending, parentless countries, so the
            // gateway call works from copies and not live state.
            pendingSeeds = world.Countries.Where(c => c.IsAlive && c.PendingAiSetup && !c.ParentCountryId.HasValue).Select(c => new AiCountrySeed
            {
                Id = c.Id.ToString(CultureInfo.InvariantCulture),
                Attributes = DescribeCountry(c),
                Geography = DescribeGeography(world, c)
            }).ToArray();
        }
        if (pendingSeeds.Length > 0)
        {
            var openingCountries = await _gateway.GenerateOpeningCountriesAsync(background, pendingSeeds, cancellationToken);
            lock (_worldGate)
            {
                foreach (var opening in openingCountries)
                {
                    // Response ids are strings. An entry whose id does not parse, or that names no
                    // existing country, is skipped, so that country stays pending and is seeded
                    // again on the next call.
                    if (!int.TryParse(opening.Id, out int id)) continue;
                    var country = world.GetCountry(id);
                    if (country == null) continue;
                    country.Name = opening.Name;
                    country.CustomSetting = opening.CustomSetting;
                    country.PendingAiSetup = false;
                }
            }
        }

        int[] newCountries;
        // Collected after phase one, so it sees the state phase one left behind. Only countries
        // with a parent qualify.
        lock (_worldGate) newCountries = world.Countries.Where(c => c.IsAlive && c.PendingAiSetup && c.ParentCountryId.HasValue)
            .Select(c => c.Id).ToArray();
        // The lock is released between building each seed and applying its result, so the country
        // is looked up again by id once the await returns.
        foreach (var countryId in newCountries)
        {
            AiNewCountrySeed seed;
            lock (_worldGate)
            {
                var child = world.GetCountry(countryId);
                // If the parent cannot be found, a fixed placeholder name and an empty setting are
                // sent instead.
                var origin = world.GetCountry(child.ParentCountryId!.Value);
                seed = new AiNewCountrySeed
                {
                    Id = child.Id.ToString(CultureInfo.InvariantCulture),
                    OriginCountryName = origin?.Name ?? "未知母宗",
                    OriginSetting = origin?.CustomSetting ?? "",
                    InheritedAttributes = DescribeCountry(child),
                    IndependenceReason = child.FoundingReason,
                    RecentActualEvents = world.GetCountryHistory(child.Id, child.FoundedAtMonth)
                        .Select(e => e.Text).ToArray()
                };
                // Read again on every iteration because the world may change while earlier awaits
                // run.
                background = world.SharedBackground;
            }
            var result = await _gateway.GenerateNewCountryAsync(background, seed, cancellationToken);
            lock (_worldGate)
            {
                var child = world.GetCountry(countryId);
                child.Name = result.Name;
                child.CustomSetting = result.CustomSetting;
                // Initial memories are matched by exact text against the live list. Each added
                // memory joins that list, so repeats within the result are dropped as well.
                foreach (var text in result.InitialMemories)
                    if (!child.Memories.Any(m => m.Text == text))
                        child.Memories.Add(new CountryMemory { Text = text, Enabled = true, CreatedAtMonth = world.ElapsedMonths });
                child.PendingAiSetup = false;
            }
        }
    }

    public async Task ReflectDueCountriesAsync(WorldState world, CancellationToken cancellationToken)
    {
        if (!_gateway.CanCallModels) return;
        int[] callerIds;
        // A country is due once 36 or more months have passed since its last reflection. For
        // example, a country last reflected at month 12 becomes due at ElapsedMonths 48. Countries
        // still awaiting setup are excluded.
        lock (_worldGate) callerIds = world.Countries.Where(c => c.IsAlive && !c.PendingAiSetup && world.ElapsedMonths - c.LastReflectedAtMonth >= 36).Select(c => c.Id).ToArray();
        foreach (var countryId in callerIds)
        {
            AiReflectionRequest request;
            bool hasActualEvents;
            lock (_worldGate)
            {
                var country = world.GetCountry(countryId);
                request = new AiReflectionRequest
                {
                    CountryId = country.Id.ToString(CultureInfo.InvariantCulture),
                    CountryName = country.Name,
                    WorldBackground = world.SharedBackground,
                    InitialSetting = country.CustomSetting,
                    CurrentState = DescribeCountry(country) + "；" + DescribeSituation(world, country),
                    ActualEventsSinceLastReflection = world.GetCountryHistory(country.Id, country.LastReflectedAtMonth + 1)
                        .Select(e => $"{e.Year}年{e.Month}月：{e.Text}").ToArray(),
                    ExistingMemories = country.Memories.Select(m => new AiMemorySnapshot
                    {
                        Id = m.Id.ToString(), Text = m.Text, Enabled = m.Enabled, UserEdited = m.PlayerEdited
                    }).ToArray(),
                    DeletedMemories = country.DeletedMemoryTexts.ToArray()
                };
                hasActualEvents = request.ActualEventsSinceLastReflection.Count > 0;
                // With no events, the timestamp advances without a model call. The country is then
                // not checked again for another 36 months.
                if (!hasActualEvents) country.LastReflectedAtMonth = world.ElapsedMonths;
            }
            if (!hasActualEvents) continue;

            var result = await _gateway.ReflectAsync(request, cancellationToken);

            // The timestamp is set only after the result is applied. If ReflectAsync throws, the
            // country stays due and is retried on a later call.
            lock (_worldGate)
            {
                var country = world.GetCountry(countryId);
                ApplyReflection(country, result, world.ElapsedMonths);
                country.LastReflectedAtMonth = world.ElapsedMonths;
            }
        }
    }

    private static JevMonthRequest BuildJevMonthRequest(WorldState world)
    {
        // Sorted by id so the world summary lists countries in a stable order. Every living
        // country appears in the summary, even those excluded from deciding.
        var aliveCountries = world.LivingCountries.OrderBy(c => c.Id).ToArray();
        var callers = aliveCountries.Where(c => !c.PendingAiSetup && c.PendingPlayerPolicy == null).ToArray();
        return new JevMonthRequest
        {
            WorldBackground = world.SharedBackground + (world.IsCultivation ? "\n人族与妖族共用境界、修炼、寿元、战斗、任职和宗门外交规则。种族是人物身份，不能因转宗或道路改变；妖族也能修仙道或魔道。\n" : "") + (world.IsCultivation && world.SpiritualTreasures.Count > 0 ? "\n灵宝的来历与叙事设定是世界观信息，请结合宗门风格与真实经历选择方针。设定中的传闻并非已发生的事件，也不自动改变修士数值。\n" + CultivationEngine.DescribeTreasures(world, null) : ""),
            WorldState = world.IsCultivation
                ? $"第{world.Year}年{world.Month}月；宗门概况：" + string.Join("；", aliveCountries.Select(c => $"{c.Id}:{c.Name}（{DescribeSect(world, c)}）"))
                : $"第{world.Year}年{world.Month}月；存活宗门：" + string.Join("；", aliveCountries.Select(c =>
                    $"{c.Id}:{c.Name}（领土{c.TerritoryCount}，人口{c.Population}，经济{c.Economy:F0}，战力{c.Military:F0}）")),
            Year = world.Year,
            Month = world.Month,
            Countries = callers.Select(country => new JevCountryRequest
            {
                CountryId = country.Id.ToString(CultureInfo.InvariantCulture),
                CountryName = country.Name,
                RawSetting = country.CustomSetting,
                StructuredState = world.IsCultivation ? DescribeSect(world, country) : DescribeCountry(country),
                CurrentSituation = DescribeSituation(world, country),
                CurrentPolicy = country.CurrentPolicy.Action +
                    (country.CurrentPolicy.TargetCountryId is int targetId
                        ? $"，目标 ID {targetId}"
                        : ""),
                PlayerGoal = country.PlayerGoal is { } goal ? new JevCountryGoal
                {
                    Text = goal.Text,
                    TargetCountryId = goal.TargetCountryId?.ToString(CultureInfo.InvariantCulture),
                    TargetCountryName = goal.TargetCountryId is int goalTargetId
                        ? world.GetCountry(goalTargetId)?.Name
                        : null,
                    TargetIsAlive = goal.TargetCountryId is int aliveTargetId
                        && world.GetCountry(aliveTargetId) is { IsAlive: true }
                } : null,
                RecentEvents = world.GetCountryHistory(country.Id, Math.Max(0, world.ElapsedMonths - 12))
                    .TakeLast(12)
                    .Select(e => e.Text)
                    .ToArray(),
                EnabledMemories = country.Memories.Where(m => m.Enabled).Select(m => m.Text).ToArray(),
                AvailableActions = BuildActionChoices(world, country)
            }).ToArray()
        };
    }

    private static IReadOnlyList<JevActionChoice> BuildActionChoices(WorldState world, CountryState country)
    {
        var choices = new List<JevActionChoice>
        {
            new() { Id = "economy", Description = "发展经济并投入灵石" },
            new() { Id = "reform", Description = "整顿内政，改善稳定" },
            new() { Id = "military", Description = "扩充军备" },
            new() { Id = "prepare", Description = "为战争备战" }
        };
        // Only the descriptions change. The ids stay the same, so ParseJevDecisions handles both
        // modes in the same way.
        if (world.IsCultivation)
        {
            choices[0] = new() { Id = "economy", Description = "经营灵脉，积累灵石" };
            choices[1] = new() { Id = "reform", Description = "整顿宗门，提高凝聚力" };
            choices[2] = new() { Id = "military", Description = "培养修士，积累传承" };
            choices[3] = new() { Id = "prepare", Description = "集结修士，准备征伐" };
        }
        var others = world.LivingCountries.Where(c => c.Id != country.Id).ToArray();
        var adjacent = others.Where(c => SimulationEngine.AreAdjacent(world, country.Id, c.Id)).ToArray();
        var goalTargetId = country.PlayerGoal?.TargetCountryId;
        // Targets are chosen by priority: the player goal's target, then war enemies, then
        // neighbours, then all others by relation score from highest down, with a missing score
        // counting as 0. DistinctBy keeps each country's first occurrence. Because the relation
        // list covers every other country, the result has min(4, others) targets.
        var targets = (goalTargetId is int gt ? others.Where(c => c.Id == gt) : Enumerable.Empty<CountryState>())
            .Concat(others.Where(c => country.AtWarWith.Contains(c.Id)))
            .Concat(adjacent)
            .Concat(others.OrderByDescending(c => country.Relations.GetValueOrDefault(c.Id, 0)))
            .DistinctBy(c => c.Id)
            .Take(4)
            .ToArray();
        // Every target gets outreach. A target not at war also gets alliance. A target at war gets
        // peace instead of war. War is offered only to a neighbour not at war. For example, a
        // neighbour at peace gets outreach, alliance and war.
        for (int i = 0; i < targets.Length; i++)
        {
            var target = targets[i];
            choices.Add(new() { Id = $"outreach:{target.Id}", Description = $"与{target.Name}进行外交接触" });
            if (!country.AtWarWith.Contains(target.Id))
                choices.Add(new() { Id = $"alliance:{target.Id}", Description = $"向{target.Name}提议结盟" });
            if (country.AtWarWith.Contains(target.Id))
                choices.Add(new() { Id = $"peace:{target.Id}", Description = $"寻求与{target.Name}停战" });
            else if (adjacent.Any(c => c.Id == target.Id))
                choices.Add(new() { Id = $"war:{target.Id}", Description = $"向接壤的{target.Name}宣战" });
        }
        return choices;
    }

    private static IReadOnlyDictionary<int, CountryDecision> ParseJevDecisions(JevMonthResult response)
    {
        var decisions = new Dictionary<int, CountryDecision>();
        foreach (var item in response.Decisions)
        {
            // Entries with a non-numeric country id, or with hold_policy, add nothing, so those
            // countries have no key in the result.
            if (!int.TryParse(item.CountryId, out int callerId) || item.ActionId == "hold_policy") continue;
            // Splits at the first colon only. "war:7" gives the prefix "war" and target 7,
            // "economy" gives no target, and a non-numeric suffix gives a null target.
            var parts = item.ActionId.Split(':', 2);
            int? target = parts.Length == 2 && int.TryParse(parts[1], out int parsed) ? parsed : null;
            // Any prefix not listed maps to Hold.
            NationalAction action = parts[0] switch
            {
                "economy" => NationalAction.DevelopEconomy,
                "reform" => NationalAction.ReformGovernment,
                "military" => NationalAction.BuildMilitary,
                "prepare" => NationalAction.PrepareForWar,
                "outreach" => NationalAction.DiplomaticOutreach,
                "alliance" => NationalAction.OfferAlliance,
                "war" => NationalAction.DeclareWar,
                "peace" => NationalAction.SeekPeace,
                _ => NationalAction.Hold
            };
            // If the response has two entries for the same country, the later one overwrites the
            // earlier.
            decisions[callerId] = new CountryDecision { Action = action, TargetCountryId = target };
        }
        return decisions;
    }

    /// <summary>
    /// A fixed-order attribute string with one decimal place, used in setup seeds, reflection state
    /// and non-cultivation requests.
    /// </summary>
    private static string DescribeCountry(CountryState country) =>
        $"风格：{country.Culture}；道路：{country.Religion}；领土：{country.TerritoryCount}；" +
        $"人口：{country.Population}；经济：{country.Economy:F1}；稳定：{country.Stability:F1}；" +
        $"战力：{country.Military:F1}；传承：{country.Technology:F1}；灵石：{country.Treasury:F1}";

    /// <summary>
    /// Adds up the spirit energy of provinces the sect owns. Its armies are counted twice, once
    /// grouped by species and once by realm, with the realm key used as an index into RealmNames.
    /// The treasure suffix appears only when treasures exist.
    /// </summary>
    private static string DescribeSect(WorldState w, CountryState c)
    {
        return $"风格{c.Culture}，道路{c.Religion}，灵石{c.Treasury:0}，凝聚{c.Stability:0}，" +
            $"灵气{w.Provinces.Where(p => p.CountryId == c.Id).Sum(p => p.SpiritEnergy):0}，" +
            $"成员身份{string.Join("、", w.Armies.Where(a => a.CountryId == c.Id).GroupBy(a => a.Species).Select(g => $"{CultivationEngine.SpeciesLabel(g.Key)}{g.Count()}名"))}，" +
            $"{string.Join("、", w.Armies.Where(a => a.CountryId == c.Id).GroupBy(a => a.Realm).Select(g => $"{CultivationEngine.RealmNames[g.Key]}{g.Count()}人"))}" +
            (w.SpiritualTreasures.Count > 0 ? $"；灵宝与传闻：{CultivationEngine.DescribeTreasures(w, c.Id)}" : "");
    }

    /// <summary>
    /// Neighbours show their relation score, which defaults to 0. Enemies or allies missing from
    /// the world fall back to their numeric id.
    /// </summary>
    private static string DescribeSituation(WorldState world, CountryState country)
    {
        var neighbors = world.LivingCountries.Where(c => c.Id != country.Id &&
            SimulationEngine.AreAdjacent(world, country.Id, c.Id))
            .Select(c => $"{c.Name}(ID {c.Id}，关系{country.Relations.GetValueOrDefault(c.Id)})");
        var wars = country.AtWarWith.Select(id => world.GetCountry(id)?.Name ?? id.ToString());
        var allies = country.AlliedWith.Select(id => world.GetCountry(id)?.Name ?? id.ToString());
        return $"邻宗：{string.Join("、", neighbors)}；交战：{string.Join("、", wars)}；盟友：{string.Join("、", allies)}";
    }

    /// <summary>
    /// Places the country by the centroid of the cells it owns. Index i maps to x = i % Width and y
    /// = i / Width, and each average is scaled to 0–1. Values below 0.34 or above 0.66 pick the
    /// edge region and anything else is the centre. For example, on a 10×10 map, cells 3 and 7 give
    /// x 0.5, which is the centre.
    /// </summary>
    private static string DescribeGeography(WorldState world, CountryState country)
    {
        var territory = Enumerable.Range(0, world.Cells.Length)
            .Where(i => world.Cells[i] == country.Id).ToArray();
        if (territory.Length == 0) return "无领土";
        double averageX = territory.Average(i => (double)(i % world.Width)) / world.Width;
        double averageY = territory.Average(i => (double)(i / world.Width)) / world.Height;
        string ew = averageX < 0.34 ? "西部" : averageX > 0.66 ? "东部" : "中部";
        string ns = averageY < 0.34 ? "北部" : averageY > 0.66 ? "南部" : "中部";
        return $"位于地图{ns}{ew}，拥有{territory.Length}块领土";
    }

    /// <summary>
    /// Updates and deletions change only memories that are enabled and not player-edited, so player
    /// edits and disabled memories survive any reflection. Update ids that do not parse are
    /// ignored.
    /// </summary>
    private static void ApplyReflection(CountryState country, AiReflectionResult result, int elapsedMonths)
    {
        foreach (var update in result.Updates)
        {
            if (!Guid.TryParse(update.Id, out Guid id)) continue;
            var memory = country.Memories.FirstOrDefault(m => m.Id == id);
            if (memory != null && memory.Enabled && !memory.PlayerEdited) memory.Text = update.Text;
        }
        var deleteIds = result.DeleteIds.Select(id => Guid.TryParse(id, out var value) ? value : Guid.Empty).ToHashSet();
        country.Memories.RemoveAll(m => m.Enabled && !m.PlayerEdited && deleteIds.Contains(m.Id));
        foreach (var text in result.NewMemories)
        {
            // New memories are skipped when blank or when their text exactly matches an existing
            // memory.
            if (string.IsNullOrWhiteSpace(text) || country.Memories.Any(m => m.Text == text)) continue;
            country.Memories.Add(new CountryMemory { Text = text, Enabled = true, CreatedAtMonth = elapsedMonths, SourceEventIds = [] });
        }
    }
}
