/*
 * Carries out the divine interventions of a cultivation world, and the map editor's edits with
 * their undo and redo. Cultivation dispatches on "action" to engine calls, collects their events
 * in one list and adds the list to world.Events at the end. MapEdit and MapEditHistory keep undo
 * and redo as serialized copies of the whole world, made by Capture and read back by Restore. A
 * restore puts a new object in _world, so code after one must read _world again rather than use an
 * earlier local.
 */
using System.Text.Json;
using WorldEvolution.App.Simulation;
using WorldEvolution.Shared;
using static WorldEvolution.Bridge.BridgeProtocol;

namespace WorldEvolution.Bridge;

internal sealed partial class SimulationBridge
{
    /// <summary>天道干预 in a cultivation world: each action goes to the engine method that serves it.</summary>
    string Cultivation(JsonElement command)
    {
        // The local helpers read their fields only when an action calls them, so each action needs
        // just the fields it uses.
        var world = RequireWorld();
        if (!world.IsCultivation) throw new BridgeCommandException("请先创建修仙世界。");
        List<WorldEvent> events = [];
        // An unknown personId fails here before the action changes anything.
        FieldArmyState Person() => WorldQueryIndex.Army(world, RequiredInt(command, "personId")) ?? throw new BridgeCommandException("修士不存在。");
        // Province checks the id against world.Provinces; "secret", "spirit" and "treasure" pass
        // the raw provinceId to the engine instead.
        ProvinceState Province() => RequiredInt(command, "provinceId") is var id && world.Provinces.FirstOrDefault(p => p.Id == id) is { } province ? province : throw new BridgeCommandException("地区不存在。");
        // A holderId of 0 and a missing one both mean no holder.
        int? Holder() => OptionalInt(command, "holderId") is { } id and not 0 ? id : null;
        string Text(string field) => OptionalString(command, field, "");
        string? status = null;
        switch (RequiredString(command, "action"))
        {
            case "bless":
                {
                    // 赐福: the person is healed to full health and regains full strength.
                    var person = Person();
                    person.Health = 100;
                    // UpdatePower follows each change to a person's attributes, here and in
                    // EditPerson.
                    CultivationEngine.UpdatePower(person);
                    person.Career.Add($"{world.Year}年{world.Month}月：蒙天道赐福，伤势尽复。");
                    events.Add(Event(world, WorldEventType.Cultivation, person.CountryId, null, $"天道赐福{person.Name}，伤势尽复。", person.CurrentProvinceId, person.Id));
                    break;
                }
            case "move":
                {
                    // The engine sends the person on the way when the world runs again ("遵天命调遣").
                    var (person, province) = (Person(), Province());
                    // Only the destination is stored and no event is made, so the status text is
                    // set here.
                    person.PlayerDestinationProvinceId = province.Id;
                    status = $"{person.Name}将遵天命前往{province.Name}。";
                    break;
                }
            case "transfer": CultivationEngine.Transfer(world, Person(), RequiredInt(command, "countryId"), events); break;
            case "appoint": CultivationEngine.Appoint(world, Person(), OptionalString(command, "office", ""), OptionalInt(command, "provinceId") ?? 0, events); break;
            case "editPerson": status = EditPerson(command, Person()); break;
            case "secret": CultivationEngine.OpenSecretRealm(world, RequiredInt(command, "provinceId"), events); break;
            case "spirit": CultivationEngine.SetSpiritEnergy(world, RequiredInt(command, "provinceId"), RequiredDouble(command, "amount"), events); break;
            case "defense":
                {
                    // Only the map editor sets a fixed defense; it locks the region's defense at the amount.
                    var (province, amount) = (Province(), RequiredDouble(command, "amount"));
                    // This path goes to the editor without a snapshot, so it adds nothing to the
                    // undo list, and ExecuteAsync clears that list after any "cultivation"
                    // command. The editor's return value is not used.
                    WorldMapEditor.Apply(world, new MapEditOperation { Action = "defense", ProvinceId = province.Id, Amount = amount });
                    // The amount is shown without decimals; 37.6, for example, shows as "38".
                    status = $"{province.Name}的防御定为{amount:0}。";
                    break;
                }
            case "treasure": CultivationEngine.DescendTreasure(world, RequiredInt(command, "provinceId"), Text("name"), Text("origin"), Text("description"), events, Holder()); break;
            case "editTreasure": CultivationEngine.EditTreasure(world, RequiredInt(command, "treasureId"), Text("name"), Text("origin"), Text("description"), RequiredInt(command, "provinceId"), Holder(), events); break;
            case "war": { var (_, first, second) = Pair(command); CultivationEngine.StartWar(world, first, second, events); break; }
            case "peace":
                {
                    var (_, first, second) = Pair(command);
                    // When the sects are not at war, the status says so, but EndWar is still
                    // called; this status replaces whatever text its events carry.
                    if (!first.AtWarWith.Contains(second.Id)) status = "双方并未交战。";
                    CultivationEngine.EndWar(world, first, second, events, "天道令双方罢战");
                    break;
                }
            case "grantTechnique": CultivationEngine.GrantSectTechnique(world, Country(command), Text("name"), RequiredInt(command, "grade"), Text("description"), events); break;
            case "editTechnique":
                // EditSectTechnique returns false when nothing changed, and the status then says
                // so in place of event text.
                if (!CultivationEngine.EditSectTechnique(world, Country(command), RequiredInt(command, "techniqueId"), Text("name"), RequiredInt(command, "grade"), Text("description"), events)) status = "功法没有改动。";
                break;
            // The var pattern matches any remaining string, so every unknown action ends in this
            // error.
            case var action: throw new BridgeCommandException($"未知的天道干预：{action}。");
        }
        world.Events.AddRange(events);
        // A status set by the action wins. Otherwise the last event's text is used, or a generic
        // message when the action made no event.
        return status ?? (events.Count > 0 ? events[^1].Text : "已生效。");
    }

