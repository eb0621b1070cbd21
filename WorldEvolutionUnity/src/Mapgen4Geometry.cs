/*
 * Loads a binary mesh of regions and triangle centres, then fills it with terrain. A constraint
 * grid is sampled at triangle centres to give elevation; the grid is built either from seeded
 * noise alone or from a WorldData grid. Wind-ordered humidity gives rainfall, and river flow comes
 * either from a priority-flood downslope pass or from tracing the world's river cells across
 * triangles. SetMapGeometry and SetRiverGeometry turn the per-region and per-triangle arrays into
 * vertex, index and river-strip data, and the surface buckets are rebuilt so HeightAtNormalized
 * can interpolate heights. Build and BuildOriginal run these steps in the required order, and
 * noise and mountain distance are cached per seed between builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Imports the generated Mapgen4 mesh topology and carries its elevation, rainfall,
    /// rivers, and rendering mesh through the shared world-generation values.
    /// </summary>
    internal sealed class Mapgen4Geometry
    {
        /// <summary>
        /// Distance added per triangle step in CalculateMountainDistance; RiverSize also uses it to
        /// scale river width.
        /// </summary>
        internal const double Spacing = 5.5;
        /// <summary>
        /// Folding factor in SetMapGeometry: a triangle centre at height h is drawn at (1 -
        /// 0.05·√h)·h, so h = 1 renders at 0.95.
        /// </summary>
        internal const double MountainFolds = 0.05;
        internal readonly int NumRegions;
        internal readonly int NumTriangles;
        internal readonly int NumSides;
        internal readonly int NumSolidSides;
        internal readonly int NumBoundaryRegions;
        /// <summary>
        /// Region points occupy 0..NumRegions-1 and triangle centres follow at NumRegions + t;
        /// Elevations, VertexData and the values in Indices use the same layout.
        /// </summary>
        internal readonly Vector2[] Positions;
        internal readonly Vector2[] VertexData;
        internal readonly float[] Elevations;
        internal readonly float[] TriangleElevations;
        internal readonly float[] RegionElevations;
        internal readonly float[] Rainfall;
        internal readonly float[] Flow;
        /// <summary>
        /// Three entries per solid side, written by SetMapGeometry as vertex indices into
        /// Positions.
        /// </summary>
        internal readonly int[] Indices;
        internal readonly int[] RegionOfSide;
        internal readonly int[] OppositeSide;
        internal readonly int[] SideOfRegion;
        internal readonly int[] PeakTriangles;
        internal readonly bool[] BoundaryTriangles;
        internal readonly float[] RegionHumidity;
        internal readonly float[] TriangleMoisture;
        internal readonly float[] TriangleFlow;
        internal readonly float[] WindSort;
        /// <summary>
        /// Order in which AssignOriginalDownslope assigned a downstream side; AssignOriginalFlow
        /// walks it backwards so upstream triangles are summed before the triangles they drain
        /// into.
        /// </summary>
        internal readonly int[] TriangleOrder;
        internal readonly int[] WindOrder;

        /// <summary>
        /// Solid triangles are the first NumSolidSides / 3 triangles, because sides come in triples
        /// per triangle.
        /// </summary>
        internal int NumSolidTriangles
        {
            get { return NumSolidSides / 3; }
        }

        /// <summary>
        /// Per triangle, a side of that triangle whose opposite side lies in the triangle water
        /// flows into. -1 means no outlet; -999 marks a triangle not yet reached during
        /// AssignOriginalDownslope.
        /// </summary>
        internal int[] Downstream
        {
            get { return _downstream; }
        }

        internal float[] RiverData { get; private set; } = new float[0];

        internal float[] OriginalConstraints { get; private set; } = new float[0];
        internal const int OriginalConstraintSize = 128;

        private readonly double[] _rx;
        private readonly double[] _ry;
        private readonly double[] _tx;
        private readonly double[] _ty;
        private readonly int[] _downstream;
        private readonly float[] _noise0;
        private readonly float[] _noise1;
        private readonly float[] _noise2;
        private readonly float[] _noise4;
        private readonly float[] _noise5;
        private readonly float[] _noise6;
        private readonly float[] _mountainDistance;
        /// <summary>
        /// Spatial grids of 64×64 cells over the 0..1000 square. Surface buckets hold offsets into
        /// Indices, and source buckets hold solid triangle ids.
        /// </summary>
        private readonly List<int>[] _surfaceBuckets = new List<int>[64 * 64];
        private readonly List<int>[] _sourceBuckets = new List<int>[64 * 64];
        private int _seed;
        /// <summary>
        /// Together with _seed, this lets AssignElevation skip rebuilding noise and mountain
        /// distance when the seed has not changed.
        /// </summary>
        private bool _noiseBuilt;
        internal float[] WorldConstraints { get; private set; } = new float[0];
        internal int WorldConstraintWidth { get; private set; }
        internal int WorldConstraintHeight { get; private set; }
        private const int BucketCount = 64;

        // Without an explicit path, the mesh-5.5 file is read from StreamingAssets.
        internal Mapgen4Geometry(string dataPath = null)
        {
            if (dataPath == null) dataPath = Path.Combine(Application.streamingAssetsPath, "Mapgen4", "mesh-5.5.bytes");
            using (BinaryReader reader = new BinaryReader(File.OpenRead(dataPath)))
            {
                // The file must start with the eight-byte ASCII tag, then six Int32 counts in the
                // order read below.
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "M4MESH01")
                    throw new InvalidDataException("Mapgen4 mesh header is invalid.");
                NumRegions = reader.ReadInt32(); NumTriangles = reader.ReadInt32();
                NumSides = reader.ReadInt32(); NumSolidSides = reader.ReadInt32();
                NumBoundaryRegions = reader.ReadInt32(); int peakCount = reader.ReadInt32();
                // Sides come in triples per triangle, so NumSides must be exactly 3 ×
                // NumTriangles; any other count is rejected before the arrays are allocated.
                if (NumRegions < 1 || NumRegions > 1000000 || NumSides != NumTriangles * 3 || NumSolidSides > NumSides)
                    throw new InvalidDataException("Mapgen4 mesh counts are invalid.");
                _rx = new double[NumRegions]; _ry = new double[NumRegions]; _tx = new double[NumTriangles]; _ty = new double[NumTriangles];
                Positions = new Vector2[NumRegions + NumTriangles];
                for (int i = 0; i < NumRegions; i++)
                {
                    _rx[i] = reader.ReadDouble(); _ry[i] = reader.ReadDouble();
                    // The last region's render position is set to the origin, while _rx and _ry
                    // keep the coordinates from the file.
                    Positions[i] = i == NumRegions - 1 ? Vector2.zero : new Vector2((float)_rx[i], (float)_ry[i]);
                }
                for (int i = 0; i < NumTriangles; i++)
                {
                    _tx[i] = reader.ReadDouble(); _ty[i] = reader.ReadDouble();
                    Positions[NumRegions + i] = new Vector2((float)_tx[i], (float)_ty[i]);
                }
                RegionOfSide = ReadInts(reader, NumSides); OppositeSide = ReadInts(reader, NumSides);
                SideOfRegion = ReadInts(reader, NumRegions); PeakTriangles = ReadInts(reader, peakCount);
                BoundaryTriangles = new bool[NumTriangles];
                for (int i = 0; i < NumTriangles; i++) BoundaryTriangles[i] = reader.ReadByte() != 0;
                // The whole stream must be consumed, so a file with extra trailing bytes is
                // rejected as well as a short one, which fails inside the reads.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Unexpected Mapgen4 mesh tail.");
            }
            VertexData = new Vector2[Positions.Length]; Elevations = new float[Positions.Length];
            TriangleElevations = new float[NumTriangles]; RegionElevations = new float[NumRegions];
            Rainfall = new float[NumRegions]; Flow = new float[NumSides];
            RegionHumidity = new float[NumRegions]; TriangleMoisture = new float[NumTriangles];
            TriangleFlow = new float[NumTriangles]; WindSort = new float[NumRegions];
            TriangleOrder = new int[NumTriangles];
            WindOrder = new int[NumRegions];
            Indices = new int[3 * NumSolidSides]; _downstream = new int[NumTriangles];
            _noise0 = new float[NumTriangles]; _noise1 = new float[NumTriangles];
            _noise2 = new float[NumTriangles]; _noise4 = new float[NumTriangles];
            _noise5 = new float[NumTriangles]; _noise6 = new float[NumTriangles];
            _mountainDistance = new float[NumTriangles];
            // Source buckets depend only on the mesh, so they are filled once here from the region
            // corners of each solid triangle. FindSourceTriangle uses them later.
            for (int t = 0; t < NumSolidTriangles; t++)
                AddToBuckets(_sourceBuckets, t, Positions[RegionOfSide[3*t]], Positions[RegionOfSide[3*t+1]], Positions[RegionOfSide[3*t+2]]);
        }

        // The loaded world becomes the terrain constraint, then elevation, rainfall and river paths are recalculated.
        internal void Build(WorldData world)
        {
            // The cell array must match width × height exactly, and a width or height below 2 is
            // rejected because ConstraintAt needs two rows and two columns to interpolate.
            if (world == null || world.width < 2 || world.height < 2 || world.cells == null || world.cells.Length != world.width * world.height)
                throw new ArgumentException("Mapgen4 needs a valid world grid.");
            int width, height;
            float[] constraints = CreateWorldConstraints(world, out width, out height);
            WorldConstraints = constraints; WorldConstraintWidth = width; WorldConstraintHeight = height;
            // In this path, rivers come from the world's river cells rather than from
            // AssignOriginalDownslope. Moisture and flow accumulation are not run here.
            AssignElevation(world.seed, constraints, width, height);
            AssignOriginalRainfall();
            AssignWorldRiverPaths(world);
            // The order matters: SetRiverGeometry reads the Flow and Downstream values written
            // above, and RebuildSurfaceBuckets indexes the Indices array that SetMapGeometry has
            // just written.
            SetMapGeometry(); SetRiverGeometry(); RebuildSurfaceBuckets();
        }

        /// <summary>Runs the mapgen4 128x128 constraint and hydrology passes.</summary>
        internal void BuildOriginal(int seed = 187)
        {
            OriginalConstraints = CreateOriginalConstraints(seed);
            AssignElevation(seed, OriginalConstraints, OriginalConstraintSize, OriginalConstraintSize);
            AssignOriginalRainfall();
            // Downslope must come before flow, because flow walks TriangleOrder in reverse.
            // Moisture must come before flow because the starting flow is computed from
            // TriangleMoisture.
            AssignOriginalDownslope();
            AssignOriginalMoisture();
            AssignOriginalFlow();
            SetMapGeometry(); SetRiverGeometry(); RebuildSurfaceBuckets();
        }

        private static float[] CreateOriginalConstraints(int seed)
        {
            float[] data = new float[OriginalConstraintSize * OriginalConstraintSize];
            Mapgen4SimplexNoise noise = new Mapgen4SimplexNoise(new Mapgen4Random(seed));
            double[] amplitudes = new double[5];
            // Octave weights are 1, 0.5, 0.25, 0.125 and 0.0625, summing to 1.9375; the summed
            // noise is later divided by this total.
            for (int frequency = 0; frequency < amplitudes.Length; frequency++) amplitudes[frequency] = Math.Pow(0.5, frequency);
            for (int y = 0; y < OriginalConstraintSize; y++)
            {
                for (int x = 0; x < OriginalConstraintSize; x++)
                {
                    // Maps the grid to [-1, 1): for x = 0 nx is -1, and for x = 64 it is 0.
                    double nx = 2.0 * x / OriginalConstraintSize - 1, ny = 2.0 * y / OriginalConstraintSize - 1;
                    double frequencyValue = 0, frequencyScale = 0;
                    for (int frequency = 0; frequency < amplitudes.Length; frequency++)
                    {
                        int scale = 1 << frequency;
                        frequencyValue += amplitudes[frequency] * noise.Sample(nx * scale, ny * scale);
                        frequencyScale += amplitudes[frequency];
                    }
                    // Chebyshev distance from the centre drives the island falloff 0.5·(0.75 -
                    // 2d²). It is 0.375 at the centre, zero near d ≈ 0.612 and -0.625 at the edge,
                    // which pushes the border towards sea.
                    double distance = Math.Max(Math.Abs(nx), Math.Abs(ny));
                    double value = 0.5 * (frequencyValue / frequencyScale + 0.5 * (0.75 - 2 * distance * distance));
                    value = Math.Max(-1.0, Math.Min(1.0, value));
                    int index = y * OriginalConstraintSize + x; data[index] = (float)value;
                    if (value > 0)
                    {
                        double coastNoise = 0.5 * noise.Sample(nx + 30, ny + 50) + 0.5 * noise.Sample(2 * nx + 33, 2 * ny + 55);
                        // On land, a second noise field lifts the value towards a mask. For
                        // example, with v = 0.1 and coastNoise = 0 the mask is 0.5, so the cell
                        // becomes max(0.1, min(0.3, 0.5)) = 0.3.
                        double mask = Math.Min(1.0, value * 5) * (1 - Math.Abs(coastNoise) / 0.5);
                        if (mask > 0) data[index] = (float)Math.Max(value, Math.Min(value * 3, mask));
                    }
                }
            }
            return data;
        }

        private void AssignOriginalRainfall()
        {
            // With the angle at zero, the wind sort key is simply each region's x coordinate.
            double angle = 0.0;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            Array.Clear(RegionHumidity, 0, RegionHumidity.Length);
            for (int i = 0; i < NumRegions; i++) { WindOrder[i] = i; WindSort[i] = (float)(_rx[i] * cos + _ry[i] * sin); }
            // Regions are processed upwind first. Ties and NaN keys are broken by region id, with
            // NaN keys sorted to the end, so the order is deterministic.
            Array.Sort(WindOrder, (r1, r2) =>
            {
                if (float.IsNaN(WindSort[r1])) return float.IsNaN(WindSort[r2]) ? r1.CompareTo(r2) : 1;
                if (float.IsNaN(WindSort[r2])) return -1;
                int order = WindSort[r1].CompareTo(WindSort[r2]);
                return order != 0 ? order : r1.CompareTo(r2);
            });
            foreach (int r in WindOrder)
            {
                int num = 0;
                int out0 = SideOfRegion[r];
                int s0 = out0;
                double humidity = 0.0;
                // Walks the ring of sides around r by following OppositeSide of the next side
                // until the start side comes round again. Only neighbours with a smaller sort key,
                // which have already been processed, add their humidity.
                do
                {
                    int r2 = RegionOfSide[s0];
                    if (WindSort[r2] < WindSort[r]) { ++num; humidity += RegionHumidity[r2]; }
                    s0 = OppositeSide[NextSide(s0)];
                } while (s0 != out0);
                double h1 = 0.0, h2 = 0.0;
                if (num > 0) { h1 = humidity / num; h2 += 0.9 * h1; }
                // Boundary regions start fully humid, and sea regions gain extra humidity in
                // proportion to their depth.
                if (r < NumBoundaryRegions) h1 = 1.0;
                if (RegionElevations[r] < 0) h1 += 0.5 * -RegionElevations[r];
                // Humidity above the capacity 1 - elevation is partly released. Half of the excess
                // leaves the air, and 90% of that released amount is added to rainfall.
                if (h1 > 1.0 - RegionElevations[r])
                {
                    double release = 0.5 * (h1 - (1.0 - RegionElevations[r]));
                    h2 += 0.9 * release; h1 -= release;
                }
                Rainfall[r] = (float)h2;
                RegionHumidity[r] = (float)h1;
            }
        }

        private void AssignOriginalDownslope()
        {
            OriginalFlatQueue queue = new OriginalFlatQueue(NumTriangles);
            int nextOrder = 0;
            // -999 marks "not yet reached", which is distinct from the -1 given to seeded
            // triangles that have no lower neighbour.
            for (int t = 0; t < NumTriangles; t++) _downstream[t] = -999;
            for (int t = 0; t < NumTriangles; t++)
            {
                // Only triangles below -0.1 seed the flood. Each one points at its lowest strictly
                // lower neighbour, or -1 if none is lower.
                if (TriangleElevations[t] >= -0.1) continue;
                int best = -1; double value = TriangleElevations[t];
                for (int j = 0; j < 3; j++)
                {
                    int side = 3 * t + j, neighbour = OppositeSide[side] / 3;
                    double next = TriangleElevations[neighbour];
                    if (next < value) { value = next; best = side; }
                }
                TriangleOrder[nextOrder++] = t; _downstream[t] = best; queue.Push(t, TriangleElevations[t]);
            }
            // Priority flood: the lowest queued triangle is popped, and each unreached neighbour
            // is set to drain into it through the neighbour's own side facing the popped triangle.
            // Every triangle is pushed exactly once, so NumTriangles pops are needed; Pop throws
            // if the seeds cannot reach the whole mesh.
            for (int visited = 0; visited < NumTriangles; visited++)
            {
                int t = queue.Pop();
                for (int j = 0; j < 3; j++)
                {
                    int side = 3 * t + j, neighbour = OppositeSide[side] / 3;
                    if (_downstream[neighbour] != -999) continue;
                    _downstream[neighbour] = OppositeSide[side];
                    TriangleOrder[nextOrder++] = neighbour;
                    queue.Push(neighbour, TriangleElevations[neighbour]);
                }
            }
        }

        private void AssignOriginalMoisture()
        {
            for (int t = 0; t < NumTriangles; t++)
            {
                double humidity = 0;
                // A triangle's moisture is the mean rainfall of its three corner regions.
                for (int j = 0; j < 3; j++) humidity += Rainfall[RegionOfSide[3 * t + j]] / 3.0;
                TriangleMoisture[t] = (float)humidity;
            }
        }

        private void AssignOriginalFlow()
        {
            Array.Clear(Flow, 0, Flow.Length);
            // Only land triangles start with flow, equal to 0.2 × moisture². For example, moisture
            // 0.5 gives 0.05.
            for (int t = 0; t < NumTriangles; t++) TriangleFlow[t] = TriangleElevations[t] >= 0 ? (float)(0.2 * TriangleMoisture[t] * TriangleMoisture[t]) : 0;
            for (int r = TriangleOrder.Length - 1; r >= 0; r--)
            {
                int t = TriangleOrder[r], down = _downstream[t];
                // Triangles with no outlet (-1) keep their flow and pass nothing on.
                if (down < 0) continue;
                int next = OppositeSide[down] / 3;
                TriangleFlow[next] = TriangleFlow[next] + TriangleFlow[t];
                Flow[down] = Flow[down] + TriangleFlow[t];
                // On land, the receiving triangle is lowered to the height of its upstream
                // triangle, so heights never rise along a river path.
                if (TriangleElevations[next] > TriangleElevations[t] && TriangleElevations[t] >= 0) TriangleElevations[next] = TriangleElevations[t];
            }
        }

        internal static float[] CreateWorldConstraints(WorldData world, out int width, out int height)
        {
            return Mapgen4WorldConstraints.Create(world,
                CreateOriginalConstraints(world.seed), OriginalConstraintSize, out width, out height);
        }

        internal void AssignElevation(int seed, float[] constraints, int width, int height)
        {
            // Mountain distance and the six noise layers depend only on the seed and the mesh, so
            // they are rebuilt only when the seed changes.
            if (!_noiseBuilt || _seed != seed)
            {
                CalculateMountainDistance(seed, 0);
                PrecalculateNoise(seed); _seed = seed; _noiseBuilt = true;
            }
            Array.Clear(TriangleElevations, 0, TriangleElevations.Length);
            // Non-solid triangles stay at 0 from the clear above. Triangle centres are divided by
            // 1000 to sample the grid in the 0..1 range.
            for (int t = 0; t < NumSolidTriangles; t++)
            {
                double constraint = ConstraintAt(constraints, width, height, _tx[t] / 1000.0, _ty[t] / 1000.0);
                // Detail noise fades as the constraint nears ±1: for a constraint of 0.9 the
                // factor is 1 - 0.6561 ≈ 0.34.
                double noise = 0.01 * (1 - constraint*constraint*constraint*constraint) *
                    (_noise4[t] + _noise5[t] / 2.0 + _noise6[t] / 4.0);
                TriangleElevations[t] = (float)(constraint + noise);
            }
            // hillHeight ≈ 891.4, so mountain = 1 - 0.01795 × distance. With Spacing 5.5 each step
            // from a peak lowers it by about 0.099, and it reaches the 0.01 floor after about ten
            // steps.
            double hillHeight = Math.Pow(2.0, 9.8);
            for (int t = 0; t < NumTriangles; t++)
            {
                double elevation = TriangleElevations[t];
                if (elevation > 0)
                {
                    double roughness = 1 - 0.5 * (1 + _noise0[t]);
                    double hill = (1 + roughness * _noise4[t] + (1 - roughness) * _noise2[t]) * 0.02;
                    if (hill < 0.01) hill = 0.01;
                    double mountain = 1 - 16 / hillHeight * _mountainDistance[t];
                    if (mountain < 0.01) mountain = 0.01;
                    // Land elevation is blended by its square. For example, 0.5 gives 0.75 × hill
                    // + 0.25 × mountain, so only high constraints reach mountain heights.
                    double amount = elevation * elevation;
                    elevation = (1 - amount) * hill + amount * mountain;
                }
                else elevation *= 1.4 + _noise1[t];
                TriangleElevations[t] = (float)Math.Max(-1, Math.Min(1, elevation));
            }
            for (int r = 0; r < NumRegions; r++)
            {
                int count = 0, side0 = SideOfRegion[r], side = side0; double sum = 0; bool sea = false;
                do
                {
                    int t = side / 3; sum += TriangleElevations[t]; sea |= TriangleElevations[t] < 0; side = OppositeSide[NextSide(side)]; count++;
                } while (side != side0);
                // A region touching any sea triangle is forced slightly below zero even if its
                // average is non-negative. This keeps coastal regions classed as water for
                // rainfall and mesh building.
                sum /= count; if (sea && sum >= 0) sum = -0.001; RegionElevations[r] = (float)sum;
            }
        }

        // Distance spreads breadth-first from the peak triangles; each newly reached neighbour
        // draws two random values that are scaled by the jaggedness.
        private void CalculateMountainDistance(int seed, double jaggedness)
        {
            for (int t = 0; t < NumTriangles; t++) _mountainDistance[t] = -1;
            List<int> q = new List<int>(NumTriangles + PeakTriangles.Length); q.AddRange(PeakTriangles);
            Mapgen4Random rng = new Mapgen4Random(seed);
            for (int qi = 0; qi < q.Count; qi++)
            {
                int t = q[qi];
                for (int ti = 0; ti < 3; ti++)
                {
                    int s = OppositeSide[3 * t + ti], t2 = s / 3;
                    if (_mountainDistance[t2] != -1) continue;
                    // In AssignElevation the jaggedness is 0, so the random draws do not change
                    // the result and each step adds exactly Spacing.
                    double distance = Spacing * (1 + jaggedness * (rng.Next() - rng.Next()));
                    _mountainDistance[t2] = (float)(_mountainDistance[t] + distance); q.Add(t2);
                }
            }
        }

        private void PrecalculateNoise(int seed)
        {
            Mapgen4SimplexNoise noise = new Mapgen4SimplexNoise(new Mapgen4Random(seed));
            for (int t = 0; t < NumTriangles; t++)
            {
                // Maps mesh coordinates 0..1000 to -1..1. Each layer uses a higher frequency and
                // its own offset.
                double nx = (_tx[t] - 500.0) / 500.0, ny = (_ty[t] - 500.0) / 500.0;
                _noise0[t] = (float)noise.Sample(nx, ny);
                _noise1[t] = (float)noise.Sample(2 * nx + 5, 2 * ny + 5);
                _noise2[t] = (float)noise.Sample(4 * nx + 7, 4 * ny + 7);
                _noise4[t] = (float)noise.Sample(16 * nx + 15, 16 * ny + 15);
                _noise5[t] = (float)noise.Sample(32 * nx + 31, 32 * ny + 31);
                _noise6[t] = (float)noise.Sample(64 * nx + 67, 64 * ny + 67);
            }
        }

        internal void SetMapGeometry()
        {
            for (int r = 0; r < NumRegions; r++)
            {
                Elevations[r] = RegionElevations[r];
                VertexData[r] = new Vector2(Elevations[r], Rainfall[r]);
            }
            for (int t = 0; t < NumTriangles; t++)
            {
                double h = TriangleElevations[t];
                Elevations[NumRegions + t] = (float)((1 - MountainFolds * Math.Sqrt(Math.Max(0, h))) * h);
                int side = 3 * t;
                // A triangle centre's second vertex component is the mean rainfall of its three
                // corner regions.
                VertexData[NumRegions + t] = new Vector2(Elevations[NumRegions + t], (float)(1.0 / 3.0 *
                    ((double)Rainfall[RegionOfSide[side]] + Rainfall[RegionOfSide[side + 1]] + Rainfall[RegionOfSide[side + 2]])));
            }
            int n = 0;
            // Each solid side emits one render triangle: the region r1, a second vertex, and the
            // centre of t1. The second vertex is normally the far region r2, but on water or river
            // sides it is the neighbouring triangle's centre t2, unless either triangle is a
            // boundary triangle.
            for (int s = 0; s < NumSolidSides; s++)
            {
                int outS = OppositeSide[s], r1 = RegionOfSide[s], r2 = RegionOfSide[outS];
                int t1 = s / 3, t2 = outS / 3;
                bool sea = RegionElevations[r1] < 0 || RegionElevations[r2] < 0 || Flow[s] > 0 || Flow[outS] > 0;
                if (BoundaryTriangles[t1] || BoundaryTriangles[t2]) sea = false;
                Indices[n++] = r1; Indices[n++] = sea ? NumRegions + t2 : r2; Indices[n++] = NumRegions + t1;
            }
        }

        private void AssignWorldRiverPaths(WorldData world)
        {
            Array.Clear(Flow, 0, Flow.Length);
            for (int t = 0; t < NumTriangles; t++) _downstream[t] = -1;
            if (world.rivers == null || world.riverDownstream == null) return;
            // The epoch stamp marks visited triangles for the current search, so the arrays are
            // not cleared between rivers.
            int[] visitedEpoch = new int[NumTriangles], parentSide = new int[NumTriangles], queue = new int[NumTriangles];
            int epoch = 0;
            for (int source = 0; source < world.cells.Length; source++)
            {
                if (source >= world.rivers.Length || !world.rivers[source] || source >= world.riverDownstream.Length) continue;
                int target = world.riverDownstream[source];
                if (target < 0 || target >= world.cells.Length) continue;
                // Cell centres map into the 0..1000 mesh space. For example, in a 100-wide grid,
                // column 3 maps to x = 3.5 × 1000 / 100 = 35.
                Vector2 sourcePoint = new Vector2((source % world.width + 0.5f) * 1000 / world.width,
                    (source / world.width + 0.5f) * 1000 / world.height);
                Vector2 targetPoint = new Vector2((target % world.width + 0.5f) * 1000 / world.width,
                    (target / world.width + 0.5f) * 1000 / world.height);
                int sourceTriangle = FindSourceTriangle(sourcePoint), targetTriangle = FindSourceTriangle(targetPoint);
                if (sourceTriangle < 0 || targetTriangle < 0 || sourceTriangle == targetTriangle) continue;
                epoch++; int head = 0, tail = 1; queue[0] = sourceTriangle; visitedEpoch[sourceTriangle] = epoch;
                // Breadth-first search over solid triangles only, stopping as soon as the target
                // is reached. parentSide records the side of the previous triangle that was
                // crossed to enter each triangle.
                while (head < tail && visitedEpoch[targetTriangle] != epoch)
                {
                    int triangle = queue[head++];
                    for (int local = 0; local < 3; local++)
                    {
                        int side = 3 * triangle + local, next = OppositeSide[side] / 3;
                        if (next >= NumSolidTriangles || visitedEpoch[next] == epoch) continue;
                        visitedEpoch[next] = epoch; parentSide[next] = side; queue[tail++] = next;
                    }
                }
                if (visitedEpoch[targetTriangle] != epoch) continue;
                // Walks back from target to source. The first path to claim a triangle's
                // downstream side keeps it; a later path that agrees adds 20 more flow, and one
                // that disagrees adds nothing there but continues its walk.
                for (int triangle = targetTriangle; triangle != sourceTriangle; )
                {
                    int side = parentSide[triangle], previous = side / 3;
                    if (_downstream[previous] < 0 || _downstream[previous] == side)
                    {
                        _downstream[previous] = side;
                        Flow[side] += 20;
                    }
                    triangle = previous;
                }
            }
        }

        private void SetRiverGeometry()
        {
            // A side needs flow of at least e^2.7 ≈ 14.9 to be drawn, so a single traced river of
            // 20 qualifies. e^-2.4 ≈ 0.091 scales the width.
            double riverStart = Math.Exp(2.7), riverCap = Math.Exp(-2.4);
            List<float> data = new List<float>();
            for (int t = 0; t < NumSolidTriangles; t++)
            {
                int down = _downstream[t];
                // A river piece is drawn only where the outgoing side and at least one incoming
                // side both reach the threshold. The incoming flow is read from the neighbour's
                // side opposite s1 or s2.
                if (down < 0 || Flow[down] < riverStart) continue;
                int s1 = NextSide(down), s2 = NextSide(s1);
                double f1 = Flow[OppositeSide[s1]], f2 = Flow[OppositeSide[s2]];
                if (f1 >= riverStart) AddRiverTriangle(data, down, s1, s2, RiverSize(down, Flow[down], riverStart, riverCap), RiverSize(s1, f1, riverStart, riverCap));
                if (f2 >= riverStart) AddRiverTriangle(data, s2, down, s1, RiverSize(s2, f2, riverStart, riverCap), RiverSize(down, Flow[down], riverStart, riverCap));
            }
            RiverData = data.ToArray();
        }

        private double RiverSize(int side, double flow, double minimumFlow, double riverWidth)
        {
            int r1 = RegionOfSide[side], r2 = RegionOfSide[NextSide(side)];
            double dx = _rx[r1] - _rx[r2], dy = _ry[r1] - _ry[r2];
            // Width grows with the square root of excess flow and is divided by the edge length.
            // For example, flow 20 gives √5.12 × 5.5 × 0.091 ≈ 1.13 before that division.
            return Math.Sqrt(flow - minimumFlow) * Spacing * riverWidth / (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Appends 12 floats per river triangle: for each of the three corner regions, x, y, width1
        /// and width2.
        /// </summary>
        private void AddRiverTriangle(List<float> output, int s1, int s2, int s3, double width1, double width2)
        {
            int r1 = RegionOfSide[s1], r2 = RegionOfSide[s2], r3 = RegionOfSide[s3];
            output.Add((float)_rx[r1]); output.Add((float)_ry[r1]); output.Add((float)width1); output.Add((float)width2);
            output.Add((float)_rx[r2]); output.Add((float)_ry[r2]); output.Add((float)width1); output.Add((float)width2);
            output.Add((float)_rx[r3]); output.Add((float)_ry[r3]); output.Add((float)width1); output.Add((float)width2);
        }

        internal float HeightAtNormalized(Vector2 point)
        {
            // Input is 0..1 on both axes and is clamped, then scaled to mesh space. If no bucket
            // or triangle contains the point, the result is 0, including before any build has
            // filled the surface buckets.
            Vector2 p = new Vector2(Mathf.Clamp01(point.x) * 1000, Mathf.Clamp01(point.y) * 1000);
            List<int> bucket = _surfaceBuckets[Bucket(p.y) * BucketCount + Bucket(p.x)];
            if (bucket == null) return 0;
            foreach (int index in bucket)
            {
                // Bucket entries are offsets into Indices, so the three vertices are read from
                // consecutive entries.
                int a = Indices[index], b = Indices[index+1], c = Indices[index+2];
                Vector3 weights;
                if (Barycentric(p, Positions[a], Positions[b], Positions[c], out weights))
                    return Elevations[a]*weights.x + Elevations[b]*weights.y + Elevations[c]*weights.z;
            }
            return 0;
        }

        private int FindSourceTriangle(Vector2 p)
        {
            List<int> bucket = _sourceBuckets[Bucket(p.y)*BucketCount + Bucket(p.x)];
            if (bucket == null) return -1;
            foreach (int t in bucket)
            {
                Vector3 weights;
                if (Barycentric(p, Positions[RegionOfSide[3*t]], Positions[RegionOfSide[3*t+1]],
                    Positions[RegionOfSide[3*t+2]], out weights)) return t;
            }
            return -1;
        }

        private void RebuildSurfaceBuckets()
        {
            // Existing lists are emptied rather than replaced. A bucket that was never allocated
            // stays null until AddToBuckets needs it.
            foreach (List<int> bucket in _surfaceBuckets) if (bucket != null) bucket.Clear();
            for (int i = 0; i < Indices.Length; i += 3)
                AddToBuckets(_surfaceBuckets, i, Positions[Indices[i]], Positions[Indices[i + 1]], Positions[Indices[i + 2]]);
        }

        private static int Bucket(float coordinate)
        {
            // Each bucket spans 1000 / 64 = 15.625 units. For example, 500 maps to bucket 32, and
            // out-of-range coordinates are clamped to 0 or 63.
            return Mathf.Clamp((int)(coordinate / 1000 * BucketCount), 0, BucketCount - 1);
        }

        /// <summary>
        /// A triangle is added to every bucket its bounding box overlaps, so lookups only need the
        /// bucket containing the query point.
        /// </summary>
        private static void AddToBuckets(List<int>[] buckets, int index, Vector2 a, Vector2 b, Vector2 c)
        {
            int minX = Bucket(Mathf.Min(a.x, Mathf.Min(b.x, c.x)));
            int maxX = Bucket(Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
            int minY = Bucket(Mathf.Min(a.y, Mathf.Min(b.y, c.y)));
            int maxY = Bucket(Mathf.Max(a.y, Mathf.Max(b.y, c.y)));
            for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
            {
                int bucket = y * BucketCount + x;
                if (buckets[bucket] == null) buckets[bucket] = new List<int>();
                buckets[bucket].Add(index);
            }
        }

        private static bool Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out Vector3 weights)
        {
            double denominator = ((double)b.y - c.y) * (a.x - c.x) + ((double)c.x - b.x) * (a.y - c.y);
            // Near-degenerate triangles are rejected and report zero weights.
            if (Math.Abs(denominator) < 1e-10) { weights = Vector3.zero; return false; }
            double wa = (((double)b.y - c.y) * (p.x - c.x) + ((double)c.x - b.x) * (p.y - c.y)) / denominator;
            double wb = (((double)c.y - a.y) * (p.x - c.x) + ((double)a.x - c.x) * (p.y - c.y)) / denominator;
            double wc = 1 - wa - wb;
            weights = new Vector3((float)wa, (float)wb, (float)wc);
            // The small negative tolerance lets points lying on a shared edge match the first
            // triangle tested, instead of falling between triangles.
            return wa >= -1e-6 && wb >= -1e-6 && wc >= -1e-6;
        }

        // Binary min-heap of triangle ids keyed by elevation for the downslope pass.
        private sealed class OriginalFlatQueue
        {
            private readonly int[] _ids;
            private readonly double[] _values;
            private int _length;
            internal OriginalFlatQueue(int capacity)
            {
                _ids = new int[capacity]; _values = new double[capacity];
            }
            internal void Push(int id, double value)
            {
                int child = _length++;
                while (child > 0)
                {
                    int parent = (child - 1) >> 1; double parentValue = _values[parent];
                    // Uses >= so a value equal to its parent's stops rising.
                    if (value >= parentValue) break; _ids[child] = _ids[parent]; _values[child] = parentValue; child = parent;
                }
                _ids[child] = id; _values[child] = value;
            }
            internal int Pop()
            {
                if (_length == 0) throw new InvalidOperationException("Mapgen4 downslope queue is empty before all triangles were visited.");
                int result = _ids[0]; --_length;
                if (_length > 0)
                {
                    // The last entry moves to the root and sifts down. Only indices below _length
                    // / 2 have children, which bounds the loop.
                    int moveId = _ids[0] = _ids[_length]; double moveValue = _values[0] = _values[_length];
                    int boundary = _length >> 1, parent = 0;
                    while (parent < boundary)
                    {
                        int child = (parent << 1) + 1, right = child + 1;
                        int selectedId = _ids[child]; double selectedValue = _values[child];
                        if (right < _length && _values[right] < selectedValue)
                        { child = right; selectedId = _ids[right]; selectedValue = _values[right]; }
                        if (selectedValue >= moveValue) break;
                        _ids[parent] = selectedId; _values[parent] = selectedValue; parent = child;
                    }
                    _ids[parent] = moveId; _values[parent] = moveValue;
                }
                return result;
            }
        }

        // Bilinearly sampled in constraint-grid space.
        internal static double ConstraintAt(float[] values, int width, int height, double x, double y)
        {
            x = Math.Max(0, Math.Min(width - 2, x * (width - 1)));
            y = Math.Max(0, Math.Min(height - 2, y * (height - 1)));
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y), index = y0 * width + x0;
            double sx = x - x0, sy = y - y0;
            double lower = values[index] * (1 - sx) + values[index+1] * sx;
            double upper = values[index+width] * (1 - sx) + values[index+width+1] * sx;
            return lower * (1 - sy) + upper * sy;
        }

        /// <summary>
        /// Sides of triangle t are 3t, 3t+1 and 3t+2, and the next side wraps within that triple: 4
        /// → 5, 5 → 3.
        /// </summary>
        private static int NextSide(int side)
        {
            return side % 3 == 2 ? side - 2 : side + 1;
        }

        private static int[] ReadInts(BinaryReader reader, int count)
        {
            int[] result = new int[count];
            for (int i = 0; i < count; i++) result[i] = reader.ReadInt32();
            return result;
        }
    }
}
