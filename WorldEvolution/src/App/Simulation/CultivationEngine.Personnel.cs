/*
 * Handles the people of each sect: death, taking and leaving offices, the periodic refill of
 * offices, moving between sects, and splitting a province off into a new sect. Die and Transfer
 * keep `w.Armies`, `w.Deceased` and the active query index in step and emit events. AssignOffices
 * vacates every office through Appoint and then refills 宗主, 长老 and 镇守 from a ranking of each
 * sect's members. Per-sect politics state is created lazily by SectPolitics; it holds the main
 * gate, the last leader, the succession window and the gate-loss timer, which several of these
 * methods read and update.
 */
using WorldEvolution.Shared;
namespace WorldEvolution.App.Simulation;
public static partial class CultivationEngine
{
    public static void Die(WorldState w, FieldArmyState a, string reason, List<WorldEvent> events)
    {
        // A false result means the person is not in the list, so nothing else runs; a second call
        // cannot add a second Deceased entry or death event.
        if (!w.Armies.Remove(a)) return;
        WorldQueryIndex.Active(w)?.RemoveArmy(a);
        // This runs while `a.CountryId` still names the sect, so the leader's id is recorded and a
        // six-month succession window opens.
        if (a.Office == "宗主") NotifySectLeaderLost(w, a);
        DropTreasures(w, a, events);
        a.IsDead = true; a.Health = 0; a.Strength = 0;
        // DeathMonth is stored as ElapsedMonths + 1, the same next-month convention used by
        // NewSect and PoliticsRecentConquest.
        a.DeathReason = reason; a.DeathMonth = w.ElapsedMonths + 1; a.Career.Add($"{w.Year}年{w.Month}月：{reason}，陨落。"); w.Deceased.Add(a);
        var c = w.GetCountry(a.CountryId);
        // Only a dying 宗主 costs the sect stability, and the floor is zero: a stability of 8 drops
        // to 0, not -4.
        if (c != null && a.Office == "宗主") c.Stability = Math.Max(0, c.Stability - 12);
        AddEvent(w, events, WorldEventType.Death, a.CountryId, null, text: $"{a.Name}（{RealmNames[a.Realm]}，{a.Office}）因{reason}陨落。", province: a.CurrentProvinceId, person: a.Id);
        RecordTreasureExpeditionDeath(w, a, events);
    }

    public static void Appoint(WorldState w, FieldArmyState a, string office, int provinceId, List<WorldEvent> events)
    {
        // The empty string stands for holding no office.
        if (office is not "" and not "宗主" and not "长老" and not "镇守") throw new ArgumentException("请选择宗主、长老、镇守或无职。");
        if (a.CountryId == 0 && office.Length > 0) throw new ArgumentException("散修须先加入宗门才能任职。");
        if (office == "镇守" && !w.Provinces.Any(p => p.Id == provinceId && p.CountryId == a.CountryId)) throw new ArgumentException("镇守地区必须属于本宗。");
        // Only 镇守 keeps a province; other offices store 0, so the check against OfficeProvinceId
        // below compares like with like.
        if (office != "镇守") provinceId = 0;
        // Events involving the 宗主 go out with a priority of 2 in chronicleImportance; other
        // appointments go out with 0.
        var priority = a.Office == "宗主" || office == "宗主" ? 2 : 0;
        var sect = w.GetCountry(a.CountryId);
        if (sect != null) SectPolitics(w, sect);
        // Other holders of the same office in the same sect lose it first (for 镇守, only in the
        // same province). With an empty office the body does nothing, so vacating a post never
        // touches anyone else.
        foreach (var other in w.Armies.Where(x => x.Id != a.Id && x.CountryId == a.CountryId && x.Office == office && (office != "镇守" || x.OfficeProvinceId == provinceId)).ToArray())
            if (office.Length > 0) { other.Career.Add($"{w.Year}年{w.Month}月：卸任{office}。"); other.Office = ""; other.OfficeProvinceId = 0; }
        // A post that is already held ends here with no career line or event, though any duplicate
        // holders have already been cleared.
        if (a.Office == office && a.OfficeProvinceId == provinceId) return;
        a.Career.Add($"{w.Year}年{w.Month}月：{(office.Length == 0 ? "卸任" + a.Office : "出任" + office)}。");
        a.Office = office;
        a.OfficeProvinceId = provinceId;
        // Only after the new office is stored does the 宗主 become LastLeaderId.
        if (office == "宗主") { var current = w.GetCountry(a.CountryId); if (current != null) SectPolitics(w, current).LastLeaderId = a.Id; }
        AddEvent(w, events, WorldEventType.Appointment, a.CountryId, null, text: a.Name + (office.Length == 0 ? "卸任职务" : "出任" + office) + "。", province: provinceId > 0 ? provinceId : a.CurrentProvinceId, person: a.Id, chronicleImportance: priority);
    }

