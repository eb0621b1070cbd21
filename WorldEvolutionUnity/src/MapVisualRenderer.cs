/*
 * Draws the world map for non-cultivation worlds through a single lazily created shared instance,
 * and hands cultivation worlds to the atlas renderer. When the land mask or terrain arrays change,
 * BuildGeography resamples the cell grid into 1024x576 per-pixel samples and a base colour, and
 * keeps a snapshot of the world. On every render, RenderCached compares owners, provinces, colours
 * and selection against that snapshot and marks the 32-pixel tiles around changed cells.
 * UpdateOwnership then PaintTile run on those tiles. The pixels are uploaded to _worldColors and
 * passed to the Mapgen4 renderer, which returns the final texture and fills the per-pixel hit
 * array. The snapshot is refreshed at the end of each render, so the next call diffs against this
 * one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Map presentation built from the world's cell grid and drawn through the
    /// Mapgen4 renderer, with country tints, border strokes and political overlays.
    /// </summary>
    internal sealed partial class MapVisualRenderer : IDisposable
    {
        /// <summary>
        /// Fixed output size; with 32-pixel tiles this gives a 32 by 18 grid of 576 tiles (1024/32,
        /// 576/32).
        /// </summary>
        internal const int Width = 1024;
        internal const int Height = 576;
        private const int TileSize = 32;
        private const int TilesX = Width / TileSize;
        private const int TilesY = Height / TileSize;
        /// <summary>
        /// Created by Render or PrepareWorld on first use and dropped by Release; every static
        /// member reads its state from here.
        /// </summary>
        private static MapVisualRenderer Cache;

        /// <summary>
        /// These ambient values come from the atlas only while the cached instance is in atlas
        /// mode; otherwise they fall back to null, 0 or the output aspect 1024/576, about 1.78.
        /// </summary>
        internal static Texture2D AmbientLandMask => IsCultivationAtlas ? Cache._atlas.AmbientLandMask : null;
        internal static Texture2D AmbientTerrain => IsCultivationAtlas ? Cache._atlas.AmbientTerrain : null;
        internal static int AmbientSeed => IsCultivationAtlas ? Cache._atlas.AmbientSeed : 0;
        internal static float AmbientWorldAspect => IsCultivationAtlas ? Cache._atlas.AmbientWorldAspect : Width / (float)Height;
        /// <summary>
        /// Cultivation worlds wider than 256 cells shrink symbols in proportion, so width 512 gives
        /// 0.5 and any width up to 256 gives 1; Max(1, width) keeps a zero width from dividing by
        /// zero.
        /// </summary>
        internal static float SymbolScale
        {
            get
            {
                // Prefers the prepared presentation world and falls back to the geography
                // snapshot; with no cache the scale is 1.
                WorldData world = Cache != null ? Cache._presentationWorld ?? Cache._geography : null;
                return world != null && world.isCultivation ? Mathf.Min(1f, 256f / Mathf.Max(1, world.width)) : 1f;
            }
        }

        /// <summary>
        /// One flag per tile, cleared and refilled on every non-atlas render.
        /// </summary>
        private readonly bool[] _dirty = new bool[TilesX * TilesY];
        private readonly Mapgen4GpuRenderer _renderer = new Mapgen4GpuRenderer();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        /// <summary>
        /// Last colour string seen per country id; diffing against it finds added, changed and
        /// removed countries.
        /// </summary>
        private readonly Dictionary<int, string> _colorNames = new Dictionary<int, string>();
        /// <summary>
        /// Ids whose colour string changed or vanished since the previous render; only their tiles
        /// are repainted on a partial update.
        /// </summary>
        private readonly HashSet<int> _changedColors = new HashSet<int>();
        private Texture2D _worldColors;
        /// <summary>
        /// Row-flipped copy of _pixels that is uploaded to _worldColors.
        /// </summary>
        private Color32[] _worldColorPixels;
        /// <summary>
        /// The per-pixel arrays below hold Width*Height entries each and are reallocated only by
        /// BuildGeography.
        /// </summary>
        private Sample[] _samples;
        private bool[] _land;
        private int[] _owner;
        private int[] _province;
        /// <summary>
        /// Grid cell index chosen for each pixel, or -1 for sea.
        /// </summary>
        private int[] _hits;
        private Color32[] _pixels;
        /// <summary>
        /// Filled by the Mapgen4 renderer and handed back to callers as hitCells.
        /// </summary>
        private int[] _projectedHits;
        /// <summary>
        /// Snapshot of the last rendered world, used to detect geography changes and as the
        /// baseline for owner and province diffs.
        /// </summary>
        private WorldData _geography;
        private Texture2D _texture;
        /// <summary>
        /// -1 never equals a real layer, so the first render is a full rebuild.
        /// </summary>
        private int _layer = -1;
        private int _selected;
        /// <summary>
        /// Scratch buffer for uploading one 32x32 tile of an overlay texture.
        /// </summary>
        private readonly Color32[] _overlayTilePixels = new Color32[TileSize * TileSize];
        /// <summary>
        /// Overlay textures are twice the base resolution, giving 64 by 36 tiles.
        /// </summary>
        private const int OverlayWidth = 2048;
        private const int OverlayHeight = 1152;
        private const int OverlayTile = TileSize;
        private const int OverlayTilesX = OverlayWidth / OverlayTile;
        private const int OverlayTilesY = OverlayHeight / OverlayTile;
        private readonly bool[] _overlayDirty = new bool[OverlayTilesX * OverlayTilesY];
        private readonly Dictionary<int, Color> _overlayColors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Color> _overlayTerritoryColors = new Dictionary<int, Color>();
        private readonly Dictionary<int, string> _overlayColorNames = new Dictionary<int, string>();
        private WorldData _presentationWorld;
        private WorldData _presentationGeography;
        private int _presentationLayer = -1;
        private int[] _presentationCells;
        private int[] _presentationProvinces;
        private int[] _overlayOwners;
        private int[] _overlayProvinceOwners;
        private Color32[] _overlayPixels;
        private Color32[] _overlayOwnerPixels;
        private Texture2D _politicalOverlay;
        private Texture2D _territoryOwnership;
        private int _presentationSelected;
        private int _overlayRevision;
        /// <summary>
        /// Incremented by every preparation; a progressive preparation stops once it no longer
        /// holds the latest value.
        /// </summary>
        private int _presentationPreparationVersion;
        private CultivationAtlasRenderer _atlas;
        private bool _useAtlas;

        // Sea palette blended from deep to shallow water near the coast.
        private static readonly Color DeepSea = new Color32(65, 105, 131, 255);
        private static readonly Color ShallowSea = new Color32(103, 156, 170, 255);

        /// <summary>
        /// Four neighbouring grid cells (a top-left, b top-right, c bottom-left, d bottom-right)
        /// with bilinear weights that sum to 1, plus the pixel's precomputed terrain or sea colour.
        /// </summary>
        private struct Sample
        {
            public int a, b, c, d;
            public float wa, wb, wc, wd;
            public Color color;
        }

        /// <summary>
        /// Entry point for the CPU-painted map; the returned hitCells maps each output pixel to a
        /// grid cell or -1.
        /// </summary>
        internal static Texture2D Render(
            WorldData world,
            int layer,
            int selected,
            Texture2D texture,
            out int[] hitCells)
        {
            if (Cache == null) Cache = new MapVisualRenderer();
            return Cache.RenderCached(world, layer, selected, texture, out hitCells);
        }

        /// <summary>
        /// Atlas mode uses map coordinates unchanged; otherwise the Mapgen4 projection is used, and
        /// with no cache the point is returned as is.
        /// </summary>
        internal static Vector2 Project(Vector2 normalizedMapPoint) =>
            IsCultivationAtlas ? normalizedMapPoint :
            Cache != null ? Cache._renderer.Project(normalizedMapPoint) : normalizedMapPoint;

        /// <summary>
        /// Disposes the shared instance so the next Render or PrepareWorld starts from scratch.
        /// </summary>
        internal static void Release()
        {
            if (Cache == null) return;
            Cache.Dispose();
            Cache = null;
        }

        /// <summary>Reuse the cached geography when only owner or selection
        /// state changed. Geography rebuilds occur only when the generated map
        /// itself changes.</summary>
        private Texture2D RenderCached(
            WorldData world,
            int layer,
            int selected,
            Texture2D texture,
            out int[] hitCells)
        {
            // Atlas branch: a new hit array is built every call by looking up the cell at each
            // pixel centre. Pixel (0,0) samples (0.5/1024, 0.5/576). None of the tile or snapshot
            // state is touched here.
            _useAtlas = world.isCultivation;
            if (_useAtlas)
            {
                if (_atlas == null) _atlas = new CultivationAtlasRenderer();
                _atlas.Prepare(world, layer, selected);
                _presentationWorld = world;
                hitCells = new int[Width * Height];
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                        hitCells[y * Width + x] = CultivationAtlasRenderer.CellAt(
                            new Vector2((x + .5f) / Width, (y + .5f) / Height), world);
                return _atlas.Readback(texture, Width, Height);
            }
            // Clearing these makes HasWorldPresentation false and forces the next
            // PrepareWorldCached to rebuild its presentation geography.
            _presentationWorld = null;
            _presentationGeography = null;
            bool geographyChanged = !SameGeography(world);
            if (geographyChanged) BuildGeography(world);
            // A full repaint is also needed when the caller passes a texture other than the one
            // last returned, or switches layer.
            bool fullRebuild = geographyChanged ||
                texture == null || texture != _texture || _layer != layer;
            // A missing or wrongly sized texture is destroyed and replaced.
            if (texture == null || texture.width != Width || texture.height != Height)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
                texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                fullRebuild = true;
            }
            _changedColors.Clear();
            _colors.Clear();
            // Unparseable colour strings fall back to grey; a country is marked changed when it is
            // new or its string differs from last time.
            if (world.countries != null)
                foreach (CountryData country in world.countries)
                    if (country != null)
                    {
                        _colors[country.id] = ColorUtility.TryParseHtmlString(country.color, out Color c)
                            ? c : Color.gray;
                        if (!_colorNames.TryGetValue(country.id, out string oldColor) || oldColor != country.color)
                            _changedColors.Add(country.id);
                    }
            // Ids present last time but absent now are also marked, so their old tint gets
            // repainted.
            foreach (KeyValuePair<int, string> old in _colorNames)
                if (!_colors.ContainsKey(old.Key)) _changedColors.Add(old.Key);
            _colorNames.Clear();
            if (world.countries != null)
                foreach (CountryData country in world.countries)
                    if (country != null) _colorNames[country.id] = country.color;
            Array.Clear(_dirty, 0, _dirty.Length);
            if (fullRebuild)
                for (int i = 0; i < _dirty.Length; i++) _dirty[i] = true;
            else
                // Repaint only tiles around cells whose owner, province or
                // colour changed, plus the old and new selection.
                for (int i = 0; i < world.cells.Length; i++)
                {
                    int cell = world.cells[i];
                    if (cell != _geography.cells[i] || ProvinceAt(world, i) != ProvinceAt(_geography, i) ||
                        (layer != 1 && _changedColors.Contains(cell)) ||
                        (layer == 0 && selected != _selected && (cell == selected || cell == _selected)))
                        MarkCell(world, i);
                }
            // Ownership is updated for all dirty tiles before any painting, because PaintTile
            // compares each pixel with its left and upper neighbours, which may lie in another
            // dirty tile.
            if (Array.Exists(_dirty, value => value))
            {
                for (int i = 0; i < _dirty.Length; i++)
                    if (_dirty[i]) UpdateOwnership(world, i);
                for (int i = 0; i < _dirty.Length; i++)
                    if (_dirty[i]) PaintTile(layer, selected, i);
                // Created once as a linear (non-sRGB) texture and reused.
                if (_worldColors == null)
                    _worldColors = new Texture2D(Width, Height, TextureFormat.RGBA32, false, true)
                    {
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };
                // _pixels is stored bottom-up, so this second flip puts image row y at texture row
                // y.
                for (int y = 0; y < Height; y++)
                    Array.Copy(_pixels, (Height - 1 - y) * Width, _worldColorPixels, y * Width, Width);
                _worldColors.SetPixels32(_worldColorPixels);
                _worldColors.Apply(false, false);
                texture = _renderer.Render(_worldColors, texture, false, false, 0);
                // The hit array is refreshed only when something was repainted; otherwise the
                // previous contents are returned.
                _renderer.UpdateHits(world, _projectedHits);
            }
            // Updating the snapshot after painting makes the next call diff against this render;
            // Copy reuses the existing province array when the lengths match.
            Array.Copy(world.cells, _geography.cells, world.cells.Length);
            _geography.provinceIds = Copy(world.provinceIds, _geography.provinceIds);
            _layer = layer;
            _selected = selected;
            _texture = texture;
            // The internal buffer is returned directly, so a later render overwrites what the
            // caller holds.
            hitCells = _projectedHits;
            return texture;
        }

        /// <summary>
        /// Returns -1 when the world has no province array or the cell lies beyond it.
        /// </summary>
        private static int ProvinceAt(WorldData world, int cell)
            => world.provinceIds == null || cell >= world.provinceIds.Length ? -1 : world.provinceIds[cell];

        /// <summary>
        /// Marks every tile that a change at this cell can reach. The cell's column span is widened
        /// by 2 cells before and 3 after, plus 1 pixel, to cover the bilinear footprint and the
        /// left/up border checks. For width 256 and x=100, pixels 391..413 give tile 12 only.
        /// </summary>
        private void MarkCell(WorldData world, int cell)
        {
            int x = cell % world.width, y = cell / world.width;
            int x0 = Mathf.Clamp(Mathf.FloorToInt((x - 2f) * Width / world.width - 1f) / TileSize, 0, TilesX - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((x + 3f) * Width / world.width + 1f) / TileSize, 0, TilesX - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((y - 2f) * Height / world.height - 1f) / TileSize, 0, TilesY - 1);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((y + 3f) * Height / world.height + 1f) / TileSize, 0, TilesY - 1);
            for (int tileY = y0; tileY <= y1; tileY++)
                for (int tileX = x0; tileX <= x1; tileX++)
                    _dirty[tileY * TilesX + tileX] = true;
        }

        /// <summary>
        /// Recomputes hit cell, owner and province for each pixel of a tile from the cached
        /// samples; sea pixels get -1 in all three.
        /// </summary>
        private void UpdateOwnership(WorldData world, int tile)
        {
            int tx = tile % TilesX * TileSize, ty = tile / TilesX * TileSize;
            for (int y = ty; y < ty + TileSize; y++)
                for (int x = tx; x < tx + TileSize; x++)
                {
                    int i = y * Width + x;
                    Sample s = _samples[i];
                    int hit = _land[i] ? BestLand(
                        world, s.a, s.b, s.c, s.d, s.wa, s.wb, s.wc, s.wd) : -1;
                    // Owner is the grid's cell value at the chosen cell.
                    _hits[i] = hit; _owner[i] = hit < 0 ? -1 : world.cells[hit];
                    _province[i] = hit < 0 ? -1 : ProvinceAt(world, hit);
                }
        }

        /// <summary>
        /// Writes the final colour of each pixel in a tile. Layer 0 tints land by owner, layer 2
        /// gives a faint owner wash, and layer 1 keeps plain terrain with no borders.
        /// </summary>
        private void PaintTile(int layer, int selected, int tile)
        {
            int tx = tile % TilesX * TileSize, ty = tile / TilesX * TileSize;
            for (int y = ty; y < ty + TileSize; y++)
                for (int x = tx; x < tx + TileSize; x++)
                {
                    int i = y * Width + x;
                    Color c = _samples[i].color;
                    if (_land[i])
                    {
                        if (layer == 0 && _colors.TryGetValue(_owner[i], out Color owner))
                        {
                            // The owner colour is first moved 20% toward a parchment tone, then
                            // blended 38% over the terrain; the selected country is lifted a
                            // further 12% toward white.
                            c = Color.Lerp(c, Color.Lerp(owner, new Color32(235, 227, 202, 255), 0.2f), 0.38f);
                            if (_owner[i] == selected) c = Color.Lerp(c, Color.white, 0.12f);
                        }
                        // Field stays recessive: a light, single-hue wash.
                        else if (layer == 2 && _colors.TryGetValue(_owner[i], out Color field)) c = Color.Lerp(c, field, .21f);
                    }
                    // Rounding to 8-bit channels here means the border blends start from the
                    // stored value.
                    c.a = 1f; c = (Color32)c;
                    // Darken country borders strongly and province borders lightly.
                    if (x > 0 && y > 0 && x < Width - 1 && y < Height - 1)
                    {
                        // Borders are drawn only between two land pixels that differ from the left
                        // or upper neighbour; the image's outermost rows and columns never get
                        // borders.
                        bool political = _land[i] && ((_land[i - 1] && _owner[i] != _owner[i - 1])
                            || (_land[i - Width] && _owner[i] != _owner[i - Width]));
                        bool provincial = layer != 1 && _land[i] && ((_land[i - 1] && _province[i] != _province[i - 1])
                            || (_land[i - Width] && _province[i] != _province[i - Width]));
                        // Country edges need a layer other than 1; province edges are heavier on
                        // layer 2 (42%) than on layer 0 (16%).
                        if (political && layer != 1) c = Color.Lerp(c, new Color32(57, 59, 53, 255), .66f);
                        else if (provincial) c = Color.Lerp(c, new Color32(65, 70, 62, 255), layer == 2 ? .42f : .16f);
                    }
                    // CPU readback is top-down; Texture2D coordinates are bottom-up.
                    _pixels[(Height - 1 - y) * Width + x] = c;
                }
        }

        /// <summary>
        /// Compares only the land/sea sign of each cell, not its owner, so conquests do not trigger
        /// a rebuild, then compares every terrain array.
        /// </summary>
        private bool SameGeography(WorldData world)
        {
            if (_geography == null || world.seed != _geography.seed ||
                world.width != _geography.width || world.height != _geography.height ||
                world.cells.Length != _geography.cells.Length)
                return false;
            for (int i = 0; i < world.cells.Length; i++)
                if (world.cells[i] < 0 != _geography.cells[i] < 0) return false;
            return Equal(world.elevation, _geography.elevation) &&
                Equal(world.biomes, _geography.biomes) &&
                Equal(world.moisture, _geography.moisture) &&
                Equal(world.rivers, _geography.rivers) &&
                Equal(world.riverDownstream, _geography.riverDownstream);
        }

        /// <summary>
        /// Two null arrays count as equal; exactly one null counts as different.
        /// </summary>
        private static bool Equal<T>(T[] a, T[] b) where T : IEquatable<T>
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!a[i].Equals(b[i])) return false;
            return true;
        }

        /// <summary>
        /// Reuses target when its length matches; a null source returns null and drops target.
        /// </summary>
        private static T[] Copy<T>(T[] source, T[] target = null)
        {
            if (source == null) return null;
            if (target == null || target.Length != source.Length) target = new T[source.Length];
            Array.Copy(source, target, source.Length);
            return target;
        }

        /// <summary>Sample every output pixel bilinearly from the world grid,
        /// classify it as land or sea and cache its base colour.</summary>
        private void BuildGeography(WorldData world)
        {
            // All per-pixel buffers are reallocated here, so their length always matches the
            // output size.
            int count = Width * Height;
            _samples = new Sample[count]; _land = new bool[count]; _owner = new int[count]; _province = new int[count]; _hits = new int[count]; _pixels = new Color32[count];
            _worldColorPixels = new Color32[count];
            _projectedHits = new int[count]; var land = _land;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    // Maps the pixel centre into grid space. For a 256-wide world, x=0 gives
                    // 0.125-0.5 = -0.375, so cx=-1 and tx=0.625; Cell then clamps -1 to column 0.
                    float srcx = ((x + .5f) * world.width / Width) - .5f, srcy = ((y + .5f) * world.height / Height) - .5f;
                    int cx = Mathf.FloorToInt(srcx), cy = Mathf.FloorToInt(srcy);
                    float tx = srcx - cx, ty = srcy - cy;
                    int a = Cell(world, cx, cy), b = Cell(world, cx + 1, cy), c = Cell(world, cx, cy + 1), d = Cell(world, cx + 1, cy + 1);
                    float wa = (1 - tx) * (1 - ty), wb = tx * (1 - ty), wc = (1 - tx) * ty, wd = tx * ty;
                    // Fraction of the bilinear weight that falls on land cells; at 0.5 or more the
                    // pixel is land, which puts the coastline on the half-weight contour.
                    float landWeight = (world.cells[a] >= 0 ? wa : 0f) + (world.cells[b] >= 0 ? wb : 0f) + (world.cells[c] >= 0 ? wc : 0f) + (world.cells[d] >= 0 ? wd : 0f);
                    bool isLand = landWeight >= .5f;
                    int i = y * Width + x; land[i] = isLand;
                    Color col = isLand
                        ? TerrainColor(world, a, b, c, d, wa, wb, wc, wd)
                        : Color.Lerp(DeepSea, ShallowSea, Mathf.SmoothStep(0, 1, Mathf.Clamp01(landWeight * 1.9f)) * .78f);
                    col.a = 1;
                    _samples[i] = new Sample { a = a, b = b, c = c, d = d, wa = wa, wb = wb, wc = wc, wd = wd, color = col };
                }
            // The Mapgen4 renderer builds its own geometry from the same world before the snapshot
            // is taken.
            _renderer.Build(world);
            _geography = new WorldData
            {
                seed = world.seed, width = world.width, height = world.height,
                cells = Copy(world.cells),
                elevation = Copy(world.elevation), biomes = Copy(world.biomes),
                moisture = Copy(world.moisture), rivers = Copy(world.rivers),
                riverDownstream = Copy(world.riverDownstream),
                provinceIds = Copy(world.provinceIds)
            };
        }

        /// <summary>
        /// Clamps coordinates to the grid edge and returns the row-major cell index.
        /// </summary>
        private static int Cell(WorldData world, int x, int y) =>
            Mathf.Clamp(y, 0, world.height - 1) * world.width + Mathf.Clamp(x, 0, world.width - 1);

        /// <summary>
        /// Picks a land cell for a pixel. Each corner scores the total weight of corners sharing
        /// its owner value (sea scores -1), and ties keep the earlier corner. Among corners with
        /// the winning value, the heaviest single corner is returned. Example: a=3 (.4), b=5 (.3),
        /// c=5 (.2), d sea: scores .4, .5, .5, -1 pick owner 5, and b wins over c.
        /// </summary>
        private static int BestLand(WorldData world, int a, int b, int c, int d,
            float wa, float wb, float wc, float wd)
        {
            int[] values = world.cells;
            float wa2 = values[a] < 0 ? -1 : wa + (values[b] == values[a] ? wb : 0) + (values[c] == values[a] ? wc : 0) + (values[d] == values[a] ? wd : 0);
            float wb2 = values[b] < 0 ? -1 : wb + (values[a] == values[b] ? wa : 0) + (values[c] == values[b] ? wc : 0) + (values[d] == values[b] ? wd : 0);
            float wc2 = values[c] < 0 ? -1 : wc + (values[a] == values[c] ? wa : 0) + (values[b] == values[c] ? wb : 0) + (values[d] == values[c] ? wd : 0);
            float wd2 = values[d] < 0 ? -1 : wd + (values[a] == values[d] ? wa : 0) + (values[b] == values[d] ? wb : 0) + (values[c] == values[d] ? wc : 0);
            int best = a;
            float bestScore = wa2;
            if (wb2 > bestScore) { best = b; bestScore = wb2; }
            if (wc2 > bestScore) { best = c; bestScore = wc2; }
            if (wd2 > bestScore) best = d;
            float support = values[a] == values[best] ? wa : -1;
            if (values[a] == values[best]) best = a;
            if (values[b] == values[best] && wb > support) { best = b; support = wb; }
            if (values[c] == values[best] && wc > support) { best = c; support = wc; }
            if (values[d] == values[best] && wd > support) best = d;
            return best;
        }

        /// <summary>
        /// Checking d alone is enough, because after clamping it has the largest row and column and
        /// so the largest index.
        /// </summary>
        private static float Bilinear(int[] values, int a, int b, int c, int d,
            float wa, float wb, float wc, float wd, float fallback)
        {
            if (values == null || d >= values.Length) return fallback;
            return values[a] * wa + values[b] * wb + values[c] * wc + values[d] * wd;
        }

        /// <summary>
        /// Averages biome colours over land corners only and divides by their total weight, so sea
        /// neighbours do not darken coastal land. A missing biome array or no land corner gives the
        /// default khaki.
        /// </summary>
        private static Color TerrainColor(WorldData world, int a, int b, int c, int d,
            float wa, float wb, float wc, float wd)
        {
            if (world.biomes == null || d >= world.biomes.Length) return new Color32(177, 176, 136, 255);
            float total = 0;
            Color sum = Color.black;
            void Add(int cell, float weight)
            {
                if (world.cells[cell] < 0) return;
                Color color = Biome(world.biomes[cell]);
                sum += color * weight;
                total += weight;
            }
            Add(a, wa); Add(b, wb); Add(c, wc); Add(d, wd);
            return total > 0 ? sum / total : (Color)new Color32(177, 176, 136, 255);
        }

        /// <summary>
        /// Fixed palette per biome id; any other id gets the same khaki as the fallbacks.
        /// </summary>
        private static Color Biome(int biome)
        {
            return biome switch
            {
                1 => new Color32(171, 184, 131, 255),
                2 => new Color32(109, 149, 111, 255),
                3 => new Color32(212, 185, 132, 255),
                4 => new Color32(184, 174, 123, 255),
                5 => new Color32(151, 160, 130, 255),
                6 => new Color32(145, 146, 141, 255),
                7 => new Color32(222, 223, 209, 255),
                8 => new Color32(118, 165, 143, 255),
                _ => new Color32(177, 176, 136, 255)
            };
        }

        /// <summary>
        /// Frees the atlas, the symbol and portrait statics, the overlay textures, the GPU renderer
        /// and _worldColors; the texture returned to callers is not destroyed here.
        /// </summary>
        public void Dispose()
        {
            if (_atlas != null) _atlas.Dispose();
            MapCultivatorPortraitFrame.Release();
            CultivationAtlasSymbols.Release();
            ReleaseWorldPresentation();
            _renderer.Dispose();
            if (_worldColors != null) UnityEngine.Object.DestroyImmediate(_worldColors);
        }
    }
}
