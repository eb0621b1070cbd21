/*
 * Applies each country's chosen national action to the world and keeps the derived state
 * consistent. ApplyPolicy normalises a decision against its target, records a policy event when
 * the plan changes, and keeps the war-preparation fields on the country's strategy record. It then
 * stores the decision as the current policy and applies that action's effect. Recalculate rebuilds
 * territory, liveness, military and capitals from cell ownership, and Validate rejects a loaded
 * world by throwing InvalidDataException at the first broken rule. AddEvent stamps events raised
 * here with the current date and a chronicle importance, and AdvanceMonth runs AdvanceDay
 * repeatedly until it reports a finished month.
 */
namespace WorldEvolution.App.Simulation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static partial class CultivationEngine
{
    /// <summary>
    /// When monthlyEffects is false, only the three stat-growth actions are skipped; outreach,
    /// alliance, war and peace still take effect.
    /// </summary>
    private static void ApplyPolicy(WorldState world, CountryState c, CountryDecision d, List<WorldEvent> events, bool monthlyEffects = true)
    {
        // target stays null when the decision names no country.
        var target = d.TargetCountryId is int id ? world.GetCountry(id) : null;
        // The `&&` binds tighter than `is ... or ...`, so the target check applies only to
        // SeekPeace; for the other four targeted actions a missing, dead or self target is not
        // reset here, and the adjacency check below and later cases dereference target with `!`.
        if (d.Action is NationalAction.PrepareForWar or NationalAction.DiplomaticOutreach or NationalAction.OfferAlliance or NationalAction.DeclareWar or NationalAction.SeekPeace && (target is null || !target.IsAlive || target.Id == c.Id)) d = new();
        // PrepareForWar or DeclareWar falls back to the default decision when the target is not a
        // neighbour or is already an ally.
        if (d.Action is NationalAction.PrepareForWar or NationalAction.DeclareWar && (!SimulationEngine.AreAdjacent(world, c.Id, target!.Id) || c.AlliedWith.Contains(target.Id))) d = new();
        // The ??= creates the strategy record once and stores it on the country, so every later
        // write to plans persists.
        var plans = c.CultivationStrategy ??= new();
        int day = StrategyDay(world);
        // A repeated identical decision adds no event, unless a pending player policy exists.
        // Without this check the same policy would be logged every time it is applied, and
        // LastPlanChangeDay would keep moving.
        if (c.CurrentPolicy.Action != d.Action || c.CurrentPolicy.TargetCountryId != d.TargetCountryId || c.CurrentPolicy.WarGoal != d.WarGoal || c.PendingPlayerPolicy is not null)
        {
            // The target's name is appended after a separator; a missing country yields an empty
            // name rather than an exception.
            string targetName = d.TargetCountryId is int targetId ? $" · {world.GetCountry(targetId)?.Name}" : "";
            string reason = string.IsNullOrWhiteSpace(d.Reason) ? "" : "原因：" + d.Reason;
            AddEvent(world, events, WorldEventType.Policy, c.Id, d.TargetCountryId, $"{c.Name}调整方针：{PolicyLabel(d.Action)}{targetName}。{reason}", Capital(world, c.Id));
            plans.LastPlanChangeDay = day;
        }
        if (d.Action == NationalAction.PrepareForWar)
        {
            // The expedition is planned only when the target or war goal changes.
            // PreparationStartedDay therefore keeps the first day of preparation while the same
            // plan is repeated.
            if (plans.PreparedTargetId != d.TargetCountryId || plans.PreparationWarGoal != d.WarGoal)
            {
                plans.PreparedTargetId = d.TargetCountryId;
                plans.PreparationStartedDay = day;
                plans.PreparationWarGoal = d.WarGoal;
                // The .Value is reached only for PrepareForWar, which the target checks above have
                // already tied to a named country.
                var plan = PlanExpedition(world, c.Id, d.TargetCountryId!.Value, d.WarGoal);
                plans.PreparationGoalProvinceId = plan.GoalProvinceId;
                plans.PreparationRallyProvinceId = plan.RallyProvinceId;
            }
        }
        else if (d.Action != NationalAction.DeclareWar)
        {
            plans.PreparedTargetId = null;
            plans.PreparationStartedDay = -1;
            plans.PreparationGoalProvinceId = plans.PreparationRallyProvinceId = null;
            plans.PreparationWarGoal = null;
        }
        // The policy is overwritten only after the change check above, so that check compares
        // against the previous policy.
        c.CurrentPolicy = d.Clone();
        switch (d.Action)
        {
            case NationalAction.DevelopEconomy:
                if (!monthlyEffects) break;
                // Capped at 100: an economy of 99.8 becomes 100, not 100.3.
                c.Economy = Math.Min(100, c.Economy + 0.5); break;
            case NationalAction.ReformGovernment:
                if (!monthlyEffects) break;
                c.Stability = Math.Min(100, c.Stability + 2); break;
            case NationalAction.BuildMilitary:
                if (!monthlyEffects) break;
                c.Technology = Math.Min(100, c.Technology + .2); break;
            case NationalAction.DiplomaticOutreach:
                // Seven-day cooldown: with LastDiplomacyDay 10, day 16 does nothing and day 17
                // raises relations by 5 on both sides.
                if (day - plans.LastDiplomacyDay < 7) break;
                SetRelation(c, target!, 5); plans.LastDiplomacyDay = day; break;
            case NationalAction.OfferAlliance:
                // The Add is evaluated last, so the ally set changes only when every other check
                // passes. A false result for an existing ally also skips the event and the reverse
                // link.
                if (!c.AtWarWith.Contains(target!.Id) && c.Relations.GetValueOrDefault(target.Id) >= 25
                    && CanFormSectAlliance(world, c, target)
                    && c.AlliedWith.Add(target.Id))
                {
                    target.AlliedWith.Add(c.Id);
                    RecordSectAlliance(world, c, target, false);
                    AddEvent(world, events, WorldEventType.Alliance, c.Id, target.Id, $"{c.Name}与{target.Name}结为盟友。");
                }
                break;
            case NationalAction.DeclareWar:
                // War state is read before StartWar so the expedition cost is charged only when a
                // new war begins. The treasury is floored at -100.
                bool wasAtWar = c.AtWarWith.Contains(target!.Id);
                StartWar(world, c, target, events, d.WarGoal);
                if (!wasAtWar) c.Treasury = Math.Max(-100, c.Treasury - ExpeditionCost(PlanExpedition(world, c.Id, target.Id, d.WarGoal)));
                plans.PreparedTargetId = null; plans.PreparationStartedDay = -1; plans.PreparationGoalProvinceId = plans.PreparationRallyProvinceId = null;
                plans.PreparationWarGoal = null;
                break;
            case NationalAction.SeekPeace:
                // Without a reason a default truce text is used; otherwise any trailing full stop
                // is trimmed from the given reason.
                EndWar(world, c, target!, events, string.IsNullOrWhiteSpace(d.Reason) ? "双方约定停战" : d.Reason.TrimEnd('。')); break;
        }
    }

