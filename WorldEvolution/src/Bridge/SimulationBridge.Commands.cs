/*
 * Turns each parsed command into a change of the held world and a response. ExecuteAsync
 * dispatches on the "cmd" field to one handler per command, and each handler either throws
 * BridgeCommandException or returns the status text that the response carries. A throw skips every
 * step after the switch, so a refused command neither clears the map editor's history nor saves.
 * RequireWorld and Country are the shared guards for the world and sect lookups.
 */
using System.Text.Json;
using WorldEvolution.App.Simulation;
using WorldEvolution.Shared;
using static WorldEvolution.Bridge.BridgeProtocol;

namespace WorldEvolution.Bridge;

internal sealed partial class SimulationBridge
{
    /// <summary>
    /// After the handler returns, two name lists decide the follow-up: which commands end the map
    /// editor's history and which need the world saved now. "newWorld" and "importSample" are left
    /// out of the save list because ReplaceWorldAsync already wrote the new world to _worldPath.
    /// </summary>
    async Task<BridgeResponse> ExecuteAsync(JsonElement? id, JsonElement command, CancellationToken ct)
    {
        var name = RequiredString(command, "cmd");
        var now = DateTimeOffset.UtcNow;
        // The journal lookup runs before the switch, so a "historyAt" without a usable
        // elapsedMonth fails before any handler runs; every other command answers with a null
        // History.
        var history = name == "historyAt" ? _journal.At(RequiredInt(command, "elapsedMonth")) : null;
        var status = name switch
        {
            "status" => "",
            "start" => Run(true, now),
            "pause" => Run(false, now),
            "step" => await StepCommandAsync(ct),
            "speed" => Speed(command, now),
            "select" => Select(command),
            "newWorld" => await NewWorldAsync(command, now, ct),
            "importSample" => await ReplaceWorldAsync(await WorldStorage.LoadAsync(RequiredString(command, "path"), ct), now, ct),
            "historyAt" => "",
            "editCountry" => EditCountry(command),
            "saveBackground" => SaveBackground(command),
            "addMemory" or "editMemory" or "deleteMemory" => EditMemory(name, command),
            "setNextPolicy" => SetNextPolicy(command),
            "improveRelations" => ImproveRelations(command),
            "formAlliance" => FormAlliance(command),
            "triggerRebellion" => TriggerRebellion(command),
            "cultivation" => Cultivation(command),
            "mapEdit" => MapEdit(command),
            "mapEditUndo" => MapEditHistory(_undo, _redo, "没有可撤销的地图编辑。"),
            "mapEditRedo" => MapEditHistory(_redo, _undo, "没有可重做的地图编辑。"),
            _ => throw new BridgeCommandException($"未知命令：{name}。")
        };
        // Undo would also rewind whatever changed the world since the edit, so any other change ends the map editor's history.
        if (name is not ("status" or "pause" or "speed" or "select" or "historyAt" or "mapEdit" or "mapEditUndo" or "mapEditRedo")) { _undo.Clear(); _redo.Clear(); }
        // Everything that may have changed the world is saved at once; running worlds also save at each month's end.
        if (_world is not null && name is not ("status" or "start" or "speed" or "select" or "historyAt" or "newWorld" or "importSample"))
            await WorldStorage.SaveAsync(_world, _worldPath, ct);
        // The snapshot is taken after any save, so it shows the world as stored.
        return new BridgeResponse(id, true, Snapshot(status), History: history);
    }

    /// <summary>
    /// With no world loaded, every handler that needs one fails here with one message, and
    /// HandleLineAsync turns that into ok:false.
    /// </summary>
    WorldState RequireWorld() => _world ?? throw new BridgeCommandException("请先创建世界。");

    /// <summary>
    /// RequireWorld runs first, so with no world the caller gets the create-a-world message rather
    /// than the missing-sect one.
    /// </summary>
    CountryState Country(JsonElement command, string field = "countryId") =>
        RequireWorld().GetCountry(RequiredInt(command, field)) ?? throw new BridgeCommandException("宗门不存在。");

