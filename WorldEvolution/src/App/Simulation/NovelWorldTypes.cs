/*
 * Describes a generated world as JSON-bound classes and validates it before use. Parse
 * deserializes with case-insensitive property names, rejects a null result, then runs Validate,
 * which throws InvalidDataException at the first problem. Validation runs in dependency order:
 * sect ids gate region ownership, the land regions gate where people are placed, and relations may
 * only link two existing sects. NovelWorldOrigin is not checked here.
 */
using System.IO;
using System.Text.Json;

namespace WorldEvolution.App.Simulation;

public sealed class NovelWorldBlueprint
{
    public string Title { get; set; } = "";
    public string Background { get; set; } = "";
    public string Opening { get; set; } = "";
    public int CultivationRealmVersion { get; set; }
    public List<string> Assumptions { get; set; } = new();
    public List<NovelSect> Sects { get; set; } = new();
    public List<NovelRegion> Regions { get; set; } = new();
    public List<NovelPerson> People { get; set; } = new();
    public List<NovelRelation> Relations { get; set; } = new();
    public static NovelWorldBlueprint Parse(string json)
    {
        NovelWorldBlueprint blueprint = System.Text.Json.JsonSerializer.Deserialize<NovelWorldBlueprint>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("模型没有返回世界数据。");
        blueprint.Validate();
        return blueprint;
    }
    public void Validate()
    {
        Text(Title, 100, "世界名称"); Text(Background, 5000, "世界背景"); Text(Opening, 600, "开局时期");
        if (CultivationRealmVersion is < 0 or > 1) throw new InvalidDataException("模型返回的境界版本无效。");
        // The realm version sets the highest allowed person Realm: 3 for version 0 and 9 for
        // version 1.
        int finalRealm = CultivationRealmVersion == 0 ? 3 : 9;
        // Null lists are rejected along with out-of-range counts; People, Relations and
        // Assumptions may be empty, but at least one sect and two regions are required.
        if (Sects is null || Sects.Count is < 1 or > 16 || Regions is null || Regions.Count is < 2 or > 48 || People is null || People.Count > 64 || Relations is null || Relations.Count > 120 || Assumptions is null || Assumptions.Count > 24) throw new InvalidDataException("模型返回的宗门、地区或人物数量超出范围。");
        foreach (string assumption in Assumptions) Text(assumption, 500, "补全说明");
        foreach (NovelSect sect in Sects)
        {
            if (sect is null) throw new InvalidDataException("宗门数据为空。");
            Text(sect.Id, 40, "宗门ID"); Text(sect.Name, 60, "宗门名称"); Text(sect.Setting, 1000, "宗门设定"); Text(sect.Style, 100, "宗门风格");
            if (!CultivationEngine.IsValidSpecies(sect.Species)) throw new InvalidDataException("宗门种族须为human/fox/tiger/serpent/dragon/zheng/gudiao/zhuyan/feiyi/zhuhuai/dangkang/boshi/fei。");
            if (sect.Members is < 3 or > 24) throw new InvalidDataException("宗门初始成员须为3至24人。");
        }
        // Ids and names must each be unique, compared ordinally and case-sensitively.
        if (Sects.Select(s => s.Id).Distinct().Count() != Sects.Count || Sects.Select(s => s.Name).Distinct().Count() != Sects.Count) throw new InvalidDataException("模型返回了重复宗门。");
        var sectIds = Sects.Select(s => s.Id).ToHashSet();
        foreach (NovelRegion region in Regions)
        {
            if (region is null) throw new InvalidDataException("地区数据为空。");
            Text(region.Id, 40, "地区ID"); Text(region.Name, 60, "地区名称"); Text(region.SectId, 40, "地区归属", false); Text(region.Evidence, 500, "地理依据", false);
            // Coordinates lie on a unit square with a 0.06 margin. Enum.TryParse also accepts
            // numeric text, so IsDefined rejects numbers outside BiomeKind. An empty SectId means
            // unowned, and ocean regions must stay unowned.
            if (!double.IsFinite(region.X) || !double.IsFinite(region.Y) || region.X is < 0.06 or > 0.94 || region.Y is < 0.06 or > 0.94
                || !double.IsFinite(region.Radius) || region.Radius is < 0.06 or > 0.40 || !double.IsFinite(region.SpiritEnergy) || region.SpiritEnergy is < 0 or > 100
                || !Enum.TryParse(region.Terrain, true, out BiomeKind biome) || !Enum.IsDefined(biome)
                || (region.SectId.Length > 0 && !sectIds.Contains(region.SectId)) || (biome == BiomeKind.Ocean && region.SectId.Length > 0))
                throw new InvalidDataException($"地区“{region.Name}”的坐标、地形或归属无效。");
        }
        if (Regions.Select(region => region.Id).Distinct().Count() != Regions.Count) throw new InvalidDataException("模型返回了重复地区ID。");
        // Land is every region whose Terrain is not ocean, ignoring case; since ocean regions
        // can't be owned, each sect's required seat has to be one of these.
        var land = Regions.Where(region => !region.Terrain.Equals("ocean", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (land.Length < 2 || Sects.Any(sect => !land.Any(region => region.SectId == sect.Id))) throw new InvalidDataException("每个宗门至少需要一处陆地驻地。");
        // Two land sites clash only when both gaps are small: (0.50, 0.50) and (0.51, 0.52) fail,
        // while (0.50, 0.50) and (0.52, 0.50) pass because dx is 0.02.
        for (int i = 0; i < land.Length; i++)
        for (int j = i + 1; j < land.Length; j++)
            if (Math.Abs(land[i].X - land[j].X) < .018 && Math.Abs(land[i].Y - land[j].Y) < .025) throw new InvalidDataException("模型返回的两个陆地地点过于重叠。");
        // Only land region ids are collected, so a person placed in an ocean region fails the
        // check below.
        var regionIds = land.Select(region => region.Id).ToHashSet();
        foreach (NovelPerson person in People)
        {
            if (person is null) throw new InvalidDataException("人物数据为空。");
            Text(person.Name, 60, "人物姓名"); Text(person.SectId, 40, "人物宗门", false); Text(person.RegionId, 40, "人物落点"); Text(person.SourceRealm, 60, "原著境界", false); Text(person.Setting, 600, "人物设定", false);
            if (!CultivationEngine.IsValidSpecies(person.Species)) throw new InvalidDataException("人物种族须为human/fox/tiger/serpent/dragon/zheng/gudiao/zhuyan/feiyi/zhuhuai/dangkang/boshi/fei。");
            // Sect membership is optional, but a non-empty SectId must name an existing sect.
            if (!regionIds.Contains(person.RegionId) || (person.SectId.Length > 0 && !sectIds.Contains(person.SectId)) || person.Realm < 0 || person.Realm > finalRealm || person.Age is < 6 or > 700 || !double.IsFinite(person.Talent) || person.Talent is < 0 or > 100) throw new InvalidDataException($"人物“{person.Name}”的身份或落点无效。");
        }
        // People have no id field, so names must be unique.
        if (People.Select(person => person.Name).Distinct().Count() != People.Count) throw new InvalidDataException("模型返回了重复人物。");
        foreach (NovelRelation relation in Relations)
        {
            // With a single sect no relation can pass, because From and To must be two different
            // existing sect ids.
            if (relation is null || !sectIds.Contains(relation.From) || !sectIds.Contains(relation.To) || relation.From == relation.To || relation.Value is < -100 or > 100)
                throw new InvalidDataException("势力关系只允许两个不同宗门ID；有效宗门ID：" + string.Join(",", sectIds) + $"。无效关系 from={relation?.From}, to={relation?.To}。地区、人物和宗门自身不能填写到relations中；只有一个宗门时请返回空数组[]。");
        }
    }
    /// <summary>
    /// Null is always rejected; optional fields may be empty or whitespace but still obey the
    /// length limit.
    /// </summary>
    internal static void Text(string value, int maximum, string label, bool required = true)
    { if (value is null || value.Length > maximum || (required && string.IsNullOrWhiteSpace(value))) throw new InvalidDataException("模型返回的" + label + "为空或过长。"); }
}

public sealed class NovelSect
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Setting { get; set; } = "";
    public string Style { get; set; } = "";
    public string Species { get; set; } = "human";
    /// <summary>
    /// Defaults fill fields the JSON omits; 12 members lies inside the 3 to 24 range Validate
    /// requires.
    /// </summary>
    public int Members { get; set; } = 12;
}
public sealed class NovelRegion
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string SectId { get; set; } = "";
    public string Terrain { get; set; } = "Hills";
    public string Evidence { get; set; } = "";
    /// <summary>
    /// X and Y default to 0, outside the allowed 0.06 to 0.94 range, so every region must give its
    /// position.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Radius { get; set; } = .17;
    public double SpiritEnergy { get; set; } = 50;
}
public sealed class NovelPerson
{
    public string Name { get; set; } = "";
    public string SectId { get; set; } = "";
    public string RegionId { get; set; } = "";
    public string SourceRealm { get; set; } = "";
    public string Setting { get; set; } = "";
    public string Species { get; set; } = "human";
    /// <summary>
    /// Omitted Realm, Age 25 and Talent 60 all fall inside Validate's ranges.
    /// </summary>
    public int Realm { get; set; }
    public int Age { get; set; } = 25;
    public double Talent { get; set; } = 60;
    public bool IsSandboxAddition { get; set; }
}
public sealed class NovelRelation
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int Value { get; set; }
    /// <summary>
    /// Validate checks only From, To and Value; Allied is not checked.
    /// </summary>
    public bool Allied { get; set; }
}
public sealed class NovelWorldOrigin
{
    public string Title { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string Opening { get; set; } = "";
    public int SourceCharacters { get; set; }
    public int ExtractedChunks { get; set; }
    public List<string> Assumptions { get; set; } = new();
}
