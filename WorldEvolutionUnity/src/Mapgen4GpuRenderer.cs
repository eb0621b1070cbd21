/*
 * Renders a terrain mesh on the GPU through a fixed chain of shader passes on one shared material,
 * and reads results back for images, cell picking and screen projection. Build, BuildOriginal or
 * BuildGeometry must run first: they turn the geometry's positions and vertex data into a surface
 * mesh and a river mesh, and they mark every cached result stale. Each render path redraws the
 * top-down water and elevation textures only when the terrain is dirty, and redraws the depth
 * texture only when its projection changes. It then always redraws the drape and copies it into an
 * output with a fullscreen pass. Fixed 2048-square targets serve the whole-map and original-view
 * paths, while the world-view path owns targets sized to its viewport and caches its canvas and
 * pick readback until its inputs change. The parity dump methods write the geometry and view
 * parameters as JSON beside PNG captures of the same render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace WorldEvolution.Unity
{
    // Copies of upstream's generated draw statements and full production viewpoint.
    internal sealed class Mapgen4GpuRenderer : IDisposable
    {
        /// <summary>
        /// Side of every fixed square render target. It is also the default framebuffer size in
        /// snapshots and the output size the parity dumps request.
        /// </summary>
        internal const int Resolution = 2048;
        /// <summary>
        /// Used when Render is given an explicit output size, and as the default Parameters zoom.
        /// RenderOriginalView divides it by the view width.
        /// </summary>
        internal const float OriginalZoom = 0.20833333f;
        /// <summary>
        /// At this zoom Projection maps 1000 map units onto the clip width of 2: a point at x=1000
        /// with centre 500 gives clip.x = 500*0.2/100 = 1.
        /// </summary>
        internal const float WorldZoom = 0.2f; // 200/(1000*1.0)
        /// <summary>
        /// Replaced by BuildGeometry. Its Positions, VertexData, Indices and RiverData feed the
        /// meshes and snapshots, and its heights feed Project and ProjectWorld.
        /// </summary>
        internal Mapgen4Geometry Geography;
        /// <summary>
        /// Shared by every pass, so each Draw uses whatever textures and values were set on it
        /// last. Setup calls must come before the draw they affect.
        /// </summary>
        Material _material;
        Mesh _surface, _river, _fullscreen;
        /// <summary>
        /// Fixed 2048-square targets. Water and elevation are top-down and view-independent, while
        /// depth and drape depend on the projection; _pick is created on the first UpdateHits.
        /// </summary>
        RenderTexture _water, _elevation, _depth, _drape, _pick;
        /// <summary>
        /// Targets for RenderOriginalView and for the viewport-sized world-view chain, created on
        /// demand.
        /// </summary>
        RenderTexture _originalOutput, _worldDepth, _worldDrape, _worldOutput, _worldPick;
        Texture2D _colorMap, _worldPickReadback;
        /// <summary>
        /// Starts true so the first render fills the water and elevation textures; every geometry
        /// rebuild sets it again.
        /// </summary>
        bool _terrainDirty = true;
        /// <summary>
        /// Whole-map pick readback of 1024 by 576 pixels, kept until the next geometry rebuild.
        /// </summary>
        Color[] _pickPixels;
        /// <summary>
        /// Projection the fixed depth texture was last drawn with. Depth is redrawn only when a
        /// render asks for a different one.
        /// </summary>
        Matrix4x4 _depthProjection;
        bool _depthValid;
        /// <summary>
        /// Together with the view and viewport size below, this forms the cache key
        /// RenderOriginalView checks before redrawing.
        /// </summary>
        bool _originalViewValid;
        Rect _originalView;
        int _originalViewportWidth, _originalViewportHeight;
        /// <summary>
        /// The world canvas, its own depth texture and its pick readback are each cached
        /// separately; view, size and geometry changes clear them.
        /// </summary>
        bool _worldViewValid, _worldDepthValid, _worldPickValid;
        Rect _worldView;
        Matrix4x4 _worldDepthProjection;
        /// <summary>
        /// The last overlay inputs, compared by reference or by value to decide whether the world
        /// canvas can be returned as is.
        /// </summary>
        Texture2D _politicalOverlay;
        Texture2D _territoryOwnership;
        float _territoryPixelScale;
        int _territorySelected;
        int _overlayRevision;
        bool _disposed;
        /// <summary>
        /// A single buffer reused by every Draw, which clears it and executes it immediately.
        /// </summary>
        readonly CommandBuffer _commands = new CommandBuffer { name = "Mapgen4 upstream render passes" };
        /// <summary>
        /// These count real redraws or readbacks, not calls answered from a cache.
        /// </summary>
        internal int OriginalViewRenderCount { get; private set; }
        internal int WorldViewRenderCount { get; private set; }
        internal int WorldViewPickReadbackCount { get; private set; }

        /// <summary>
        /// Creates the geometry holder on first use, fills it from the world and rebuilds the
        /// meshes. Later calls reuse the same holder instance.
        /// </summary>
        internal void Build(WorldData world)
        {
            EnsureResources();
            if (Geography == null) Geography = new Mapgen4Geometry(null);
            Geography.Build(world);
            BuildGeometry(Geography);
        }

        /// <summary>
        /// Identical to Build.
        /// </summary>
        internal void BuildWorldPresentation(WorldData world) { Build(world); }

        /// <summary>
        /// Same sequence as Build, but the geometry is generated from a seed.
        /// </summary>
        internal void BuildOriginal(int seed)
        {
            EnsureResources();
            if (Geography == null) Geography = new Mapgen4Geometry(null);
            Geography.BuildOriginal(seed);
            BuildGeometry(Geography);
        }

        /// <summary>
        /// Positions and VertexData are read index by index, so VertexData must be at least as long
        /// as Positions. 32-bit indices allow more than 65,535 vertices.
        /// </summary>
        internal void BuildGeometry(Mapgen4Geometry geography)
        {
            EnsureResources();
            Geography = geography;
            // If the new geometry has no river data, _river stays null and the water pass only
            // clears its target.
            Destroy(_surface); Destroy(_river);
            _surface = null; _river = null;
            var xy = Geography.Positions;
            var vertices = new Vector3[xy.Length];
            var data = new Vector2[xy.Length];
            for (int i = 0; i < xy.Length; i++)
            {
                vertices[i] = new Vector3(xy[i].x, xy[i].y, 0f);
                data[i] = Geography.VertexData[i];
            }
            _surface = new Mesh { name = "Mapgen4 dual mesh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            _surface.vertices = vertices; _surface.uv = data; _surface.triangles = Geography.Indices;
            // Bounds far larger than the 0 to 1000 map, so Unity never culls the mesh whatever the
            // projection.
            _surface.bounds = new Bounds(new Vector3(500f,500f,0f), Vector3.one*10000f);
            var river = Geography.RiverData;
            // River data packs four floats per vertex: x, y, and two values placed in the first UV
            // channel. A trailing partial group is dropped by the integer division.
            int riverVertexCount = river == null ? 0 : river.Length / 4;
            if (riverVertexCount > 0)
            {
                var riverVertices = new Vector3[riverVertexCount];
                var riverData = new Vector2[riverVertexCount];
                var normals = new List<Vector3>(riverVertexCount);
                var indices = new int[riverVertexCount];
                // Each run of three consecutive vertices forms one triangle, with indices equal to
                // vertex order, so no vertex is shared between triangles.
                for (int vertex = 0; vertex < riverVertexCount; vertex++)
                {
                    riverVertices[vertex] = new Vector3(river[vertex * 4], river[vertex * 4 + 1], 0f);
                    riverData[vertex] = new Vector2(river[vertex * 4 + 2], river[vertex * 4 + 3]);
                    indices[vertex] = vertex;
                    // The second UV channel gets a one-hot corner tag, (1,0,0), (0,1,0) or
                    // (0,0,1), by position in the triangle. For example, vertex 7 is corner 1 and
                    // gets up.
                    normals.Add(vertex % 3 == 0 ? Vector3.right : vertex % 3 == 1 ? Vector3.up : Vector3.forward);
                }
                _river = new Mesh { name = "Mapgen4 river triangles", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                _river.vertices = riverVertices; _river.uv = riverData; _river.SetUVs(1, normals);
                // Uses the surface bounds for the same reason.
                _river.triangles = indices; _river.bounds = _surface.bounds;
            }
            // Everything drawn from the old mesh is now stale: terrain textures, fixed depth, the
            // whole-map pick cache, the original-view canvas, and the world canvas, depth and
            // pick.
            _terrainDirty = true; _depthValid = false; _pickPixels = null;
            _originalViewValid = false; _worldViewValid = false; _worldDepthValid = false; _worldPickValid = false;
        }

        /// <summary>
        /// Runs its body once; the material acts as the guard. If the shader fails to load, nothing
        /// is assigned and every later call throws again.
        /// </summary>
        void EnsureResources()
        {
            if (_material != null) return;
            Shader shader = Resources.Load<Shader>("Mapgen4Terrain");
            if (shader == null || !shader.isSupported) throw new InvalidOperationException("Mapgen4 terrain shader is unavailable or unsupported.");
            _material = new Material(shader) { name = "Mapgen4 upstream renderer", hideFlags = HideFlags.HideAndDontSave };
            // Water and elevation have no depth buffer because their top-down passes clear only
            // colour. Depth and drape get 16-bit depth buffers because their passes clear depth.
            _water = Target("Mapgen4 water", RenderTextureFormat.ARGB32, 0, FilterMode.Bilinear);
            _elevation = Target("Mapgen4 elevation", RenderTextureFormat.RHalf, 0, FilterMode.Bilinear);
            _depth = Target("Mapgen4 depth", RenderTextureFormat.RHalf, 16, FilterMode.Point);
            _drape = Target("Mapgen4 drape", RenderTextureFormat.ARGB32, 16, FilterMode.Bilinear);
            // A single triangle used by pass 4 to copy a finished texture into an output. It
            // covers the whole clip square from -1 to 1.
            _fullscreen = new Mesh { name = "Mapgen4 fullscreen triangle" };
            _fullscreen.vertices = new Vector3[]
            {
                new Vector3(-1f, -1f), new Vector3(3f, -1f), new Vector3(-1f, 3f)
            };
            // UV equals the position, so across the visible square the interpolated UV also runs
            // from -1 to 1.
            _fullscreen.uv = new Vector2[]
            {
                new Vector2(-1f, -1f), new Vector2(3f, -1f), new Vector2(-1f, 3f)
            };
            _fullscreen.triangles = new[] { 0, 1, 2 };
            _fullscreen.bounds = new Bounds(Vector3.zero, Vector3.one * 10000f);
            _colorMap = OriginalColorMap();
            _material.SetTexture("_M4WaterTex", _water);
            _material.SetTexture("_M4ElevationTex", _elevation);
            _material.SetTexture("_M4DepthTex", _depth);
            _material.SetTexture("_M4ColorMap", _colorMap);
            // Same values ConfigureOriginalTargets sets; ConfigureWorldTargets overwrites them
            // with the world canvas size.
            _material.SetVector("_M4InverseTextureSize", new Vector4(1.5f/Resolution, 1.5f/Resolution, 0f, 0f));
            _material.SetVector("_M4FinalOffset", new Vector4(0.5f/Resolution, 0.5f/Resolution, 0f, 0f));
        }

        /// <summary>
        /// Shortcut for a Resolution-square target.
        /// </summary>
        static RenderTexture Target(string name, RenderTextureFormat format, int depth, FilterMode filter)
        { return Target(name, Resolution, Resolution, format, depth, filter); }

        /// <summary>
        /// Linear, single-sample, clamped, without mips and hidden from the scene. Create allocates
        /// it on the GPU at once.
        /// </summary>
        static RenderTexture Target(string name, int width, int height, RenderTextureFormat format, int depth, FilterMode filter)
        {
            var target = new RenderTexture(width, height, depth, format, RenderTextureReadWrite.Linear)
            {
                name = name, filterMode = filter, wrapMode = TextureWrapMode.Clamp, antiAliasing = 1,
                useMipMap = false, autoGenerateMips = false, hideFlags = HideFlags.HideAndDontSave
            };
            target.Create(); return target;
        }

        /// <summary>
        /// Whole-map projection centred on (500, 500).
        /// </summary>
        internal static Matrix4x4 Projection(float zoom) { return Projection(zoom, 500f, 500f); }

        /// <summary>
        /// Translates by the centre, scales x and y by s = zoom/100 and height by 50*s, then flips.
        /// This gives clip.y = -(y-cy)*s + 50*s*h, so height raises a point on screen. Example:
        /// zoom 0.2, point (500, 600) at h=10 with centre (500, 500): s=0.002, clip.y = -0.2 + 1.0
        /// = 0.8.
        /// </summary>
        static Matrix4x4 Projection(float zoom, float x, float y)
        {
            var pixels = Matrix4x4.identity;
            pixels.m11 = -1f; pixels.m22 = -1f; pixels.m12 = 1f;
            return pixels * Matrix4x4.Scale(new Vector3(zoom/100f, zoom/100f, 50f*zoom/100f))
                * Matrix4x4.Translate(new Vector3(-x, -y, 0f));
        }

        /// <summary>
        /// Orthographic map of the 0 to 1000 square onto clip -1 to 1 with no height term: x=0
        /// gives -1 and x=1000 gives 2-1=1.
        /// </summary>
        static Matrix4x4 TopDown()
        { return Matrix4x4.Translate(new Vector3(-1f,-1f,0f)) * Matrix4x4.Scale(new Vector3(2f/1000f, 2f/1000f, 1f)); }

        /// <summary>
        /// Clears colour, and depth to 1 when depth is true, then draws one pass and executes
        /// synchronously. A null mesh only clears the target.
        /// </summary>
        void Draw(RenderTexture target, Mesh mesh, int pass, Matrix4x4 projection, Color clear, bool depth)
        {
            _material.SetMatrix("_M4Projection", projection);
            _commands.Clear(); _commands.SetRenderTarget(target);
            _commands.ClearRenderTarget(depth, true, clear, 1f);
            if (mesh != null) _commands.DrawMesh(mesh, Matrix4x4.identity, _material, 0, pass);
            Graphics.ExecuteCommandBuffer(_commands);
        }

        /// <summary>
        /// With outputSize &gt; 0, draws at OriginalZoom into an outputSize square; otherwise draws
        /// at WorldZoom into 1024 by 576. A passed target is reused only if its size matches;
        /// otherwise it is destroyed and replaced, so callers must keep and later destroy the
        /// returned texture.
        /// </summary>
        internal Texture2D Render(Texture2D worldColors, Texture2D target, bool originalColors=false,
            bool neutral=false, int outputSize=0)
        {
            if (_surface == null) throw new InvalidOperationException("Build Mapgen4 geometry before rendering.");
            // Forces the next RenderOriginalView call to redraw rather than return its cached
            // canvas.
            _originalViewValid = false;
            ConfigureOriginalTargets();
            float zoom = outputSize > 0 ? OriginalZoom : WorldZoom;
            // With originalColors, _M4UseWorldColors is 0, so the bound world colour texture is
            // switched off. A null worldColors binds white.
            _material.SetFloat("_M4UseWorldColors", originalColors ? 0f : 1f);
            _material.SetFloat("_M4BiomeColors", neutral ? 0f : 1f);
            // Outline depth scales with zoom: 5*0.2 = 1 at WorldZoom, and about 1.04 at
            // OriginalZoom.
            _material.SetFloat("_M4OutlineDepth", 5f*zoom);
            _material.SetTexture("_M4WorldColorTex", worldColors == null ? Texture2D.whiteTexture : worldColors);
            // The river mesh goes into water with pass 0, then the surface into elevation with
            // pass 1. Both are view-independent and shared by all render paths.
            if (_terrainDirty)
            { Draw(_water,_river,0,TopDown(),Color.clear,false); Draw(_elevation,_surface,1,TopDown(),Color.clear,false); _terrainDirty=false; }
            var projection = Projection(zoom);
            // Depth is reused across calls with an identical projection; Matrix4x4 inequality
            // compares element by element.
            if (!_depthValid || _depthProjection != projection)
            { Draw(_depth,_surface,2,projection,new Color(0f,0f,0f,1f),true); _depthProjection=projection; _depthValid=true; }
            // The drape is always redrawn because the colour settings above may differ on each
            // call.
            Draw(_drape,_surface,3,projection,new Color(0.3f,0.3f,0.35f,1f),true);
            int width = outputSize > 0 ? outputSize : 1024;
            int height = outputSize > 0 ? outputSize : 576;
            // The temporary target is released in finally even if the readback throws.
            var output = RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear);
            try
            {
                _material.SetTexture("_M4FinalTex", _drape);
                // Pass 4 reads _M4FinalTex, so it must be bound first.
                Draw(output,_fullscreen,4,Matrix4x4.identity,Color.clear,false);
                if (target == null || target.width != width || target.height != height)
                { Destroy(target); var cpu = new Texture2D(width,height,TextureFormat.RGBA32,false,true) { name="Mapgen4 rendered map", filterMode=FilterMode.Bilinear, wrapMode=TextureWrapMode.Clamp }; target=cpu; }
                Read(output,target);
            }
            finally { RenderTexture.ReleaseTemporary(output); }
            return target;
        }

        /// <summary>
        /// Renders a square sub-view with the mapping from OriginalViewParameters. The result is
        /// always a Resolution-square canvas owned by this renderer; width and height only pass
        /// validation and form part of the cache key. If view, size and terrain are unchanged, the
        /// cached canvas is returned without drawing.
        /// </summary>
        internal RenderTexture RenderOriginalView(Rect normalizedView, int width, int height)
        {
            if (_surface == null) throw new InvalidOperationException("Build Mapgen4 geometry before rendering.");
            ValidateOriginalView(normalizedView);
            if (width < 1 || height < 1 || width != height)
                throw new ArgumentException("The original Mapgen4 viewport must be a non-empty square.");
            // The canvas is recreated if missing or if its GPU contents were lost, which also
            // voids the cache.
            if (_originalOutput == null || !_originalOutput.IsCreated())
            {
                if (_originalOutput != null) { _originalOutput.Release(); Destroy(_originalOutput); }
                _originalOutput = Target("Mapgen4 original GPU canvas", RenderTextureFormat.ARGB32, 0, FilterMode.Bilinear);
                _originalViewValid = false;
            }
            if (_originalViewValid && !_terrainDirty && _originalView == normalizedView
                && _originalViewportWidth == width && _originalViewportHeight == height) return _originalOutput;

            // Example: view (0.25, 0.25, 0.5, 0.5) has centre 0.5, giving zoom 0.2083/0.5 ≈ 0.4167
            // and centre (500, 500).
            var parameters = OriginalViewParameters(normalizedView);
            // Needed after RenderWorldView, which leaves overlay switches and world-sized depth
            // and pixel values on the shared material.
            ConfigureOriginalTargets();
            _material.SetFloat("_M4UseWorldColors", 0f);
            _material.SetFloat("_M4BiomeColors", 1f);
            // outline_depth defaults to 1, so this equals 5*zoom, about 2.08 in the example above.
            _material.SetFloat("_M4OutlineDepth", parameters.outline_depth*5f*parameters.zoom);
            _material.SetTexture("_M4WorldColorTex", Texture2D.whiteTexture);
            if (_terrainDirty)
            {
                Draw(_water,_river,0,TopDown(),Color.clear,false);
                Draw(_elevation,_surface,1,TopDown(),Color.clear,false);
                _terrainDirty=false;
            }
            // Shares _depth and _depthProjection with Render. Alternating the two paths with
            // different projections redraws depth each time.
            var projection = Projection(parameters.zoom,parameters.x,parameters.y);
            if (!_depthValid || _depthProjection != projection)
            { Draw(_depth,_surface,2,projection,new Color(0f,0f,0f,1f),true); _depthProjection=projection; _depthValid=true; }
            Draw(_drape,_surface,3,projection,new Color(0.3f,0.3f,0.35f,1f),true);
            _material.SetTexture("_M4FinalTex", _drape);
            Draw(_originalOutput,_fullscreen,4,Matrix4x4.identity,Color.clear,false);
            // The cache key is recorded only after a full redraw.
            _originalView = normalizedView; _originalViewportWidth = width;
            _originalViewportHeight = height; _originalViewValid = true;
            OriginalViewRenderCount++;
            return _originalOutput;
        }

        /// <summary>
        /// Turns off overlay and territory styling and points depth and pixel sizes at the fixed
        /// targets. Every fixed-size path calls it before drawing, because RenderWorldView changes
        /// these values.
        /// </summary>
        void ConfigureOriginalTargets()
        {
            _material.SetFloat("_M4UsePoliticalOverlay", 0f);
            _material.SetFloat("_M4UseTerritoryStyle", 0f);
            _material.SetTexture("_M4DepthTex", _depth);
            _material.SetVector("_M4InverseTextureSize", new Vector4(1.5f/Resolution,1.5f/Resolution,0f,0f));
            _material.SetVector("_M4FinalOffset", new Vector4(0.5f/Resolution,0.5f/Resolution,0f,0f));
        }

        /// <summary>
        /// Renders a square normalised view into a canvas with the viewport's aspect ratio, usually
        /// at higher resolution, and returns the cached canvas when no input changed. The overlay
        /// is compared by reference plus overlayRevision, so an overlay edited in place only shows
        /// once its revision number changes.
        /// </summary>
        internal RenderTexture RenderWorldView(Rect view, int width, int height,
            Texture2D politicalOverlay, int overlayRevision,
            Texture2D territoryOwnership = null, int selected = 0)
        {
            if (_surface == null) throw new InvalidOperationException("Build Mapgen4 geometry before rendering.");
            ValidateOriginalView(view);
            if (width < 1 || height < 1) throw new ArgumentException("The world viewport must have a positive size.");
            // Upscales so the longer side reaches Resolution, never below 1, then caps so it fits
            // min(4096, max texture size). 1024 by 576: scale = max(1, 2) = 2, and the cap
            // 4096/1024 = 4 keeps it, giving 2048 by 1152. 5000 by 2000 with a 16384 limit: scale
            // 1, capped to 0.8192, giving 4096 by 1638.
            float scale = Mathf.Max(1f, (float)Resolution / Mathf.Max(width, height));
            scale = Mathf.Min(scale, (float)Mathf.Min(4096, SystemInfo.maxTextureSize) /
                Mathf.Max(width, height));
            int outputWidth = Mathf.Max(1, Mathf.RoundToInt(width * scale));
            int outputHeight = Mathf.Max(1, Mathf.RoundToInt(height * scale));
            // A size change recreates the world targets and clears the world caches, which is how
            // size enters the cache check below.
            EnsureWorldTargets(outputWidth, outputHeight);
            // Canvas pixels per viewport pixel, 2 in the 1024 by 576 example. It is compared in
            // the cache check only when territory styling is on.
            float territoryPixelScale = (float)outputWidth / width;
            bool viewChanged = !_worldViewValid || _worldView != view;
            if (!viewChanged && !_terrainDirty &&
                _politicalOverlay == politicalOverlay && _territoryOwnership == territoryOwnership &&
                _overlayRevision == overlayRevision &&
                (territoryOwnership == null || (_territoryPixelScale == territoryPixelScale && _territorySelected == selected)))
                return _worldOutput;

            // Zoom grows as the view narrows: view width 1 gives WorldZoom, and width 0.5 gives
            // 0.4.
            float zoom = WorldZoom / view.width;
            var projection = WorldProjection(view);
            ConfigureWorldTargets();
            _material.SetFloat("_M4UseWorldColors", 0f);
            _material.SetFloat("_M4BiomeColors", 1f);
            _material.SetFloat("_M4OutlineDepth", 5f*zoom);
            _material.SetFloat("_M4UsePoliticalOverlay", politicalOverlay == null ? 0f : 1f);
            _material.SetTexture("_M4PoliticalOverlay", politicalOverlay == null ?
                Texture2D.blackTexture : politicalOverlay);
            _material.SetFloat("_M4UseTerritoryStyle", territoryOwnership == null ? 0f : 1f);
            _material.SetTexture("_M4TerritoryOwnerTex", territoryOwnership == null ?
                Texture2D.blackTexture : territoryOwnership);
            _material.SetFloat("_M4TerritoryPixelScale", territoryPixelScale);
            // A positive selected owner is encoded as a colour by MapVisualRenderer.EncodeOwner;
            // zero or negative gives clear.
            Color selectedFlag = selected > 0 ? (Color)MapVisualRenderer.EncodeOwner(selected) : Color.clear;
            _material.SetVector("_M4SelectedOwner", selectedFlag);
            // The terrain textures are shared with the fixed-size paths.
            if (_terrainDirty)
            {
                Draw(_water,_river,0,TopDown(),Color.clear,false);
                Draw(_elevation,_surface,1,TopDown(),Color.clear,false);
                _terrainDirty = false;
            }
            // The world path keeps its own depth texture and projection record, separate from the
            // fixed _depth.
            if (!_worldDepthValid || _worldDepthProjection != projection)
            {
                Draw(_worldDepth,_surface,2,projection,new Color(0f,0f,0f,1f),true);
                _worldDepthProjection = projection; _worldDepthValid = true;
            }
            Draw(_worldDrape,_surface,3,projection,new Color(0.3f,0.3f,0.35f,1f),true);
            _material.SetTexture("_M4FinalTex", _worldDrape);
            Draw(_worldOutput,_fullscreen,4,Matrix4x4.identity,Color.clear,false);
            // Only a view change clears the pick cache here; overlay, revision or selection
            // changes keep it.
            if (viewChanged) _worldPickValid = false;
            _worldView = view; _worldViewValid = true; _politicalOverlay = politicalOverlay;
            _overlayRevision = overlayRevision; _territoryOwnership = territoryOwnership;
            _territoryPixelScale = territoryPixelScale; _territorySelected=selected; WorldViewRenderCount++;
            return _worldOutput;
        }

        /// <summary>
        /// Centre in map units is the view centre times 1000, so view (0, 0, 1, 1) gives (500, 500)
        /// at WorldZoom.
        /// </summary>
        static Matrix4x4 WorldProjection(Rect view)
        { return Projection(WorldZoom/view.width, view.center.x*1000f, view.center.y*1000f); }

        /// <summary>
        /// On a size change, drops the pick target and readback; HitWorldView recreates them at the
        /// new size on its next call.
        /// </summary>
        void EnsureWorldTargets(int width, int height)
        {
            if (_worldOutput != null && _worldOutput.IsCreated() && _worldOutput.width == width &&
                _worldOutput.height == height) return;
            ReleaseTarget(ref _worldDepth); ReleaseTarget(ref _worldDrape);
            ReleaseTarget(ref _worldOutput); ReleaseTarget(ref _worldPick);
            Destroy(_worldPickReadback); _worldPickReadback = null;
            _worldDepth = Target("Mapgen4 world depth", width, height, RenderTextureFormat.RHalf, 16, FilterMode.Point);
            _worldDrape = Target("Mapgen4 world drape", width, height, RenderTextureFormat.ARGB32, 16, FilterMode.Bilinear);
            _worldOutput = Target("Mapgen4 world GPU canvas", width, height, RenderTextureFormat.ARGB32, 0, FilterMode.Bilinear);
            _worldViewValid = false; _worldDepthValid = false; _worldPickValid = false;
        }

        /// <summary>
        /// Pixel-size vectors follow the canvas: for 2048 by 1152 they are 1.5/2048 and 1.5/1152.
        /// </summary>
        void ConfigureWorldTargets()
        {
            _material.SetTexture("_M4DepthTex", _worldDepth);
            _material.SetVector("_M4InverseTextureSize", new Vector4(1.5f/_worldOutput.width,1.5f/_worldOutput.height,0f,0f));
            _material.SetVector("_M4FinalOffset", new Vector4(0.5f/_worldOutput.width,0.5f/_worldOutput.height,0f,0f));
        }

        /// <summary>
        /// Returns the world cell index under a viewport point in the last rendered world view, or
        /// -1. A RenderWorldView call must come first. The pick pass and readback run once, then
        /// later hits reuse them until the view, canvas size or geometry changes.
        /// </summary>
        internal int HitWorldView(Vector2 viewportUV, WorldData world)
        {
            // UV is accepted from 0 to 1 inclusive; a value of 1 is clamped to the last pixel
            // below.
            if (!_worldViewValid || world == null || world.cells == null || world.width <= 0 ||
                world.height <= 0 || float.IsNaN(viewportUV.x) || float.IsNaN(viewportUV.y) ||
                viewportUV.x < 0f || viewportUV.x > 1f || viewportUV.y < 0f || viewportUV.y > 1f) return -1;
            if (!_worldPickValid)
            {
                int pixelWidth = _worldOutput.width, pixelHeight = _worldOutput.height;
                // The float pick target and its CPU copy are created at canvas size only when
                // missing.
                if (_worldPick == null)
                    _worldPick = Target("Mapgen4 world viewport picking", pixelWidth, pixelHeight,
                        RenderTextureFormat.ARGBFloat, 16, FilterMode.Point);
                if (_worldPickReadback == null)
                    _worldPickReadback = new Texture2D(pixelWidth, pixelHeight, TextureFormat.RGBAFloat, false, true)
                    { name = "Mapgen4 viewport pick cache", hideFlags = HideFlags.HideAndDontSave };
                ConfigureWorldTargets();
                // The same projection and retained old depth used by this frame's
                // visible terrain. This is the only full-map pick pass per view.
                Draw(_worldPick,_surface,5,WorldProjection(_worldView),Color.clear,true);
                // The pick output is copied through pass 4 into a temporary before being read
                // back.
                var temporary = RenderTexture.GetTemporary(pixelWidth,pixelHeight,0,RenderTextureFormat.ARGBFloat,RenderTextureReadWrite.Linear);
                try {
                    _material.SetTexture("_M4FinalTex", _worldPick);
                    Draw(temporary,_fullscreen,4,Matrix4x4.identity,Color.clear,false);
                    // upload is false because GetPixel reads the CPU copy that ReadPixels fills,
                    // so no GPU upload is needed.
                    Read(temporary,_worldPickReadback,false);
                }
                finally { RenderTexture.ReleaseTemporary(temporary); }
                _worldPickValid = true; WorldViewPickReadbackCount++;
            }
            // Example on a 2048 by 1152 canvas: uv (0.5, 0.25) gives x=1024 and y=288. The row is
            // then flipped to 1152-1-288 = 863, since viewport y runs downward and texture rows
            // run upward.
            int x = Mathf.Min(_worldPickReadback.width - 1, Mathf.FloorToInt(viewportUV.x * _worldPickReadback.width));
            int y = Mathf.Min(_worldPickReadback.height - 1, Mathf.FloorToInt(viewportUV.y * _worldPickReadback.height));
            Color p = _worldPickReadback.GetPixel(x, _worldPickReadback.height - 1 - y);
            // Alpha above 0.5 marks a hit. Red and green must be normalised map coordinates from 0
            // to 1, and blue must not be negative.
            if (p.a <= 0.5f || p.b < 0f || p.r < 0f || p.r > 1f || p.g < 0f || p.g > 1f)
                return -1;
            // Example with a 200 by 100 world and p = (0.5, 0.25): gx=100, gy=25, index =
            // 25*200+100 = 5100, returned only if cells[5100] >= 0.
            int gx = Mathf.Min(world.width - 1, Mathf.FloorToInt(p.r * world.width));
            int gy = Mathf.Min(world.height - 1, Mathf.FloorToInt(p.g * world.height));
            int index = gy * world.width + gx;
            return index >= 0 && index < world.cells.Length && world.cells[index] >= 0 ? index : -1;
        }

        /// <summary>
        /// Maps a normalised map point to viewport UV in a world view, lifted by terrain height
        /// clamped at 0. An invalid view throws. Without geometry, or for non-finite input, the
        /// point is returned unchanged.
        /// </summary>
        internal Vector2 ProjectWorld(Vector2 normalized, Rect view)
        {
            if (Geography == null || float.IsNaN(normalized.x) || float.IsNaN(normalized.y) ||
                float.IsInfinity(normalized.x) || float.IsInfinity(normalized.y)) return normalized;
            ValidateOriginalView(view);
            float height = Mathf.Max(0f, Geography.HeightAtNormalized(normalized));
            var clip = WorldProjection(view) * new Vector4(normalized.x*1000f,
                normalized.y*1000f, height, 1f);
            // Before any world render, a 2048 by 1152 canvas is assumed for the half-pixel
            // offsets.
            int w = _worldOutput == null ? Resolution : _worldOutput.width;
            int h = _worldOutput == null ? 1152 : _worldOutput.height;
            // Clip to UV with y flipped. With view (0, 0, 1, 1), point (0.5, 0.5) at height 0
            // gives clip (0, 0) and UV (0.5 - 0.5/w, 0.5 + 0.5/h).
            return new Vector2((clip.x+1f)*0.5f - 0.5f/w, (1f-clip.y)*0.5f + 0.5f/h);
        }

        /// <summary>
        /// Nulls the field so the on-demand checks create a new target.
        /// </summary>
        static void ReleaseTarget(ref RenderTexture target)
        { if (target != null) { target.Release(); Destroy(target); target = null; } }

        /// <summary>
        /// Width and height may differ by at most 1e-6. Position is not range-checked, so a view
        /// may reach past the map.
        /// </summary>
        static void ValidateOriginalView(Rect view)
        {
            if (float.IsNaN(view.x) || float.IsInfinity(view.x) || float.IsNaN(view.y) ||
                float.IsInfinity(view.y) || float.IsNaN(view.width) || float.IsInfinity(view.width) ||
                view.width <= 0f || float.IsNaN(view.height) || float.IsInfinity(view.height) ||
                view.height <= 0f || Mathf.Abs(view.width - view.height) > 0.000001f)
                throw new ArgumentException("The original Mapgen4 view must be finite and square with positive extent.");
        }

        /// <summary>
        /// The centre moves 960 units per full map width rather than 1000: centre x 0.75 gives 500
        /// + 0.25*960 = 740. Other fields keep their Parameters defaults, including outline_depth
        /// 1.
        /// </summary>
        static Parameters OriginalViewParameters(Rect view)
        {
            return new Parameters {
                zoom = OriginalZoom / view.width,
                x = 500f + (view.center.x - 0.5f)*960f,
                y = 500f + (view.center.y - 0.5f)*960f,
                biome_colors = 1f
            };
        }

        /// <summary>
        /// Copies the whole source into the target's lower-left corner through the active render
        /// target, and restores the previous active target even on failure. The target must be at
        /// least as large as the source.
        /// </summary>
        static void Read(RenderTexture source, Texture2D target, bool upload = true)
        {
            var previous = RenderTexture.active;
            try {
                RenderTexture.active = source;
                target.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                if (upload) target.Apply(false, false);
            }
            finally { RenderTexture.active = previous; }
        }

        /// <summary>
        /// Fills destinationHits with a cell index or -1 for each pixel of a 1024 by 576 whole-map
        /// view at WorldZoom, row 0 at the top. The array needs at least 589,824 entries. World
        /// size is applied on every call, so only a geometry rebuild refreshes the cached GPU
        /// readback.
        /// </summary>
        internal void UpdateHits(WorldData world, int[] destinationHits)
        {
            if (_pickPixels == null)
            {
                if (_pick == null)
                    _pick = Target("Mapgen4 picking (not a visual pass)", RenderTextureFormat.ARGBFloat,
                        16, FilterMode.Point);
                ConfigureOriginalTargets();
                // Draws into the Resolution-square pick target, and pass 4 below then scales it
                // down to 1024 by 576.
                Draw(_pick,_surface,5,Projection(WorldZoom),Color.clear,true);
                var temporary = RenderTexture.GetTemporary(1024,576,0,RenderTextureFormat.ARGBFloat,RenderTextureReadWrite.Linear);
                // The CPU texture is destroyed in finally once its pixels are copied out.
                var cpu = new Texture2D(temporary.width,temporary.height,TextureFormat.RGBAFloat,false,true);
                try {
                    _material.SetTexture("_M4FinalTex",_pick);
                    Draw(temporary,_fullscreen,4,Matrix4x4.identity,Color.clear,false);
                    Read(temporary,cpu); _pickPixels=cpu.GetPixels();
                } finally { RenderTexture.ReleaseTemporary(temporary); Destroy(cpu); }
            }
            int width = 1024, height = 576;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                // GetPixels rows start at the bottom, so output row y reads texture row 575-y.
                Color p = _pickPixels[(height-1-y)*width+x]; int hit=-1;
                if (p.a > 0.5f && p.b >= 0f && p.r >= 0f && p.r <= 1f && p.g >= 0f && p.g <= 1f)
                { int gx=Mathf.Clamp((int)(p.r*world.width),0,world.width-1); hit=Mathf.Clamp((int)(p.g*world.height),0,world.height-1)*world.width+gx; if (world.cells[hit] < 0) hit=-1; }
                destinationHits[y*width+x]=hit;
            }
        }

        /// <summary>
        /// Whole-map counterpart of ProjectWorld: fixed WorldZoom, centre (500, 500) and Resolution
        /// half-pixel offsets. Without geometry, or for infinite coordinates, the point is returned
        /// unchanged.
        /// </summary>
        internal Vector2 Project(Vector2 normalized)
        {
            if (Geography == null || float.IsInfinity(normalized.x) || float.IsInfinity(normalized.y)) return normalized;
            float height = Mathf.Max(0f, Geography.HeightAtNormalized(normalized));
            var clip = Projection(WorldZoom) * new Vector4(normalized.x*1000f, normalized.y*1000f, height, 1f);
            return new Vector2((clip.x+1f)*0.5f - 0.5f/Resolution, (1f-clip.y)*0.5f + 0.5f/Resolution);
        }

        /// <summary>
        /// Serialised by JsonUtility, so field names are the JSON keys. xy and em interleave two
        /// floats per vertex; indices and rivers are the geometry arrays as they are.
        /// </summary>
        [Serializable] sealed class Snapshot
        {
            public float[] xy, em, rivers;
            public int[] indices;
            public int width = Resolution, height = Resolution;
            public Parameters parameters = new Parameters();
            public int framebuffer_width = Resolution, framebuffer_height = Resolution;
            public float[] normalized_view;
            public string color_source;
        }
        /// <summary>
        /// In this class only zoom, x, y, outline_depth and biome_colors are set or read; the other
        /// fields go to JSON with their defaults.
        /// </summary>
        [Serializable] sealed class Parameters
        {
            public float zoom = OriginalZoom, x=500f, y=500f;
            public float tilt_deg, rotate_deg, light_angle_deg=80f, slope=2f, flat=2.5f,
                ambient=0.25f, outline_threshold, outline_coast, overhead=30f,
                mountain_height=50f, outline_depth=1f, outline_strength=15f,
                outline_water=13f, biome_colors;
        }

        /// <summary>
        /// The snapshot carries default Parameters (OriginalZoom, centre 500, 500), and outputSize
        /// &gt; 0 makes Render use the same zoom. Render creates the texture, which is destroyed
        /// after encoding.
        /// </summary>
        internal void DumpParity(string jsonPath, string pngPath)
        {
            File.WriteAllText(jsonPath, JsonUtility.ToJson(MakeSnapshot()));
            var image = Render(null,null,true,true,Resolution);
            try { File.WriteAllBytes(pngPath, image.EncodeToPNG()); }
            finally { Destroy(image); }
        }

        /// <summary>
        /// Snapshot parameters are replaced with those used for the render, so the JSON and PNG
        /// describe the same view. Only the CPU copy is destroyed; the canvas stays owned by the
        /// renderer.
        /// </summary>
        internal void DumpOriginalViewParity(Rect normalizedView, string jsonPath, string pngPath)
        {
            var texture = RenderOriginalView(normalizedView, Resolution, Resolution);
            var snapshot = MakeSnapshot();
            snapshot.parameters = OriginalViewParameters(normalizedView);
            snapshot.normalized_view = new[] { normalizedView.x, normalizedView.y, normalizedView.width,
                normalizedView.height };
            snapshot.color_source = "original-elevation-moisture";
            File.WriteAllText(jsonPath, JsonUtility.ToJson(snapshot));
            var output = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false, true);
            try { Read(texture, output, true); File.WriteAllBytes(pngPath, output.EncodeToPNG()); }
            finally { Destroy(output); }
        }

        /// <summary>
        /// Records the actual canvas size, which can differ from width and height by
        /// RenderWorldView's scale, with parameters equal to WorldProjection's. Rendering with no
        /// overlay and revision 0 also replaces the cached world inputs.
        /// </summary>
        internal void DumpWorldViewParity(Rect view, int width, int height, string jsonPath, string pngPath)
        {
            var texture = RenderWorldView(view, width, height, null, 0);
            var snapshot = MakeSnapshot();
            snapshot.width = texture.width; snapshot.height = texture.height;
            snapshot.framebuffer_width = texture.width; snapshot.framebuffer_height = texture.height;
            snapshot.parameters = new Parameters { zoom = WorldZoom/view.width,
                x = view.center.x*1000f, y = view.center.y*1000f, biome_colors=1f };
            snapshot.normalized_view = new[] { view.x, view.y, view.width, view.height };
            snapshot.color_source = "original-elevation-moisture; political overlay disabled";
            File.WriteAllText(jsonPath, JsonUtility.ToJson(snapshot));
            var output = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false, true);
            try { Read(texture, output, true); File.WriteAllBytes(pngPath, output.EncodeToPNG()); }
            finally { Destroy(output); }
        }

        /// <summary>
        /// worldColors must be CPU-readable for GetPixels32. The output is rendered like
        /// DumpParity, but with world colours and biome colouring on.
        /// </summary>
        internal void DumpProductionParity(Texture2D worldColors, string jsonPath, string pngPath, string surfacePath)
        {
            var snapshot = MakeSnapshot(); snapshot.parameters.biome_colors = 1f;
            File.WriteAllText(jsonPath, JsonUtility.ToJson(snapshot));
            var output = Render(worldColors,null,false,false,Resolution);
            var flipped = new Texture2D(worldColors.width,worldColors.height,TextureFormat.RGBA32,false,true);
            try {
                File.WriteAllBytes(pngPath, output.EncodeToPNG());
                // Reverses row order: source row y goes to row height-1-y, so row 0 is written
                // last.
                var pixels = worldColors.GetPixels32(); var rows = new Color32[pixels.Length];
                for (int y = 0; y < worldColors.height; y++)
                    Array.Copy(pixels,y*worldColors.width,rows,(worldColors.height-1-y)*worldColors.width,worldColors.width);
                flipped.SetPixels32(rows); flipped.Apply(false,false);
                File.WriteAllBytes(surfacePath, flipped.EncodeToPNG());
            }
            finally { Destroy(output); Destroy(flipped); }
        }

        /// <summary>
        /// Needs built geometry. indices and rivers are referenced, not copied, and callers
        /// serialise the snapshot at once.
        /// </summary>
        Snapshot MakeSnapshot()
        {
            var xy = Geography.Positions;
            var snapshot = new Snapshot {
                xy = new float[xy.Length*2],
                em = new float[xy.Length*2],
                indices = Geography.Indices,
                rivers = Geography.RiverData
            };
            for (int i = 0; i < xy.Length; i++) {
                snapshot.xy[i*2] = xy[i].x; snapshot.xy[i*2+1] = xy[i].y;
                snapshot.em[i*2] = Geography.VertexData[i].x; snapshot.em[i*2+1] = Geography.VertexData[i].y;
            }
            return snapshot;
        }

        /// <summary>
        /// Builds a 64 by 64 table stored as pixels[m*64+t]. Column t gives temp = 2t/64-1, from -1
        /// up to about 0.97, and row m gives moisture m/64. Columns 29 to 31 hold fixed colours.
        /// </summary>
        static Texture2D OriginalColorMap()
        {
            // Rebuild the upstream LUT so the source engine and renderer share
            // the same temperature, moisture, land and ocean convention.
            var pixels = new Color32[64*64];
            for (int m=0;m<64;m++) for (int t=0;t<64;t++)
            {
                float temp=2f*t/64f-1f, moisture=m/64f;
                float r,g,b;
                if (t==31) {r=48;g=120;b=160;}
                else if (t==30) {r=48;g=100;b=150;}
                else if (t==29) {r=48;g=80;b=140;}
                else if (temp<0f){r=48+48*temp;g=64+64*temp;b=127+127*temp;}
                else { moisture*=1-temp; r=255*temp+(210-100*moisture)*(1-temp);
                    g=255*temp+(185-45*moisture)*(1-temp); b=255*temp+(139-45*moisture)*(1-temp);}
                pixels[m*64+t]=new Color32((byte)r,(byte)g,(byte)b,255);
            }
            // Point filtering makes each lookup return one exact table entry.
            var texture=new Texture2D(64,64,TextureFormat.RGBA32,false,true)
                {filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
            texture.SetPixels32(pixels); texture.Apply(false,false); return texture;
        }

        /// <summary>
        /// Repeat calls do nothing. Each target's GPU memory is released before the object is
        /// destroyed. Textures returned by Render belong to the caller and are not freed here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Destroy(_surface); Destroy(_river); Destroy(_fullscreen); Destroy(_material);
            Destroy(_colorMap); Destroy(_worldPickReadback);
            foreach (var target in new[]{_water,_elevation,_depth,_drape,_pick,_originalOutput,_worldDepth,_worldDrape,_worldOutput,_worldPick})
                if (target != null) { target.Release(); Destroy(target); }
            _commands.Release();
        }

        /// <summary>
        /// Uses deferred Destroy in play mode and DestroyImmediate in edit mode, where Destroy is
        /// not allowed. Unity's equality treats destroyed objects as null, so destroying twice is
        /// skipped.
        /// </summary>
        static void Destroy(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