    /// <summary>Sets what the attribute editor sends; age travels in years and is kept in months.</summary>
    static string EditPerson(JsonElement command, FieldArmyState person)
    {
        // Every value is read and checked before the single assignment below, so a rejected field
        // leaves the person unchanged; absent fields keep their values.
        var name = OptionalString(command, "name", person.Name).Trim();
        if (name.Length is 0 or > 30) throw new BridgeCommandException("姓名须为 1 至 30 字。");
        var realm = OptionalInt(command, "realm") ?? person.Realm;
        if (!CultivationRealmCatalog.IsValid(realm)) throw new BridgeCommandException("字段 realm 无效。");
        // Age arrives in whole years and is stored below as years times 12.
        var age = OptionalInt(command, "ageYears") ?? person.AgeMonths / 12;
        CheckRange(age, 1, 10000, "ageYears");
        var lifespan = OptionalInt(command, "lifespanYears") ?? person.LifespanYears;
        // The lifespan must exceed the age: at age 80 the allowed range is 81 to 20000.
        CheckRange(lifespan, age + 1, 20000, "lifespanYears");
        var (health, talent, loyalty) = (OptionalDouble(command, "health") ?? person.Health, OptionalDouble(command, "talent") ?? person.Talent, OptionalDouble(command, "loyalty") ?? person.Loyalty);
        // Health starts at 1, not 0, while talent and loyalty allow 0.
        CheckRange(health, 1, 100, "health");
        CheckRange(talent, 0, 100, "talent");
        CheckRange(loyalty, 0, 100, "loyalty");
        (person.Name, person.Realm, person.AgeMonths, person.LifespanYears, person.Health, person.Talent, person.Loyalty) = (name, realm, age * 12, lifespan, health, talent, loyalty);
        CultivationEngine.UpdatePower(person);
        return $"{person.Name}的属性已修改。";
    }

