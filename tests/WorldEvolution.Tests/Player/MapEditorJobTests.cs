/*
 * Tests the map editor from the player's start; each test plays its edits after OpenEditor. Play
 * then reads the world.json the service left in the data directory, so each test checks both the
 * messages on screen and the saved world itself. Edits cover brush strokes with undo and redo,
 * sects, regions and districts, rivers and labels, and files taken in through the file dialog.
 */
using UnityEngine;
using WorldEvolution.App.Simulation;
using Xunit;

namespace WorldEvolution.Tests.Player;

/// <summary>The map editor ("地图编辑") run from the player's start on the small world: each edit goes to the service, shows on screen, and is in the world the service saves on quit.</summary>
public class MapEditorJobTests
{
    /// <summary>The opening lines: the welcome modal, the world's loading, the editor opened on the given section.</summary>
    static readonly string[] OpenEditor = ["wait 2", "click 开始游玩", "wait 10", "click 地图编辑", "wait 1"];

    /// <summary>
    /// Returns the listings together with the saved world; the file is read only after run.Play has
    /// returned, once the player has exited or been killed.
    /// </summary>
    static (string[] Screens, WorldState World) Play(PlayerRun run, params string[] lines)
    {
        var output = run.Play([.. OpenEditor, .. lines]);
        var screens = PlayerRun.Screens(output);
        return (screens, WorldStorage.LoadAsync(Path.Combine(run.DataDirectory, "world.json")).GetAwaiter().GetResult());
    }

    [Fact]
    public void BrushStrokeIsSavedThenUndoneAndRedoneWithTheKeys()
    {
        using var run = PlayerRun.WithWorld();
        // A drag paints one stroke. After it, redo is disabled; after ctrl+Z, undo is disabled and
        // redo is enabled; after ctrl+Y, redo is disabled again.
        var (screens, world) = Play(run, "drag 700 360 760 380", "wait 3", "screen", "key ctrl+Z", "wait 3", "screen", "key ctrl+Y", "wait 3", "screen");
        Assert.Contains("地图修改已保存。", screens[0]);
        Assert.Contains("重做 (disabled)", screens[0]);
        Assert.Contains("撤销 (disabled)", screens[1]);
        Assert.DoesNotContain("重做 (disabled)", screens[1]);
        Assert.Contains("重做 (disabled)", screens[2]);
        Assert.Equal(1, world.MapEditRevision);
    }

    [Fact]
    public void SectIsCreatedAndRenamedAndAMoveOutOfItsLandIsRefused()
    {
        using var run = PlayerRun.WithWorld();
        // The sect is renamed, then moved to a point that the test expects lies outside its land.
        // The move is refused, but the new name must still be in the saved world.
        var (screens, world) = Play(run, "click 宗门", "click 新建宗门", "mouse 731 366", "wait 3", "focus 1", "key Backspace", "key Backspace", "key Backspace",
            "type 太乙门", "click 修改宗门名称", "wait 3", "click 迁移驻地", "mouse 1057 538", "wait 3", "screen");
        Assert.Contains("太乙门 ▼", screens[0]);
        Assert.Contains("修改未保存：山门须迁往本宗拥有的地区，先调整领地归属。", screens[0]);
        Assert.Contains(world.Countries, country => country.Name == "太乙门" && country.IsAlive);
    }

    [Fact]
    public void RegionIsCreatedAndNamedAndJoinsANewDistrict()
    {
        using var run = PlayerRun.WithWorld();
        // Saving the region's attributes without changing them is refused with the combined rule
        // message; the district is then drawn with the same drag as the region.
        var (screens, world) = Play(run, "click 灵境", "click 新建灵境", "drag 700 360 730 370", "wait 3", "focus 1", "key Backspace", "key Backspace", "key Backspace",
            "type 云梦泽", "click 保存名称", "wait 3", "click 地区属性", "scroll 270 500 400", "wait 1", "click 保存地区属性", "scroll 270 300 -400", "wait 1", "screen",
            "click 区划", "click 新建区划", "wait 3", "drag 700 360 730 370", "wait 3", "screen");
        Assert.Contains("云梦泽 ▼", screens[0]);
        Assert.Contains("人口上限须不小于人口；防御须在0至100000之间。", screens[0]);
        Assert.Contains("新区划 ▼", screens[1]);
        var region = Assert.Single(world.Provinces, province => province.Name == "云梦泽");
        // The district must hold the new region's id, because its drag covered the same cells as
        // the region.
        Assert.Contains(region.Id, Assert.Single(world.MapDistricts).ProvinceIds);
    }

    [Fact]
    public void RiverIsDrawnAndLabelIsPlacedOnTheMap()
    {
        using var run = PlayerRun.WithWorld();
        // Three mouse points before 完成河流 become the river's three control cells.
        var (screens, world) = Play(run, "click 水系", "click 绘河", "mouse 700 420", "mouse 750 440", "mouse 800 460", "click 完成河流", "wait 3", "screen",
            "click 标注", "focus 1", "key Backspace", "key Backspace", "key Backspace", "type 东海之滨", "click 新建标注", "mouse 900 300", "wait 3", "screen");
        Assert.Contains("新河流 ▼", screens[0]);
        Assert.Contains("删除河流", screens[0]);
        Assert.Contains("东海之滨 ▼", screens[1]);
        Assert.Equal(3, Assert.Single(world.MapRivers).ControlCells.Count);
        Assert.Equal("东海之滨", Assert.Single(world.MapLabels).Text);
    }

    [Fact]
    public void HeightMapAndImageComeThroughTheFileDialog()
    {
        using var run = PlayerRun.WithWorld();
        // A 16×16 greyscale height map: a bright square (land) in a dark sea.
        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        // Pixels with x and y both from 4 to 11 are white; the rest are dark grey at 0.15.
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++) texture.SetPixel(x, y, x is >= 4 and < 12 && y is >= 4 and < 12 ? Color.white : new Color(.15f, .15f, .15f));
        var file = Path.Combine(run.DataDirectory, "高度图.png");
        File.WriteAllBytes(file, texture.EncodeToPNG());
        var (screens, world) = Play(run, "click 高度图导入", "file " + file, "click 选择高度图", "wait 3", "screen",
            "click 标注", "click 图片", "click 导入图片", "wait 1", "mouse 900 300", "wait 3", "screen");
        Assert.Contains("地图修改已保存。", screens[0]);
        Assert.Contains("高度图 ▼", screens[1]);
        // Index of the middle cell in row-major order; a 100×80 world gives 40 × 100 + 50 = 4050.
        int center = world.Height / 2 * world.Width + world.Width / 2;
        // The middle of the map falls in the white square and takes elevation 100. The corner cell
        // falls in the dark border, and its negative value marks sea.
        Assert.Equal(100, world.Elevation[center]);
        Assert.True(world.Cells[0] < 0);
        // The imported image is stored in the world as a PNG data URI.
        Assert.StartsWith("data:image/png;base64,", Assert.Single(world.MapImages).DataUri);
    }
}
