/*
 * Checks a loaded WorldState for consistency and throws InvalidDataException at the first
 * violation. It first hands off to the map editor's authored-layer check, then accepts only known
 * version numbers. It checks the ecology layers when EcologyVersion is 1 and the water system when
 * GeographyVersion is non-zero. The lake pass fills the lake-id and lake-cell sets that the later
 * per-cell pass relies on, so lakes must be checked first.
 */
using System.IO;

namespace WorldEvolution.App.Simulation;

internal static class GeographyValidation
{
    internal static void Validate(WorldState world)
    {
        WorldMapEditor.ValidateAuthoredLayers(world);
        if (world.MapGeometryVersion < 0 || world.MapGeometryVersion > 1) throw new InvalidDataException("地图地块几何版本不支持。");
        if (world.CoastlineVersion is < 0 or > 2 || world.TerrainGenerationVersion is < 0 or > 2) throw new InvalidDataException("地图生成或海岸版本不支持。");
        if (world.EcologyVersion is < 0 or > 1) throw new InvalidDataException("地图生态版本不支持。");
        // With ecology on, a cell with a negative Cells value must have landform 0, biome 0 and no
        // snow, while any other cell needs a non-zero landform and biome.
        if (world.EcologyVersion == 1)
        {
            int count = world.Cells.Length;
            if (world.Landforms is null || world.EcoBiomes is null || world.SnowCover is null || world.Landforms.Length != count || world.EcoBiomes.Length != count || world.SnowCover.Length != count) throw new InvalidDataException("地图地貌与生态图层不完整。");
            for (int i = 0; i < count; i++)
                if (world.Landforms[i] is < 0 or > 3 || world.EcoBiomes[i] is < 0 or > 13
                    || world.Cells[i] < 0 && (world.Landforms[i] != 0 || world.EcoBiomes[i] != 0 || world.SnowCover[i])
                    || world.Cells[i] >= 0 && (world.Landforms[i] == 0 || world.EcoBiomes[i] == 0))
                    throw new InvalidDataException($"地图第{i}格的地貌或生态数据无效。");
        }
        // Version 0 skips every drainage check; any value other than 0 or 1 is rejected just
        // below.
        if (world.GeographyVersion == 0) return;
        int n = world.Cells.Length;
        if (world.GeographyVersion != 1 || world.RiverFlow is null || world.WaterBodyIds is null || world.Lakes is null || world.RiverFlow.Length != n || world.WaterBodyIds.Length != n)
            throw new InvalidDataException("地图水系数据不完整或版本不支持。");
        var lakeIds = new HashSet<int>(); var lakeCells = new HashSet<int>();
        foreach (LakeState lake in world.Lakes)
        {
            // The outlet may be -1 for none, but a real outlet cell must not carry the id of the
            // lake it drains.
            if (lake.Id <= 0 || !lakeIds.Add(lake.Id) || lake.Cells is null || lake.Cells.Count == 0 || lake.SurfaceElevation is < 0 or > 100 || !double.IsFinite(lake.Inflow) || lake.Inflow < 0
                || !double.IsFinite(lake.Evaporation) || lake.Evaporation < 0 || lake.OutletCell < -1 || lake.OutletCell >= n || (lake.OutletCell >= 0 && world.WaterBodyIds[lake.OutletCell] == lake.Id))
                throw new InvalidDataException("湖泊或出水口数据无效。");
            // Each lake cell must be a negative-Cells cell tagged with this lake's id, and no cell
            // may appear in two lakes.
            foreach (int cell in lake.Cells)
                if (cell < 0 || cell >= n || !lakeCells.Add(cell) || world.Cells[cell] >= 0 || world.WaterBodyIds[cell] != lake.Id)
                    throw new InvalidDataException("湖泊地块引用无效。");
        }
        // A negative-Cells cell needs a body id of at least 0: body 0 needs no lake, but body 3
        // requires lake 3 to exist and to list this cell. A river cell must have a non-negative
        // Cells value and a downstream cell.
        for (int i = 0; i < n; i++)
        {
            int body = world.WaterBodyIds[i], downstream = world.RiverDownstream[i];
            if (world.Elevation[i] is < 0 or > 100 || !double.IsFinite(world.RiverFlow[i]) || world.RiverFlow[i] < 0 || (world.Cells[i] >= 0 && (world.Elevation[i] < GeographyEngine.SeaLevel || body != -1)) || (world.Cells[i] < 0 && (body < 0 || body > 0 && (!lakeIds.Contains(body) || !lakeCells.Contains(i)))) || downstream < -1 || downstream >= n || downstream == i || world.Rivers[i] && (world.Cells[i] < 0 || downstream < 0))
                throw new InvalidDataException($"地图第{i}格的高程或排水数据无效。");
        }
    }
}