    /// <summary>Two different living sects named by countryId and targetCountryId.</summary>
    (WorldState World, CountryState First, CountryState Second) Pair(JsonElement command)
    {
        // Both lookups run before either check, so an unknown id fails as a missing sect; the
        // alive test comes before the same-id test, so one dead sect named twice is reported as
        // destroyed.
        var (first, second) = (Country(command), Country(command, "targetCountryId"));
        if (!first.IsAlive || !second.IsAlive) throw new BridgeCommandException("宗门已灭亡。");
        if (first.Id == second.Id) throw new BridgeCommandException("请选择另一个宗门。");
        return (_world!, first, second);
    }

    /// <summary>
    /// Matching Enum.GetNames first lets only an exact, case-sensitive member name through;
    /// Enum.Parse alone would also accept text such as "1" or "a, b" and give a value no member
    /// names.
    /// </summary>
    static T ParseName<T>(JsonElement command, string field) where T : struct, Enum =>
        RequiredString(command, field) is var text && Enum.GetNames<T>().Contains(text) ? Enum.Parse<T>(text) : throw new BridgeCommandException($"字段 {field} 无效：{text}。");

    static double RequiredDouble(JsonElement command, string field) =>
        OptionalDouble(command, field) ?? throw new BridgeCommandException($"字段 {field} 必须是有效数字。");

    /// <summary>An event made by an intervention, stamped with the current month as technique interventions are.</summary>
    static WorldEvent Event(WorldState world, WorldEventType type, int countryId, int? otherId, string text, int? provinceId = null, int? cultivatorId = null) =>
        new() { Year = world.Year, Month = world.Month, Day = world.Day, ElapsedMonth = world.ElapsedMonths, Type = type, CountryId = countryId, OtherCountryId = otherId, ProvinceId = provinceId, CultivatorId = cultivatorId, Text = text };

    /// <summary>
    /// Backs both "start" and "pause". TickAsync advances only unpaused worlds and asks the clock
    /// whether a step is due, so the flag and the clock are set together.
    /// </summary>
    string Run(bool running, DateTimeOffset now)
    {
        var world = RequireWorld();
        world.IsPaused = !running;
        if (running) _clock.Start(now); else _clock.Pause(now);
        return "";
    }

    /// <summary>
    /// Steps once even while paused, through the same StepAsync the run loop uses: one day of a
    /// cultivation world, one month of any other.
    /// </summary>
    async Task<string> StepCommandAsync(CancellationToken ct)
    {
        var world = RequireWorld();
        await StepAsync(world, ct);
        return $"已推演至{world.Year}年{world.Month}月{(world.IsCultivation ? world.Day + "日" : "")}。";
    }

    /// <summary>
    /// Needs no world: _speed and the clock are set even before one exists, and _speed reaches the
    /// front end through the snapshot.
    /// </summary>
    string Speed(JsonElement command, DateTimeOffset now)
    {
        var speed = RequiredInt(command, "value");
        if (speed is not (1 or 2 or 4 or 8)) throw new BridgeCommandException("字段 value 必须是 1、2、4 或 8。");
        _clock.SetSpeed(now, speed);
        _speed = speed;
        return "";
    }

    string Select(JsonElement command)
    {
        // A countryId of 0 clears the selection without touching the world, so it works with none
        // loaded; any other id must name an existing sect, living or not.
        _selectedCountryId = RequiredInt(command, "countryId") == 0 ? null : Country(command).Id;
        return "";
    }

    async Task<string> NewWorldAsync(JsonElement command, DateTimeOffset now, CancellationToken ct)
    {
        // A missing seed and a seed of 0 both draw a random seed from 1 to int.MaxValue - 1, so
        // the engine never receives 0.
        var seed = OptionalInt(command, "seed") ?? 0;
        var world = CultivationEngine.CreateNew(seed == 0 ? Random.Shared.Next(1, int.MaxValue) : seed,
            OptionalString(command, "background", ""), OptionalInt(command, "countryCount") ?? SimulationEngine.InitialCountryCount,
            OptionalString(command, "terrainTemplate", "random"), OptionalString(command, "mapSize", "auto"));
        return await ReplaceWorldAsync(world, now, ct);
    }