    /// <summary>
    /// Gives the display text used in policy events; any action not listed gets the default label.
    /// </summary>
    public static string PolicyLabel(NationalAction action) => action switch
    {
        NationalAction.DevelopEconomy => "经营灵脉",
        NationalAction.ReformGovernment => "整顿宗门",
        NationalAction.BuildMilitary => "培养修士",
        NationalAction.PrepareForWar => "集结备战",
        NationalAction.DiplomaticOutreach => "联络宗门",
        NationalAction.OfferAlliance => "缔结盟约",
        NationalAction.DeclareWar => "发起征伐",
        NationalAction.SeekPeace => "寻求停战",
        _ => "维持方针",
    };

    /// <summary>
    /// Strength is realm power × (0.8 + talent/250) × health/100, rounded to two places, with
    /// negative health treated as 0. For example, power 100, talent 50 and health 80 give 100 × 1.0
    /// × 0.8 = 80.
    /// </summary>
    public static void UpdatePower(FieldArmyState a)
        => a.Strength = Math.Round(WorldEvolution.Shared.CultivationRealmCatalog.Power(a.Realm) *
                            (0.8 + a.Talent / 250.0) * Math.Max(0, a.Health) / 100.0, 2);
    /// <summary>
    /// Sums the strengths of every army the query index lists for the country.
    /// </summary>
    private static double Power(WorldState world, int id) => WorldQueryIndex.CountryArmies(world, id).Sum(a => a.Strength);
    /// <summary>
    /// Prefers the province holding the capital city and otherwise takes the first province the
    /// country owns. That First throws if the country owns none.
    /// </summary>
    private static int Capital(WorldState world, int id)
        => world.Provinces.FirstOrDefault(p => p.CityId == world.GetCountry(id)?.CapitalCityId)?.Id ?? world.Provinces.First(p => p.CountryId == id).Id;
    private static void SetRelation(CountryState a, CountryState b, int delta)
    {
        // Each side is shifted and clamped separately, so asymmetric relations stay asymmetric.
        // For example, 98 and 40 with delta 5 become 100 and 45.
        a.Relations[b.Id] = Math.Clamp(a.Relations.GetValueOrDefault(b.Id) + delta, -100, 100);
        b.Relations[a.Id] = Math.Clamp(b.Relations.GetValueOrDefault(a.Id) + delta, -100, 100);
    }

