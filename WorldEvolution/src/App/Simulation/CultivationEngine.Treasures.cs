
/*
 * Runs spiritual treasures and the personal relationships that form during treasure expeditions.
 * Loaded state is first checked for valid expedition ids, phases, participants, army references
 * and relationship records. Aid, hostility and killing recorders check that both people are at the
 * expedition cell, write one deduplicated entry into a relationship keyed by the ordered id pair,
 * then add career lines and a world event. Creating or editing a treasure validates its text and
 * resolves a holder before placing it at the holder's cell or the province capital. Editing also
 * cancels pending expeditions and releases seekers before rewriting fields.
 */
namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    /// <summary>
    /// Throws InvalidDataException at the first failed rule. Expedition ids must be unique, and
    /// NextTreasureExpeditionId must exceed the largest id. An empty list counts as 0, so the next
    /// id must then be at least 1.
    /// </summary>
    private static void ValidateTreasureExpeditions(WorldState w)
    {
        // Example: with expedition ids 1 and 2, NextTreasureExpeditionId must be 3 or more; a
        // value of 2 throws.
        if (w.TreasureExpeditions is null || w.CultivatorRelationships is null ||
            w.TreasureExpeditions.Select(e => e.Id).Distinct().Count() !=
                w.TreasureExpeditions.Count ||
            w.NextTreasureExpeditionId <= (w.TreasureExpeditions.Select(e => e.Id)
                .DefaultIfEmpty(0).Max()))
            throw new InvalidDataException("寻宝行程身份无效。");
        foreach (var e in w.TreasureExpeditions)
        {
            // An expedition is invalid if an id is not positive, a list is null, a cultivator
            // appears twice among participants, or the phase is outside the five known strings.
            var invalid = e.Id <= 0 || e.TreasureId <= 0 ||
                e.Participants is null || e.SupportRequestedBy is null ||
                e.Participants.Select(p => p.CultivatorId).Distinct().Count() !=
                    e.Participants.Count || e.Phase is not "Gathering" and
                    not "Contested" and not "Returning" and not "Completed" and
                    not "Cancelled";
            // Only a fully valid expedition reaches continue. Any other case falls through to the
            // throw, including a participant with non-finite or negative damage or an unknown role
            // or status.
            if (!invalid && !e.Participants.Any(p => p.CultivatorId <= 0 ||
                !double.IsFinite(p.DamageTaken) || p.DamageTaken < 0 ||
                p.Role is not "Seeker" and not "Support" ||
                p.Status is not "Traveling" and not "Returning" and
                    not "Withdrawn" and not "Cancelled" and not "Present" and
                    not "Fighting" and not "Returned" and not "Stranded" and
                    not "Recovering" and not "Fallen"))
                continue;
            throw new InvalidDataException("寻宝行程阶段或参与者无效。");
        }
        // Armies are matched by their own Id against participant CultivatorId. Each army tied to
        // an expedition must belong to an active one and still be an unfinished participant in it.
        foreach (var a in w.Armies.Where(a => a.TreasureExpeditionId.HasValue))
            if (!w.TreasureExpeditions.Any(e => e.Id == a.TreasureExpeditionId &&
                e.IsActive && e.Participants.Any(p => p.CultivatorId == a.Id &&
                    !TreasureParticipantFinished(p))))
                throw new InvalidDataException("修士寻宝任务引用无效。");
        // Relationships must be stored with FirstId below SecondId and affinity in -100..100. Each
        // ordered pair may appear only once.
        if (w.CultivatorRelationships.Any(r => r.FirstId <= 0 ||
            r.SecondId <= r.FirstId || r.Affinity is < -100 or > 100 ||
            r.Evidence is null || r.RecordedInteractions is null) ||
            w.CultivatorRelationships.Select(r => (r.FirstId, r.SecondId))
                .Distinct().Count() != w.CultivatorRelationships.Count)
            throw new InvalidDataException("修士个人关系无效。");
    }

    /// <summary>
    /// Yields 0 for non-positive ids, a person paired with themselves, or a pair with no record.
    /// Otherwise it returns the stored affinity clamped to -100..100.
    /// </summary>
    private static int TreasureRelationshipAffinity(WorldState w, int first,
        int second)
    {
        if (first <= 0 || second <= 0 || first == second) return 0;
        var relationship = FindTreasureRelationship(w, first, second);
        return relationship is null ? 0 : Math.Clamp(relationship.Affinity, -100, 100);
    }

    /// <summary>
    /// The lookup accepts both orders, so a record saved with its ids reversed is still found.
    /// </summary>
    private static CultivatorRelationshipState? FindTreasureRelationship(
        WorldState w, int first, int second)
    {
        int low = Math.Min(first, second), high = Math.Max(first, second);
        return w.CultivatorRelationships.FirstOrDefault(r =>
            r.FirstId == low && r.SecondId == high ||
            r.FirstId == high && r.SecondId == low);
    }

    /// <summary>
    /// A person is at the site only if placed on the map and not traveling. The expedition cell
    /// must be in range with a non-negative Cells entry, the person must be a participant, and both
    /// coordinates must lie within 0.05 of the cell center. Example: center (10.5, 3.5) accepts
    /// (10.53, 3.46) but rejects (10.56, 3.5).
    /// </summary>
    private static bool TreasureRelationshipAtSite(WorldState w,
        TreasureExpeditionState expedition, FieldArmyState person)
        => person.HasMapPosition && !person.IsTraveling &&
            expedition.CellIndex >= 0 && expedition.CellIndex < w.Cells.Length &&
            w.Cells[expedition.CellIndex] >= 0 &&
            expedition.Participants.Any(p => p.CultivatorId == person.Id) &&
            Math.Abs(person.MapX - GeographyEngine.CellCenterX(w,
                expedition.CellIndex)) <= 0.05 && Math.Abs(person.MapY -
                    GeographyEngine.CellCenterY(w, expedition.CellIndex)) <= 0.05;

    /// <summary>
    /// Adds liveness on top of the site check: not dead, positive health, and still present in the
    /// world query index.
    /// </summary>
    private static bool TreasureRelationshipAliveAtSite(WorldState w,
        TreasureExpeditionState expedition, FieldArmyState person)
        => !person.IsDead && person.Health > 0 && WorldQueryIndex.HasArmy(w, person) &&
            TreasureRelationshipAtSite(w, expedition, person);

    /// <summary>
    /// Returns false for an invalid pair or when the key "expeditionId:interaction" is already
    /// recorded. Each kind of interaction therefore counts once per pair per expedition, and
    /// callers skip career lines and events on false. A missing pair record is created and added
    /// before that check.
    /// </summary>
    private static bool RememberTreasureInteraction(WorldState w,
        TreasureExpeditionState expedition, FieldArmyState first,
        FieldArmyState second, string interaction, int change, string text)
    {
        if (first.Id <= 0 || second.Id <= 0 || first.Id == second.Id)
            return false;
        var relationship = FindTreasureRelationship(w, first.Id, second.Id);
        if (relationship is null)
        {
            relationship = new CultivatorRelationshipState
            {
                FirstId = Math.Min(first.Id, second.Id),
                SecondId = Math.Max(first.Id, second.Id)
            };
            w.CultivatorRelationships.Add(relationship);
        }
        if (!relationship.RecordedInteractions.Add($"{expedition.Id}:{interaction}"))
            return false;
        // Ids are rewritten in ascending order, so a reversed record found by the lookup is
        // normalized here.
        relationship.FirstId = Math.Min(first.Id, second.Id);
        relationship.SecondId = Math.Max(first.Id, second.Id);
        // The stored value is clamped before and after the change, so an out-of-range saved value
        // cannot carry through. For example, 95 plus an aid of 12 stays capped at
        // 100, and -95 minus 30 for a killing becomes -100.
        relationship.Affinity = Math.Clamp(
            Math.Clamp(relationship.Affinity, -100, 100) + change, -100, 100);
        relationship.LastChangedAtDay = CultivationCalendarDay(w);
        relationship.SourceExpeditionId = expedition.Id;
        relationship.Reason = text;
        relationship.Evidence.Add($"{w.Year}年{w.Month}月{w.Day}日：{text}");
        // Evidence keeps only the newest 12 entries and drops the oldest from the
        // front.
        if (relationship.Evidence.Count > 12)
            relationship.Evidence.RemoveRange(0,
                relationship.Evidence.Count - 12);
        return true;
    }

    /// <summary>
    /// Builds one treasure-subtype event for the subject. OtherCountryId stays null when both
    /// people share a country. ElapsedMonth is one past the current elapsed month count.
    /// </summary>
    private static void TreasureRelationshipEvent(WorldState w,
        TreasureExpeditionState expedition, FieldArmyState subject,
        FieldArmyState other, string subtype, string text,
        List<WorldEvent> events)
        => events.Add(new WorldEvent { Year = w.Year, Month = w.Month, Day = w.Day,
            ElapsedMonth = w.ElapsedMonths + 1,
            Type = WorldEventType.SpiritualTreasure, Subtype = subtype,
            CountryId = subject.CountryId,
            OtherCountryId = other.CountryId == subject.CountryId ? null : other.CountryId,
            ProvinceId = expedition.ProvinceId, CellIndex = expedition.CellIndex,
            CultivatorId = subject.Id, RelatedCultivatorId = other.Id,
            TreasureId = expedition.TreasureId,
            TreasureExpeditionId = expedition.Id, BattleId = expedition.BattleId,
            ChronicleMetadataVersion = 1, ChronicleImportance = 1, Text = text });

    private static void RememberTreasureCareer(WorldState w,
        FieldArmyState person, string text)
        => person.Career.Add($"{w.Year}年{w.Month}月{w.Day}日：{text}");

    private static void RecordTreasureAid(WorldState w,
        TreasureExpeditionState expedition, FieldArmyState helper,
        FieldArmyState helped, List<WorldEvent> events)
    {
        // Both helper and helped must be alive at the site; otherwise nothing is recorded.
        if (!TreasureRelationshipAliveAtSite(w, expedition, helper) ||
            !TreasureRelationshipAliveAtSite(w, expedition, helped))
            return;
        string text = $"{helper.Name}在灵宝争夺现场援助{helped.Name}，二人记下这次同进退的情义。";
        // Aid raises affinity by 12. Hostility lowers it by 10 and a killing by
        // 30, and each witness of a killing loses 18 toward the killer.
        if (!RememberTreasureInteraction(w, expedition, helper, helped,
                "Aid", 12, text)) return;
        RememberTreasureCareer(w, helper, $"在灵宝争夺中到场援助{helped.Name}。");
        RememberTreasureCareer(w, helped, $"在灵宝争夺中得到{helper.Name}到场援助。");
        // The event is filed under the helped person, with the helper as the related cultivator.
        TreasureRelationshipEvent(w, expedition, helped, helper,
            "AidRemembered", text, events);
    }

    private static void RecordTreasureHostility(WorldState w,
        TreasureExpeditionState expedition, FieldArmyState attacker,
        FieldArmyState target, List<WorldEvent> events)
    {
        // The key "Hostility" has no target suffix, so a pair records hostility at most once per
        // expedition.
        if (!TreasureRelationshipAliveAtSite(w, expedition, attacker) ||
            !TreasureRelationshipAliveAtSite(w, expedition, target)) return;
        string text = $"{attacker.Name}与{target.Name}在灵宝争夺中实际交手，彼此留下争斗的嫌隙。";
        if (!RememberTreasureInteraction(w, expedition, attacker, target,
                "Hostility", -10, text)) return;
        RememberTreasureCareer(w, attacker, $"在灵宝争夺中与{target.Name}交手结怨。");
        RememberTreasureCareer(w, target, $"在灵宝争夺中与{attacker.Name}交手结怨。");
        TreasureRelationshipEvent(w, expedition, attacker, target,
            "Grievance", text, events);
    }

    private static void RecordTreasureKilling(WorldState w,
        TreasureExpeditionState expedition, FieldArmyState killer,
        FieldArmyState victim, List<WorldEvent> events)
    {
        // The killer must be alive at the site. The victim must be dead or at zero health yet
        // still positioned at the site and listed as a participant.
        if (!TreasureRelationshipAliveAtSite(w, expedition, killer) ||
            ((!victim.IsDead && victim.Health > 0) ||
                !TreasureRelationshipAtSite(w, expedition, victim))) return;
        string text = $"{killer.Name}在灵宝争夺中杀死{victim.Name}，这场冲突留下明确的击杀经过。";
        // Putting the victim id into the key lets one pair record separate killings, and a repeat
        // report of the same killing is ignored.
        if (!RememberTreasureInteraction(w, expedition, killer, victim,
                $"Killing:{victim.Id}", -30, text)) return;
        RememberTreasureCareer(w, killer, $"在灵宝争夺中杀死{victim.Name}。");
        RememberTreasureCareer(w, victim, $"在灵宝争夺中被{killer.Name}杀死。");
        TreasureRelationshipEvent(w, expedition, killer, victim,
            "Grievance", text, events);
        // 目击者仍需存活且并非争斗双方；这里只更新个人关系，不另写势力宿怨。
        foreach (var witness in w.Armies.Where(a => !a.IsDead && a.Health > 0 &&
            TreasureRelationshipAtSite(w, expedition, a) && a.Id != killer.Id &&
            a.Id != victim.Id).OrderBy(a => a.Id).ToArray())
        {
            string witnessed = $"{witness.Name}在现场目睹{victim.Name}被{killer.Name}杀死，因此对{killer.Name}生出怨恨。";
            // The grievance is stored on the witness–killer pair. A witness who already recorded
            // this victim's death is skipped.
            if (!RememberTreasureInteraction(w, expedition, witness, killer,
                    $"WitnessKilling:{victim.Id}", -18, witnessed)) continue;
            RememberTreasureCareer(w, witness, witnessed);
            TreasureRelationshipEvent(w, expedition, witness, killer,
                "Grievance", witnessed, events);
        }
    }

    /// <summary>
    /// Public entry for placing a treasure. Text is checked before the province lookup. A holder id
    /// of null or 0 means no holder, and an unknown nonzero id throws.
    /// </summary>
    public static SpiritualTreasureState DescendTreasure(
        WorldState w, int provinceId, string name, string origin,
        string description, List<WorldEvent> events, int? holderId = null)
    {
        ValidateTreasureText(name, origin, description);
        var province = w.Provinces.FirstOrDefault(p => p.Id == provinceId)
            ?? throw new ArgumentException("地区不存在。");
        // 显式降下尊重用户指定的地区。
        var holder = ResolveTreasureHolder(w, holderId);
        return ManifestTreasure(w, province, name, origin, description,
            events, holder, natural: false);
    }

    /// <summary>
    /// The natural flag only selects the announcement text; placement and limits are the same
    /// either way.
    /// </summary>
    private static SpiritualTreasureState ManifestTreasure(
        WorldState w, ProvinceState province, string name, string origin,
        string description, List<WorldEvent> events, FieldArmyState? holder,
        bool natural)
    {
        // At most 120 treasures may exist.
        if (w.SpiritualTreasures.Count >= 120)
            throw new ArgumentException("此天地已有120件灵宝。");
        // Ids come from post-incrementing NextTreasureId. The treasure starts at the province
        // capital but moves to the holder's cell, whose province may differ from the one
        // requested.
        var t = new SpiritualTreasureState { Id = w.NextTreasureId++,
            Name = name.Trim(), Origin = origin.Trim(), Description = description.Trim(),
            ProvinceId = province.Id, CellIndex = province.CapitalCell,
            HolderId = holder?.Id };
        if (holder is not null) MoveTreasureWithHolder(w, t, holder);
        w.SpiritualTreasures.Add(t);
        string text = natural ? $"{province.Name}有古物出世，{t.Name}的来历与传闻引来寻访。" :
            holder is null ? $"天降{t.Name}于{province.Name}，其来历与传闻引来寻访。" : $"天道将{t.Name}交由{holder.Name}持有。";
        if (holder is not null)
            holder.Career.Add($"{w.Year}年{w.Month}月：{text}");
        // The event country is the holder's when there is one, otherwise the province's.
        TreasureEvent(w, t, events, holder?.CountryId ?? province.CountryId, null, text, holder?.Id, "Manifestation");
        return t;
    }

    public static void EditTreasure(WorldState w, int treasureId, string name,
        string origin, string description, int provinceId, int? holderId,
        List<WorldEvent> events)
    {
        // Every lookup and validation that can throw runs before any state changes, so a rejected
        // edit leaves the treasure untouched.
        var treasure = w.SpiritualTreasures.FirstOrDefault(t => t.Id == treasureId)
            ?? throw new ArgumentException("灵宝不存在。");
        ValidateTreasureText(name, origin, description);
        var province = w.Provinces.FirstOrDefault(p => p.Id == provinceId)
            ?? throw new ArgumentException("地区不存在。");
        var replacement = ResolveTreasureHolder(w, holderId);
        var previous = w.Armies.FirstOrDefault(a => a.Id == treasure.HolderId);
        // 改动前统一中断全部待定行程，随后再把替换持有者或新地区写成一条天道来历。
        CancelTreasureExpeditions(w, treasure.Id, events, "天道修订灵宝或改定归属");
        var oldName = treasure.Name;
        // True when the holder id changes, including to or from none, or when the treasure stays
        // unheld but moves province. Example: holder 7 kept while the province changes gives
        // false, since the treasure follows holder 7 anyway.
        bool replacementChanged = replacement?.Id != treasure.HolderId ||
            (replacement is null && treasure.ProvinceId != provinceId);
        foreach (var seeker in w.Armies.Where(a => a.TreasureTargetId == treasure.Id).ToArray())
            ReleaseTreasureJourney(w, seeker);
        treasure.Name = name.Trim(); treasure.Origin = origin.Trim();
        // Kind is cleared, so later lore upgrades no longer apply to this treasure.
        treasure.Description = description.Trim(); treasure.Kind = null;
        treasure.HolderId = replacement?.Id;
        treasure.ProvinceId = provinceId; treasure.CellIndex = province.CapitalCell;
        // Seeker assignments are wiped; the -1 month marks that no seekers have been assigned
        // since the edit.
        treasure.SeekerIds.Clear(); treasure.SeekersAssignedAtMonth = -1;
        if (replacement is not null) MoveTreasureWithHolder(w, treasure, replacement);
        string text = !replacementChanged ? $"天道修订了{treasure.Name}的来历与叙事设定。" :
            replacement is not null ? $"天道将{treasure.Name}交由{replacement.Name}持有。" :
            $"天道将{treasure.Name}留置于{province.Name}，等待新的机缘。";
        if (oldName != treasure.Name)
            text = $"天道将{oldName}更名为{treasure.Name}。{text}";
        // The previous holder gets a career line and event only if they actually lose the
        // treasure.
        if (previous is not null && previous.Id != replacement?.Id)
        {
            previous.Career.Add($"{w.Year}年{w.Month}月：天道改定{treasure.Name}归属。");
            AddEvent(w, events, WorldEventType.SpiritualTreasure, previous.CountryId,
                replacement?.CountryId, $"天道改定归属，{previous.Name}不再持有{treasure.Name}。",
                treasure.ProvinceId, previous.Id, "Edited");
        }
        if (replacementChanged && replacement is not null)
            replacement.Career.Add($"{w.Year}年{w.Month}月：{text}");
        TreasureEvent(w, treasure, events, replacement?.CountryId ?? province.CountryId,
            previous?.CountryId, text, replacement?.Id, "Edited");
    }

    /// <summary>
    /// Null and 0 both mean no holder; any other id must match an existing army or the call throws.
    /// </summary>
    private static FieldArmyState? ResolveTreasureHolder(WorldState w, int? id)
    {
        var holder = id is null or 0 ? null : w.Armies.FirstOrDefault(a => a.Id == id);
        return id is not (null or 0) && holder is null ? throw new ArgumentException("持有修士已不存在。") : holder;
    }

    /// <summary>
    /// The name is trimmed and must be 1–60 characters. Origin and description may be empty but not
    /// null, and their limits count untrimmed length.
    /// </summary>
    private static void ValidateTreasureText(string name, string origin, string description)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 60)
            throw new ArgumentException("灵宝名称须为1至60字。");
        if (origin is null || origin.Length > 400)
            throw new ArgumentException("来历不能超过400字。");
        if (description is null || description.Length > 1600)
            throw new ArgumentException("叙事设定不能超过1600字。");
    }

    /// <summary>
    /// Only treasures with a Kind get an empty description or origin filled in. Kind is then
    /// cleared on every treasure, so a second run changes nothing.
    /// </summary>
    public static void UpgradeTreasureLore(WorldState w)
    {
        foreach (var t in w.SpiritualTreasures)
        {
            if (!string.IsNullOrEmpty(t.Kind) && string.IsNullOrEmpty(t.Description))
                t.Description = t.Kind == "灵剑" ? "相传是上古剑宗的信物，持有者可能被视为其传承人。" :
                    t.Kind == "聚灵珠" ? "传闻此物关联一处失落洞天，引来诸宗寻访。" : "故宗遗物，承载旧约与恩怨，其来历尚待考证。";
            if (!string.IsNullOrEmpty(t.Kind) && string.IsNullOrEmpty(t.Origin))
                t.Origin = "天道降下的旧世灵宝";
            t.Kind = null;
        }
    }

    /// <summary>
    /// Treasures whose HolderId equals sectId come first, then newest ids. With a null sectId,
    /// unheld treasures sort first. Four entries are shown when sectId is given, six otherwise, and
    /// a missing province makes First throw.
    /// </summary>
    public static string DescribeTreasures(WorldState w, int? sectId = null)
        => string.Join("；", w.SpiritualTreasures
            .OrderByDescending(t => t.HolderId == sectId).ThenByDescending(t => t.Id)
            .Take(sectId.HasValue ? 4 : 6).Select(t =>
            {
                var holder = t.HolderId is null ? null : w.Armies.FirstOrDefault(a => a.Id == t.HolderId);
                return $"{t.Name}（{(holder is null ? "留置·等待有德者" : $"由{holder.Name}持有")}，{w.Provinces.First(p => p.Id == t.ProvinceId).Name}）";
            }));

    /// <summary>
    /// Positioned people map to the cell under their coordinates.
    /// </summary>
    private static int PersonCell(WorldState w, FieldArmyState a)
    {
        // 没有自身坐标的存档按所在省会给出稳定的图层位置。
        if (!a.HasMapPosition)
            return w.Provinces.First(p => p.Id == a.CurrentProvinceId).CapitalCell;
        return GeographyEngine.CellAt(w, a.MapX, a.MapY);
    }

    /// <summary>
    /// The province is derived from the cell, keeping ProvinceId consistent with CellIndex.
    /// </summary>
    private static void MoveTreasureWithHolder(WorldState w, SpiritualTreasureState t, FieldArmyState a)
    {
        t.CellIndex = PersonCell(w, a);
        t.ProvinceId = w.ProvinceIds[t.CellIndex];
    }

    /// <summary>
    /// Uses the same 0.05 tolerance as the expedition site check but does not bounds-check the
    /// treasure cell.
    /// </summary>
    private static bool AtTreasure(WorldState w, FieldArmyState a, SpiritualTreasureState t)
        => !a.IsTraveling && a.HasMapPosition &&
            Math.Abs(a.MapX - GeographyEngine.CellCenterX(w, t.CellIndex)) <= 0.05 &&
            Math.Abs(a.MapY - GeographyEngine.CellCenterY(w, t.CellIndex)) <= 0.05;

    /// <summary>
    /// The target is always cleared. Journey and activity are reset only for someone seeking or
    /// guarding a treasure.
    /// </summary>
    private static void ReleaseTreasureJourney(WorldState w, FieldArmyState a)
    {
        a.TreasureTargetId = null;
        if (a.JourneyPurpose != "寻觅灵宝" && a.Activity != "守候灵宝") return;
        if (a.JourneyPurpose == "寻觅灵宝")
        {
            StopTravel(w, a);
            a.JourneyProvinceId = null; a.JourneyPurpose = "";
            // 取消寻宝只释放仍在赶路的行程，目标地区回到当前所在地区。
            a.TargetProvinceId = a.CurrentProvinceId;
        }
        // People with country 0 go back to wandering; everyone else returns to cultivation.
        a.Activity = a.CountryId == 0 ? "游历" : "修炼";
    }
}
