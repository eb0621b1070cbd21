/*
 * Handles cultivation-world operations in three groups: direct setters (sect disposition, spirit
 * energy, opening a secret realm), monthly tick steps (a yearly spirit shift, pruning old realms,
 * scouting and founding sects, spawning natural treasures), and opening or save-upgrade setup
 * (releasing wilderness, assigning non-human species, generating names). Everything reads and
 * mutates the shared WorldState, and most steps add entries to the caller's events list. The
 * automatic yearly spirit shift goes through SetSpiritEnergy, so it gets the same validation and
 * event as a manual change. Opening, naming and treasure steps use Random or hashes seeded from
 * world.Seed, so a given save reproduces them.
 */
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    public static void SetSectDisposition(CountryState country, SectDisposition disposition)
    {
        // Validation comes before any mutation, so an invalid value leaves the country untouched.
        if (!SectDispositionCatalog.IsValid(disposition))
        {
            throw new ArgumentOutOfRangeException(nameof(disposition), "请选择有效的宗门风格。");
        }
        // This comparison must run before the assignment below, or a change could never be
        // detected; the Culture name is rewritten even when nothing changed.
        if (country.SectDisposition != disposition)
        {
            RequestStrategyAssessment(country);
        }
        country.SectDisposition = disposition;
        country.Culture = SectDispositionCatalog.Name(disposition);
    }

    /// <summary>
    /// Creates the strategy object on first use through ??=, then flags it for reassessment and
    /// sets LastPlanChangeDay to -1.
    /// </summary>
    static void RequestStrategyAssessment(CountryState country)
    {
        var strategy = country.CultivationStrategy ??= new();
        strategy.NeedsAssessment = true;
        strategy.LastPlanChangeDay = -1;
    }

    public static SecretRealmState OpenSecretRealm(WorldState w, int provinceId, List<WorldEvent> events)
    {
        // Only an unresolved realm blocks the province, so a province whose earlier realm is
        // resolved can open a new one.
        var province = w.Provinces.FirstOrDefault(p => p.Id == provinceId) ?? throw new ArgumentException("地区不存在。");
        if (w.SecretRealms.Any(x => !x.Resolved && x.ProvinceId == provinceId)) throw new ArgumentException("该地已有开放秘境。");
        UpgradeWorldOpportunities(w);
        // The realm opens at once and closes twelve months later: opened at month 30, it closes at
        // 42. Scale is not set here, so the event reports its default.
        var realm = new SecretRealmState
        {
            Id = w.NextSecretRealmId++,
            ProvinceId = provinceId,
            Name = province.Name + "秘境",
            OpportunityVersion = 1,
            OpenedAtMonth = w.ElapsedMonths,
            OpensAtMonth = w.ElapsedMonths,
            ClosesAtMonth = w.ElapsedMonths + 12,
            OpeningAnnounced = true
        };
        w.SecretRealms.Add(realm);
        AddEvent(w, events, WorldEventType.SecretRealm, province.CountryId, null, realm.Name + "开启，附近修士可陆续探索，取得收获后自行归返。",
            province: province.Id, subtype: "Opening", opportunityId: realm.Id, opportunityScale: realm.Scale);
        return realm;
    }

    public static void SetSpiritEnergy(WorldState w, int provinceId, double value, List<WorldEvent> events)
    {
        // double.IsFinite is needed because NaN fails both range patterns and would otherwise pass
        // the check.
        if (!double.IsFinite(value) || value is < 0 or > 100) throw new ArgumentException("灵气须在0至100之间。");
        var province = w.Provinces.FirstOrDefault(p => p.Id == provinceId) ?? throw new ArgumentException("地区不存在。");
        var old = province.SpiritEnergy;
        province.SpiritEnergy = value;
        // Values print with no decimals, and the event is logged even when old and new values are
        // equal.
        AddEvent(w, events, WorldEventType.SpiritVein, province.CountryId, null, $"{province.Name}灵气由{old:0}变为{value:0}，地区修炼与供养条件改变。", province: province.Id);
    }

    private static void TickWorldEvents(WorldState w, Random random, List<WorldEvent> events)
    {
        // Spirit energy shifts once a year by 20 up or down, clamped to 0..100; locked provinces
        // are never chosen.
        if (w.ElapsedMonths % MonthsPerYear == 5)
        {
            // Only unlocked provinces are drawn from; with none, the shift is skipped for that
            // year.
            var provinces = w.Provinces.Where(p => !p.SpiritLocked).ToArray();
            if (provinces.Length > 0)
            {
                var p = provinces[random.Next(provinces.Length)];
                // The result is clamped: 90 + 20 gives 100, and 10 - 20 gives 0. A province
                // already at 100 that draws +20 still logs a 100 to 100 event.
                SetSpiritEnergy(w, p.Id, Math.Clamp(p.SpiritEnergy + (random.Next(2) == 0 ? -20 : 20), 0, 100), events);
            }
        }
        ScheduleWorldOpportunities(w, random, events);
        // Unresolved realms are never removed; among resolved ones, the 24 with the latest
        // ClosesAtMonth are kept and older ones are dropped.
        var old = w.SecretRealms.Where(r => r.Resolved).OrderByDescending(r => r.ClosesAtMonth).Skip(24).ToHashSet();
        w.SecretRealms.RemoveAll(old.Contains);
    }

    private static void ExploreAndSettle(WorldState w, Random random, List<WorldEvent> events, List<int> newSects)
    {
        var adjacency = GeographyEngine.ProvinceAdjacency(w);
        var byId = WorldQueryIndex.ProvinceLookup(w);
        // Scouting runs in every third month, when the month remainder by 3 is 2. Each peaceful
        // country with at least 100 treasury sends at most one scout.
        if (w.ElapsedMonths % 3 == 2)
        {
            var peaceful = w.LivingCountries.Where(c => c.AtWarWith.Count == 0 && c.Treasury >= 100).ToArray();
            for (int i = 0; i < peaceful.Length; i++)
            {
                var country = peaceful[i];
                // A scout must have health of at least 60, be idle (no expedition, travel, journey
                // or player destination), not be picked for an open realm, and not have moved at
                // the current day stamp. The most ambitious one that borders unowned land is
                // taken.
                var scout = w.Armies.Where(a => a.CountryId == country.Id && a.Health >= 60 && !a.TreasureExpeditionId.HasValue && !a.IsTraveling &&
                    !a.JourneyProvinceId.HasValue && !a.PlayerDestinationProvinceId.HasValue && !w.SecretRealms.Any(r => !r.Resolved && r.SelectedIds.Contains(a.Id)) &&
                    a.LastMovedAtDay != w.ElapsedMonths * DayStampMonthLength + w.Day)
                    .OrderByDescending(a => a.Ambition).FirstOrDefault(a => adjacency[a.CurrentProvinceId].Any(id => byId[id].CountryId == 0));
                if (scout == null) continue;
                // First() cannot fail here, because the scout was chosen only if some neighbour is
                // unowned; the neighbour with the most spirit energy wins.
                var target = adjacency[scout.CurrentProvinceId].Select(id => byId[id]).Where(p => p.CountryId == 0)
                    .OrderByDescending(p => p.SpiritEnergy).First();
                // The 100 fee is charged before the move is issued.
                country.Treasury -= 100;
                Move(w, scout, target.Id, "开拓灵境");
            }
        }

        // Armies with CountryId 0 are the wandering cultivators; ToArray snapshots them so the
        // loop does not enumerate w.Armies while the body founds sects and reassigns people.
        foreach (var army in w.Armies.Where(a => a.CountryId == 0 && !a.TreasureExpeditionId.HasValue && !a.IsTraveling && !w.SecretRealms.Any(r => !r.Resolved && r.SelectedIds.Contains(a.Id)) && !a.PlayerDestinationProvinceId.HasValue && a.LastMovedAtMonth != w.ElapsedMonths + 1).ToArray())
        {
            var province = byId[army.CurrentProvinceId];
            // A founding needs a wandering cultivator of realm 1 or more on unowned land, only
            // after the first MonthsPerYear months, only in months where the remainder by
            // MonthsPerYear is 11, and then only with a 12% chance per cultivator.
            if (province.CountryId != 0 || army.Realm < 1 || w.ElapsedMonths <= MonthsPerYear || w.ElapsedMonths % MonthsPerYear != 11 || !(random.NextDouble() < 0.12)) continue;
            // The new sect id is one past the highest existing id (ids 1 to 9 give 10), and the
            // sect takes its founder's species.
            var sect = NewSect(w, w.Countries.Max(c => c.Id) + 1, army.Name + "门", province, SectDisposition.Balanced, SectPath.Immortal, army.Species);
            sect.FoundingReason = $"散修{army.Name}据{province.Name}开宗立派。";
            sect.CustomSetting = sect.FoundingReason;
            Transfer(w, army, sect.Id, events);
            Appoint(w, army, "宗主", 0, events);
            newSects.Add(sect.Id);
            // Cells and derived totals are recomputed after each founding, before the next
            // cultivator is checked.
            SyncCells(w); Recalculate(w);
            AddEvent(w, events, WorldEventType.Founding, sect.Id, null, sect.FoundingReason, province: province.Id, person: army.Id);
        }
    }

    private static void ReserveOpeningWilderness(WorldState world, HashSet<int> gates)
    {
        // Maps each province to its cells; cells with a negative value in world.Cells belong to no
        // province and are skipped.
        var provinceCells = new Dictionary<int, HashSet<int>>();
        for (int cell = 0; cell < world.Cells.Length; cell++)
        {
            if (world.Cells[cell] < 0) continue;
            int provinceId = world.ProvinceIds[cell];
            if (!provinceCells.TryGetValue(provinceId, out var cells)) provinceCells[provinceId] = cells = [];
            cells.Add(cell);
        }
        var provinces = WorldQueryIndex.ProvinceLookup(world);
        var cities = world.Cities.ToDictionary(c => c.Id);
        foreach (var country in world.Countries)
        {
            var occupied = world.Provinces.Where(p => p.CountryId == country.Id).SelectMany(p => provinceCells[p.Id]).ToHashSet();
            var capital = cities[country.CapitalCityId].CellIndex;
            // Candidates are a sect's provinces whose id is a multiple of 8 and whose city is not
            // a gate, tried in ascending id order.
            foreach (var province in world.Provinces.Where(p => p.CountryId == country.Id && !gates.Contains(p.CityId) && p.Id % 8 == 0).OrderBy(p => p.Id))
            {
                var cells = provinceCells[province.Id];
                // A province is released only if the sect keeps at least 128 cells without it.
                if (occupied.Count - cells.Count < 128) continue;
                // The province must lie on the sect's edge, touching a negative cell or land owned
                // by someone else.
                if (!cells.Any(cell => GeographyEngine.Neighbors(world, cell).Any(next => world.Cells[next] < 0 || provinces[world.ProvinceIds[next]].CountryId != country.Id))) continue;
                // A flood fill from the capital cell over the sect's cells, without this province,
                // checks that the rest stays connected.
                var reachable = new HashSet<int> { capital };
                var queue = new Queue<int>();
                queue.Enqueue(capital);
                while (queue.TryDequeue(out int cell))
                    foreach (int next in GeographyEngine.Neighbors(world, cell))
                        if (occupied.Contains(next) && !cells.Contains(next) && reachable.Add(next)) queue.Enqueue(next);
                // Example: a 300-cell sect giving up a 40-cell province keeps 260, and all 260
                // must be reached from the capital. Because occupied shrinks after each release,
                // later candidates are checked against the reduced territory.
                if (reachable.Count != occupied.Count - cells.Count) continue;
                province.CountryId = 0;
                occupied.ExceptWith(cells);
            }
        }
    }
    /// <summary>
    /// "human" is accepted directly, and null returns false without reaching Array.IndexOf.
    /// </summary>
    public static bool IsValidSpecies(string species) => species == "human" || species != null && Array.IndexOf(YaoSpecies, species) >= 0;

    /// <summary>
    /// Any unlisted string, including "human", falls to the default label.
    /// </summary>
    public static string SpeciesLabel(string species) => species switch
    {
        "fox" => "九尾狐",
        "tiger" => "穷奇",
        "serpent" => "鸣蛇",
        "dragon" => "翼蛟",
        "zheng" => "狰",
        "gudiao" => "蛊雕",
        "zhuyan" => "朱厌",
        "feiyi" => "肥遗",
        "zhuhuai" => "诸怀",
        "dangkang" => "当康",
        "boshi" => "驳",
        "fei" => "蜚",
        _ => "人族"
    };

    private static string CultivatorName(int seed, int id, string species)
    {
        // The + binds before &, so salt is (id * 73 + low byte of seed) masked to 0..4095 and read
        // as three 4-bit indices. With id 2 and seed 300: 146 + 44 = 190, giving indices 14, 11
        // and 0.
        int salt = id * 73 + (seed & 255) & 4095;
        // Names are fully determined by seed, id and species, which lets UpgradeIdentity
        // regenerate a name to check whether it was ever changed.
        return species == "human"
            ? Surnames[salt % 16] + NamesA[salt / 16 % 16] + NamesB[salt / 256 % 16]
            : YaoNameColors[salt % 16] + (species switch { "fox" => "尾", "tiger" => "爪", "serpent" => "鳞", "dragon" => "蛟", "zheng" => "狰", "gudiao" => "雕", "zhuyan" => "猿", "feiyi" => "歧", "zhuhuai" => "角", "dangkang" => "獠", "boshi" => "驳", "fei" => "蜚", _ => "妖" }) + NamesA[salt / 16 % 16] + NamesB[salt / 256 % 16];
    }

    private static string WanderingSpecies(WorldState world, int id)
    {
        if (world.NovelOrigin != null) return "human";
        // Worlds with a NovelOrigin only produce humans; otherwise about one hash value in six
        // picks a species, e.g. u = 18 gives index 3 modulo the species count.
        uint u = (uint)(world.Seed * 397 ^ id * 7919);
        return u % 6 == 0 ? YaoSpecies[(int)(u / 6 % (uint)YaoSpecies.Length)] : "human";
    }

    private static void AssignOpeningSpecies(WorldState world)
    {
        var sects = world.Countries.OrderBy(c => c.Id).ToArray();
        // Every sect starts human, and with fewer than two sects none is changed.
        foreach (var sect in sects) sect.Species = "human";
        if (sects.Length < 2) return;
        // One fifth of the sects, rounded, with at least one: 7 sects give 1.4, so 1; 8 give 1.6,
        // so 2.
        int foundedSects = Math.Max(1, (int)Math.Round(sects.Length * .2, MidpointRounding.AwayFromZero));
        var openingRandom = new Random(world.Seed ^ 93979421);
        // The two fixed-name sects are taken first, then the rest in an order shuffled by the
        // seeded Random, up to the count. The Random is consumed in a fixed order here and below,
        // so the outcome depends only on the seed.
        var selected = sects.Where(c =>
        {
            string name = SectNames[(c.Id - 1) % SectNames.Length];
            return name is "万妖谷" or "青丘山";
        }).Concat(sects.Where(c =>
        {
            string name = SectNames[(c.Id - 1) % SectNames.Length];
            return name is not ("万妖谷" or "青丘山");
        }).Select(c => (Country: c, Order: openingRandom.Next())).OrderBy(x => x.Order).Select(x => x.Country))
            .Take(foundedSects)
            .ToArray();
        // Names of sects that stay human are reserved, so renamed sects avoid them.
        var names = sects.Except(selected).Select(c => SectNames[(c.Id - 1) % SectNames.Length]).ToHashSet();
        var fixedSpecies = selected.Select(c => SectNames[(c.Id - 1) % SectNames.Length])
            .Where(n => n is "万妖谷" or "青丘山")
            .Select(n => n == "青丘山" ? "fox" : "tiger")
            .ToHashSet();
        // Other sects cycle through the remaining species in shuffled order, wrapping with the
        // modulo when there are more sects than species.
        var extra = YaoSpecies.Where(s => !fixedSpecies.Contains(s)).OrderBy(_ => openingRandom.Next()).ToArray();
        int e = 0;
        foreach (var sect in selected)
        {
            string openingName = SectNames[(sect.Id - 1) % SectNames.Length];
            sect.Species = openingName == "青丘山" ? "fox" : openingName == "万妖谷" ? "tiger" : extra[e++ % extra.Length];
            if (openingName is "万妖谷" or "青丘山")
            {
                sect.Name = openingName;
                names.Add(openingName);
            }
            else
            {
                var usable = YaoSectNames[sect.Species];
                // The first unused name for the species is taken; once all are used, the first
                // name gets a branch suffix plus the sect id.
                sect.Name = usable.FirstOrDefault(n => !names.Contains(n)) ?? usable[0] + "分宗" + sect.Id;
                names.Add(sect.Name);
            }
        }
    }

    private static string[] OpeningWanderingYaoSpecies(WorldState world)
    {
        var present = world.Countries.Select(c => c.Species).ToHashSet();
        var random = new Random(world.Seed ^ 52365479);
        // Prefers the species no sect holds, breaks ties randomly from the seed, and returns at
        // most two.
        return YaoSpecies.OrderBy(s => present.Contains(s) ? 1 : 0).ThenBy(_ => random.Next()).Take(2).ToArray();
    }

    public static void UpgradeIdentity(WorldState world)
    {
        // Runs once per save, on cultivation worlds only; version 1 marks it done.
        if (!world.IsCultivation || world.CultivationIdentityVersion >= 1) return;
        foreach (var sect in world.Countries) if (string.IsNullOrWhiteSpace(sect.Species)) sect.Species = "human";
        foreach (var army in world.Armies.Concat(world.Deceased)) if (string.IsNullOrWhiteSpace(army.Species)) army.Species = "human";
        if (world.NovelOrigin == null)
        {
            // Only untouched opening sects qualify: the opening founding reason, an id above zero,
            // a name still equal to their list entry, and one of the two fixed names.
            var original = world.Countries.Where(c => c.Id > 0 && c.FoundingReason == "开局宗门" && c.Name == SectNames[(c.Id - 1) % SectNames.Length] && c.Name is "万妖谷" or "青丘山").ToArray();
            foreach (var sect in original)
            {
                if (sect.Species == "human") sect.Species = sect.Name == "青丘山" ? "fox" : "tiger";
                if (sect.Religion == "妖修") sect.Religion = "仙道";
            }
            foreach (var army in world.Armies.Concat(world.Deceased).Where(a => a.Species == "human"))
            {
                // A member is converted only if their first career line records joining one of
                // those sects and their name still equals the generated human name; renamed people
                // keep their name and species.
                var sect = original.FirstOrDefault(c => (army.Career.FirstOrDefault()?.EndsWith("：加入" + c.Name + "。", StringComparison.Ordinal) ?? false));
                if (sect != null && army.Name == CultivatorName(world.Seed, army.Id, "human"))
                {
                    army.Species = sect.Species;
                    army.Name = CultivatorName(world.Seed, army.Id, army.Species);
                }
            }
        }
        // The version is set even when nothing was converted, so the pass never repeats.
        world.CultivationIdentityVersion = 1;
    }

    /// <summary>
    /// 天材地宝自然机制：已有宝物时每六个月才查验一次；数量随存世宗门增长但有明确上限。
    /// 候选地必须已有修士常驻（不会给空洞凭空开宝）；多地同时满足时，依灵气权重选中一地。
    /// 权重 w = 20 + spirit；以种子与当前月份构成确定的 Random，使同一存档的
    /// GenerateNaturalTreasure 完全可复现，且与对外玩家操作无关。
    /// </summary>
    private static void GenerateNaturalTreasure(WorldState w, List<WorldEvent> events)
    {
        // With no treasures this check runs on every call; otherwise it runs only on nonzero
        // months divisible by six.
        if (w.SpiritualTreasures.Count > 0 && (w.ElapsedMonths == 0 || w.ElapsedMonths % 6 != 0)) return;
        int living = w.LivingCountries.Count;
        // With 10 living sects the total cap is max(3, 13 / 4) = 3 and the unheld cap is 17 / 8 =
        // 2; with 30 they are 8 and 4.
        int cap = Math.Clamp((living + 3) / 4, 3, 12);
        int freeCap = Math.Clamp((living + 7) / 8, 1, 4);
        if (w.SpiritualTreasures.Count >= cap || w.SpiritualTreasures.Count(t => !t.HolderId.HasValue) >= freeCap) return;
        var inhabited = w.Armies.Select(a => a.CurrentProvinceId).ToHashSet();
        // The capital cell must be in range, not negative, and belong to the province, and the
        // province must not already hold an unheld treasure.
        var candidates = w.Provinces
            .Where(p => inhabited.Contains(p.Id) && p.CapitalCell >= 0 && p.CapitalCell < w.Cells.Length && w.Cells[p.CapitalCell] >= 0 && w.ProvinceIds[p.CapitalCell] == p.Id && !w.SpiritualTreasures.Any(t => !t.HolderId.HasValue && t.ProvinceId == p.Id))
            .OrderBy(p => p.Id)
            .ToArray();
        if (candidates.Length == 0) return;
        var rng = new Random(w.Seed * 15485863 ^ w.ElapsedMonths * 32452843 ^ 49999);
        // Example: weights 50 and 100 (spirit 30 and 80) total 150; a draw of 70 drops to 20, then
        // to -80, so the second province is chosen.
        double draw = rng.NextDouble() * candidates.Sum(p => 20.0 + p.SpiritEnergy);
        // The last candidate is the fallback in case rounding keeps the draw just above zero.
        var province = candidates[^1];
        foreach (var candidate in candidates)
        {
            draw -= 20.0 + candidate.SpiritEnergy;
            if (draw <= 0) { province = candidate; break; }
        }
        var lore = NaturalTreasureLore[rng.Next(NaturalTreasureLore.Length)];
        // Names keep at most 40 characters of the province name; a duplicate full name falls back
        // to the next treasure id as a suffix.
        var prefix = province.Name.Length > 40 ? province.Name[..40] : province.Name;
        var name = prefix + lore.Name;
        if (w.SpiritualTreasures.Any(t => t.Name == name))
            name = prefix + "·" + w.NextTreasureId;
        ManifestTreasure(w, province, name, lore.Flavor, lore.Deed, events, null, true);
    }
}
