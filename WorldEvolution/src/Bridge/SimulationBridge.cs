/*
 * Turns a WorldState into a JSON state element plus a WorldSync that says what changed since the
 * previous capture. Geography arrays, land mask, lakes and river geometry are snapshotted and
 * compared on each call to decide whether geography JSON is sent again. Cell ownership goes out
 * whole on a structural change or when more than a quarter of cells changed, and otherwise as
 * per-cell deltas. Palette and events are tracked incrementally, and all revisions come from one
 * shared clock. Reset clears the snapshot so the next Capture starts a complete stream.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using WorldEvolution.App.AI;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Bridge;

public sealed record MonthDecisionBatch(IReadOnlyDictionary<int, CountryDecision> Decisions, IReadOnlyList<JevCountryDecisionRecord> Records);

/// <summary>Owns the bridge's reusable JSON stream.</summary>
internal sealed class WorldSnapshotStream
{
    /// <summary>
    /// Names are camelCase so they match both the converted CLR names in ArrayProperties and the
    /// serializer's property names in the resolver modifier.
    /// </summary>
    static readonly HashSet<string> GeographyNames = new(StringComparer.Ordinal) { "elevation", "temperature", "moisture", "biomes", "landforms", "ecoBiomes", "snowCover", "rivers", "riverDownstream", "riverFlow", "waterBodyIds", "provinceIds", "lakes", "mapEcoOverrides", "mapRiverErasedCells", "mapRivers", "mapLabels", "mapImages", "mapDistricts", "novelOrigin" };
    /// <summary>
    /// Only array-typed listed properties are cloned and compared element-wise; lakes and river
    /// geometry get their own snapshots below.
    /// </summary>
    static readonly PropertyInfo[] ArrayProperties = typeof(WorldState).GetProperties().Where(p => p.PropertyType.IsArray && GeographyNames.Contains(JsonNamingPolicy.CamelCase.ConvertName(p.Name))).ToArray();
    static readonly JsonSerializerOptions DynamicJson = Options(false), GeographyJson = Options(true);
    /// <summary>
    /// Builds one of two WorldState contracts: geography keeps only the listed names, while dynamic
    /// drops them plus cells and events, which WorldSync carries as ownership rows and event
    /// slices.
    /// </summary>
    static JsonSerializerOptions Options(bool geography)
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(type =>
        {
            if (type.Type != typeof(WorldState)) return;
            // Iterates backwards so RemoveAt never shifts a property that has not been visited
            // yet.
            for (var index = type.Properties.Count - 1; index >= 0; index--)
            {
                var name = type.Properties[index].Name;
                var isGeometry = GeographyNames.Contains(name);
                var remove = geography ? !isGeometry : isGeometry || name is "cells" or "events";
                if (remove) type.Properties.RemoveAt(index);
            }
        });
        return new(BridgeProtocol.Json) { TypeInfoResolver = resolver };
    }
    readonly Dictionary<PropertyInfo, Array> _arrays = new();
    /// <summary>Starts a fresh stream after loading a different world file.</summary>
    internal void Reset() { _source = null; _owners = null; _arrays.Clear(); _land = null; }
    WorldState? _source;
    Guid _worldId;
    int _seed, _width, _height, _editRevision, _geometryVersion, _coastVersion, _ecologyVersion;
    int[]? _owners;
    bool[]? _land;
    string _authoredRiverGeometry = "";
    LakeState[] _lakes = Array.Empty<LakeState>();
    JsonElement _geography;
    int _eventCount;
    Guid _lastEventId;
    long _sequence, _geographyRevision, _ownershipRevision, _provinceRevision, _paletteRevision;
    (int OwnerId, string Color)[] _palette = Array.Empty<(int, string)>();
    /// <summary>
    /// Every revision counter takes its value from this one clock, so revisions of different
    /// families are ordered against each other.
    /// </summary>
    long _revisionClock = DateTime.UtcNow.Ticks;

    /// <summary>Publishes only dirty map families while keeping frequently changing states numeric.</summary>
    internal (JsonElement State, WorldSync Sync) Capture(WorldState world)
    {
        // A structural change: first capture, after Reset, or a different cell count, world id or
        // size; it forces full ownership and events.
        var geographyChanged = _owners is null || _owners.Length != world.Cells.Length || world.WorldId != _worldId || world.Width != _width || world.Height != _height;
        var sourceChanged = !ReferenceEquals(_source, world);
        var provinceChanged = geographyChanged || !ArrayEqual(Cached("ProvinceIds"), world.ProvinceIds);
        var geometryChanged = geographyChanged || !GeographyMatches(world);
        // Geography JSON is also reissued for a new world instance or a new edit revision, but
        // those alone do not bump the geography or province revision.
        var geography = geometryChanged || provinceChanged || sourceChanged || _editRevision != world.MapEditRevision;
        if (geography)
        {
            _geography = JsonSerializer.SerializeToElement(world, GeographyJson);
            // Clones the arrays so later in-place edits to the world's arrays still show up as
            // differences.
            foreach (var property in ArrayProperties) _arrays[property] = (Array)((Array)property.GetValue(world)!).Clone();
            // The land mask treats a cell as land when its owner value is zero or more.
            _land = world.Cells.Select(owner => owner >= 0).ToArray();
            _lakes = world.Lakes.Select(lake => new LakeState { Id = lake.Id, Cells = [.. lake.Cells], SurfaceElevation = lake.SurfaceElevation, OutletCell = lake.OutletCell, Inflow = lake.Inflow, Evaporation = lake.Evaporation }).ToArray();
            _authoredRiverGeometry = RiverGeometry(world);
        }
        if (geometryChanged) _geographyRevision = ++_revisionClock;
        if (provinceChanged) _provinceRevision = ++_revisionClock;
        // The first sync is complete; later ownership rows are deltas, or the full payload when more than a quarter of the cells changed.
        List<CellOwnerChange>? changes = null; int[]? ownerTensor = null;
        if (geographyChanged)
        {
            _owners = (int[])world.Cells.Clone(); ownerTensor = _owners; _ownershipRevision = ++_revisionClock;
        }
        else
        {
            // Collects every cell whose owner differs from the last snapshot, created lazily so an
            // unchanged map allocates nothing.
            for (var cell = 0; cell < world.Cells.Length; cell++) if (_owners![cell] != world.Cells[cell])
            {
                    (changes ??= []).Add(new(cell, world.Cells[cell]));
                }
            if (changes is not null)
            {
                _owners = (int[])world.Cells.Clone(); _ownershipRevision = ++_revisionClock;
                // Example: with 1000 cells, 300 changes exceed 250, so the full tensor is sent and
                // the deltas are dropped.
                if (changes.Count > world.Cells.Length / 4) { ownerTensor = _owners; changes = null; }
            }
        }

        var palette = world.Countries.Select(c => (c.Id, c.Color)).ToArray();
        if (geographyChanged || !_palette.AsSpan().SequenceEqual(palette)) { _palette = palette; _paletteRevision = ++_revisionClock; }
        // Restarts when the list shrank or the event at the last known position has a different
        // id, meaning earlier events were replaced rather than appended.
        var eventRestart = geographyChanged || sourceChanged || world.Events.Count < _eventCount || _eventCount > 0 && world.Events[_eventCount - 1].Id != _lastEventId;
        var eventStart = eventRestart ? 0 : _eventCount;
        var newEvents = eventRestart || world.Events.Count > eventStart ? JsonSerializer.SerializeToElement(world.Events.Skip(eventStart).ToArray(), BridgeProtocol.Json) : (JsonElement?)null;
        var previous = _sequence;
        // A base sequence of 0 on a structural change tells the receiver there is no earlier state
        // to apply deltas to.
        var sync = new WorldSync(1, ++_sequence, geographyChanged ? 0 : previous, world.WorldId, geographyChanged, _geographyRevision, _ownershipRevision, _provinceRevision, _paletteRevision, geography, ownerTensor is not null, geography ? _geography : null, ownerTensor, changes?.ToArray(), newEvents, eventRestart, eventStart);
        _eventCount = world.Events.Count;
        _lastEventId = _eventCount == 0 ? Guid.Empty : world.Events[^1].Id;
        _source = world; _worldId = world.WorldId; _seed = world.Seed; _width = world.Width; _height = world.Height; _editRevision = world.MapEditRevision;
        _geometryVersion = world.MapGeometryVersion; _coastVersion = world.CoastlineVersion; _ecologyVersion = world.EcologyVersion;
        return (JsonSerializer.SerializeToElement(world, DynamicJson), sync);
    }

    /// <summary>
    /// Looks up a snapshot by CLR property name; returns null before the first geography capture.
    /// </summary>
    Array? Cached(string name) => _arrays.FirstOrDefault(pair => pair.Key.Name == name).Value;
    /// <summary>
    /// Null or mismatched element types count as unequal, so an unknown state is treated as
    /// changed.
    /// </summary>
    static bool ArrayEqual(Array? a, Array? b) => a switch
    {
        int[] left when b is int[] right => left.AsSpan().SequenceEqual(right),
        double[] left when b is double[] right => left.AsSpan().SequenceEqual(right),
        bool[] left when b is bool[] right => left.AsSpan().SequenceEqual(right),
        _ => false
    };
    bool GeographyMatches(WorldState world)
    {
        // Cheap scalar and length checks run before any array is scanned.
        if (_seed != world.Seed || _geometryVersion != world.MapGeometryVersion || _coastVersion != world.CoastlineVersion || _ecologyVersion != world.EcologyVersion || _land?.Length != world.Cells.Length) return false;
        foreach (var property in ArrayProperties)
            if (property.Name != "ProvinceIds" && !ArrayEqual(_arrays.GetValueOrDefault(property), (Array?)property.GetValue(world))) return false;
        if (_authoredRiverGeometry != RiverGeometry(world)) return false;
        // Only a flip between land and water counts as geometry; ownership moving between
        // non-negative owners does not.
        for (var i = 0; i < world.Cells.Length; i++) if (_land![i] != (world.Cells[i] >= 0)) return false;
        if (_lakes.Length != world.Lakes.Count) return false;
        for (var i = 0; i < _lakes.Length; i++)
        {
            var a = _lakes[i]; var b = world.Lakes[i];
            if (a.Id != b.Id || a.SurfaceElevation != b.SurfaceElevation || a.OutletCell != b.OutletCell || a.Inflow != b.Inflow || a.Evaporation != b.Evaporation || !a.Cells.SequenceEqual(b.Cells)) return false;
        }
        return true;
    }

    /// <summary>
    /// Authored rivers and erased river cells are compared through their serialized text rather
    /// than field by field.
    /// </summary>
    static string RiverGeometry(WorldState world) => JsonSerializer.Serialize(new
    {
        rivers = world.MapRivers,
        erased = world.MapRiverErasedCells
    }, BridgeProtocol.Json);
}
/// <summary>
/// One changed cell and the owner value it now holds.
/// </summary>
internal sealed record CellOwnerChange(int Cell, int Owner);