    /// <summary>
    /// One map-editor action. Each field goes to the operation as sent; the nullable ones apply whenever set,
    /// so they go only to the actions that take them (defense travels in amount for province_properties).
    /// </summary>
    string MapEdit(JsonElement command)
    {
        var world = RequireWorld();
        // Trimming and lowercasing make "Spirit " and "spirit" name the same edit.
        var action = RequiredString(command, "action").Trim().ToLowerInvariant();
        // defaults supplies the operation's own initial Scale, FontSize, Opacity and Visible;
        // other absent fields become 0, false or "".
        var defaults = new MapEditOperation();
        var operation = new MapEditOperation
        {
            Action = action,
            CountryId = OptionalInt(command, "countryId") ?? 0, ProvinceId = OptionalInt(command, "provinceId") ?? 0,
            DistrictId = OptionalInt(command, "districtId") ?? 0, Biome = OptionalInt(command, "biome") ?? 0, ObjectId = OptionalInt(command, "objectId") ?? 0,
            Cells = OptionalIntArray(command, "cells", world.Cells.Length), Heights = OptionalIntArray(command, "heights", world.Cells.Length),
            X = OptionalDouble(command, "x") ?? 0, Y = OptionalDouble(command, "y") ?? 0, Rotation = OptionalDouble(command, "rotation") ?? 0,
            Amount = OptionalDouble(command, "amount") ?? 0, Scale = OptionalDouble(command, "scale") ?? defaults.Scale,
            FontSize = OptionalDouble(command, "fontSize") ?? defaults.FontSize, OutlineWidth = OptionalDouble(command, "outlineWidth") ?? 0,
            Opacity = OptionalDouble(command, "opacity") ?? defaults.Opacity, Layer = OptionalInt(command, "layer") ?? 0,
            Bold = OptionalBool(command, "bold") ?? false, Italic = OptionalBool(command, "italic") ?? false, Visible = OptionalBool(command, "visible") ?? defaults.Visible,
            Name = OptionalString(command, "name", ""), Color = OptionalString(command, "color", ""), FontName = OptionalString(command, "fontName", ""),
            OutlineColor = OptionalString(command, "outlineColor", ""), ImageData = OptionalString(command, "imageData", ""),
            Description = OptionalString(command, "description", ""), Origin = OptionalString(command, "origin", "")
        };
        // These nullable fields stay null for every other action, so only province_properties sets
        // population, the maximum, the defense capacity (read from amount) and the locks.
        if (action == "province_properties")
        {
            (operation.Population, operation.MaximumPopulation) = (OptionalLong(command, "population"), OptionalLong(command, "maximumPopulation"));
            (operation.DefenseCapacity, operation.PopulationLocked, operation.DefenseLocked) = (OptionalDouble(command, "amount"), OptionalBool(command, "populationLocked"), OptionalBool(command, "defenseLocked"));
        }
        if (action is "province_properties" or "spirit") operation.SpiritLocked = OptionalBool(command, "spiritLocked");
        // The snapshot is taken before Apply, so a refused edit can be rolled back and an applied
        // one undone.
        var before = Capture(world);
        bool changed;
        // A refused edit may have changed the world before its checks ran; the world goes back to how it was.
        try { changed = WorldMapEditor.Apply(world, operation); }
        catch { _world = Restore(before); throw; }
        // An edit that changes nothing adds no undo step and keeps the redo list.
        if (!changed) return "地图没有变化。";
        Push(_undo, before);
        // A new edit starts a new branch, so the steps that could be redone no longer apply.
        _redo.Clear();
        return "地图已修改。";
    }

    /// <summary>Undo (from the undo list into redo) or redo (the other way): the world becomes the snapshot taken before that edit.</summary>
    string MapEditHistory(List<byte[]> from, List<byte[]> to, string empty)
    {
        var world = RequireWorld();
        if (from.Count == 0) throw new BridgeCommandException(empty);
        // Example: with undo [A, B] and current world C, undo pushes C onto redo, restores B and
        // leaves undo as [A]; a redo then pushes B back and restores C.
        Push(to, Capture(world));
        _world = Restore(from[^1]);
        from.RemoveAt(from.Count - 1);
        // from is compared by reference to tell an undo from a redo.
        return from == _undo ? "已撤销地图编辑。" : "已重做地图编辑。";
    }

    static void Push(List<byte[]> list, byte[] snapshot)
    {
        list.Add(snapshot);
        // The oldest snapshot goes once a list passes UndoLimit, so a 21st entry drops index 0;
        // the redo list is capped the same way.
        if (list.Count > UndoLimit) list.RemoveAt(0);
    }
}
