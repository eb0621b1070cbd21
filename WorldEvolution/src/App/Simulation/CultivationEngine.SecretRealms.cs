/*
 * Runs secret-realm opportunities and per-person upkeep for a cultivation world. A route step runs
 * Dijkstra from a realm's province capital and caches distances and predecessor cells per realm
 * and per warring sect; candidate ranking, reachability checks and journey paths all read that
 * cache. AssignSecretRealmJourneys drops selections that no longer qualify, fills open places
 * under a global cap and a per-sect cap, and sends selected people toward the realm.
 * ResolveOpportunitiesDaily announces openings, registers arrivals as explorers, settles those
 * whose time is up with gains and injuries, and closes expired realms, sending people home on a
 * cooldown. The remaining methods backfill and set sect paths and advance each person's age,
 * healing, breakthroughs, loyalty and garrison duty per tick.
 */
using WorldEvolution.Shared;
using WorldEvolution.Maps;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    private static double[] OpportunityDistances(
        WorldState w,
        SecretRealmState realm,
        int countryId,
        OpportunityRoutes cache)
    {
        var sect = w.GetCountry(countryId);
        // Only a sect at war gets its own cache key, because only then does Allowed exclude any
        // cells; every other sect and the sectless (null country) share key 0 and one route table.
        var sectId = sect?.AtWarWith.Count > 0 ? countryId : 0;
        if (cache.Distances.TryGetValue((realm.Id, sectId), out var cached)) return cached;

        var provinces = WorldQueryIndex.ProvinceLookup(w);
        // A cell is passable when its Cells entry is non-negative and, for a sect, its province is
        // not owned by a country that sect is at war with.
        bool Allowed(int cell) => w.Cells[cell] >= 0 && (sect == null ||
            !sect.AtWarWith.Contains(provinces[w.ProvinceIds[cell]].CountryId));

        var distances = new double[w.Cells.Length];
        // Cells the search never reaches keep infinite distance and predecessor -1; callers treat
        // infinity as unreachable.
        Array.Fill(distances, double.PositiveInfinity);
        var previous = new int[w.Cells.Length];
        Array.Fill(previous, -1);
        var start = provinces[realm.ProvinceId].CapitalCell;
        // If the realm's own capital is barred, no search runs and every cell is cached as
        // unreachable.
        if (Allowed(start))
        {
            var queue = new PriorityQueue<int, double>();
            distances[start] = 0;
            queue.Enqueue(start, 0);
            var graph = GeographyEngine.Graph(w);
            while (queue.TryDequeue(out var cell, out var distance))
            {
                // Stale queue entries are skipped: a cell may be queued several times, and only
                // the entry matching its best known distance is expanded.
                if (distance > distances[cell]) continue;
                foreach (var next in GeographyEngine.Neighbors(w, cell).Where(Allowed))
                {
                    var currentX = GeographyEngine.CellCenterX(w, cell);
                    var currentY = GeographyEngine.CellCenterY(w, cell);
                    var nextX = GeographyEngine.CellCenterX(w, next);
                    var nextY = GeographyEngine.CellCenterY(w, next);
                    double baseDistance;
                    // With a cell graph the step runs through the midpoint of the shared edge (two
                    // straight legs); without one it is the straight line between centers.
                    if (graph is not null)
                    {
                        var midpoint = graph.SharedEdgeMidpoint(cell, next);
                        baseDistance = Math.Sqrt(
                            (nextX - midpoint.X) * (nextX - midpoint.X) +
                            (nextY - midpoint.Y) * (nextY - midpoint.Y)) +
                            Math.Sqrt(
                                (currentX - midpoint.X) * (currentX - midpoint.X) +
                                (currentY - midpoint.Y) * (currentY - midpoint.Y));
                    }
                    else
                        baseDistance = Math.Sqrt(
                            (nextX - currentX) * (nextX - currentX) +
                            (nextY - currentY) * (nextY - currentY));
                    // Terrain multiplier: elevation above 65 and the elevation change both add per
                    // 60 units, and a river on the current cell adds 0.3. Example: elevation 125
                    // stepping to 95 gives 1 + 60/60 + 30/60 = 2.5, or 2.8 with a river.
                    var terrain = 1 + Math.Max(0, w.Elevation[cell] - 65) / 60.0 +
                        Math.Abs(w.Elevation[cell] - w.Elevation[next]) / 60.0 +
                        (w.Rivers[cell] ? 0.3 : 0);
                    var candidate = distance + baseDistance * terrain;
                    if (candidate >= distances[next]) continue;
                    distances[next] = candidate;
                    // previous points each cell one step back toward the realm capital, so
                    // following it from any reached cell walks to the start.
                    previous[next] = cell;
                    queue.Enqueue(next, candidate);
                }
            }
        }
        cache.Distances[(realm.Id, sectId)] = distances;
        // The predecessor table is stored under the same key as the distances;
        // BeginOpportunityJourney reads it and relies on this method having run first for that
        // key.
        cache.NextCells[(realm.Id, sectId)] = previous;
        return distances;
    }

    private static void BeginOpportunityJourney(
        WorldState w,
        SecretRealmState realm,
        FieldArmyState actor,
        OpportunityRoutes cache)
    {
        // A person already on the move keeps their current route.
        if (actor.IsTraveling) return;
        var distances = OpportunityDistances(w, realm, actor.CountryId, cache);
        var cell = PersonCell(w, actor);
        // No route is built when the person cannot reach the realm or is already at its capital
        // cell (distance under 0.01).
        if (!double.IsFinite(distances[cell]) || distances[cell] < 0.01) return;
        // Must match the key rule in OpportunityDistances, or the predecessor lookup would miss
        // the cache entry.
        var sectId = w.GetCountry(actor.CountryId)?.AtWarWith.Count > 0 ? actor.CountryId : 0;
        var parent = cache.NextCells[(realm.Id, sectId)];
        var path = new List<int> { cell };
        while (parent[cell] >= 0)
        {
            cell = parent[cell];
            path.Add(cell);
        }
        actor.TravelRoute = path;
        // Index 0 is the person's current cell, so travel starts at the next cell; a one-cell path
        // stays at 0.
        actor.TravelRouteIndex = path.Count > 1 ? 1 : 0;
        actor.TravelRoutePhase = 0;
        actor.TravelToProvinceId = realm.ProvinceId;
    }

    /// <summary>
    /// These rules re-check a person who is already selected. Scale 0 keeps the admission filter's
    /// cap of Realm &lt;= 2; scale 2 is looser here, admitting Realm &gt;= 2.
    /// </summary>
    private static bool OpportunityEligible(WorldState w, FieldArmyState actor, SecretRealmState realm) =>
        actor.Health >= 60 && actor.PlayerDestinationProvinceId == null &&
        actor.AttackCountryId == null && !actor.IsRetreating &&
        actor.Activity is not ("集结备战" or "集结待命") &&
        actor.JourneyPurpose != "集结备战" && actor.TreasureTargetId == null &&
        actor.TreasureExpeditionId == null && actor.Office != "镇守" &&
        (actor.CountryId == 0 || w.GetCountry(actor.CountryId)?.AtWarWith.Count == 0) &&
        (realm.Scale != 0 || actor.Realm <= 2) &&
        (realm.Kind != "AncientBattlefield" || actor.Realm >= 1) &&
        (realm.Scale != 2 || actor.Realm >= 2);

    private static void ReleaseOpportunity(WorldState w, SecretRealmState realm, FieldArmyState actor)
    {
        realm.SelectedIds.Remove(actor.Id);
        realm.Explorers.RemoveAll(e => e.CultivatorId == actor.Id);
        // Travel and journey fields are cleared only when the person's current journey is this
        // realm's exploration, so an unrelated journey is left alone.
        if (actor.JourneyPurpose == "探索秘境" && actor.JourneyProvinceId == realm.ProvinceId)
        {
            // Player orders, attacks and retreats take priority; those people keep their movement.
            if (actor.PlayerDestinationProvinceId == null && actor.AttackCountryId == null &&
                !actor.IsRetreating) StopTravel(w, actor);
            actor.JourneyProvinceId = null;
            actor.JourneyPurpose = "";
        }
        if (actor.PlayerDestinationProvinceId == null && actor.AttackCountryId == null && !actor.IsRetreating)
        {
            actor.TargetProvinceId = actor.CurrentProvinceId;
            // The 60-health line matches the eligibility threshold: a person released below it is
            // set to heal, a sectless one to wander, others to cultivate.
            actor.Activity = actor.Health < 60
                ? "疗伤"
                : actor.CountryId == 0 ? "游历" : "修炼";
        }
    }

    private static void AssignSecretRealmJourneys(
        WorldState w,
        Dictionary<int, HashSet<int>> adjacency)
    {
        // Only unclosed realms at or above the Continent scale take part. Larger scales come
        // first, and because each pick joins the shared busy set, earlier realms get first claim
        // on candidates; Id breaks ties.
        var realms = w.SecretRealms
            .Where(r => w.ElapsedMonths < r.ClosesAtMonth && r.Scale >= (int)FantasyScale.Continent)
            .OrderByDescending(r => r.Scale)
            .ThenBy(r => r.Id)
            .ToArray();
        if (realms.Length == 0) return;
        var people = w.Armies.ToDictionary(a => a.Id);
        var day = OpportunityDay(w);
        var cache = RoutesFor(w);
        // First pass: drop selections whose person is gone, no longer eligible, or can no longer
        // reach the realm (for example after their sect entered a war).
        foreach (var realm in realms)
            foreach (var id in realm.SelectedIds.ToArray())
            {
                if (!people.TryGetValue(id, out var selected))
                {
                    realm.SelectedIds.Remove(id);
                    realm.Explorers.RemoveAll(e => e.CultivatorId == id);
                    continue;
                }
                if (!OpportunityEligible(w, selected, realm) ||
                    double.IsInfinity(OpportunityDistances(w, realm, selected.CountryId, cache)[PersonCell(w, selected)]))
                    ReleaseOpportunity(w, realm, selected);
            }
        // Busy means selected for any realm or committed elsewhere (player destination, attack,
        // retreat, muster, treasure hunt); busy people are not picked again.
        var busy = realms.SelectMany(r => r.SelectedIds).ToHashSet();
        busy.UnionWith(w.Armies.Where(a => a.PlayerDestinationProvinceId != null ||
            a.AttackCountryId != null || a.IsRetreating ||
            a.JourneyPurpose == "集结备战" || a.TreasureExpeditionId != null ||
            a.TreasureTargetId != null).Select(a => a.Id));
        // Global cap is 20% of all people, or 35% when a scale-2 realm is active, never below 2.
        // Example: 40 people with a scale-2 realm gives 14; 5 people without one gives max(2, 1) =
        // 2.
        var maxBusy = Math.Max(2,
            (int)(w.Armies.Count * (realms.Any(r => r.Scale == 2) ? .35 : .2)));
        var sectArmies = w.Armies.GroupBy(a => a.CountryId)
            .ToDictionary(g => g.Key, g => g.Count());
        foreach (var realm in realms)
        {
            if (w.ElapsedMonths >= realm.ClosesAtMonth) continue;
            // Places already completed count against capacity as well as current selections.
            var vacancies = realm.MaxParticipants - realm.CompletedIds.Count - realm.SelectedIds.Count;
            // Each realm recruits at most once every 7 days; a negative LastAssignedAtDay means it
            // has never recruited.
            if (vacancies > 0 && busy.Count < maxBusy &&
                (realm.LastAssignedAtDay < 0 || day - realm.LastAssignedAtDay >= 7))
            {
                // The timestamp is set even when no candidate ends up picked, so an empty round
                // still waits 7 days.
                realm.LastAssignedAtDay = day;
                // People already in the realm's province are excluded once it has opened; before
                // opening they may still be picked to wait there.
                var candidates = w.Armies
                    .Where(a =>
                        !busy.Contains(a.Id) && !realm.CompletedIds.Contains(a.Id) &&
                        a.OpportunityAvailableAtDay <= day &&
                        (a.CountryId == 0 || w.GetCountry(a.CountryId)?.AtWarWith.Count == 0) &&
                        (realm.Scale != 0 ||
                         a.Realm >= (int)CultivationRealmStage.QiRefiningLate && a.Realm <= 2) &&
                        (realm.Kind != "AncientBattlefield" ||
                         a.Realm >= (int)CultivationRealmStage.FoundationEstablishment) &&
                        (realm.Scale != 2 ||
                         a.Realm >= (int)CultivationRealmStage.JindanEarly) &&
                        a.Health >= 60 && a.PlayerDestinationProvinceId == null &&
                        a.AttackCountryId == null && !a.IsRetreating &&
                        a.Activity is not ("集结备战" or "集结待命") &&
                        a.JourneyPurpose != "集结备战" && a.TreasureTargetId == null &&
                        a.TreasureExpeditionId == null && a.Office != "镇守" &&
                        (a.CurrentProvinceId != realm.ProvinceId ||
                         realm.OpensAtMonth > w.ElapsedMonths))
                    .Select(a => new
                    {
                        Person = a,
                        Cost = OpportunityDistances(w, realm, a.CountryId, cache)[PersonCell(w, a)] +
                            a.Wounds.Count(injury => injury.SeverityMilestone <
                                MedicalCatalog.RecoveredMilestone) * 450 +
                            a.Wounds.Count * 120 + (100 - a.Health) * 3
                    })
                    .Where(c => !double.IsInfinity(c.Cost))
                    .OrderByDescending(c => 400 / (c.Cost + 150) + c.Person.Realm * 5 +
                        (c.Person.Career.Any(text => text.Contains("秘境") || text.Contains("遗藏")) ? 8 : 0) +
                        (w.Wars.Any(war => war.AttackerId == c.Person.CountryId ||
                            war.DefenderId == c.Person.CountryId) ? -18 : 0))
                    .ThenBy(c => c.Person.Id)
                    .ToArray();
                // Candidates are in score order: 400/(cost+150) is at most about 2.7, so Realm x5
                // dominates, with +8 for a realm-related career entry and -18 if the person's
                // country is in any war; Id breaks ties.
                foreach (var candidate in candidates)
                {
                    var person = candidate.Person;
                    var sectSize = sectArmies.GetValueOrDefault(person.CountryId);
                    // Per-sect cap is a third of the sect's size minus one, at least 1. Example:
                    // 10 members give 3; 3 members give 1. Busy members count whatever their
                    // reason for being busy.
                    var sectLimit = person.CountryId == 0 ? maxBusy : Math.Max(1, (sectSize - 1) / 3);
                    if (person.CountryId != 0 && busy.Count(busyId =>
                        people.TryGetValue(busyId, out var busyPerson) &&
                        busyPerson.CountryId == person.CountryId) >= sectLimit) continue;
                    // A person on the 游历寻访灵地 journey has it cancelled so the realm becomes their
                    // destination.
                    if (person.JourneyPurpose == "游历寻访灵地")
                    {
                        StopTravel(w, person);
                        person.JourneyProvinceId = null;
                        person.JourneyPurpose = "";
                    }
                    person.TargetProvinceId = realm.ProvinceId;
                    realm.SelectedIds.Add(person.Id);
                    busy.Add(person.Id);
                    // Recruiting stops when this realm is full or the global cap is reached.
                    if (--vacancies == 0 || busy.Count >= maxBusy) break;
                }
            }
            // Runs for every selected person, old or new; all ids are present in people because
            // missing ones were pruned above.
            foreach (var id in realm.SelectedIds)
            {
                var actor = people[id];
                BeginOpportunityJourney(w, realm, actor, cache);
                // Anyone not yet standing in the realm province is marked as travelling to explore
                // it; those there wait for opening or start exploring.
                if (actor.CurrentProvinceId != realm.ProvinceId || actor.IsTraveling)
                {
                    actor.JourneyProvinceId = realm.ProvinceId;
                    actor.JourneyPurpose = "探索秘境";
                    actor.TargetProvinceId = realm.ProvinceId;
                    continue;
                }
                actor.Activity = w.ElapsedMonths < realm.OpensAtMonth
                    ? "等待机缘开启"
                    : OpportunityActivity(realm);
            }
        }
    }

    /// <summary>
    /// Kinds outside the three listed share the generic exploration label.
    /// </summary>
    private static string OpportunityActivity(SecretRealmState realm) => realm.Kind switch
    {
        "MinorCave" => "探索洞府",
        "AncientBattlefield" => "探寻古战场",
        "GrandRealm" => "探寻上古传承",
        _ => "探索秘境"
    };

    private static void ReturnFromOpportunity(WorldState w, SecretRealmState realm, FieldArmyState actor)
    {
        ReleaseOpportunity(w, realm, actor);
        // Cooldown before the next opportunity: 45 days after a scale-0 realm, 90 after others,
        // counted from today.
        actor.OpportunityAvailableAtDay = OpportunityDay(w) +
            (realm.Scale == 0 ? 45 : 90);
        if (actor.PlayerDestinationProvinceId != null || actor.AttackCountryId != null || actor.IsRetreating) return;
        // Predicate over province ids: sectless people may cross anything, and a missing country
        // counts as not at war (hence != true).
        bool Allowed(int id) => actor.CountryId == 0 ||
            w.GetCountry(actor.CountryId)?.AtWarWith.Contains(
                WorldQueryIndex.ProvinceLookup(w)[id].CountryId) != true;
        var provinces = WorldQueryIndex.ProvinceLookup(w);
        // Home is used only if it exists and, for a sect member, still belongs to their sect;
        // otherwise the nearest safe province, else the current one.
        var destination = provinces.TryGetValue(actor.HomeProvinceId, out var home) &&
            (actor.CountryId == 0 || home.CountryId == actor.CountryId)
                ? actor.HomeProvinceId
                : NearestSafeProvince(w, actor, GeographyEngine.ProvinceAdjacency(w)) ?? actor.CurrentProvinceId;
        // With no land route that avoids enemy provinces, the person simply stays where they are.
        if (destination == actor.CurrentProvinceId || LandRoute(
            w, PersonCell(w, actor), provinces[destination].CapitalCell, Allowed) == null) return;
        actor.JourneyProvinceId = destination;
        actor.JourneyPurpose = "归返";
        actor.TargetProvinceId = destination;
        actor.Activity = realm.Kind is "SecretRealm" or "GrandRealm"
            ? "秘境归返"
            : "机缘归返";
    }

    private static void ResolveOpportunitiesDaily(WorldState w, Random random, List<WorldEvent> events)
    {
        var day = OpportunityDay(w);
        // Realms with a negative opening month are left out entirely.
        var realms = w.SecretRealms.Where(r => r.OpensAtMonth >= 0).ToArray();
        for (var i = 0; i < realms.Length; i++)
        {
            var realm = realms[i];
            // CloseOpportunity is guarded by Resolved, so reaching this branch on later days does
            // nothing more.
            if (w.ElapsedMonths >= realm.ClosesAtMonth)
            {
                CloseOpportunity(w, realm, events);
                continue;
            }
            if (w.ElapsedMonths < realm.OpensAtMonth) continue;
            // The opening event is raised once per realm, on the first day the realm is open.
            if (!realm.OpeningAnnounced)
            {
                realm.OpeningAnnounced = true;
                AddEvent(w, events, WorldEventType.SecretRealm,
                    w.Provinces.First(p => p.Id == realm.ProvinceId).CountryId, null,
                    realm.Name + "正式开启，抵达的修士开始分批探索。",
                    realm.ProvinceId, null, "Opening", null, realm.Id, realm.Scale);
            }
            // Every non-healing person present is registered, selected or not, but only selected
            // people can settle below.
            foreach (var actor in WorldQueryIndex.ProvinceArmies(w, realm.ProvinceId)
                .Where(a => a.Activity != "疗伤"))
            {
                if (!realm.ParticipantIds.Contains(actor.Id)) realm.ParticipantIds.Add(actor.Id);
                if (!realm.Explorers.Any(e => e.CultivatorId == actor.Id))
                    realm.Explorers.Add(new OpportunityExplorerState
                    {
                        CultivatorId = actor.Id,
                        ArrivedAtDay = day,
                        SettlesAtDay = day + Math.Max(1, realm.ExplorationDays) +
                            random.Next(Math.Max(1, realm.ExplorationDays / 4))
                    });
                actor.Activity = OpportunityActivity(realm);
            }
            // A snapshot is needed because settling removes the explorer from this list through
            // ReleaseOpportunity.
            foreach (var explorer in realm.Explorers.Where(e => day >= e.SettlesAtDay).ToArray())
            {
                var actor = WorldQueryIndex.Army(w, explorer.CultivatorId);
                if (actor != null && realm.SelectedIds.Contains(actor.Id) &&
                    actor.CurrentProvinceId == realm.ProvinceId && !actor.IsTraveling)
                    SettleOpportunityExplorer(w, realm, actor, random, events);
            }
        }
    }

    private static void SettleOpportunityExplorer(
        WorldState w,
        SecretRealmState realm,
        FieldArmyState actor,
        Random random,
        List<WorldEvent> events)
    {
        // CompletedIds makes settlement happen once per person per realm.
        if (realm.CompletedIds.Contains(actor.Id)) return;
        realm.CompletedIds.Add(actor.Id);
        var major = random.NextDouble() < (realm.Scale == 0 ? .12 : .28);
        // random.Next excludes its upper bound: scale 0 gives 8-18, scale 2 gives 45-90, other
        // scales 20-45; a major find adds 10 or 30. Example: scale 1 roll 30 with a major find
        // gives 60 and adds 120 to the sect treasury.
        var gain = realm.Scale == 0
            ? random.Next(8, 19)
            : realm.Scale == 2
                ? random.Next(45, 91)
                : random.Next(20, 46);
        if (major) gain += realm.Scale == 0 ? 10 : 30;
        actor.Cultivation += gain;
        var country = w.GetCountry(actor.CountryId);
        if (country != null) country.Treasury = Math.Min(1_000_000, country.Treasury + gain * 2);
        // Injury chance is 40% on an ancient battlefield, else 10% at scale 0 and 22% otherwise;
        // damage is 4-24 on a battlefield, 4-14 elsewhere.
        var harmHealth = random.NextDouble() < (realm.Kind == "AncientBattlefield"
            ? .4 : realm.Scale == 0 ? .1 : .22)
            ? random.Next(4, realm.Kind == "AncientBattlefield" ? 25 : 15)
            : 0;
        if (harmHealth > 0)
        {
            // Health is floored at 1, so an injury here is never fatal.
            actor.Health = Math.Max(1, actor.Health - harmHealth);
            UpdatePower(actor);
        }
        var text = $"{actor.Name}在{realm.Name}{(major ? "悟得一段传承" : "取得修炼机缘")}，修为增加{gain}{(harmHealth > 0 ? "，负伤退出。" : "，结束探索。")}";
        actor.Career.Add($"{w.Year}年{w.Month}月：{text}");
        AddEvent(w, events, WorldEventType.SecretRealm, actor.CountryId, null, text,
            realm.ProvinceId, actor.Id, "Reward", null, realm.Id, realm.Scale);
        TryDiscoverSectTechnique(w, realm, actor, events);
        // Returning releases the person from the realm and applies the cooldown.
        ReturnFromOpportunity(w, realm, actor);
    }

    private static void CloseOpportunity(WorldState w, SecretRealmState realm, List<WorldEvent> events)
    {
        // Resolved makes closing run once even though the daily loop keeps reaching expired
        // realms.
        if (realm.Resolved) return;
        realm.Resolved = true;
        realm.Result = realm.CompletedIds.Count == 0
            ? "机缘消散，未有人完成探索。"
            : $"{realm.CompletedIds.Count}名修士完成探索，机缘消散。";
        // A snapshot is needed because each return removes its id from SelectedIds; unfinished
        // people also get the cooldown.
        foreach (var id in realm.SelectedIds.ToArray())
        {
            var actor = WorldQueryIndex.Army(w, id);
            if (actor != null) ReturnFromOpportunity(w, realm, actor);
        }
        realm.SelectedIds.Clear();
        realm.Explorers.Clear();
        AddEvent(w, events, WorldEventType.SecretRealm,
            w.Provinces.First(p => p.Id == realm.ProvinceId).CountryId, null,
            realm.Name + "结束：" + realm.Result, realm.ProvinceId, null,
            "Closure", null, realm.Id, realm.Scale);
    }

    public static void UpgradeSectPaths(WorldState world)
    {
        // Only cultivation worlds with a country list are touched.
        if (!world.IsCultivation || world.Countries == null) return;
        var backfilled = false;
        foreach (var sect in world.Countries!)
        {
            if (sect.SectPath == null)
            {
                // A missing path is derived from the legacy religion value, and Religion is then
                // kept equal to a valid path's name.
                sect.SectPath = SectPathCatalog.FromLegacyReligion(sect.Religion);
                backfilled = true;
            }
            if (sect.SectPath is { } path && SectPathCatalog.IsValid(path))
                sect.Religion = SectPathCatalog.Name(path);
        }
        if (!backfilled) return;
        // Any backfill triggers a strategy reassessment for every sect, not only those changed.
        foreach (var sect in world.Countries!) RequestStrategyAssessment(sect);
    }

    public static void SetSectPath(WorldState world, CountryState country, SectPath path)
    {
        if (!SectPathCatalog.IsValid(path))
            throw new ArgumentOutOfRangeException(nameof(path), "请选择有效的宗门道路。");
        // Every sect reassesses only when the path actually changes; setting the same path again
        // triggers nothing.
        if (country.SectPath != path)
            foreach (var sect in world.Countries!) RequestStrategyAssessment(sect);
        country.SectPath = path;
        country.Religion = SectPathCatalog.Name(path);
    }
    private static void TickPeople(WorldState w, Random random, List<WorldEvent> events)
    {
        var provinces = WorldQueryIndex.ProvinceLookup(w);
        // A copy sorted by Id gives a fixed processing order, and so a repeatable sequence of
        // random draws.
        foreach (var person in w.Armies.OrderBy(a => a.Id).ToArray())
        {
            person.AgeMonths++;
            // AgeMonths is compared against LifespanYears converted to months.
            if (person.AgeMonths >= person.LifespanYears * MonthsPerYear)
            {
                Die(w, person, "寿元耗尽", events);
                continue;
            }
            var country = w.GetCountry(person.CountryId);
            var province = provinces[person.CurrentProvinceId];
            // Each unrecovered wound advances one milestone per tick until it reaches the
            // recovered milestone.
            foreach (var wound in person.Wounds.Where(wound => wound.SeverityMilestone < MedicalCatalog.RecoveredMilestone))
                wound.SeverityMilestone++;
            if (person.Health < 100)
            {
                // Healing is 5 per tick for a member of a sect with positive treasury, 2
                // otherwise, capped at 100; this also resets the activity every tick.
                person.Health = Math.Min(100, person.Health + (country != null && country.Treasury > 0 ? 5 : 2));
                person.Activity = "疗伤";
            }
            else person.Activity = country == null ? "游历" : "修炼";
            // Any single elder in the sect boosts growth for every member.
            var elder = person.CountryId > 0 &&
                WorldQueryIndex.CountryArmies(w, person.CountryId).Any(x => x.Office == "长老");
            person.Cultivation += CultivationGrowthRules.MonthlyGain(
                    province.SpiritEnergy, person.Talent, elder,
                    country?.CurrentPolicy.Action == NationalAction.BuildMilitary) *
                TechniqueGrowthMultiplier(country);
            if (person.Realm < CultivationRealmCatalog.MaxRealm &&
                person.Cultivation >= CultivationRealmCatalog.BreakthroughCost(person.Realm))
            {
                // The breakthrough cost is paid whether or not the attempt succeeds.
                person.Cultivation -= CultivationRealmCatalog.BreakthroughCost(person.Realm);
                if (random.NextDouble() < CultivationGrowthRules.BreakthroughChance(person.Talent))
                {
                    person.Realm++;
                    // Lifespan only ever rises, to at least the new realm's value.
                    person.LifespanYears = Math.Max(person.LifespanYears, CultivationRealmCatalog.Lifespan(person.Realm));
                    person.Activity = "突破";
                    var text = $"{person.Name}突破至{RealmNames[person.Realm]}，寿元增至{person.LifespanYears}年。";
                    person.Career.Add($"{w.Year}年：{text}");
                    AddEvent(w, events, WorldEventType.Breakthrough, person.CountryId, null, text, person.CurrentProvinceId, person.Id);
                }
                else
                {
                    // A failed breakthrough costs 25-45 health and adds a fresh wound; at zero or
                    // below the person dies.
                    person.Health -= 25 + random.Next(21);
                    person.Wounds.Add(new CultivatorWound());
                    AddEvent(w, events, WorldEventType.Cultivation, person.CountryId, null, person.Name + "突破失败，受伤闭关。", person.CurrentProvinceId, person.Id);
                    if (person.Health <= 0) { Die(w, person, "突破反噬", events); continue; }
                }
            }
            if (country != null)
            {
                // Loyalty drifts by (stability - 65) x 0.012, minus 0.6 when the treasury is
                // negative, minus 0.65 for an ambitious non-leader, clamped to 0-100. Example:
                // stability 90 gives +0.3.
                person.Loyalty = Math.Clamp(person.Loyalty + (country.Stability - 65) * .012 - (country.Treasury < 0 ? .6 : 0) - (person.Ambition > 75 && person.Office != "宗主" ? .65 : 0), 0, 100);
                // Garrison duty counts only while the assigned province still belongs to the
                // person's sect.
                if (person.Office == "镇守" && person.OfficeProvinceId > 0 && provinces[person.OfficeProvinceId].CountryId == country.Id)
                {
                    provinces[person.OfficeProvinceId].Loyalty = Math.Min(100, provinces[person.OfficeProvinceId].Loyalty + person.Loyalty / 500);
                    if (person.CurrentProvinceId == person.OfficeProvinceId)
                    {
                        var garrisoned = provinces[person.OfficeProvinceId];
                        garrisoned.GarrisonStrength += .5 + person.Realm;
                        // Garrison growth is capped at capacity only while the province's defense
                        // is locked.
                        if (garrisoned.DefenseLocked) garrisoned.GarrisonStrength = Math.Min(garrisoned.DefenseCapacity, garrisoned.GarrisonStrength);
                    }
                }
                // The leader raises sect stability by loyalty/1000 per tick, up to 100; loyalty 80
                // adds 0.08.
                if (person.Office == "宗主") country.Stability = Math.Min(100, country.Stability + person.Loyalty / 1000);
            }
            UpdatePower(person);
        }
    }
}
