/*
 * Builds a paper-style 2D atlas from a WorldData snapshot and draws it into a viewport render
 * texture. The world is turned into textures (terrain, biomes, ownership, sect colors, provinces,
 * spirit energy, a territory edge wash) and meshes (coasts, rivers, relief symbols, Voronoi
 * surface and borders), which one command buffer draws in a fixed order. Prepare, or the
 * PrepareProgressively enumerator, must run before Render. Both compare the incoming world with a
 * saved copy of its geography and with revision counters, so only changed layers are rebuilt, and
 * _dirty records when the cached output must be redrawn. Two map shapes are handled: a regular
 * grid indexed as y * width + x, and a graph geometry whose polygons, neighbors and cell lookup
 * come from MapWorldGeometry. Political textures and the territory wash upload only dirty 32-texel
 * tiles, a greedy solver keeps neighboring sect colors apart, and Dispose destroys the textures,
 * meshes and materials the class created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using WorldEvolution;
using WorldEvolution.Maps;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Holds Unity textures, meshes, materials and a command buffer, so it must be disposed to free
    /// them. Its methods are not reentrant: the scratch lists and the dirty flag are shared across
    /// all calls.
    /// </summary>
    sealed class CultivationAtlasRenderer : IDisposable
    {
        /// <summary>
        /// Reused by every Render call; it is cleared before each recording and executed
        /// immediately, so it never holds commands between frames.
        /// </summary>
        private readonly CommandBuffer _commands =
            new CommandBuffer { name = "Cultivation 2D atlas" };

        /// <summary>
        /// _geography is a deep copy of the geography fields taken after a completed build and is
        /// what SameGeography compares against. _world is the latest prepared world, which Render,
        /// relief drawing and the ambient properties read.
        /// </summary>
        private WorldData _geography, _world;
        /// <summary>
        /// _layer starts at -1 so the first Prepare always differs from it and marks the output
        /// dirty. In Render, layer 1 clears to the ocean color and uses the geographic coast, layer
        /// 2 draws province borders, and layer 3 shows spirit energy. _selected is a sect owner id,
        /// and only values above zero count as a selection.
        /// </summary>
        private int _layer = -1, _selected;
        private bool _dirty = true, _terrainSymbolsReady;
        /// <summary>
        /// Incremented by Prepare, PrepareProgressively and Dispose. A running progressive
        /// preparation compares its captured value to this counter after each yield and stops as
        /// soon as they differ.
        /// </summary>
        private int _preparationVersion;
        private bool _preparingGeography;
        /// <summary>
        /// Country id to the color string read on the last palette pass. It is used to detect
        /// edited or removed countries and to feed the palette solver the source string for each
        /// sect.
        /// </summary>
        private readonly Dictionary<int, string> _colorNames = new();
        /// <summary>
        /// _owners and _provinceIds mirror the ownership and province arrays last written to the
        /// political textures, so the next update can diff cell by cell. _lakeIds and _lakeSurfaces
        /// record the lakes seen at the last geography build for SameLakes.
        /// </summary>
        private int[] _owners, _provinceIds, _lakeIds, _lakeSurfaces;
        private Texture2D _terrain, _classicTerrain, _biomes, _heightColors, _ownership,
            _countryColors, _provinces;
        private Material _material;
        private Texture2D _paper, _empty;
        private Mesh _background, _coast, _classicCoast, _rivers;
        /// <summary>
        /// _output is the final atlas image. _selectionMask receives a silhouette of the selected
        /// sect, which the outline pass samples; it is only allocated while a sect is selected.
        /// </summary>
        private RenderTexture _output, _selectionMask;
        /// <summary>
        /// The normalized world rectangle of the last render. Hit converts viewport clicks through
        /// it, so hits match what was last drawn.
        /// </summary>
        private Rect _view;
        /// <summary>
        /// Ratio of supersampled output pixels to requested logical pixels. A change forces a
        /// redraw because stroke widths are scaled by it in the shader.
        /// </summary>
        private Vector2 _displayPixelScale;
        private Mesh _graphSurface, _graphBorders, _graphRegions;
        private Texture2D _graphMask;
        /// <summary>
        /// For each cell, the indices into _graphBoundaryEdges of every edge touching it. This lets
        /// an ownership change visit only the edges around changed cells.
        /// </summary>
        private List<int>[] _graphEdgesByCell;
        private readonly List<GraphBoundaryEdge> _graphBoundaryEdges =
            new List<GraphBoundaryEdge>();
        /// <summary>
        /// Edges currently drawn as national borders. A sorted set keeps the mesh vertex order
        /// determined by edge index rather than by insertion history.
        /// </summary>
        private readonly SortedSet<int> _graphNationalEdges = new SortedSet<int>();
        private readonly SortedSet<int> _graphProvinceEdges = new SortedSet<int>();
        /// <summary>
        /// Scratch set rebuilt by CollectGraphDirtyEdges for each boundary pass.
        /// </summary>
        private readonly HashSet<int> _graphDirtyEdges = new HashSet<int>();
        /// <summary>
        /// Reusable mesh scratch buffers, cleared and refilled by PublishGraphBoundaryMesh so each
        /// republish does not allocate new lists.
        /// </summary>
        private readonly List<int> _graphBoundaryIndices = new List<int>();
        private readonly List<Vector3> _graphBoundaryVertices = new List<Vector3>();
        private readonly List<Color> _graphBoundaryColors = new List<Color>();
        private readonly List<Vector2> _graphBoundaryUvs = new List<Vector2>();
        private readonly List<Vector2> _graphBoundaryWidths = new List<Vector2>();
        /// <summary>
        /// Resolved display color per sect id, as produced by the palette solver and uploaded to
        /// the sect color texture.
        /// </summary>
        private readonly Dictionary<int, Color> _sectDisplayColors = new Dictionary<int, Color>();
        /// <summary>
        /// The color strings the current display palette was solved from. TrySectDisplayColor
        /// refuses to answer once a country's string no longer matches.
        /// </summary>
        private readonly Dictionary<int, string> _sectSourceColors = new Dictionary<int, string>();
        /// <summary>
        /// Minimum Oklab distance between a sect's displayed color and any already assigned
        /// neighboring sect's color for the pair to count as distinct.
        /// </summary>
        private const float MinimumSectColorDistance = 0.08f;
        private string _sectPaletteWorldId;
        /// <summary>
        /// Identity of the world the palette was solved for. A different world id, seed, size or
        /// geometry version invalidates the palette entirely.
        /// </summary>
        private int _sectPaletteSeed, _sectPaletteWidth, _sectPaletteHeight, _sectPaletteGeometry;
        private bool _sectPaletteReady;
        /// <summary>
        /// Side of the square tiles used for partial texture uploads, for both the political
        /// textures and the territory wash.
        /// </summary>
        private const int PoliticalTileSize = 32;
        /// <summary>
        /// CPU copies of the ownership, sect color and province textures. Only changed cells are
        /// rewritten, and these buffers are the source for tile uploads.
        /// </summary>
        private Color32[] _ownerPixels, _countryPixels, _provincePixels;
        /// <summary>
        /// One dirty flag per 32x32 tile of the matching texture. A flag is cleared once that tile
        /// has been uploaded.
        /// </summary>
        private bool[] _ownerTiles, _countryTiles, _provinceTiles;
        /// <summary>
        /// Reusable copy buffers keyed by pixel count. Interior tiles share the 1024-pixel buffer,
        /// and clipped edge tiles get their own smaller sizes.
        /// </summary>
        private readonly Dictionary<int, Color32[]> _politicalTileBuffers =
            new Dictionary<int, Color32[]>();
        /// <summary>
        /// Colors as last written to the sect color texture. Diffing a new palette against them
        /// finds the owners whose pixels must be rewritten.
        /// </summary>
        private readonly Dictionary<int, Color32> _uploadedSectColors =
            new Dictionary<int, Color32>();
        private readonly HashSet<int> _changedPaletteOwners = new HashSet<int>();
        private readonly List<int> _changedOwnerCells = new List<int>();
        private readonly List<int> _changedProvinceCells = new List<int>();
        /// <summary>
        /// Revisions seen at the last political update. Zero means unknown and never counts as a
        /// match.
        /// </summary>
        private long _ownershipRevision, _provinceRevision, _paletteRevision;

        private Texture2D _spiritEnergy, _spiritColors;
        private int[] _spiritProvinceIds;
        /// <summary>
        /// Normalized spirit level per province id at the last spirit texture build, used to detect
        /// changed levels.
        /// </summary>
        private readonly Dictionary<int, float> _spiritLevels = new Dictionary<int, float>();

        // Procedural relief symbols are derived data and rebuild with geography.
        private Mesh _terrainSymbols;
        /// <summary>
        /// Hash of present settlements at the last relief build. A change rebuilds only relief
        /// symbols, because settlements act as placement obstacles.
        /// </summary>
        private int _terrainSiteHash;
        /// <summary>
        /// One batched mesh and one material per relief kind, indexed by the ReliefKind value.
        /// </summary>
        private readonly Mesh[] _reliefMeshes = new Mesh[5];
        private readonly Material[] _reliefMaterials = new Material[5];
        private static readonly Color Ocean = new Color32(35, 137, 205, 255);
        private static readonly Color Paper = CultivationAtlasStyle.Paper;
        /// <summary>
        /// Resource names whose order matches the ReliefKind values 0 to 4. BuildReliefArtwork
        /// indexes both this array and the mesh arrays by kind.
        /// </summary>
        private static readonly string[] ReliefAssets = new[]
        {
            "Hill",
            "Ridge",
            "SnowRidge",
            "DeciduousForest",
            "ConiferForest"
        };
        private ReliefSymbol[] _reliefSymbols = Array.Empty<ReliefSymbol>();
        /// <summary>
        /// Fallback vector paths, loaded once and shared by all instances because they are static.
        /// </summary>
        private static string _mountainSymbol, _forestSymbol;
        private Texture2D _territoryWash;
        private readonly List<TerritoryWashSegment> _washSegments = new List<TerritoryWashSegment>();
        /// <summary>
        /// Indices into _washSegments grouped by changed cell and by wash texture tile. The second
        /// lets a dirty tile recompute from only the segments that reach it.
        /// </summary>
        private List<int>[] _washSegmentsByCell, _washSegmentsByTile;
        private bool[] _washDirtyTiles;
        /// <summary>
        /// Squared distance in atlas units from each wash texel to the nearest counted boundary,
        /// kept so that dirty tiles can be recomputed in place.
        /// </summary>
        private float[] _territoryDistances;
        private Color32[] _territoryWashPixels;
        /// <summary>
        /// The wash texture is 1024x576 over the 1600x900 atlas space, so each texel spans 1.5625
        /// atlas units on both axes.
        /// </summary>
        private const int TerritoryWashTextureWidth = 1024;
        private const int TerritoryWashTextureHeight = 576;
        /// <summary>
        /// The wash fades from full at a boundary to zero at this many atlas units inward.
        /// </summary>
        private const float TerritoryWashWidth = 10f;
        /// <summary>
        /// Build and draw counters exposed to the assembly. The renderer only writes them and never
        /// reads them back.
        /// </summary>
        internal int GeometryBuildCount { get; private set; }
        internal int ViewRenderCount { get; private set; }
        internal int MountainCount { get; private set; }
        internal int RiverSegmentCount { get; private set; }
        internal int RiverPathCount { get; private set; }
        internal int SmoothedRiverSegmentCount { get; private set; }

        /// <summary>
        /// Synchronous preparation. It decides what changed since the last call and rebuilds only
        /// that: full geography, only relief symbols, political textures, and spirit energy when
        /// layer 3 is shown. It then records the world, layer and selection for Render. It throws
        /// if the atlas shader or paper texture cannot be loaded.
        /// </summary>
        internal void Prepare(WorldData world, int layer, int selected)
        {
            // Bumping the version makes any in-flight PrepareProgressively enumerator stop at its
            // next step, so it cannot overwrite what this call builds.
            _preparationVersion++;
            _preparingGeography = false;
            EnsureMaterial();
            var geographyChanged = !SameGeography(world);
            // When geography is the same but the set of present settlements or capitals moved,
            // only the relief symbols are replanned, because those sites are obstacles for them.
            if (geographyChanged) BuildGeography(world);
            else if (_terrainSiteHash != TerrainSiteHash(world)) BuildTerrainSymbols(world);
            // A geography rebuild forces a full political rebuild, because the political textures
            // and boundary caches are sized and indexed by the world's cells.
            PreparePolitics(world, geographyChanged);
            // Spirit energy is computed only while layer 3 is active. Other layers leave it stale
            // until it is next shown.
            if (layer == 3) UpdateSpiritEnergy(world, geographyChanged);
            if (_layer != layer || _selected != selected) _dirty = true;
            _world = world; _layer = layer; _selected = selected;
        }

        /// <summary>
        /// Creates the shared atlas material once and loads its paper texture and style colors. It
        /// also builds the unit-square background mesh, a 256-entry height color ramp and a 1x1
        /// transparent placeholder. Later calls return at once because the material already exists.
        /// </summary>
        private void EnsureMaterial()
        {
            if (_material) return;
            var shader = Resources.Load<Shader>("CultivationAtlas");
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("Cultivation atlas shader is unavailable.");
            _material =
                new Material(shader) { name = "Geographic cultivation atlas", hideFlags = HideFlags.HideAndDontSave };
            _paper = Resources.Load<Texture2D>("MapStyles/XuanPaper");
            if (_paper == null) throw new InvalidOperationException("The cultivation atlas paper material is missing.");
            _material.SetTexture("_AtlasPaper", _paper);
            _material.SetVector("_AtlasPaperSettings", CultivationAtlasStyle.PaperSettings);
            _material.SetColor("_AtlasPaperColor", CultivationAtlasStyle.Paper);
            _material.SetColor("_AtlasSeaColor", CultivationAtlasStyle.Sea);
            _material.SetColor("_AtlasBorderInk", CultivationAtlasStyle.BorderInk);
            _material.SetColor("_AtlasRiverInk", CultivationAtlasStyle.RiverInk);
            _material.SetColor("_AtlasCinnabar", CultivationAtlasStyle.Cinnabar);

            // Drawn in a 1x1 coordinate space, so the quad covers exactly the normalized range 0
            // to 1 that the shader maps through the view.
            var backdrop = new CultivationAtlasDrawing(1, 1, false);
            backdrop.Polygon(new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }, Color.white, false);
            _background = backdrop.Build("Atlas background");
            _heightColors = FloatTexture(256, 1, "FMG continuous natural color scale");
            var heightColors = new Color[256];
            // Dividing by 255 makes entry 0 sample the palette at 0 and entry 255 sample it at 1.
            for (var i = 0; i < heightColors.Length; i++)
                heightColors[i] = CultivationAtlasPalette.Natural(i / (heightColors.Length - 1f));
            _heightColors.SetPixels(heightColors); _heightColors.Apply(false, false);
            _material.SetColor("_AtlasRockColor", CultivationAtlasPalette.Biome(6));
            _material.SetColor("_AtlasSnowColor", CultivationAtlasPalette.Biome(7));
            // Bound in place of political textures that have not been built yet, so the shader
            // always has a valid texture to sample.
            _empty = Texture(1, 1, "Atlas layers awaiting preparation", FilterMode.Point);
            _empty.SetPixel(0, 0, Color.clear); _empty.Apply(false, false);
        }

        /// <summary>
        /// Decides whether cached geography can be kept. Identity fields are checked first. If both
        /// worlds carry a positive geography revision, the revision alone decides. Otherwise the
        /// river hash, land mask, every geography array and the lakes are compared element by
        /// element.
        /// </summary>
        private bool SameGeography(WorldData world)
        {
            if (_geography == null || world.worldId != _geography.worldId ||
                world.seed != _geography.seed || world.width != _geography.width ||
                world.height != _geography.height ||
                world.mapGeometryVersion != _geography.mapGeometryVersion ||
                world.coastlineVersion != _geography.coastlineVersion ||
                world.ecologyVersion != _geography.ecologyVersion) return false;
            // A positive revision on both sides is trusted without scanning arrays, so a world
            // that changes geography must also bump its revision.
            if (world.geographyRevision > 0 && _geography.geographyRevision > 0)
                return world.geographyRevision == _geography.geographyRevision;
            GeographyComparisonCount++;
            if (world.cells.Length != _geography.cells.Length ||
                AuthoredRiverHash(world) != AuthoredRiverHash(_geography)) return false;
            // Only the land or water sign of each cell matters here; owner changes on land are
            // political and are handled by PreparePolitics.
            for (var i = 0; i < world.cells.Length; i++)
                if ((world.cells[i] >= 0) != (_geography.cells[i] >= 0)) return false;
            return Equal(world.elevation, _geography.elevation) &&
                Equal(world.temperature, _geography.temperature) &&
                Equal(world.moisture, _geography.moisture) &&
                Equal(world.biomes, _geography.biomes) &&
                Equal(world.rivers, _geography.rivers) &&
                Equal(world.riverDownstream, _geography.riverDownstream) &&
                Equal(world.riverFlow, _geography.riverFlow) &&
                Equal(world.waterBodyIds, _geography.waterBodyIds) &&
                Equal(world.landforms, _geography.landforms) &&
                Equal(world.ecoBiomes, _geography.ecoBiomes) &&
                Equal(world.snowCover, _geography.snowCover) && SameLakes(world);
        }

        /// <summary>
        /// Compares lakes against what the last build recorded. A null lake entry counts as id 0
        /// with surface 50, the same defaults BuildGeographyTextures stores.
        /// </summary>
        private bool SameLakes(WorldData world)
        {
            var count = world.lakes == null ? 0 : world.lakes.Length;
            if (_lakeIds == null || _lakeIds.Length != count) return false;
            for (var i = 0; i < count; i++)
                if (_lakeIds[i] != (world.lakes[i]?.id ?? 0) ||
                    _lakeSurfaces[i] != (world.lakes[i]?.surfaceElevation ?? 50)) return false;
            return true;
        }

        /// <summary>
        /// Element-wise equality where the same reference counts as equal and one null side counts
        /// as different. Two nulls are caught by the first reference check.
        /// </summary>
        private static bool Equal(int[] a, int[] b)
        {
            if (a == b) return true;
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        private static bool Equal(bool[] a, bool[] b)
        {
            if (a == b) return true;
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        private static bool Equal(double[] a, double[] b)
        {
            if (a == b) return true;
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            // double.Equals is used instead of == so a NaN compares equal to a NaN and does not
            // force a rebuild on every call.
            for (var i = 0; i < a.Length; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }

        /// <summary>
        /// Full geography rebuild, in dependency order. BuildGraphGeography refreshes
        /// MapWorldGeometry's coast before BuildCoasts reads it, and SaveGeography runs last so the
        /// saved copy only exists after a complete build.
        /// </summary>
        private void BuildGeography(WorldData world)
        {
            ResetGeography(); BuildGeographyTextures(world); BuildClassicGeography(world);
            BuildGraphGeography(world);
            BuildCoasts(world); _rivers = BuildRivers(world); BuildTerrainSymbols(world); _terrainSymbolsReady = true;
            SaveGeography(world);
        }

        /// <summary>
        /// Builds two per-cell half-float textures. Geography holds the land mask, smoothed relief,
        /// water basin depth and a land flag. Biomes holds the biome color, with alpha as a cold or
        /// snow flag. It also records lake ids and surfaces for SameLakes.
        /// </summary>
        private void BuildGeographyTextures(WorldData world)
        {
            // The spirit texture is sized to the old world, so it is dropped here and rebuilt on
            // the next layer 3 preparation.
            Destroy(_spiritEnergy); _spiritEnergy = null;
            var cellCount = world.cells.Length;
            var lakeSurfaces = new Dictionary<int, int>();
            var lakeCount = world.lakes == null ? 0 : world.lakes.Length;
            _lakeIds = new int[lakeCount]; _lakeSurfaces = new int[lakeCount];
            for (var i = 0; i < lakeCount; i++)
            {
                var lake = world.lakes[i];
                _lakeIds[i] = lake != null ? lake.id : 0;
                _lakeSurfaces[i] = lake != null ? lake.surfaceElevation : 50;
                if (lake != null) lakeSurfaces[lake.id] = lake.surfaceElevation;
            }
            var geography = new Color[cellCount];
            var biomes = new Color[cellCount];
            for (var cell = 0; cell < cellCount; cell++)
            {
                var land = world.cells[cell] >= 0;
                // Missing elevation defaults to 60 on land and 25 on water.
                var value = Value(world.elevation, cell, land ? 60 : 25);
                var waterBody = Value(world.waterBodyIds, cell, 0);
                var lakeSurface = lakeSurfaces.TryGetValue(waterBody, out var surface) ? surface : 50;
                var relief = land ? LandHeight(world, cell) : 0f;
                // Basin depth is how far the bed lies below its water body's surface, scaled by
                // 50. For example, a lake surface of 50 over an elevation of 25 gives (50 - 25) /
                // 50 = 0.5, and water above its surface clamps to 0.
                var basin = land ? 0f : Mathf.Clamp01((lakeSurface - value) / 50f);
                geography[cell] = new Color(
                    LandMaskAtCell(world, cell), relief, basin, land ? 1 : 0);
                var biome = Value(world.biomes, cell, 1);
                var precise = HasEcology(world);
                var color = precise
                    ? CultivationAtlasPalette.Ecology(world.ecoBiomes[cell])
                    : CultivationAtlasPalette.Biome(biome);
                // With ecology data the alpha is the saved snow cover. Otherwise it is 1 for biome
                // 7 or a temperature at or below 19. For example, biome 3 at temperature 20 gives
                // 0, and at 19 gives 1.
                color.a = precise
                    ? (world.snowCover[cell] ? 1 : 0)
                    : biome != 7 && Value(world.temperature, cell, 50) > 19
                        ? 0 : 1;
                // Water cells get a fully transparent biome texel.
                biomes[cell] = land ? color : Color.clear;
            }
            Destroy(_terrain);
            _terrain = FloatTexture(world.width, world.height, "Atlas geography (north at row zero)");
            _terrain.SetPixels(geography); _terrain.Apply(false, false);
            Destroy(_biomes);
            _biomes = FloatTexture(world.width, world.height, "FMG biome colors and saved cold climate");
            _biomes.SetPixels(biomes); _biomes.Apply(false, false);
        }

        /// <summary>
        /// Rebuilds both coastline meshes, the geographic one used on layer 1 and the classic paper
        /// one used on the other layers.
        /// </summary>
        private void BuildCoasts(WorldData world)
        {
            Destroy(_coast); Destroy(_classicCoast);
            _coast = BuildCoast(world, false);
            _classicCoast = BuildCoast(world, true);
            _dirty = true;
        }

        /// <summary>
        /// Stores deep copies of the geography arrays. Later in-place edits to the world's arrays
        /// therefore show up as differences in SameGeography instead of silently matching a shared
        /// reference. Lakes are not copied here because _lakeIds and _lakeSurfaces already record
        /// them.
        /// </summary>
        private void SaveGeography(WorldData world)
        {
            _geography = new WorldData
            {
                worldId = world.worldId, geographyRevision = world.geographyRevision, seed = world.seed,
                width = world.width, height = world.height,
                mapGeometryVersion = world.mapGeometryVersion,
                mapRivers = (world.mapRivers ?? new MapRiverData[0]).Select(r =>
                    new MapRiverData { id = r.id, channelCells = r.channelCells == null ? null : (int[])r.channelCells.Clone() }).ToArray(),
                coastlineVersion = world.coastlineVersion,
                ecologyVersion = world.ecologyVersion,
                cells = (int[])world.cells.Clone(), elevation = Clone(world.elevation), temperature = Clone(world.temperature),
                moisture = Clone(world.moisture), biomes = Clone(world.biomes),
                landforms = Clone(world.landforms), ecoBiomes = Clone(world.ecoBiomes),
                snowCover = world.snowCover == null ? null : (bool[])world.snowCover.Clone(),
                rivers = world.rivers == null ? null : (bool[])world.rivers.Clone(),
                riverDownstream = Clone(world.riverDownstream),
                riverFlow = world.riverFlow == null ? null : (double[])world.riverFlow.Clone(),
                waterBodyIds = Clone(world.waterBodyIds)
            };
            GeometryBuildCount++; _dirty = true;
        }
        private static int[] Clone(int[] source) => source == null ? null : (int[])source.Clone();

        /// <summary>
        /// Order-sensitive hash over authored river ids and their channel cells. unchecked lets the
        /// multiply-add wrap on overflow instead of throwing.
        /// </summary>
        private static int AuthoredRiverHash(WorldData world)
        {
            unchecked
            {
                var hash = 17;
                foreach (var river in world.mapRivers ?? new MapRiverData[0])
                {
                    hash = hash * 31 + river.id;
                    foreach (var cell in river.channelCells ?? new int[0]) hash = hash * 31 + cell;
                }
                return hash;
            }
        }

        /// <summary>
        /// Ecology data is used only at version 1 and only when all three ecology arrays are
        /// present and exactly one entry per cell. Otherwise the code falls back to the older biome
        /// and elevation fields.
        /// </summary>
        internal static bool HasEcology(WorldData world) =>
            world.ecologyVersion == 1 &&
            world.landforms != null && world.landforms.Length == world.cells.Length &&
            world.ecoBiomes != null && world.ecoBiomes.Length == world.cells.Length &&
            world.snowCover != null && world.snowCover.Length == world.cells.Length;

        /// <summary>
        /// Reads an optional per-cell array, returning the fallback when the array is null or
        /// shorter than the index. The index is assumed to be non-negative.
        /// </summary>
        internal static int Value(int[] values, int index, int fallback) =>
            values == null || index >= values.Length ? fallback : values[index];

        /// <summary>
        /// Builds the classic paper texture. Land height (elevation - 50) / 50 and a land indicator
        /// are blurred three times, and height is then divided by blurred land so the result is the
        /// mean height over land only. For example, blurred height 0.3 over blurred land 0.5 gives
        /// 0.6. Channels hold the land mask, that height and moisture / 100.
        /// </summary>
        private void BuildClassicGeography(WorldData world)
        {
            var cellCount = world.cells.Length;
            var height = new float[cellCount];
            var land = new float[cellCount];
            for (var cell = 0; cell < cellCount; cell++) if (world.cells[cell] >= 0)
                {
                    land[cell] = 1;
                    height[cell] = Mathf.Clamp01((Value(world.elevation, cell, 60) - 50) / 50f);
                }
            for (var pass = 0; pass < 3; pass++)
            {
                height = ClassicBlur(height, world.width, world.height);
                land = ClassicBlur(land, world.width, world.height);
            }
            var pixels = new Color32[cellCount];
            for (var cell = 0; cell < cellCount; cell++)
                pixels[cell] = new Color(LandMaskAtCell(world, cell), land[cell] > 0 ? height[cell] / land[cell] : 0,
                    Value(world.moisture, cell, 50) / 100f, 1);
            Destroy(_classicTerrain);
            _classicTerrain = Texture(world.width, world.height, "Classic paper-map height wash and moisture", FilterMode.Bilinear);
            _classicTerrain.SetPixels32(pixels); _classicTerrain.Apply(false, false);
        }

        /// <summary>
        /// One 3x3 box blur pass. Samples outside the grid are skipped and the divisor counts only
        /// in-bounds samples, so a corner averages 4 values and an edge cell averages 6.
        /// </summary>
        private static float[] ClassicBlur(float[] source, int width, int height)
        {
            var result = new float[source.Length];
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
                {
                    float total = 0; var count = 0;
                    for (var oy = -1; oy <= 1; oy++) for (var ox = -1; ox <= 1; ox++)
                        {
                            var nx = x + ox; var ny = y + oy;
                            if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                            total += source[ny * width + nx]; count++;
                        }
                    result[y * width + x] = total / count;
                }
            return result;
        }

        /// <summary>
        /// Smoothed land relief for a cell: half its own normalized height plus half the mean of
        /// its land neighbors. For example, elevation 70 gives own 0.4, and with neighbors
        /// averaging 0.8 the result is 0.6. A cell with no land neighbors keeps its own value.
        /// </summary>
        private static float LandHeight(WorldData world, int cell)
        {
            var x = cell % world.width;
            var y = cell / world.width;
            float total = 0; var count = 0;
            var own = Mathf.Clamp01((Value(world.elevation, cell, 60) - 50) / 50f);
            // Graph worlds use the graph's neighbor lists; grid worlds use the eight surrounding
            // cells.
            if (MapWorldGeometry.IsGraph(world))
            {
                foreach (var other in MapWorldGeometry.Graph(world).Neighbors[cell]) if (world.cells[other] >= 0)
                    {
                        total += Mathf.Clamp01((Value(world.elevation, other, 60) - 50) / 50f); count++;
                    }
                return count == 0 ? own : (own + total / count) * 0.5f;
            }
            for (var oy = -1; oy <= 1; oy++) for (var ox = -1; ox <= 1; ox++)
                {
                    if (ox == 0 && oy == 0) continue;
                    if (Land(world, x + ox, y + oy))
                    {
                        total += Mathf.Clamp01(
                            (Value(world.elevation, (y + oy) * world.width + x + ox, 60) - 50) / 50f);
                        count++;
                    }
                }
            return count == 0 ? own : (own + total / count) * 0.5f;
        }

        /// <summary>
        /// Grid coastline by marching squares. Each square joins four cell-center samples of the
        /// smoothed Mask, and a segment is emitted wherever the 0.5 level crosses an edge.
        /// Coordinates are in 1600x900 atlas units. The loop starts at -1 so squares straddling the
        /// map border are included.
        /// </summary>
        private Mesh BuildCoast(WorldData world, bool classic)
        {
            if (MapWorldGeometry.IsGraph(world)) return BuildGraphCoast(world, classic);
            var drawing = new CultivationAtlasDrawing(1600,
                900, false);
            float sx = 1600f / world.width, sy = 900f / world.height;
            for (var y = -1; y < world.height; y++) for (var x = -1; x < world.width; x++)
                {
                    var a = Mask(world, x, y); var b = Mask(world, x + 1, y);
                    var c = Mask(world, x + 1, y + 1); var d = Mask(world, x, y + 1);
                    var points = new[] {
                    new Vector2((x+.5f)*sx,(y+.5f)*sy), new Vector2((x+1.5f)*sx,(y+.5f)*sy),
                    new Vector2((x+1.5f)*sx,(y+1.5f)*sy), new Vector2((x+.5f)*sx,(y+1.5f)*sy)};
                    var crossings = new List<Vector2>(4);
                    var values = new[] { a, b, c, d };
                    for (var edge = 0; edge < 4; edge++)
                        if ((values[edge] >= .5f) != (values[(edge+1) % 4] >= .5f))
                            crossings.Add(Vector2.Lerp(points[edge], points[(edge+1) % 4], (.5f-values[edge])/(values[(edge+1) % 4]-values[edge])));
                    // Crossings are paired in edge order. A saddle square with four crossings
                    // yields two separate segments (0 to 1, 2 to 3).
                    for (var segment = 0; segment + 1 < crossings.Count; segment += 2)
                    {
                        var line = new[] { crossings[segment], crossings[segment + 1] };
                        // The classic style lays a wide pale stroke and then a narrower dark
                        // stroke over it, giving an inked line with a halo.
                        if (classic) { drawing.Stroke(line, 2.4f, new Color(.76f, .65f, .39f, .62f), false); drawing.Stroke(line, 1.15f,
                            new Color(.29f, .3f, .23f, .94f), false); }
                        else drawing.Stroke(line, 1.2f, new Color(.1f, .31f, .36f, .88f), false);
                    }
                }
            return drawing.Build(classic ? "Classic paper coastline isolines" : "Geographic coastline isolines");
        }

        /// <summary>
        /// Builds river geometry through CultivationRiverGeometry and copies its segment and path
        /// counts into the diagnostic properties.
        /// </summary>
        private Mesh BuildRivers(WorldData world)
        {
            var geometry = CultivationRiverGeometry.Build(world);
            RiverSegmentCount = geometry.SourceSegmentCount;
            RiverPathCount = geometry.Paths.Count;
            SmoothedRiverSegmentCount = geometry.SmoothedSegmentCount;
            return geometry.Mesh();
        }

        private static bool Land(WorldData world, int x, int y)
        {
            return x >= 0 && y >= 0 && x < world.width && y < world.height
                && world.cells[y * world.width + x] >= 0;
        }
        /// <summary>
        /// Smoothed land value for grid coastlines: 0.6 for a land cell, plus 0.075 per land
        /// orthogonal neighbor and 0.025 per land diagonal neighbor. The maximum is 1.0. An
        /// isolated land cell scores 0.6 and stays above the 0.5 coast level, while a water cell
        /// surrounded by land scores 0.4 and stays below it.
        /// </summary>
        private static float Mask(WorldData world, int x, int y)
        {
            float value = Land(world, x, y) ? 0.6f : 0;
            for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    if (Land(world, x + dx, y + dy)) value += (dx == 0 || dy == 0) ? 0.075f : 0.025f;
                }
            return value;
        }

        /// <summary>
        /// 8-bit RGBA texture without mipmaps, created as linear and clamped, hidden and not saved
        /// with the scene, so it must be destroyed explicitly.
        /// </summary>
        private static Texture2D Texture(int width, int height, string name, FilterMode filter)
        {
            var value = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = name };
            value.filterMode = filter; value.wrapMode = TextureWrapMode.Clamp; value.hideFlags = HideFlags.HideAndDontSave;
            return value;
        }

        /// <summary>
        /// Half-float variant for fractional data such as relief, basin depth and spirit energy,
        /// filtered bilinearly.
        /// </summary>
        private static Texture2D FloatTexture(int width, int height, string name)
        {
            var value = new Texture2D(width, height, TextureFormat.RGBAHalf, false, true) { name = name };
            value.filterMode = FilterMode.Bilinear; value.wrapMode = TextureWrapMode.Clamp;
            value.hideFlags = HideFlags.HideAndDontSave; return value;
        }

        /// <summary>
        /// Draws the prepared world into a cached render texture and returns it, or returns null
        /// before any preparation. The output is supersampled so its longest side reaches at least
        /// 2048 pixels, capped at 4096. The render target and selection mask are recreated on size
        /// changes. When nothing is dirty and the view is unchanged, the previous image is returned
        /// without redrawing.
        /// </summary>
        internal RenderTexture Render(Rect view, int width, int height)
        {
            if (_world == null) return null;
            var logicalWidth = Mathf.Max(1, width); var logicalHeight = Mathf.Max(1, height);
            // For example, an 800x450 request gets scale 2048 / 800 = 2.56 and renders at
            // 2048x1152, while a 3000-pixel side gives a scale below 1, which is raised to 1.
            var displayScale = Mathf.Max(1f, 2048f / Mathf.Max(width, height));
            width = Mathf.Clamp(Mathf.RoundToInt(width * displayScale), 1, 4096);
            height = Mathf.Clamp(Mathf.RoundToInt(height * displayScale), 1, 4096);
            var displayPixelScale = new Vector2(
                (float)width / logicalWidth, (float)height / logicalHeight);
            if (_displayPixelScale != displayPixelScale)
            {
                _displayPixelScale = displayPixelScale; _dirty = true;
            }
            if (_output == null || _output.width != width || _output.height != height)
            {
                Destroy(_output);
                _output = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear)
                { name = "Cultivation 2D atlas viewport", filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                _output.Create(); _dirty = true;
            }
            if (_selected > 0 && (_selectionMask == null || _selectionMask.width != width || _selectionMask.height != height))
            {
                Destroy(_selectionMask);
                _selectionMask = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear)
                { name = "Atlas selected sect silhouette", filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                _selectionMask.Create(); _dirty = true;
            }
            // Cached output is reused only when neither state nor view changed since the last
            // draw.
            if (!_dirty && _view == view) return _output;
            _view = view;
            _material.SetVector("_AtlasView", new Vector4(view.x, view.y, view.width, view.height));
            _material.SetMatrix("_AtlasProjection",
                GL.GetGPUProjectionMatrix(Matrix4x4.identity, true));
            _material.SetVector("_AtlasSize", new Vector4(_world.width, _world.height, 1f / _world.width, 1f / _world.height));
            _material.SetVector("_AtlasOutputSize",
                new Vector4(width, height, displayPixelScale.x, displayPixelScale.y));
            var activeLayer = _layer == 3 &&
                _spiritEnergy == null ? 0 : _layer;
            _material.SetFloat("_AtlasLayer", activeLayer);
            // The selection is encoded the same way as the ownership texture so the shader can
            // compare them texel by texel.
            var selected = _selected > 0 ? MapVisualRenderer.EncodeOwner(_selected) : new Color32(0, 0, 0, 0);
            // Strokes thin as the view zooms in. The full view gives 1, and a view a quarter of
            // the map wide gives 0.25.
            _material.SetFloat("_AtlasStrokeScale", Mathf.Min(1, Mathf.Min(view.width, view.height)));
            _material.SetVector("_AtlasSelected", (Color)selected);
            _material.SetTexture("_AtlasGeography", _terrain);
            _material.SetTexture("_AtlasBiomes", _biomes);
            _material.SetTexture("_AtlasHeightColors", _heightColors);
            _material.SetTexture("_AtlasClassicGeography", _classicTerrain);
            _material.SetTexture("_AtlasOwnership", _ownership ?? _empty);
            _material.SetTexture("_AtlasColors", _countryColors ?? _empty);
            _material.SetTexture("_AtlasTerritoryWash", _territoryWash ?? _empty);
            _material.SetTexture("_AtlasProvinces", _provinces ?? _empty);
            _material.SetFloat("_AtlasGraphGeometry", MapWorldGeometry.IsGraph(_world) ? 1 : 0);
            _material.SetFloat("_AtlasEcologyVersion", HasEcology(_world) ? 1 : 0);
            _material.SetTexture("_AtlasGraphMask", _graphMask);
            _commands.Clear();
            // The selection silhouette is drawn first into its own target, so the outline pass
            // later in this buffer can sample it.
            if (_selected > 0)
            {
                _commands.SetRenderTarget(_selectionMask);
                _commands.ClearRenderTarget(false, true, Color.clear);
                if (_graphSurface != null) _commands.DrawMesh(_graphSurface, Matrix4x4.identity, _material, 0, 3);
                else _commands.DrawMesh(_background, Matrix4x4.identity, _material, 0, 4);
                _material.SetTexture("_AtlasSelectionMask", _selectionMask);
            }
            _commands.SetRenderTarget(_output);
            // Layer 1 clears to the ocean color, and every other layer clears to paper.
            _commands.ClearRenderTarget(false, true, activeLayer == 1
                ? Ocean : Paper);
            // Graph worlds draw their Voronoi surface mesh; grid worlds draw the unit background
            // quad with a different pass.
            if (_graphSurface != null) _commands.DrawMesh(_graphSurface, Matrix4x4.identity, _material, 0, 2);
            else _commands.DrawMesh(_background, Matrix4x4.identity, _material, 0, 0);
            // Relief symbols and boundaries are skipped on layers 1 and 3.
            if (activeLayer != 1 && activeLayer != 3 && _terrainSymbols != null)
                _commands.DrawMesh(_terrainSymbols, Matrix4x4.identity, _material, 0, 1);
            if (activeLayer != 1 && activeLayer != 3) DrawReliefArtwork(view);
            // Layer 2 shows province boundaries; the other layers show national sect borders.
            var boundaries = activeLayer == 2 ? _graphRegions : _graphBorders;
            if (activeLayer != 1 && activeLayer != 3 && boundaries != null)
                _commands.DrawMesh(boundaries, Matrix4x4.identity, _material, 0, 1);
            var shoreline = activeLayer == 1 ? _coast : _classicCoast;
            if (shoreline != null) _commands.DrawMesh(shoreline, Matrix4x4.identity, _material, 0, 1);
            // Draw order sets layering. The selection outline goes over borders and coast, and
            // rivers are drawn last on top.
            if (_selected > 0) _commands.DrawMesh(_background, Matrix4x4.identity, _material, 0, 5);
            if (_rivers != null) _commands.DrawMesh(_rivers, Matrix4x4.identity, _material, 0, 1);
            Graphics.ExecuteCommandBuffer(_commands);
            _dirty = false; ViewRenderCount++;
            return _output;
        }

        /// <summary>
        /// Maps a viewport position (0 to 1) through the last rendered view to normalized world
        /// coordinates, then finds the cell there. For example, view (0.25, 0.25, 0.5, 0.5) and
        /// viewport (0.5, 0.5) give world (0.5, 0.5).
        /// </summary>
        internal int Hit(Vector2 viewport, WorldData world)
        {
            var normalized = new Vector2(
                _view.x + viewport.x * _view.width, _view.y + viewport.y * _view.height);
            return CellAt(normalized, world);
        }

        /// <summary>
        /// Returns the cell under a normalized point, or -1 when outside the map or on water. Grid
        /// worlds use the four cells around the point with bilinear weights. The owner whose cells
        /// carry the most total weight wins, and the result is that owner's cell nearest the point.
        /// This matches how the shader blends ownership between cell centers.
        /// </summary>
        internal static int CellAt(Vector2 normalized, WorldData world)
        {
            if (normalized.x < 0 || normalized.y < 0 || normalized.x > 1 ||
                normalized.y > 1) return -1;
            if (MapWorldGeometry.IsGraph(world)) return MapWorldGeometry.CellAt(world, normalized);
            // Subtracting 0.5 puts cell centers at integer grid positions. For example, with width
            // 10, x = 0.5 gives gridX 4.5, so x0 = 4 and u = 0.5.
            var gridX = normalized.x * world.width - .5f; var gridY = normalized.y * world.height - .5f;
            int x0 = Mathf.FloorToInt(gridX), y0 = Mathf.FloorToInt(gridY);
            var u = gridX - x0; var v = gridY - y0;
            var indices = new[] { Cell(world, x0,y0), Cell(world,x0+1,y0),
                Cell(world,x0,y0+1), Cell(world,x0+1,y0+1) };
            var weights = new[] { (1-u)*(1-v), u*(1-v), (1-u)*v, u*v };
            // Uses the same interpolated land mask as the coastline, so clicks just outside a
            // drawn coast return no cell.
            if (LandMaskAt(normalized, world) < .5f) return -1;
            var owner = -1;
            float best = -1;
            for (var i = 0; i < 4; i++)
            {
                var candidateOwner = world.cells[indices[i]];
                if (candidateOwner < 0) continue;
                float agreement = 0;
                for (var j = 0; j < 4; j++) if (world.cells[indices[j]] == candidateOwner) agreement += weights[j];
                if (agreement > best) { best = agreement; owner = candidateOwner; }
            }
            var cell = -1; best = -1;
            for (var i = 0; i < 4; i++) if (world.cells[indices[i]] == owner && weights[i] > best)
                { best = weights[i]; cell = indices[i]; }
            return cell;
        }

        /// <summary>
        /// Land mask at a normalized point. Graph worlds return a hard 0 or 1 from the containing
        /// cell; grid worlds interpolate per-cell Mask values bilinearly.
        /// </summary>
        internal static float LandMaskAt(Vector2 normalized, WorldData world)
        {
            if (MapWorldGeometry.IsGraph(world))
                return MapWorldGeometry.CellAt(world, normalized) < 0 ? 0f : 1f;
            var gridX = normalized.x * world.width - .5f;
            var gridY = normalized.y * world.height - .5f;
            var x0 = Mathf.FloorToInt(gridX);
            var y0 = Mathf.FloorToInt(gridY);
            var u = gridX - x0;
            var v = gridY - y0;
            var a = LandMaskAtCell(world, Cell(world, x0, y0));
            var b = LandMaskAtCell(world, Cell(world, x0 + 1, y0));
            var c = LandMaskAtCell(world, Cell(world, x0, y0 + 1));
            var d = LandMaskAtCell(world, Cell(world, x0 + 1, y0 + 1));
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        /// <summary>
        /// Per-cell land mask. On grids it is Mask rounded to the nearest 1/255, so 0.675 becomes
        /// 172/255. On graphs it is simply 1 for land and 0 for water.
        /// </summary>
        internal static float LandMaskAtCell(WorldData world, int cell)
        {
            if (!MapWorldGeometry.IsGraph(world))
                return Mathf.Round(Mask(world, cell % world.width, cell / world.width) * 255f) / 255f;
            return world.cells[cell] < 0 ? 0f : 1f;
        }

        /// <summary>
        /// Coordinates are clamped to the grid, so lookups just past the border reuse the edge
        /// cells.
        /// </summary>
        private static int Cell(WorldData world, int x, int y)
            => Mathf.Clamp(y, 0, world.height - 1) * world.width + Mathf.Clamp(x, 0, world.width - 1);

        /// <summary>
        /// Renders the full map at the given size and copies it into a readable Texture2D, reusing
        /// target when its size matches and replacing it otherwise. The previous active render
        /// target is restored and the temporary texture released even if the read fails.
        /// </summary>
        internal Texture2D Readback(Texture2D target, int width, int height)
        {
            var rendered = Render(new Rect(0, 0, 1, 1), width, height);
            if (target == null || target.width != width || target.height != height)
            {
                Destroy(target);
                target = Texture(width, height, "Cultivation atlas export", FilterMode.Bilinear);
            }
            var temporary = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(rendered, temporary); RenderTexture.active = temporary;
                target.ReadPixels(new Rect(0, 0, width, height), 0, 0); target.Apply(false, false);
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); }
            return target;
        }

        /// <summary>
        /// DestroyImmediate is used because these objects are hidden and never saved. Unity's
        /// overloaded null check skips objects that are already destroyed.
        /// </summary>
        private static void Destroy(UnityEngine.Object value) { if (value != null) UnityEngine.Object.DestroyImmediate(value); }

        /// <summary>
        /// Bumping the version stops any progressive preparation still being iterated from touching
        /// the objects destroyed here.
        /// </summary>
        public void Dispose()
        {
            _preparationVersion++;
            _preparingGeography = false;
            _world = _geography = null; DisposeGraph(); DisposeRelief(); ResetPolitics(); ResetTerritoryWashCache();
            _commands.Release();
            Destroy(_material); Destroy(_background); Destroy(_coast); Destroy(_classicCoast); Destroy(_rivers);
            Destroy(_terrainSymbols); Destroy(_terrain); Destroy(_classicTerrain); Destroy(_biomes);
            Destroy(_heightColors);
            Destroy(_ownership); Destroy(_countryColors); Destroy(_provinces); Destroy(_output);
            Destroy(_selectionMask); Destroy(_spiritEnergy); Destroy(_spiritColors); Destroy(_territoryWash); Destroy(_empty);
        }

        internal int NationalBoundaryBuildCount { get; private set; }
        internal int ProvinceBoundaryBuildCount { get; private set; }
        internal int LastBoundaryEdgesExamined { get; private set; }
        internal int GraphBoundaryCandidateCount => _graphBoundaryEdges.Count;
        internal int GraphBoundaryCandidateCapacity => _graphBoundaryEdges.Capacity;
        internal int GraphBoundaryScratchVertexCapacity => _graphBoundaryVertices.Capacity;
        internal int GraphBoundaryScratchIndexCapacity => _graphBoundaryIndices.Capacity;
        internal int NationalBoundaryVertexCount => _graphBorders == null ? 0 : _graphBorders.vertexCount;
        internal int ProvinceBoundaryVertexCount => _graphRegions == null ? 0 : _graphRegions.vertexCount;

        /// <summary>
        /// For graph worlds, builds the Voronoi surface mesh and a 2048x1152 land clip texture; for
        /// grids it leaves both null. Each cell polygon is fan-triangulated around its center. The
        /// land polygons are scan-converted into the mask, which relief artwork uses to clip ink to
        /// land.
        /// </summary>
        private void BuildGraphGeography(WorldData world)
        {
            Destroy(_graphSurface); Destroy(_graphMask); _graphSurface = null; _graphMask = null;
            if (!MapWorldGeometry.IsGraph(world)) return;
            MapWorldGeometry.RefreshCoast(world);
            var graph = MapWorldGeometry.Graph(world); var coast = MapWorldGeometry.Coast(world);
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var indices = new List<int>();
            for (var cell = 0; cell < coast.Polygons.Length; cell++)
            {
                var polygon = coast.Polygons[cell];
                // Each region's UV points at the texel with grid index cell, so the shader samples
                // the per-cell textures at that cell. For example, with width 100, cell 205 maps
                // to column 5 and row 2.
                var regionUv = new Vector2((cell % world.width + 0.5f) / world.width,
                    (cell / world.width + 0.5f) / world.height);
                var start = vertices.Count;
                vertices.Add(new Vector3((float)graph.CentersX[cell] / world.width,
                    (float)graph.CentersY[cell] / world.height, 0)); uv.Add(regionUv);
                foreach (var point in polygon)
                {
                    vertices.Add(new Vector3((float)point.X / world.width, (float)point.Y / world.height, 0));
                    uv.Add(regionUv);
                }
                for (var side = 0; side < polygon.Length; side++)
                {
                    // Fan triangle from the center to one side. The modulo wraps the last side
                    // back to the first polygon vertex.
                    indices.Add(start); indices.Add(start + side + 1); indices.Add(start + (side + 1) % polygon.Length + 1);
                }
            }
            _graphSurface = new Mesh { name = "Shared Voronoi atlas surface",
                indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
            _graphSurface.SetVertices(vertices); _graphSurface.SetUVs(0, uv);
            _graphSurface.SetTriangles(indices, 0); _graphSurface.bounds = new Bounds(
                Vector3.one * .5f, Vector3.one * 100f);
            const int maskWidth = 2048; const int maskHeight = 1152;
            var clip = new Color32[maskWidth * maskHeight];
            var crossings = new List<double>(16);
            var scaleX = maskWidth / (double)world.width; var scaleY = maskHeight / (double)world.height;
            for (var cell = 0; cell < coast.Polygons.Length; cell++)
            {
                if (world.cells[cell] < 0) continue;
                var polygon = coast.Polygons[cell];
                double minY = double.MaxValue, maxY = double.MinValue;
                foreach (var point in polygon)
                {
                    minY = Math.Min(minY, point.Y * scaleY); maxY = Math.Max(maxY, point.Y * scaleY);
                }
                // Covers only rows whose pixel centers (row + 0.5) lie between the polygon's
                // lowest and highest scaled Y.
                var first = Math.Max(0, (int)Math.Ceiling(minY - 0.5));
                var last = Math.Min(maskHeight - 1, (int)Math.Floor(maxY - 0.5));
                for (var row = first; row <= last; row++)
                {
                    crossings.Clear(); var sampleY = (row + .5) / scaleY;
                    for (var side = 0; side < polygon.Length; side++)
                    {
                        var a = polygon[side]; var b = polygon[(side + 1) % polygon.Length];
                        // The half-open test counts a vertex lying exactly on the sample line once
                        // rather than twice, so crossings stay in pairs.
                        var crosses = a.Y > sampleY != b.Y > sampleY;
                        if (crosses) crossings.Add((a.X + (b.X - a.X) * (sampleY - a.Y) / (b.Y - a.Y)) * scaleX);
                    }
                    crossings.Sort();
                    // Even-odd fill: sorted crossings pair up into inside spans.
                    for (var i = 0; i + 1 < crossings.Count; i += 2)
                    {
                        // A pixel is filled when its center lies within the span.
                        var left = Math.Max(0, (int)Math.Ceiling(crossings[i] - .5));
                        var right = Math.Min(maskWidth - 1, (int)Math.Floor(crossings[i + 1] - .5));
                        for (var x = left; x <= right; x++) clip[row * maskWidth + x] = new Color32(255, 0, 0, 255);
                    }
                }
            }
            _graphMask = Texture(maskWidth, maskHeight, "Shared Voronoi land ink clip",
                FilterMode.Point);
            _graphMask.SetPixels32(clip); _graphMask.Apply(false, false);
        }

        /// <summary>
        /// Graph coastline: for each land cell side whose neighbor is water or off the map, strokes
        /// the refined shoreline curve that MapWorldGeometry's coast gives for that edge. Styling
        /// matches the grid coast.
        /// </summary>
        private Mesh BuildGraphCoast(WorldData world, bool classic)
        {
            var drawing = new CultivationAtlasDrawing(1600, 900, false);
            var graph = MapWorldGeometry.Graph(world); var coast = MapWorldGeometry.Coast(world);
            for (var cell = 0; cell < graph.Polygons.Length; cell++)
            {
                if (world.cells[cell] < 0) continue;
                var polygon = graph.Polygons[cell];
                for (var side = 0; side < polygon.Length; side++)
                {
                    var a = polygon[side]; var b = polygon[(side + 1) % polygon.Length];
                    if (Across(graph, cell, a, b) >= 0 && world.cells[Across(graph, cell, a, b)] >= 0) continue;
                    var points = AtlasPoints(coast.CoastEdge(a, b), world);
                    if (classic)
                    {
                        drawing.Stroke(points, 2.4f, new Color(.76f, .65f, .39f, .62f), false);
                        drawing.Stroke(points, 1.15f, new Color(.29f, .3f, .23f, .94f), false);
                    }
                    else drawing.Stroke(points, 1.2f, new Color(.1f, .31f, .36f, .88f), false);
                }
            }
            return drawing.Build(classic ? "Shared refined paper coast" : "Shared refined geographic coast");
        }

        /// <summary>
        /// Collects each land-to-land Voronoi edge once, keeping only the pair with the lower cell
        /// first. Edges are stored in atlas units and indexed under both cells. It then creates the
        /// empty border meshes. Edges shorter than 0.001 units are dropped because they would yield
        /// a zero normal.
        /// </summary>
        private void BuildGraphBoundaryGeometry(WorldData world)
        {
            var graph = MapWorldGeometry.Graph(world);
            _graphBoundaryEdges.Clear(); _graphNationalEdges.Clear(); _graphProvinceEdges.Clear();
            _graphEdgesByCell = new List<int>[world.cells.Length];
            for (var cell = 0; cell < graph.Polygons.Length; cell++)
            {
                if (world.cells[cell] < 0) continue;
                var polygon = graph.Polygons[cell];
                for (var side = 0; side < polygon.Length; side++)
                {
                    var a = polygon[side]; var b = polygon[(side + 1) % polygon.Length];
                    var other = Across(graph, cell, a, b);
                    if (other < 0 || other <= cell || world.cells[other] < 0) continue;
                    var points = AtlasPoints(new[] { a, b }, world);
                    if ((points[1] - points[0]).sqrMagnitude < 1e-6f) continue;
                    var edge = _graphBoundaryEdges.Count;
                    _graphBoundaryEdges.Add(new GraphBoundaryEdge
                    { Cell = cell, Other = other, A = points[0], B = points[1] });
                    if (_graphEdgesByCell[cell] == null) _graphEdgesByCell[cell] = new List<int>();
                    if (_graphEdgesByCell[other] == null) _graphEdgesByCell[other] = new List<int>();
                    _graphEdgesByCell[cell].Add(edge); _graphEdgesByCell[other].Add(edge);
                }
            }
            _graphBorders = new Mesh { name = "Voronoi sect borders",
                indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
            _graphRegions = new Mesh { name = "Voronoi region borders",
                indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
            _graphBorders.MarkDynamic(); _graphRegions.MarkDynamic();
        }

        /// <summary>
        /// Updates which edges carry national or province borders and republishes those meshes. On
        /// a full pass every edge is reconsidered; otherwise only edges touching the changed cells
        /// are. The sets then persist between calls.
        /// </summary>
        private void UpdateGraphBoundaries(WorldData world, bool ownersChanged, bool provincesChanged,
            bool full, List<int> owners, List<int> provinces)
        {
            LastBoundaryEdgesExamined = 0;
            if (!MapWorldGeometry.IsGraph(world)) return;
            if (_graphBorders == null || _graphRegions == null || _graphEdgesByCell == null)
            { BuildGraphBoundaryGeometry(world); ownersChanged = provincesChanged = full = true; }
            if (ownersChanged)
            {
                CollectGraphDirtyEdges(full, owners);
                foreach (var edge in _graphDirtyEdges)
                {
                    var boundary = _graphBoundaryEdges[edge];
                    // An edge is a national border exactly when its two cells have different
                    // owners; otherwise any earlier border on it is removed.
                    if (world.cells[boundary.Cell] != world.cells[boundary.Other])
                        _graphNationalEdges.Add(edge);
                    else _graphNationalEdges.Remove(edge);
                }
                PublishGraphBoundaryMesh(_graphBorders, _graphNationalEdges, 1.9f,
                    new Color(CultivationAtlasStyle.BorderInk.r, CultivationAtlasStyle.BorderInk.g,
                              CultivationAtlasStyle.BorderInk.b, .96f));
                NationalBoundaryBuildCount++;
            }
            if (provincesChanged)
            {
                CollectGraphDirtyEdges(full, provinces);
                foreach (var edge in _graphDirtyEdges)
                {
                    var boundary = _graphBoundaryEdges[edge];
                    // Province ids default to 0 when the array is missing or short, so edges
                    // without province data draw no province border.
                    bool changed = Value(world.provinceIds, boundary.Cell, 0) !=
                        Value(world.provinceIds, boundary.Other, 0);
                    if (changed) _graphProvinceEdges.Add(edge);
                    else _graphProvinceEdges.Remove(edge);
                }
                PublishGraphBoundaryMesh(_graphRegions, _graphProvinceEdges, .65f,
                    new Color(.32f, .36f, .25f, .5f));
                ProvinceBoundaryBuildCount++;
            }
        }

        /// <summary>
        /// Fills _graphDirtyEdges with every edge, or with the edges around the given cells. The
        /// shared set removes duplicates when two changed cells share an edge.
        /// </summary>
        private void CollectGraphDirtyEdges(bool full, List<int> cells)
        {
            _graphDirtyEdges.Clear();
            if (full) for (var edge = 0; edge < _graphBoundaryEdges.Count; edge++) _graphDirtyEdges.Add(edge);
            else
                foreach (var cell in cells)
                    if (_graphEdgesByCell[cell] != null)
                        foreach (var edge in _graphEdgesByCell[cell]) _graphDirtyEdges.Add(edge);
            LastBoundaryEdgesExamined += _graphDirtyEdges.Count;
        }

        /// <summary>
        /// Rebuilds a border mesh from the active edge set, one quad per edge centered on it and
        /// width atlas units wide. UV0.x is -1 on one side and +1 on the other for the shader's
        /// stroke profile, and UV1.x carries the width. For example, an edge along +x with width
        /// 1.9 is offset 0.95 to either side.
        /// </summary>
        private void PublishGraphBoundaryMesh(Mesh mesh,
            SortedSet<int> active, float width, Color color)
        {
            _graphBoundaryIndices.Clear(); _graphBoundaryVertices.Clear(); _graphBoundaryColors.Clear();
            _graphBoundaryUvs.Clear(); _graphBoundaryWidths.Clear();
            foreach (var index in active)
            {
                var edge = _graphBoundaryEdges[index];
                var direction = edge.B - edge.A;
                var normal = new Vector2(-direction.y, direction.x).normalized * width * .5f;
                var start = _graphBoundaryVertices.Count;
                AppendGraphBoundaryVertex(edge.A - normal, color, -1, width);
                AppendGraphBoundaryVertex(edge.A + normal, color, 1, width);
                AppendGraphBoundaryVertex(edge.B + normal, color, 1, width);
                AppendGraphBoundaryVertex(edge.B - normal, color, -1, width);
                _graphBoundaryIndices.Add(start); _graphBoundaryIndices.Add(start + 1);
                _graphBoundaryIndices.Add(start + 2); _graphBoundaryIndices.Add(start);
                _graphBoundaryIndices.Add(start + 2); _graphBoundaryIndices.Add(start + 3);
            }
            mesh.Clear(false); mesh.SetVertices(_graphBoundaryVertices);
            mesh.SetColors(_graphBoundaryColors); mesh.SetUVs(0, _graphBoundaryUvs);
            mesh.SetUVs(1, _graphBoundaryWidths); mesh.SetTriangles(_graphBoundaryIndices, 0);
            mesh.bounds = new Bounds(Vector3.one * .5f, Vector3.one * 100f);
        }

        /// <summary>
        /// Converts atlas units back to normalized 0 to 1 coordinates for the mesh.
        /// </summary>
        private void AppendGraphBoundaryVertex(Vector2 point, Color color, float edge, float width)
        {
            _graphBoundaryVertices.Add(new Vector3(point.x / 1600f, point.y / 900f, 0));
            _graphBoundaryColors.Add(color);
            _graphBoundaryUvs.Add(new Vector2(edge, 0));
            _graphBoundaryWidths.Add(new Vector2(width, 0));
        }

        private void ResetGraphBoundaryCache()
        {
            _graphBoundaryEdges.Clear(); _graphNationalEdges.Clear(); _graphProvinceEdges.Clear();
            _graphDirtyEdges.Clear(); _graphBoundaryIndices.Clear(); _graphEdgesByCell = null;
            _graphBoundaryVertices.Clear(); _graphBoundaryColors.Clear();
            _graphBoundaryUvs.Clear(); _graphBoundaryWidths.Clear();
        }

        /// <summary>
        /// Finds the cell on the other side of the polygon edge a to b. It samples a point 1e-5
        /// units perpendicular to the edge's midpoint. It returns -1 for a degenerate edge, a
        /// sample off the map, or a sample that lands back in the same cell.
        /// </summary>
        private static int Across(FantasyMapGraph graph, int cell, MapPoint a, MapPoint b)
        {
            var dx = b.X - a.X; var dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-6) return -1;
            var sampleX = (a.X + b.X) * .5 + dy / length * 1e-5;
            var sampleY = (a.Y + b.Y) * .5 - dx / length * 1e-5;
            if (sampleX < 0 || sampleY < 0 || sampleX > graph.Width || sampleY > graph.Height) return -1;
            var other = graph.CellAt(sampleX, sampleY);
            return other == cell ? -1 : other;
        }

        /// <summary>
        /// Scales world coordinates into the 1600x900 atlas space. For example, x = 50 in a
        /// 200-wide world becomes 400.
        /// </summary>
        private static Vector2[] AtlasPoints(MapPoint[] source, WorldData world)
        {
            var result = new Vector2[source.Length];
            for (var i = 0; i < result.Length; i++)
                result[i] = new Vector2((float)(source[i].X * 1600d / world.width),
                    (float)(source[i].Y * 900d / world.height));
            return result;
        }

        private void DisposeGraph() { Destroy(_graphSurface); Destroy(_graphBorders); Destroy(_graphRegions); Destroy(_graphMask); ResetGraphBoundaryCache(); }

        /// <summary>
        /// Enumerator version of a full preparation that spreads the work across steps driven by
        /// the caller. Each yield separates one build step. A yielded true means _world is set and
        /// a partial atlas can be rendered; false means not yet. Any other Prepare,
        /// PrepareProgressively or Dispose call changes the version and ends this run at its next
        /// resume.
        /// </summary>
        internal IEnumerable<bool> PrepareProgressively(WorldData world, int layer, int selected)
        {
            var version = ++_preparationVersion;
            // Resetting first means Render returns null until the base textures exist, instead of
            // mixing two worlds.
            EnsureMaterial(); ResetGeography(); _preparingGeography = true; _layer = layer; _selected = selected;
            try
            {
                yield return false; if (version != _preparationVersion) yield break; BuildGeographyTextures(world);
                yield return false; if (version != _preparationVersion) yield break; BuildClassicGeography(world);
                yield return false; if (version != _preparationVersion) yield break; BuildGraphGeography(world);
                // From here on Render can show the atlas even though coasts, rivers, relief and
                // politics are still missing.
                _world = world; _dirty = true;
                yield return true; if (version != _preparationVersion) yield break; BuildCoasts(world);
                yield return true; if (version != _preparationVersion) yield break;
                _rivers = BuildRivers(world); _dirty = true;
                yield return true; if (version != _preparationVersion) yield break; BuildTerrainSymbols(world); _terrainSymbolsReady = true;
                yield return true; if (version != _preparationVersion) yield break; UpdateOwnership(world);
                yield return true; if (version != _preparationVersion) yield break; UpdateTerritoryWash(world); _dirty = true;
                yield return true; if (version != _preparationVersion) yield break;
                if (layer == 3)
                {
                    UpdateSpiritEnergy(world, true); yield return true; if (version != _preparationVersion) yield break;
                }
                // Saving geography last means an interrupted run leaves no saved copy, so the next
                // Prepare rebuilds everything.
                SaveGeography(world); yield return true;
            }
            finally { if (version == _preparationVersion) _preparingGeography = false; }
        }

        /// <summary>
        /// Drops every world-derived cache, texture and mesh and zeroes the diagnostic counts. The
        /// material, paper, background quad, height ramp and relief materials are kept because they
        /// do not depend on the world.
        /// </summary>
        private void ResetGeography()
        {
            ResetPolitics(); ResetGraphBoundaryCache(); ResetTerritoryWashCache(); ResetReliefMeshes();
            _world = _geography = null;
            _owners = _provinceIds = _lakeIds = null;
            _lakeSurfaces = null;
            _colorNames.Clear(); _terrainSymbolsReady = false;
            RiverSegmentCount = RiverPathCount = SmoothedRiverSegmentCount = ForestCount = MountainCount = 0;
            Destroy(_terrain); Destroy(_classicTerrain); Destroy(_biomes);
            _terrain = _classicTerrain = null; _biomes = null; Destroy(_coast); Destroy(_classicCoast); Destroy(_rivers);
            Destroy(_terrainSymbols); _coast = _classicCoast = _rivers = null; _terrainSymbols = null;
            Destroy(_graphSurface); Destroy(_graphBorders); Destroy(_graphRegions); Destroy(_graphMask);
            _graphSurface = _graphBorders = _graphRegions = null; _graphMask = null;
            Destroy(_ownership); Destroy(_countryColors); Destroy(_provinces); Destroy(_territoryWash);
            _ownership = _countryColors = _provinces = _territoryWash = null;
            Destroy(_spiritEnergy); _spiritEnergy = null; _spiritProvinceIds = null; _spiritLevels.Clear();
            Destroy(_output); _output = null; Destroy(_selectionMask); _selectionMask = null;
            _dirty = true;
        }

        internal int SectPaletteBuildCount { get; private set; }

        /// <summary>
        /// Reports the resolved display color for a country. It succeeds only when the palette was
        /// solved for this world and the country's color string is unchanged since then; otherwise
        /// the caller gets false and a default color.
        /// </summary>
        internal bool TrySectDisplayColor(WorldData world, int countryId, out Color color)
        {
            color = default;
            if (world == null || !PaletteMatchesWorld(world) || world.countries == null ||
                !_sectSourceColors.TryGetValue(countryId, out var source)) return false;
            foreach (var country in world.countries)
                if (country != null && country.id == countryId)
                    return country.color == source && _sectDisplayColors.TryGetValue(countryId, out color);
            return false;
        }

        private bool PaletteMatchesWorld(WorldData world) =>
            _sectPaletteReady && _sectPaletteWorldId == world.worldId && _sectPaletteSeed == world.seed &&
            _sectPaletteWidth == world.width && _sectPaletteHeight == world.height &&
            _sectPaletteGeometry == world.mapGeometryVersion;

        /// <summary>
        /// Turns preferred sect colors into display colors that stay apart from neighboring sects.
        /// If the same world, the same source colors and the same ownership are seen again, the
        /// cached palette is returned untouched. Otherwise sects are ordered with unchanged ones
        /// first, then by larger area. Each is then given a color chosen against its already
        /// colored neighbors, so earlier sects keep their colors when possible.
        /// </summary>
        private Dictionary<int, Color> ResolveSectDisplayPalette(
            WorldData world, Dictionary<int, Color> preferred)
        {
            var sameWorld = PaletteMatchesWorld(world);
            // Reuse also requires the same number of source colors as countries now, so a removed
            // country forces a re-solve.
            var reuseAll = sameWorld && _sectSourceColors.Count == _colorNames.Count;
            var retained = new HashSet<int>();
            foreach (var pair in preferred)
            {
                if (!sameWorld || !_sectSourceColors.TryGetValue(pair.Key, out var previousSource) ||
                    previousSource != _colorNames[pair.Key] ||
                    !_sectDisplayColors.ContainsKey(pair.Key)) reuseAll = false;
                else retained.Add(pair.Key);
            }
            // _owners still holds the previous ownership at this point, because
            // UpdatePoliticalTextures updates it only after resolving, so this detects territory
            // changes.
            if (reuseAll && Equal(_owners, world.cells)) return _sectDisplayColors;

            var neighbors = new Dictionary<int, HashSet<int>>();
            var areas = new Dictionary<int, int>();
            foreach (var id in preferred.Keys) { neighbors[id] = new HashSet<int>(); areas[id] = 0; }
            var graph = MapWorldGeometry.Graph(world);
            for (var cell = 0; cell < world.cells.Length; cell++)
            {
                var owner = world.cells[cell];
                if (!neighbors.ContainsKey(owner)) continue;
                areas[owner]++;
                if (graph != null)
                {
                    // Graph worlds visit each neighbor pair once through other > cell. Grids check
                    // only the right and lower neighbors, and the column test stops the right
                    // neighbor from wrapping onto the next row.
                    foreach (var other in graph.Neighbors[cell]) if (other > cell)
                            AddSectNeighbor(owner, world.cells[other], neighbors);
                    continue;
                }
                if (cell % world.width + 1 < world.width)
                    AddSectNeighbor(owner, world.cells[cell + 1], neighbors);
                if (cell + world.width < world.cells.Length)
                    AddSectNeighbor(owner, world.cells[cell + world.width], neighbors);
            }

            var ownerIds = new List<int>(preferred.Keys);
            // Ordering: retained sects first, then larger area, then lower id for a deterministic
            // tie break.
            ownerIds.Sort((a, b) =>
            {
                var retainedOrder = retained.Contains(b).CompareTo(retained.Contains(a));
                if (retainedOrder != 0) return retainedOrder;
                var areaOrder = areas[b].CompareTo(areas[a]);
                return areaOrder == 0 ? a.CompareTo(b) : areaOrder;
            });
            var resolved = new Dictionary<int, Color>();
            foreach (var id in ownerIds)
            {
                var display = QuantizedSectColor(preferred[id]);
                var stable = retained.Contains(id);
                // A sect that is not retained starts from its own preferred color.
                var previous = stable ? _sectDisplayColors[id] : display;
                var assignedNeighbors = new List<Vector3>();
                foreach (var other in neighbors[id])
                    if (resolved.TryGetValue(other, out var otherColor))
                        assignedNeighbors.Add(SectDisplayLab(otherColor));
                resolved[id] = ChooseSectDisplayColor(display, previous, stable,
                    _colorNames[id], assignedNeighbors);
            }
            // The source strings are saved for every country read, not only those with a resolved
            // color, so later reuse checks can compare counts.
            _sectDisplayColors.Clear(); _sectSourceColors.Clear();
            foreach (var pair in resolved) _sectDisplayColors[pair.Key] = pair.Value;
            foreach (var pair in _colorNames) _sectSourceColors[pair.Key] = pair.Value;
            _sectPaletteWorldId = world.worldId; _sectPaletteSeed = world.seed;
            _sectPaletteWidth = world.width; _sectPaletteHeight = world.height;
            _sectPaletteGeometry = world.mapGeometryVersion; _sectPaletteReady = true;
            SectPaletteBuildCount++;
            return _sectDisplayColors;
        }

        /// <summary>
        /// Records an adjacency in both directions, ignoring a sect bordering itself and cells that
        /// belong to no known sect, such as water.
        /// </summary>
        private static void AddSectNeighbor(int owner, int other,
            Dictionary<int, HashSet<int>> neighbors)
        {
            if (owner == other || !neighbors.ContainsKey(other)) return;
            neighbors[owner].Add(other); neighbors[other].Add(owner);
        }

        /// <summary>
        /// Picks one sect's display color. The previous color is kept when it already stands at
        /// least MinimumSectColorDistance from all assigned neighbors, which holds when there are
        /// none because the distance is then infinite. Otherwise candidates are scored: the
        /// previous and preferred colors, their variants, and hues rotated around the source color.
        /// </summary>
        private static Color ChooseSectDisplayColor(Color preferred, Color previous,
            bool stable, string source, List<Vector3> neighbors)
        {
            var previousLab = SectDisplayLab(previous);
            if (NearestSectColor(previousLab, neighbors) >= MinimumSectColorDistance)
                return previous;
            var candidates = new List<Color> { previous, preferred };
            AddSectColorVariants(preferred, candidates);
            if (!ColorUtility.TryParseHtmlString(source, out var sourceColor))
                sourceColor = preferred;
            float hue, saturation, value; Color.RGBToHSV(sourceColor, out hue, out saturation, out value);
            // Steps of 1/24 of the hue circle in both directions. Offset 0 and offset 12 are added
            // once each, because +12/24 and -12/24 reach the same hue, giving 25 hues with 3
            // variants each.
            for (var offset = 0; offset <= 12; offset++)
            {
                AddSectColorVariants(CultivationAtlasStyle.SectColor(Color.HSVToRGB(Mathf.Repeat(hue + offset / 24f, 1), .8f, .8f)), candidates);
                if (offset > 0 && offset < 12) AddSectColorVariants(CultivationAtlasStyle.SectColor(
                    Color.HSVToRGB(Mathf.Repeat(hue - offset / 24f, 1), .8f, .8f)), candidates);
            }
            var preferredLab = SectDisplayLab(preferred);
            Color best = previous; float bestClearance = -1, bestCost = float.PositiveInfinity;
            var found = false;
            foreach (var candidate in candidates)
            {
                var color = QuantizedSectColor(candidate);
                var lab = SectDisplayLab(color);
                var clearance = NearestSectColor(lab, neighbors);
                var clear = clearance >= MinimumSectColorDistance;
                // Cost is the distance from the preferred color, plus 0.65 times the distance from
                // the previous color for retained sects so they drift as little as possible.
                var cost = Vector3.Distance(lab, preferredLab) +
                    (stable ? Vector3.Distance(lab, previousLab) * 0.65f : 0f);
                // Once a clear candidate exists, unclear ones are ignored. A clear one beats any
                // unclear one, clear ones compete on cost, and unclear ones compete on clearance,
                // with ties within 0.0001 settled by cost.
                if (found && !clear) continue;
                if (clear && !found || clear && found && cost < bestCost ||
                    !clear && clearance > bestClearance + 0.0001f ||
                    !clear && Mathf.Abs(clearance - bestClearance) <= 0.0001f && cost < bestCost)
                {
                    best = color; bestClearance = clearance; bestCost = cost; found = clear;
                }
            }
            return best;
        }

        /// <summary>
        /// Adds a color three ways: as given, darkened to 82%, and moved 22% toward paper.
        /// </summary>
        private static void AddSectColorVariants(Color color, List<Color> candidates)
        {
            color.a = 1; candidates.Add(color);
            candidates.Add(new Color(color.r * .82f, color.g * .82f, color.b * .82f, 1));
            candidates.Add(Color.Lerp(color, CultivationAtlasStyle.Paper, .22f));
        }

        /// <summary>
        /// Rounds through Color32 so comparisons use the exact 8-bit values that reach the texture.
        /// </summary>
        private static Color QuantizedSectColor(Color color) => (Color32)color;

        /// <summary>
        /// Returns positive infinity with no neighbors, which always passes the distance threshold.
        /// </summary>
        private static float NearestSectColor(Vector3 lab, List<Vector3> neighbors)
        {
            var nearest = float.PositiveInfinity;
            foreach (var other in neighbors) nearest = Mathf.Min(nearest, Vector3.Distance(lab, other));
            return nearest;
        }

        /// <summary>
        /// Oklab distance between two pigments as they appear over paper.
        /// </summary>
        private static float SectDisplayColorDistance(Color a, Color b) =>
            Vector3.Distance(SectDisplayLab(a), SectDisplayLab(b));

        /// Sects are shallow regional staining over parchment, not standalone
        /// swatches. The pigment is diluted before use and compared only in a
        /// reproducible Oklab space.
        private static Vector3 SectDisplayLab(Color pigment)
        {
            // Blends 93% pigment over paper, modelling how the stain appears on the atlas before
            // measuring it.
            var displayed = Color.Lerp(CultivationAtlasStyle.Paper, QuantizedSectColor(pigment),
                0.93f);
            // Converts the blended sRGB channels to linear light, as Oklab requires.
            var linearRed = SectLinearChannel(displayed.r);
            var linearGreen = SectLinearChannel(displayed.g);
            var linearBlue = SectLinearChannel(displayed.b);
            // Standard linear-sRGB to Oklab conversion: an LMS-like matrix, a cube root, then a
            // second matrix giving lightness and the two opponent axes.
            var red = Mathf.Pow(0.4122214708f * linearRed + 0.5363325363f * linearGreen +
                0.0514459929f * linearBlue, 1 / 3f);
            var green = Mathf.Pow(0.2119034982f * linearRed + 0.6806995451f * linearGreen +
                0.1073969566f * linearBlue, 1 / 3f);
            var blue = Mathf.Pow(0.0883024619f * linearRed + 0.2817188376f * linearGreen +
                0.6299787005f * linearBlue, 1 / 3f);
            return new Vector3(
                0.2104542553f * red + 0.7936177850f * green - 0.0040720468f * blue,
                1.9779984951f * red - 2.4285922050f * green + 0.4505937099f * blue,
                0.0259040371f * red + 0.7827717662f * green - 0.8086757660f * blue);
        }

        /// <summary>
        /// Inverse sRGB transfer: the linear segment below 0.04045, the 2.4 power curve above it.
        /// For example, 0.5 maps to about 0.214.
        /// </summary>
        private static float SectLinearChannel(float value)
        {
            return value <= 0.04045f ? value / 12.92f :
                Mathf.Pow((value + 0.055f) / 1.055f, 2.4f);
        }

        internal int GeographyComparisonCount { get; private set; }
        internal int PoliticalComparisonCount { get; private set; }
        internal int PoliticalTextureUploadCount { get; private set; }
        internal int LastPoliticalPixelsWritten { get; private set; }
        internal int LastOwnershipCellsChanged { get; private set; }

        /// <summary>
        /// Decides which political layers changed and updates them. A layer is treated as changed
        /// on rebuild, or when its saved and current revisions do not match and its arrays also
        /// differ. Matching positive revisions skip the array scan. The palette additionally counts
        /// as changed whenever it was solved for another world.
        /// </summary>
        private void PreparePolitics(WorldData world, bool rebuild)
        {
            LastPoliticalPixelsWritten = LastOwnershipCellsChanged = 0;
            LastBoundaryEdgesExamined = LastTerritoryWashPixelsWritten = 0;
            var ownerChanged = rebuild || !RevisionMatches(_ownershipRevision, world.ownershipRevision) &&
                !PoliticalArrayMatches(_owners, world.cells);
            var provinceChanged = rebuild || !RevisionMatches(_provinceRevision, world.provinceRevision) &&
                !PoliticalArrayMatches(_provinceIds, world.provinceIds);
            var paletteChanged = rebuild || !PaletteMatchesWorld(world) ||
                !RevisionMatches(_paletteRevision, world.paletteRevision) &&
                !SourceColorsMatch(world);
            if (ownerChanged || provinceChanged || paletteChanged)
                UpdatePoliticalTextures(world, ownerChanged, provinceChanged, paletteChanged, rebuild);
            // Revisions are saved even when nothing changed, so a later matching revision can skip
            // the comparison.
            _ownershipRevision = world.ownershipRevision;
            _provinceRevision = world.provinceRevision;
            _paletteRevision = world.paletteRevision;
            // The territory wash depends only on ownership, and it is updated incrementally from
            // the cells the texture pass found changed.
            if (ownerChanged) UpdateTerritoryWash(world, rebuild, _changedOwnerCells);
        }

        /// <summary>
        /// Zero or negative revisions mean unknown and never count as a match, which forces the
        /// slower array comparison.
        /// </summary>
        private static bool RevisionMatches(long saved, long current) =>
            saved > 0 && current > 0 && saved == current;

        private bool PoliticalArrayMatches(int[] saved, int[] current)
        {
            PoliticalComparisonCount++;
            return Equal(saved, current);
        }

        /// <summary>
        /// True when every non-null country has an entry in _colorNames with the same string and
        /// the counts agree. The count check catches countries that were removed.
        /// </summary>
        private bool SourceColorsMatch(WorldData world)
        {
            var count = 0;
            foreach (var country in world.countries ?? Array.Empty<CountryData>())
            {
                if (country == null) continue;
                count++;
                if (!_colorNames.TryGetValue(country.id, out var color) || color != country.color)
                    return false;
            }
            return count == _colorNames.Count;
        }

        /// <summary>
        /// Forces a full political rebuild and records the current revisions, for the progressive
        /// path, which has no earlier state to diff.
        /// </summary>
        private void UpdateOwnership(WorldData world)
        {
            UpdatePoliticalTextures(world, true, true, true, true);
            _ownershipRevision = world.ownershipRevision;
            _provinceRevision = world.provinceRevision;
            _paletteRevision = world.paletteRevision;
        }

        /// <summary>
        /// Rewrites the ownership, sect color and province textures. On a full pass, or when
        /// buffers are missing or sized for another world, everything is reallocated and rewritten.
        /// Otherwise only cells whose owner or province differs from the last upload are rewritten,
        /// along with the cells of sects whose display color moved. Changed tiles are then uploaded
        /// and the graph borders updated.
        /// </summary>
        private void UpdatePoliticalTextures(
            WorldData world, bool ownersChanged, bool provincesChanged, bool colorsChanged, bool full)
        {
            var cellCount = world.cells.Length;
            full |= _ownerPixels == null || _ownerPixels.Length != cellCount ||
                _ownership == null || _ownership.width != world.width || _ownership.height != world.height;
            if (full)
            {
                Destroy(_ownership); Destroy(_countryColors); Destroy(_provinces);
                _ownership = Texture(world.width, world.height, "Atlas exact territory IDs", FilterMode.Point);
                _countryColors = Texture(world.width, world.height, "Atlas sect colors", FilterMode.Point);
                _provinces = Texture(world.width, world.height, "Atlas region IDs", FilterMode.Point);
                _ownerPixels = new Color32[cellCount]; _countryPixels = new Color32[cellCount];
                _provincePixels = new Color32[cellCount];
                // Tiles are counted with ceiling division. For example, a 300x200 world gives 10 *
                // 7 = 70 tiles, and the right and bottom tiles are partial.
                var tileCount = ((world.width + PoliticalTileSize - 1) / PoliticalTileSize) *
                    ((world.height + PoliticalTileSize - 1) / PoliticalTileSize);
                _ownerTiles = new bool[tileCount]; _countryTiles = new bool[tileCount];
                _provinceTiles = new bool[tileCount];
                _politicalTileBuffers.Clear(); _uploadedSectColors.Clear();
            }

            _changedOwnerCells.Clear(); _changedProvinceCells.Clear();
            // Diffs against _owners, the ownership at the last upload; a missing _owners means
            // every cell counts as changed.
            if (ownersChanged || full)
                for (var cell = 0; cell < cellCount; cell++)
                    if (full || _owners == null || _owners[cell] != world.cells[cell])
                        _changedOwnerCells.Add(cell);
            if (provincesChanged || full)
                for (var cell = 0; cell < cellCount; cell++)
                    if (full || Value(_provinceIds, cell, 0) != Value(world.provinceIds, cell, 0))
                        _changedProvinceCells.Add(cell);
            LastOwnershipCellsChanged = _changedOwnerCells.Count;
            var palette = _sectDisplayColors;
            _changedPaletteOwners.Clear();
            // Ownership changes also re-solve the palette, because sect adjacency and area depend
            // on territory.
            if (ownersChanged || colorsChanged || full)
            {
                _colorNames.Clear();
                var resolved = new Dictionary<int, Color>();
                foreach (var country in world.countries ?? Array.Empty<CountryData>())
                {
                    if (country == null) continue;
                    _colorNames[country.id] = country.color;
                    // Unparsable color strings fall back to a muted green before styling.
                    if (!ColorUtility.TryParseHtmlString(country.color, out var parsed))
                        parsed = new Color(.55f, .64f, .55f);
                    resolved[country.id] = CultivationAtlasStyle.SectColor(parsed);
                }
                palette = ResolveSectDisplayPalette(world, resolved);
                // Owners whose uploaded color differs from the new palette, or who have left the
                // palette, need their cells repainted.
                foreach (var pair in palette)
                    if (!_uploadedSectColors.TryGetValue(pair.Key, out var previous) || !previous.Equals((Color32)pair.Value))
                        _changedPaletteOwners.Add(pair.Key);
                foreach (var pair in _uploadedSectColors)
                    if (!palette.ContainsKey(pair.Key)) _changedPaletteOwners.Add(pair.Key);
            }
            // Changed cells get both a new owner code and the current sect color.
            foreach (var cell in _changedOwnerCells)
            {
                _ownerPixels[cell] = MapVisualRenderer.EncodeOwner(world.cells[cell]);
                MarkPoliticalTile(_ownerTiles, world, cell);
                _countryPixels[cell] = SectPixel(palette, world.cells[cell]);
                MarkPoliticalTile(_countryTiles, world, cell);
            }
            // Palette changes repaint every cell of an affected owner, including cells whose owner
            // did not change.
            if (full || _changedPaletteOwners.Count > 0)
                for (var cell = 0; cell < cellCount; cell++)
                    if (full || _changedPaletteOwners.Contains(world.cells[cell]))
                    {
                        _countryPixels[cell] = SectPixel(palette, world.cells[cell]);
                        MarkPoliticalTile(_countryTiles, world, cell);
                    }
            foreach (var cell in _changedProvinceCells)
            {
                _provincePixels[cell] = MapVisualRenderer.EncodeOwner(
                    world.cells[cell] < 0 ? -1 : Value(world.provinceIds, cell, 0));
                MarkPoliticalTile(_provinceTiles, world, cell);
            }
            LastPoliticalPixelsWritten +=
                UploadPoliticalTiles(_ownership, _ownerPixels,
                _ownerTiles, world.width, world.height);
            LastPoliticalPixelsWritten += UploadPoliticalTiles(_countryColors, _countryPixels, _countryTiles, world.width, world.height);
            LastPoliticalPixelsWritten += UploadPoliticalTiles(_provinces, _provincePixels, _provinceTiles, world.width, world.height);
            UpdateGraphBoundaries(world, ownersChanged || full, provincesChanged || full, full,
                _changedOwnerCells, _changedProvinceCells);
            // _owners is updated only after the palette, textures and borders have used the old
            // values for their diffs.
            if (ownersChanged || full)
            {
                if (_owners == null || _owners.Length != cellCount)
                    _owners = new int[cellCount];
                foreach (var cell in _changedOwnerCells) _owners[cell] = world.cells[cell];
            }
            if (provincesChanged || full)
            {
                if (world.provinceIds == null) _provinceIds = null;
                else
                {
                    // A missing or resized mirror is replaced by a full copy, and only changed
                    // cells are patched afterwards.
                    if (_provinceIds == null || _provinceIds.Length != world.provinceIds.Length)
                        _provinceIds = Clone(world.provinceIds);
                    foreach (var cell in _changedProvinceCells)
                        if (cell < _provinceIds.Length) _provinceIds[cell] = world.provinceIds[cell];
                }
            }
            // The uploaded palette is recorded so the next call can find owners whose display
            // color moved.
            _uploadedSectColors.Clear();
            foreach (var pair in palette) _uploadedSectColors[pair.Key] = pair.Value;
            _dirty = true;
        }

        /// <summary>
        /// Cells with no palette entry, such as water or unknown owners, get transparent white.
        /// </summary>
        private static Color32 SectPixel(Dictionary<int, Color> palette, int owner) =>
            palette.TryGetValue(owner, out var color)
                ? (Color32)color : new Color32(255, 255, 255, 0);

        /// <summary>
        /// Flags the 32x32 tile containing a cell. For example, width 100 and cell 3450 give x 50
        /// and y 34, so with 4 tiles per row it flags tile 1 * 4 + 1 = 5.
        /// </summary>
        private static void MarkPoliticalTile(bool[] tiles, WorldData world, int cell)
        {
            var tilesWide = (world.width + PoliticalTileSize - 1) / PoliticalTileSize;
            tiles[(cell / world.width / PoliticalTileSize) * tilesWide +
                (cell % world.width / PoliticalTileSize)] = true;
        }

        /// <summary>
        /// Uploads the dirty tiles of a CPU pixel buffer and clears their flags. When every tile is
        /// dirty it does one whole-texture write; otherwise it copies each tile row by row into a
        /// reusable block. It returns the number of pixels written, and 0 without touching the GPU
        /// when nothing is dirty.
        /// </summary>
        private int UploadPoliticalTiles(Texture2D texture, Color32[] pixels,
            bool[] dirty, int width, int height, bool political = true)
        {
            var tilesWide = (width + PoliticalTileSize - 1) / PoliticalTileSize;
            var dirtyCount = 0; var written = 0;
            foreach (var flag in dirty) if (flag) dirtyCount++;
            if (dirtyCount == 0) return 0;
            if (dirtyCount == dirty.Length)
            {
                texture.SetPixels32(pixels); written = pixels.Length;
                Array.Clear(dirty, 0, dirty.Length);
            }
            else for (var tile = 0; tile < dirty.Length; tile++) if (dirty[tile])
                    {
                        var x = (tile % tilesWide) * PoliticalTileSize;
                        var y = (tile / tilesWide) * PoliticalTileSize;
                        // Edge tiles are clipped to the texture. For example, with width 100 the
                        // tile starting at x = 96 is only 4 texels wide.
                        var tileWidth = Math.Min(PoliticalTileSize, width - x);
                        var tileHeight = Math.Min(PoliticalTileSize, height - y);
                        var buffer = tileWidth * tileHeight;
                        if (!_politicalTileBuffers.TryGetValue(buffer, out var block))
                            _politicalTileBuffers[buffer] = block = new Color32[buffer];
                        for (var row = 0; row < tileHeight; row++)
                            Array.Copy(pixels, (y + row) * width + x, block,
                                row * tileWidth, tileWidth);
                        texture.SetPixels32(x, y, tileWidth, tileHeight, block); dirty[tile] = false;
                        written += tileWidth * tileHeight;
                    }
            texture.Apply(false, false);
            // Only political uploads advance the political counter; the territory wash reuses this
            // method with political false.
            if (political) PoliticalTextureUploadCount++;
            return written;
        }

        /// <summary>
        /// Clears political diff state so the next update runs as a full pass; the textures
        /// themselves are destroyed elsewhere.
        /// </summary>
        private void ResetPolitics()
        {
            _ownershipRevision = _provinceRevision = _paletteRevision = 0;
            _ownerPixels = _countryPixels = _provincePixels = null;
            _ownerTiles = _countryTiles = _provinceTiles = null;
            _politicalTileBuffers.Clear(); _uploadedSectColors.Clear();
            _changedOwnerCells.Clear(); _changedProvinceCells.Clear();
        }

        internal int HillCount { get; private set; }
        internal int SnowMountainCount { get; private set; }
        internal int DeciduousForestCount { get; private set; }
        internal int ConiferForestCount { get; private set; }
        internal int ReliefPlacementHash { get; private set; }
        internal bool BitmapReliefReady { get; private set; }
        internal int ReliefBatchCount { get { var count = 0; foreach (var mesh in _reliefMeshes) if (mesh != null) count++; return count; } }

        /// <summary>
        /// Deterministic integer hash of seed, cell and salt, mixed with multiplies and xor-shifts
        /// in unchecked arithmetic. The same inputs always yield the same value, which keeps relief
        /// placement reproducible for a world. Different salts give independent streams for the
        /// same cell.
        /// </summary>
        private static uint ReliefRandom(int seed, int cell, uint salt)
        {
            unchecked
            {
                var value = seed * unchecked((int)0x9E3779B9) ^ cell * unchecked((int)0x85ebca6b) ^ (int)salt;
                value ^= (int)((uint)value >> 16); value *= unchecked((int)0x7feb352d);
                value ^= (int)((uint)value >> 15); value *= unchecked((int)0x846ca68b);
                value ^= (int)((uint)value >> 16); return (uint)value;
            }
        }
        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24, giving a fraction in [0, 1).
        /// </summary>
        private static float ReliefFraction(int seed, int cell, uint salt) => (ReliefRandom(seed, cell, salt) & 0xffffff) / 16777216f;
        /// <summary>
        /// Cell center in 1600x900 atlas units.
        /// </summary>
        private static Vector2 ReliefPoint(WorldData world, int cell)
        {
            var normalized = MapWorldGeometry.NormalizedCenter(world, cell);
            return new Vector2(normalized.x * 1600f, normalized.y * 900f);
        }

        /// <summary>
        /// Forest test: ecology biome ids 2 to 4, 11 or 12 when ecology data exists, otherwise
        /// biome 2.
        /// </summary>
        private static bool ReliefForest(WorldData world, int cell)
        {
            var biome = HasEcology(world) ? world.ecoBiomes[cell] : Value(world.biomes, cell, 1);
            return HasEcology(world)
                ? biome is >= 2 and <= 4 or 11 or 12
                : biome == 2;
        }

        /// <summary>
        /// Relief family of a cell: -1 when it cannot carry a symbol (invalid index, sea, or a cell
        /// in a water body), 0 for upland, 1 for forest. Without ecology data, landform comes from
        /// elevation: 78 and above is 3, 69 and above is 2, else 1. For example, elevation 72 gives
        /// landform 2 and family 0.
        /// </summary>
        private static int ReliefFamily(WorldData world, int cell)
        {
            if (cell < 0 || world.cells[cell] < 0 || Value(world.waterBodyIds, cell, 0) > 0) return -1;
            var elevation = Value(world.elevation, cell, 60);
            var landform = HasEcology(world)
                ? world.landforms[cell]
                : elevation >= 78
                    ? 3
                    : elevation >= 69 ? 2 : 1;
            if (landform >= 2) return 0;
            return ReliefForest(world, cell) ? 1 : -1;
        }

        /// <summary>
        /// Chooses the symbol for a cell. Landform 3 becomes a ridge, snowy when snow-covered or
        /// cold. Forest cells become trees when lowland, and on uplands for about 35% of cells by a
        /// seeded roll. Anything else becomes a hill. Without ecology data, trees at temperature 43
        /// or below are conifers.
        /// </summary>
        private static ReliefKind ReliefType(WorldData world, int cell)
        {
            var elevation = Value(world.elevation, cell, 60);
            var landform = HasEcology(world)
                ? world.landforms[cell]
                : elevation >= 78
                    ? 3
                    : elevation >= 69 ? 2 : 1;
            if (landform == 3)
                return (HasEcology(world)
                    ? world.snowCover[cell]
                    : Value(world.biomes, cell, 1) == 7 ||
                      Value(world.temperature, cell, 50) <= 19)
                    ? ReliefKind.SnowRidge : ReliefKind.Ridge;
            if (ReliefForest(world, cell) &&
                (landform < 2 || ReliefFraction(world.seed, cell, 0x000F8523) < 0.35f))
                return HasEcology(world)
                    ? world.ecoBiomes[cell] == 3 ? ReliefKind.Conifer : ReliefKind.Deciduous
                    : Value(world.temperature, cell, 50) <= 43 ? ReliefKind.Conifer : ReliefKind.Deciduous;
            return ReliefKind.Hill;
        }

        /// <summary>
        /// Spatial hash of circles in 64-unit buckets, used to test whether a new circle would
        /// overlap any stored one.
        /// </summary>
        private sealed class ReliefObstacles
        {
            private const float BucketSide = 64f;
            private readonly Dictionary<int, List<Vector3>> _buckets = new Dictionary<int, List<Vector3>>();
            private float _maxRadius;
            private static int Key(int x, int y) => (y << 16) ^ (x & 0xffff);
            internal void Add(Vector2 point, float radius)
            {
                var key = Key(Mathf.FloorToInt(point.x / BucketSide), Mathf.FloorToInt(point.y / BucketSide));
                if (!_buckets.TryGetValue(key, out var values)) _buckets[key] = values = new List<Vector3>();
                values.Add(new Vector3(point.x, point.y, radius)); _maxRadius = Mathf.Max(_maxRadius, radius);
            }
            internal bool Blocks(Vector2 point, float radius)
            {
                // The search reach includes the largest stored radius, so any circle that could
                // overlap lies within the scanned buckets.
                var reach = radius + _maxRadius;
                var x0 = Mathf.FloorToInt((point.x - reach) / BucketSide);
                var x1 = Mathf.FloorToInt((point.x + reach) / BucketSide);
                var y0 = Mathf.FloorToInt((point.y - reach) / BucketSide);
                var y1 = Mathf.FloorToInt((point.y + reach) / BucketSide);
                for (var y = y0; y <= y1; y++) for (var x = x0; x <= x1; x++)
                        if (_buckets.TryGetValue(Key(x, y), out var values))
                            foreach (var other in values)
                            {
                                // A strict comparison lets circles that just touch coexist.
                                var limit = radius + other.z; if (((Vector2)other - point).sqrMagnitude < limit * limit) return true;
                            }
                return false;
            }
        }

        /// <summary>
        /// Collects circles that relief must avoid. Water cells use 0.65 of a cell diagonal, river
        /// cells 0.8 of that but at least 8 units, capital settlements 34 units and other present
        /// settlements 18. For example, a 160x90 world has a 14.14-unit diagonal, giving radius
        /// 9.19 for water and 8 for rivers.
        /// </summary>
        private static ReliefObstacles ReliefHazards(WorldData world)
        {
            var hazards = new ReliefObstacles();
            var scale = Mathf.Sqrt(Mathf.Pow(1600f / world.width, 2) + Mathf.Pow(900f / world.height, 2));
            for (var cell = 0; cell < world.cells.Length; cell++)
            {
                if (world.cells[cell] < 0 || Value(world.waterBodyIds, cell, 0) > 0)
                    hazards.Add(ReliefPoint(world, cell), scale * .65f);
                else if (world.rivers != null && cell < world.rivers.Length && world.rivers[cell])
                    hazards.Add(ReliefPoint(world, cell), Mathf.Max(8f, scale * .65f * .8f));
            }
            var capitals = new HashSet<int>();
            if (world.countries != null) foreach (var country in world.countries) if (country != null) capitals.Add(country.capitalCityId);
            var present = MapSettlementPresence.PresentIds(world);
            if (world.cities != null) foreach (var city in world.cities)
                    if (city != null && city.cellIndex >= 0 && city.cellIndex < world.cells.Length &&
                        present.Contains(city.id))
                        hazards.Add(ReliefPoint(world, city.cellIndex), capitals.Contains(city.id) ? 34 : 18);
            return hazards;
        }

        /// <summary>
        /// Estimates the direction a symbol group should run. Same-family cells in a 7x7 grid
        /// window are accumulated into a second-moment sum of their offsets, and the principal axis
        /// angle is 0.5 * atan2(2xy, xx - yy). Upland neighbors are weighted by how high they are.
        /// Prominence is the cell's elevation minus the mean elevation of its land neighbors.
        /// </summary>
        private static Vector2 ReliefAxis(WorldData world, int cell, int family,
            out int cohesion, out float prominence)
        {
            var origin = ReliefPoint(world, cell);
            int x = cell % world.width, y = cell / world.width;
            float xx = 0, xy = 0, yy = 0, neighborElevation = 0;
            var samples = 0; cohesion = 0;
            var elevation = Value(world.elevation, cell, 60);
            for (var dy = -3; dy <= 3; dy++) for (var dx = -3; dx <= 3; dx++)
                {
                    var nx = x + dx; var ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= world.width || ny >= world.height) continue;
                    if (dx == 0 && dy == 0) continue;
                    var candidate = ny * world.width + nx;
                    if (world.cells[candidate] < 0) continue;
                    var candidateElevation = Value(world.elevation, candidate, 60);
                    neighborElevation += candidateElevation; samples++;
                    if (ReliefFamily(world, candidate) != family) continue;
                    cohesion++;
                    // Upland weighting favors higher neighbors. For example, at elevation 70 a
                    // neighbor at 65 weighs 2, while one at 60 weighs 0.
                    var weight = family == 0 ? Mathf.Max(0, candidateElevation - elevation + 7) : 1;
                    var direction = ReliefPoint(world, candidate) - origin;
                    xx += direction.x * direction.x * weight; xy += direction.x * direction.y * weight;
                    yy += direction.y * direction.y * weight;
                }
            prominence = elevation - (samples == 0 ? elevation : neighborElevation / samples);
            var angle = 0.5f * Mathf.Atan2(2 * xy, xx - yy);
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>
        /// Plans relief placement. Every drawable cell clear of hazards becomes a candidate, and
        /// candidates are sorted by a priority mixing a seeded fraction, cohesion and prominence.
        /// Then up to 124 symbols are placed greedily, with anchors at least 65 units apart. Each
        /// anchor may gain one or two companions along its axis. The result is deterministic for a
        /// given world.
        /// </summary>
        private static ReliefSymbol[] PlanRelief(WorldData world)
        {
            // Direct callers such as contract probes may have no generated
            // geography; an absent dataset has no regional relief to plan.
            if (world == null || world.cells == null ||
                world.width <= 0 || world.height <= 0)
                return Array.Empty<ReliefSymbol>();
            var hazards = ReliefHazards(world);
            var candidates = new List<ReliefCandidate>();
            for (var cell = 0; cell < world.cells.Length; cell++)
            {
                var family = ReliefFamily(world, cell); if (family < 0) continue;
                var at = ReliefPoint(world, cell);
                if (hazards.Blocks(at, 17)) continue;
                var axis = ReliefAxis(world, cell, family, out var cohesion, out var prominence);
                // Priority example: a seeded fraction 0.4, cohesion 25 capped at 20 adding 0.32,
                // and upland prominence 12 capped at 10 adding 0.18 give 0.9. Forest cells get no
                // prominence term.
                var seed = ReliefFraction(world.seed, cell, 0x002781D1) +
                    Mathf.Min(cohesion, 20) * .016f +
                    (family == 0 ? Mathf.Clamp(prominence, -6, 10) * .018f : 0);
                candidates.Add(new ReliefCandidate { cell = cell, family = family,
                    at = at, axis = axis, priority = seed });
            }
            candidates.Sort((a, b) =>
            {
                // Highest priority first; the cell index breaks ties so the order is stable.
                var order = b.priority.CompareTo(a.priority); return order == 0 ? a.cell.CompareTo(b.cell) : order;
            });
            var symbols = new List<ReliefSymbol>();
            var occupied = new ReliefObstacles(); var symbolLimit = new ReliefObstacles();
            const int maximumSymbols = 124;
            foreach (var candidate in candidates)
            {
                if (symbols.Count >= maximumSymbols) break;
                if (occupied.Blocks(candidate.at, 65)) continue;
                if (!TryRelief(world, candidate.at, candidate.cell, hazards, symbolLimit, symbols)) continue;
                occupied.Add(candidate.at, 65);
                var salt = ReliefRandom(world.seed, candidate.cell, 0x08127AB3);
                // Roughly one anchor in four, chosen by the low two bits, gets two companions; the
                // rest get one.
                var offsets = (salt & 3) == 0 ? 2 : 1;
                for (var offset = 0; offset < offsets && symbols.Count < maximumSymbols; offset++)
                {
                    // The first companion goes to a seeded side of the anchor, and a second goes
                    // to the opposite side.
                    var side = offset == 0 ? ((salt & 4) == 0 ? 1 : -1) : ((salt & 4) == 0 ? -1 : 1);
                    // Companion spacing along the axis is 61 to 73 units for uplands and 50 to 61
                    // for forests, with a lateral jitter of -4 to +4.
                    var along = candidate.family == 0
                        ? 61 + (salt >> 8) % 13 : 50 + (salt >> 8) % 12;
                    var lateral = (float)((salt >> 16) % 9);
                    var perpendicular = new Vector2(-candidate.axis.y, candidate.axis.x);
                    var at = candidate.at + candidate.axis * along * side +
                        perpendicular * (lateral - 4);
                    var adjacentCell = MapWorldGeometry.RawCellAt(world,
                        new Vector2(at.x / 1600f, at.y / 900f));
                    // A companion is placed only where the cell under it belongs to the same
                    // family as its anchor.
                    if (ReliefFamily(world, adjacentCell) != candidate.family) continue;
                    TryRelief(world, at, adjacentCell, hazards, symbolLimit, symbols);
                }
            }
            // Ordered by the value y + size / 2 and then by cell, so symbols with a larger lower
            // edge are emitted later and overlap earlier ones in a fixed order.
            symbols.Sort((a, b) =>
            {
                var order = (a.at.y + a.size * 0.5f).CompareTo(b.at.y + b.size * 0.5f);
                return order == 0 ? a.cell.CompareTo(b.cell) : order;
            });
            return symbols.ToArray();
        }

        /// <summary>
        /// Tries to add one symbol at a point. Base size is 48 for hills, 53 for trees and 62 for
        /// ridges, scaled by a seeded factor of 0.9 to about 1.11. The footprint radius is 0.45 of
        /// the size. It fails near the atlas edge, on hazards or on other symbols, and on success
        /// reserves its footprint.
        /// </summary>
        private static bool TryRelief(WorldData world, Vector2 at, int cell, ReliefObstacles hazards, ReliefObstacles occupied, List<ReliefSymbol> symbols)
        {
            if (ReliefFamily(world, cell) < 0) return false;
            var kind = ReliefType(world, cell);
            var salt = ReliefRandom(world.seed, cell, 0x0066B15D);
            float size = kind == ReliefKind.Hill ? 48 :
                kind >= ReliefKind.Deciduous ? 53 : 62;
            // For example, a ridge with salt bits 1023 gets 62 * 1.11 = 68.82 units.
            size *= 0.9f + (salt & 1023) / 1023f * 0.21f;
            var clearance = size * 0.45f;
            if (at.x < clearance || at.y < clearance || at.x > 1600f - clearance || at.y > 900f - clearance ||
                hazards.Blocks(at, clearance) || occupied.Blocks(at, clearance)) return false;
            symbols.Add(new ReliefSymbol { kind = kind, cell = cell, at = at,
                size = size, angle = (((salt >> 10) % 13) - 6f) * 0.6f, mirror = (salt & (1 << 20)) != 0 });
            occupied.Add(at, clearance);
            return true;
        }

        /// <summary>
        /// Order-sensitive hash of symbol cell, kind and position and size to 0.01 units, exposed
        /// for checking that placement is reproducible.
        /// </summary>
        private static int HashRelief(ReliefSymbol[] symbols)
        {
            unchecked
            {
                var value = 17;
                foreach (var symbol in symbols)
                {
                    value = (value * 397 ^ symbol.cell) * 397 ^ (int)symbol.kind;
                    value = value * 397 ^ Mathf.RoundToInt(symbol.at.x * 100);
                    value = value * 397 ^ Mathf.RoundToInt(symbol.at.y * 100);
                    value = value * 397 ^ Mathf.RoundToInt(symbol.size * 100);
                }
                return value;
            }
        }

        /// <summary>
        /// Builds one batched quad mesh per relief kind from bitmap artwork. It returns false,
        /// leaving the fallback to draw, when any texture or the relief shader is unavailable.
        /// Materials are created once and reused; meshes are rebuilt on each call.
        /// </summary>
        private bool BuildReliefArtwork()
        {
            var textures = new Texture2D[ReliefAssets.Length];
            for (var i = 0; i < textures.Length; i++)
            {
                textures[i] = Resources.Load<Texture2D>("MapReliefArtwork/" + ReliefAssets[i]);
                if (textures[i] == null) { BitmapReliefReady = false; return false; }
            }
            var shader = Resources.Load<Shader>("CultivationReliefArtwork");
            if (shader == null || !shader.isSupported) { BitmapReliefReady = false; return false; }
            BitmapReliefReady = true;
            for (var kind = 0; kind < ReliefAssets.Length; kind++)
            {
                if (_reliefMaterials[kind] == null) _reliefMaterials[kind] = new Material(shader)
                { name = "Atlas " + ReliefAssets[kind], hideFlags = HideFlags.HideAndDontSave };
                _reliefMaterials[kind].SetTexture("_MainTex", textures[kind]);
                var vertices = new List<Vector3>(); var uv = new List<Vector2>();
                var tint = new List<Color>(); var indices = new List<int>();
                foreach (var symbol in _reliefSymbols)
                {
                    if ((int)symbol.kind != kind) continue;
                    var radians = symbol.angle * Mathf.Deg2Rad;
                    var cosine = Mathf.Cos(radians); var sine = Mathf.Sin(radians);
                    var start = vertices.Count;
                    for (var corner = 0; corner < 4; corner++)
                    {
                        // Quads keep the artwork's proportions: width is the symbol size and
                        // height is size times the texture's height-to-width ratio.
                        var aspect = (float)textures[kind].height / textures[kind].width;
                        var local = new Vector2(corner == 0 || corner == 3 ? -.5f : .5f,
                            (corner < 2 ? -.5f : .5f) * aspect) * symbol.size;
                        var rotated = symbol.at + new Vector2(local.x * cosine - local.y * sine,
                            local.x * sine + local.y * cosine);
                        vertices.Add(new Vector3(rotated.x / 1600f,
                            rotated.y / 900f, 0));
                        var horizontal = corner == 0 || corner == 3 ? 0f : 1f;
                        // Mirroring swaps the horizontal texture coordinate; corners 0 and 1 take
                        // the top of the texture.
                        uv.Add(new Vector2(symbol.mirror ? 1 - horizontal : horizontal,
                            corner < 2 ? 1f : 0f));
                        // Hills and ridges are drawn at 48% opacity, forests at 40%.
                        tint.Add(new Color(1, 1, 1, kind < 3 ? .48f : .4f));
                    }
                    indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                    indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
                }
                // Kinds with no placed symbols get no mesh, and DrawReliefArtwork skips the null
                // slot.
                if (vertices.Count == 0) continue;
                var mesh = new Mesh
                {
                    name = "Batched regional " + ReliefAssets[kind],
                    hideFlags = HideFlags.HideAndDontSave
                };
                mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(tint);
                mesh.SetTriangles(indices, 0); mesh.RecalculateBounds();
                _reliefMeshes[kind] = mesh;
            }
            return true;
        }

        /// <summary>
        /// Records the relief meshes into the current command buffer. Their materials use a
        /// separate shader, so each needs the same view and projection as the atlas material, plus
        /// a land texture for clipping: the graph mask on graph worlds, the geography texture on
        /// grids.
        /// </summary>
        private void DrawReliefArtwork(Rect view)
        {
            for (var kind = 0; kind < _reliefMeshes.Length; kind++)
            {
                var mesh = _reliefMeshes[kind]; if (mesh == null) continue;
                var material = _reliefMaterials[kind];
                material.SetVector("_AtlasView", new Vector4(view.x, view.y,
                    view.width, view.height));
                material.SetMatrix("_AtlasProjection", GL.GetGPUProjectionMatrix(
                    Matrix4x4.identity, true));
                material.SetTexture("_AtlasLand", MapWorldGeometry.IsGraph(_world) ? _graphMask : _terrain);
                _commands.DrawMesh(mesh, Matrix4x4.identity, material);
            }
        }

        private void ResetReliefMeshes()
        {
            for (var i = 0; i < _reliefMeshes.Length; i++)
            {
                Destroy(_reliefMeshes[i]); _reliefMeshes[i] = null;
            }
            BitmapReliefReady = false;
        }
        /// <summary>
        /// Unlike ResetReliefMeshes, also destroys the materials, so it belongs only to final
        /// disposal.
        /// </summary>
        private void DisposeRelief()
        {
            ResetReliefMeshes();
            for (var i = 0; i < _reliefMaterials.Length; i++)
            {
                Destroy(_reliefMaterials[i]); _reliefMaterials[i] = null;
            }
        }

        internal int SpiritFieldBuildCount { get; private set; }

        /// <summary>
        /// Rebuilds the spirit energy texture when it is missing, a rebuild is forced, province ids
        /// changed, or any province's normalized level or the province count differs from what was
        /// last drawn. The field itself comes from MapSpiritEnergy.Field with the saved levels.
        /// </summary>
        private void UpdateSpiritEnergy(WorldData world, bool rebuild)
        {
            var stale = rebuild || _spiritEnergy == null ||
                !Equal(_spiritProvinceIds, world.provinceIds);
            var savedRegions = 0;
            if (world.provinces != null)
                foreach (var province in world.provinces)
                {
                    if (province == null) continue; savedRegions++;
                    if (!_spiritLevels.TryGetValue(province.id, out var value) ||
                        value != MapSpiritEnergy.Normalize(province.spiritEnergy)) stale = true;
                }
            // A differing province count catches provinces that were removed, which the
            // per-province loop cannot see.
            if (savedRegions != _spiritLevels.Count) stale = true;
            if (!stale) return;
            _spiritLevels.Clear();
            if (world.provinces != null)
                foreach (var province in world.provinces)
                    if (province != null) _spiritLevels[province.id] =
                            MapSpiritEnergy.Normalize(province.spiritEnergy);
            if (_spiritEnergy == null ||
                _spiritEnergy.width != world.width || _spiritEnergy.height != world.height)
            {
                Destroy(_spiritEnergy);
                _spiritEnergy = FloatTexture(world.width, world.height,
                    "Saved regional spiritual energy (land normalized)");
            }
            _spiritEnergy.SetPixels(MapSpiritEnergy.Field(world, _spiritLevels));
            _spiritEnergy.Apply(false, false);
            // The color ramp does not depend on the world, so it is built once and kept across
            // rebuilds.
            if (_spiritColors == null)
            {
                _spiritColors = FloatTexture(256, 1, "Cyan spiritual energy 0–100 color scale");
                var values = new Color[256];
                for (var i = 0; i < values.Length; i++) values[i] = MapSpiritEnergy.ColorAt(i / 255f);
                _spiritColors.SetPixels(values); _spiritColors.Apply(false, false);
            }
            _spiritProvinceIds = Clone(world.provinceIds);
            _material.SetTexture("_AtlasSpiritEnergy", _spiritEnergy);
            _material.SetTexture("_AtlasSpiritColors", _spiritColors);
            _material.SetColor("_AtlasSpiritSea", MapSpiritEnergy.Sea);
            SpiritFieldBuildCount++; _dirty = true;
        }

        internal int ForestCount { get; private set; }
        internal int TerrainSymbolBuildCount { get; private set; }

        /// <summary>
        /// Order-sensitive hash over present settlements: id, cell and whether it is a capital.
        /// Prepare compares it to replan relief when settlements appear, move or change capital
        /// status.
        /// </summary>
        private static int TerrainSiteHash(WorldData world)
        {
            unchecked
            {
                var value = 17;
                var present = MapSettlementPresence.PresentIds(world);
                var capitals = new HashSet<int>();
                if (world.countries != null) foreach (var country in world.countries) if (country != null) capitals.Add(country.capitalCityId);
                if (world.cities != null) foreach (var city in world.cities)
                        if (city != null && present.Contains(city.id))
                            value = ((value * 397 ^ city.id) * 397 ^ city.cellIndex) * 397 ^ (capitals.Contains(city.id) ? 1 : 0);
                return value;
            }
        }

        /// <summary>
        /// Replans relief from scratch, recounts symbols by kind and builds the bitmap meshes, or
        /// the vector fallback when the artwork cannot load.
        /// </summary>
        private void BuildTerrainSymbols(WorldData world)
        {
            TerrainSymbolBuildCount++;
            ResetReliefMeshes();
            Destroy(_terrainSymbols); _terrainSymbols = null;
            HillCount = ForestCount = MountainCount = SnowMountainCount =
                DeciduousForestCount = ConiferForestCount = 0;
            _terrainSiteHash = TerrainSiteHash(world);
            _reliefSymbols = PlanRelief(world);
            ReliefPlacementHash = HashRelief(_reliefSymbols);
            foreach (var symbol in _reliefSymbols) switch (symbol.kind)
                {
                    case ReliefKind.Hill: HillCount++; break;
                    case ReliefKind.Ridge: MountainCount++; break;
                    case ReliefKind.SnowRidge: MountainCount++; SnowMountainCount++; break;
                    case ReliefKind.Deciduous: ForestCount++; DeciduousForestCount++; break;
                    case ReliefKind.Conifer: ForestCount++; ConiferForestCount++; break;
                }
            // The bitmap symbols are the visual authority. The pure
            // planner above remains the reproducible site and coverage model.
            if (!BuildReliefArtwork()) BuildReliefFallback();
            _dirty = true;
        }

        /// <summary>
        /// Draws relief as tinted vector paths loaded from text resources. The paths are scaled by
        /// size / 64, so they are authored in a 64-unit box. If either path resource is missing, no
        /// relief mesh is produced.
        /// </summary>
        private void BuildReliefFallback()
        {
            if (_mountainSymbol == null)
                _mountainSymbol = Resources.Load<TextAsset>(
                    "MapAtlasSymbols/MountainPath")?.text;
            if (_forestSymbol == null)
                _forestSymbol = Resources.Load<TextAsset>(
                    "MapAtlasSymbols/ForestPath")?.text;
            if (_mountainSymbol == null || _forestSymbol == null) return;
            var drawing = new CultivationAtlasDrawing(1600f, 900f, true);
            foreach (var symbol in _reliefSymbols)
            {
                var forest = symbol.kind >= ReliefKind.Deciduous;
                var scale = symbol.size;
                drawing.Path(forest ? _forestSymbol : _mountainSymbol,
                    symbol.at - Vector2.one * scale * 0.5f, Vector2.one * (scale / 64f),
                    forest ? new Color(.24f, .36f, .28f, .3f) : new Color(.28f, .35f, .29f, .34f),
                    (forest ? 3.5f : 4f) * scale / 64f, true);
            }
            _terrainSymbols = drawing.Build("Regional relief fallback");
        }

        internal int TerritoryWashBuildCount { get; private set; }
        internal int LastTerritoryWashPixelsWritten { get; private set; }

        /// <summary>
        /// Full rebuild of the wash, used by the progressive path.
        /// </summary>
        private void UpdateTerritoryWash(WorldData world) =>
            UpdateTerritoryWash(world, true, null);

        /// <summary>
        /// Updates the territory wash texture, which fades inward from each border and coast. Graph
        /// worlds take the incremental tile path. Grid worlds recompute the whole texture from a
        /// distance transform. Opacity is 255 * (1 - smoothstep(d / 10)): distance 0 gives 255,
        /// distance 5 gives 128, and 10 or more gives 0.
        /// </summary>
        private void UpdateTerritoryWash(WorldData world, bool full, List<int> changedCells)
        {
            var graph = MapWorldGeometry.IsGraph(world);
            if (graph) { UpdateGraphTerritoryWash(world, full, changedCells); return; }
            var distances = new float[TerritoryWashTextureWidth * TerritoryWashTextureHeight];
            BuildLegacyTerritoryDistances(world, distances);
            var pixels = new Color32[distances.Length];
            for (var i = 0; i < pixels.Length; i++)
            {
                var normalized = Mathf.Clamp01(
                    (graph ? Mathf.Sqrt(distances[i]) : distances[i]) / TerritoryWashWidth);
                var alpha = (byte)Mathf.RoundToInt(
                    (1f - normalized * normalized * (3f - 2f * normalized)) * 255f);
                pixels[i] = new Color32(alpha, alpha, alpha, 255);
            }
            if (_territoryWash == null)
                _territoryWash = Texture(TerritoryWashTextureWidth,
                    TerritoryWashTextureHeight, "Atlas territory inner edge wash",
                    FilterMode.Bilinear);
            _territoryWash.SetPixels32(pixels); _territoryWash.Apply(false, false);
            TerritoryWashBuildCount++; LastTerritoryWashPixelsWritten = pixels.Length;
            _dirty = true;
        }

        /// <summary>
        /// Builds the segment cache for the incremental graph wash. It holds every land-to-land
        /// edge once, including edges between cells of the same owner, plus each coastline piece
        /// with Other = -1. Segments are indexed by cell and by wash tile. Same-owner edges are
        /// filtered when drawing, so ownership changes need no cache rebuild.
        /// </summary>
        private void BuildTerritoryWashCache(WorldData world)
        {
            _washSegments.Clear();
            _washSegmentsByCell = new List<int>[world.cells.Length];
            _washSegmentsByTile = new List<int>[TerritoryWashTextureHeight];
            _washDirtyTiles = new bool[TerritoryWashTextureHeight];
            _territoryDistances = new float[TerritoryWashTextureWidth * TerritoryWashTextureHeight];
            _territoryWashPixels = new Color32[_territoryDistances.Length];
            var graph = MapWorldGeometry.Graph(world);
            var coast = MapWorldGeometry.Coast(world);
            for (var cell = 0; cell < graph.Polygons.Length; cell++)
            {
                if (world.cells[cell] < 0) continue;
                var polygon = graph.Polygons[cell];
                for (var side = 0; side < polygon.Length; side++)
                {
                    var a = polygon[side]; var b = polygon[(side + 1) % polygon.Length];
                    var other = Across(graph, cell, a, b);
                    if (other >= 0 && world.cells[other] >= 0)
                    {
                        if (other <= cell) continue;
                        var points = AtlasPoints(new[] { a, b }, world);
                        AddTerritoryWashSegment(cell, other, points[0], points[1]);
                        continue;
                    }
                    var shoreline = AtlasPoints(coast.CoastEdge(a, b), world);
                    for (var point = 1; point < shoreline.Length; point++)
                        AddTerritoryWashSegment(cell, -1, shoreline[point - 1], shoreline[point]);
                }
            }
        }

        private void AddTerritoryWashSegment(int cell, int other, Vector2 a, Vector2 b)
        {
            var segment = _washSegments.Count;
            _washSegments.Add(new TerritoryWashSegment { Cell = cell, Other = other, A = a, B = b });
            if (_washSegmentsByCell[cell] == null) _washSegmentsByCell[cell] = new List<int>();
            _washSegmentsByCell[cell].Add(segment);
            if (other >= 0)
            {
                if (_washSegmentsByCell[other] == null) _washSegmentsByCell[other] = new List<int>();
                _washSegmentsByCell[other].Add(segment);
            }
            var bounds = TerritorySegmentPixels(a, b);
            if (bounds.width <= 0 || bounds.height <= 0) return;
            var firstTileY = bounds.yMin / PoliticalTileSize;
            var lastTileY = (bounds.yMax - 1) / PoliticalTileSize;
            var firstTileX = bounds.xMin / PoliticalTileSize;
            var lastTileX = (bounds.xMax - 1) / PoliticalTileSize;
            for (var tileY = firstTileY; tileY <= lastTileY; tileY++)
                for (var tileX = firstTileX; tileX <= lastTileX; tileX++)
                {
                    // The wash texture is 32 tiles wide (1024 / 32) and 18 tall, so 576 tiles are
                    // indexed row by row.
                    var tile = tileY * PoliticalTileSize + tileX;
                    if (_washSegmentsByTile[tile] == null)
                        _washSegmentsByTile[tile] = new List<int>();
                    _washSegmentsByTile[tile].Add(segment);
                }
        }

        /// <summary>
        /// Recomputes only the wash tiles that the changed cells' segments reach, or every tile on
        /// a full pass. Each dirty tile is reset, refilled from its segments and uploaded.
        /// </summary>
        private void UpdateGraphTerritoryWash(WorldData world, bool full, List<int> changedCells)
        {
            if (_washSegmentsByCell == null || _territoryWash == null)
            { BuildTerritoryWashCache(world); full = true; }
            LastTerritoryWashPixelsWritten = 0;
            if (full) for (var i = 0; i < _washDirtyTiles.Length; i++) _washDirtyTiles[i] = true;
            else foreach (var cell in changedCells)
                    if (_washSegmentsByCell[cell] != null) foreach (var index in _washSegmentsByCell[cell])
                        {
                            var segment = _washSegments[index];
                            var bounds = TerritorySegmentPixels(segment.A, segment.B);
                            if (bounds.width <= 0 || bounds.height <= 0) continue;
                            for (var tileY = bounds.yMin / PoliticalTileSize; tileY <= (bounds.yMax - 1) / PoliticalTileSize; tileY++)
                                for (var tileX = bounds.xMin / PoliticalTileSize; tileX <= (bounds.xMax - 1) / PoliticalTileSize; tileX++)
                                    _washDirtyTiles[tileY * PoliticalTileSize + tileX] = true;
                        }
            for (var tile = 0; tile < _washDirtyTiles.Length; tile++) if (_washDirtyTiles[tile])
                {
                    var clip = new RectInt((tile % PoliticalTileSize) * PoliticalTileSize,
                        (tile / PoliticalTileSize) * PoliticalTileSize, PoliticalTileSize, PoliticalTileSize);
                    // Resetting to the squared wash width (100) marks texels as beyond the fade
                    // before segments lower them.
                    for (var y = clip.yMin; y < clip.yMax; y++)
                        for (var x = clip.xMin; x < clip.xMax; x++) _territoryDistances[y * TerritoryWashTextureWidth + x] = TerritoryWashWidth * TerritoryWashWidth;
                    if (_washSegmentsByTile[tile] != null) foreach (var index in _washSegmentsByTile[tile])
                        {
                            var segment = _washSegments[index];
                            // Coast segments always count; an inner edge counts only when its two
                            // cells now have different owners.
                            if (segment.Other < 0 || world.cells[segment.Cell] != world.cells[segment.Other])
                                SplatTerritorySegment(_territoryDistances, segment.A, segment.B, clip);
                        }
                    for (var y = clip.yMin; y < clip.yMax; y++)
                        for (var x = clip.xMin; x < clip.xMax; x++)
                        {
                            var index = y * TerritoryWashTextureWidth + x;
                            // Distances are stored squared, so the square root is taken before
                            // normalizing.
                            var normalized = Mathf.Clamp01(Mathf.Sqrt(_territoryDistances[index]) / TerritoryWashWidth);
                            var alpha = (byte)Mathf.RoundToInt((1f - normalized * normalized * (3f - 2f * normalized)) * 255f);
                            _territoryWashPixels[index] = new Color32(alpha, alpha, alpha, 255);
                        }
                }
            if (_territoryWash == null)
                _territoryWash = Texture(TerritoryWashTextureWidth, TerritoryWashTextureHeight,
                    "Atlas territory inner edge wash", FilterMode.Bilinear);
            // Shares the political tile uploader, which works because the wash uses the same
            // 32-texel tiles and 32 tiles per row.
            LastTerritoryWashPixelsWritten = UploadPoliticalTiles(_territoryWash,
                _territoryWashPixels, _washDirtyTiles, TerritoryWashTextureWidth,
                TerritoryWashTextureHeight, false);
            if (LastTerritoryWashPixelsWritten > 0)
            {
                TerritoryWashBuildCount++; _dirty = true;
            }
        }

        private void ResetTerritoryWashCache()
        {
            _washSegments.Clear();
            _washSegmentsByCell = _washSegmentsByTile = null;
            _territoryDistances = null; _territoryWashPixels = null; _washDirtyTiles = null;
        }

        /// <summary>
        /// Returns the wash texels whose centers lie within the wash width of a segment's bounding
        /// box. Both axes use 1.5625 atlas units per texel. For example, x from 100 to 110 covers
        /// columns 58 to 76, 19 texels wide.
        /// </summary>
        private static RectInt TerritorySegmentPixels(Vector2 a, Vector2 b)
        {
            var denominator = 1600f / TerritoryWashTextureWidth;
            var left = Mathf.Max(0, Mathf.CeilToInt(
                (Mathf.Min(a.x, b.x) - TerritoryWashWidth) / denominator - .5f));
            var right = Mathf.Min(TerritoryWashTextureWidth - 1, Mathf.FloorToInt(
                (Mathf.Max(a.x, b.x) + TerritoryWashWidth) / denominator - .5f));
            var bottom = Mathf.Max(0, Mathf.CeilToInt(
                (Mathf.Min(a.y, b.y) - TerritoryWashWidth) / denominator - .5f));
            var top = Mathf.Min(TerritoryWashTextureHeight - 1, Mathf.FloorToInt(
                (Mathf.Max(a.y, b.y) + TerritoryWashWidth) / denominator - .5f));
            return new RectInt(left, bottom, Math.Max(0, right - left + 1), Math.Max(0, top - bottom + 1));
        }

        /// <summary>
        /// Computes squared border distances for the whole wash texture in one pass. Only edges
        /// between different owners and coastline pieces are splatted.
        /// </summary>
        private static void BuildGraphTerritoryDistances(WorldData world, float[] distances)
        {
            var unknown = TerritoryWashWidth * TerritoryWashWidth;
            for (var i = 0; i < distances.Length; i++) distances[i] = unknown;
            var graph = MapWorldGeometry.Graph(world);
            var coast = MapWorldGeometry.Coast(world);
            for (var cell = 0; cell < graph.Polygons.Length; cell++)
            {
                if (world.cells[cell] < 0)
                    continue;
                var polygon = graph.Polygons[cell];
                for (var side = 0; side < polygon.Length; side++)
                {
                    var a = polygon[side]; var b = polygon[(side + 1) % polygon.Length];
                    var other = Across(graph, cell, a, b);
                    if (other >= 0 && world.cells[other] >= 0) { if (other <= cell || world.cells[other] == world.cells[cell]) continue;
                        var segment = AtlasPoints(new[] { a, b }, world);
                        SplatTerritorySegment(distances, segment[0], segment[1]);
                        continue;
                    }
                    var shoreline = AtlasPoints(coast.CoastEdge(a, b), world);
                    for (var point = 1; point < shoreline.Length; point++)
                        SplatTerritorySegment(distances, shoreline[point - 1], shoreline[point]);
                }
            }
        }

        private static void SplatTerritorySegment(float[] distances, Vector2 a, Vector2 b)
        {
            SplatTerritorySegment(distances, a, b, new RectInt(0, 0,
                TerritoryWashTextureWidth, TerritoryWashTextureHeight));
        }

        /// <summary>
        /// Lowers each texel in the segment's padded bounds, within the clip, to the squared
        /// distance from its center to the segment. A degenerate segment measures distance to its
        /// first point.
        /// </summary>
        private static void SplatTerritorySegment(float[] distances, Vector2 a, Vector2 b, RectInt clip)
        {
            var bounds = TerritorySegmentPixels(a, b);
            var left = Mathf.Max(bounds.xMin, clip.xMin);
            var right = Mathf.Min(bounds.xMax, clip.xMax) - 1;
            var rowLimit = Mathf.Min(bounds.yMax, clip.yMax) - 1;
            var offset = b - a; var lengthSquared = offset.sqrMagnitude;
            for (var row = Mathf.Max(bounds.yMin, clip.yMin); row <= rowLimit; row++)
            {
                var y = (row + 0.5f) * 900f / TerritoryWashTextureHeight;
                for (var column = left; column <= right; column++)
                {
                    var x = (column + 0.5f) * 1600f / TerritoryWashTextureWidth;
                    var t = lengthSquared <= 0.000001f ? 0f :
                        Mathf.Clamp01(((x - a.x) * offset.x + (y - a.y) * offset.y) / lengthSquared);
                    var dx = x - a.x - offset.x * t; var dy = y - a.y - offset.y * t;
                    var index = row * TerritoryWashTextureWidth + column;
                    var squared = dx * dx + dy * dy;
                    if (squared < distances[index]) distances[index] = squared;
                }
            }
        }

        /// <summary>
        /// Grid version of the border distances. Each texel takes the owner that would be picked at
        /// its center. Texels whose four neighbors share their owner start at the wash width (no
        /// wash); the rest start at half a texel. Two raster passes of a chamfer transform then
        /// spread distances with step costs of one texel and its diagonal.
        /// </summary>
        private static void BuildLegacyTerritoryDistances(WorldData world, float[] distances)
        {
            var landMasks = new float[world.cells.Length];
            for (var cell = 0; cell < landMasks.Length; cell++)
                landMasks[cell] = LandMaskAtCell(world, cell);
            var owners = new int[distances.Length];
            for (var row = 0; row < TerritoryWashTextureHeight; row++)
                for (var column = 0; column < TerritoryWashTextureWidth; column++)
                    owners[row * TerritoryWashTextureWidth + column] =
                        LegacyTerritoryOwner(world, landMasks, (column + .5f) / TerritoryWashTextureWidth,
                            (row + .5f) / TerritoryWashTextureHeight);
            // Diagonal step cost: sqrt(1.5625^2 + 1.5625^2), about 2.21 atlas units.
            var diagonal = Mathf.Sqrt(
                1600f / TerritoryWashTextureWidth * (1600f / TerritoryWashTextureWidth) +
                900f / TerritoryWashTextureHeight * (900f / TerritoryWashTextureHeight));
            for (var row = 0; row < TerritoryWashTextureHeight; row++)
                for (var column = 0; column < TerritoryWashTextureWidth; column++)
                {
                    var index = row * TerritoryWashTextureWidth + column;
                    var owner = owners[index];
                    var interior = column > 0 && row > 0 && column + 1 < TerritoryWashTextureWidth &&
                        row + 1 < TerritoryWashTextureHeight && owners[index - 1] == owner &&
                        owners[index + 1] == owner && owners[index - TerritoryWashTextureWidth] == owner &&
                        owners[index + TerritoryWashTextureWidth] == owner;
                    // Boundary texels start at half of min(1.5625, 1.5625), which is 0.78125
                    // units.
                    distances[index] = interior
                        ? TerritoryWashWidth
                        : Mathf.Min(1600f / TerritoryWashTextureWidth,
                            900f / TerritoryWashTextureHeight) * .5f;
                }
            // Forward pass: each texel takes the smallest of its own value and the left, upper and
            // upper-diagonal neighbors plus their step costs.
            for (var row = 0; row < TerritoryWashTextureHeight; row++)
                for (var column = 0; column < TerritoryWashTextureWidth; column++)
                {
                    var index = row * TerritoryWashTextureWidth + column;
                    var value = distances[index];
                    if (column > 0)
                        value = Mathf.Min(value,
                            distances[index - 1] + 1600f / TerritoryWashTextureWidth);
                    if (row > 0)
                    {
                        value = Mathf.Min(value,
                            distances[index - TerritoryWashTextureWidth] +
                            900f / TerritoryWashTextureHeight);
                        if (column > 0)
                            value = Mathf.Min(value,
                                distances[index - TerritoryWashTextureWidth - 1] + diagonal);
                        if (column + 1 < TerritoryWashTextureWidth)
                            value = Mathf.Min(value,
                                distances[index - TerritoryWashTextureWidth + 1] + diagonal);
                    }
                    distances[index] = value;
                }
            // Backward pass over the right, lower and lower-diagonal neighbors, which completes
            // the chamfer distances.
            for (var row = TerritoryWashTextureHeight - 1; row >= 0; row--)
                for (var column = TerritoryWashTextureWidth - 1; column >= 0; column--)
                {
                    var index = row * TerritoryWashTextureWidth + column;
                    var value = distances[index];
                    if (column + 1 < TerritoryWashTextureWidth)
                        value = Mathf.Min(value,
                            distances[index + 1] + 1600f / TerritoryWashTextureWidth);
                    if (row + 1 < TerritoryWashTextureHeight)
                    {
                        value = Mathf.Min(value,
                            distances[index + TerritoryWashTextureWidth] +
                            900f / TerritoryWashTextureHeight);
                        if (column > 0)
                            value = Mathf.Min(value,
                                distances[index + TerritoryWashTextureWidth - 1] + diagonal);
                        if (column + 1 < TerritoryWashTextureWidth)
                            value = Mathf.Min(value,
                                distances[index + TerritoryWashTextureWidth + 1] + diagonal);
                    }
                    distances[index] = value;
                }
        }

        /// <summary>
        /// Owner id at a normalized point, or -1 on water. It uses the same bilinear land test and
        /// weighted owner vote as CellAt, with land masks precomputed once per call of the distance
        /// builder.
        /// </summary>
        private static int LegacyTerritoryOwner(WorldData world, float[] landMasks,
            float u, float v)
        {
            var gridX = u * world.width - .5f; var gridY = v * world.height - .5f;
            int x0 = Mathf.FloorToInt(gridX), y0 = Mathf.FloorToInt(gridY);
            var weightX = gridX - x0; var weightY = gridY - y0;
            int i00 = Cell(world,x0,y0), i10 = Cell(world,x0+1,y0);
            int i01 = Cell(world,x0,y0+1), i11 = Cell(world,x0+1,y0+1);
            if (Mathf.Lerp(Mathf.Lerp(landMasks[i00], landMasks[i10], weightX),
                Mathf.Lerp(landMasks[i01], landMasks[i11], weightX), weightY) < 0.5f) return -1;
            var owner00 = world.cells[i00]; var owner10 = world.cells[i10];
            var owner01 = world.cells[i01]; var owner11 = world.cells[i11];
            var weight00 = (1 - weightX) * (1 - weightY); var weight10 = weightX * (1 - weightY);
            var weight01 = (1 - weightX) * weightY; var weight11 = weightX * weightY;
            var owner = -1; var best = -1.0f;
            VoteTerritoryOwner(owner00, owner00, owner10, owner01, owner11, weight00, weight10, weight01, weight11, ref owner, ref best);
            VoteTerritoryOwner(owner10, owner00, owner10, owner01, owner11, weight00, weight10, weight01, weight11, ref owner, ref best);
            VoteTerritoryOwner(owner01, owner00, owner10, owner01, owner11, weight00, weight10, weight01, weight11, ref owner, ref best);
            VoteTerritoryOwner(owner11, owner00, owner10, owner01, owner11, weight00, weight10, weight01, weight11, ref owner, ref best);
            return owner;
        }

        /// <summary>
        /// Adds up the bilinear weights of all corners held by the candidate owner and keeps the
        /// candidate if its total beats the best so far. Negative candidates are ignored.
        /// </summary>
        private static void VoteTerritoryOwner(int candidate, int a, int b, int c, int d,
            float wa, float wb, float wc, float wd, ref int owner, ref float best)
        {
            if (candidate < 0) return;
            var sampledWeight = (candidate == a ? wa : 0) + (candidate == b ? wb : 0) +
                (candidate == c ? wc : 0) + (candidate == d ? wd : 0);
            if (sampledWeight > best) { owner = candidate; best = sampledWeight; }
        }

        /// <summary>
        /// Land mask for ambient effects: the graph clip texture when present, else the classic
        /// texture, whose red channel is the land mask.
        /// </summary>
        internal Texture2D AmbientLandMask => _graphMask != null ? _graphMask : _classicTerrain;
        internal Texture2D AmbientTerrain => _classicTerrain;
        internal int AmbientSeed => _world != null ? _world.seed : 0;
        /// <summary>
        /// The width-to-height ratio of the world, defaulting to the 16:9 atlas shape when nothing
        /// is prepared.
        /// </summary>
        internal float AmbientWorldAspect => _world != null
            ? (float)_world.width / Mathf.Max(1, _world.height)
            : 1600f / 900f;

        /// <summary>
        /// A land-to-land Voronoi edge in atlas units, with Cell lower than Other.
        /// </summary>
        private struct GraphBoundaryEdge
        {
            internal int Cell;
            internal int Other;
            internal Vector2 A;
            internal Vector2 B;
        }

        /// <summary>
        /// A relief site under consideration: its family, priority, atlas position and the axis its
        /// companions follow.
        /// </summary>
        private struct ReliefCandidate
        {
            internal int cell;
            internal int family;
            internal float priority;
            internal Vector2 at;
            internal Vector2 axis;
        }

        /// <summary>
        /// The values index ReliefAssets, _reliefMeshes and _reliefMaterials, and tree kinds are
        /// tested as Deciduous or higher, so the order must stay fixed.
        /// </summary>
        private enum ReliefKind
        {
            Hill = 0,
            Ridge = 1,
            SnowRidge = 2,
            Deciduous = 3,
            Conifer = 4,
        }

        /// <summary>
        /// A placed relief symbol: atlas position, size in atlas units, tilt in degrees and a
        /// horizontal mirror flag.
        /// </summary>
        private struct ReliefSymbol
        {
            internal ReliefKind kind;
            internal int cell;
            internal Vector2 at;
            internal float size;
            internal float angle;
            internal bool mirror;
        }

        /// <summary>
        /// A wash boundary piece in atlas units; Other is -1 for a coastline piece.
        /// </summary>
        private struct TerritoryWashSegment
        {
            internal int Cell;
            internal int Other;
            internal Vector2 A;
            internal Vector2 B;
        }
    }
}
