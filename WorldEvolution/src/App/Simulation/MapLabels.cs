/*
 * Holds the map overlays: named rivers drawn through cell lists, text labels with position, font,
 * colors, outline and rotation, embedded images with scale, opacity, layer and visibility, and
 * districts that group provinces by id. These types hold data with defaults only, and their colors
 * are hex strings.
 */
namespace WorldEvolution.App.Simulation;

public sealed class MapRiverState {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<int> ControlCells { get; set; } = new();
    public List<int> ChannelCells { get; set; } = new();
    public List<int> NativeSourceCells { get; set; } = new();
    public double Width { get; set; } = 1;
}

public sealed class MapLabelState {
    public int Id { get; set; }
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double FontSize { get; set; } = 18;
    public string FontName { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string Color { get; set; } = "#e8dfc4";
    public string OutlineColor { get; set; } = "#252c30";
    public double OutlineWidth { get; set; }
    public double Rotation { get; set; }
    public List<int> CurveCells { get; set; } = new();
}

public sealed class MapImageState {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The image is kept inline as a data URI string, so its bytes live in this object rather than
    /// being referenced elsewhere.
    /// </summary>
    public string DataUri { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Scale { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public double Rotation { get; set; }
    public int Layer { get; set; }
    public bool Visible { get; set; } = true;
}

public sealed class MapDistrictState {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#849b78";
    /// <summary>
    /// Districts list provinces by id only; ProvinceState.DistrictId is a separate field that
    /// points back and is not kept in step here.
    /// </summary>
    public List<int> ProvinceIds { get; set; } = new();
}