    private static void AssignOffices(WorldState w, List<WorldEvent> events)
    {
        // Every living person is vacated first, so each call rebuilds offices from scratch. Those
        // who held a post get a 卸任职务 event; those without one return early in Appoint and get
        // nothing.
        foreach (var a in w.Armies.Where(x => !x.IsDead).ToArray()) Appoint(w, a, "", 0, events);
        foreach (var c in w.LivingCountries)
        {
            var state = SectPolitics(w, c);
            // Higher realm ranks first, then higher strength, with the lower Id breaking ties, so
            // the result is deterministic.
            var ranked = WorldQueryIndex.CountryArmies(w, c.Id).OrderByDescending(a => a.Realm).ThenByDescending(a => a.Strength).ThenBy(a => a.Id).ToArray();
            // 宗主 is filled before 长老, and a 宗主 is never chosen for 长老. With ranked A (realm 5), B
            // (realm 5) and C (realm 3), all available, A becomes 宗主 and B becomes 长老.
            foreach (var office in new[] { "宗主", "长老" }) if (!ranked.Any(a => a.Office == office)) { var x = ranked.FirstOrDefault(a => a.Office != "宗主" && PoliticsPersonAvailable(w, a)); if (x != null) Appoint(w, x, office, 0, events); }
            // The main gate province gets no 镇守. A 长老 or a member already posted as 镇守 is not
            // picked again. The candidate cost is the id distance plus 2 while on a journey plus
            // 100 for the 宗主, so the leader is picked only as a last resort.
            foreach (var p in w.Provinces.Where(q => q.CountryId == c.Id && q.Id != state.MainGateProvinceId))
                if (!ranked.Any(a => a.OfficeProvinceId == p.Id)) { var x = ranked.Where(a => a.Office is "" or "宗主" && PoliticsPersonAvailable(w, a)).OrderBy(a => Math.Abs(a.CurrentProvinceId - p.Id) + (a.JourneyProvinceId.HasValue ? 2 : 0) + (a.Office == "宗主" ? 100 : 0)).FirstOrDefault(); if (x != null) Appoint(w, x, "镇守", p.Id, events); }
        }
    }
    public static void Transfer(WorldState w, FieldArmyState a, int sectId, List<WorldEvent> events)
    {
        // A sectId of 0 makes the person a 散修; any other id must name a living sect.
        if (sectId != 0 && w.GetCountry(sectId) is not { IsAlive: true }) throw new ArgumentException("目标宗门不存在。");
        var from = a.CountryId;
        if (from == sectId) return;
        CancelPersonTreasureExpedition(w, a, events, "修士转宗或成为散修");
        // A leave gets priority 2 only if the person had a sect and counts as notable.
        var priority = from > 0 && ChroniclePersonIsNotable(a) ? 2 : 0;
        var oldName = w.GetCountry(from)?.Name ?? "散修";
        var newName = w.GetCountry(sectId)?.Name ?? "散修";
        a.Career.Add($"{w.Year}年{w.Month}月：离开{oldName}，归属改为{newName}；卸任{a.Office}。");
        // Moving to another sect always drops the office and resets loyalty to 65.
        a.CountryId = sectId; a.Office = ""; a.OfficeProvinceId = 0; a.Loyalty = 65;
        // The index gets the previous sect id alongside the person, who already carries the new
        // CountryId.
        WorldQueryIndex.Active(w)?.TransferArmy(a, from);
        // Every pending target, attack, retreat and journey is cleared, so no order from the old
        // allegiance carries over.
        a.TreasureTargetId = null; a.PlayerDestinationProvinceId = null; a.AttackCountryId = null; a.RetreatProvinceId = null; a.IsRetreating = false; a.JourneyProvinceId = null; a.JourneyPurpose = "";
        StopTravel(w, a);
        // The old sect is the event's second country, or null when the person was a 散修.
        AddEvent(w, events, WorldEventType.Recruitment, sectId, from > 0 ? from : (int?)null, $"{a.Name}离开{oldName}，{(sectId == 0 ? "成为散修" : "加入" + newName)}。", province: a.CurrentProvinceId, person: a.Id, chronicleImportance: priority);
    }

