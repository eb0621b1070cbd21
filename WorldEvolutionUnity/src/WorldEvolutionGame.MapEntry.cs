/*
 * Handles the map screens: editing placed map images, the staged loading of the atlas map, an
 * ink-and-light shader overlay shown while the map loads, a standalone Mapgen4 preview with seed
 * entry, zoom and pan, and queued drawing of place and country names. Map loading is a small state
 * machine. _atlasMapEntryWorld being non-null means loading is in progress, and
 * _atlasMapEntryPhase moves from Blank to Terrain to Places and then to Ready.
 * AdvanceAtlasMapEntry runs only after _atlasMapEntryPresented has been set, and each run clears
 * it, so at most one preparation step runs per presented frame. Name labels are queued through
 * DrawMapLabel between BeginMapNameLayer and DrawMapNameLayer and drawn together at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WorldEvolution.Unity {
public sealed partial class WorldEvolutionGame : MonoBehaviour
{
    /// <summary>
    /// Copies the stored image whose id matches _mapEditImageId into the edit fields, and does
    /// nothing if no image matches. _mapEditImageData is cleared, so until new data is set a
    /// command sends the stored data URI only for "image_create" and an empty string for any other
    /// action.
    /// </summary>
    private void LoadAtlasMapEditImage() {
        // A null image list is treated as empty, so the lookup gives null rather than throwing.
        MapImageData image = System.Linq.Enumerable.FirstOrDefault(World.mapImages ?? new MapImageData[0],
            (i) => i.id == _mapEditImageId);
        if (image == null) { return; }
        _mapEditImageName = image.name;
        _mapEditImageData = null;
        _mapEditImageScale = (float)image.scale;
        _mapEditImageOpacity = (float)image.opacity;
        _mapEditImageVisible = image.visible;
        _mapEditImageLayer = image.layer;
        _mapEditObjectPosition = new Vector2((float)image.x, (float)image.y);
        _mapEditRotation = (float)image.rotation;
    }
    /// <summary>
    /// Builds a bridge command from the current edit fields. The stored image is looked up again
    /// only to supply its data URI when an image is created without new data.
    /// </summary>
    private BridgeCommand AtlasMapEditImageCommand(string action) {
        MapImageData image = System.Linq.Enumerable.FirstOrDefault(World.mapImages ?? new MapImageData[0],
            (i) => i.id == _mapEditImageId);
        return new BridgeCommand() {
            action = action,
            objectId = _mapEditImageId,
            name = _mapEditImageName,
            imageData = _mapEditImageData ?? (action == "image_create" && image != null ? image.dataUri : ""),
            x = _mapEditObjectPosition.x,
            y = _mapEditObjectPosition.y,
            scale = _mapEditImageScale,
            rotation = _mapEditRotation,
            opacity = _mapEditImageOpacity,
            visible = _mapEditImageVisible,
            layer = _mapEditImageLayer
        };
    }

    /// <summary>
    /// Loading lasts from StartAtlasMapEntry until CancelAtlasMapEntry clears the entry world.
    /// </summary>
    private bool AtlasMapIsLoading { get { return _atlasMapEntryWorld != null; } }
    /// <summary>
    /// Place names appear once the Places phase is reached, before units, which stay hidden until
    /// loading fully ends.
    /// </summary>
    private bool AtlasMapShowPlaces {
        get { return !AtlasMapIsLoading || _atlasMapEntryPhase == AtlasMapEntryPhase.Places; }
    }
    private bool AtlasMapShowUnits { get { return !AtlasMapIsLoading; } }

    /// <summary>
    /// Two worlds match only if both are non-null and their seed, size, cultivation flag and id
    /// (compared ordinally) all agree, so two nulls do not match.
    /// </summary>
    private static bool SameAtlasMapEntryWorld(WorldData a, WorldData b) {
        return a != null && b != null &&
               a.seed == b.seed &&
               a.width == b.width &&
               a.height == b.height &&
               a.isCultivation == b.isCultivation &&
               string.Equals(a.worldId, b.worldId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Cancelling first disposes any enumerator still running from an earlier entry before the new
    /// world takes its place. After that, cached map output, hit cells and label data are dropped
    /// and the renderer is released, so nothing from the old world is drawn or hit-tested. The
    /// viewport is at least 1×1 even if the screen reports zero.
    /// </summary>
    private void StartAtlasMapEntry(WorldData world) {
        CancelAtlasMapEntry();
        _atlasMapEntryWorld = world;
        _atlasMapEntryPhase = AtlasMapEntryPhase.Blank;
        BeginAtlasMapEntryMotion();
        _atlasMapEntryPresented = false;
        _map = null;
        _mapHitCells = null;
        _mapLabelBounds.Clear();
        _countryLabelAnchors.Clear();
        MapMilitaryOverlay.InvalidateHits();
        _atlasAmbientMotion.Release();
        MapVisualRenderer.Release();
        ResetMapView();
        _mapViewSeed = world.seed;
        _mapViewWidth = world.width;
        _mapViewHeight = world.height;
        _atlasMapWorldId = world.worldId;
        _atlasMapCultivation = world.isCultivation;
        _mapViewportWidth = Mathf.Max(1, Screen.width);
        _mapViewportHeight = Mathf.Max(1, Screen.height);
    }

    /// <summary>
    /// Runs one step of the entry per presented frame. The first step creates the progressive
    /// preparation enumerator. Each later step calls MoveNext, and a true Current means a drawable
    /// stage is ready: the viewport is rendered, the phase becomes Terrain, and the reveal clock
    /// starts on the first such stage only. When the enumerator ends, country label anchors are
    /// computed and the phase becomes Places. The step after that cancels the entry, which ends
    /// loading.
    /// </summary>
    private void AdvanceAtlasMapEntry() {
        // Clearing the flag here means the next step waits until the caller marks another frame as
        // presented.
        if (!AtlasMapIsLoading || !_atlasMapEntryPresented) { return; }
        _atlasMapEntryPresented = false;
        try {
            if (_atlasMapEntryPhase == AtlasMapEntryPhase.Places) {
                CancelAtlasMapEntry();
                return;
            }
            if (_atlasMapEntryPreparation == null) {
                // Layer 3 is kept only for a cultivation world outside tab 2; in every other case
                // it falls back to layer 0 before preparation starts.
                if (!_atlasMapEntryWorld.isCultivation || _tab == 2) {
                    if (_mapLayer == 3) { _mapLayer = 0; }
                }
                _atlasMapEntryPreparation = MapVisualRenderer.PrepareWorldProgressively(
                    _atlasMapEntryWorld, _mapLayer, _selectedId).GetEnumerator();
            }
            if (_atlasMapEntryPreparation.MoveNext()) {
                // A false Current means a step that did work but has nothing new to show, so the
                // phase and map stay as they are.
                if (_atlasMapEntryPreparation.Current) {
                    if (_atlasMapEntryRevealStartedAt < 0f) {
                        _atlasMapEntryRevealStartedAt = Time.unscaledTime;
                    }
                    _map = MapVisualRenderer.RenderViewport(
                        CurrentMapView, _mapViewportWidth, _mapViewportHeight);
                    _atlasMapEntryPhase = AtlasMapEntryPhase.Terrain;
                }
                return;
            }
            _atlasMapEntryPreparation.Dispose();
            _atlasMapEntryPreparation = null;
            UpdateCountryLabelAnchors(_atlasMapEntryWorld);
            _atlasMapEntryPhase = AtlasMapEntryPhase.Places;
        } catch (Exception ex) {
            CancelAtlasMapEntry();
            _map = null;
            ReleaseAtlasMapEntryMotion();
            MapVisualRenderer.Release();
            _localMessage = "地图载入失败：" + ex.Message;
            Debug.LogWarning(_localMessage);
        }
    }

    /// <summary>
    /// Safe to call when nothing is loading. Resetting the phase to Ready and the world to null
    /// makes AtlasMapIsLoading false.
    /// </summary>
    private void CancelAtlasMapEntry() {
        if (_atlasMapEntryPreparation != null) {
            _atlasMapEntryPreparation.Dispose();
        }
        _atlasMapEntryPreparation = null;
        _atlasMapEntryWorld = null;
        _atlasMapEntryPhase = AtlasMapEntryPhase.Ready;
        _atlasMapEntryPresented = false;
    }

    /// <summary>
    /// Draws the scroll paper behind the map only on Repaint and only when there is no world or the
    /// world is a cultivation world. With no world, a fixed opening view is used in place of the
    /// current map view.
    /// </summary>
    private void DrawAtlasBlankMap(WorldData world) {
        if (Event.current.type != EventType.Repaint) { return; }
        if (world != null && !world.isCultivation) { return; }
        if (!EnsureMapScrollArtwork()) { return; }

        Rect map = new Rect(0f, 0f, _atlasWidth, _atlasHeight);
        Rect view = world == null
            ? new Rect(-0.25f, -0.13f, AtlasOpeningViewSpan, AtlasOpeningViewSpan)
            : CurrentMapView;
        GUI.DrawTexture(ScrollSheetRect(ScrollWorldRect(map, view)), _mapScrollSheet,
            ScaleMode.StretchToFill, true);
        DrawAtlasMapEntryMotion(map, world);
    }

    /// <summary>
    /// The motion stays active while loading, for the reveal duration after the reveal starts, and
    /// while the bridge is running but no world or snapshot has arrived yet.
    /// </summary>
    private bool AtlasMapEntryMotionActive {
        get {
            return
                AtlasMapIsLoading ||
                (_atlasMapEntryRevealStartedAt >= 0f &&
                 Time.unscaledTime - _atlasMapEntryRevealStartedAt < AtlasMapEntryRevealDuration) ||
                (World == null && _snapshot == null && _bridge != null && _bridge.Running);
        }
    }

    /// <summary>
    /// Gives 0 before the reveal starts, then the elapsed fraction clamped to 1. For example, half
    /// the reveal duration after the start gives 0.5.
    /// </summary>
    private float AtlasMapEntryRevealProgress {
        get {
            return _atlasMapEntryRevealStartedAt >= 0f ? Mathf.Clamp01(
                (Time.unscaledTime - _atlasMapEntryRevealStartedAt) / AtlasMapEntryRevealDuration) : 0f;
        }
    }

    private void BeginAtlasMapEntryMotion() {
        _atlasMapEntryMotionStartedAt = Time.unscaledTime;
        // -1 marks "reveal not started"; AdvanceAtlasMapEntry sets the real time when the first
        // terrain stage arrives.
        _atlasMapEntryRevealStartedAt = -1f;
    }

    /// <summary>
    /// Frees the render texture as soon as the motion ends, even on frames that draw no overlay.
    /// </summary>
    private void UpdateAtlasMapEntryMotion() {
        if (!AtlasMapEntryMotionActive) { ReleaseAtlasMapEntryMotionTexture(); }
    }

    /// <summary>
    /// Renders the entry shader into an off-screen texture and draws it over the part of the
    /// viewport that the scroll world rect covers. It skips non-Repaint events and non-cultivation
    /// worlds, and frees the texture once the motion is no longer active.
    /// </summary>
    private void DrawAtlasMapEntryMotion(Rect viewport, WorldData world) {
        if (Event.current.type != EventType.Repaint) { return; }
        if (!AtlasMapEntryMotionActive) { ReleaseAtlasMapEntryMotionTexture(); return; }
        if (world != null && !world.isCultivation) { return; }
        if (!EnsureMapScrollArtwork()) { return; }
        if (_atlasMapEntryMotionUnavailable) { return; }
        // The material is created lazily. A missing or unsupported shader sets the unavailable
        // flag, and nothing resets that flag, so the lookup is not retried.
        if (_atlasMapEntryMotionMaterial == null) {
            Shader shader = Resources.Load<Shader>("AtlasMapEntryMotion");
            if (shader == null || !shader.isSupported) { _atlasMapEntryMotionUnavailable = true; return; }
            _atlasMapEntryMotionMaterial = new Material(shader) {
                name = "Atlas entry ink and drifting light", hideFlags = HideFlags.HideAndDontSave
            };
        }

        Rect view = world == null
            ? new Rect(-0.25f, -0.13f, AtlasOpeningViewSpan, AtlasOpeningViewSpan)
            : CurrentMapView;
        Rect world_rect = ScrollWorldRect(viewport, view);
        // The clip is the overlap of the scroll world rect and the viewport; with no overlap
        // nothing is drawn.
        Rect clip = Rect.MinMaxRect(Mathf.Max(world_rect.xMin, viewport.xMin), Mathf.Max(world_rect.yMin, viewport.yMin),
            Mathf.Min(world_rect.xMax, viewport.xMax), Mathf.Min(world_rect.yMax, viewport.yMax));
        if (clip.width <= 0f || clip.height <= 0f) { return; }

        // Texture width is capped at 2048 and height keeps the screen aspect. For example, a
        // 2560×1440 screen gives 2048 × round(1440×2048/2560) = 2048×1152.
        int width = Mathf.Clamp(Screen.width, 1, 2048);
        int height = Mathf.Max(1, Mathf.RoundToInt(Screen.height * width / (float)Mathf.Max(1, Screen.width)));
        // The texture is rebuilt only when its size no longer matches, for example after a screen
        // resize.
        if (_atlasMapEntryMotionTexture == null ||
            _atlasMapEntryMotionTexture.width != width || _atlasMapEntryMotionTexture.height != height) {
            ReleaseAtlasMapEntryMotionTexture();
            _atlasMapEntryMotionTexture = new RenderTexture(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) {
                name = "Atlas entry presentation only", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave
            };
            _atlasMapEntryMotionTexture.Create();
        }

        Material material = _atlasMapEntryMotionMaterial;
        material.SetTexture("_ScrollPaper", _mapScrollSheet);
        material.SetVector("_PaperRect", new Vector4(ScrollMapArea.x, ScrollMapArea.y, ScrollMapArea.width, ScrollMapArea.height));
        material.SetVector("_MapView", new Vector4(view.x, view.y, view.width, view.height));
        material.SetFloat("_MapAspect", world_rect.height / Mathf.Max(1f, world_rect.width));
        material.SetFloat("_EntryClock", Time.unscaledTime - _atlasMapEntryMotionStartedAt);
        // -1 tells the shader the reveal has not begun; after that it gets the 0–1 progress.
        material.SetFloat("_RevealProgress", _atlasMapEntryRevealStartedAt < 0f
            ? -1f : AtlasMapEntryRevealProgress);
        // Ambient ink stays fully opaque while loading or before the reveal, then fades out along
        // a smoothstep of the reveal progress.
        material.SetFloat("_AmbientOpacity", AtlasMapIsLoading || _atlasMapEntryRevealStartedAt < 0f
            ? 1f : 1f - Mathf.SmoothStep(0f, 1f, AtlasMapEntryRevealProgress));

        // The previous render target and GUI colour are saved so the blit and the clipped draw
        // leave IMGUI state as they found it, even on an exception.
        RenderTexture previous = RenderTexture.active;
        Color previous_color = GUI.color;
        try {
            Graphics.Blit(Texture2D.whiteTexture, _atlasMapEntryMotionTexture, material);
            RenderTexture.active = previous;
            GUI.color = Color.white;
            GUI.BeginClip(clip);
            try {
                // Offsetting by the clip position keeps the texture aligned to the full viewport
                // while only the clipped part shows.
                GUI.DrawTexture(new Rect(viewport.position - clip.position, viewport.size),
                    _atlasMapEntryMotionTexture, ScaleMode.StretchToFill, true);
            } finally { GUI.EndClip(); }
        } finally { RenderTexture.active = previous; GUI.color = previous_color; }
    }

    private void ReleaseAtlasMapEntryMotionTexture() {
        if (_atlasMapEntryMotionTexture == null) { return; }
        _atlasMapEntryMotionTexture.Release();
        Destroy(_atlasMapEntryMotionTexture);
        _atlasMapEntryMotionTexture = null;
    }

    /// <summary>
    /// Frees the texture and the material and resets the reveal clock. The unavailable flag is left
    /// as it is.
    /// </summary>
    private void ReleaseAtlasMapEntryMotion() {
        ReleaseAtlasMapEntryMotionTexture();
        if (_atlasMapEntryMotionMaterial != null) { Destroy(_atlasMapEntryMotionMaterial); }
        _atlasMapEntryMotionMaterial = null;
        _atlasMapEntryRevealStartedAt = -1f;
    }

    /// <summary>
    /// Does nothing in wallpaper mode. It pauses a running, unpaused simulation, resets the view to
    /// the whole unit square, and requests a build only when no renderer exists, so an existing
    /// renderer's map is shown again.
    /// </summary>
    private void EnterNativeMapPreview()
    {
        if (_wallpaperMode)
            return;
        if (World != null && !World.isPaused && _bridge != null && _bridge.Running)
            Send("pause");
        _nativeMapPreview = true;
        _nativeMapView = new Rect(0f, 0f, 1f, 1f);
        _nativeDragButton = -1;
        _nativeMapNeedsBuild = _nativeMapRenderer == null;
        _nativeMapError = "";
        _atlasMenu = AtlasMenu.None;
    }

    /// <summary>
    /// Drops the preview renderer, stores 0 for the startup-preview preference so the next launch
    /// does not open the preview, and restarts the simulation services.
    /// </summary>
    private void LeaveNativeMapPreview()
    {
        _nativeMapPreview = false;
        _nativeDragButton = -1;
        ReleaseNativeMapPreview();
        PlayerPrefs.SetInt(NativePreviewStartupPreference, 0);
        PlayerPrefs.Save();
        StartSimulationServices(null);
    }

    /// <summary>
    /// Builds at most once per request. The flag is cleared before building, so a failed build is
    /// reported through _nativeMapError rather than retried every frame.
    /// </summary>
    private void UpdateNativeMapPreview()
    {
        if (!_nativeMapPreview || !_nativeMapNeedsBuild)
            return;
        _nativeMapNeedsBuild = false;
        try
        {
            if (_nativeMapRenderer == null)
                _nativeMapRenderer = new Mapgen4GpuRenderer();
            _nativeMapRenderer.BuildOriginal(_nativeSeed);
            _nativeMapError = "";
        }
        catch (Exception ex)
        {
            _nativeMapError = "原版地图生成失败：" + ex.Message;
            Debug.LogException(ex);
        }
    }

    private void GenerateNativeMap(bool randomSeed)
    {
        // The random path takes one linear congruential step and masks it to 30 bits, which keeps
        // the value in 0..1073741823 and replaces 0 with 1. For example, seed 1 gives 1664525 +
        // 1013904223 = 1015568748, which the mask leaves unchanged.
        if (randomSeed)
        {
            _nativeSeed = (_nativeSeed * 1664525 + 1013904223) & 0x3FFFFFFF;
            if (_nativeSeed == 0)
                _nativeSeed = 1;
            _nativeSeedText = _nativeSeed.ToString();
        }
        else if (!int.TryParse(_nativeSeedText, out _nativeSeed)
                 || _nativeSeed < 1 || _nativeSeed > 1073741824)
        {
            _nativeMapError = "请输入 1～1073741824 的种子。";
            return;
        }
        // A new seed also resets zoom and pan to the full map.
        _nativeMapView = new Rect(0f, 0f, 1f, 1f);
        _nativeMapError = "";
        _nativeMapNeedsBuild = true;
    }

    /// <summary>
    /// Draws the whole preview screen in scaled units and restores the GUI matrix, colour and font
    /// in finally, including on the early return after the exit button.
    /// </summary>
    private void DrawNativeMapPreview()
    {
        Matrix4x4 matrix = GUI.matrix;
        Color color = GUI.color;
        Font font = GUI.skin.font;
        // The UI scales with a 900-pixel reference height, bounded between
        // 0.85 and 1.8. The layout below works in these scaled units.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.85f, 1.8f);
        float width = Screen.width / scale;
        float height = Screen.height / scale;
        try
        {
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.skin.font = _font;
            GUI.color = new Color32(24, 29, 33, 255);
            GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            EnsureNativeMapStyles();
            // Under 780 scaled units wide, the exit button moves to the first row and the seed
            // controls go to a second row, so the toolbar is 82 units tall instead of 42.
            bool compact = width < 780f;
            Rect toolbar = new Rect(16f, AtlasWindowGap, width - AtlasPrimaryControlHeight, compact ? 82f : 42f);
            bool exit = false;
            GUILayout.BeginArea(toolbar);
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label("Mapgen4 · 原版", _nativeTitleStyle, GUILayout.Width(174f));
            if (compact)
            {
                GUILayout.FlexibleSpace();
                exit = AtlasTextLayout.Button("返回模拟", _nativeControlStyle, GUILayout.Width(104f), GUILayout.Height(34f));
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
                GUILayout.BeginHorizontal();
            }
            AtlasTextLayout.Label("种子", _nativeTextStyle, GUILayout.Width(38f), GUILayout.Height(34f));
            _nativeSeedText = GUILayout.TextField(_nativeSeedText, _nativeControlStyle, GUILayout.Width(108f), GUILayout.Height(34f));
            if (AtlasTextLayout.Button("生成", _nativeControlStyle, GUILayout.Width(66f), GUILayout.Height(34f)))
                GenerateNativeMap(false);
            if (AtlasTextLayout.Button("换一张", _nativeControlStyle, GUILayout.Width(80f), GUILayout.Height(34f)))
                GenerateNativeMap(true);
            if (AtlasTextLayout.Button("复位", _nativeControlStyle, GUILayout.Width(66f), GUILayout.Height(34f)))
                _nativeMapView = new Rect(0f, 0f, 1f, 1f);
            GUILayout.FlexibleSpace();
            if (!compact)
                exit = AtlasTextLayout.Button("返回模拟", _nativeControlStyle, GUILayout.Width(104f), GUILayout.Height(34f));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            if (exit)
            {
                LeaveNativeMapPreview();
                return;
            }

            // The map is the largest centred square that fits below the toolbar, with 44 units
            // left for the hint line, and is never smaller than AtlasPrimaryControlHeight.
            float side = Mathf.Max(AtlasPrimaryControlHeight, Mathf.Min(width - AtlasPrimaryControlHeight, height - toolbar.yMax - 44f));
            Rect map = new Rect((width - side) * 0.5f, toolbar.yMax + 8f, side, side);
            HandleNativeMapInput(map);
            if (_nativeMapRenderer != null && !_nativeMapNeedsBuild && string.IsNullOrEmpty(_nativeMapError))
            {
                if (Event.current.type == EventType.Repaint)
                {
                    // Renders at physical pixel size (side × scale) so the texture is not upscaled
                    // by the GUI matrix.
                    RenderTexture texture = _nativeMapRenderer.RenderOriginalView(_nativeMapView,
                        Mathf.RoundToInt(side * scale), Mathf.RoundToInt(side * scale));
                    GUI.DrawTexture(map, texture, ScaleMode.StretchToFill, false);
                    _atlasAmbientMotion.DrawClouds(map, _nativeMapView, _nativeSeed, 1f, 0);
                }
            }
            else
            {
                AtlasText.Label(map, string.IsNullOrEmpty(_nativeMapError) ? "正在生成原版地图…" : _nativeMapError, _nativeHintStyle);
            }
            // The zoom factor is the inverse of the view width; for example, a view width of 0.25
            // shows "4.0×".
            string hint = (1f / _nativeMapView.width).ToString("0.0") + "×  ·  滚轮缩放  ·  右键拖动";
            if (!string.IsNullOrEmpty(_nativeMapError))
                hint = _nativeMapError;
            AtlasText.Label(new Rect(16f, map.yMax + 5f, width - AtlasPrimaryControlHeight, 25f), hint, _nativeHintStyle);
        }
        finally
        {
            GUI.matrix = matrix;
            GUI.color = color;
            GUI.skin.font = font;
        }
    }

    /// <summary>
    /// The view is a square inside the unit square. Scrolling zooms about the cursor, and right or
    /// middle dragging pans. Every change is clamped so the view never leaves the map.
    /// </summary>
    private void HandleNativeMapInput(Rect map)
    {
        Event e = Event.current;
        if (e.type == EventType.ScrollWheel && map.Contains(e.mousePosition))
        {
            Vector2 local = e.mousePosition - map.position;
            Vector2 normalized = new Vector2(local.x / map.width, local.y / map.height);
            // Anchor is the map point under the cursor. Placing the resized view so that point
            // stays under the cursor makes the zoom follow the mouse.
            Vector2 anchor = _nativeMapView.position + Vector2.Scale(normalized, _nativeMapView.size);
            // Each wheel step scales the width by 1.18. For example, width 0.5 with delta −1 gives
            // about 0.424, while zooming out past the full map is clamped back to 1.
            float size = Mathf.Clamp(_nativeMapView.width * Mathf.Pow(1.18f, e.delta.y),
                0.104166664f, 1f);
            _nativeMapView = new Rect(Mathf.Clamp(anchor.x - normalized.x * size, 0f, 1f - size),
                Mathf.Clamp(anchor.y - normalized.y * size, 0f, 1f - size), size, size);
            e.Use();
        }
        else if (e.type == EventType.MouseDown && map.Contains(e.mousePosition)
                 && (e.button == 1 || e.button == 2))
        {
            _nativeDragButton = e.button;
            e.Use();
        }
        else if (e.type == EventType.MouseDrag && e.button == _nativeDragButton)
        {
            float wrappingWidth = _nativeMapView.width;
            _nativeMapView.x = Mathf.Clamp(_nativeMapView.x - e.delta.x / map.width * wrappingWidth, 0f, 1f - wrappingWidth);
            _nativeMapView.y = Mathf.Clamp(_nativeMapView.y - e.delta.y / map.height * wrappingWidth, 0f, 1f - wrappingWidth);
            e.Use();
        }
        else if (e.type == EventType.MouseUp && e.button == _nativeDragButton)
        {
            _nativeDragButton = -1;
            e.Use();
        }
    }

    /// <summary>
    /// Styles are created once, and the title style being set stands for all four. The text and
    /// hint styles derive from the title style, so its colour is set before they are copied.
    /// </summary>
    private void EnsureNativeMapStyles()
    {
        if (_nativeTitleStyle != null)
            return;
        _nativeTitleStyle = new GUIStyle(GUI.skin.label)
        {
            font = _font,
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft
        };
        AtlasUiArtwork.SetLabelTextColor(_nativeTitleStyle, Color.white);
        _nativeControlStyle = new GUIStyle(GUI.skin.button)
        {
            font = _font,
            fontSize = 16,
            alignment = TextAnchor.MiddleCenter
        };
        _nativeTextStyle = new GUIStyle(_nativeTitleStyle)
        {
            fontSize = 16,
            fontStyle = FontStyle.Normal
        };
        _nativeHintStyle = new GUIStyle(_nativeTextStyle)
        {
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true
        };
        AtlasUiArtwork.SetLabelTextColor(_nativeHintStyle, new Color32(191, 201, 208, 255));
    }

    private void ReleaseNativeMapPreview()
    {
        if (_nativeMapRenderer != null)
            _nativeMapRenderer.Dispose();
        _nativeMapRenderer = null;
    }
    /// <summary>
    /// Reloads the name font whenever the cached one is missing or has another name, then falls
    /// back to the map font and then the UI font if loading fails.
    /// </summary>
    private Font MapNameFont {
        get {
            if (_mapNameFont == null || _mapNameFont.name != "LXGWWenKaiTC-Bold") {
                Font f = Resources.Load<Font>("Fonts/MapNames/LXGWWenKaiTC-Bold");
                if (f != null) { _mapNameFont = f; }
            }
            return _mapNameFont ?? _mapFont ?? _font;
        }
    }

    /// <summary>
    /// Lays out and queues country names and war badges. Every living country with a layout for
    /// this zoom adds its bounds to _mapLabelBounds, even off-screen, but only labels overlapping
    /// the map are queued for drawing.
    /// </summary>
    private void DrawCountryLabels(Rect mapRect, WorldData world) {
        if (world == null || world.cells == null || world.countries == null) { return; }
        _mapLabelBounds.Clear();
        EnsureCountryNameLayouts(world, mapRect.size);
        ReserveCountryNameLandmarks(mapRect);
        float view_zoom = MapZoom;
        bool cultivation = MapVisualRenderer.IsCultivationAtlas;
        EnsureCountryDetailNameLayouts(world, mapRect.size, view_zoom);
        _mapLabelStyle.font = MapNameFont;
        _mapLabelStyle.fontStyle = FontStyle.Normal;
        var names = new List<CountryNameScreen>();
        // Larger territories come first and ties are broken by id, so bounds are added in a stable
        // order.
        foreach (var c in world.countries.Where(c => c != null).OrderByDescending(c => c.territoryCount).ThenBy(c => c.id)) {
            CountryNameLayout layout;
            if (!c.isAlive || !TryCountryNameLayout(c.id, view_zoom, out layout)) { continue; }
            // On the cultivation atlas, text grows relative to the layout's zoom band and is
            // capped at 1.7. For example, zoom 4 with band 2 gives 2, which is capped to 1.7.
            // Other atlases scale directly with zoom.
            float text_zoom = cultivation ? Mathf.Min(view_zoom / layout.zoomBand, 1.7f) : view_zoom;
            Vector2 centre = MapPointToScreen(layout.center, mapRect);
            _mapLabelStyle.fontSize = Mathf.Max(1, Mathf.RoundToInt(layout.fontSize * text_zoom));
            Rect r = CountryNameControlBounds(layout.text, _mapLabelStyle.fontSize, centre, text_zoom);
            Vector2 metric = CountryNameMetric(layout.text).size * (_mapLabelStyle.fontSize / 100f)
                           + Vector2.one * 4f * text_zoom;
            _mapLabelBounds.Add(new Rect(centre - metric * 0.5f, metric));
            if (r.Overlaps(mapRect)) {
                names.Add(new CountryNameScreen { country = c, layout = layout, rect = r });
            }
        }
        // On tab 2 with a history frame, the highlighted country is the history selection instead
        // of the normal selection.
        int selected_country_id = _tab == 2 && _historyFrame != null ? _historyCountryId : _selectedId;
        foreach (var name in names) {
            CountryData c = name.country;
            CountryNameLayout layout = name.layout;
            Rect r = name.rect;
            float text_zoom = cultivation ? Mathf.Min(view_zoom / layout.zoomBand, 1.7f) : view_zoom;
            // The font size is set again because _mapLabelStyle is shared and was last sized for a
            // different country in the first loop.
            _mapLabelStyle.fontSize = Mathf.Max(1, Mathf.RoundToInt(layout.fontSize * text_zoom));
            DrawMapLabel(r, layout.text, _mapLabelStyle,
                c.id == selected_country_id ? MapSelectedTextInk : MapTextInk);
            // War badges appear only on cultivation worlds outside tab 2 with the military overlay
            // on, for countries with an enemy list or a war record. Each badge is placed against
            // the bounds collected so far and then added to them so later badges avoid it.
            if (world.isCultivation && _tab != 2 && _atlasShowMilitary &&
                ((c.atWarWith != null && c.atWarWith.Length > 0) ||
                 (world.wars != null && world.wars.Any(w => w != null && (w.attackerId == c.id || w.defenderId == c.id))))) {
                Rect badge = MapMilitaryOverlay.WarBadgeBounds(r, mapRect, _mapLabelBounds, view_zoom);
                MapMilitaryOverlay.DrawWarBadge(badge, view_zoom, _white);
                _mapLabelBounds.Add(badge);
            }
        }
    }
    /// <summary>
    /// Starts a frame's name layer by clearing queued names and label bounds and deferring the
    /// military tooltip until the names are drawn.
    /// </summary>
    private void BeginMapNameLayer() { _mapNameDraws.Clear(); _mapLabelBounds.Clear(); MapMilitaryOverlay.DeferMapTooltip(); }
    private void DrawMapLabel(Rect rect, string text, GUIStyle style, Color ink, float opacity = 1f) {
        // Font, size and weight are captured now because the style object is shared and is changed
        // again before the layer is drawn. Labels drawn with _mapLabelStyle count as country
        // names.
        _mapNameDraws.Add(new MapNameDraw { rect = rect, text = text, style = style, font = style.font, fontSize = style.fontSize, fontStyle = style.fontStyle, ink = ink, opacity = opacity, country = style == _mapLabelStyle });
    }
    private void DrawMapNameLayer(Rect mapRect) {
        Color old_color = GUI.color, old_content_color = GUI.contentColor;
        bool old_enabled = GUI.enabled;
        GUI.BeginClip(mapRect);
        try {
            GUI.enabled = true;
            GUI.contentColor = Color.white;
            // Pass 0 draws non-country labels and pass 1 draws country names, so country names end
            // up on top.
            for (int pass = 0; pass < 2; pass++) {
                foreach (MapNameDraw item in _mapNameDraws) {
                    if (item.country != (pass == 1)) { continue; }
                    GUIStyle style = item.style;
                    Color old = style.normal.textColor;
                    Font old_font = style.font;
                    int old_size = style.fontSize;
                    FontStyle old_weight = style.fontStyle;
                    try {
                        style.font = item.font;
                        style.fontSize = item.fontSize;
                        style.fontStyle = item.fontStyle;
                        // On the cultivation atlas the default map ink is replaced by a fixed dark
                        // colour; other inks are kept.
                        Color ink = MapVisualRenderer.IsCultivationAtlas && item.ink == MapTextInk ?
                            new Color32(24, 39, 33, 255) : item.ink;
                        AtlasUiArtwork.SetLabelTextColor(style, ink);
                        GUI.color = new Color(1f, 1f, 1f, item.opacity);
                        Rect local = item.rect;
                        local.position -= mapRect.position;
                        AtlasText.Label(local, item.text, style);
                    } finally { style.font = old_font; style.fontSize = old_size; style.fontStyle = old_weight; AtlasUiArtwork.SetLabelTextColor(style, old); }
                }
            }
        } finally {
            GUI.EndClip();
            // The queue is emptied even if drawing throws, so names never carry over to the next
            // frame.
            _mapNameDraws.Clear();
            GUI.color = old_color; GUI.contentColor = old_content_color; GUI.enabled = old_enabled;
        }
        // The deferred tooltip is drawn after all names so it appears above them.
        MapMilitaryOverlay.DrawDeferredMapTooltip();
    }
}
}