    /// <summary>A new or imported world arrives paused, unselected, with a fresh journal, stream and save.</summary>
    async Task<string> ReplaceWorldAsync(WorldState world, DateTimeOffset now, CancellationToken ct)
    {
        // The journal is reset and the file saved before the fields change, so if either throws,
        // the bridge still holds the old world and its history.
        world.IsPaused = true;
        await _journal.ResetAsync(world, ct);
        await WorldStorage.SaveAsync(world, _worldPath, ct);
        (_world, _selectedCountryId, _month) = (world, null, null);
        // With _month cleared above, the next step asks for fresh decisions instead of reusing the
        // old world's.
        _stream.Reset();
        _clock.Reset(now);
        return $"已载入世界：{world.Width}×{world.Height}，{world.Countries.Count}个宗门。";
    }

    /// <summary>
    /// Every field is read and checked before any is written, so one bad value rejects the whole
    /// edit and leaves the sect as it was.
    /// </summary>
    string EditCountry(JsonElement command)
    {
        var world = RequireWorld();
        var country = Country(command);
        var name = OptionalString(command, "name", country.Name).Trim();
        if (name.Length == 0) throw new BridgeCommandException("字段 name 不能为空。");
        // An absent field keeps the current value; either way the value goes through CheckRange: 0
        // to 100 for economy, stability, military and technology, and -100 to 1,000,000 for
        // treasury.
        double Value(string field, double current, double minimum, double maximum)
        {
            var value = OptionalDouble(command, field) ?? current;
            CheckRange(value, minimum, maximum, field);
            return value;
        }
        var population = OptionalLong(command, "population") ?? country.Population;
        CheckRange(population, 0, 1_000_000_000_000, "population");
        var (economy, stability, military, technology, treasury) = (Value("economy", country.Economy, 0, 100), Value("stability", country.Stability, 0, 100),
            Value("military", country.Military, 0, 100), Value("technology", country.Technology, 0, 100), Value("treasury", country.Treasury, -100, 1_000_000));
        // Style and path are parsed only when sent, so their names are checked in every world,
        // though only cultivation worlds apply them below.
        SectDisposition? disposition = command.TryGetProperty("sectDisposition", out _) ? ParseName<SectDisposition>(command, "sectDisposition") : null;
        SectPath? path = command.TryGetProperty("sectPath", out _) ? ParseName<SectPath>(command, "sectPath") : null;
        var (culture, religion, setting) = (OptionalString(command, "culture", country.Culture), OptionalString(command, "religion", country.Religion), OptionalString(command, "customSetting", country.CustomSetting));
        (country.Name, country.CustomSetting, country.Population, country.Economy, country.Stability, country.Military, country.Technology, country.Treasury) =
            (name, setting, population, economy, stability, military, technology, treasury);
        // Sects take their culture and religion from style and path; other worlds keep them as given.
        if (!world.IsCultivation) (country.Culture, country.Religion) = (culture, religion);
        if (world.IsCultivation && disposition is { } style) CultivationEngine.SetSectDisposition(country, style);
        if (world.IsCultivation && path is { } way) CultivationEngine.SetSectPath(world, country, way);
        return $"{country.Name}的设定已保存。";
    }

    string SaveBackground(JsonElement command)
    {
        var world = RequireWorld();
        world.SharedBackground = OptionalString(command, "background", world.SharedBackground);
        return "世界背景已保存。";
    }

    /// <summary>
    /// One handler serves add, edit and delete. Text() runs only where a text is needed, so a
    /// delete takes none; on an edit it runs before any field is assigned.
    /// </summary>
    string EditMemory(string name, JsonElement command)
    {
        var world = RequireWorld();
        var country = Country(command);
        string Text() => RequiredString(command, "text").Trim() is var text && ValidMemory(text) ? text : throw new BridgeCommandException("记忆须为1至100字。");
        if (name == "addMemory")
        {
            // A new memory is enabled unless "enabled" is false, is marked player-edited and is
            // stamped with the elapsed month.
            country.Memories.Add(new CountryMemory { Text = Text(), Enabled = OptionalBool(command, "enabled") ?? true, PlayerEdited = true, CreatedAtMonth = world.ElapsedMonths });
            return "记忆已添加。";
        }
        // An id that is not a GUID and a GUID that matches none of the sect's memories both end in
        // the same not-found error.
        var memory = Guid.TryParse(RequiredString(command, "memoryId"), out var memoryId) ? country.Memories.FirstOrDefault(m => m.Id == memoryId) : null;
        if (memory is null) throw new BridgeCommandException("记忆不存在。");
        if (name == "deleteMemory")
        {
            country.Memories.Remove(memory);
            // Kept so that reflection does not bring the deleted memory back.
            country.DeletedMemoryTexts.Add(memory.Text);
            return "记忆已删除。";
        }
        (memory.Text, memory.Enabled, memory.PlayerEdited) = (Text(), OptionalBool(command, "enabled") ?? memory.Enabled, true);
        return "记忆已修改。";
    }

