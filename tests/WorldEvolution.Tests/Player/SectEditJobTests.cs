/*
 * Edits a sect, its memories and the world background, and runs sect diplomacy, each from the
 * player's start. Most tests go through Play, which first selects 万妖谷 with SelectWanyao on a fresh
 * copy of the small world. Where an action needs confirmation, the script shows the prompt first
 * and then confirms it. The asserts look for each message anywhere in the output and check the
 * final state on the last screen.
 */
using Xunit;

namespace WorldEvolution.Tests.Player;

/// <summary>Editing a sect, its memories and the shared background, and sect diplomacy, run the way a person would.</summary>
public class SectEditJobTests
{
    // The small world (seed 7) holds 万妖谷, which borders 沧澜阁 and 五尾山 but not 九华山; the world overview stays open (its search field is text field #1).
    static readonly string[] SelectWanyao = ["wait 8", "click 开始游玩", "click 世界概览", "click 宗门", "focus AtlasWorldSearch", "type 万妖", "wait 0.3", "click 万妖谷", "wait 1"];

    /// <summary>
    /// Each call creates and disposes its own run, so no test sees another's saved changes.
    /// </summary>
    static string Play(params string[] lines)
    {
        using var run = PlayerRun.WithWorld();
        return run.Play([.. SelectWanyao, .. lines]);
    }

    [Fact]
    public void EditingASectRefusesAnEmptyNameAndSavesNamePathAndNumbers()
    {
        // Three Backspaces empty the name field before the first listing, which must show the
        // empty-name refusal. Field 5, under the advanced numbers, is cleared and set to 9999.
        var output = Play("click 编辑宗门设定", "wait 1", "focus 2", "key Backspace", "key Backspace", "key Backspace", "wait 0.3", "screen",
            "type 紫霄宫", "click 魔道", "click 高级数值", "scroll 780 400 300", "wait 0.3", "focus 5", "key Backspace", "key Backspace", "key Backspace", "type 9999",
            "click 保存修改", "wait 2", "screen");
        Assert.Contains("名称不能为空。", output);
        var screen = PlayerRun.LastScreen(output);
        Assert.Contains("修改已保存。", screen);
        Assert.Matches(@"label\s+紫霄宫\s+@", screen);
        Assert.Matches(@"label\s+9999\s+@", screen);
        Assert.Contains("✓ 魔道", screen);
    }

    [Fact]
    public void MemoriesAreAddedEditedAndDeletedAfterConfirmation()
    {
        // A memory is added, then edited by appending text and toggling its enabled switch, so the
        // list shows it as not enabled. It is then deleted after the confirmation prompt, leaving
        // zero memories.
        var output = Play("click 展开资料", "wait 0.3", "scroll 770 450 1000", "wait 0.3", "click 查看与管理宗门记忆", "click 管理宗门记忆", "wait 0.5",
            "focus AtlasMemoryText", "type 曾于北境击退魔修", "click 保存记忆", "wait 2", "screen",
            "click 曾于北境击退魔修", "wait 0.3", "focus AtlasMemoryText", "type ，名震一方", "click 启用此记忆", "click 保存记忆", "wait 2", "screen",
            "click 曾于北境击退魔修，名震一方", "wait 0.3", "click 删除所选记忆", "wait 0.3", "screen", "click 删除记忆", "wait 2", "screen");
        Assert.Contains("记忆已添加。", output);
        Assert.Contains("记忆已修改。", output);
        Assert.Contains("未启用", output);
        Assert.Contains("删除所选记忆？", output);
        var screen = PlayerRun.LastScreen(output);
        Assert.Contains("记忆已删除。", screen);
        Assert.Contains("0 条记忆", screen);
    }

    [Fact]
    public void TheSharedBackgroundIsEditedFromTheWorldOverview()
    {
        using var run = PlayerRun.WithWorld();
        var output = run.Play("wait 8", "click 开始游玩", "click 世界概览", "click 世界背景", "click 编辑世界背景", "wait 0.5", "screen",
            "focus AtlasWorldBackground", "type 灵潮初起。", "click 保存修改", "wait 2", "screen");
        // The editor opens on the world's own background, not on an empty draft.
        Assert.Matches(@"textarea\s+人族与妖族诸宗并立", output);
        var screen = PlayerRun.LastScreen(output);
        Assert.Contains("世界背景已保存。", screen);
        // The typed text is appended after the existing background, which ends with "既定结局。".
        Assert.Matches(@"label\s+人族与妖族[^\n]*既定结局。灵潮初起。", screen);
    }

    [Fact]
    public void ImmediateDiplomacyReachesTheServiceAndARefusedWarShowsWhy()
    {
        // Relations are improved and an alliance is made with 沧澜阁. War on 九华山 is refused because
        // the two sects share no border. War on 五尾山 is declared and then stopped by a ceasefire.
        var output = Play("click 天道干预", "wait 0.5", "click 对方宗门", "focus 2", "type 沧澜", "click 沧澜阁", "click 改善与沧澜阁的关系", "wait 2", "screen",
            "click 天道干预", "click 促成结盟", "click 与沧澜阁结盟", "wait 2", "screen",
            "click 天道干预", "click 宣战", "click 宣战对象", "focus 2", "type 九华", "click 九华山", "click 向九华山宣战", "click 立即宣战", "wait 2", "screen",
            "click 宣战对象", "focus 2", "type 五尾", "click 五尾山", "click 向五尾山宣战", "click 立即宣战", "wait 2", "screen",
            "click 天道干预", "click 停战", "click 与五尾山立即停战", "wait 2", "screen");
        Assert.Contains("双方关系各提高 25。", output);
        Assert.Contains("结为盟友", output);
        Assert.Contains("双方没有接壤地区。", output);
        Assert.Contains("与 五尾山 交战", output);
        Assert.Contains("停战", PlayerRun.LastScreen(output));
        Assert.Contains("暂无交战", PlayerRun.LastScreen(output));
    }

    [Fact]
    public void IndependenceAndNextMonthsWarAreConfirmedThenCarriedBySnapshot()
    {
        // Independence asks for confirmation before it takes effect. Next month's war is then set
        // on the policy tab and also asks for confirmation.
        var output = Play("click 天道干预", "wait 0.5", "click 地区独立", "click 使云舟灵境独立", "wait 0.3", "screen", "click 确认独立", "wait 2", "screen",
            "click 天道干预", "click 安排下月方针", "click 下月方针 · 培养修士", "focus 2", "type 宣战", "click 宣战", "click 目标宗门", "focus 2", "type 沧澜", "click 沧澜阁",
            "click 安排下月宣战 · 沧澜阁", "wait 0.3", "screen", "click 安排下月宣战", "wait 2", "click 天道干预", "wait 0.5", "screen");
        Assert.Contains("使云舟灵境独立？", output);
        Assert.Contains("叛离万妖谷", output);
        Assert.Contains("安排下月宣战？", output);
        // The scheduled war must still show as pending when the intervention pane is reopened.
        Assert.Contains("待执行：下月宣战 → 沧澜阁", PlayerRun.LastScreen(output));
    }
}
