/*
 * Turns province spirit energy into map colours. Normalize maps raw energy to 0..1: 100 and above
 * gives 1, and NaN or infinity gives 0. ColorAt interpolates along a five-stop ramp that starts at
 * the paper colour. Field spreads per-province levels across land cells through four smoothing
 * passes and writes each smoothed value into the red channel of one pixel per cell.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapSpiritEnergy
    {
        internal const int Layer = 3;
        internal static readonly Color Sea = new Color32(109, 155, 174, 255);
        private static readonly Color[] Colors = {
            CultivationAtlasStyle.Paper, new Color32(218, 240, 231, 255),
            new Color32(161, 226, 222, 255), new Color32(99, 203, 209, 255), new Color32(40, 163, 182, 255)
        };

        internal static Color ColorAt(float concentration)
        {
            // With concentration .6, scaled is 2.4, so stops 2 and 3 blend at 40%. For
            // concentration 1, scaled is 4 and Min keeps i at 3, giving stop 4 at t = 1 instead of
            // reading past the array.
            float scaled = Mathf.Clamp01(concentration) * (Colors.Length - 1);
            int i = Mathf.Min(Mathf.FloorToInt(scaled), Colors.Length - 2);
            return Color.Lerp(Colors[i], Colors[i + 1], scaled - i);
        }

        internal static float Normalize(double energy)
        {
            return double.IsNaN(energy) || double.IsInfinity(energy) ? 0
                : Mathf.Clamp01((float)(energy / 100d));
        }

        internal static Color[] Field(WorldData world, Dictionary<int, float> levels)
        {
            int n = world.cells.Length;
            // Double-buffered, so each pass reads only values from the previous pass and results
            // do not depend on cell order.
            float[] source = new float[n], next = new float[n];
            for (int cell = 0; cell < n; cell++) if (world.cells[cell] >= 0 && world.provinceIds != null && cell < world.provinceIds.Length)
                    { float level; if (levels.TryGetValue(world.provinceIds[cell], out level)) source[cell] = level; }
            var graph = MapWorldGeometry.IsGraph(world) ? MapWorldGeometry.Graph(world) : null;
            for (int pass = 0; pass < 4; pass++)
            {
                for (int cell = 0; cell < n; cell++)
                {
                    if (world.cells[cell] < 0) continue;
                    float sum = 0; int count = 0;
                    if (graph != null) foreach (int neighbor in graph.Neighbors[cell])
                            { if (world.cells[neighbor] >= 0) { sum += source[neighbor]; count++; } }
                    else
                    {
                        int x = cell % world.width, y = cell / world.width;
                        for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                            {
                                if (dx == 0 && dy == 0) continue;
                                int nx = x + dx, ny = y + dy;
                                if (nx < 0 || ny < 0 || nx >= world.width || ny >= world.height) continue;
                                int neighbor = ny * world.width + nx;
                                if (world.cells[neighbor] >= 0) { sum += source[neighbor]; count++; }
                            }
                    }
                    // A cell averages its own value equally with the mean of its land neighbours;
                    // 1.0 beside a neighbour mean of 0.2 becomes 0.6. A cell with no land
                    // neighbours keeps its value.
                    next[cell] = count == 0 ? source[cell] : (source[cell] + sum / count) / 2;
                }
                var swap = source; source = next; next = swap;
            }
            Color[] pixels = new Color[n];
            for (int i = 0; i < n; i++)
                pixels[i] = world.cells[i] < 0 ? Color.clear : new Color(source[i], 1, 0, 1);
            return pixels;
        }
    }
}
