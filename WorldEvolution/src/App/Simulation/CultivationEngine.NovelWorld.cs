/*
 * Builds a paused, AI-off cultivation WorldState from a novel blueprint on a fixed 256×144 grid.
 * Cells take their owner, province and biome from the nearest land region, and then provinces,
 * capitals, named people, filler disciples, relations and founding events are added, in that
 * order. After that, the shared setup passes run and the world is validated. The file also
 * upgrades older saves' geography and opportunity fields, and converts calendar dates to absolute
 * day numbers. It schedules natural opportunities (minor caves, regional realms, grand realms)
 * each month by weighted province choice. It also keeps a per-world route cache that is cleared
 * whenever a hash signature of the world changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    public static WorldState CreateFromNovel(int seed, NovelWorldBlueprint blueprint, NovelWorldOrigin? origin = null)
    {
        blueprint.Validate();
        WorldState world = new()
        {
            WorldId = Guid.NewGuid(),
            Seed = seed,
            Width = 256,
            Height = 144,
            IsCultivation = true,
            SaveVersion = 4,
            ArmySystemVersion = 4,
            SettlementPlacementVersion = 1,
            CultivationIdentityVersion = 1,
            CultivationRealmVersion = 1,
            AiEnabled = false,
            IsPaused = true,
            NovelOrigin = origin ?? new NovelWorldOrigin
            {
                Title = blueprint.Title,
                Opening = blueprint.Opening,
                Assumptions = [.. blueprint.Assumptions]
            },
            SharedBackground = blueprint.Background + "\n开局：" + blueprint.Opening + "\n本局为小说设定的沙盒分支，后续事件由实际推演产生。" +
                "原著境界映射到" + string.Join("、", CultivationRealmCatalog.Names) + "十大境界的模拟实力，原著称谓保留在人物履历中。" +
                (blueprint.Assumptions.Count == 0 ? "" : "\n生成补全：" + string.Join("；", blueprint.Assumptions))
        };
        // Every per-cell array has Width×Height = 36,864 entries. Cells and ProvinceIds start at
        // -1, and only cells claimed by a land region below are overwritten, so water stays -1.
        int count = world.Width * world.Height;
        world.Cells = [.. Enumerable.Repeat(-1, count)];
        world.ProvinceIds = [.. Enumerable.Repeat(-1, count)];
        world.Elevation = new int[count]; world.Temperature = new int[count]; world.Moisture = new int[count];
        world.Biomes = new int[count]; world.Rivers = new bool[count];
        world.RiverDownstream = [.. Enumerable.Repeat(-1, count)];
        // Sect ids are 1-based in blueprint order. ToDictionary throws if two sects share an Id.
        Dictionary<string, int> ids = blueprint.Sects.Select((s, i) => (s.Id, i + 1)).ToDictionary(s => s.Id, s => s.Item2);
        // Colours are picked by (id - 1) % 16, so the 17th sect reuses the first colour.
        string[] palette = ["#D69752", "#62A7A5", "#A07FBC", "#96AF5E", "#CF746F", "#759ACA", "#C8B85E", "#9B8C75", "#B48361", "#619078", "#867EC3", "#C8789E", "#7BAEBE", "#B9AA85", "#9DAB92", "#BC926A"];
        foreach (var sect in blueprint.Sects)
            world.Countries.Add(new CountryState
            {
                Id = ids[sect.Id],
                Name = sect.Name,
                CustomSetting = sect.Setting,
                SectDisposition = SectDispositionCatalog.FromLegacyStyle(sect.Style),
                Culture = SectDispositionCatalog.Name(SectDispositionCatalog.FromLegacyStyle(sect.Style)),
                SectPath = Shared.SectPath.Immortal, Religion = SectPathCatalog.Name(Shared.SectPath.Immortal),
                Species = sect.Species,
                Color = palette[(ids[sect.Id] - 1) % palette.Length],
                Treasury = 500,
                Stability = 75,
                FoundingReason = "小说世界开局",
                PendingAiSetup = false
            });
        // Regions whose terrain is "ocean" (any case) only carve water. Each remaining region gets
        // a 1-based province id in its order among the land regions.
        NovelRegion[] land = blueprint.Regions.Where(r => !r.Terrain.Equals("ocean", StringComparison.OrdinalIgnoreCase)).ToArray();
        NovelRegion[] seas = blueprint.Regions.Except(land).ToArray();
        Dictionary<string, int> provinceIds = land.Select((r, i) => (r.Id, i + 1)).ToDictionary(r => r.Id, r => r.Item2);
        for (int i = 0; i < count; i++)
        {
            // x and y are the cell centre normalised into (0, 1). For example, cell 0 gives x =
            // 0.5/256 and y = 0.5/144.
            double x = (i % world.Width + .5) / world.Width, y = (i / world.Width + .5) / world.Height;
            // Varies each land region's squared radius by up to ±7.5% so coastlines are not
            // perfect circles. The phase depends on the seed.
            double coast = 1d + .075 * Math.Sin(x * 39 + seed % 37) * Math.Cos(y * 31 + seed % 23);
            NovelRegion nearest = land.MinBy(r => DistanceSquared(x, y, r))!;
            bool inLand = land.Any(r => DistanceSquared(x, y, r) < r.Radius * r.Radius * coast);
            // A cell within squared distance .001 of its nearest land region is exempt from sea
            // carving, so sea regions cannot drown the area around a land region.
            bool ocean = DistanceSquared(x, y, nearest) < .001;
            if (!inLand || (!ocean && seas.Any(r => DistanceSquared(x, y, r) < r.Radius * r.Radius)))
            {
                // Water cells get elevation 25 and moisture 100. Their biome, temperature, owner
                // and province stay at their initial values.
                world.Elevation[i] = 25; world.Moisture[i] = 100; continue;
            }
            int province = provinceIds[nearest.Id]; world.ProvinceIds[i] = province;
            // A region whose SectId is not a known sect leaves its cells owned by 0.
            world.Cells[i] = ids.GetValueOrDefault(nearest.SectId);
            // Terrain must name a BiomeKind, matched case-insensitively. Otherwise Enum.Parse
            // throws.
            BiomeKind condition = Enum.Parse<BiomeKind>(nearest.Terrain, true);
            world.Biomes[i] = (int)condition;
            world.Elevation[i] = NovelElevation(seed, condition, x, y);
            world.Temperature[i] = condition == BiomeKind.Snow ? 10 : condition == BiomeKind.Desert ? 85 : 60;
            world.Moisture[i] = condition == BiomeKind.Desert ? 10 : (condition == BiomeKind.Forest || condition == BiomeKind.Wetland ? 85 : 50);
        }
        // Runs once every cell has its biome and base elevation.
        GeographyEngine.FinalizeTerrain(world, true, false, true);
        foreach (var region in land)
        {
            int provinceId = provinceIds[region.Id], sectId = ids.GetValueOrDefault(region.SectId);
            // Converts the region's normalised centre to a cell index. For example, X = .5 and Y =
            // .5 give row 72 and column 128, which is 72×256 + 128 = 18,560.
            int center = (int)(region.Y * world.Height) * world.Width + (int)(region.X * world.Width);
            // The capital is the province's cell closest to that centre by squared grid distance.
            // If a land region ends up with no cells, MinBy throws on the empty sequence.
            int capital = Enumerable.Range(0, count).Where(c => world.ProvinceIds[c] == provinceId).MinBy(c => Math.Pow(c % world.Width - center % world.Width, 2) + Math.Pow(c / world.Width - center / world.Width, 2));
            // Each province shares its id with its single city. Garrison is 80 + 2 × spirit
            // energy, so spirit energy 10 gives 100.
            world.Provinces.Add(new ProvinceState { Id = provinceId, Name = region.Name, CountryId = sectId, CoreCountryId = sectId, CapitalCell = capital, CityId = provinceId, SpiritEnergy = region.SpiritEnergy, Resource = "灵脉", GarrisonStrength = 80 + region.SpiritEnergy * 2d });
            world.Cities.Add(new CityState { Id = provinceId, Name = region.Name, ProvinceId = provinceId, CellIndex = capital });
        }
        // One Random seeded from the world seed feeds every CreateCultivator call below, so the
        // order of these loops decides the draws. The name set starts with the novel characters so
        // generated disciples cannot take their names.
        Random random = new(seed); HashSet<string> names = blueprint.People.Select(p => p.Name).ToHashSet();
        foreach (NovelPerson person in blueprint.People)
        {
            // Blueprints at realm version 0 store legacy realm numbers, which are converted before
            // use.
            int realm = blueprint.CultivationRealmVersion == 0 ? CultivationRealmCatalog.FromLegacyRealm(person.Realm) : person.Realm;
            // RegionId must be a land region. An ocean or unknown id throws KeyNotFoundException.
            FieldArmyState npc = CreateCultivator(world, ids.GetValueOrDefault(person.SectId), provinceIds[person.RegionId], random, realm, person.Species);
            // Age is given in years. Lifespan is raised so that every named character has at least
            // 40 years left.
            npc.Name = person.Name; npc.Talent = person.Talent; npc.AgeMonths = person.Age * MonthsPerYear; npc.LifespanYears = Math.Max(npc.LifespanYears, person.Age + 40);
            npc.Career.Clear(); npc.Career.Add((person.IsSandboxAddition ? "沙盒补全人物：" : "小说开局设定：") + person.Setting + (person.SourceRealm.Length == 0 ? "" : "；原著境界：" + person.SourceRealm));
        }
        foreach (var sect in blueprint.Sects)
        {
            int sectId = ids[sect.Id];
            ProvinceState[] provinces = world.Provinces.Where(p => p.CountryId == sectId).ToArray();
            // Novel characters already in the sect count toward Members, so filler starts after
            // them. With Members 5 and 2 characters, indices 2, 3 and 4 are created with realms 1,
            // 0 and 0.
            int starting = world.Armies.Count(p => p.CountryId == sectId);
            for (int index = starting; index < Math.Max(starting, sect.Members); index++)
            {
                // Disciples are spread round-robin over the sect's provinces. A sect that owns no
                // province makes the modulo divide by zero once this loop runs.
                FieldArmyState disciple = CreateCultivator(world, sectId, provinces[index % provinces.Length].Id, random, index == 0 ? 3 : index < 3 ? 1 : 0);
                // For example, a human sect named A at index 2 gets "A弟子3". Other species insert
                // their label before 弟子.
                disciple.Name = sect.Name + (sect.Species == "human" ? "弟子" : SpeciesLabel(sect.Species) + "弟子") + (index + 1);
                while (!names.Add(disciple.Name)) disciple.Name += "·";
                disciple.Career.Clear(); disciple.Career.Add("沙盒补全人物：为本局宗门日常推演生成。");
            }
        }
        foreach (var relation in blueprint.Relations)
        {
            // Relations are written in both directions with the same value. Unknown sect ids throw
            // in the lookup.
            CountryState a = world.GetCountry(ids[relation.From]), b = world.GetCountry(ids[relation.To]);
            a.Relations[b.Id] = relation.Value; b.Relations[a.Id] = relation.Value;
            if (relation.Allied) { a.AlliedWith.Add(b.Id); b.AlliedWith.Add(a.Id); }
        }
        AssignOffices(world, world.Events);
        Recalculate(world);
        InitializeMovement(world);
        UpgradeSettlementSelection(world);
        foreach (CountryState sect in world.Countries)
            AddEvent(world, world.Events, WorldEventType.Founding, sect.Id, null, sect.Name + "进入《" + blueprint.Title + "》沙盒开局。", Capital(world, sect.Id));
        // Resets every event created so far, including those from the setup passes above, to month
        // 0, so the world starts with no elapsed history.
        foreach (WorldEvent evt in world.Events) evt.ElapsedMonth = 0;
        UpgradeSectTechniques(world);
        Validate(world);
        return world;
    }

    /// <summary>
    /// Elevation is the biome's base plus its range times a 70/30 blend of a low-frequency ridge
    /// sample and a higher-frequency broad sample, clamped to 50–100. For example, a mountain with
    /// both samples at .5 gives 88 + 7 × .5 = 91.5, which rounds to 92.
    /// </summary>
    private static int NovelElevation(int seed, BiomeKind biome, double x, double y)
    {
        var profile = biome switch
        {
            BiomeKind.Mountain => (Base: 88, Range: 7),
            BiomeKind.Snow => (Base: 95, Range: 4),
            BiomeKind.Hills => (Base: 74, Range: 5),
            BiomeKind.Wetland => (Base: 53, Range: 2),
            BiomeKind.Forest => (Base: 63, Range: 5),
            _ => (Base: 60, Range: 5)
        };
        double broad = GeographyEngine.SampleTerrainNoise(seed + 229, x * 19, y * 19);
        double ridge = GeographyEngine.SampleTerrainNoise(seed + 113, x * 6, y * 6);
        return Math.Clamp((int)Math.Round(profile.Base + profile.Range * (ridge * .7 + broad * .3)), 50, 100);
    }

    /// <summary>
    /// Saves at geography version 1 or later only get ecology metadata. Novel worlds with
    /// consistent array lengths get their land elevations rescaled into the 50–100 range. All other
    /// saves fall through to EnsureGeographyMetadata.
    /// </summary>
    internal static void UpgradeGeography(WorldState world)
    {
        if (world.GeographyVersion >= 1)
        {
            GeographyEngine.EnsureEcologyMetadata(world);
            return;
        }
        if (world.NovelOrigin is not null && world.Elevation.Length == world.Cells.Length &&
            world.Biomes.Length == world.Cells.Length && world.Moisture.Length == world.Cells.Length &&
            world.Temperature.Length == world.Cells.Length)
        {
            for (int i = 0; i < world.Cells.Length; i++)
                if (world.Cells[i] >= 0 && world.Elevation[i] > 100)
                {
                    var profile = (BiomeKind)world.Biomes[i] switch
                    {
                        BiomeKind.Hills => (Base: 120, Cap: 74),
                        BiomeKind.Snow => (Base: 210, Cap: 95),
                        _ => (Base: 190, Cap: 88)
                    };
                    // Halves the excess over the biome's old base and adds it to the new cap. A
                    // mountain at 200 becomes 88 + 10/2 = 93. A snow cell at 101 gives 95 +
                    // (-109)/2 = 41, which clamps to 50.
                    world.Elevation[i] = Math.Clamp(profile.Cap + (world.Elevation[i] - profile.Base) / 2, 50, 100);
                }
            GeographyEngine.FinalizeTerrain(world, true, false, true);
            return;
        }
        GeographyEngine.EnsureGeographyMetadata(world);
    }

    /// <summary>
    /// Counts days from year 1, month 1, day 1 (day 1) using Gregorian leap-year rules for the
    /// completed years. It then adds DaysInMonth for each earlier month of the current year, plus
    /// Day.
    /// </summary>
    private static int OpportunityDay(WorldState w)
    {
        int y = w.Year - 1;
        int day = y * 365 + y / 4 - y / 100 + y / 400 + w.Day;
        for (int month = 1; month < w.Month; month++) day += DaysInMonth(w.Year, month);
        return day;
    }

    /// <summary>
    /// Gives the absolute day number on which the month reached after elapsedMonths begins,
    /// counting month 0 as year 1, month 1. So 0 gives day 1.
    /// </summary>
    private static int OpportunityMonthStart(int elapsedMonths)
    {
        int years = elapsedMonths / MonthsPerYear;
        // Uses the same leap-year count as OpportunityDay, with the whole years before the current
        // one taken first.
        int day = years * 365 + years / 4 - years / 100 + years / 400 + 1;
        // Adds the whole months already passed in the current year.
        for (int month = 1; month <= elapsedMonths % MonthsPerYear; month++) day += DaysInMonth(years + 1, month);
        return day;
    }

    /// <summary>
    /// Both upgrades are guarded by version fields, so repeated calls change nothing.
    /// Non-cultivation worlds are left alone.
    /// </summary>
    public static void UpgradeWorldOpportunities(WorldState w)
    {
        if (!w.IsCultivation) return;
        if (w.CultivationEventVersion < 1)
        {
            // The seed is (Seed×911) XOR (ElapsedMonths×271) XOR 13007. The first timers fall 1–2,
            // 3–6 and 36–60 months ahead.
            Random cadence = new(w.Seed * 911 ^ w.ElapsedMonths * 271 ^ 13007);
            w.NextLocalOpportunityAtMonth = w.ElapsedMonths + cadence.Next(1, 3);
            w.NextRegionalOpportunityAtMonth = w.ElapsedMonths + cadence.Next(3, 7);
            w.NextGrandOpportunityAtMonth = w.ElapsedMonths + cadence.Next(36, 61);
            w.CultivationEventVersion = 1;
        }
        // Older realms become regional secret realms that open at their old opening month.
        // Capacity is at least 20, or the number of people already selected and completed if that
        // is larger.
        foreach (SecretRealmState realm in w.SecretRealms.Where(r => r.OpportunityVersion < 1))
        {
            realm.Kind = nameof(OpportunityKind.SecretRealm);
            realm.Scale = 1;
            realm.OpensAtMonth = realm.OpenedAtMonth;
            realm.MaxParticipants = Math.Max(20, realm.SelectedIds.Count + realm.CompletedIds.Count);
            realm.ExplorationDays = 24;
            realm.OpeningAnnounced = true;
            realm.OpportunityVersion = 1;
        }
    }

    private static void ScheduleWorldOpportunities(WorldState w, Random random, List<WorldEvent> events)
    {
        UpgradeWorldOpportunities(w);
        // Scheduling is for the coming month. Expired realms are closed first, from a snapshot, so
        // the slot counts below already see the freed slots.
        int month = w.ElapsedMonths + 1;
        foreach (SecretRealmState expired in w.SecretRealms.Where(r => !r.Resolved && r.ClosesAtMonth <= month).ToArray())
            CloseOpportunity(w, expired, events);

        int living = w.LivingCountries.Count;
        // Local slots are (living + 5)/8, clamped to 1–7. For example, 11 living sects give 2, 3
        // give 1, and 60 give 7.
        int localSlots = Math.Clamp((living + 5) / 8, 1, 7);
        int regionalSlots = living < 23 ? 1 : 2;
        if (month >= w.NextLocalOpportunityAtMonth)
        {
            int missing = localSlots - w.SecretRealms.Count(r => !r.Resolved && r.Scale == 0);
            int created = 0;
            // Creates no more than the free local slots. Worlds with 23 or more living sects may
            // add 2 in one month. The timer below advances even when nothing was created.
            while (created < Math.Min(missing, living >= 23 ? random.Next(1, 3) : 1))
            {
                CreateNaturalOpportunity(w, "MinorCave", month, random, events);
                created++;
            }
            w.NextLocalOpportunityAtMonth = month + (living >= 23 ? 1 : random.Next(1, 3));
        }
        if (month >= w.NextRegionalOpportunityAtMonth)
        {
            // A regional realm is a secret realm or an ancient battlefield with even odds, and
            // only while fewer than the regional slots are open.
            if (w.SecretRealms.Count(r => !r.Resolved && r.Scale == 1) < regionalSlots)
                CreateNaturalOpportunity(w, random.Next(2) == 0 ? nameof(OpportunityKind.SecretRealm) : nameof(OpportunityKind.AncientBattlefield), month, random, events);
            w.NextRegionalOpportunityAtMonth = month + random.Next(4, 9);
        }
        if (month >= w.NextGrandOpportunityAtMonth)
        {
            // At most one grand realm is unresolved at any time.
            if (!w.SecretRealms.Any(r => !r.Resolved && r.Scale == 2))
                CreateNaturalOpportunity(w, nameof(OpportunityKind.GrandRealm), month, random, events);
            w.NextGrandOpportunityAtMonth = month + random.Next(36, 61);
        }
    }

    private static void CreateNaturalOpportunity(WorldState w, string kind, int month, Random random, List<WorldEvent> events)
    {
        // Scale is 0 for minor caves, 2 for grand realms and 1 for everything else.
        int scale = kind == "MinorCave" ? 0 : kind == nameof(OpportunityKind.GrandRealm) ? 2 : 1;
        SecretRealmState[] active = w.SecretRealms.Where(r => !r.Resolved).ToArray();
        SecretRealmState[] recentRemains = w.SecretRealms.Where(r => r.Resolved && month - r.ClosesAtMonth < 8).ToArray();
        var adjacency = GeographyEngine.ProvinceAdjacency(w);
        HashSet<int> busyCountries = w.Wars.SelectMany(war => new[] { war.AttackerId, war.DefenderId }).ToHashSet();
        // Probe object used only to test army eligibility for this kind and scale. It is never
        // stored.
        SecretRealmState eligibility = new() { Kind = kind, Scale = scale };
        // A province qualifies when it has no active opportunity, none that closed less than 8
        // months ago, an owner fighting in no war, and an eligible army inside it or in a
        // neighbouring province. Its weight is (20 + spirit) divided by (1 + 4 × active
        // neighbours), and battlefields are multiplied by (1 + 2 × battles there). For example,
        // spirit 10 with one active neighbour gives 30/5 = 6.
        var candidates = w.Provinces
            .Where(p => !active.Any(r => r.ProvinceId == p.Id) && !recentRemains.Any(r => r.ProvinceId == p.Id) && !busyCountries.Contains(p.CountryId) &&
                w.Armies.Any(a => OpportunityEligible(w, a, eligibility) && (a.CurrentProvinceId == p.Id || adjacency[p.Id].Contains(a.CurrentProvinceId))))
            .Select(p => new
            {
                Province = p,
                Weight = (20 + p.SpiritEnergy) / (1 + active.Count(r => adjacency[p.Id].Contains(r.ProvinceId)) * 4d) *
                    (kind == nameof(OpportunityKind.AncientBattlefield) ? 1 + w.CultivationBattles.Count(b => b.ProvinceId == p.Id) * 2d : 1)
            })
            .ToArray();
        if (candidates.Length == 0) return;
        // Roulette pick over the weights. The last candidate is preset so that rounding leftovers
        // in roll still select a province.
        double roll = random.NextDouble() * candidates.Sum(x => x.Weight);
        ProvinceState province = candidates[^1].Province;
        foreach (var weighted in candidates)
        {
            roll -= weighted.Weight;
            if (roll <= 0) { province = weighted.Province; break; }
        }
        // Grand realms open after 3–6 months and last 18–24. Minor caves open at once and last
        // 2–4. Regional ones open after 1–2 and last 6–9.
        int openingDelay = scale switch { 2 => random.Next(3, 7), 0 => 0, _ => random.Next(1, 3) };
        int durationMonths = scale switch { 2 => random.Next(18, 25), 0 => random.Next(2, 5), _ => random.Next(6, 10) };
        string noun = kind switch { "MinorCave" => "隐世洞府", nameof(OpportunityKind.AncientBattlefield) => "古战场", nameof(OpportunityKind.GrandRealm) => "上古秘境", _ => "秘境" };
        // ClosesAtMonth counts from creation. For example, a regional realm at month 40 with delay
        // 2 and duration 7 opens at 42 and closes at 49.
        SecretRealmState realm = new()
        {
            Id = w.NextSecretRealmId++, ProvinceId = province.Id, Name = province.Name + noun,
            OpportunityVersion = 1, Kind = kind, Scale = scale,
            OpenedAtMonth = month, OpensAtMonth = month + openingDelay, ClosesAtMonth = month + openingDelay + durationMonths,
            MaxParticipants = scale switch { 2 => random.Next(30, 51), 0 => random.Next(3, 9), _ => random.Next(10, 26) },
            ExplorationDays = scale == 0 ? 8 : kind == nameof(OpportunityKind.AncientBattlefield) ? 32 : scale == 2 ? 45 : 24,
            OpeningAnnounced = openingDelay == 0
        };
        w.SecretRealms.Add(realm);
        AddEvent(w, events, WorldEventType.SecretRealm, province.CountryId, null,
            text: openingDelay == 0 ? realm.Name + "显露，附近修士开始寻访。" : $"{realm.Name}出现异象，预计{openingDelay}个月后开启，传闻引来寻访。",
            province: province.Id, opportunityId: realm.Id, subtype: "Manifestation", opportunityScale: realm.Scale);
    }

    /// <summary>
    /// Returns this world's route cache, first clearing its distances and next cells if the
    /// signature differs. Because ElapsedMonths is part of the signature, the cache is cleared at
    /// least each month.
    /// </summary>
    private static OpportunityRoutes RoutesFor(WorldState w)
    {
        OpportunityRoutes cached = OpportunityRouteCache.GetOrCreateValue(w);
        HashCode signature = new();
        signature.Add(w.ElapsedMonths);
        signature.Add(w.MapEditRevision);
        // Arrays contribute their reference identity, not their contents, so in-place edits to
        // them change the signature only through the other fields.
        signature.Add(w.Cells);
        signature.Add(w.Elevation);
        signature.Add(w.Rivers);
        foreach (var realm in w.SecretRealms.Where(r => !r.Resolved))
        {
            signature.Add(realm.Id); signature.Add(realm.ProvinceId);
        }
        foreach (var province in w.Provinces)
        {
            signature.Add(province.Id); signature.Add(province.CountryId); signature.Add(province.CapitalCell);
        }
        foreach (CountryState country in w.LivingCountries)
        {
            signature.Add(country.Id);
            // Enemy ids are sorted so the hash does not depend on the set's iteration order.
            foreach (int enemy in country.AtWarWith.OrderBy(id => id)) signature.Add(enemy);
        }
        int next = signature.ToHashCode();
        if (cached.Signature != next) { cached.Signature = next; cached.Distances.Clear(); cached.NextCells.Clear(); }
        return cached;
    }
}
