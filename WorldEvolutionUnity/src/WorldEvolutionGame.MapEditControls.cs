/*
 * Draws the map editor's immediate-mode GUI controls and the sect memory panes. It also loads
 * heightmap and image files from disk. Each GUI pass, the controls read and write the shared
 * _mapEdit* fields that hold the current tool, selection and style settings. Actions are packed
 * into BridgeCommand objects and passed to SubmitAtlasMapEdit. The imports validate and convert
 * files, report errors through _mapEditFeedback, and free their textures in finally blocks. The
 * memory editor compares pending-request state and _localMessage between passes to decide when to
 * show a result and when to drop a new-draft prompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WorldEvolution.Unity
{
public sealed partial class WorldEvolutionGame : MonoBehaviour
{
    /// <summary>
    /// Shows one of two tabs chosen by _mapEditAnnotationTab: 0 is text labels and 1 is images.
    /// Clicking a tab also switches _mapEditTool to that tab's select tool, so the map's click
    /// behaviour matches the visible tab.
    /// </summary>
    private void DrawAtlasMapEditAnnotations()
    {
        GUILayout.BeginHorizontal();
        if (AtlasTextLayout.Button("文字", _mapEditAnnotationTab == 0 ? _mapEditSelectedToolButton : _mapEditToolButton, GUILayout.Height(32f))) { _mapEditAnnotationTab = 0; _mapEditTool = "label_select"; }
        if (AtlasTextLayout.Button("图片", _mapEditAnnotationTab == 1 ? _mapEditSelectedToolButton : _mapEditToolButton, GUILayout.Height(32f))) { _mapEditAnnotationTab = 1; _mapEditTool = "image_select"; }
        GUILayout.EndHorizontal();
        if (_mapEditAnnotationTab == 0)
        {
            // The id is captured before the picker runs so that LoadAtlasMapEditLabel is called
            // only on the pass where the picker actually changed the selection. On other passes it
            // is not called, so edits typed into the fields are not overwritten.
            int previousLabel = _mapEditLabelId;
            // A null mapLabels list is treated as empty. Options are keyed by label id, and 0 is
            // reserved by the picker for "nothing selected".
            MapEditPicker("标注", ref _mapEditLabelId, (World.mapLabels ?? new MapLabelData[0]).Select(l => new KeyValuePair<int, string>(l.id, l.text)));
            if (previousLabel != _mapEditLabelId) LoadAtlasMapEditLabel();
            MapEditText("文字", ref _mapEditLabelText);
            MapEditSlider("字号", ref _mapEditLabelSize, 10f, 72f, "0");
            GUILayout.BeginHorizontal();
            _mapEditBold = AtlasTextLayout.Toggle(_mapEditBold, "粗体", _atlasNavigationToggle);
            _mapEditItalic = AtlasTextLayout.Toggle(_mapEditItalic, "斜体", _atlasNavigationToggle);
            GUILayout.EndHorizontal();
            MapEditToolRow(new[] { "地图选择", "新建标注", "移动标注" }, new[] { "label_select", "label_place", "object_move" });
            if (AtlasTextLayout.Button(_mapEditAdvanced ? "▼ 文字样式" : "▶ 文字样式", _buttonStyle, GUILayout.Height(30f))) _mapEditAdvanced = !_mapEditAdvanced;
            if (_mapEditAdvanced)
            {
                // _mapEditFont alternates between 0 and 1 through 1 - x. Any value other than 0 is
                // shown as the second font, and clicking then sets it to 1 - x.
                if (AtlasTextLayout.Button(_mapEditFont == 0 ? "字体 · 楷体" : "字体 · 黑体", _buttonStyle, GUILayout.Height(30f))) _mapEditFont = 1 - _mapEditFont;
                MapEditText("文字颜色", ref _mapEditLabelColor);
                MapEditText("描边颜色", ref _mapEditOutlineColor);
                MapEditSlider("描边", ref _mapEditOutlineWidth, 0f, 4f, "0.0");
                MapEditSlider("旋转", ref _mapEditRotation, -180f, 180f, "0");
                // Curve drawing reuses _mapEditRiverDraft as its point buffer. The buffer is
                // cleared here so that points from an earlier river or curve are not carried into
                // the label's curve.
                if (AtlasTextLayout.Button("绘制文字曲线", _buttonStyle, GUILayout.Height(30f))) { _mapEditTool = "label_curve"; _mapEditRiverDraft.Clear(); }
                // The apply button appears only while the curve tool is active. It sends the same
                // label_update command as the save button, which carries the drafted points.
                if (_mapEditTool == "label_curve" && AtlasTextLayout.Button("应用曲线", _buttonStyle, GUILayout.Height(30f))) SubmitAtlasMapEdit(AtlasMapEditLabelCommand("label_update"));
            }
            // Save and delete need an existing label; an id of 0 or less means none is selected.
            if (_mapEditLabelId > 0)
            {
                if (AtlasTextLayout.Button("保存标注", _accentButtonStyle, GUILayout.Height(34f))) SubmitAtlasMapEdit(AtlasMapEditLabelCommand("label_update"));
                if (AtlasTextLayout.Button("删除标注", _buttonStyle, GUILayout.Height(30f))) { SubmitAtlasMapEdit(new BridgeCommand { action = "label_remove", objectId = _mapEditLabelId }); return; }
            }
        }
        else
        {
            int previousImage = _mapEditImageId;
            MapEditPicker("图片", ref _mapEditImageId, (World.mapImages ?? new MapImageData[0]).Select(i => new KeyValuePair<int, string>(i.id, i.name)));
            if (previousImage != _mapEditImageId) LoadAtlasMapEditImage();
            if (AtlasTextLayout.Button("导入图片", _accentButtonStyle, GUILayout.Height(34f))) ImportAtlasMapEditImage();
            if (!string.IsNullOrEmpty(_mapEditImageData)) AtlasTextLayout.Label(_mapEditImageName + " · 点击地图放置", _mutedStyle);
            MapEditToolRow(new[] { "地图选择", "放置图片", "移动图片" }, new[] { "image_select", "image_place", "object_move" });
            MapEditSlider("缩放", ref _mapEditImageScale, 0.1f, 5f, "0.0");
            MapEditSlider("透明度", ref _mapEditImageOpacity, 0.05f, 1f, "0.00");
            MapEditSlider("旋转", ref _mapEditRotation, -180f, 180f, "0");
            _mapEditImageVisible = AtlasTextLayout.Toggle(_mapEditImageVisible, "显示图片", _atlasNavigationToggle);
            GUILayout.BeginHorizontal();
            AtlasTextLayout.Label("图层", _mutedStyle);
            // The layer flips between 0 and 1 in the same way as the font toggle.
            if (AtlasTextLayout.Button(_mapEditImageLayer == 0 ? "地表" : "上层", _buttonStyle, GUILayout.Height(30f))) _mapEditImageLayer = 1 - _mapEditImageLayer;
            GUILayout.EndHorizontal();
            if (_mapEditImageId > 0)
            {
                if (AtlasTextLayout.Button("保存图片属性", _accentButtonStyle, GUILayout.Height(34f))) SubmitAtlasMapEdit(AtlasMapEditImageCommand("image_update"));
                // The copy is built from the current image settings as a create command. It is
                // offset by 0.025 on each axis and capped at 1: for example, x 0.5 becomes 0.525,
                // while x 0.99 becomes 1.0.
                if (AtlasTextLayout.Button("复制图片", _buttonStyle, GUILayout.Height(30f))) { var copy = AtlasMapEditImageCommand("image_create"); copy.x = Math.Min(1, copy.x + .025); copy.y = Math.Min(1, copy.y + .025); SubmitAtlasMapEdit(copy); }
                if (AtlasTextLayout.Button("删除图片", _buttonStyle, GUILayout.Height(30f))) SubmitAtlasMapEdit(new BridgeCommand { action = "image_remove", objectId = _mapEditImageId });
            }
        }
    }

    /// <summary>
    /// Checks run in order: river selection, then the point-drawing tools, then any brush tool,
    /// then a generic hint for every other tool.
    /// </summary>
    private string AtlasMapEditHint()
    {
        if (_mapEditTool == "river_select") return "拖动控制点改河道；框选多个点可一起移动。Alt＋点击加点，Delete 删除。";
        if (_mapEditTool == "river_draw" || _mapEditTool == "label_curve") return "左键依次放置控制点，完成后保存。右键拖动地图，滚轮缩放。";
        if (IsAtlasMapEditBrush(_mapEditTool)) return "左键拖动涂绘，松开保存一笔。Ctrl＋滚轮改笔刷；右键拖动地图。";
        return "左键点击地图选择或放置。右键拖动地图，滚轮缩放。";
    }

    /// <summary>
    /// labels and tools are parallel arrays; button i sets tools[i]. tools must be at least as long
    /// as labels.
    /// </summary>
    private void MapEditToolRow(string[] labels, string[] tools)
    {
        GUILayout.BeginHorizontal();
        for (var index = 0; index < labels.Length; index++)
            if (AtlasTextLayout.Button(labels[index], _mapEditTool == tools[index] ? _mapEditSelectedToolButton : _mapEditToolButton, GUILayout.Height(34f)))
            {
                // Switching tools drops any half-drawn stroke and the pointer-down flag, so a drag
                // begun under the old tool does not continue under the new one.
                _mapEditTool = tools[index]; _mapEditStroke.Clear(); _mapEditPointerDown = false;
                if (_mapEditTool == "sect_create") _mapEditName = "新宗门";
                if (_mapEditTool == "province_create") _mapEditName = "新灵境";
                if (_mapEditTool == "river_draw") { _mapEditName = "新河流"; _mapEditRiverDraft.Clear(); }
                if (_mapEditTool == "treasure") _mapEditName = "天外灵宝";
                // Region tools restart with no draft region.
                if (_mapEditTool == "province_paint" || _mapEditTool == "region_select" || _mapEditTool == "province_center") _mapEditRegionDraftId = 0;
                if (_mapEditTool == "ownership" || _mapEditTool == "sect_move" || _mapEditTool == "sect_select")
                {
                    // Ownership and sect tools prefill the name with the currently chosen
                    // country's name when that country exists. Otherwise the name is left
                    // unchanged.
                    var country = (World.countries ?? new CountryData[0]).FirstOrDefault(c => c.id == _mapEditCountryId); if (country != null) _mapEditName = country.name;
                }
            }
        GUILayout.EndHorizontal();
    }

    private void MapEditText(string label, ref string value)
    {
        AtlasTextLayout.Label(label, _mutedStyle);
        // A null value is edited as an empty string, and the result is written back through ref.
        value = GUILayout.TextField(value ?? "", _inputStyle, GUILayout.Height(31f));
    }

    /// <summary>
    /// Draws a caption with the current number above a slider. The returned value is always clamped
    /// into minimum..maximum: a stored 100 with range 10–72 comes back as 72 on this pass.
    /// </summary>
    private void MapEditSlider(string label, ref float value, float minimum, float maximum, string format = "0")
    {
        // Both styles are created together on first use, because they derive from _mutedStyle.
        // Checking the first one therefore covers both.
        if (_mapEditSliderCaption == null)
        {
            _mapEditSliderCaption = new GUIStyle(_mutedStyle) { wordWrap = false };
            _mapEditSliderNumber = new GUIStyle(_mapEditSliderCaption) { alignment = TextAnchor.MiddleRight };
        }
        GUILayout.Space(5f);
        GUILayout.BeginHorizontal();
        AtlasTextLayout.Label(label, _mapEditSliderCaption, GUILayout.Width(120f), GUILayout.Height(23f));
        GUILayout.FlexibleSpace();
        AtlasTextLayout.Label(value.ToString(format), _mapEditSliderNumber, GUILayout.Width(62f), GUILayout.Height(23f));
        GUILayout.EndHorizontal();
        value = GUILayout.HorizontalSlider(Mathf.Clamp(value, minimum, maximum), minimum, maximum);
    }

    /// <summary>
    /// Shows a dropdown. At most one picker is open at a time, tracked by _mapEditPickerKey holding
    /// that picker's label, and clicking the header toggles it. Choosing the empty entry sets value
    /// to 0. The scroll view is min(170, (count + 1) * 32) tall: 3 options give 128, and 10 give
    /// 170. All pickers share one scroll position.
    /// </summary>
    private void MapEditPicker(string label, ref int value, IEnumerable<KeyValuePair<int, string>> source, string empty = "请选择")
    {
        // value is copied into a local because a ref parameter cannot be captured by a lambda. If
        // no option matches, FirstOrDefault returns a default pair with Key 0, so the header shows
        // the empty text.
        var options = source.ToList(); var selectedId = value; var selected = options.FirstOrDefault(o => o.Key == selectedId);
        AtlasTextLayout.Label(label, _mutedStyle);
        if (AtlasTextLayout.Button((selected.Key == 0 ? empty : selected.Value) + " ▼", _buttonStyle, GUILayout.Height(32f))) _mapEditPickerKey = _mapEditPickerKey == label ? null : label;
        if (_mapEditPickerKey != label) return;
        _mapEditPickerScroll = GUILayout.BeginScrollView(_mapEditPickerScroll, GUILayout.Height(Mathf.Min(170f, (options.Count + 1) * 32f)));
        if (AtlasTextLayout.Button(empty, _buttonStyle, GUILayout.Height(28f))) { value = 0; _mapEditPickerKey = null; }
        foreach (var option in options)
            if (AtlasTextLayout.Button(option.Value, value == option.Key ? _accentButtonStyle : _buttonStyle, GUILayout.Height(28f))) { value = option.Key; _mapEditPickerKey = null; _mapEditRegionDraftId = 0; }
        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Picks a grayscale image and samples it once per world cell, at the cell centre, with
    /// bilinear filtering. Each sample's grayscale is scaled to a 0–100 height and rounded. For
    /// example, with a world width of 200, column 0 samples u = 0.0025. The current sea threshold
    /// is sent with the heights.
    /// </summary>
    private void ImportAtlasMapEditHeight()
    {
        Texture2D texture = null;
        try
        {
            var path = MapEditorFilePicker.Select("选择灰度高度图"); if (string.IsNullOrEmpty(path)) return;
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length > 16 * 1024 * 1024) throw new IOException("高度图不能超过16 MB。");
            // A 2×2 texture is a placeholder; LoadImage replaces its size with the decoded image's
            // size.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes) || texture.width > 8192 || texture.height > 8192) throw new IOException("请选择有效的PNG或JPG高度图。");
            int[] heights = new int[World.width * World.height];
            for (int py = 0; py < World.height; py++)
                for (int px = 0; px < World.width; px++)
                    heights[py * World.width + px] = Mathf.RoundToInt(texture.GetPixelBilinear((px + .5f) / World.width, 1 - (py + .5f) / World.height).grayscale * 100f);
            SubmitAtlasMapEdit(new BridgeCommand { action = "height_import", heights = heights, amount = _mapEditSeaThreshold });
        }
        catch (Exception exception) { _mapEditFeedback = exception.Message; }
        finally { if (texture != null) Destroy(texture); }
    }

    /// <summary>
    /// Loads a PNG or JPG and shrinks it so its longest side is at most 1024. It re-encodes the
    /// result as PNG and stores it as a base64 data URI in _mapEditImageData. It then switches to
    /// image_place, so the next map click places the image.
    /// </summary>
    private void ImportAtlasMapEditImage()
    {
        Texture2D texture = null;
        Texture2D resized = null;
        RenderTexture target = null;
        try
        {
            var path = MapEditorFilePicker.Select("选择地图图片"); if (string.IsNullOrEmpty(path)) return;
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length > 16 * 1024 * 1024) throw new IOException("地图图片不能超过16 MB。");
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg") throw new IOException("请选择PNG或JPG图片。");
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes) || texture.width > 8192 || texture.height > 8192) throw new IOException("图片格式或尺寸无效。");
            // The scale is never above 1, so small images are kept at their size. A 4000×2000
            // image gets 0.256 and becomes 1024×512.
            var width = texture.width; var height = texture.height; float scale = Mathf.Min(1, 1024f / Mathf.Max(width, height));
            if (scale < 1)
            {
                width = Mathf.Max(1, Mathf.RoundToInt(width * scale)); height = Mathf.Max(1, Mathf.RoundToInt(height * scale));
                target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(texture, target);
                // The active render texture is restored in finally so that later rendering is not
                // left targeting the temporary texture.
                var previous = RenderTexture.active;
                try { RenderTexture.active = target; resized = new Texture2D(width, height, TextureFormat.RGBA32, false); resized.ReadPixels(new Rect(0, 0, width, height), 0, 0); resized.Apply(false, false); }
                finally { RenderTexture.active = previous; }
            }
            bytes = (resized == null ? texture : resized).EncodeToPNG();
            // The 3 MB limit applies to the encoded PNG, not to the source file.
            if (bytes.Length > 3 * 1024 * 1024) throw new IOException("图片压缩后仍超过3 MB，请缩小图片后再试。");
            _mapEditImageData = "data:image/png;base64," + Convert.ToBase64String(bytes);
            _mapEditImageName = Path.GetFileNameWithoutExtension(path);
            _mapEditTool = "image_place";
        }
        catch (Exception exception) { _mapEditFeedback = exception.Message; }
        finally { if (target != null) RenderTexture.ReleaseTemporary(target); if (texture != null) Destroy(texture); if (resized != null) Destroy(resized); }
    }
    /// <summary>
    /// Shows a country's memory count and enabled count, with a button that opens the editor. With
    /// no memories the button passes null. The button label changes while an unsaved draft exists.
    /// Clicking a card opens the editor on that memory.
    /// </summary>
    private void DrawAtlasMemories(CountryData country)
    {
        EnsureAtlasMemoryStyles();
        if (country == null)
        {
            AtlasTextLayout.Label("请先选择一个宗门。", _bodyStyle);
            return;
        }
        var memories = AtlasOrderedMemories(country);
        AtlasTextLayout.Label(
            memories.Length.ToString() + " 条记忆 · " + memories.Count(m => m.enabled).ToString() + " 条已启用",
            _mutedStyle);
        GUILayout.Space(8f);
        var manageLabel = _memoryDirty ? "继续编辑草稿" : "管理宗门记忆";
        if (AtlasTextLayout.Button(manageLabel, _accentButtonStyle, GUILayout.Height(42f)))
            OpenAtlasMemoryEditor(memories.FirstOrDefault());
        GUILayout.Space(10f);
        if (memories.Length == 0)
            AtlasTextLayout.Label("这个宗门尚未形成记忆。可在管理窗口新增。", _bodyStyle);
        foreach (var memory in memories)
        {
            if (DrawAtlasMemoryCard(memory, false, true))
                OpenAtlasMemoryEditor(memory);
            GUILayout.Space(8f);
        }
    }

    /// <summary>
    /// Edits the selected country's memories. When the country changes, it resets the scroll
    /// position, the new-draft prompt and the result text. Each pass it detects whether a pending
    /// memory request has just finished and picks up result messages. It then lays out the list and
    /// the form side by side or stacked, depending on the width.
    /// </summary>
    private void DrawAtlasEditMemory()
    {
        EnsureAtlasMemoryStyles();
        var country = SelectedCountry();
        if (country == null)
        {
            AtlasTextLayout.Label("所选宗门已不可用，请重新选择宗门。", _bodyStyle);
            if (AtlasTextLayout.Button("返回宗门", _buttonStyle, GUILayout.Height(42f))) CloseAtlasPane();
            return;
        }
        if (_atlasMemoryListCountryId != country.id)
        {
            _atlasMemoryListCountryId = country.id;
            _atlasMemoryListScroll = Vector2.zero;
            _atlasMemoryNewDraftRevision = -1;
            _atlasMemoryObservedMessage = _localMessage;
            _atlasMemoryResult = null;
        }
        var waiting = HasPending(PendingKind.Memory);
        // completed is true only on the first pass after the pending memory request clears,
        // because _atlasMemoryAwaitingReply is updated immediately afterwards.
        var completed = _atlasMemoryAwaitingReply && !waiting;
        _atlasMemoryAwaitingReply = waiting;
        // A message is recorded as the result only when it starts with one of the two prefixes.
        // Other messages are still marked as observed, so they are not checked again.
        if (_atlasMemoryObservedMessage != _localMessage || completed)
        {
            _atlasMemoryObservedMessage = _localMessage;
            if (!string.IsNullOrEmpty(_localMessage)
                && (_localMessage.StartsWith("记忆已") || _localMessage.StartsWith("操作未保存")))
                _atlasMemoryResult = _localMessage;
        }
        // The new-draft prompt is dropped once the draft is no longer dirty, or once its revision
        // differs from the one recorded when the prompt was requested.
        if (!_memoryDirty || _atlasMemoryNewDraftRevision != _memoryRevision)
            _atlasMemoryNewDraftRevision = -1;
        var operationBusy = _snapshot != null && _snapshot.busy;
        var paused = World != null && World.isPaused;
        var wasEnabled = GUI.enabled;
        var memories = AtlasOrderedMemories(country);

        GUILayout.BeginHorizontal();
        AtlasTextLayout.Label(country.name ?? "未命名宗门", _bodyStyle, GUILayout.ExpandWidth(true));
        AtlasTextLayout.Label(waiting ? "等待结果…" : operationBusy ? "推演处理中" : paused ? "已暂停" : "演化中", _mutedStyle, GUILayout.Width(100f));
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);
        var newDraftPending = _atlasMemoryNewDraftRevision >= 0;
        // Escape cancels the prompt only while the GUI is enabled. Event.Use consumes the key so
        // that other controls do not also react to it.
        if (newDraftPending
            && GUI.enabled
            && Event.current.type == EventType.KeyDown
            && Event.current.keyCode == KeyCode.Escape)
        {
            _atlasMemoryNewDraftRevision = -1;
            newDraftPending = false;
            Event.current.Use();
        }
        if (newDraftPending)
            DrawAtlasMemoryNewDraftPrompt(waiting);

        const float minListWidth = 240f;
        const float minMemorySheetHeight = 164f;
        const float comfortableListHeight = 285f;
        // The available width never drops below 240, even in a very narrow drawer.
        var available = Mathf.Max(minListWidth, AtlasDrawerRect.width - AtlasControlHeight);
        var wideLayout = available >= 620f;
        // The layout is wide at 620 or more. The list then gets 34% of the width, clamped to
        // 230–270, so 700 gives 238.
        var listWidth = wideLayout
            ? Mathf.Clamp(available * 0.34f, 230f, 270f)
            : available;
        // In the wide layout, the drawer height minus 265 is clamped to 190–285: a 500 drawer
        // gives 235. In the narrow layout the list is fixed at 164.
        var listHeight = wideLayout
            ? Mathf.Clamp(AtlasDrawerRect.height - 265f, 190f, comfortableListHeight)
            : minMemorySheetHeight;
        // The list and form are disabled while the new-draft prompt is open. The list is also
        // disabled while a reply is awaited.
        GUI.enabled = wasEnabled && !newDraftPending;
        if (wideLayout)
            GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(listWidth));
        AtlasTextLayout.Label("已有记忆 · " + memories.Length.ToString(), _headingStyle);
        GUILayout.Space(8f);
        var wasListEnabled = GUI.enabled;
        GUI.enabled = wasListEnabled && !waiting;
        _atlasMemoryListScroll = GUILayout.BeginScrollView(_atlasMemoryListScroll, false, false, GUILayout.Height(listHeight), GUILayout.ExpandWidth(true));
        if (memories.Length == 0)
            AtlasTextLayout.Label("暂无记忆\n填写内容后保存，即可新增。", _mutedStyle);
        foreach (var memory in memories)
        {
            var isCurrentMemory = _selectedMemory != null && _selectedMemory.id == memory.id;
            if (DrawAtlasMemoryCard(memory, isCurrentMemory, false))
            {
                // Keyboard focus is cleared before switching memories, so a focused text field
                // does not keep showing the previous memory's text.
                GUI.FocusControl(null);
                _atlasMemoryResult = null;
                SelectMemory(memory);
            }
            GUILayout.Space(8f);
        }
        GUILayout.EndScrollView();
        GUILayout.Space(8f);
        if (AtlasTextLayout.Button("＋ 新增记忆", _buttonStyle, GUILayout.Height(42f)))
            RequestAtlasNewMemoryDraft();
        GUI.enabled = wasListEnabled;
        GUILayout.EndVertical();
        if (wideLayout)
        {
            GUILayout.Space(14f);
            // The divider is 1 pixel wide and 88 taller than the list, so that it also spans the
            // heading and the add button.
            Rect divider = GUILayoutUtility.GetRect(1f, listHeight + 88f, GUILayout.Width(1));
            DrawPanel(divider, AtlasSoft);
            GUILayout.Space(14f);
        }
        else
        {
            GUILayout.Space(16f);
        }
        GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
        var detailWidth = wideLayout ? available - listWidth - AtlasControlHeight + 1f : available;
        DrawAtlasMemoryForm(waiting, operationBusy, paused, detailWidth);
        GUILayout.EndVertical();
        if (wideLayout)
            GUILayout.EndHorizontal();
        // GUI.enabled is restored to its value on entry, so the disabling done here does not leak
        // into the panes drawn afterwards.
        GUI.enabled = wasEnabled;
    }
}
}
