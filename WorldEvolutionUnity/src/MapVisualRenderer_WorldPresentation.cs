/*
 * Builds a viewport-independent presentation that callers then draw through arbitrary view
 * rectangles. Cultivation worlds go to the atlas. Other worlds get a Mapgen4 world presentation
 * plus two 2048x1152 overlays: a political colour layer and a texture encoding each pixel's owner
 * id. PrepareWorld or PrepareWorldProgressively has to finish before RenderViewport, HitViewport
 * and the presentation branch of ProjectInView produce results. A non-atlas Render clears
 * _presentationWorld, so it has to be prepared again afterwards. Overlay updates diff against the
 * previous preparation tile by tile, in the same way as the base map, reusing Cell, BestLand,
 * ProvinceAt, Copy and Equal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal sealed partial class MapVisualRenderer : IDisposable
    {
        /// <summary>
        /// True only while the shared instance is in atlas mode.
        /// </summary>
        internal static bool IsCultivationAtlas => Cache != null && Cache._useAtlas;
        /// <summary>
        /// Set only when a preparation has finished; a progressive run clears it at its start.
        /// </summary>
        internal static bool HasWorldPresentation => Cache != null && Cache._presentationWorld != null;
        /// <summary>
        /// Tries the atlas sect colour first for cultivation worlds. Otherwise it parses the
        /// country colour, falling back to a muted green for cultivation or grey otherwise, forces
        /// full alpha, and passes cultivation colours through the sect styling.
        /// </summary>
        internal static Color CountryDisplayColor(WorldData world, CountryData country)
        {
            bool isCultivation = world != null && world.isCultivation;
            if (isCultivation && country != null && Cache != null && Cache._useAtlas && Cache._atlas != null && Cache._atlas.TrySectDisplayColor(world, country.id, out Color sectColor)) return sectColor;
            if (country == null || !ColorUtility.TryParseHtmlString(country.color, out Color color))
                color = isCultivation ? new Color(.55f, .64f, .55f) : Color.gray;
            color.a = 1; return isCultivation ? CultivationAtlasStyle.SectColor(color) : color;
        }

        /// <summary>Prepare the world presentation: the atlas for cultivation
        /// worlds, otherwise the political and territory-owner overlay textures.</summary>
        internal static void PrepareWorld(WorldData world, int layer, int selected)
        {
            if (Cache == null) Cache = new MapVisualRenderer();
            // Bumping the version stops any progressive preparation that is still running.
            Cache._presentationPreparationVersion++;
            Cache._useAtlas = world.isCultivation;
            if (Cache._useAtlas)
            {
                if (Cache._atlas == null) Cache._atlas = new CultivationAtlasRenderer();
                Cache._atlas.Prepare(world, layer, selected);
                Cache._presentationWorld = world;
            }
            else Cache.PrepareWorldCached(world, layer, selected);
        }

        /// <summary>Coroutine variant of <see cref="PrepareWorld"/> that prepares the
        /// presentation over several frames and yields false between stages, so the
        /// synchronous bake never freezes the first displayed frame.</summary>
        internal static System.Collections.Generic.IEnumerable<bool> PrepareWorldProgressively(WorldData world, int layer, int selected)
        {
            if (Cache == null) Cache = new MapVisualRenderer();
            // cache and owner refer to the same instance; holding it locally lets each step detect
            // that Release or a new instance replaced Cache.
            MapVisualRenderer cache = Cache, owner = cache;
            // Records this run's version, so a later PrepareWorld or progressive call makes this
            // run stop.
            int version = ++owner._presentationPreparationVersion;
            cache._presentationWorld = null;
            cache._useAtlas = world.isCultivation;
            if (cache._useAtlas)
            {
                if (cache._atlas == null) cache._atlas = new CultivationAtlasRenderer();
                foreach (bool done in cache._atlas.PrepareProgressively(world, layer, selected))
                {
                    // Checked before publishing, so a superseded run never sets
                    // _presentationWorld.
                    if (!ReferenceEquals(Cache, cache) || version != cache._presentationPreparationVersion) break;
                    if (done) cache._presentationWorld = world;
                    yield return done;
                }
            }
            else
            {
                // The non-atlas path yields once so the caller gets a frame first, then does all
                // of the work in a single step.
                yield return false; // geography/ownership stage
                if (!ReferenceEquals(Cache, cache)) yield break;
                if (version != cache._presentationPreparationVersion) yield break;
                cache.PrepareWorldCached(world, layer, selected);
                yield return true;
            }
        }

        /// <summary>
        /// Returns null until a presentation exists. Layer 1 passes no political overlay and
        /// revision 0, and the ownership texture is passed only on layer 0.
        /// </summary>
        internal static RenderTexture RenderViewport(Rect view, int width, int height)
        {
            if (!HasWorldPresentation) return null;
            if (Cache._useAtlas) return Cache._atlas.Render(view, width, height);
            return Cache._renderer.RenderWorldView(view, width, height,
                Cache._presentationLayer == 1 ? null : Cache._politicalOverlay,
                Cache._presentationLayer == 1 ? 0 : Cache._overlayRevision,
                Cache._presentationLayer == 0 ? Cache._territoryOwnership : null,
                Cache._presentationSelected);
        }

        /// <summary>
        /// Atlas mode remaps the point linearly into the view: with view x 0.25 and width 0.5,
        /// point x 0.5 becomes 0.5. Without a presentation, the base-map projection is remapped the
        /// same way.
        /// </summary>
        internal static Vector2 ProjectInView(Vector2 normalized, Rect view)
        {
            if (IsCultivationAtlas) return new Vector2((normalized.x - view.x) / view.width, (normalized.y - view.y) / view.height);
            if (HasWorldPresentation) return Cache._renderer.ProjectWorld(normalized, view);
            Vector2 projected = Project(normalized);
            return new Vector2((projected.x - view.x) / view.width, (projected.y - view.y) / view.height);
        }

        internal static int HitViewport(Vector2 viewportUv, WorldData world)
        {
            // -1 when nothing has been prepared.
            return HasWorldPresentation ? (Cache._useAtlas ? Cache._atlas.Hit(viewportUv, world) : Cache._renderer.HitWorldView(viewportUv, world)) : -1;
        }

        /// <summary>
        /// Besides the land/sea sign of each cell, this checks only elevation and rivers; biome or
        /// moisture changes alone do not rebuild the presentation.
        /// </summary>
        private bool SamePresentationGeography(WorldData world)
        {
            if (_presentationGeography == null || world.width != _presentationGeography.width ||
                world.height != _presentationGeography.height || world.seed != _presentationGeography.seed ||
                world.cells.Length != _presentationGeography.cells.Length)
                return false;
            for (int i = 0; i < world.cells.Length; i++)
                if (world.cells[i] < 0 != _presentationGeography.cells[i] < 0) return false;
            return Equal(world.elevation, _presentationGeography.elevation) &&
                Equal(world.rivers, _presentationGeography.rivers) &&
                Equal(world.riverDownstream, _presentationGeography.riverDownstream);
        }

        private void PrepareWorldCached(WorldData world, int layer, int selected)
        {
            bool geographyChanged = !SamePresentationGeography(world);
            if (geographyChanged)
            {
                _renderer.BuildWorldPresentation(world);
                _presentationGeography = new WorldData
                {
                    seed = world.seed, width = world.width, height = world.height,
                    cells = Copy(world.cells), elevation = Copy(world.elevation),
                    rivers = Copy(world.rivers), riverDownstream = Copy(world.riverDownstream)
                };
            }
            // Always called, because it refreshes the colour dictionaries that PaintOverlay reads,
            // even when nothing else changed.
            bool colorsChanged = UpdateOverlayColors(world);
            // Rebuild the full political-information texture only when land/ocean
            // geography or political colours/names change. Selection and map mode
            // changes only repaint touched tiles and later switch texture pointers.
            bool fullRebuild = geographyChanged || _politicalOverlay == null || _presentationLayer != layer || colorsChanged;
            // Allocated once at fixed sizes. The ownership texture is point-filtered because
            // bilinear filtering would blend the encoded id bytes of neighbouring owners.
            if (_overlayPixels == null)
            {
                _overlayPixels = new Color32[OverlayWidth * OverlayHeight];
                _overlayOwnerPixels = new Color32[OverlayWidth * OverlayHeight];
                _overlayOwners = new int[_overlayPixels.Length];
                _overlayProvinceOwners = new int[_overlayPixels.Length];
                _politicalOverlay = new Texture2D(OverlayWidth, OverlayHeight, TextureFormat.RGBA32, false, true)
                {
                    name = "Political information overlay (no terrain colors)",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                _territoryOwnership = new Texture2D(OverlayWidth, OverlayHeight, TextureFormat.RGBA32, false, true)
                {
                    name = "Territory ownership",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
            }
            Array.Clear(_overlayDirty, 0, _overlayDirty.Length);
            if (fullRebuild)
            {
                for (int i = 0; i < _overlayDirty.Length; i++) _overlayDirty[i] = true;
            }
            else
                for (int i = 0; i < world.cells.Length; i++)
                {
                    int cell = world.cells[i];
                    if (_presentationCells[i] != cell || _presentationProvinces[i] != ProvinceAt(world, i) ||
                        (layer == 0 && selected != _presentationSelected && (cell == selected || cell == _presentationSelected)))
                        MarkOverlayCell(world, i);
                }
            if (Array.Exists(_overlayDirty, dirty => dirty))
            {
                // All dirty tiles are sampled before painting, because painting reads left and
                // upper neighbours.
                for (int i = 0; i < _overlayDirty.Length; i++)
                    if (_overlayDirty[i]) SampleOverlayOwnership(world, i);
                for (int i = 0; i < _overlayDirty.Length; i++)
                    if (_overlayDirty[i]) PaintOverlay(i, layer, selected);
                if (fullRebuild)
                {
                    _politicalOverlay.SetPixels32(_overlayPixels);
                    _territoryOwnership.SetPixels32(_overlayOwnerPixels);
                }
                else
                {
                    // Each dirty tile is copied row by row into the 32x32 scratch buffer and
                    // uploaded as a region; overlay rows go to the same texture rows without
                    // flipping.
                    for (int i = 0; i < _overlayDirty.Length; i++)
                    {
                        if (!_overlayDirty[i]) continue;
                        int tx = i % OverlayTilesX * OverlayTile, ty = i / OverlayTilesX * OverlayTile;
                        for (int y = 0; y < OverlayTile; y++)
                            Array.Copy(_overlayPixels, (ty + y) * OverlayWidth + tx, _overlayTilePixels, y * OverlayTile, OverlayTile);
                        _politicalOverlay.SetPixels32(tx, ty, OverlayTile, OverlayTile, _overlayTilePixels);
                        for (int y = 0; y < OverlayTile; y++)
                            Array.Copy(_overlayOwnerPixels, (ty + y) * OverlayWidth + tx, _overlayTilePixels, y * OverlayTile, OverlayTile);
                        _territoryOwnership.SetPixels32(tx, ty, OverlayTile, OverlayTile, _overlayTilePixels);
                    }
                }
                _politicalOverlay.Apply(false, false);
                _territoryOwnership.Apply(false, false);
                // Bumped on every upload and passed to RenderWorldView along with the overlay.
                _overlayRevision++;
            }
            // Save a cheap validity copy for the next presentation switch.
            _presentationCells = Copy(world.cells, _presentationCells);
            if (_presentationProvinces == null || _presentationProvinces.Length != world.cells.Length)
                _presentationProvinces = new int[world.cells.Length];
            for (int i = 0; i < _presentationProvinces.Length; i++)
                _presentationProvinces[i] = ProvinceAt(world, i);
            _presentationLayer = layer;
            _presentationSelected = selected;
            _presentationWorld = world;
        }

        /// <summary>
        /// Rebuilds the colour tables and reports a change when the country count differs or any id
        /// is new or has a different colour string. A removed country is caught by the count unless
        /// another is added, and then the added one is. With duplicate ids, the last entry wins.
        /// </summary>
        private bool UpdateOverlayColors(WorldData world)
        {
            var names = new Dictionary<int, string>();
            _overlayColors.Clear();
            _overlayTerritoryColors.Clear();
            if (world.countries != null)
                foreach (CountryData country in world.countries)
                    if (country != null)
                    {
                        names[country.id] = country.color;
                        _overlayColors[country.id] = ColorUtility.TryParseHtmlString(country.color, out Color color)
                            ? color : Color.gray;
                        _overlayTerritoryColors[country.id] = TerritoryFillColor(_overlayColors[country.id]);
                    }
            bool changed = names.Count != _overlayColorNames.Count;
            foreach (KeyValuePair<int, string> kv in names)
                if (!_overlayColorNames.TryGetValue(kv.Key, out string oldValue) || oldValue != kv.Value)
                    changed = true;
            _overlayColorNames.Clear();
            foreach (KeyValuePair<int, string> kv in names) _overlayColorNames[kv.Key] = kv.Value;
            return changed;
        }

        /// <summary>
        /// Same tile marking as MarkCell, without the extra pixel. For a 256-wide world at 8 pixels
        /// per cell, x=100 spans pixels 784..824, which is tiles 24 to 25.
        /// </summary>
        private void MarkOverlayCell(WorldData world, int cell)
        {
            int x = cell % world.width, y = cell / world.width;
            int x0 = Mathf.Clamp(Mathf.FloorToInt((x - 2f) * OverlayWidth / world.width) / OverlayTile, 0, OverlayTilesX - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((x + 3f) * OverlayWidth / world.width) / OverlayTile, 0, OverlayTilesX - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((y - 2f) * OverlayHeight / world.height) / OverlayTile, 0, OverlayTilesY - 1);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((y + 3f) * OverlayHeight / world.height) / OverlayTile, 0, OverlayTilesY - 1);
            for (int ty = y0; ty <= y1; ty++)
                for (int tx = x0; tx <= x1; tx++)
                    _overlayDirty[ty * OverlayTilesX + tx] = true;
        }

        /// <summary>
        /// Resamples ownership at overlay resolution on every call, since no per-pixel samples are
        /// cached for the overlay. water is the summed weight of corners with a non-negative cell
        /// value, the same land test BuildGeography uses.
        /// </summary>
        private void SampleOverlayOwnership(WorldData world, int tile)
        {
            int tx = tile % OverlayTilesX * OverlayTile, ty = tile / OverlayTilesX * OverlayTile;
            for (int y = ty; y < ty + OverlayTile; y++)
                for (int x = tx; x < tx + OverlayTile; x++)
                {
                    float srcx = (x + .5f) * world.width / OverlayWidth - .5f;
                    float srcy = (y + .5f) * world.height / OverlayHeight - .5f;
                    int cx = Mathf.FloorToInt(srcx), cy = Mathf.FloorToInt(srcy);
                    float tx2 = srcx - cx, ty2 = srcy - cy;
                    int a = Cell(world, cx, cy), b = Cell(world, cx + 1, cy), c = Cell(world, cx, cy + 1), d = Cell(world, cx + 1, cy + 1);
                    float wa = (1 - tx2) * (1 - ty2), wb = tx2 * (1 - ty2), wc = (1 - tx2) * ty2, wd = tx2 * ty2;
                    float water = (world.cells[a] >= 0 ? wa : 0f) + (world.cells[b] >= 0 ? wb : 0f) + (world.cells[c] >= 0 ? wc : 0f) + (world.cells[d] >= 0 ? wd : 0f);
                    int hit = water >= .5f ? BestLand(world, a, b, c, d, wa, wb, wc, wd) : -1;
                    int i = y * OverlayWidth + x;
                    _overlayOwners[i] = hit < 0 ? -1 : world.cells[hit];
                    _overlayProvinceOwners[i] = hit < 0 ? -1 : ProvinceAt(world, hit);
                    // The encoded id is written immediately, so the ownership texture matches
                    // _overlayOwners.
                    _overlayOwnerPixels[i] = EncodeOwner(_overlayOwners[i]);
                }
        }

        /// <summary>
        /// Packs owner+1 little-endian into RGBA bytes, so -1 becomes all-zero. Owner 5 gives
        /// (6,0,0,0) and owner 300 gives 301, which is (45,1,0,0).
        /// </summary>
        internal static Color32 EncodeOwner(int owner)
        {
            uint encoded = unchecked((uint)(owner + 1));
            return new Color32((byte)encoded, (byte)(encoded >> 8), (byte)(encoded >> 16), (byte)(encoded >> 24));
        }

        /// <summary>
        /// For pure red: HSL saturation 1 is capped at 0.36, lightness 0.5 becomes 0.61, HSV value
        /// is about 0.75 and saturation 0.37, giving about (0.75, 0.47, 0.47). Greys stay grey
        /// because their saturation is 0.
        /// </summary>
        private static Color TerritoryFillColor(Color source)
        {
            // Display-only: the exact country colour remains in _overlayColors and is
            // still used for readback/identification. Saturation is muted and lightness
            // pulled into a narrow band, then the HSL result is converted to HSV.
            Color.RGBToHSV(source, out float hue, out _, out _);
            float max = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
            float min = Mathf.Min(source.r, Mathf.Min(source.g, source.b));
            float lightness = (max + min) * .5f;
            float denom = 1f - Mathf.Abs(2f * lightness - 1f);
            float saturation = denom > .0001f ? (max - min) / denom : 0f;
            saturation = Mathf.Min(saturation * .52f, .36f);
            lightness = Mathf.Clamp(Mathf.Lerp(lightness, .67f, .65f), .59f, .72f);
            float value = lightness + saturation * Mathf.Min(lightness, 1f - lightness);
            return Color.HSVToRGB(hue, value > 0f ? 2f * (1f - lightness / value) : 0f, value);
        }

        /// <summary>
        /// Layer 1 and sea stay fully transparent. Layer 0 fills territory at alpha 0.78, or 0.88
        /// and 10% lighter for the selected owner, but only when selected is above 0. Layer 2 uses
        /// the raw colour at alpha 0.035 and draws country and province edges over it.
        /// </summary>
        private void PaintOverlay(int tile, int layer, int selected)
        {
            int tx = tile % OverlayTilesX * OverlayTile, ty = tile / OverlayTilesX * OverlayTile;
            for (int y = ty; y < ty + OverlayTile; y++)
                for (int x = tx; x < tx + OverlayTile; x++)
                {
                    int i = y * OverlayWidth + x;
                    int owner = _overlayOwners[i];
                    Color c = Color.clear;
                    if (layer != 1 && owner >= 0)
                    {
                        if (_overlayColors.TryGetValue(owner, out c))
                        {
                            if (layer == 0)
                            {
                                // Mostly solid country colours; the separate owner texture
                                // keeps every state registered for outlines and labels.
                                c = _overlayTerritoryColors[owner];
                                if (selected > 0 && owner == selected) c = Color.Lerp(c, Color.white, .10f);
                                c.a = selected > 0 && owner == selected ? .88f : .78f;
                            }
                            else
                            {
                                // Information/stability emphasizes boundaries while
                                // leaving almost the whole terrain readable.
                                c.a = .035f;
                            }
                        }
                        else
                        {
                            // Land without an owner gets a muted neutral fill.
                            if (layer == 0) c = new Color(.72f, .73f, .68f, .78f);
                            else c = Color.clear;
                        }
                        // Edges are computed on every layer but are painted only on layer 2.
                        bool countryEdge = false, provinceEdge = false;
                        if (x > 0 && y > 0)
                        {
                            countryEdge = _overlayOwners[i - 1] >= 0 && _overlayOwners[i - 1] != owner ||
                                _overlayOwners[i - OverlayWidth] >= 0 && _overlayOwners[i - OverlayWidth] != owner;
                            provinceEdge = _overlayOwners[i - 1] >= 0 && _overlayProvinceOwners[i - 1] != _overlayProvinceOwners[i] ||
                                _overlayOwners[i - OverlayWidth] >= 0 && _overlayProvinceOwners[i - OverlayWidth] != _overlayProvinceOwners[i];
                        }
                        if (countryEdge && layer == 2) c = new Color(.20f, .24f, .23f, .66f);
                        else if (provinceEdge && layer == 2) c = new Color(.26f, .29f, .26f, .34f);
                    }
                    _overlayPixels[i] = c;
                }
        }

        /// <summary>
        /// Destroys both overlay textures and clears the presentation state; the CPU pixel buffers
        /// stay allocated.
        /// </summary>
        private void ReleaseWorldPresentation()
        {
            if (_politicalOverlay != null) UnityEngine.Object.DestroyImmediate(_politicalOverlay);
            if (_territoryOwnership != null) UnityEngine.Object.DestroyImmediate(_territoryOwnership);
            _territoryOwnership = null;
            _politicalOverlay = null;
            _presentationWorld = null;
            _presentationGeography = null;
        }
    }
}