    public static CountryState Rebel(WorldState w, int sectId, int provinceId, List<WorldEvent> events)
    {
        var old = w.GetCountry(sectId) ?? throw new ArgumentException("宗门不存在。");
        var province = w.Provinces.FirstOrDefault(p => p.Id == provinceId && p.CountryId == sectId) ?? throw new ArgumentException("地区不属于该宗门。");
        // The rule counts all of the sect's provinces, including the one that splits off.
        if (w.Provinces.Count(p => p.CountryId == sectId) < 2) throw new ArgumentException("至少拥有两处地区才能分裂。");
        var people = w.Armies.Where(a => a.CountryId == sectId && !a.IsDead).ToArray();
        // The 宗主 is never chosen. The 镇守 of the province comes first (true sorts ahead under
        // descending order), then anyone standing there, then the highest ambition, then the
        // lowest Id.
        var leader = people.Where(a => a.Office != "宗主" && PoliticsPersonAvailable(w, a)).OrderByDescending(a => a.OfficeProvinceId == provinceId).ThenByDescending(a => a.CurrentProvinceId == provinceId).ThenByDescending(a => a.Ambition).ThenBy(a => a.Id).FirstOrDefault() ?? throw new ArgumentException("没有可发起叛宗的空闲修士。");
        // Half of the living members, kept between 1 and 8: 5 members give 2, 20 give 8, and 1
        // gives 1.
        var count = Math.Max(1, Math.Min(8, people.Length / 2));
        // Up to count - 1 followers who are in or posted to the province, strongest first, with
        // the leader prepended so the list always starts with the leader.
        var memberArray = people.Where(a => a.Id != leader.Id && a.Office != "宗主" && PoliticsPersonAvailable(w, a) && (a.CurrentProvinceId == provinceId || a.OfficeProvinceId == provinceId)).OrderByDescending(a => a.Strength).ThenBy(a => a.Id).Take(count - 1).Prepend(leader).ToArray();
        var graph = GeographyEngine.ProvinceAdjacency(w);
        var territoryArray = PoliticsFactionTerritory(w, old, province, memberArray, graph);
        return RebelWithFaction(w, old, province, leader, territoryArray, memberArray, events, "门人另立传承");
    }
    private static CountryState NewSect(WorldState w, int id, string name, ProvinceState province, SectDisposition disposition, SectPath path, string species)
    {
        // The colour comes from the id through the arithmetic shown, masked to 24 bits and written
        // as six hex digits.
        var c = new CountryState
        {
            Id = id, Name = name, Color = "#" + ((uint)(id * 736879 + 0x448866) & 0xFFFFFF).ToString("X6"), CapitalCityId = province.CityId,
            SectDisposition = disposition, Culture = SectDispositionCatalog.Name(disposition), SectPath = path, Religion = SectPathCatalog.Name(path),
            Species = species, Stability = 65, Economy = 40, Technology = 35, Treasury = 150, FoundedAtMonth = w.ElapsedMonths + 1,
            PendingAiSetup = false
        };
        w.Countries.Add(c);
        province.CountryId = id;
        InitializeSectTechniques(w, c);
        WorldQueryIndex.Active(w)?.AddCountry(c);
        // Ownership is refreshed after the province is handed to the new sect.
        WorldQueryIndex.Active(w)?.RefreshOwnership();
        return c;
    }

