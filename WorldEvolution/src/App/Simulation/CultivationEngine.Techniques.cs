/*
 * Manages each sect's martial techniques and moves armies across the map cell by cell. Techniques
 * are created when a sect is seeded, granted or edited by a heaven intervention, found in secret
 * realms, invented by talented members each year, or copied when one sect absorbs another. Every
 * new technique takes its id from the shared world counter NextSectTechniqueId. Copies keep the
 * OriginTechniqueId of their source, and that origin id is how duplicates are detected and merged.
 * Loaded saves pass through UpgradeSectTechniques and must then satisfy ValidateSectTechniques.
 * TravelTo moves an army one step per day along a cached land route and uses StopTravel when the
 * route is blocked or cannot be reached.
 */
using WorldEvolution.Maps;

namespace WorldEvolution.App.Simulation;

using System.IO;
using System.Linq;
using WorldEvolution.Shared;

public static partial class CultivationEngine
{
    /// <summary>
    /// Returns null when the country is null, has an id of zero or below, or has no techniques.
    /// Otherwise it returns the highest-grade technique, and a tie goes to the lowest id. For
    /// example, grades {1 (id 9), 2 (id 12), 2 (id 5)} pick id 5.
    /// </summary>
    public static SectTechniqueState PrimaryTechnique(CountryState country) =>
        country?.Id > 0
            ? country.Techniques?.OrderByDescending(t => t.Grade).ThenBy(t => t.Id).FirstOrDefault()
            : null;

    /// <summary>
    /// When the country has no primary technique, grade -1 is passed to the catalog.
    /// </summary>
    public static double TechniqueGrowthMultiplier(CountryState country) =>
        SectTechniqueCatalog.GrowthMultiplier(PrimaryTechnique(country)?.Grade ?? -1);

    /// <summary>Migrates older saves to the current sect technique format without discarding any real progress.</summary>
    public static void UpgradeSectTechniques(WorldState world)
    {
        // Non-cultivation worlds keep no technique data, so they are left untouched.
        if (!world.IsCultivation)
            return;
        // A version 0 save may already hold techniques without a matching counter. The counter is
        // raised above the largest existing id so that new ids cannot collide. For example, ids
        // {3, 7} with a counter of 5 become a counter of 8.
        if (world.CultivationTechniqueVersion == 0)
        {
            world.NextSectTechniqueId = Math.Max(world.NextSectTechniqueId,
                world.Countries.SelectMany(c => c.Techniques ?? []).Select(t => t.Id).DefaultIfEmpty(0).Max() + 1);
            // Countries are visited in id order so the ids handed out during seeding are
            // reproducible. InitializeSectTechniques skips any country that already has
            // techniques.
            foreach (var c in world.Countries.OrderBy(c => c.Id))
                InitializeSectTechniques(world, c);
            // The version 1 step below also runs in this same call, so a version 0 save is fully
            // brought up to date in one pass. The version stays at 1, which is the value
            // ValidateSectTechniques requires.
            world.CultivationTechniqueVersion = 1;
        }
        if (world.CultivationTechniqueVersion == 1)
        {
            // Blank descriptions would fail the non-empty description check in
            // ValidateSectTechniques, so they are filled with a generic text.
            foreach (var technique in world.Countries.SelectMany(c => c.Techniques ?? []))
                if (string.IsNullOrWhiteSpace(technique.Description))
                    technique.Description = "流传至今的修行功法，具体法门尚待考证。";
        }
    }

    // --- Heaven-intervention technique editing ------------------

    public static SectTechniqueState GrantSectTechnique(
        WorldState world, CountryState country, string name, int grade, string description, List<WorldEvent> events)
    {
        // All checks run before any state changes, so a rejected request leaves the world and the
        // event list untouched.
        ValidateTechniqueIntervention(world, country, events);
        var (cleanName, cleanDescription) = ValidateTechniqueText(name, grade, description);
        // NewSectTechnique stamps next month as the creation and acquisition month. A granted
        // technique is overwritten with the current month because it takes effect immediately.
        var granted = NewSectTechnique(world, country, cleanName, grade, "天道赐予", null, cleanDescription);
        granted.CreatedAtMonth = world.ElapsedMonths;
        granted.AcquiredAtMonth = world.ElapsedMonths;
        var message = $"天道赐予{country.Name}{SectTechniqueCatalog.GradeName(grade)}功法《{granted.Name}》，收入本宗藏经阁。";
        RecordTechniqueIntervention(world, country, granted, events, message, "TechniqueGranted");
        return granted;
    }

