/*
 * Holds the parameters of one map edit as a flat, mutable record: an Action string plus settable
 * ids, cell and height arrays, position and rotation, label styling, image data, layer and a few
 * optional population and defense values.
 */
namespace WorldEvolution.App.Simulation;

public sealed class MapEditOperation
{
    public string Action { get; set; } = "";
    public int CountryId { get; set; }
    public int ProvinceId { get; set; }
    public int DistrictId { get; set; }
    public int Biome { get; set; }
    /// <summary>
    /// Both arrays start empty rather than null, so an operation that never sets them still yields
    /// a zero-length array.
    /// </summary>
    public int[] Cells { get; set; } = Array.Empty<int>();
    public int[] Heights { get; set; } = Array.Empty<int>();
    public int ObjectId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Rotation { get; set; }
    public double Amount { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    /// <summary>
    /// Scale and Opacity default to 1, FontSize to 18 and Visible to true; every other property
    /// defaults to zero, false or an empty string.
    /// </summary>
    public double Scale { get; set; } = 1;
    public double FontSize { get; set; } = 18;
    public string FontName { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double OutlineWidth { get; set; }
    public string OutlineColor { get; set; } = "";
    public string ImageData { get; set; } = "";
    public int Layer { get; set; }
    /// <summary>
    /// Unlike the other numeric and boolean properties, these five can be null, so an operation may
    /// carry no value for them at all.
    /// </summary>
    public long? Population { get; set; }
    public long? MaximumPopulation { get; set; }
    public double? DefenseCapacity { get; set; }
    public bool? PopulationLocked { get; set; }
    public bool? DefenseLocked { get; set; }
    public bool? SpiritLocked { get; set; }
    public string Description { get; set; } = "";
    public string Origin { get; set; } = "";
    public double Opacity { get; set; } = 1;
    public bool Visible { get; set; } = true;
}