    private static void Move(WorldState w, FieldArmyState a, int provinceId, string activity)
    {
        // The journey fields and the target fields are set to the same province and activity.
        a.JourneyProvinceId = provinceId; a.JourneyPurpose = activity;
        a.TargetProvinceId = provinceId; a.Activity = activity;
    }
    /// <summary>
    /// Breadth-first search that returns only the first step from `from` toward `to`. It returns
    /// `from` itself when the two are equal, and null when no path runs through permitted
    /// provinces. The target must pass `permitted`; the start is never tested.
    /// </summary>
    private static int? NextStep(int from, int to, Dictionary<int, HashSet<int>> adjacency, Func<int, bool> permitted)
    {
        if (from == to) return from;
        var queue = new Queue<int>(); queue.Enqueue(from); var previous = new Dictionary<int, int> { [from] = -1 };
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            // Neighbours are visited in ascending id order, so among equally short paths the one
            // through lower ids wins.
            foreach (var next in adjacency[node].Order())
            {
                if (previous.ContainsKey(next) || !permitted(next)) continue;
                previous[next] = node;
                // Walks back along previous until the node whose parent is `from`. For the chain
                // 1-2-3 from 1 to 3: previous[3] is 2 and previous[2] is 1, so 2 is returned.
                if (next == to) { var step = next; while (previous[step] != from) step = previous[step]; return step; }
                queue.Enqueue(next);
            }
        }
        return null;
    }

    private static CultivationPoliticsState SectPolitics(WorldState w, CountryState c)
    {
        var state = c.CultivationPolitics ??= new CultivationPoliticsState();
        // If no province holds the capital city, the gate stays 0 and the lookup is tried again on
        // the next call.
        if (state.MainGateProvinceId <= 0) state.MainGateProvinceId = w.Provinces.FirstOrDefault(p => p.CityId == c.CapitalCityId)?.Id ?? 0;
        if (state.LastLeaderId == 0) state.LastLeaderId = w.Armies.FirstOrDefault(a => a.CountryId == c.Id && a.Office == "宗主")?.Id ?? 0;
        return state;
    }
    internal static void NotifySectProvinceLost(WorldState world, int countryId, int provinceId, int capturingCountryId)
    {
        var occupier = world.GetCountry(capturingCountryId)?.CultivationPolitics;
        // A sect that captures its own main gate stops its gate-loss timer; -1 means the gate is
        // not lost.
        if (occupier?.MainGateProvinceId == provinceId) { occupier.GateLostAtMonth = -1; occupier.GateOccupierId = 0; }
        // Unowned provinces (id 0 or below) and a sect capturing its own province are ignored.
        if (countryId <= 0 || capturingCountryId == countryId || world.GetCountry(countryId) is not CountryState sect) return;
        var politics = SectPolitics(world, sect);
        if (politics.MainGateProvinceId != provinceId) return;
        // The loss month is set only once, so a gate changing hands between occupiers does not
        // restart the timer.
        if (politics.GateLostAtMonth < 0) politics.GateLostAtMonth = world.ElapsedMonths;
        politics.GateOccupierId = capturingCountryId;
        if (sect.CultivationStrategy is { } strategy) strategy.NeedsAssessment = true;
    }
    private static void NotifySectLeaderLost(WorldState w, FieldArmyState former)
    {
        if (former.CountryId <= 0 || w.GetCountry(former.CountryId) is not CountryState sect) return;
        var state = SectPolitics(w, sect); state.LastLeaderId = former.Id;
        // The faction leader and faction pressure are both reset to 0 for the new succession.
        state.SuccessionUntilMonth = w.ElapsedMonths + 6; state.FactionLeaderId = state.FactionPressureMonths = 0;
    }
    /// <summary>
    /// Alive, health at least 60 and free of every order. The only journey allowed is one whose
    /// purpose is 游历寻访灵地, and the person may not be picked for an unresolved secret realm or an
    /// active battle.
    /// </summary>
    private static bool PoliticsPersonAvailable(WorldState w, FieldArmyState a) => !a.IsDead && a.Health >= 60 && !a.PlayerDestinationProvinceId.HasValue && !a.TreasureTargetId.HasValue && !a.TreasureExpeditionId.HasValue && !a.AttackCountryId.HasValue && !a.IsRetreating && !a.IsTraveling && (!a.JourneyProvinceId.HasValue || a.JourneyPurpose == "游历寻访灵地") && !w.SecretRealms.Any(r => !r.Resolved && r.SelectedIds.Contains(a.Id)) && !w.CultivationBattles.Any(b => b.IsActive && b.ParticipantIds.Contains(a.Id));
    private static bool PoliticsGateOccupied(WorldState w, CountryState c, CultivationPoliticsState state)
    {
        var gate = w.Provinces.FirstOrDefault(p => p.Id == state.MainGateProvinceId);
        // An unowned or own-held gate resets the tracking and does not count as occupied.
        if (gate == null || gate.CountryId <= 0 || gate.CountryId == c.Id) { state.GateLostAtMonth = -1; state.GateOccupierId = 0; return false; }
        if (state.GateLostAtMonth < 0) state.GateLostAtMonth = w.ElapsedMonths;
        state.GateOccupierId = gate.CountryId;
        // The gate counts as occupied only after two months in other hands: if it was lost at
        // month 10, this returns true from month 12.
        return w.ElapsedMonths - state.GateLostAtMonth >= 2;
    }
    /// <summary>
    /// The conquest month is compared with the next month. A conquest counts as recent for up to
    /// 12 months, and only while loyalty is below 45.
    /// </summary>
    private static bool PoliticsRecentConquest(WorldState w, ProvinceState p) => p.LastConqueredAtMonth > 0 && w.ElapsedMonths + 1 >= p.LastConqueredAtMonth && w.ElapsedMonths + 1 - p.LastConqueredAtMonth <= 12 && p.Loyalty < 45;
}