    /// <summary>
    /// Ownership is refreshed in the active index before cells are rewritten from province owners.
    /// Cells with a negative province id keep their value.
    /// </summary>
    private static void SyncCells(WorldState world)
    {
        WorldQueryIndex.Active(world)?.RefreshOwnership();
        var owner = world.Provinces.ToDictionary(p => p.Id, p => p.CountryId);
        for (int i = 0; i < world.Cells.Length; i++) if (world.ProvinceIds[i] >= 0 && owner.TryGetValue(world.ProvinceIds[i], out int country)) world.Cells[i] = country;
    }

    /// <summary>
    /// Everything here is derived from world.Cells, so cell ownership must be current before this
    /// runs.
    /// </summary>
    public static void Recalculate(WorldState world)
    {
        var cities = world.Cities.ToDictionary(city => city.Id);
        var queries = WorldQueryIndex.For(world);
        queries.RefreshOwnership();
        var cellCounts = new Dictionary<int, int>();
        // Counts cells per owner value, including negative values, which match no country.
        foreach (int owner in world.Cells) cellCounts[owner] = cellCounts.GetValueOrDefault(owner) + 1;
        foreach (var c in world.Countries)
        {
            // A country is alive exactly when it owns at least one cell. Population is reset here
            // and not rebuilt in this method.
            c.TerritoryCount = cellCounts.GetValueOrDefault(c.Id); c.IsAlive = c.TerritoryCount > 0; c.Population = 0;
            // Military is total army strength divided by 100, capped at 100; a strength of 4500
            // gives 45.
            c.Military = Math.Min(100, queries.InCountry(c.Id).Sum(a => a.Strength) / 100.0);
            var ownedProvinces = queries.OwnedProvinces(c.Id);
            // When no owned province contains the capital city, the capital moves to the city of
            // the first owned province.
            if (c.IsAlive && !ownedProvinces.Any(p => p.CityId == c.CapitalCityId)) c.CapitalCityId = ownedProvinces.First().CityId;
            // The capital city is flagged as a settlement, which Validate requires for living
            // countries once SettlementSelectionVersion is 1.
            if (c.IsAlive && cities.TryGetValue(c.CapitalCityId, out var capital)) capital.HasSettlement = true;
        }
    }
    /// <summary>
    /// ElapsedMonth is ElapsedMonths + 1, so it counts from 1. An explicit chronicleImportance
    /// replaces the computed one.
    /// </summary>
    private static void AddEvent(WorldState w, List<WorldEvent> events, WorldEventType type,
        int sect, int? other, string text, int? province = null, int? person = null,
        string subtype = "", int? chronicleImportance = null,
        int? opportunityId = null, int? opportunityScale = null)
        => events.Add(new WorldEvent
        {
            Year = w.Year,
            Month = w.Month,
            Day = w.Day,
            ElapsedMonth = w.ElapsedMonths + 1,
            Type = type,
            Subtype = subtype,
            CountryId = sect,
            OtherCountryId = other,
            ProvinceId = province,
            CultivatorId = person,
            Text = text,
            ChronicleMetadataVersion = 1,
            ChronicleImportance = chronicleImportance
                ?? ChronicleImportance(w, type, person, subtype, opportunityScale),
            OpportunityId = opportunityId,
            OpportunityScale = opportunityScale
        });