    public static bool EditSectTechnique(
        WorldState world, CountryState country, int techniqueId, string name, int grade, string description, List<WorldEvent> events)
    {
        // Same precondition and text checks as granting. The grade may move either up or down
        // here.
        ValidateTechniqueIntervention(world, country, events);
        var (cleanName, cleanDescription) = ValidateTechniqueText(name, grade, description);
        // Only techniques in the given sect's own library can be edited. A matching id in another
        // sect is rejected.
        var technique = country.Techniques.FirstOrDefault(t => t.Id == techniqueId)
            ?? throw new ArgumentException("该功法不属于所选宗门，或已不存在。");
        // A no-op edit returns false and writes no history and no event.
        if (technique.Name == cleanName && technique.Grade == grade && technique.Description == cleanDescription)
            return false;

        // One fragment is built per changed field, and they are joined into the event message. For
        // example, renaming and regrading produces two fragments separated by "；".
        var changes = new List<string>();
        if (technique.Name != cleanName)
            changes.Add($"名称《{technique.Name}》→《{cleanName}》");
        if (technique.Grade != grade)
            changes.Add($"品级{SectTechniqueCatalog.GradeName(technique.Grade)}→{SectTechniqueCatalog.GradeName(grade)}");
        if (technique.Description != cleanDescription)
            changes.Add("简介已修订");
        technique.Name = cleanName;
        technique.Grade = grade;
        technique.Description = cleanDescription;
        var message = $"天道修订{country.Name}所藏《{technique.Name}》：{string.Join("；", changes)}。";
        RecordTechniqueIntervention(world, country, technique, events, message, "TechniqueEdited");
        return true;
    }