    /// <summary>Queues the policy that the next month runs in place of the sect's own decision.</summary>
    string SetNextPolicy(JsonElement command)
    {
        var country = Country(command);
        var action = ParseName<NationalAction>(command, "action");
        // A targetCountryId of 0, or none, means no target. Any other id is looked up only to
        // reject an unknown sect, and the result is dropped.
        var targetId = OptionalInt(command, "targetCountryId") ?? 0;
        if (targetId != 0) Country(command, "targetCountryId");
        // A later call replaces an earlier pending policy rather than adding to it.
        country.PendingPlayerPolicy = new CountryDecision { Action = action, TargetCountryId = targetId == 0 ? null : targetId };
        return $"{country.Name}下月将执行：{CultivationEngine.PolicyLabel(action)}。";
    }

    string ImproveRelations(JsonElement command)
    {
        var (world, first, second) = Pair(command);
        // The amount 25 also appears in the status text, so changing one needs the other.
        SimulationEngine.ShiftRelations(first, second, 25);
        var text = $"天道促成{first.Name}与{second.Name}修好，双方关系各提高 25。";
        world.Events.Add(Event(world, WorldEventType.Diplomacy, first.Id, second.Id, text));
        return text;
    }

    /// <summary>The engine's own rule: not at war and a relation of at least 20; sects also need no recent breach or clash.</summary>
    string FormAlliance(JsonElement command)
    {
        var (world, first, second) = Pair(command);
        // Only first's lists and its relation toward second are read. A missing relation reads as
        // 0 and fails the threshold; for example, 19 is refused and 20 passes.
        if (first.AlliedWith.Contains(second.Id)) throw new BridgeCommandException("双方已经结盟。");
        if (first.AtWarWith.Contains(second.Id)) throw new BridgeCommandException("双方正在交战，请先停战。");
        if (first.Relations.GetValueOrDefault(second.Id) < 20) throw new BridgeCommandException("双方关系需达到 20 才能结盟。");
        if (world.IsCultivation && !CultivationEngine.CanFormSectAlliance(world, first, second)) throw new BridgeCommandException("两宗近期背盟或交锋，暂时无法结盟。");
        // The alliance goes on both sides, so either sect's AlliedWith shows it; cultivation
        // worlds then record it through the engine.
        first.AlliedWith.Add(second.Id);
        second.AlliedWith.Add(first.Id);
        if (world.IsCultivation) CultivationEngine.RecordSectAlliance(world, first, second, playerForced: true);
        var text = $"天道促成{first.Name}与{second.Name}结为盟友。";
        world.Events.Add(Event(world, WorldEventType.Alliance, first.Id, second.Id, text));
        return text;
    }

    string TriggerRebellion(JsonElement command)
    {
        var world = RequireWorld();
        var (countryId, provinceId) = (RequiredInt(command, "countryId"), RequiredInt(command, "provinceId"));
        if (!world.IsCultivation) return PlayerRebellionIntervention.Trigger(world, countryId, provinceId).RebellionEvent.Text;
        List<WorldEvent> events = [];
        // The engine fills a local list, which is then appended to world.Events. The status is the
        // newest rebellion event in that list, so Last needs the engine to have added at least
        // one.
        CultivationEngine.Rebel(world, countryId, provinceId, events);
        world.Events.AddRange(events);
        return events.Last(e => e.Type == WorldEventType.Rebellion).Text;
    }
}