    /// <summary>
    /// A person counts as notable as sect leader or at realm 5 and above.
    /// </summary>
    private static bool ChroniclePersonIsNotable(FieldArmyState? person)
        => person is not null
            && (person.Office == "宗主"
                || person.Realm >= 5);

    /// <summary>
    /// Returns 0 to 3. The person is searched among both living and deceased cultivators, so a
    /// death event can still find the person who died.
    /// </summary>
    private static int ChronicleImportance(
        WorldState world, WorldEventType type, int? personId,
        string subtype, int? opportunityScale)
    {
        FieldArmyState? person = personId is null ? null : world.Armies
            .Concat(world.Deceased).FirstOrDefault(item => item.Id == personId.Value);
        // Rebellion and extinction always get 3. Battles get 1 for a start or ally-support subtype
        // and 2 otherwise. Unlisted types get 0.
        return type switch
        {
            WorldEventType.Rebellion or WorldEventType.Extinction => 3,
            WorldEventType.Founding or WorldEventType.Alliance or WorldEventType.WarDeclared or
            WorldEventType.Peace or WorldEventType.ProvinceChanged or WorldEventType.SpiritVein or
            WorldEventType.SpiritualTreasure => 2,
            WorldEventType.Battle => subtype is "BattleStarted" or "allySupport" or "AllySupport" ? 1 : 2,
            WorldEventType.Breakthrough or WorldEventType.Death =>
                ChroniclePersonIsNotable(person) ? 2 : 0,
            WorldEventType.Appointment => person?.Office == "宗主" ? 2 : 0,
            WorldEventType.SecretRealm =>
                opportunityScale is not 0 && subtype is "Manifestation" or "Opening" ? 2 : 0,
            WorldEventType.Diplomacy or WorldEventType.Mobilization or
            WorldEventType.March or WorldEventType.Siege or WorldEventType.WarGoal or
            WorldEventType.Demobilization => 1,
            _ => 0
        };
    }
    /// <summary>
    /// Array lengths are checked before any loop indexes cells by position, so later checks cannot
    /// read outside those arrays.
    /// </summary>
    public static void Validate(WorldState w)
    {
        if (!w.IsCultivation || w.SaveVersion != 4 || w.WorldId == Guid.Empty || w.Day < 1
            || w.Day > DaysInMonth(w.Year, w.Month)
            || w.Cells.Length != w.Width * w.Height
            || w.ProvinceIds.Length != w.Cells.Length)
            throw new InvalidDataException("修仙世界数据无效。");
        if (w.Elevation.Length != w.Cells.Length || w.Temperature.Length != w.Cells.Length
            || w.Moisture.Length != w.Cells.Length || w.Biomes.Length != w.Cells.Length
            || w.Rivers.Length != w.Cells.Length
            || w.RiverDownstream.Length != w.Cells.Length)
            throw new InvalidDataException("修仙地图地形数据不完整。");
        WorldEvolution.App.Simulation.GeographyValidation.Validate(w);
        ValidateSectTechniques(w);
        var provinces = w.Provinces.ToDictionary(p => p.Id);
        var countries = w.Countries.ToDictionary(c => c.Id);
        // Only versions 0 and 1 are accepted; the settlement rule applies only from version 1.
        if (w.SettlementSelectionVersion is < 0 or > 1)
            throw new InvalidDataException("驻地分配版本无效。");
        if (w.SettlementSelectionVersion >= 1 && w.Countries.Where(c => c.IsAlive)
            .Any(c => !w.Cities.Any(city => city.Id == c.CapitalCityId && city.HasSettlement)))
            throw new InvalidDataException("宗门山门缺少实体驻地。");
        // Each owned cell must lie in a known province with the same owner, and a positive owner
        // must be a known country.
        for (int i = 0; i < w.Cells.Length; i++) if (w.Cells[i] >= 0) { if (!provinces.TryGetValue(w.ProvinceIds[i], out var p) || p.CountryId != w.Cells[i] || (p.CountryId > 0 && !countries.ContainsKey(p.CountryId))) throw new InvalidDataException("宗门与地区归属不一致。"); }
        // Ids must be unique across living and deceased cultivators together.
        if (w.Armies.Select(a => a.Id).Concat(w.Deceased.Select(a => a.Id)).Distinct().Count() != w.Armies.Count + w.Deceased.Count)
            throw new InvalidDataException("修士身份重复。");
        if (w.CultivationIdentityVersion is < 0 or > 1 || w.Countries.Any(c => !IsValidSpecies(c.Species))
            || w.Armies.Concat(w.Deceased).Any(a => !IsValidSpecies(a.Species)))
            throw new InvalidDataException("人族或妖族身份数据无效。");
        if (w.Countries.Any(c => !c.SectDisposition.HasValue
            || !WorldEvolution.Shared.SectDispositionCatalog.IsValid(c.SectDisposition.Value)))
            throw new InvalidDataException("宗门风格数据无效。");
        if (w.Countries.Any(c => !c.SectPath.HasValue
            || !WorldEvolution.Shared.SectPathCatalog.IsValid(c.SectPath.Value)))
            throw new InvalidDataException("宗门道路数据无效。");
        if (w.CultivationRealmVersion != 1
            || w.Deceased.Any(a => !WorldEvolution.Shared.CultivationRealmCatalog.IsValid(a.Realm)))
            throw new InvalidDataException("修仙境界版本或已故修士境界无效。");
        // Living cultivators must not be flagged dead and must have finite values in their ranges.
        // A positive country id must point to a living country.
        foreach (var a in w.Armies)
        {
            if (a.IsDead || !WorldEvolution.Shared.CultivationRealmCatalog.IsValid(a.Realm)
                || !double.IsFinite(a.Health) || a.Health <= 0 || a.Health > 100
                || string.IsNullOrWhiteSpace(a.Name) || !double.IsFinite(a.Talent)
                || a.Talent < 0 || a.Talent > 100 || !double.IsFinite(a.Cultivation)
                || a.Cultivation < 0 || !double.IsFinite(a.Loyalty) || a.Loyalty < 0
                || a.Loyalty > 100 || !provinces.ContainsKey(a.CurrentProvinceId)
                || (a.CountryId > 0 && (!countries.TryGetValue(a.CountryId, out var host) || !host.IsAlive)))
                throw new InvalidDataException($"修士{a.Id}的数据无效。");
            // A map position must be finite, inside the grid, and on a cell whose owner value is
            // not negative.
            if (a.HasMapPosition && (!double.IsFinite(a.MapX) || !double.IsFinite(a.MapY)
                || a.MapX < 0 || a.MapX >= w.Width || a.MapY < 0 || a.MapY >= w.Height
                || w.Cells[GeographyEngine.CellAt(w, a.MapX, a.MapY)] < 0))
                throw new InvalidDataException($"修士{a.Id}的行进位置无效。");
            // A traveller needs a map position, a known destination, a non-empty route, a route
            // index within it, a phase of 0 or 1, and only in-range owned cells on the route.
            if (a.IsTraveling
                && (!a.HasMapPosition || !provinces.ContainsKey(a.TravelToProvinceId!.Value)
                    || a.TravelRoute.Count == 0
                    || a.TravelRouteIndex < 0 || a.TravelRouteIndex >= a.TravelRoute.Count
                    || a.TravelRoutePhase is not (0 or 1)
                    || a.TravelRoute.Any(cell => cell < 0 || cell >= w.Cells.Length || w.Cells[cell] < 0)))
                throw new InvalidDataException($"修士{a.Id}的行进路线无效。");
        }
        foreach (var p in w.Provinces)
            if (!double.IsFinite(p.SpiritEnergy) || p.SpiritEnergy < 0 || p.SpiritEnergy > 100 || !double.IsFinite(p.GarrisonStrength) || p.GarrisonStrength < 0)
                throw new InvalidDataException("灵脉或防御数值无效。");
        // DefaultIfEmpty makes the maximum 0 when there are no cultivators, so NextCultivatorId
        // must then be at least 1.
        if (w.NextCultivatorId <= w.Armies.Concat(w.Deceased).Select(a => a.Id).DefaultIfEmpty().Max())
            throw new InvalidDataException("修士身份序列无效。");
        // At most 120 treasures with unique ids, and NextTreasureId must exceed the largest id.
        if (w.SpiritualTreasures is null
            || w.SpiritualTreasures.Count > 120
            || w.SpiritualTreasures.Select(t => t.Id).Distinct().Count() != w.SpiritualTreasures.Count
            || w.NextTreasureId <= w.SpiritualTreasures.Select(t => t.Id).DefaultIfEmpty().Max())
            throw new InvalidDataException("灵宝身份或归属无效。");
        foreach (var t in w.SpiritualTreasures)
        {
            if (t.Id <= 0 || string.IsNullOrWhiteSpace(t.Name) || t.Name.Length > 60
                || t.Origin is null || t.Origin.Length > 400
                || t.Description is null || t.Description.Length > 1600
                || !provinces.ContainsKey(t.ProvinceId)
                || t.CellIndex < 0 || t.CellIndex >= w.Cells.Length || w.Cells[t.CellIndex] < 0
                || w.ProvinceIds[t.CellIndex] != t.ProvinceId
                || t.HolderId.HasValue && !w.Armies.Any(a => a.Id == t.HolderId)
                || t.SeekerIds is null || t.History is null)
                throw new InvalidDataException("灵宝位置或持有者无效。");
        }
        // Each living country's capital city must lie in a province it owns.
        foreach (var c in w.Countries.Where(c => c.IsAlive))
            if (!w.Provinces.Any(p => p.CountryId == c.Id && p.CityId == c.CapitalCityId)
                || !double.IsFinite(c.Treasury))
                throw new InvalidDataException("宗门山门或灵石数据无效。");
        // Both sides of a war must exist, be alive and list each other as enemies, and the goal
        // province must exist.
        foreach (var war in w.Wars)
            if (!countries.TryGetValue(war.AttackerId, out var attacker) || !countries.TryGetValue(war.DefenderId, out var defender)
                || !attacker.IsAlive || !defender.IsAlive || !attacker.AtWarWith.Contains(defender.Id)
                || !defender.AtWarWith.Contains(attacker.Id) || !provinces.ContainsKey(war.GoalProvinceId))
                throw new InvalidDataException("征伐关系无效。");
        ValidateTreasureExpeditions(w);
    }
    /// <summary>
    /// Leap years follow the Gregorian rule: 2024 and 2000 give 29 days for February, and 1900
    /// gives 28.
    /// </summary>
    public static int DaysInMonth(int year, int month) => month switch
    {
        2 => year % 4 == 0 && (year % 100 != 0 || year % 400 == 0) ? 29 : 28,
        4 or 6 or 9 or 11 => 30,
        _ => 31
    };
    public static MonthResult AdvanceMonth(WorldState world, IReadOnlyDictionary<int, CountryDecision>? decisions = null)
    {
        // The year and month are saved before the loop because AdvanceDay moves the date forward.
        int processedYear = world.Year; int processedMonth = world.Month;
        var events = new List<WorldEvent>(); var born = new List<int>();
        CultivationDayResult day;
        // The same decisions are passed on every day. Events and new country ids are gathered in
        // day order until the month completes.
        do
        {
            day = AdvanceDay(world, decisions);
            events.AddRange(day.Events);
            born.AddRange(day.NewCountryIds);
        } while (!day.MonthCompleted);
        return new MonthResult { ProcessedYear = processedYear, ProcessedMonth = processedMonth, Events = events, NewCountryIds = born };
    }
}
