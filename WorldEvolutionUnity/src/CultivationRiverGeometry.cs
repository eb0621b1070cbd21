/*
 * Turns the world's per-cell river links into smoothed, variable-width river ribbons and builds a
 * Unity mesh from them. Build links each river cell to a validated downstream neighbour and sums
 * upstream cell counts in topological order, letting positive finite riverFlow values override
 * them. It then walks chains from sources and estuary mouths, turns them into points with widths,
 * and meanders, relaxes and spline-smooths them while clipping every span to land. The resulting
 * pieces collect in Paths. Mesh reads Paths, so Build must run first, and each Mesh call clears
 * and refills the shared vertex buffers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WorldEvolution.Unity
{
internal sealed class CultivationRiverGeometry
{
  /// <summary>
  /// Path points live in this 1600×900 space; LandPoint and Vertex divide by it to get back to 0..1
  /// map coordinates.
  /// </summary>
  static readonly Vector2 Domain = new Vector2(1600f, 900f);
  static readonly Color Ink = new Color(.035f, .34f, .62f, .98f);
  /// <summary>
  /// Width clamps its index to 8, so every point from index 8 onward adds 34 to the taper.
  /// </summary>
  static readonly float[] LengthProgression = { 1, 1, 2, 3, 5, 8, 13, 21, 34 };
  /// <summary>
  /// Points and Widths are parallel lists; every add in this class appends to both together.
  /// </summary>
  internal sealed class RiverPath { internal readonly List<Vector2> Points = new List<Vector2>(); internal readonly List<float> Widths = new List<float>(); }
  internal readonly List<RiverPath> Paths = new List<RiverPath>();
  readonly List<Vector3> _vertices = new List<Vector3>();
  readonly List<Vector2> _edges = new List<Vector2>();
  readonly List<Vector4> _riverCoverage = new List<Vector4>();
  readonly List<Color> _colors = new List<Color>();
  readonly List<int> _triangles = new List<int>();
  /// <summary>
  /// One land-mask value per cell, read by grid-world LandPoint; it stays null on the early return,
  /// when no chains are walked.
  /// </summary>
  float[] _landMask;
  internal int SourceSegmentCount;
  internal int SmoothedSegmentCount;

  internal static CultivationRiverGeometry Build(WorldData world)
  {
    var geometry = new CultivationRiverGeometry();
    var cells = world.cells.Length;
    // Without river flags or downstream links the geometry is left empty.
    if (world.rivers == null || world.riverDownstream == null) return geometry;
    geometry._landMask = new float[cells];
    for (var i = 0; i < cells; i++) geometry._landMask[i] = CultivationAtlasRenderer.LandMaskAtCell(world, i);
    var pred = new int[cells];
    var indegree = new int[cells];
    var accumulation = new double[cells];
    var flows = new HashSet<int>();
    // Cells already listed as map-river channel cells are excluded from land links below.
    foreach (var river in world.mapRivers ?? new MapRiverData[0])
      foreach (var cell in river.channelCells ?? new int[0]) flows.Add(cell);
    for (var i = 0; i < cells; i++) pred[i] = -1;
    for (var i = 0; i < cells; i++)
    {
      var downstream = Downstream(world, i);
      if (downstream < 0) continue;
      // A link is kept for a land river cell not in a channel, or for an estuary: a water cell
      // with a positive water-body id draining into a land river cell.
      var land = i < world.rivers.Length && world.rivers[i] && world.cells[i] >= 0 && !flows.Contains(i);
      var estuary = world.cells[i] < 0 && WaterBody(world, i) > 0 && world.cells[downstream] >= 0 && downstream < world.rivers.Length && world.rivers[downstream];
      if (!land && !estuary) continue;
      // Each cell has at most one downstream link, so pred holds the next cell downstream despite
      // its name.
      pred[i] = downstream;
      indegree[downstream]++;
    }
    var queue = new Queue<int>();
    // Kahn-style pass: each cell starts at 1 and pushes its total downstream once all its inflows
    // have arrived. For A→B→C with no other inflows, C ends at 3. Cells on a cycle never reach
    // zero and keep partial sums.
    var remaining = (int[])indegree.Clone();
    for (var i = 0; i < cells; i++)
    {
      accumulation[i] = 1;
      if (remaining[i] == 0) queue.Enqueue(i);
    }
    while (queue.Count > 0)
    {
      var i = queue.Dequeue();
      var d = pred[i];
      if (d < 0) continue;
      accumulation[d] += accumulation[i];
      if (--remaining[d] == 0) queue.Enqueue(d);
    }
    var reference = double.MaxValue;
    for (var i = 0; i < cells; i++)
    {
      // A positive, finite riverFlow replaces the counted accumulation for that cell.
      if (world.riverFlow != null && i < world.riverFlow.Length && world.riverFlow[i] > 0 && !double.IsNaN(world.riverFlow[i]) && !double.IsInfinity(world.riverFlow[i])) accumulation[i] = world.riverFlow[i];
      // Rendered reference = smallest walked land cell.
      if (pred[i] >= 0 && world.cells[i] >= 0) reference = System.Math.Min(reference, accumulation[i]);
    }
    // Falls back to 1 when no linked land cell exists, so later divisions stay defined.
    if (reference == double.MaxValue) reference = 1;
    var visitedBy = new int[cells];
    for (var i = 0; i < cells; i++) visitedBy[i] = -1;
    // For each receiving cell, records the inflowing cell with the largest flow; ties keep the
    // lower index because the test is strict. Chains only pass through a junction from this
    // primary inflow.
    for (var i = 0; i < cells; i++)
      if (pred[i] >= 0) { var t = pred[i]; var a = visitedBy[t]; if (a < 0 || accumulation[i] > accumulation[a]) visitedBy[t] = i; }
    var visited = new bool[cells];
    // Chains start at sources (no inflow) and at water cells; the second loop walks whatever those
    // starts left unvisited, such as cells on cycles.
    for (var i = 0; i < cells; i++) if (pred[i] >= 0 && (indegree[i] == 0 || world.cells[i] < 0)) geometry.Chain(world, i, pred, visitedBy, accumulation, reference, visited);
    for (var i = 0; i < cells; i++) if (pred[i] >= 0 && !visited[i]) geometry.Chain(world, i, pred, visitedBy, accumulation, reference, visited);
    return geometry;
  }

  static int WaterBody(WorldData world, int cell) => world.waterBodyIds == null || cell >= world.waterBodyIds.Length ? 0 : world.waterBodyIds[cell];

  static int Downstream(WorldData world, int cell)
  {
    // Rejects links that point out of range, back to the cell itself, or to a non-neighbour: on
    // graph worlds d must appear in the neighbour list, which BinarySearch needs to be sorted; on
    // grids it must lie within one column and one row.
    if (cell >= world.riverDownstream.Length) return -1;
    var d = world.riverDownstream[cell];
    if (d < 0 || d >= world.cells.Length || d == cell) return -1;
    if (MapWorldGeometry.IsGraph(world)) { if (System.Array.BinarySearch(MapWorldGeometry.Graph(world).Neighbors[cell], d) < 0) return -1; }
    else if (System.Math.Abs(d % world.width - cell % world.width) > 1 || System.Math.Abs(d / world.width - cell / world.width) > 1) return -1;
    return d;
  }

  static Vector2 Point(WorldData world, int cell) => Vector2.Scale(MapWorldGeometry.NormalizedCenter(world, cell), Domain);
  bool LandPoint(WorldData world, Vector2 point)
  {
    if (MapWorldGeometry.IsGraph(world))
    {
      var q = new Vector2(point.x / Domain.x, point.y / Domain.y);
      return MapWorldGeometry.CellAt(world, q) >= 0;
    }
    // The half-cell offset puts mask samples at cell centres before bilinear blending.
    var fx = point.x / Domain.x * world.width - .5f;
    var fy = point.y / Domain.y * world.height - .5f;
    var x0 = Mathf.FloorToInt(fx);
    var y0 = Mathf.FloorToInt(fy);
    var tx = fx - x0;
    var ty = fy - y0;
    var a = Mathf.Clamp(x0, 0, world.width - 1);
    var b = Mathf.Clamp(x0 + 1, 0, world.width - 1);
    var row0 = Mathf.Clamp(y0, 0, world.height - 1) * world.width;
    var row1 = Mathf.Clamp(y0 + 1, 0, world.height - 1) * world.width;
    var mask = Mathf.Lerp(Mathf.Lerp(_landMask[row0 + a], _landMask[row0 + b], tx), Mathf.Lerp(_landMask[row1 + a], _landMask[row1 + b], tx), ty);
    // The threshold sits just above 0.5, so a point halfway between a land cell (1) and a water
    // cell (0) blends to 0.5 and counts as water.
    return mask >= .5f + 1e-4f;
  }

  /// <summary>
  /// Bisects between a land point and a water point; 16 halvings leave the result within 1/65536 of
  /// the starting gap, always on the land side.
  /// </summary>
  Vector2 Shore(WorldData world, Vector2 land, Vector2 water)
  {
    for (var step = 0; step < 16; step++)
    {
      var mid = (land + water) * .5f;
      if (LandPoint(world, mid)) land = mid; else water = mid;
    }
    return land;
  }

  static float Width(float flux, int index, float factor, float sourceWidth)
  {
    // The first point ignores flux and takes twice the source width.
    if (index == 0) return sourceWidth * 2f;
    // Saturation grows as flux^0.7/500, capped at 1: flux 30 gives about 10.8/500 ≈ 0.022.
    var sat = Mathf.Min(Mathf.Pow(flux, .7f) / 500f, 1f);
    // For example, index 3 gives (3+3)/200 = 0.03 and index 10 gives (10+34)/200 = 0.22.
    var taper = (index + LengthProgression[Mathf.Min(index, LengthProgression.Length - 1)]) / 200f;
    return 2f * (factor * (taper + sat) + sourceWidth);
  }

  void Chain(WorldData world, int start, int[] next, int[] primary, double[] flow, double reference, bool[] visited)
  {
    // The walk marks cells visited and continues only while the next cell is land and this chain
    // is its primary inflow. The stopping cell is appended as an end point but not marked visited,
    // so another walk can continue from it.
    var chain = new List<int> { start };
    var i = start;
    var previous = start;
    do
    {
      if (visited[i] || next[i] < 0) break;
      visited[i] = true;
      SourceSegmentCount++;
      previous = i;
      i = next[i];
      chain.Add(i);
    } while (primary[i] == previous && world.cells[i] >= 0);
    // A single cell means the start was already visited or has no link.
    if (chain.Count < 2) return;
    var points = new List<Vector2>();
    var widths = new List<float>();
    var monotone = 0d;
    for (var c = 0; c < chain.Count; c++)
    {
      var cell = chain[c];
      var value = flow[cell];
      // Water cells borrow flow: at the start from the first land cell, elsewhere from the running
      // maximum.
      if (world.cells[cell] < 0) value = c == 0 ? flow[chain[1]] : monotone;
      // The running maximum keeps flux from dropping downstream.
      monotone = System.Math.Max(monotone, value);
      // Scales so the reference flow maps to 30; a cell with twice the reference gets 60.
      var flux = (float)(monotone / System.Math.Max(1d, reference) * 30d);
      // On graph worlds the shared edge midpoint is drawn once between the
      // two cell centres.
      if (c > 0 && MapWorldGeometry.IsGraph(world) && world.cells[cell] >= 0 && world.cells[chain[c - 1]] >= 0)
      {
        var mid = MapWorldGeometry.Graph(world).SharedEdgeMidpoint(chain[c - 1], cell);
        // Shared-edge midpoints come in cell units and are scaled by Domain over the world size.
        points.Add(new Vector2((float)mid.X * Domain.x / world.width, (float)mid.Y * Domain.y / world.height));
        widths.Add((widths[widths.Count - 1] + flux) * .5f);
      }
      points.Add(Point(world, cell));
      widths.Add(flux);
    }
    // At a water start, the first point is moved to the shoreline, and both opening widths are set
    // from the first land cell's flow.
    if (world.cells[chain[0]] < 0)
    {
      var water = points[0];
      if (MapWorldGeometry.IsGraph(world)) water = MouthWaterPoint(world, chain[1], chain[0]);
      points[0] = Shore(world, points[1], water);
      widths[0] = widths[1] = (float)(flow[chain[1]] / System.Math.Max(1d, reference) * 30d);
    }
    // At a water end, the last point moves to the shore and copies the previous width.
    if (world.cells[chain[chain.Count - 1]] < 0)
    {
      var water = points[points.Count - 1];
      if (MapWorldGeometry.IsGraph(world)) water = MouthWaterPoint(world, chain[chain.Count - 2], chain[chain.Count - 1]);
      points[points.Count - 1] = Shore(world, points[points.Count - 2], water);
      widths[widths.Count - 1] = widths[widths.Count - 2];
    }
    // Estuary-started chains begin meandering at step 1, giving wider offsets than the step 10
    // used for land starts.
    Meander(world, points, widths, world.cells[start] < 0 ? 1 : 10, chain.Count);
    // For example, widths[0] = 30 gives 30^0.9 ≈ 21.35, /500 ≈ 0.043, rounded to 0.04.
    var sourceWidth = (float)System.Math.Round(System.Math.Min(System.Math.Pow(widths[0], .9) / 500, 1), 2);
    // Per-cell pixel span constant:
    // pow(10000/cells, 0.25) * (belowWater ? 1.2 : 1).
    var constant = Mathf.Pow(10000f / world.cells.Length, .25f) * (world.cells[i] < 0 ? 1.2f : 1f);
    var maximumWidth = 0f;
    // The running maximum also fills the zero widths that Meander gives its inserted points, and
    // keeps widths non-decreasing along the path.
    for (var w = 0; w < widths.Count; w++) { maximumWidth = Mathf.Max(maximumWidth, widths[w]); widths[w] = Width(maximumWidth, w, constant, sourceWidth); }
    var path = new RiverPath(); path.Points.Add(points[0]); path.Widths.Add(widths[0]);
    for (var p = 0; p < points.Count - 1; p++)
    {
      var p0 = points[p]; var p1 = points[p + 1];
      var m0 = points[System.Math.Max(0, p - 1)]; var m1 = points[System.Math.Min(points.Count - 1, p + 2)];
      // Chord-limited Catmull-Rom, emitted as a polyline of 16 spans.
      var t0 = Vector2.ClampMagnitude((p1 - m0) * .5f, (p1 - p0).magnitude * .75f);
      // Clamping each tangent to 0.75 of the chord limits overshoot on short spans next to long
      // ones.
      var t1 = Vector2.ClampMagnitude((m1 - p0) * .5f, (p1 - p0).magnitude * .75f);
      var curve = new Vector2[17];
      var valid = true;
      var curved = false;
      for (var s = 1; s <= 16; s++)
      {
        var u = s / 16f;
        // This is the cubic Hermite form built from the two end points and the clamped tangents.
        curve[s] = p0 * (2 * u * u * u - 3 * u * u + 1) + t0 * (u * u * u - 2 * u * u + u) + p1 * (-2 * u * u * u + 3 * u * u) + t1 * (u * u * u - u * u);
        var from = points[p]; var to = points[p + 1]; var current = s == 1 ? from : curve[s - 1];
        // |cross|/|chord| is the sample's distance from the chord; the segment counts as curved
        // once any sample is more than 0.01 away.
        var ax = curve[s] - from; var dx = to - from; var cross = ax.x * dx.y - ax.y * dx.x;
        if (cross * cross > .0001f * dx.sqrMagnitude) curved = true;
        // If any sampled span leaves land, the whole segment falls back to the straight 16-span
        // version below.
        if (!SafeSpan(world, current, curve[s])) valid = false;
      }
      if (valid)
      {
        if (curved) SmoothedSegmentCount++;
        for (var s = 1; s <= 16; s++) Append(world, ref path, s == 1 ? p0 : curve[s - 1], curve[s], Mathf.Lerp(widths[p], widths[p + 1], (s - 1) / 16f), Mathf.Lerp(widths[p], widths[p + 1], s / 16f));
      }
      else for (var s = 1; s <= 16; s++) Append(world, ref path, Vector2.Lerp(p0, p1, (s - 1) / 16f), Vector2.Lerp(p0, p1, s / 16f), Mathf.Lerp(widths[p], widths[p + 1], (s - 1) / 16f), Mathf.Lerp(widths[p], widths[p + 1], s / 16f));
    }
    // The last open piece is stored; earlier pieces may already have been stored by Append at land
    // breaks.
    Add(path);
  }
  // Water-side point just past the edge shared by a land cell and its water neighbour.
  static Vector2 MouthWaterPoint(WorldData world, int landCell, int waterCell)
  {
    var shared = MapWorldGeometry.Graph(world).SharedEdgeMidpoint(landCell, waterCell);
    var edge = new Vector2((float)shared.X * Domain.x / world.width, (float)shared.Y * Domain.y / world.height);
    // The result sits 40% of the way from the shared edge towards the water cell's centre.
    return Vector2.Lerp(edge, Point(world, waterCell), .4f);
  }

  void Meander(WorldData world, List<Vector2> points, List<float> widths, int startStep, int cellCount)
  {
    // Anchors record where each original point lands in the new list, so relaxation keeps those
    // points fixed.
    var source = points.ToArray(); var sourceWidth = widths.ToArray();
    var meandered = new List<Vector2>(); var meanderedWidths = new List<float>(); var anchors = new List<int>();
    for (int p = 0, step = startStep; p < source.Length; p++, step++)
    {
      anchors.Add(meandered.Count);
      meandered.Add(source[p]); meanderedWidths.Add(sourceWidth[p]);
      if (p == source.Length - 1) break;
      var p0 = source[p]; var p1 = source[p + 1]; var d = p1 - p0; var length = d.sqrMagnitude;
      // In chains of six or more cells, segments of length 5 or less get no inserted bends.
      if (length <= 25f && cellCount >= 6) continue;
      // For example, step 1 gives 0.5 + 1 + 0.49 = 1.99, step 10 gives 1.0, and steps of 50 and
      // above about 0.5.
      var sigma = .5f + 1f / step + Mathf.Max(.5f - step / 100f, 0);
      var normal = new Vector2(-d.y, d.x).normalized * sigma;
      // Early long segments (over 8, or over 6 in chains under five cells) get an S-bend: points
      // at the thirds pushed to opposite sides by full and half offsets.
      if (step < 20 && (length > 64f || (length > 36 && cellCount < 5)))
      {
        var c1 = (p0 * 2 + p1) / 3 + normal; var c2 = (p0 + p1 * 2) / 3 - normal * .5f;
        // If a bend would leave land, nothing is inserted and the segment stays straight.
        if (!SafeSpan(world, p0, c1) || !SafeSpan(world, c1, c2) || !SafeSpan(world, c2, p1)) continue;
        meandered.Add(c1); meanderedWidths.Add(0); meandered.Add(c2); meanderedWidths.Add(0);
      }
      else
      {
        var midpoint = (p0 + p1) * .5f + normal;
        if (!SafeSpan(world, p0, midpoint) || !SafeSpan(world, midpoint, p1)) continue;
        meandered.Add(midpoint); meanderedWidths.Add(0);
      }
    }
    RelaxAcuteAngles(world, meandered, anchors);
    points.Clear(); points.AddRange(meandered);
    widths.Clear(); widths.AddRange(meanderedWidths);
  }

  static float AcuteCost(Vector2[] points, int i, int replaced, Vector2 value)
  {
    // End points have no angle and cost nothing.
    if (i <= 0 || i >= points.Length - 1) return 0;
    var a = (i - 1 == replaced ? value : points[i - 1]) - (i == replaced ? value : points[i]);
    var b = (i + 1 == replaced ? value : points[i + 1]) - (i == replaced ? value : points[i]);
    // The cost is the cosine of the angle at i, floored at 0, so only acute turns count. A
    // replaced index is evaluated at the candidate value.
    return Mathf.Max(0, Vector2.Dot(a.normalized, b.normalized));
  }

  void RelaxAcuteAngles(WorldData world, List<Vector2> points, List<int> anchors)
  {
    // Despite the name, allowed marks anchors, which never move; prev and next hold the nearest
    // anchor strictly before and after each index.
    var allowed = new bool[points.Count]; foreach (var i in anchors) allowed[i] = true;
    var prev = new int[points.Count]; var next = new int[points.Count];
    for (int i = 0, p = -1; i < points.Count; i++) { prev[i] = p; if (allowed[i]) p = i; }
    for (int i = points.Count - 1, n = -1; i >= 0; i--) { next[i] = n; if (allowed[i]) n = i; }
    for (var pass = 0; pass < 4; pass++)
    {
      var work = points.ToArray(); var moved = false;
      for (var i = 1; i < points.Count - 1; i++)
      {
        if (allowed[i]) continue; var a = prev[i]; var b = next[i]; if (a < 0 || b < 0) continue;
        var ab = work[b] - work[a]; if (ab.sqrMagnitude < 1e-6f) continue;
        // Reflects the point across the line through its surrounding anchors.
        var projected = (work[a] + ab * (Vector2.Dot(work[i] - work[a], ab) / ab.sqrMagnitude)) * 2f - work[i];
        var before = 0f; var after = 0f;
        for (var j = i - 1; j <= i + 1; j++) { before += AcuteCost(work, j, -1, Vector2.zero); after += AcuteCost(work, j, i, projected); }
        // A move is kept only if it lowers the summed acute cost at i and its two neighbours and
        // both new spans stay on land. Up to four passes run, stopping early when nothing moves.
        if (after < before - 1e-6f && SafeSpan(world, points[i - 1], projected) && SafeSpan(world, projected, points[i + 1])) { points[i] = projected; moved = true; }
      }
      if (!moved) break;
    }
  }
  bool SafeSpan(WorldData world, Vector2 a, Vector2 b)
  {
    // Checks five evenly spaced samples, ends included; water between samples is not detected.
    for (var step = 0; step <= 4; step++) if (!LandPoint(world, Vector2.Lerp(a, b, step * .25f))) return false;
    return true;
  }

  /// <summary>
  /// path is passed by ref because crossing into water stores the current piece and replaces it
  /// with a new one.
  /// </summary>
  void Append(WorldData world, ref RiverPath path, Vector2 previous, Vector2 point, float previousWidth, float width, int depth = 0)
  {
    var previousLand = LandPoint(world, previous);
    var pointLand = LandPoint(world, point);
    if (previousLand && pointLand && SafeSpan(world, previous, point))
    {
      if (path.Points.Count == 0) { path.Points.Add(previous); path.Widths.Add(previousWidth); }
      path.Points.Add(point); path.Widths.Add(width);
      return;
    }
    // A span with both ends on land but crossing water is halved recursively, down to 64 pieces at
    // depth 6, before the path is broken.
    if (previousLand && pointLand && depth < 6)
    {
      var middle = (previous + point) * .5f; var middleWidth = (previousWidth + width) * .5f;
      Append(world, ref path, previous, middle, previousWidth, middleWidth, depth + 1);
      Append(world, ref path, middle, point, middleWidth, width, depth + 1);
      return;
    }
    // Leaving land ends the piece at the shore; entering land starts the next piece at the shore;
    // a span with both ends in water is dropped.
    if (previousLand && !pointLand)
    {
      path.Points.Add(Shore(world, previous, point)); path.Widths.Add(previousWidth);
      Add(path);
    }
    else if (previousLand && pointLand) Add(path);
    path = new RiverPath();
    if (pointLand)
    {
      if (!previousLand) { path.Points.Add(Shore(world, point, previous)); path.Widths.Add(width); }
      path.Points.Add(point); path.Widths.Add(width);
    }
  }
  /// <summary>
  /// Pieces with a single point are discarded, which guarantees Ribbon at least two points.
  /// </summary>
  void Add(RiverPath path) { if (path.Points.Count > 1) Paths.Add(path); }

  internal Mesh Mesh()
  {
    // Clearing first lets repeated calls rebuild from Paths without duplicating vertices.
    _vertices.Clear(); _edges.Clear(); _riverCoverage.Clear(); _colors.Clear(); _triangles.Clear();
    foreach (var path in Paths) Ribbon(path);
    // 32-bit indices allow meshes with more than 65535 vertices.
    var mesh = new Mesh { name = "Atlas connected flow-width rivers", indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
    // UV0 holds the side marker (-1, 0 or 1); UV2 holds the normalized centre point and offset for
    // each vertex.
    mesh.SetVertices(_vertices); mesh.SetColors(_colors); mesh.SetUVs(0, _edges); mesh.SetUVs(2, _riverCoverage); mesh.SetTriangles(_triangles, 0);
    mesh.bounds = new Bounds(Vector3.one * .5f, Vector3.one * 100f);
    return mesh;
  }
  int Vertex(Vector2 point, float edge, Vector2 center, Vector2 radius)
  {
    var index = _vertices.Count;
    _vertices.Add(new Vector3(point.x / Domain.x, point.y / Domain.y, 0));
    _colors.Add(Ink); _edges.Add(new Vector2(edge, 1));
    _riverCoverage.Add(new Vector4(center.x / Domain.x, center.y / Domain.y, radius.x / Domain.x, radius.y / Domain.y));
    return index;
  }
  void Ribbon(RiverPath path)
  {
    var first = _vertices.Count;
    for (var i = 0; i < path.Points.Count; i++)
    {
      var previous = i == 0 ? path.Points[1] - path.Points[0] : path.Points[i] - path.Points[i - 1];
      var next = i == path.Points.Count - 1 ? previous : path.Points[i + 1] - path.Points[i];
      // The joint direction bisects the incoming and outgoing directions; near-reversals fall back
      // to the outgoing direction.
      var direction = (previous.normalized + next.normalized).normalized;
      if (direction.sqrMagnitude < .001f) direction = next.normalized;
      var normal = new Vector2(-direction.y, direction.x);
      var segmentNormal = new Vector2(-next.normalized.y, next.normalized.x);
      // Miter correction for the bevel-joined segment ribbon: adjacent
      // buffer rectangles join at chord angles, so wide rivers need the
      // unit-joint extent around segment turns.
      var miter = 1f / Mathf.Max(.7f, Mathf.Abs(Vector2.Dot(normal, segmentNormal)));
      var offset = normal * path.Widths[i] * .5f * miter;
      // Each point adds a left/right vertex pair at first + 2i, so consecutive pairs form the quad
      // triangulated below.
      Vertex(path.Points[i] - offset, -1, path.Points[i], offset);
      Vertex(path.Points[i] + offset, 1, path.Points[i], offset);
      if (i != 0)
      {
        var a = first + (i - 1) * 2;
        Triangle(a, a + 1, a + 3); Triangle(a, a + 3, a + 2);
      }
    }
    Cap(path.Points[0], path.Widths[0]);
    Cap(path.Points[path.Points.Count - 1], path.Widths[path.Widths.Count - 1]);
  }
  void Cap(Vector2 point, float width)
  {
    // The cap fan has its centre at edge 0 and its rim at edge 1, sized to half the path's end
    // width.
    var center = Vertex(point, 0, point, new Vector2(width * .5f, 0));
    var first = _vertices.Count;
    // Thirteen rim vertices cover angles 0 to 2π, so the first and last coincide and close the fan
    // of 12 triangles.
    for (var i = 0; i <= 12; i++)
    {
      var angle = i * Mathf.PI / 6f;
      var offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * width * .5f;
      Vertex(point + offset, 1, point, offset);
    }
    for (var i = 0; i < 12; i++) Triangle(center, first + i, first + i + 1);
  }
  void Triangle(int a, int b, int c) { _triangles.Add(a); _triangles.Add(b); _triangles.Add(c); }
}
}
