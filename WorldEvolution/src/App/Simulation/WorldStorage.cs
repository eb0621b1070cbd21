/*
 * Turns a WorldState into indented UTF-8 JSON and back, with enums written as names. Saving first
 * brings the live world up to date and validates it, then writes through a temporary file that is
 * moved over the target. Loading deserializes, applies the same release policy and takes one of
 * two paths. Cultivation worlds run their own upgrades and validation and return early. Other
 * worlds have their version and array shapes checked, are upgraded, and are validated before and
 * after army expansion. Both load paths return the world paused.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorldEvolution.App.Simulation;

/// <summary>
/// Stores a complete world save as a portable JSON file.
/// </summary>
public static class WorldStorage
{
    /// <summary>
    /// One option set serves reading and writing, so saved enum names and case-insensitive property
    /// names round-trip.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The snapshot is captured synchronously before the task is returned, so the file write that
    /// follows no longer reads the world.
    /// </summary>
    public static Task SaveAsync(WorldState world, string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return SaveSnapshotAsync(CaptureSnapshot(world), path, ct);
    }

    /// <summary>
    /// Upgrades, validates and serializes a world into a byte array that can be
    /// written to disk separately.
    /// </summary>
    public static byte[] CaptureSnapshot(WorldState world)
    {
        ArgumentNullException.ThrowIfNull(world);
        WorldEvolution.App.AI.AiFeatureAvailability.ApplyReleasePolicy(world);
        SimulationEngine.UpgradeLegacyWorld(world);
        if (world.IsCultivation)
        {
            CultivationEngine.UpgradeSectDispositions(world);
            CultivationEngine.UpgradeSectPaths(world);
            CultivationEngine.UpgradeRealms(world);
            CultivationEngine.UpgradeSectTechniques(world);
            CultivationEngine.UpgradeWorldOpportunities(world);
            CultivationEngine.UpgradeIdentity(world);
            CultivationEngine.UpgradeGeography(world);
            CultivationEngine.UpgradeSettlementSelection(world);
            CultivationEngine.Validate(world);
        }
        else
        {
            // Geography metadata is generated only for version 0 or lower, while ecology metadata
            // is ensured on every save.
            if (world.GeographyVersion < 1) GeographyEngine.EnsureGeographyMetadata(world);
            GeographyEngine.EnsureEcologyMetadata(world);
            CampaignEngine.InitializeProvincialForces(world);
            ValidateConsistency(world);
        }
        return JsonSerializer.SerializeToUtf8Bytes(world, Options);
    }

    public static async Task SaveSnapshotAsync(
        ReadOnlyMemory<byte> snapshot,
        string path,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ct.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        // Write beside the target first.  A missing/incomplete file must never
        // replace the player's only valid long-running world save.
        var temporaryPath = fullPath + ".tmp";
        try
        {
            // The using block closes the handle before File.Move, so the move never acts on a file
            // still open for writing; FileShare.None keeps other handles off it meanwhile.
            await using (var stream = new FileStream(
                temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024, options: FileOptions.Asynchronous))
            {
                await stream.WriteAsync(snapshot, ct);
                await stream.FlushAsync(ct);
            }
            // Cancelling after the write but before the move leaves the existing save untouched;
            // the finally block then deletes the temporary file.
            ct.ThrowIfCancellationRequested();
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; on failure or cancel it
            // is removed, and the exception still propagates.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public static async Task<WorldState> LoadAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, options: FileOptions.Asynchronous);
        // A JSON document that is just the null literal deserializes to null and is rejected here.
        var world = await JsonSerializer.DeserializeAsync<WorldState>(stream, Options, ct)
            ?? throw new InvalidDataException("存档内容为空。");
        WorldEvolution.App.AI.AiFeatureAvailability.ApplyReleasePolicy(world);
        // This branch skips the version, shape and ValidateConsistency checks below and relies on
        // CultivationEngine.Validate. Power is recomputed for every entry in Armies only after
        // validation.
        if (world.IsCultivation)
        {
            CultivationEngine.UpgradeSectDispositions(world);
            CultivationEngine.UpgradeSectPaths(world);
            CultivationEngine.UpgradeRealms(world);
            CultivationEngine.UpgradeSectTechniques(world);
            CultivationEngine.UpgradeWorldOpportunities(world);
            CultivationEngine.UpgradeIdentity(world);
            CultivationEngine.UpgradeGeography(world);
            CultivationEngine.UpgradeSettlementPlacement(world);
            CultivationEngine.UpgradeSettlementSelection(world);
            CultivationEngine.InitializeMovement(world);
            CultivationEngine.UpgradeTreasureLore(world);
            CultivationEngine.Validate(world);
            foreach (var sect in world.Armies) CultivationEngine.UpdatePower(sect);
            world.IsPaused = true;
            return world;
        }
        // Versions 1 through 3 are accepted; 0 or 4, for example, are rejected.
        if (world.SaveVersion is < 1 or > 3)
            throw new InvalidDataException($"不支持的存档版本：{world.SaveVersion}。");
        // Checked before any upgrade runs, because the upgrades index into Cells. Example: Width
        // 100 and Height 50 require exactly 5000 cells.
        if (world.Width <= 0 || world.Height <= 0 || world.Cells is null ||
            world.Cells.Length != world.Width * world.Height || world.Countries is null ||
            world.Events is null)
            throw new InvalidDataException("存档地图或国家数据损坏。");

        SimulationEngine.UpgradeLegacyWorld(world);
        if (world.GeographyVersion < 1) GeographyEngine.EnsureGeographyMetadata(world);
        GeographyEngine.EnsureEcologyMetadata(world);

        // Run after the metadata steps, since those may fill these arrays; every per-cell array
        // must then match Cells in length.
        if (world.Elevation is null || world.Temperature is null ||
            world.Moisture is null || world.Biomes is null || world.Rivers is null ||
            world.RiverDownstream is null || world.ProvinceIds is null ||
            world.Provinces is null || world.Cities is null ||
            world.Armies is null || world.Wars is null ||
            world.Elevation.Length != world.Cells.Length ||
            world.Temperature.Length != world.Cells.Length ||
            world.Moisture.Length != world.Cells.Length ||
            world.Biomes.Length != world.Cells.Length ||
            world.Rivers.Length != world.Cells.Length ||
            world.RiverDownstream.Length != world.Cells.Length ||
            world.ProvinceIds.Length != world.Cells.Length)
            throw new InvalidDataException("存档地形或省份数据损坏。");
        // Validating before ExpandArmies means expansion only sees consistent data, and the second
        // pass checks what expansion and provincial-force setup produced.
        ValidateConsistency(world);
        if (world.ArmySystemVersion < 1) CampaignEngine.ExpandArmies(world);
        CampaignEngine.InitializeProvincialForces(world);
        ValidateConsistency(world);
        world.IsPaused = true;
        return world;
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule, starting with the geography checks and
    /// the required collections.
    /// </summary>
    static void ValidateConsistency(WorldState world)
    {
        GeographyValidation.Validate(world);
        if (world.WorldId == Guid.Empty || world.Cells is null || world.ProvinceIds is null ||
            world.Cells.Length != world.ProvinceIds.Length || world.Provinces is null ||
            world.Cities is null || world.Armies is null || world.Wars is null || world.Countries is null)
            throw new InvalidDataException("存档缺少世界标识或地理数据。");
        var countries = world.Countries.ToDictionary(c => c.Id);
        var provinces = world.Provinces.ToDictionary(p => p.Id);
        var cities = world.Cities.ToDictionary(c => c.Id);
        // A negative cell owner requires province id -1. Otherwise the owner must be a known
        // country and the cell's province must belong to it. Example: Cells[i] = 3 and
        // ProvinceIds[i] = 12 require province 12 to exist with CountryId 3.
        for (var i = 0; i < world.Cells.Length; i++)
            if (world.Cells[i] < 0
                ? world.ProvinceIds[i] != -1
                : !countries.ContainsKey(world.Cells[i]) ||
                  !provinces.TryGetValue(world.ProvinceIds[i], out var owner) ||
                  owner.CountryId != world.Cells[i])
                throw new InvalidDataException($"存档第 {i} 格的国家与省份归属不一致。");
        // A province's capital cell and its city's cell must both be in range and mapped to that
        // province, and its garrison must be finite and non-negative.
        foreach (var province in world.Provinces)
            if (province.CapitalCell is < 0 || province.CapitalCell >= world.Cells.Length ||
                world.ProvinceIds[province.CapitalCell] != province.Id ||
                !cities.TryGetValue(province.CityId, out var capital) ||
                capital.ProvinceId != province.Id ||
                capital.CellIndex is < 0 || capital.CellIndex >= world.Cells.Length ||
                world.ProvinceIds[capital.CellIndex] != province.Id ||
                !double.IsFinite(province.GarrisonStrength) || province.GarrisonStrength < 0)
                throw new InvalidDataException($"存档省份 {province.Id} 的首府引用无效。");
        // Only living countries need a capital, which must be a known city in a province that
        // country owns.
        foreach (var country in world.Countries.Where(c => c.IsAlive))
            if (!cities.TryGetValue(country.CapitalCityId, out var capital) ||
                provinces[capital.ProvinceId].CountryId != country.Id)
                throw new InvalidDataException($"存档国家 {country.Id} 的首都引用无效。");
        // An army's owner must be alive and must own the province the army stands in.
        // HomeProvinceId 0 means no home and is refused once ArmySystemVersion is 1 or more.
        // Strength must be finite and non-negative, and any target must be a known province.
        foreach (var army in world.Armies)
            if (!countries.TryGetValue(army.CountryId, out var owner) || !owner.IsAlive ||
                !provinces.TryGetValue(army.CurrentProvinceId, out var provinceOwner) ||
                provinceOwner.CountryId != army.CountryId ||
                (world.ArmySystemVersion >= 1 && army.HomeProvinceId == 0) ||
                (army.HomeProvinceId != 0 && !provinces.ContainsKey(army.HomeProvinceId)) ||
                !double.IsFinite(army.Strength) || army.Strength < 0 ||
                (army.TargetProvinceId is { } assignedInvasionTarget &&
                 !provinces.ContainsKey(assignedInvasionTarget)))
                throw new InvalidDataException($"存档军队 {army.Id} 的位置引用无效。");
        // Both sides of a war must be alive, each must list the other in AtWarWith, and the goal
        // province must exist.
        foreach (var war in world.Wars)
            if (!countries.TryGetValue(war.AttackerId, out var attacker) || !attacker.IsAlive ||
                !countries.TryGetValue(war.DefenderId, out var defender) || !defender.IsAlive ||
                !attacker.AtWarWith.Contains(defender.Id) || !defender.AtWarWith.Contains(attacker.Id) ||
                !provinces.ContainsKey(war.GoalProvinceId))
                throw new InvalidDataException($"存档战争 {war.Id} 的国家或目标引用无效。");
    }
}
