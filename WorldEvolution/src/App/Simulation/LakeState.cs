/*
 * Records a lake's cells, surface height, inflow, evaporation and outlet cell, which defaults to
 * -1.
 */
namespace WorldEvolution.App.Simulation;

public sealed class LakeState {
    public int Id { get; set; }
    public List<int> Cells { get; set; } = new();
    public int SurfaceElevation { get; set; }
    public double Inflow { get; set; }
    public double Evaporation { get; set; }
    public int OutletCell { get; set; } = -1;
}
