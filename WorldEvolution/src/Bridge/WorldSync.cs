/*
 * Carries one synchronisation record with sequence numbers, per-area revision counters and
 * optional geography, cell, owner-change and event payloads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorldEvolution.Bridge;

/// <summary>
/// Payloads marked WhenWritingNull are left out of the JSON when null, while the Has and Full flags
/// are always written.
/// </summary>
internal sealed record WorldSync(
    int Version,
    long Sequence,
    long BaseSequence,
    Guid WorldId,
    bool Full,
    long GeographyRevision,
    long OwnershipRevision,
    long ProvinceRevision,
    long PaletteRevision,
    bool HasGeography,
    bool HasCells,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Geography,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int[]? Cells,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CellOwnerChange[]? OwnerChanges,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Events,
    bool EventsAreFull,
    int EventBaseCount);
