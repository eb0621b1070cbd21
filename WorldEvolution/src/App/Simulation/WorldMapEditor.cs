/*
 * Applies one map-editing operation to a WorldState and keeps the dependent layers consistent
 * afterwards. Apply validates and normalises the request, then dispatches on the action string to
 * a handler for terrain, ecology, provinces, ownership, sects, districts, rivers, labels or
 * images; each handler returns whether anything actually changed. Handlers that move land or
 * ownership funnel into RepairGeographyReferences, which rebuilds province membership from the
 * per-cell owner array and remaps province, country and cell references held elsewhere. Terrain
 * and river edits also replay the authored overlays (ecology overrides and authored rivers) after
 * GeographyEngine recomputes derived terrain. ValidateAuthoredLayers checks the stored authored
 * layers independently of any edit.
 */
using System.Buffers.Binary;
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

/// <summary>
/// Applies explicit cartography without making any archive geographically authoritative.
/// Imported heights are normalised to integers 0–49 ocean and 50–100 land, preserving the
/// native pipeline’s sea-level invariant.
/// </summary>
public static class WorldMapEditor
{
    /// <summary>
    /// Returns false when the operation left the world unchanged; in that case the revision counter
    /// stays put and no validation runs. Exceptions thrown after a handler has started mutating the
    /// world propagate with those mutations in place.
    /// </summary>
    public static bool Apply(WorldState world, MapEditOperation operation)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(operation);
        // Cells (owner per cell, negative for water) and ProvinceIds must be parallel arrays
        // covering the whole width×height grid; checked multiplication turns an overflowing size
        // into an exception instead of a wrapped product.
        if (world.Cells.Length != checked(world.Width * world.Height) || world.ProvinceIds.Length != world.Cells.Length)
            throw new InvalidDataException("地图地块数据不完整。");
        // Null collections and strings are replaced with empty values on the operation object
        // itself, so the handlers can read Length or call Trim on them without null checks.
        operation.Cells ??= [];
        operation.Heights ??= [];
        operation.Name ??= "";
        operation.Color ??= "";
        operation.ImageData ??= "";
        operation.OutlineColor ??= "";
        operation.FontName ??= "";
        // The brush may list at most as many cells as the map has, and each index must lie inside
        // the grid; the handlers then index world arrays with these values without further range
        // checks.
        if (operation.Cells.Length > world.Cells.Length
            || operation.Cells.Any(cell => cell < 0 || cell >= world.Cells.Length))
            throw new InvalidDataException("笔刷引用了不存在的地块。");
        if (!double.IsFinite(operation.Amount))
            throw new InvalidDataException("编辑数值必须是有限数。");

