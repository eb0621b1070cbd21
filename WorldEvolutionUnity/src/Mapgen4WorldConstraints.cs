using System;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Turns a loaded world into the Mapgen4 elevation constraint: one value in [−1, 1] per world
    /// cell, positive on land and negative at sea. The world's own land, sea and elevation decide
    /// the sign and most of the height; the seeded 128×128 Mapgen4 constraint adds its relief.
    /// </summary>
    internal static class Mapgen4WorldConstraints
    {
        // World elevations run 0..100 with the sea surface at 50.
        private const double SeaLevel = 50;
        private const double WorldShare = 0.6;
        private const double MinimumMagnitude = 0.02;

        internal static float[] Create(WorldData world, float[] original, int originalSize, out int width, out int height)
        {
            width = world.width;
            height = world.height;
            float[] constraints = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int cell = y * width + x;
                    bool land = world.cells[cell] >= 0;
                    // Without stored elevations land counts as 60 and sea as 25, as the atlas does.
                    double elevation = CultivationAtlasRenderer.Value(world.elevation, cell, land ? 60 : 25);
                    // The constraint grid is read with u × (width − 1), so cell x sits at
                    // x / (width − 1) of the original.
                    double relief = Mapgen4Geometry.ConstraintAt(original, originalSize, originalSize, (double)x / (width - 1), (double)y / (height - 1));
                    double value = land
                        ? WorldShare * Clamp01((elevation - SeaLevel) / SeaLevel) + (1 - WorldShare) * Math.Max(0, relief)
                        : WorldShare * Clamp01((SeaLevel - elevation) / SeaLevel) + (1 - WorldShare) * Math.Max(0, -relief);
                    // A small floor keeps every land cell above zero and every sea cell below it.
                    value = Math.Max(MinimumMagnitude, value);
                    constraints[cell] = (float)(land ? value : -value);
                }
            }
            return constraints;
        }

        private static double Clamp01(double value)
        {
            return Math.Max(0, Math.Min(1, value));
        }
    }
}
