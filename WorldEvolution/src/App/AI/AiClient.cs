/*
 * Defines the records that carry country, memory and reflection data for AI calls, and a gate that
 * disables AI on a world. IsEnabled is never assigned, so it keeps its default false and
 * ApplyReleasePolicy always runs its reset: the world's AI flag goes off, and each country's AI
 * state is cleared.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.App.AI;

public sealed record AiNewCountry(string Id, string Name, string CustomSetting, IReadOnlyList<string> InitialMemories);

public sealed record AiMemorySnapshot
{
    public string Id { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Enabled { get; init; }
    public bool UserEdited { get; init; }
}

public sealed record AiReflectionRequest
{
    public string CountryId { get; init; } = "";
    public string CountryName { get; init; } = "";
    public string WorldBackground { get; init; } = "";
    public string InitialSetting { get; init; } = "";
    public string CurrentState { get; init; } = "";
    public IReadOnlyList<string> ActualEventsSinceLastReflection { get; init; } = [];
    public IReadOnlyList<AiMemorySnapshot> ExistingMemories { get; init; } = [];
    public IReadOnlyList<string> DeletedMemories { get; init; } = [];
}

public sealed record AiMemoryUpdate(string Id, string Text);
public sealed record AiReflectionResult(
    IReadOnlyList<string> NewMemories,
    IReadOnlyList<AiMemoryUpdate> Updates,
    IReadOnlyList<string> DeleteIds,
    AiTokenUsage Tokens);

/// <summary>
/// 关闭用户真实可触发的 AI 调用入口；保留本文件内部代码，方便后续重新开放。
/// </summary>
public static class AiFeatureAvailability
{
    public static readonly bool IsEnabled;
    public const string DisabledMessage = "AI 功能暂未开放，当前使用规则推演。";

    /// <summary>
    /// A null country list returns after only the world flag is reset. Otherwise each country loses
    /// its pending AI setup, and both its current and last applied decisions are checked.
    /// </summary>
    internal static void ApplyReleasePolicy(WorldState world)
    {
        if (IsEnabled)
            return;

        world.AiEnabled = false;
        if (world.Countries is null)
            return;

        foreach (var country in world.Countries)
        {
            country.PendingAiSetup = false;
            ClearLegacyDecisionDiagnostic(country.CurrentPolicy);
            ClearLegacyDecisionDiagnostic(country.LastAppliedPolicy);
        }
    }

    private static void ClearLegacyDecisionDiagnostic(CountryDecision? policy)
    {
        // A null policy or reason yields null rather than true, so nothing changes. Leading
        // whitespace is trimmed first, so a reason starting "  Jev 返回行动 " still matches the
        // ordinal prefix and is blanked.
        if (policy?.Reason?.TrimStart().StartsWith("Jev 返回行动 ", StringComparison.Ordinal) == true)
            policy.Reason = "";
    }
}

internal abstract class SimulatedAiMessageHandler : HttpMessageHandler;