        string action = (operation.Action ?? "").Trim().ToLowerInvariant();
        // Distinct keeps first occurrences in their original order. Rivers and labels read
        // operation.Cells directly instead, because their control points are ordered and a river
        // may revisit a cell as long as the repeats are not adjacent.
        int[] cells = operation.Cells.Distinct().ToArray();
        bool changed = action switch
        {
            "terrain_raise" or "terrain_lower" or "height_import" or "terrain_set" or "terrain_smooth"
                or "land" or "water" => EditTerrain(world, operation, action, cells),
            "biome" => PaintEcology(world, operation, cells),
            "province_create" => CreateProvince(world, operation, cells),
            "province_paint" => PaintProvince(world, operation, cells),
            "province_center" => RecenterProvince(world, operation, cells),
            "province_rename" => RenameProvince(world, operation),
            "province_properties" or "spirit" or "defense"
                => EditProvinceProperties(world, operation, action, cells),
            "secret" or "treasure" => PlaceCultivationLandmark(world, operation, action, cells),
            "ownership" => PaintOwnership(world, operation, cells),
            "sect_create" => CreateSect(world, operation, cells),
            "sect_move" => MoveSect(world, operation, cells),
            "sect_remove" => RemoveSect(world, operation),
            "sect_rename" => RenameSect(world, operation),
            "district_paint" or "district_create" or "district_rename" or "district_remove"
                => EditDistrict(world, operation, action, cells),
            "river_convert" or "river_erase" or "river_create" or "river_update" or "river_remove"
                => EditRiver(world, operation, action, cells),
            "label_create" or "label_update" or "label_remove" => EditLabel(world, operation, action),
            "image_create" or "image_update" or "image_remove" => EditImage(world, operation, action),
            _ => throw new InvalidDataException("不支持的地图编辑工具。")
        };
        // An edit that changes nothing leaves MapEditRevision as it was, so the revision only
        // moves on real changes.
        if (!changed) return false;
        world.MapEditRevision++;
        // Geography validation runs on the edited world, and cultivation worlds additionally get
        // the cultivation engine's checks.
        GeographyValidation.Validate(world);
        if (world.IsCultivation) CultivationEngine.Validate(world);
        return true;
    }

    /// <summary>
    /// Trims the input, rejects names longer than maximum after trimming, and substitutes fallback
    /// for a blank result. Passing the current name as fallback makes a blank entry mean "keep as
    /// is", which the rename handlers then report as no change.
    /// </summary>
    private static string EditName(string value, string fallback, int maximum = 60)
    {
        string trimmed = value.Trim();
        if (trimmed.Length > maximum) throw new InvalidDataException($"名称不能超过{maximum}字。");
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// Blank input returns fallback; otherwise the value must be exactly '#' followed by six hex
    /// digits of either case, so "#9BA574" passes and "#9ba57" throws. ValidateAuthoredLayers
    /// reuses this purely as a validator and ignores the returned value.
    /// </summary>
    private static string EditColor(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        if (value.Length != 7 || value[0] != '#' || value[1..].Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("颜色须为 #RRGGBB。");
        return value;
    }

    /// <summary>
    /// Throws instead of returning null, so every handler that resolves a province id rejects
    /// unknown ids before mutating anything through it.
    /// </summary>
    private static ProvinceState Province(WorldState world, int id) =>
        world.Provinces.FirstOrDefault(p => p.Id == id) ?? throw new InvalidDataException("请选择一个现有地区。");

    /// <summary>
    /// Unlike Province, this also rejects countries that exist but are no longer alive.
    /// </summary>
    private static CountryState Country(WorldState world, int id) =>
        world.Countries.FirstOrDefault(c => c.Id == id && c.IsAlive) ?? throw new InvalidDataException("请选择一个现有宗门。");

    /// <summary>
    /// Chooses the first land cell in the brush; if the brush hit only water and a ProvinceId is
    /// given, that province's capital cell is used instead. Throws when neither yields a cell.
    /// </summary>
    private static int PickLandCell(WorldState world, MapEditOperation operation, int[] cells)
    {
        int target = cells.FirstOrDefault(c => world.Cells[c] >= 0, -1);
        if (target < 0 && operation.ProvinceId > 0) target = Province(world, operation.ProvinceId).CapitalCell;
        if (target < 0) throw new InvalidDataException("请在陆地上选择位置。");
        return target;
    }

    /// <summary>
    /// Collects provinces under the land cells of the brush plus the explicitly chosen ProvinceId,
    /// which must exist. Ids of zero or below are dropped, so cells whose province was cleared add
    /// nothing to the selection.
    /// </summary>
    private static int[] SelectedProvinces(WorldState world, MapEditOperation operation, int[] cells) =>
        cells.Where(c => world.Cells[c] >= 0).Select(c => world.ProvinceIds[c])
            .Concat(operation.ProvinceId > 0 ? [Province(world, operation.ProvinceId).Id] : [])
            .Where(id => id > 0).Distinct().ToArray();

    /// <summary>
    /// Only land cells are claimed, and the first remaining brush cell becomes the capital of the
    /// new province. Provinces that lose all their cells are deleted by the repair pass, and a
    /// brush that is not contiguous keeps all its cells under the new id as separate patches.
    /// </summary>
    private static bool CreateProvince(WorldState world, MapEditOperation operation, int[] cells)
    {
        cells = cells.Where(c => world.Cells[c] >= 0).ToArray();
        if (cells.Length == 0) return false;
        string name = EditName(operation.Name, "新地区", 60);
        // Without an explicit country the new province belongs to whoever owned the first brush
        // cell, and each brushed cell is then given that owner so the province does not span two
        // owners.
        int owner = operation.CountryId > 0 ? Country(world, operation.CountryId).Id : world.Cells[cells[0]];
        ProvinceState province = AddProvince(world, cells[0], owner, name);
        foreach (int cell in cells)
        {
            world.ProvinceIds[cell] = province.Id;
            world.Cells[cell] = owner;
        }
        // The repair pass drops provinces emptied by this brush, moves their references to
        // survivors and refreshes capitals, cities and countries.
        RepairGeographyReferences(world);
        return true;
    }

    /// <summary>
    /// Creates a province with its own city, both anchored at cell, and advances both id counters.
    /// Cultivation worlds get an unpopulated city without a settlement; other worlds start at 1,000
    /// province and 100 city population.
    /// </summary>
    private static ProvinceState AddProvince(WorldState world, int cell, int owner, string? name = null)
    {
        // Ids come from the larger of the stored counter and max existing id + 1, so a stale
        // counter cannot reuse an id. Example: NextProvinceId 10 with provinces up to id 12 yields
        // id 13 and leaves the counter at 14. Checked addition throws at int.MaxValue instead of
        // wrapping.
        int id = Math.Max(world.NextProvinceId, world.Provinces.Select(p => p.Id).DefaultIfEmpty().Max() + 1);
        int nextCity = Math.Max(world.NextCityId, world.Cities.Select(c => c.Id).DefaultIfEmpty().Max() + 1);
        world.NextProvinceId = checked(id + 1);
        world.NextCityId = checked(nextCity + 1);
        var province = new ProvinceState
        {
            Id = id,
            Name = name ?? $"新地区{id}",
            CountryId = owner,
            CoreCountryId = owner,
            CapitalCell = cell,
            CityId = nextCity,
            Resource = world.IsCultivation ? "灵脉" : "粮食",
            Population = world.IsCultivation ? 0 : 1_000
        };
        world.Provinces.Add(province);
        world.Cities.Add(new CityState
        {
            Id = nextCity,
            Name = province.Name,
            ProvinceId = id,
            CellIndex = cell,
            HasSettlement = !world.IsCultivation,
            Population = world.IsCultivation ? 0 : 100
        });
        return province;
    }

    private static bool PaintProvince(WorldState world, MapEditOperation operation, int[] cells)
    {
        ProvinceState province = Province(world, operation.ProvinceId);
        // Water cells and cells already in the province are skipped, so false means nothing new
        // was painted; painted cells also take the province's owner so the repair pass keeps them.
        cells = cells.Where(c => world.Cells[c] >= 0 && world.ProvinceIds[c] != province.Id).ToArray();
        if (cells.Length == 0) return false;
        foreach (int cell in cells)
        {
            world.ProvinceIds[cell] = province.Id;
            world.Cells[cell] = province.CountryId;
        }
        RepairGeographyReferences(world);
        return true;
    }

    /// <summary>
    /// The new centre must be a land cell inside this province; capital cell and city move
    /// together.
    /// </summary>
    private static bool RecenterProvince(WorldState world, MapEditOperation operation, int[] cells)
    {
        ProvinceState province = Province(world, operation.ProvinceId);
        int cell = PickLandCell(world, operation, cells);
        if (world.ProvinceIds[cell] != province.Id) throw new InvalidDataException("地区中心须位于该地区内。");
        CityState city = world.Cities.First(c => c.Id == province.CityId);
        if (province.CapitalCell == cell && city.CellIndex == cell) return false;
        province.CapitalCell = cell;
        city.CellIndex = cell;
        // A city counts as a port when any neighbouring cell is water.
        city.IsPort = GeographyEngine.Neighbors(world, cell).Any(c => world.Cells[c] < 0);
        return true;
    }

    /// <summary>
    /// Province and city are renamed together so they keep the same name; a blank name keeps the
    /// current one and reports no change.
    /// </summary>
    private static bool RenameProvince(WorldState world, MapEditOperation operation)
    {
        ProvinceState province = Province(world, operation.ProvinceId);
        string name = EditName(operation.Name, province.Name);
        if (province.Name == name) return false;
        province.Name = name;
        world.Cities.First(c => c.Id == province.CityId).Name = name;
        return true;
    }

    /// <summary>
    /// Edits spirit, defense, population and lock flags on each selected province. All ranges are
    /// checked before any province is touched, so a rejected request changes nothing. The action
    /// decides whether Amount sets spirit or defense; the optional fields apply whatever the action
    /// is.
    /// </summary>
    private static bool EditProvinceProperties(WorldState world, MapEditOperation operation, string action, int[] cells)
    {
        int[] ids = SelectedProvinces(world, operation, cells);
        if (ids.Length == 0) return false;
        if (action == "spirit" && (operation.Amount < 0 || operation.Amount > 100)
            || action == "defense" && (operation.Amount < 0 || operation.Amount > 1_000_000))
            throw new InvalidDataException("灵气须在0至100之间，防御须在0至1000000之间。");
        if ((operation.Population is < 0 or > 1_000_000_000_000L)
            || (operation.MaximumPopulation is < 0 or > 1_000_000_000_000L))
            throw new InvalidDataException("人口数值超出范围。");
        if (operation.DefenseCapacity is not null
            && (!double.IsFinite(operation.DefenseCapacity.Value)
                || operation.DefenseCapacity.Value is < 0 or > 1_000_000))
            throw new InvalidDataException("防御须在0至1000000之间。");

        bool changed = false;
        foreach (int id in ids)
        {
            // The tuple snapshots every editable field; comparing it with the same fields after
            // the writes tells whether this province really changed, even when inputs rewrite
            // equal values.
            ProvinceState province = Province(world, id);
            (double spirit, double defense, double garrison, bool defenseLocked,
                long population, long maximumPopulation, bool populationLocked, bool spiritLocked) before = (
                    province.SpiritEnergy, province.DefenseCapacity, province.GarrisonStrength,
                    province.DefenseLocked, province.Population, province.MaximumPopulation,
                    province.PopulationLocked, province.SpiritLocked);
            if (action == "spirit") province.SpiritEnergy = operation.Amount;
            if (action == "defense")
            {
                province.DefenseCapacity = operation.Amount;
                province.GarrisonStrength = operation.Amount;
                province.DefenseLocked = true;
            }
            // An explicit DefenseCapacity is applied after the "defense" Amount, so it wins when
            // both are sent; it sets garrison strength too but leaves DefenseLocked to its own
            // flag.
            if (operation.DefenseCapacity is not null)
            {
                province.DefenseCapacity = operation.DefenseCapacity.Value;
                province.GarrisonStrength = operation.DefenseCapacity.Value;
            }
            if (operation.Population is not null) province.Population = operation.Population.Value;
            if (operation.MaximumPopulation is not null)
                province.MaximumPopulation = operation.MaximumPopulation.Value;
            if (operation.PopulationLocked is not null)
                province.PopulationLocked = operation.PopulationLocked.Value;
            if (operation.DefenseLocked is not null) province.DefenseLocked = operation.DefenseLocked.Value;
            if (operation.SpiritLocked is not null) province.SpiritLocked = operation.SpiritLocked.Value;
            // A positive maximum caps population; zero means no cap. Example: population 5,000
            // with maximum 3,000 becomes 3,000.
            if (province.MaximumPopulation > 0) province.Population = Math.Min(province.Population, province.MaximumPopulation);
            // The province's city is kept at one sixth of province population with integer
            // division, so 1,000 gives 166.
            world.Cities.First(c => c.Id == province.CityId).Population = province.Population / 6;
            changed |= before != (province.SpiritEnergy, province.DefenseCapacity, province.GarrisonStrength,
                province.DefenseLocked, province.Population, province.MaximumPopulation,
                province.PopulationLocked, province.SpiritLocked);
        }
        // Outside cultivation mode a country's population is the sum of its provinces, so it is
        // recomputed for all countries after any population edit.
        if (!world.IsCultivation)
            foreach (CountryState country in world.Countries)
                country.Population = world.Provinces.Where(p => p.CountryId == country.Id)
                    .Sum(p => p.Population);
        return changed;
    }

    /// <summary>
    /// Gives each selected province and all of its cells to CountryId. In cultivation worlds id 0
    /// is accepted without lookup and means unowned land; otherwise the country must exist and be
    /// alive.
    /// </summary>
    private static bool PaintOwnership(WorldState world, MapEditOperation operation, int[] cells)
    {
        if (operation.CountryId != 0 || !world.IsCultivation) Country(world, operation.CountryId);
        int[] ids = SelectedProvinces(world, operation, cells);
        // Returns false when nothing is selected or every selected province already has the
        // requested owner.
        if (ids.Length == 0 || ids.All(id => Province(world, id).CountryId == operation.CountryId)) return false;
        foreach (int id in ids) Province(world, id).CountryId = operation.CountryId;
        var selected = ids.ToHashSet();
        // Cells are rewritten by province membership rather than by brush, so a single brushed
        // cell transfers its whole province.
        for (int cell = 0; cell < world.Cells.Length; cell++)
            if (selected.Contains(world.ProvinceIds[cell])) world.Cells[cell] = operation.CountryId;
        RepairGeographyReferences(world);
        return true;
    }

    /// <summary>
    /// Opens a secret realm or drops a treasure on a land cell picked from the brush. Only
    /// cultivation worlds allow this, and a province may hold only one unresolved realm at a time.
    /// </summary>
    private static bool PlaceCultivationLandmark(WorldState world, MapEditOperation operation,
        string action, int[] cells)
    {
        if (!world.IsCultivation) throw new InvalidDataException("秘境与灵宝只能布置在修仙世界。");
        int cell = PickLandCell(world, operation, cells);
        int provinceId = world.ProvinceIds[cell];
        var events = new List<WorldEvent>();
        if (action == "secret")
        {
            string name = EditName(operation.Name, $"{Province(world, provinceId).Name}秘境");
            if (world.SecretRealms.Any(r => !r.Resolved && r.ProvinceId == provinceId))
                throw new InvalidDataException("该地区已有开放秘境。");
            // The edited name is written onto the realm after the engine has created it.
            SecretRealmState realm = CultivationEngine.OpenSecretRealm(world, provinceId, events);
            realm.Name = name;
        }
        else
        {
            string name = EditName(operation.Name, "无名灵宝");
            SpiritualTreasureState treasure = CultivationEngine.DescendTreasure(
                world, provinceId, name, operation.Origin ?? "", operation.Description ?? "", events);
            // The treasure is pinned to the picked cell, not just its province.
            treasure.CellIndex = cell;
        }
        // Events produced by the engine are gathered in a local list and appended to the world log
        // in one step.
        world.Events.AddRange(events);
        return true;
    }

    /// <summary>
    /// Founds a new country or sect on the province containing the picked cell, taking that whole
    /// province from its previous owner and making the picked cell its capital. An army of strength
    /// 500 is placed at the cell centre; in cultivation worlds it is a realm-1 leader holding the
    /// leading office with a map position.
    /// </summary>
    private static bool CreateSect(WorldState world, MapEditOperation operation, int[] cells)
    {
        int cell = PickLandCell(world, operation, cells);
        string name = EditName(operation.Name, world.IsCultivation ? "新宗门" : "新国家");
        string color = EditColor(operation.Color, "#9ba574");
        // New country id is max existing id + 1, or 1 when none exist; no stored counter is
        // consulted here.
        int id = world.Countries.Select(c => c.Id).DefaultIfEmpty().Max() + 1;
        ProvinceState province = Province(world, world.ProvinceIds[cell]);
        var country = new CountryState
        {
            Id = id, Name = name, Color = color, CapitalCityId = province.CityId,
            FoundedAtMonth = world.ElapsedMonths, FoundingReason = "地图编辑创建",
            SectDisposition = world.IsCultivation ? SectDisposition.Balanced : null,
            SectPath = world.IsCultivation ? SectPath.Immortal : null,
            Culture = world.IsCultivation ? SectDispositionCatalog.Name(SectDisposition.Balanced) : "自定",
            Religion = world.IsCultivation ? SectPathCatalog.Name(SectPath.Immortal) : "修仙",
            Economy = 50, Stability = 65, Military = 30, Technology = 40, Treasury = 1_000
        };
        // Relations start at 0 in both directions with every existing country, including dead
        // ones.
        foreach (CountryState other in world.Countries)
        {
            country.Relations[other.Id] = 0;
            other.Relations[id] = 0;
        }
        world.Countries.Add(country);
        if (world.IsCultivation) CultivationEngine.InitializeSectTechniques(world, country);
        province.CountryId = id;
        province.CoreCountryId = id;
        for (int i = 0; i < world.Cells.Length; i++)
            if (world.ProvinceIds[i] == province.Id) world.Cells[i] = id;
        province.CapitalCell = cell;
        CityState capital = world.Cities.First(c => c.Id == province.CityId);
        capital.CellIndex = cell;
        capital.HasSettlement = true;
        // Cultivation worlds draw the person's id from NextCultivatorId, post-incremented so the
        // counter moves past it; other worlds use max army id + 1.
        var army = new FieldArmyState
        {
            Id = world.IsCultivation ? world.NextCultivatorId++
                 : world.Armies.Select(a => a.Id).DefaultIfEmpty().Max() + 1,
            Name = name + (world.IsCultivation ? "掌门" : "卫军"), CountryId = id,
            Realm = world.IsCultivation ? 1 : 0,
            CurrentProvinceId = province.Id, HomeProvinceId = province.Id,
            Office = world.IsCultivation ? "掌门" : "", OfficeProvinceId = province.Id,
            HasMapPosition = world.IsCultivation,
            MapX = GeographyEngine.CellCenterX(world, cell), MapY = GeographyEngine.CellCenterY(world, cell),
            Strength = 500
        };
        if (world.IsCultivation) CultivationEngine.UpdatePower(army);
        world.Armies.Add(army);
        // The repair pass marks the former owner dead if this was its last province and reselects
        // its capital if that capital was here.
        RepairGeographyReferences(world);
        return true;
    }

    /// <summary>
    /// Moves the capital to a cell in a province this country already owns; capital city,
    /// settlement flag and province centre all move to that cell. Ownership does not change, so no
    /// repair pass follows.
    /// </summary>
    private static bool MoveSect(WorldState world, MapEditOperation operation, int[] cells)
    {
        CountryState country = Country(world, operation.CountryId);
        int cell = PickLandCell(world, operation, cells);
        ProvinceState province = Province(world, world.ProvinceIds[cell]);
        if (province.CountryId != country.Id)
            throw new InvalidDataException("山门须迁往本宗拥有的地区，先调整领地归属。");
        CityState capital = world.Cities.First(c => c.Id == province.CityId);
        if (country.CapitalCityId == capital.Id && capital.CellIndex == cell) return false;
        country.CapitalCityId = capital.Id;
        capital.HasSettlement = true;
        capital.CellIndex = cell;
        province.CapitalCell = cell;
        return true;
    }

    /// <summary>
    /// Cultivation only: all of the sect's provinces and cells become unowned (0) and the sect is
    /// marked dead, then the repair pass updates references to it.
    /// </summary>
    private static bool RemoveSect(WorldState world, MapEditOperation operation)
    {
        CountryState country = Country(world, operation.CountryId);
        if (!world.IsCultivation) throw new InvalidDataException("国家模式请用领地工具转移国家领土。");
        foreach (ProvinceState province in world.Provinces.Where(p => p.CountryId == country.Id))
            province.CountryId = 0;
        for (int i = 0; i < world.Cells.Length; i++)
            if (world.Cells[i] == country.Id) world.Cells[i] = 0;
        country.IsAlive = false;
        RepairGeographyReferences(world);
        return true;
    }

    private static bool RenameSect(WorldState world, MapEditOperation operation)
    {
        CountryState country = Country(world, operation.CountryId);
        string name = EditName(operation.Name, country.Name);
        string color = EditColor(operation.Color, country.Color);
        if (country.Name == name && country.Color == color) return false;
        country.Name = name;
        country.Color = color;
        return true;
    }

    /// <summary>
    /// Province.DistrictId is the authority for membership; SyncDistrictMembership rebuilds each
    /// district's ProvinceIds from it after painting.
    /// </summary>
    private static bool EditDistrict(WorldState world, MapEditOperation operation, string action, int[] cells)
    {
        MapDistrictState? district = world.MapDistricts.FirstOrDefault(item => item.Id == operation.DistrictId);
        // Creation is capped at 500 districts and then falls through to the paint step below, so
        // the brush selection joins the new district and the edit always counts as a change.
        if (action == "district_create")
        {
            if (world.MapDistricts.Count >= 500)
                throw new InvalidDataException("区划最多500个。");
            district = new MapDistrictState
            {
                Id = world.MapDistricts.Select(d => d.Id).DefaultIfEmpty().Max() + 1,
                Name = EditName(operation.Name, "新区划"),
                Color = EditColor(operation.Color, "#849b78")
            };
            world.MapDistricts.Add(district);
        }
        else if (action == "district_paint" && operation.DistrictId == 0)
        {
            // Painting with DistrictId 0 clears the district from the selected provinces instead
            // of requiring an existing district.
            int[] selected = SelectedProvinces(world, operation, cells);
            bool changed = selected.Any(id => Province(world, id).DistrictId != 0);
            foreach (int id in selected) Province(world, id).DistrictId = 0;
            SyncDistrictMembership(world);
            return changed;
        }
        else if (district is null) throw new InvalidDataException("请选择一个现有区划。");
        // Removing a district only clears provinces that pointed at it; other districts' lists are
        // unaffected, so no resync is needed.
        if (action == "district_remove")
        {
            world.MapDistricts.Remove(district);
            foreach (ProvinceState province in world.Provinces.Where(p => p.DistrictId == district.Id))
                province.DistrictId = 0;
            return true;
        }
        if (action == "district_rename")
        {
            string name = EditName(operation.Name, district.Name), color = EditColor(operation.Color, district.Color);
            if (name == district.Name && color == district.Color) return false;
            district.Name = name;
            district.Color = color;
            return true;
        }
        int[] ids = SelectedProvinces(world, operation, cells);
        bool memberChanged = action == "district_create" || ids.Any(id => Province(world, id).DistrictId != district.Id);
        foreach (int id in ids) Province(world, id).DistrictId = district.Id;
        SyncDistrictMembership(world);
        return memberChanged;
    }

    /// <summary>
    /// Rebuilds each district's province list from the provinces' DistrictId, sorted ascending;
    /// ValidateAuthoredLayers requires both sides to agree.
    /// </summary>
    private static void SyncDistrictMembership(WorldState world)
    {
        foreach (MapDistrictState district in world.MapDistricts)
            district.ProvinceIds = world.Provinces.Where(p => p.DistrictId == district.Id)
                .Select(p => p.Id).Order().ToList();
    }

    /// <summary>
    /// Shared check for labels and images: X and Y are normalised map coordinates in [0, 1], and
    /// rotation only has to be finite.
    /// </summary>
    private static void ValidatePosition(MapEditOperation operation)
    {
        if (!double.IsFinite(operation.X) || !double.IsFinite(operation.Y)
            || operation.X is < 0 or > 1 || operation.Y is < 0 or > 1
            || !double.IsFinite(operation.Rotation)) throw new InvalidDataException("地图位置须在0至1之间，角度须为有限数。");
    }

    /// <summary>
    /// Creates, updates or removes a text label keyed by ObjectId. Removing a missing label returns
    /// false; creation is capped at 200 labels with id max existing + 1.
    /// </summary>
    private static bool EditLabel(WorldState world, MapEditOperation operation, string action)
    {
        MapLabelState? label = world.MapLabels.FirstOrDefault(item => item.Id == operation.ObjectId);
        if (action == "label_remove") { if (label is null) return false; world.MapLabels.Remove(label); return true; }
        ValidatePosition(operation);
        // Label text allows 160 characters and falls back to a default when blank, so a label
        // never gets empty text.
        string text = EditName(operation.Name, "地图标注", 160);
        string color = EditColor(operation.Color, "#e8dfc4"), outline = EditColor(operation.OutlineColor, "#252c30");
        if (!double.IsFinite(operation.FontSize) || operation.FontSize is < 8 or > 160
            || !double.IsFinite(operation.OutlineWidth) || operation.OutlineWidth is < 0 or > 12
            || operation.FontName.Length > 100) throw new InvalidDataException("标注字号或描边超出范围。");
        // An update whose fields all equal the stored label, with the first 64 brush cells as the
        // curve, returns false before anything is written.
        if (action == "label_create")
        {
            if (world.MapLabels.Count >= 200)
                throw new InvalidDataException("地图标注最多200个。");
            label = new MapLabelState { Id = world.MapLabels.Select(l => l.Id).DefaultIfEmpty().Max() + 1 };
            world.MapLabels.Add(label);
        }
        else if (label is null) throw new InvalidDataException("地图标注不存在。");
        else if (label.Text == text && label.Color == color && label.OutlineColor == outline
                 && label.OutlineWidth == operation.OutlineWidth
                 && label.X == operation.X && label.Y == operation.Y && label.FontSize == operation.FontSize
                 && label.FontName == operation.FontName && label.Bold == operation.Bold
                 && label.Italic == operation.Italic && label.Rotation == operation.Rotation
                 && label.CurveCells.SequenceEqual(operation.Cells.Take(64))) return false;
        label.Text = text; label.Color = color; label.OutlineColor = outline;
        label.OutlineWidth = operation.OutlineWidth; label.X = operation.X; label.Y = operation.Y;
        label.FontSize = operation.FontSize; label.FontName = operation.FontName;
        label.Bold = operation.Bold; label.Italic = operation.Italic; label.Rotation = operation.Rotation;
        // Only the first 64 brush cells are kept as the curve path, read in order from
        // operation.Cells rather than the deduplicated array.
        label.CurveCells = operation.Cells.Take(64).ToList();
        return true;
    }

    /// <summary>
    /// Creates, updates or removes an embedded PNG overlay keyed by ObjectId. An update without new
    /// ImageData keeps the stored data URI; the data is validated before the world-wide budget of
    /// 12 MiB of data-URI characters is checked.
    /// </summary>
    private static bool EditImage(WorldState world, MapEditOperation operation, string action)
    {
        MapImageState? image = world.MapImages.FirstOrDefault(item => item.Id == operation.ObjectId);
        if (action == "image_remove") { if (image is null) return false; world.MapImages.Remove(image); return true; }
        ValidatePosition(operation);
        if (!double.IsFinite(operation.Scale) || operation.Scale is < 0.05 or > 10
            || !double.IsFinite(operation.Opacity) || operation.Opacity is < 0 or > 1
            || operation.Layer is < -10 or > 10) throw new InvalidDataException("图片缩放、透明度或图层超出范围。");
        string name = EditName(operation.Name, "地图图片");
        string data = operation.ImageData.Length > 0 ? operation.ImageData : image?.DataUri ?? "";
        ValidateImageData(data);
        // The budget counts the stored total, minus the image being replaced, plus the incoming
        // data. Example: 10 MiB stored, replacing a 2 MiB image with 3 MiB of data gives 11 MiB,
        // which passes.
        if (world.MapImages.Sum(i => i.DataUri.Length) - (action == "image_create" ? 0 : image?.DataUri.Length ?? 0) + data.Length
            > 12 * 1024 * 1024)
            throw new InvalidDataException("地图图片总量最多12MB。");
        if (action == "image_create")
        {
            // At most 20 images; the new id is max existing + 1.
            if (world.MapImages.Count >= 20)
                throw new InvalidDataException("地图图片最多20张。");
            image = new MapImageState { Id = world.MapImages.Select(i => i.Id).DefaultIfEmpty().Max() + 1 };
            world.MapImages.Add(image);
        }
        else if (image is null) throw new InvalidDataException("地图图片不存在。");
        else if (image.Name == name && image.DataUri == data && image.X == operation.X
                 && image.Y == operation.Y && image.Scale == operation.Scale && image.Rotation == operation.Rotation
                 && image.Layer == operation.Layer && image.Opacity == operation.Opacity
                 && image.Visible == operation.Visible) return false;
        image.Name = name; image.DataUri = data; image.X = operation.X; image.Y = operation.Y;
        image.Scale = operation.Scale; image.Rotation = operation.Rotation; image.Layer = operation.Layer;
        image.Opacity = operation.Opacity; image.Visible = operation.Visible;
        return true;
    }

    /// <summary>
    /// Accepts only a PNG data URI: the prefix must match exactly, the URI is at most 4 MiB of
    /// characters, and the base64 payload must decode. Decoding failures become
    /// InvalidDataException so callers see one exception type.
    /// </summary>
    private static void ValidateImageData(string data)
    {
        if (!data.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
            || data.Length > 4 * 1024 * 1024) throw new InvalidDataException("地图图片须为不超过3MB的PNG。");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data["data:image/png;base64,".Length..]); }
        catch (FormatException) { throw new InvalidDataException("地图图片内容损坏。"); }
        // The first eight bytes must equal the PNG file signature, and at least 24 bytes are
        // needed to reach the header fields read below.
        byte[] magic = [137, 80, 78, 71, 13, 10, 26, 10];
        if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(magic))
            throw new InvalidDataException("地图图片不是有效PNG。");
        // PNG stores the header chunk's width and height as big-endian 32-bit integers at byte
        // offsets 16 and 20.
        int width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4));
        int height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4));
        // Each side must be 1–4096 and the pixel count at most 16,000,000, so 4096×4096 passes
        // both side checks but its 16,777,216 pixels are rejected. The long product cannot
        // overflow for large declared sizes.
        if (width is < 1 or > 4096 || height is < 1 or > 4096 || (long)width * height > 16_000_000)
            throw new InvalidDataException("地图图片尺寸最多4096，且总像素不超过1600万。");
    }

    /// <summary>
    /// Computes a target elevation for each brushed cell, rejects edits that would leave no land,
    /// then applies them, turning cells that cross sea level into water or newly owned land.
    /// Derived terrain, ecology overrides, authored rivers and geography references are then
    /// rebuilt in that order.
    /// </summary>
    private static bool EditTerrain(WorldState world, MapEditOperation operation, string action, int[] cells)
    {
        if (action == "height_import")
        {
            if (operation.Heights.Length != world.Cells.Length
                || operation.Heights.Any(height => height is < 0 or > 100))
                throw new InvalidDataException("高度图须覆盖全部地块，灰度值须在0至100之间。");
            // Import replaces every cell from a full heightmap; Amount is the grey value taken as
            // the coast, values below it scale into 0–49 and values at or above it into 50–100.
            // With threshold 40: grey 10 gives 12.25, rounded to 12; grey 40 gives 50; grey 70
            // gives 50 + 30/60·50 = 75.
            if (operation.Amount is < 1 or > 99) throw new InvalidDataException("海洋阈值须在1至99之间。");
            cells = Enumerable.Range(0, world.Cells.Length).ToArray();
        }
        // An empty brush changes nothing; the country check only applies when a specific owner for
        // new land is requested.
        if (cells.Length == 0) return false;
        if (operation.CountryId > 0) Country(world, operation.CountryId);
        if (action == "terrain_set" && (operation.Amount is < 0 or > 100))
            throw new InvalidDataException("高程须在0至100之间。");

        // Each new value is computed from this snapshot, so smoothing reads neighbours' pre-edit
        // heights whatever order the cells are processed in.
        int[] original = (int[])world.Elevation.Clone();
        Dictionary<int, int> changes = new(cells.Length);
        foreach (int cell in cells)
        {
            // Raise and lower move by |Amount|, or 5 when Amount is 0. Smoothing blends toward the
            // mean of the cell and its neighbours: factor 1 when Amount is 0, values above 1 read
            // as percent, so 50 gives 0.5 and a cell at 40 with mean 60 becomes 50. "land" lifts
            // to at least Amount clamped to 51–100 (55 by default) and never lowers; "water" caps
            // at 49.
            double step = operation.Amount == 0 ? 5 : Math.Abs(operation.Amount);
            double value = action switch
            {
                "terrain_raise" => original[cell] + step,
                "terrain_lower" => original[cell] - step,
                "terrain_set" => operation.Amount,
                "terrain_smooth" => original[cell] + (GeographyEngine.Neighbors(world, cell)
                    .Append(cell).Average(c => original[c]) - original[cell])
                    * (operation.Amount == 0 ? 1 : Math.Clamp(operation.Amount > 1 ? operation.Amount / 100 : operation.Amount, 0, 1)),
                "land" => Math.Max(Math.Clamp(operation.Amount > 0 ? operation.Amount : 55, 51, 100), original[cell]),
                "water" => Math.Min(49, original[cell]),
                "height_import" => operation.Heights[cell] < operation.Amount
                    ? operation.Heights[cell] / operation.Amount * 49
                    : 50 + (operation.Heights[cell] - operation.Amount) / (100 - operation.Amount) * 50,
                _ => original[cell]
            };
            // Results are rounded and clamped to 0–100; Math.Round rounds halves to even, so 24.5
            // becomes 24.
            changes[cell] = Math.Clamp((int)Math.Round(value), 0, 100);
        }

        // Projects the land count after the edit: each change adds one if its target is at or
        // above sea level and subtracts one if the cell is land now. Example: a map with 3 land
        // cells, all brushed with "water", projects 0 and throws.
        int projectedLand = world.Cells.Count(owner => owner >= 0);
        foreach (KeyValuePair<int, int> change in changes)
            projectedLand += (change.Value >= GeographyEngine.SeaLevel ? 1 : 0) - (world.Cells[change.Key] >= 0 ? 1 : 0);
        if (projectedLand == 0) throw new InvalidDataException("地图至少须保留一个陆地地块。");
        // Returns false when every target equals the current elevation and no cell crosses sea
        // level.
        if (changes.All(change => world.Elevation[change.Key] == change.Value
            && world.Cells[change.Key] >= 0 == change.Value >= GeographyEngine.SeaLevel)) return false;
        // Nearest land is found before any change, so a cell raised from the sea inherits
        // ownership from the closest land cell as it was before this edit.
        int[] owners = NearestLandCells(world);
        // Ownership is frozen too, so if that nearest land cell is itself flooded in the same
        // edit, the new land still takes its former owner.
        int[] previousCells = (int[])world.Cells.Clone();
        foreach (KeyValuePair<int, int> change in changes)
        {
            int cell = change.Key;
            int elevation = change.Value;
            bool wasLand = world.Cells[cell] >= 0;
            world.Elevation[cell] = elevation;
            if (elevation < GeographyEngine.SeaLevel)
            {
                world.Cells[cell] = -1;
                world.ProvinceIds[cell] = -1;
            }
            else if (!wasLand)
            {
                // Owner order for new land: the requested country, then the nearest land cell's
                // previous owner, then unowned (0) in cultivation worlds or the first living
                // country otherwise.
                int owner = owners[cell];
                world.Cells[cell] = operation.CountryId > 0 ? operation.CountryId
                    : owner >= 0 ? previousCells[owner]
                    : world.IsCultivation ? 0 : world.Countries.First(c => c.IsAlive).Id;
                // The province is left unset for the repair pass, which floods it from a
                // neighbouring province of the same owner or creates a new one.
                world.ProvinceIds[cell] = -1;
            }
        }
        // GeographyEngine recomputes derived terrain first, then ecology overrides and authored
        // rivers are laid over its output, and finally provinces and references are repaired
        // against the new coastline.
        GeographyEngine.RefreshEditedTerrain(world);
        ApplyEcologyOverrides(world);
        ApplyAuthoredRivers(world);
        RepairGeographyReferences(world);
        return true;
    }

    /// <summary>
    /// Multi-source breadth-first search from all land cells: each cell gets the index of a land
    /// cell reachable in the fewest neighbour steps, land cells map to themselves, and cells with
    /// no reachable land stay -1. Ties go to whichever source reached the cell first in queue
    /// order.
    /// </summary>
    private static int[] NearestLandCells(WorldState world)
    {
        int[] nearest = Enumerable.Repeat(-1, world.Cells.Length).ToArray();
        var queue = new Queue<int>();
        for (int cell = 0; cell < nearest.Length; cell++)
            if (world.Cells[cell] >= 0) { nearest[cell] = cell; queue.Enqueue(cell); }
        while (queue.TryDequeue(out int current))
            foreach (int neighbour in GeographyEngine.Neighbors(world, current))
                if (nearest[neighbour] < 0) { nearest[neighbour] = nearest[current]; queue.Enqueue(neighbour); }
        return nearest;
    }

    /// <summary>
    /// Stores a per-cell ecology override (1–13) on the brushed land cells and replays the
    /// overrides onto the biome arrays.
    /// </summary>
    private static bool PaintEcology(WorldState world, MapEditOperation operation, int[] cells)
    {
        if (operation.Biome is < 1 or > 13) throw new InvalidDataException("请选择有效的陆地生态类型。");
        cells = cells.Where(cell => world.Cells[cell] >= 0).ToArray();
        if (cells.Length == 0) return false;
        // The override array is created lazily at full size, with -1 meaning no override; a paint
        // that changes no cell returns false.
        if (world.MapEcoOverrides.Length != world.Cells.Length)
            world.MapEcoOverrides = Enumerable.Repeat(-1, world.Cells.Length).ToArray();
        if (cells.All(cell => world.MapEcoOverrides[cell] == operation.Biome)) return false;
        foreach (int cell in cells) world.MapEcoOverrides[cell] = operation.Biome;
        ApplyEcologyOverrides(world);
        return true;
    }

    /// <summary>
    /// Replays ecology overrides onto the derived biome arrays. Water cells lose any override and
    /// are reset to ocean values; land cells without an override keep what the terrain pipeline
    /// produced.
    /// </summary>
    private static void ApplyEcologyOverrides(WorldState world)
    {
        for (int cell = 0; cell < world.Cells.Length; cell++)
        {
            if (world.Cells[cell] < 0)
            {
                if (world.MapEcoOverrides.Length == world.Cells.Length) world.MapEcoOverrides[cell] = -1;
                world.Landforms[cell] = 0;
                world.EcoBiomes[cell] = 0;
                world.SnowCover[cell] = false;
                world.Biomes[cell] = (int)BiomeKind.Ocean;
                continue;
            }
            int ecology = world.MapEcoOverrides.Length == world.Cells.Length ? world.MapEcoOverrides[cell] : -1;
            if (ecology < 1) continue;
            // Override 13 sets the ice ecology, snow cover and the snow biome. Other values keep
            // mountain and hill landforms on their own biome and only change the ecology;
            // otherwise the ecology kind picks forest, desert, steppe, wetland or plains.
            world.EcoBiomes[cell] = ecology == 13 ? (int)EcologyKind.Ice : ecology;
            world.SnowCover[cell] = ecology == 13;
            world.Biomes[cell] = (int)(ecology == 13 ? BiomeKind.Snow
                : world.Landforms[cell] == (int)LandformKind.Mountain ? BiomeKind.Mountain
                : world.Landforms[cell] == (int)LandformKind.Hills ? BiomeKind.Hills
                : (EcologyKind)ecology switch
                {
                    EcologyKind.TemperateForest or EcologyKind.BorealForest or EcologyKind.TropicalForest
                        or EcologyKind.TropicalSeasonalForest or EcologyKind.SubtropicalForest => BiomeKind.Forest,
                    EcologyKind.Desert or EcologyKind.ColdDesert => BiomeKind.Desert,
                    EcologyKind.Steppe or EcologyKind.Savannah => BiomeKind.Steppe,
                    EcologyKind.Wetland => BiomeKind.Wetland,
                    _ => BiomeKind.Plains
                });
        }
    }

    /// <summary>
    /// Rebuilds province membership from the owner array, then remaps references held elsewhere.
    /// Cells with an invalid province are cleared, surviving provinces flood back into unassigned
    /// land of the same owner, leftover land becomes new provinces, empty provinces and their
    /// cities are dropped, and capitals, countries, wars, battles, people, realms, treasures and
    /// districts are updated to match.
    /// </summary>
    private static void RepairGeographyReferences(WorldState world)
    {
        // Counters are raised to at least max id + 1 before AddProvince may run below.
        world.NextProvinceId = Math.Max(world.NextProvinceId, world.Provinces.Select(p => p.Id).DefaultIfEmpty().Max() + 1);
        world.NextCityId = Math.Max(world.NextCityId, world.Cities.Select(c => c.Id).DefaultIfEmpty().Max() + 1);
        // Capitals are recorded before any province is removed; province_id uses them as the
        // position of a deleted province when choosing its nearest survivor.
        Dictionary<int, int> previous = world.Provinces.ToDictionary(p => p.Id, p => p.CapitalCell);
        var provinces = world.Provinces.ToDictionary(p => p.Id);

        // First honour valid painted landmasses. The queue repairs only partial missing swatches,
        // deliberately leaving a disconnected cut as an explicit enclave rather than adopting the
        // nearest unrelated land around a deleted province.
        for (int cell = 0; cell < world.Cells.Length; cell++)
            if (world.Cells[cell] < 0) world.ProvinceIds[cell] = -1;
            else if (!provinces.TryGetValue(world.ProvinceIds[cell], out ProvinceState province)
                     || province.CountryId != world.Cells[cell]) world.ProvinceIds[cell] = -1;
        // Each cell that still holds a valid province seeds the flood.
        var queue = new Queue<int>();
        for (int cell = 0; cell < world.Cells.Length; cell++) if (world.ProvinceIds[cell] > 0) queue.Enqueue(cell);
        // The flood only crosses between neighbouring land cells with the same owner, so a
        // province never grows across a border or over water.
        void spread()
        {
            while (queue.TryDequeue(out int current))
                foreach (int neighbour in GeographyEngine.Neighbors(world, current))
                    if (world.Cells[neighbour] >= 0 && world.ProvinceIds[neighbour] < 0
                        && world.Cells[neighbour] == world.Cells[current])
                    { world.ProvinceIds[neighbour] = world.ProvinceIds[current]; queue.Enqueue(neighbour); }
        }
        spread();
        // Each land cell still unassigned after the flood starts a new province owned by that
        // cell's owner, which at once floods its connected same-owner region, so later cells of
        // that region create no further province.
        for (int cell = 0; cell < world.Cells.Length; cell++)
            if (world.Cells[cell] >= 0 && world.ProvinceIds[cell] <= 0)
            {
                ProvinceState province = AddProvince(world, cell, world.Cells[cell]);
                world.ProvinceIds[cell] = province.Id;
                queue.Enqueue(cell);
                spread();
            }

        // Every land cell now has a positive province id; provinces missing from this grouping own
        // no cells and are deleted.
        Dictionary<int, int[]> membership = Enumerable.Range(0, world.Cells.Length)
            .Where(cell => world.Cells[cell] >= 0).GroupBy(cell => world.ProvinceIds[cell])
            .ToDictionary(group => group.Key, group => group.ToArray());
        world.Provinces.RemoveAll(p => !membership.ContainsKey(p.Id));
        var surviving = world.Provinces.ToDictionary(p => p.Id);
        var validCityIds = world.Provinces.Select(p => p.CityId).ToHashSet();
        // Cities survive only if a remaining province still points at them.
        world.Cities.RemoveAll(c => !validCityIds.Contains(c.Id));
        // Maps a possibly deleted province id to a surviving one: kept ids pass through; otherwise
        // the survivor whose capital is closest to the old capital, or to fallback when the id was
        // never known, is chosen.
        int province_id(int id, int fallback = 0)
        {
            if (surviving.ContainsKey(id)) return id;
            int anchor = previous.GetValueOrDefault(id, fallback);
            return world.Provinces.MinBy(p => DistanceSquared(world, anchor, p.CapitalCell))!.Id;
        }

        // A capital outside its province moves to the nearest member cell, and a city outside it
        // moves to the capital; city ownership and port status are refreshed.
        foreach (ProvinceState province in world.Provinces)
        {
            int[] cells = membership[province.Id];
            if (!cells.Contains(province.CapitalCell)) province.CapitalCell = NearestCell(world, province.CapitalCell, cells);
            CityState city = world.Cities.First(c => c.Id == province.CityId);
            if (!cells.Contains(city.CellIndex)) city.CellIndex = province.CapitalCell;
            city.ProvinceId = province.Id;
            city.IsPort = GeographyEngine.Neighbors(world, city.CellIndex).Any(c => world.Cells[c] < 0);
        }
        SimulationEngine.RecalculateTerritories(world);
        // A country without provinces is marked dead with no capital. One with provinces is marked
        // alive and keeps its capital city if it still owns it, otherwise takes the most populous
        // owned province, lowest id on ties.
        foreach (CountryState country in world.Countries)
        {
            ProvinceState[] owned = world.Provinces.Where(p => p.CountryId == country.Id).ToArray();
            if (owned.Length == 0) { country.IsAlive = false; country.CapitalCityId = 0; }
            else
            {
                country.IsAlive = true;
                if (!owned.Any(p => p.CityId == country.CapitalCityId))
                    country.CapitalCityId = owned.OrderByDescending(p => p.Population).ThenBy(p => p.Id).First().CityId;
                world.Cities.First(c => c.Id == country.CapitalCityId).HasSettlement = true;
            }
            // Outside cultivation, population is resummed from the owned provinces.
            if (!world.IsCultivation) country.Population = owned.Sum(p => p.Population);
        }
        // Wars and alliances with dead countries are removed, and a dead country clears all of its
        // own entries.
        var living = world.Countries.Where(c => c.IsAlive).Select(c => c.Id).ToHashSet();
        foreach (CountryState country in world.Countries)
        {
            country.AtWarWith.RemoveWhere(id => !living.Contains(id) || !country.IsAlive);
            country.AlliedWith.RemoveWhere(id => !living.Contains(id) || !country.IsAlive);
        }
        // Wars with a dead side are dropped; remaining ones get their goal remapped and conquered
        // lists filtered to surviving provinces.
        world.Wars.RemoveAll(w => !living.Contains(w.AttackerId) || !living.Contains(w.DefenderId));
        foreach (WarCampaignState war in world.Wars)
        {
            war.GoalProvinceId = province_id(war.GoalProvinceId);
            war.ConqueredProvinceIds = war.ConqueredProvinceIds.Where(surviving.ContainsKey).ToList();
        }
        // Battles move to surviving provinces; active battles with a dead side are closed at the
        // current month and day.
        foreach (CultivationBattleState battle in world.CultivationBattles)
        {
            battle.ProvinceId = province_id(battle.ProvinceId);
            if (battle.IsActive && (!living.Contains(battle.AttackerId) || !living.Contains(battle.DefenderId)))
            { battle.IsActive = false; battle.Outcome = "地图调整终止征伐"; battle.EndedAtMonth = world.ElapsedMonths; battle.EndedAtDay = world.Day; }
        }
        // Nearest land is recomputed on the repaired map and used to pull stranded people and
        // treasures back onto land.
        int[] nearest = NearestLandCells(world);
        GeographyEngine.InvalidateGeometry(world);
        // A person's current province is taken from their map position when they have one,
        // otherwise remapped from the stored id.
        foreach (FieldArmyState person in world.Armies)
        {
            int province = province_id(person.CurrentProvinceId, 0);
            bool stranded = false;
            if (person.HasMapPosition)
            {
                int cell = GeographyEngine.CellAt(world, person.MapX, person.MapY);
                // A position off the grid or over water moves to the centre of the nearest land
                // cell, or to the province capital when the cell index is out of range; such
                // people are flagged stranded so their journey is cancelled below.
                if (cell < 0 || cell >= world.Cells.Length || world.Cells[cell] < 0)
                {
                    int repaired = cell >= 0 && cell < nearest.Length ? nearest[cell] : Province(world, province).CapitalCell;
                    person.MapX = GeographyEngine.CellCenterX(world, repaired);
                    person.MapY = GeographyEngine.CellCenterY(world, repaired);
                    province = world.ProvinceIds[repaired];
                    stranded = true;
                }
                else province = world.ProvinceIds[cell];
            }
            person.CurrentProvinceId = province;
            // People of a dead country become unaffiliated in cultivation worlds, or take the
            // owner of their province otherwise, and lose their office.
            if (person.CountryId > 0 && !living.Contains(person.CountryId))
            { person.CountryId = world.IsCultivation ? 0 : Province(world, province).CountryId; person.Office = ""; person.OfficeProvinceId = 0; }
            // Outside cultivation a person must stand in their own country's territory: they jump
            // to its first province, or adopt the local owner if their country owns none.
            if (!world.IsCultivation && Province(world, province).CountryId != person.CountryId)
            {
                ProvinceState? replacement = world.Provinces.FirstOrDefault(p => p.CountryId == person.CountryId);
                if (replacement is not null) person.CurrentProvinceId = replacement.Id;
                else person.CountryId = Province(world, province).CountryId;
            }
            // An unknown home id falls back to the survivor nearest the current province's
            // capital.
            person.HomeProvinceId = province_id(person.HomeProvinceId, Province(world, person.CurrentProvinceId).CapitalCell);
            if (person.PreviousProvinceId > 0) person.PreviousProvinceId = province_id(person.PreviousProvinceId);
            if (person.OfficeProvinceId > 0) person.OfficeProvinceId = province_id(person.OfficeProvinceId);
            person.TargetProvinceId = person.TargetProvinceId is { } t ? province_id(t) : null;
            person.PlayerDestinationProvinceId = person.PlayerDestinationProvinceId is { } d ? province_id(d) : null;
            person.JourneyProvinceId = person.JourneyProvinceId is { } j ? province_id(j) : null;
            person.RetreatProvinceId = person.RetreatProvinceId is { } rv ? province_id(rv) : null;
            if (person.AttackCountryId is { } attackId && !living.Contains(attackId)) person.AttackCountryId = null;
            // A journey is cancelled when the person was relocated, the destination province is
            // gone, or any route cell is now water or out of range; the route state is reset.
            if (person.TravelToProvinceId is { } oldTarget && (stranded || !surviving.ContainsKey(oldTarget)
                || person.TravelRoute.Any(c => c < 0 || c >= world.Cells.Length || world.Cells[c] < 0)))
            {
                person.TravelToProvinceId = null;
                person.TravelRoute.Clear();
                person.TravelRouteIndex = 0;
                person.TravelRoutePhase = 0;
                person.Activity = "地图改变，行程中止";
            }
            // Daily travel history keeps only cells that are still land.
            person.DailyTravelCells.RemoveAll(cell => cell < 0 || cell >= world.Cells.Length || world.Cells[cell] < 0);
        }
        foreach (SecretRealmState realm in world.SecretRealms) realm.ProvinceId = province_id(realm.ProvinceId);
        // Treasures on water or off the grid move to the nearest land cell, or the first
        // province's capital, and take that cell's province.
        foreach (SpiritualTreasureState item in world.SpiritualTreasures)
        {
            if (item.CellIndex < 0 || item.CellIndex >= world.Cells.Length || world.Cells[item.CellIndex] < 0)
                item.CellIndex = item.CellIndex >= 0 && item.CellIndex < nearest.Length ? nearest[item.CellIndex] : world.Provinces[0].CapitalCell;
            item.ProvinceId = world.ProvinceIds[item.CellIndex];
        }
        // Resyncing drops deleted provinces from district lists; cultivation worlds then rerun the
        // engine's recalculation.
        SyncDistrictMembership(world);
        if (world.IsCultivation) CultivationEngine.Recalculate(world);
    }

    /// <summary>
    /// Squared centre distance between two cells, enough for comparisons.
    /// </summary>
    private static double DistanceSquared(WorldState world, int a, int b)
    {
        // Indices are clamped into the grid so an anchor such as -1 still yields a distance.
        a = Math.Clamp(a, 0, world.Cells.Length - 1);
        b = Math.Clamp(b, 0, world.Cells.Length - 1);
        double dx = GeographyEngine.CellCenterX(world, a) - GeographyEngine.CellCenterX(world, b);
        double dy = GeographyEngine.CellCenterY(world, a) - GeographyEngine.CellCenterY(world, b);
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Returns the candidate closest to origin; MinBy keeps the first of equal minimums.
    /// </summary>
    private static int NearestCell(WorldState world, int origin, IEnumerable<int> candidates) =>
        candidates.MinBy(cell => DistanceSquared(world, origin, cell));

    /// <summary>
    /// Natural rivers are hidden by listing their cells in MapRiverErasedCells; authored rivers are
    /// routed between control cells and may record the natural cells they replace as
    /// NativeSourceCells.
    /// </summary>
    private static bool EditRiver(WorldState world, MapEditOperation operation, string action, int[] cells)
    {
        // Brush erase, and remove without an id, hide natural river land cells under the brush and
        // delete each authored river whose channel or control cells were hit, also hiding the
        // natural cells those rivers had replaced.
        if (action == "river_erase" || (action == "river_remove" && operation.ObjectId <= 0))
        {
            HashSet<int> hits = cells.ToHashSet();
            MapRiverState[] affected = world.MapRivers.Where(r => r.ChannelCells.Any(hits.Contains)
                || r.ControlCells.Any(hits.Contains)).ToArray();
            int[] erased = cells.Where(cell => world.Cells[cell] >= 0 && world.Rivers[cell]).ToArray();
            if (erased.Length == 0 && affected.Length == 0) return false;
            world.MapRiverErasedCells = world.MapRiverErasedCells.Concat(erased)
                .Concat(affected.SelectMany(r => r.NativeSourceCells)).Distinct().ToList();
            foreach (MapRiverState river in affected) world.MapRivers.Remove(river);
            GeographyEngine.RefreshEditedTerrain(world);
            ApplyEcologyOverrides(world);
            ApplyAuthoredRivers(world);
            return true;
        }
        MapRiverState? existing = world.MapRivers.FirstOrDefault(r => r.Id == operation.ObjectId);
        if (action == "river_remove")
        {
            if (existing is null) return false;
            // Removing by id adds the river's native source cells to the erased list, so the
            // natural river it replaced stays hidden.
            world.MapRiverErasedCells = world.MapRiverErasedCells.Concat(existing.NativeSourceCells).Distinct().ToList();
            world.MapRivers.Remove(existing);
            GeographyEngine.RefreshEditedTerrain(world);
            ApplyEcologyOverrides(world);
            ApplyAuthoredRivers(world);
            return true;
        }

        // Create, convert and update need 2–128 ordered control cells without adjacent duplicates
        // and a width of 0–10, where 0 stands for width 1.
        if (operation.Cells.Length is < 2 or > 128)
            throw new InvalidDataException("河流须有2至128个控制点。");
        if (operation.Cells.Zip(operation.Cells.Skip(1)).Any(pair => pair.First == pair.Second))
            throw new InvalidDataException("河流相邻控制点不能重合。");
        if (operation.Amount is < 0 or > 10) throw new InvalidDataException("河流宽度须在0至10之间。");
        string name = EditName(operation.Name, existing?.Name ?? "新河流");
        // New authored rivers are capped at 100 and get id max existing + 1.
        if (action is "river_create" or "river_convert")
        {
            if (world.MapRivers.Count >= 100)
                throw new InvalidDataException("自定义河流最多100条。");
            existing = new MapRiverState { Id = world.MapRivers.Select(r => r.Id).DefaultIfEmpty().Max() + 1 };
            if (action == "river_convert")
            {
                // Conversion adopts natural river cells among the control cells that are on land
                // and not already in an authored channel; at least one is required, and they stay
                // hidden while the authored river exists.
                HashSet<int> authored = world.MapRivers.SelectMany(r => r.ChannelCells).ToHashSet();
                existing.NativeSourceCells = operation.Cells.Where(cell => world.Cells[cell] >= 0 && world.Rivers[cell]
                    && !authored.Contains(cell)).Distinct().ToList();
                if (existing.NativeSourceCells.Count == 0) throw new InvalidDataException("所选位置没有可以编辑的自然河流。");
            }
            world.MapRivers.Add(existing);
        }
        else if (existing is null) throw new InvalidDataException("自定义河流不存在。");
        else if (existing.Name == name && existing.Width == (operation.Amount <= 0 ? 1 : operation.Amount)
                 && existing.ControlCells.SequenceEqual(operation.Cells)) return false;
        // An update with the same name, width and control cells has already returned false above.
        existing.Name = name;
        existing.ControlCells = operation.Cells.ToList();
        existing.Width = operation.Amount <= 0 ? 1 : operation.Amount;
        GeographyEngine.RefreshEditedTerrain(world);
        ApplyEcologyOverrides(world);
        ApplyAuthoredRivers(world);
        return true;
    }

    /// <summary>
    /// Hides natural rivers on erased and replaced cells, then routes each authored river between
    /// consecutive control cells and marks the route as river. Channel cells are rebuilt from
    /// scratch on each call, so they follow the current terrain.
    /// </summary>
    private static void ApplyAuthoredRivers(WorldState world)
    {
        HashSet<int> owned = world.MapRiverErasedCells.ToHashSet();
        owned.UnionWith(world.MapRivers.SelectMany(r => r.NativeSourceCells));
        foreach (int cell in owned)
            if (cell >= 0 && cell < world.Rivers.Length) world.Rivers[cell] = false;
        foreach (MapRiverState river in world.MapRivers)
        {
            river.ChannelCells = [];
            // Only land cells with a downstream cell (RiverDownstream ≥ 0) become channel; flow is
            // raised to at least 15 per unit width, so width 2 gives 30, without lowering a
            // stronger existing flow.
            for (int i = 1; i < river.ControlCells.Count; i++)
                foreach (int cell in RiverSegment(world, river.ControlCells[i - 1], river.ControlCells[i]))
                    if (world.Cells[cell] >= 0 && world.RiverDownstream[cell] >= 0)
                    {
                        world.Rivers[cell] = true;
                        world.RiverFlow[cell] = Math.Max(world.RiverFlow[cell], 15 * river.Width);
                        river.ChannelCells.Add(cell);
                    }
            river.ChannelCells = river.ChannelCells.Distinct().ToList();
        }
    }

    /// <summary>
    /// Dijkstra shortest path between two cells. Each step costs 1 plus one tenth of any climb, so
    /// going from elevation 50 to 70 costs 3 while descending costs 1; water is entered only when
    /// it is the target. Yields the path from to back to from, or nothing when unreachable.
    /// </summary>
    private static IEnumerable<int> RiverSegment(WorldState world, int from, int to)
    {
        int[] previous = Enumerable.Repeat(-1, world.Cells.Length).ToArray();
        var queue = new PriorityQueue<int, (double Distance, int Cell)>();
        double[] best = Enumerable.Repeat(double.PositiveInfinity, world.Cells.Length).ToArray();
        best[from] = 0;
        previous[from] = from;
        queue.Enqueue(from, (0, from));
        while (queue.TryDequeue(out int cell, out var key))
        {
            // PriorityQueue cannot lower a priority in place, so outdated entries are skipped by
            // comparing with the best known distance.
            if (key.Distance != best[cell]) continue;
            if (cell == to) break;
            foreach (int neighbour in GeographyEngine.Neighbors(world, cell))
            {
                if (world.Cells[neighbour] < 0 && neighbour != to) continue;
                double distance = best[cell] + 1 + Math.Max(0, world.Elevation[neighbour] - world.Elevation[cell]) / 10.0;
                if (distance >= best[neighbour]) continue;
                best[neighbour] = distance;
                previous[neighbour] = cell;
                queue.Enqueue(neighbour, (distance, neighbour));
            }
        }
        // previous[to] stays -1 only if to was never reached; when from equals to the single cell
        // is yielded once.
        if (previous[to] < 0) yield break;
        for (int cell = to; ; cell = previous[cell])
        {
            yield return cell;
            if (cell == from) break;
        }
    }

    /// <summary>
    /// Checks the authored layers stored on a world and throws InvalidDataException on the first
    /// violation; the limits mirror the edit handlers (100 rivers, 500 districts, 200 labels, 20
    /// images, 12 MiB of image data).
    /// </summary>
    internal static void ValidateAuthoredLayers(WorldState world)
    {
        // An empty override array is accepted as never painted; otherwise it must match the grid.
        if (world.NextProvinceId < 1 || world.NextCityId < 1 || world.MapEditRevision < 0
            || world.MapEcoOverrides is null || world.MapRiverErasedCells is null || world.MapRivers is null
            || world.MapDistricts is null || world.MapLabels is null || world.MapImages is null
            || (world.MapEcoOverrides.Length != 0 && world.MapEcoOverrides.Length != world.Cells.Length))
            throw new InvalidDataException("地图编辑图层数据不完整。");
        // Each override is -1 or 1–13, and water cells may only hold -1.
        for (int cell = 0; cell < world.MapEcoOverrides.Length; cell++)
        {
            int value = world.MapEcoOverrides[cell];
            if (value is < -1 or > 13 || (value == 0)
                || (world.Cells[cell] < 0 && value != -1))
                throw new InvalidDataException("自定义生态引用无效。");
        }
        if (world.MapRiverErasedCells.Any(cell => cell < 0 || cell >= world.Cells.Length)
            || world.MapRivers.Count > 100
            || world.MapRivers.Select(r => r.Id).Distinct().Count() != world.MapRivers.Count)
            throw new InvalidDataException("自定义河流引用无效。");
        foreach (MapRiverState river in world.MapRivers)
            if (river.Id < 1 || river.Name is null || river.Name.Length > 60
                || river.ControlCells is null
                || river.ControlCells.Count is < 2 or > 128
                || river.ControlCells.Any(cell => cell < 0 || cell >= world.Cells.Length)
                || river.ChannelCells is null || river.ChannelCells.Any(cell => cell < 0 || cell >= world.Cells.Length
                || world.Cells[cell] < 0)
                || river.NativeSourceCells is null || river.NativeSourceCells.Count > world.Cells.Length
                || river.NativeSourceCells.Any(cell => cell < 0 || cell >= world.Cells.Length)
                || !double.IsFinite(river.Width) || river.Width is <= 0 or > 10)
                throw new InvalidDataException("自定义河流控制点或宽度无效。");

        // Districts and provinces must point at each other: each listed province exists and names
        // the district back, and each province with a district appears in that district's list.
        Dictionary<int, ProvinceState> provinces = world.Provinces.ToDictionary(p => p.Id);
        HashSet<int> districtIds = world.MapDistricts.Select(d => d.Id).ToHashSet();
        if (districtIds.Count != world.MapDistricts.Count || districtIds.Any(id => id < 1)
            || world.MapDistricts.Count > 500)
            throw new InvalidDataException("区划身份无效。");
        foreach (MapDistrictState district in world.MapDistricts)
        {
            if (district.Name is null || district.Name.Length > 60
                || district.ProvinceIds is null || district.ProvinceIds.Distinct().Count() != district.ProvinceIds.Count
                || district.ProvinceIds.Any(id => !provinces.TryGetValue(id, out ProvinceState? p)
                    || p.DistrictId != district.Id)) throw new InvalidDataException("区划的地区引用无效。");
            EditColor(district.Color, "#849b78");
        }
        // Province properties repeat the edit limits: non-negative population and maximum,
        // population within a positive maximum, finite non-negative defense.
        foreach (ProvinceState province in world.Provinces)
            if (province.DistrictId < 0 || (province.DistrictId > 0
                && (!districtIds.Contains(province.DistrictId)
                    || !world.MapDistricts.First(d => d.Id == province.DistrictId).ProvinceIds
                        .Contains(province.Id)))
                || province.MaximumPopulation < 0 || province.Population < 0
                || (province.MaximumPopulation > 0 && province.Population > province.MaximumPopulation)
                || !double.IsFinite(province.DefenseCapacity) || province.DefenseCapacity < 0)
                throw new InvalidDataException("地区编辑属性无效。");
        // Labels and images are checked like their edit paths; colours go through EditColor, which
        // lets a blank colour through because it returns the fallback.
        if (world.MapLabels.Count > 200
            || world.MapLabels.Select(l => l.Id).Distinct().Count() != world.MapLabels.Count)
            throw new InvalidDataException("地图标注身份无效。");
        foreach (MapLabelState label in world.MapLabels)
            if (label.Id < 1 || label.Text is null || label.Text.Length is < 1 or > 160
                || label.FontName is null || label.FontName.Length > 100
                || !double.IsFinite(label.X) || label.X is < 0 or > 1
                || !double.IsFinite(label.Y) || label.Y is < 0 or > 1
                || !double.IsFinite(label.Rotation) || !double.IsFinite(label.FontSize)
                || label.FontSize is < 8 or > 160 || !double.IsFinite(label.OutlineWidth)
                || label.OutlineWidth is < 0 or > 12 || label.CurveCells is null
                || label.CurveCells.Count > 64 || label.CurveCells.Any(cell => cell < 0 || cell >= world.Cells.Length))
                throw new InvalidDataException("地图标注样式无效。");
            else { EditColor(label.Color, "#e8dfc4"); EditColor(label.OutlineColor, "#252c30"); }
        if (world.MapImages.Count > 20
            || world.MapImages.Select(i => i.Id).Distinct().Count() != world.MapImages.Count
            || world.MapImages.Sum(i => i.DataUri?.Length ?? 0) > 12 * 1024 * 1024)
            throw new InvalidDataException("地图图片身份或容量无效。");
        // Stored image data is decoded and size-checked again, like new uploads.
        foreach (MapImageState image in world.MapImages)
            if (image.Id < 1 || image.Name is null || image.Name.Length > 60
                || image.DataUri is null || !double.IsFinite(image.X) || image.X is < 0 or > 1
                || !double.IsFinite(image.Y) || image.Y is < 0 or > 1 || !double.IsFinite(image.Rotation)
                || !double.IsFinite(image.Scale) || image.Scale is < 0.05 or > 10
                || !double.IsFinite(image.Opacity) || image.Opacity is < 0 or > 1
                || image.Layer is < -10 or > 10)
                throw new InvalidDataException("地图图片样式无效。");
            else ValidateImageData(image.DataUri);
    }
}