    /// <summary>
    /// Shared precondition for heaven interventions. The world must be a cultivation world and
    /// paused, and the country must be alive.
    /// </summary>
    static void ValidateTechniqueIntervention(WorldState world, CountryState country, List<WorldEvent> events)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(country);
        ArgumentNullException.ThrowIfNull(events);
        if (!world.IsCultivation)
            throw new ArgumentException("请先创建修仙世界。");
        if (!world.IsPaused)
            throw new ArgumentException("请先暂停世界，再干预宗门功法。");
        // The object passed in must be the same one world.GetCountry returns for its id, as well
        // as alive and having a positive id.
        if (country.Id <= 0 || !country.IsAlive || world.GetCountry(country.Id) != country)
            throw new ArgumentException("目标宗门不存在或已灭亡。");
    }

    /// <summary>
    /// Lengths are checked after trimming, and the trimmed strings are what get stored. For
    /// example, "  玄功  " is stored as "玄功" with a length of 2. The limits of 80 and 500 match the
    /// ones ValidateSectTechniques enforces on load.
    /// </summary>
    static (string Name, string Description) ValidateTechniqueText(string name, int grade, string description)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80)
            throw new ArgumentException("功法名称须为1至80字。");
        if (!SectTechniqueCatalog.IsValid(grade))
            throw new ArgumentException("请选择有效的功法品级。");
        if (string.IsNullOrWhiteSpace(description) || description.Trim().Length > 500)
            throw new ArgumentException("功法简介须为1至500字。");
        return (name.Trim(), description.Trim());
    }

    static void RecordTechniqueIntervention(
        WorldState world, CountryState country, SectTechniqueState technique, List<WorldEvent> events, string message, string subtype)
    {
        // Interventions are stamped to the day in the history, unlike discovery and innovation
        // entries, which record only year and month.
        technique.History.Add($"{world.Year}年{world.Month}月{world.Day}日：{message}");
        // Importance 2 is passed for every intervention, whatever the grade.
        AddEvent(world, events, WorldEventType.Cultivation, country.Id, null, message, null, null, subtype, 2);
        // Stamps the last element of events with the current month. That element is expected to be
        // the event AddEvent just appended.
        events[^1].ElapsedMonth = world.ElapsedMonths;
    }

    /// <summary>
    /// Seeds a sect's starting library once. Countries with non-positive ids are skipped, and a
    /// non-empty list is left as is, so repeated calls add nothing.
    /// </summary>
    public static void InitializeSectTechniques(WorldState world, CountryState country)
    {
        if (country.Id <= 0) return;
        country.Techniques ??= [];
        if (country.Techniques.Count > 0) return;
        // The seed depends only on the world seed and the country id, so the same world always
        // gives a sect the same starting grades.
        var rng = new Random(world.Seed * 15485863 ^ country.Id * 32452843 ^ 49999);
        var stem = TechniqueNameStem(country.Name);
        string[] suffixes = country.SectPath == SectPath.Demonic ? ["炼魄诀", "冥元经", "幽玄录"] : ["归元诀", "周天经", "养神录"];
        string[] notes =
        [
            country.SectPath == SectPath.Demonic
                ? "以静坐内观与反复淬炼神识为要，收摄纷乱杂念，专求心魄凝一。"
                : "从吐纳调息入手，引导散逸灵气归于丹田，以根基稳固为修行之本。",
            country.SectPath == SectPath.Demonic
                ? "循沉潜吐纳之法，将散逸灵气缓缓凝于气海，重在积累与归藏。"
                : "依经络次第引导灵气周行全身，反复温养，讲究运转有序、周而复始。",
            country.SectPath == SectPath.Demonic
                ? "辑录历代门人观息入定的心得，由辨识灵气细微变化入手，求索幽深法理。"
                : "以澄心静虑、涵养神识为主，收束心神，使吐纳与入定渐趋平稳。"
        ];
        // Countries whose id is divisible by 3 get three techniques, and the rest get two. The
        // suffix and note arrays hold three entries, which covers both counts.
        var count = country.Id % 3 == 0 ? 3 : 2;
        for (var i = 0; i < count; i++)
        {
            // Only the second technique can start above grade 0, with a 30% chance of grade 1. The
            // first is always grade 0, and so is the third when there is one.
            var grade = i == 1 && rng.NextDouble() < 0.30 ? 1 : 0;
            var technique = NewSectTechnique(world, country, stem + suffixes[i], grade, "宗门传承", null, notes[i]);
            // Creation is backdated to the sect's founding month, clamped at 0. The acquisition
            // month keeps the value NewSectTechnique set.
            technique.CreatedAtMonth = Math.Max(0, country.FoundedAtMonth);
            technique.History.Add(country.Name + "传承的" + SectTechniqueCatalog.GradeName(grade) + "功法。");
        }
    }

    /// <summary>
    /// Strips at most one trailing sect-type suffix, trying them in list order, and then caps the
    /// stem at 20 characters. For example, "青云宗" becomes "青云". A name that is only "宗" stays whole
    /// because the suffix must leave at least one character.
    /// </summary>
    static string TechniqueNameStem(string name)
    {
        var stem = name.Trim();
        foreach (var suffix in new[] { "剑派", "宗", "门", "宫", "谷", "阁", "观", "山", "殿", "寺", "楼", "峰" })
            if (stem.Length > suffix.Length && stem.EndsWith(suffix, StringComparison.Ordinal)) { stem = stem[..^suffix.Length]; break; }
        return stem.Length > 20 ? stem[..20] : stem;
    }

    static SectTechniqueState NewSectTechnique(
        WorldState world, CountryState country, string name, int grade, string source, FieldArmyState author, string description)
    {
        // Post-increment takes the current counter value as this technique's id and advances the
        // shared counter.
        var id = world.NextSectTechniqueId++;
        // OriginTechniqueId equals the technique's own id, which makes it the root of its lineage.
        // Copies made by CopySectTechnique share this root.
        var technique = new SectTechniqueState
        {
            Id = id,
            OriginTechniqueId = id,
            Name = name,
            Grade = grade,
            Description = description,
            Source = source,
            CreatedAtMonth = world.ElapsedMonths + 1,
            AcquiredAtMonth = world.ElapsedMonths + 1,
            AuthorId = author?.Id,
            AuthorName = author?.Name ?? "",
            OriginalSectId = country.Id,
            OriginalSectName = country.Name
        };
        // The country's Techniques list must already exist. Callers that start from older saves go
        // through InitializeSectTechniques, which creates the list.
        country.Techniques.Add(technique);
        return technique;
    }

    static void TryDiscoverSectTechnique(WorldState world, SecretRealmState realm, FieldArmyState explorer, List<WorldEvent> events)
    {
        // Explorers without a sect, or whose sect is gone, find nothing and leave no assessment
        // mark.
        if (explorer.CountryId <= 0 || world.GetCountry(explorer.CountryId) is not { IsAlive: true } country) return;
        if (realm.TechniqueAssessedCountryIds.Contains(country.Id)) return;
        // The country is marked before the roll, so each realm gives each sect exactly one chance,
        // and a failed roll is final.
        realm.TechniqueAssessedCountryIds.Add(country.Id);
        // The seed mixes world, realm and country, so a given realm–sect pair always gives the
        // same outcome.
        var rng = new Random(world.Seed * 67867967 ^ realm.Id * 86028121 ^ country.Id * 104395301 ^ 37019);
        // Find chance by realm scale: 5% at scale 0, 15% at scale 2, and 8% at any other scale.
        if (rng.NextDouble() >= (realm.Scale == 0 ? 0.05 : realm.Scale == 2 ? 0.15 : 0.08)) return;
        var roll = rng.NextDouble();
        // A second roll picks the grade. At scale 0 it is 80% grade 0 and otherwise 1. At scale 2
        // it is 15% grade 1, 60% grade 2, 24% grade 3 and 1% grade 4. Any other scale gives 20%
        // grade 0, 65% grade 1 and 15% grade 2. For example, a roll of 0.90 in a scale 2 realm
        // gives grade 3.
        var grade = realm.Scale == 0
            ? roll < 0.80 ? 0 : 1
            : realm.Scale == 2
                ? roll < 0.15 ? 1 : roll < 0.75 ? 2 : roll < 0.99 ? 3 : 4
                : roll < 0.20 ? 0 : roll < 0.85 ? 1 : 2;
        var technique = NewSectTechnique(world, country, TechniqueNameStem(realm.Name) + "遗经", grade,
            explorer.Name + "自" + realm.Name + "带回", null, "秘境中遗存的古老经卷，记载了前人修行与运转灵气的法门。");
        // Found scrolls are credited to no sect (id 0) instead of the finder's sect.
        technique.OriginalSectId = 0;
        technique.OriginalSectName = "上古传承";
        var message = $"{explorer.Name}在{realm.Name}寻得{SectTechniqueCatalog.GradeName(grade)}功法《{technique.Name}》，收入{country.Name}传承。";
        technique.History.Add($"{world.Year}年{world.Month}月：{message}");
        explorer.Career.Add($"{world.Year}年{world.Month}月：{message}");
        // Finds of grade 2 or above are raised to importance 2.
        AddEvent(world, events, WorldEventType.Cultivation, country.Id, null, message,
            realm.ProvinceId, explorer.Id, "TechniqueDiscovered", grade >= 2 ? 2 : 1, realm.Id, realm.Scale);
    }

    /// <summary>
    /// Merges by lineage rather than by id or name. If the recipient already holds a technique with
    /// the same origin, any unseen history lines are appended, and it is upgraded only when the
    /// source grade is higher. Returns false only when neither of these adds anything.
    /// </summary>
    static bool CopySectTechnique(WorldState world, CountryState recipient, SectTechniqueState source, string acquisition)
    {
        var existing = recipient.Techniques.FirstOrDefault(t => t.OriginTechniqueId == source.OriginTechniqueId);
        if (existing is not null)
        {
            // A lower- or equal-grade source never lowers the existing grade or replaces its
            // description.
            var upgraded = source.Grade > existing.Grade;
            var changed = upgraded;
            foreach (var item in source.History)
                if (!existing.History.Contains(item)) { existing.History.Add(item); changed = true; }
            if (!changed) return false;
            if (upgraded)
            {
                // An upgrade takes over the source's description and improvement record along with
                // its grade.
                existing.Grade = source.Grade;
                existing.Description = source.Description;
                existing.ImprovedAtMonth = source.ImprovedAtMonth;
                existing.ImprovementCount = source.ImprovementCount;
            }
            existing.History.Add($"{world.Year}年{world.Month}月：{acquisition}，" +
                (upgraded ? "补全为" + SectTechniqueCatalog.GradeName(source.Grade) + "版本。" : "传承合流，保留双方推演记载。"));
            return true;
        }
        // A new copy gets a fresh world id but keeps the origin, author and improvement fields.
        // Its history is copied into a new list, so later entries on the copy do not touch the
        // list the source holds.
        var copy = new SectTechniqueState
        {
            Id = world.NextSectTechniqueId++,
            OriginTechniqueId = source.OriginTechniqueId,
            Name = source.Name,
            Grade = source.Grade,
            Description = source.Description,
            Source = acquisition,
            CreatedAtMonth = source.CreatedAtMonth,
            AcquiredAtMonth = world.ElapsedMonths + 1,
            AuthorId = source.AuthorId,
            AuthorName = source.AuthorName,
            OriginalSectId = source.OriginalSectId,
            OriginalSectName = source.OriginalSectName,
            ImprovedAtMonth = source.ImprovedAtMonth,
            ImprovementCount = source.ImprovementCount,
            History = [.. source.History]
        };
        copy.History.Add($"{world.Year}年{world.Month}月：{acquisition}，收入{recipient.Name}传承。");
        recipient.Techniques.Add(copy);
        return true;
    }

    static void InheritSectTechniques(WorldState world, CountryState winner, CountryState loser, List<WorldEvent> events)
    {
        var copied = 0;
        // Works from an id-ordered snapshot of the loser's list so that the merge order is fixed.
        foreach (var technique in loser.Techniques.OrderBy(t => t.Id).ToArray())
            if (CopySectTechnique(world, winner, technique, "吞并" + loser.Name + "所得")) copied++;
        // No event is emitted when every technique was already held with no new history.
        if (copied == 0) return;
        // At least one copy landed, so the winner's list is non-empty. The primary shown is
        // recomputed after the merge.
        var primary = PrimaryTechnique(winner);
        AddEvent(world, events, WorldEventType.Cultivation, winner.Id, loser.Id,
            $"{winner.Name}接收{loser.Name}藏经，收录或补全{copied}部功法，现以{SectTechniqueCatalog.GradeName(primary.Grade)}《{primary.Name}》为主修。",
            null, null, "TechniquesInherited", 2);
    }

    static void TickTechniqueInnovation(WorldState world, List<WorldEvent> events)
    {
        // This runs only on the last month of each year. Countries then also
        // need at least 60 months since their last innovation.
        if (world.ElapsedMonths % MonthsPerYear != MonthsPerYear - 1) return;
        // Innovation is dated to the month being entered. The check against the 60-month gap and
        // the stored LastTechniqueInnovationAtMonth both use this value.
        var month = world.ElapsedMonths + 1;
        foreach (var country in world.LivingCountries.Where(c => c.Id > 0).OrderBy(c => c.Id))
        {
            if (month - country.LastTechniqueInnovationAtMonth < 60) continue;
            // The candidate must have talent of at least 85, realm 2 or above and health of at
            // least 60, and must not be traveling, attacking or on a treasure expedition. The
            // highest realm is chosen, then the highest talent, then the lowest id.
            var innovator = WorldQueryIndex.CountryArmies(world, country.Id)
                .Where(a => a.Talent >= 85 && a.Realm >= 2 && a.Health >= 60 && !a.IsTraveling && !a.AttackCountryId.HasValue && !a.TreasureExpeditionId.HasValue)
                .OrderByDescending(a => a.Realm).ThenByDescending(a => a.Talent).ThenBy(a => a.Id).FirstOrDefault();
            if (innovator is null) continue;
            // Month is part of the seed, so each yearly check for a sect draws a new roll. Only
            // 20% of eligible checks go ahead.
            var rng = new Random(world.Seed * 15485863 ^ country.Id * 49979687 ^ month * 67867967 ^ 73517);
            if (rng.NextDouble() >= 0.20) continue;

            // Targets the highest-grade technique still below the innovator's cap. When one exists
            // there is a 70% chance of raising it by one grade, and otherwise a new technique is
            // written.
            var limit = SectTechniqueCatalog.InnovationGradeLimit(innovator.Realm);
            var upgradable = country.Techniques.Where(t => t.Grade < limit).OrderByDescending(t => t.Grade).ThenBy(t => t.Id).FirstOrDefault();
            var upgrade = upgradable is not null && rng.NextDouble() < 0.70;
            string message;
            SectTechniqueState technique;
            if (upgrade)
            {
                technique = upgradable!;
                technique.Grade++;
                technique.ImprovedAtMonth = month;
                technique.ImprovementCount++;
                message = $"{country.Name}天骄{innovator.Name}推演本宗传承，将《{technique.Name}》提升为{SectTechniqueCatalog.GradeName(technique.Grade)}。";
            }
            else
            {
                // A new technique is one grade above the current primary, capped at the limit. For
                // example, a limit of 2 with all techniques already at grade 2 gives a new
                // technique of grade 2, not 3.
                var grade = Math.Min(limit, (PrimaryTechnique(country)?.Grade ?? 0) + 1);
                technique = NewSectTechnique(world, country, innovator.Name + "演道经", grade, "天骄创法", innovator,
                    "本宗天骄结合修行心得推演而成，记载了凝练修为与运转灵气的新法门。");
                // The same innovator may create again years later. A repeated name gets the new id
                // appended so that names stay distinct within the sect.
                if (country.Techniques.Any(t => t.Id != technique.Id && t.Name == technique.Name))
                    technique.Name = innovator.Name + "演道经·" + technique.Id;
                message = $"{country.Name}天骄{innovator.Name}创出{SectTechniqueCatalog.GradeName(grade)}功法《{technique.Name}》，留传本宗。";
            }
            // Either outcome starts the 60-month gap for this sect.
            country.LastTechniqueInnovationAtMonth = month;
            technique.History.Add($"{world.Year}年{world.Month}月：{message}");
            innovator.Career.Add($"{world.Year}年{world.Month}月：{message}");
            AddEvent(world, events, WorldEventType.Cultivation, country.Id, null, message, innovator.CurrentProvinceId, innovator.Id,
                upgrade ? "TechniqueImproved" : "TechniqueCreated", technique.Grade >= 2 ? 2 : 1);
        }
    }

    /// <summary>
    /// Load-time consistency check. It accepts only version 1 data and throws InvalidDataException
    /// on the first violation it finds.
    /// </summary>
    static void ValidateSectTechniques(WorldState world)
    {
        if (world.CultivationTechniqueVersion != 1 || world.Countries.Any(c => c.Techniques is null))
            throw new InvalidDataException("宗门功法版本或目录无效。");
        var all = world.Countries.SelectMany(c => c.Techniques).ToArray();
        // Ids must be unique across every sect, and the counter must sit above the largest id, so
        // the next technique cannot reuse an existing one.
        if (all.Select(t => t.Id).Distinct().Count() != all.Length ||
            world.NextSectTechniqueId <= all.Select(t => t.Id).DefaultIfEmpty(0).Max())
            throw new InvalidDataException("宗门功法身份序列无效。");
        foreach (var country in world.Countries.Where(c => c.Id > 0))
        {
            // Every sect with a positive id must hold at least one technique, and no lineage may
            // appear twice in one library, which matches CopySectTechnique's merge-by-origin rule.
            if (country.Techniques.Count == 0 || country.Techniques.Select(t => t.OriginTechniqueId).Distinct().Count() != country.Techniques.Count)
                throw new InvalidDataException("宗门功法缺失或重复收录。");
            foreach (var technique in country.Techniques)
                if (technique.Id <= 0 || technique.OriginTechniqueId <= 0 || technique.OriginTechniqueId >= world.NextSectTechniqueId ||
                    !SectTechniqueCatalog.IsValid(technique.Grade) || string.IsNullOrWhiteSpace(technique.Name) || technique.Name.Length > 80 ||
                    string.IsNullOrWhiteSpace(technique.Description) || technique.Description.Length > 500 ||
                    technique.Source is null || technique.AuthorName is null || technique.OriginalSectName is null || technique.History is null ||
                    technique.CreatedAtMonth < 0 || technique.AcquiredAtMonth < 0 || technique.ImprovedAtMonth < 0 || technique.ImprovementCount < 0)
                    throw new InvalidDataException("宗门功法品级、来源或履历无效。");
        }
        // Each realm's assessed list must exist and list every country at most once, which matches
        // TryDiscoverSectTechnique's one-chance rule.
        if (world.SecretRealms.Any(r => r.TechniqueAssessedCountryIds is null || r.TechniqueAssessedCountryIds.Distinct().Count() != r.TechniqueAssessedCountryIds.Count))
            throw new InvalidDataException("秘境功法收录记录无效。");
    }


    /// <summary>Creates coordinates for armies restored from older saves; armies without a position are placed at the capital.</summary>
    public static void InitializeMovement(WorldState world)
    {
        // Every army without a map position is placed at the center of its current province's
        // capital cell. The province must be present in the lookup.
        var provinces = WorldQueryIndex.ProvinceLookup(world);
        foreach (var army in world.Armies)
            if (!army.HasMapPosition)
            {
                var cell = provinces[army.CurrentProvinceId].CapitalCell;
                army.MapX = GeographyEngine.CellCenterX(world, cell);
                army.MapY = GeographyEngine.CellCenterY(world, cell);
                army.HasMapPosition = true;
            }
    }

    /// <summary>
    /// Cancels any route and re-derives the army's province from its actual map position. A
    /// position outside the cell array or on a cell with province id 0 or below keeps the previous
    /// province.
    /// </summary>
    static void StopTravel(WorldState w, FieldArmyState a)
    {
        var previous = a.CurrentProvinceId;
        a.TravelToProvinceId = null;
        a.TravelRoute.Clear(); a.TravelRouteIndex = 0; a.TravelRoutePhase = 0;
        // Adopt the province containing the last sampled position.
        if (a.HasMapPosition)
        {
            var cell = GeographyEngine.CellAt(w, a.MapX, a.MapY);
            if (cell >= 0 && cell < w.Cells.Length && w.ProvinceIds[cell] > 0)
                a.CurrentProvinceId = w.ProvinceIds[cell];
        }
        // The active query index, if any, is told about the move from the old province.
        WorldQueryIndex.Active(w)?.MoveArmy(a, previous);
    }

    /// <summary>Advances on native map cells. Boundary crossings snap to the true border midpoint and moving through rough/river cells is slower.</summary>
    static bool TravelTo(WorldState w, FieldArmyState a, int destination, string activity,
        Func<int, bool> permitted, int? destinationCell = null)
    {
        // Builds a day key from elapsed months and the day so the LastMovedAtDay check allows one
        // advance per day. It stays unique only while Day is below DayStampMonthLength.
        var day = w.ElapsedMonths * DayStampMonthLength + w.Day;
        // Returns false at once when the army has already moved this day.
        if (a.LastMovedAtDay == day) return false;
        var destinationProvince = w.Provinces.FirstOrDefault(p => p.Id == destination);
        if (destinationProvince is null)
        {
            StopTravel(w, a); a.Activity = "目标不可达"; return false;
        }
        // InitializeMovement places every army that lacks a position, not only this one.
        if (!a.HasMapPosition)
            InitializeMovement(w);
        // Without an explicit cell the destination province's capital is used.
        var destinationCellI = destinationCell ?? destinationProvince.CapitalCell;
        // The route is rebuilt when the destination province changes or when the cached route ends
        // at a different cell than the one now requested. Otherwise the existing route is resumed.
        if (a.TravelToProvinceId != destination || (a.TravelRoute.Count > 0 && a.TravelRoute[^1] != destinationCellI))
        {
            var start = GeographyEngine.CellAt(w, a.MapX, a.MapY);
            var route = LandRoute(w, start, destinationCellI, permitted);
            if (route == null)
            {
                StopTravel(w, a); a.Activity = "目标不可达"; return false;
            }
            a.TravelRoute = route;
            // Route element 0 is treated as the cell the army starts in, so walking begins at
            // element 1.
            a.TravelRouteIndex = route.Count > 1 ? 1 : 0;
            a.TravelRoutePhase = 0;
            a.TravelToProvinceId = destination;
        }
        a.Activity = activity;
        a.TargetProvinceId = destination;
        var travel = a.MovementSpeed;
        // Spends the day's movement budget across as many route legs as it covers. Each cell is
        // entered in two phases: first to the midpoint of the edge shared with the previous cell
        // (phase 0), then to the cell center (phase 1).
        while (travel > 0.000000001 && a.TravelRouteIndex < a.TravelRoute.Count)
        {
            var cell = a.TravelRoute[a.TravelRouteIndex];
            // A cell with a negative Cells value, or one whose province the permitted callback now
            // refuses, ends the trip where the army stands.
            if (w.Cells[cell] < 0 || !permitted(w.ProvinceIds[cell]))
            {
                StopTravel(w, a); a.Activity = "退路受阻"; return false;
            }
            FantasyMapGraph graph = GeographyEngine.Graph(w);
            // Without a graph, or on the first leg, the army heads straight for the cell center.
            var useBoundary = graph != null && a.TravelRouteIndex > 0 && a.TravelRoutePhase == 0;
            var targetX = GeographyEngine.CellCenterX(w, cell);
            var targetY = GeographyEngine.CellCenterY(w, cell);
            if (useBoundary)
            {
                MapPoint boundary = graph.SharedEdgeMidpoint(a.TravelRoute[a.TravelRouteIndex - 1], cell);
                targetX = boundary.X; targetY = boundary.Y;
            }
            var catalogueX = targetX - a.MapX; var catalogueY = targetY - a.MapY;
            var distance = Math.Sqrt(catalogueX * catalogueX + catalogueY * catalogueY);
            var currentCell = GeographyEngine.CellAt(w, a.MapX, a.MapY);
            // The terrain cost multiplier is 1, plus the elevation above 65 divided by 60, plus
            // the elevation change from the current cell divided by 60, plus 0.30 for a river. For
            // example, entering a cell at elevation 80 from one at 70 costs 1 + 15/60 + 10/60 ≈
            // 1.42, or about 1.72 with a river.
            var ratio = 1 + Math.Max(0, w.Elevation[cell] - 65) / 60.0
                       + Math.Abs(w.Elevation[cell] - w.Elevation[currentCell]) / 60.0
                       + (w.Rivers[cell] ? 0.30 : 0);
            // The distance covered is the budget divided by the cost, capped at the remaining
            // distance, and the budget is reduced by distance times cost.
            var spend = Math.Min(distance, travel / ratio);
            if (distance > 0.000000001)
            {
                a.MapX += catalogueX * spend / distance;
                a.MapY += catalogueY * spend / distance;
                travel -= spend * ratio;
                // The day counts as used only when the army actually moved. A leg of zero length
                // leaves LastMovedAtDay unchanged.
                if (spend > 0.000000001)
                {
                    a.LastMovedAtDay = day;
                    a.LastMovedAtMonth = w.ElapsedMonths + 1;
                }
            }
            // The budget ran out before the target was reached, so the army stops partway and
            // resumes from here on a later day.
            if (distance > spend + 0.000000001)
                break;
            a.MapX = targetX; a.MapY = targetY;
            if (useBoundary)
                a.TravelRoutePhase = 1;
            else
            {
                // A cell is recorded as visited only when its center is reached, not at the
                // border.
                a.DailyTravelCells.Add(cell);
                a.TravelRouteIndex++;
                a.TravelRoutePhase = 0;
            }
        }
        // Arrival means passing the final route cell, and only then does the method return true.
        if (a.TravelRouteIndex < a.TravelRoute.Count)
            return false;
        a.PreviousProvinceId = a.CurrentProvinceId;
        // On arrival the army is assigned the destination province directly, not the province
        // found from its position.
        a.CurrentProvinceId = destination;
        WorldQueryIndex.Active(w)?.MoveArmy(a, a.PreviousProvinceId);
        a.TravelToProvinceId = null;
        a.TravelRoute.Clear(); a.TravelRouteIndex = 0; a.TravelRoutePhase = 0;
        return true;
    }
}
