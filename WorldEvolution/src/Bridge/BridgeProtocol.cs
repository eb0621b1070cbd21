/*
 * Reads and checks typed fields from incoming JSON bridge commands, and defines the response and
 * snapshot records sent back. Each helper reads one property of a command element and either
 * returns it, returns a fallback or null when it is absent, or throws BridgeCommandException
 * carrying a user-facing message. Those exceptions are how validation failures reach the caller.
 * The shared serializer options are used for both directions.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using WorldEvolution.App.AI;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Bridge;

internal sealed class BridgeCommandException : Exception
{
    public BridgeCommandException(string message) : base(message)
    {
    }
}

internal static class BridgeProtocol
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, and the converter writes
    /// enums as their names rather than numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string RequiredString(JsonElement command, string name)
    {
        // A missing property, a non-string value and a whitespace-only string all produce the same
        // error.
        if (!command.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new BridgeCommandException($"字段 {name} 不能为空。");
        }

        return value.GetString()!;
    }

    public static string OptionalString(JsonElement command, string name, string fallback)
    {
        // Only absence yields the fallback. An explicit JSON null is not a String kind, so it
        // throws, while an empty string "" is returned as is.
        if (!command.TryGetProperty(name, out var value))
        {
            return fallback;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : throw new BridgeCommandException($"字段 {name} 必须是文本。");
    }

    public static int RequiredInt(JsonElement command, string name)
    {
        // Fractions such as 3.5 and values beyond Int32 fail TryGetInt32 and are reported as
        // non-integers.
        if (!command.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var result))
        {
            throw new BridgeCommandException($"字段 {name} 必须是整数。");
        }

        return result;
    }

    /// <summary>
    /// Absent gives null, but a present JSON null or a non-integer value throws, so callers can
    /// tell "not sent" from "sent wrong".
    /// </summary>
    public static int? OptionalInt(JsonElement command, string name) =>
        !command.TryGetProperty(name, out var value)
            ? null
            : value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result)
                ? result
                : throw new BridgeCommandException($"字段 {name} 必须是整数。");

    public static long? OptionalLong(JsonElement command, string name) =>
        !command.TryGetProperty(name, out var value)
            ? null
            : value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result)
                ? result
                : throw new BridgeCommandException($"字段 {name} 必须是整数。");

    public static double? OptionalDouble(JsonElement command, string name) =>
        !command.TryGetProperty(name, out var value)
            ? null
            : value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var result) && double.IsFinite(result)
                ? result
                : throw new BridgeCommandException($"字段 {name} 必须是有效数字。");

    public static bool? OptionalBool(JsonElement command, string name)
    {
        if (!command.TryGetProperty(name, out var value))
        {
            return null;
        }

        return value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new BridgeCommandException($"字段 {name} 必须是布尔值。");
    }

    public static int[] OptionalIntArray(JsonElement command, string name,
        int maximumLength)
    {
        // An absent or null field is treated as an empty list rather than an error.
        if (!command.TryGetProperty(name, out var values) || values.ValueKind == JsonValueKind.Null)
        {
            return [];
        }

        // The length is checked before the result array is allocated, so an oversized array is
        // rejected without copying any element.
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > maximumLength)
        {
            throw new BridgeCommandException(
                $"字段 {name} 必须是最多 {maximumLength} 项的整数数组。");
        }

        var result = new int[values.GetArrayLength()];
        var index = 0;
        foreach (var value in values.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
            {
                throw new BridgeCommandException($"字段 {name} 只能包含整数。");
            }

            result[index++] = number;
        }

        return result;
    }

    public static bool ValidMemory(string text) =>
        !string.IsNullOrWhiteSpace(text) &&
        StringInfo.ParseCombiningCharacters(text).Length <= CountryMemory.MaximumCharacters;

    public static void CheckRange(double value, double min, double max, string name)
    {
        // Both bounds are inclusive, so value == min and value == max are accepted.
        if (value < min || value > max)
        {
            throw new BridgeCommandException($"字段 {name} 必须在 {min} 到 {max} 之间。");
        }
    }

    /// <summary>
    /// Matching is on the lower-cased input, so "DeepSeek", "DEEPSEEK" and "deepseek" all select
    /// AiProvider.DeepSeek.
    /// </summary>
    public static AiProvider ParseProvider(string value) => value.ToLowerInvariant() switch
    {
        "jev" => AiProvider.Jev,
        "deepseek" => AiProvider.DeepSeek,
        _ => throw new BridgeCommandException("provider 必须是 jev 或 deepSeek。")
    };
}

internal sealed record BridgeResponse(JsonElement? Id, bool Ok, BridgeSnapshot? Snapshot,
    string? Error = null, string? Event = null, HistoryReplayFrame? History = null,
    IReadOnlyList<AiUsageRecord>? AiCalls = null, AiCallDetail? AiCallDetail = null)
{
    /// <summary>
    /// The arms are tested in order, so a snapshot carrying both Sync and World reports "stream".
    /// </summary>
    public string SnapshotKind => Snapshot switch
    {
        null => "none",
        { Sync: not null } => "stream",
        { World: not null } => "world",
        _ => "empty"
    };
}

/// <summary>
/// Sync is left out of the serialized JSON when null, and all other fields are always written.
/// </summary>
internal sealed record BridgeSnapshot(JsonElement? World, int? SelectedCountryId, int Speed,
    bool Busy, string Status, string LastError,
    IReadOnlyDictionary<string, bool> Keys, IReadOnlyDictionary<string, AiUsageSummary> Usage,
    HistoryRange HistoryRange, IReadOnlyList<JevCountryDecisionRecord> LastDecisionRecords,
    double MonthProgress, bool AiAvailable = false, bool MapEditCanUndo = false,
    bool MapEditCanRedo = false, int MapEditUndoCount = 0, int MapEditRedoCount = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    WorldSync? Sync = null);
