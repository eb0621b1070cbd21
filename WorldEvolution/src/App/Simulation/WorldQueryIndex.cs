/*
 * Each WorldState gets at most one registered index, created by BeginDay and cleared when the
 * returned scope is disposed. The static helpers use that index when one is active and otherwise
 * scan the world's lists directly, so callers get the same answers inside and outside a tick. The
 * index does not watch the world. Code that creates, removes, moves or transfers armies, adds
 * countries or changes province owners during a tick must call the matching instance method so the
 * buckets stay in step. For returns the active index or, if none is active, a fresh unregistered
 * one that no static helper will see.
 */
namespace WorldEvolution.App.Simulation;

/// <summary>
/// Short-lived indexes for one simulation moment.
///
/// While a tick runs, armies and owned provinces are bucketed by province and
/// country, so repeated lookups avoid scanning the whole world.
/// </summary>
internal sealed class WorldQueryIndex
{
    private readonly WorldState _world;
    /// <summary>
    /// Fetched on first use and then kept for the life of this index.
    /// </summary>
    private Dictionary<int, HashSet<int>>? _adjacency;
    /// <summary>
    /// Built lazily by CountryNeighbors and reset to null whenever countries or ownership change,
    /// so the next read rebuilds it.
    /// </summary>
    private Dictionary<int, HashSet<int>>? _countryNeighbors;
    /// <summary>
    /// Rank counter that only increases: an army removed and added again gets a new, later rank.
    /// </summary>
    private int _nextArmyOrder;
    private readonly Dictionary<int, List<FieldArmyState>> _armiesByProvince = new();
    private readonly Dictionary<int, List<FieldArmyState>> _armiesByCountry = new();
    private readonly Dictionary<int, int> _armyOrder = new();
    private readonly Dictionary<int, List<ProvinceState>> _provincesByCountry = new();

    internal Dictionary<int, CountryState> Countries { get; }
    internal Dictionary<int, ProvinceState> Provinces { get; }
    internal Dictionary<int, FieldArmyState> Armies { get; } = new();

    private WorldQueryIndex(WorldState world)
    {
        _world = world;
        // ToDictionary throws on duplicate ids, so a world with repeated country or province ids
        // cannot be indexed.
        Countries = world.Countries.ToDictionary(c => c.Id);
        Provinces = world.Provinces.ToDictionary(p => p.Id);
        foreach (var army in world.Armies)
            AddArmy(army);
        // Run after the armies are added; province buckets do not depend on the army maps.
        RefreshOwnership();
    }

    /// <summary>
    /// Keyed by WorldState reference, and the table does not keep a world alive once nothing else
    /// refers to it.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WorldState, ScopeState> Scopes = new();

    sealed class ScopeState
    {
        internal WorldQueryIndex? Active;
    }

    sealed class DayScope(ScopeState scope) : IDisposable
    {
        public void Dispose() => scope.Active = null;
    }

    internal static WorldQueryIndex? Active(WorldState world) =>
        Scopes.TryGetValue(world, out var scope) ? scope.Active : null;

    /// <summary>
    /// Without an active scope, each call builds a new index by scanning the whole world.
    /// </summary>
    internal static WorldQueryIndex For(WorldState world) => Active(world) ?? new WorldQueryIndex(world);

    /// <summary>
    /// The fallback builds a new dictionary on every call, so edits to it never reach the world.
    /// </summary>
    internal static Dictionary<int, ProvinceState> ProvinceLookup(WorldState world) =>
        Active(world)?.Provinces ?? world.Provinces.ToDictionary(p => p.Id);

    internal static IEnumerable<FieldArmyState> CountryArmies(WorldState world, int id) =>
        Active(world)?.InCountry(id) ?? world.Armies.Where(a => a.CountryId == id);

    internal static IEnumerable<FieldArmyState> ProvinceArmies(WorldState world, int id) =>
        Active(world)?.AtProvince(id) ?? world.Armies.Where(a => a.CurrentProvinceId == id);

    internal static IEnumerable<ProvinceState> CountryProvinces(WorldState world, int id) =>
        Active(world)?.OwnedProvinces(id) ?? world.Provinces.Where(p => p.CountryId == id);

    /// <summary>
    /// With an index this is a single keyed lookup; without one it is a linear scan that returns
    /// the first army with that id.
    /// </summary>
    internal static FieldArmyState? Army(WorldState world, int id)
    {
        var index = Active(world);
        return index is null
            ? world.Armies.FirstOrDefault(a => a.Id == id)
            : index.Armies.GetValueOrDefault(id);
    }

    /// <summary>
    /// Inside a scope this requires the exact indexed instance (see Contains); outside it defers to
    /// the list's own Contains.
    /// </summary>
    internal static bool HasArmy(WorldState world, FieldArmyState army) =>
        Active(world)?.Contains(army) ?? world.Armies.Contains(army);

    /// <summary>
    /// Nesting is refused: a second BeginDay for the same world throws until the first scope is
    /// disposed, so the scope should be wrapped in using.
    /// </summary>
    internal static IDisposable BeginDay(WorldState world)
    {
        var scope = Scopes.GetOrCreateValue(world);
        if (scope.Active is not null)
            throw new InvalidOperationException("A world tick already owns a query index.");
        scope.Active = new WorldQueryIndex(world);
        return new DayScope(scope);
    }

    /// <summary>
    /// Returns the live bucket, not a copy, so moving or removing armies while enumerating it
    /// invalidates the enumeration.
    /// </summary>
    internal IReadOnlyList<FieldArmyState> AtProvince(int id) =>
        _armiesByProvince.GetValueOrDefault(id) ?? [];

    internal IReadOnlyList<FieldArmyState> InCountry(int id) =>
        _armiesByCountry.GetValueOrDefault(id) ?? [];

    internal IReadOnlyList<ProvinceState> OwnedProvinces(int id) =>
        _provincesByCountry.GetValueOrDefault(id) ?? [];

    /// <summary>
    /// Matching by id alone is not enough; a different object with the same id counts as absent.
    /// </summary>
    internal bool Contains(FieldArmyState army) => Armies.TryGetValue(army.Id, out var current) && ReferenceEquals(current, army);

    internal Dictionary<int, HashSet<int>> Adjacency => _adjacency ??= GeographyEngine.CachedProvinceAdjacency(_world);

    internal Dictionary<int, HashSet<int>> CountryNeighbors
    {
        get
        {
            // Each known country starts with an empty set. For every owned province (CountryId >
            // 0), every adjacent province owned by another positive country adds that owner.
            // Example: province 5 of country 1 borders province 8 of country 2, so 2 joins
            // result[1], and 1 joins result[2] when province 8 is visited. A province owner
            // missing from Countries makes the indexer throw.
            if (_countryNeighbors is not null) return _countryNeighbors;
            var result = Countries.Keys.ToDictionary(id => id, _ => new HashSet<int>());
            foreach (var province in _world.Provinces.Where(p => p.CountryId > 0))
                foreach (var other in Adjacency.GetValueOrDefault(province.Id) ?? [])
                    if (Provinces.TryGetValue(other, out var o) && o.CountryId > 0 && o.CountryId != province.CountryId)
                        result[province.CountryId].Add(o.CountryId);
            return _countryNeighbors = result;
        }
    }

    /// <summary>
    /// Ranking happens before bucketing because AddToBucket reads _armyOrder. A duplicate id throws
    /// at Armies.Add, before any other map is touched.
    /// </summary>
    internal void AddArmy(FieldArmyState army)
    {
        Armies.Add(army.Id, army);
        _armyOrder.Add(army.Id, _nextArmyOrder++);
        AddToBucket(_armiesByProvince, army.CurrentProvinceId, army);
        AddToBucket(_armiesByCountry, army.CountryId, army);
    }

    /// <summary>
    /// Buckets are searched by the army's current province and country, so any move or transfer
    /// must already have been reported through MoveArmy or TransferArmy, or the stale bucket keeps
    /// the army.
    /// </summary>
    internal void RemoveArmy(FieldArmyState army)
    {
        Armies.Remove(army.Id);
        _armiesByProvince.GetValueOrDefault(army.CurrentProvinceId)?.Remove(army);
        _armiesByCountry.GetValueOrDefault(army.CountryId)?.Remove(army);
        _armyOrder.Remove(army.Id);
    }

    /// <summary>
    /// Call after CurrentProvinceId has changed, passing the old value; it does nothing if the
    /// province is unchanged or the army is not the indexed instance.
    /// </summary>
    internal void MoveArmy(FieldArmyState army, int previousProvince)
    {
        if (previousProvince == army.CurrentProvinceId || !Contains(army)) return;
        _armiesByProvince.GetValueOrDefault(previousProvince)?.Remove(army);
        AddToBucket(_armiesByProvince, army.CurrentProvinceId, army);
    }

    /// <summary>
    /// Same contract as MoveArmy, but for the owning country.
    /// </summary>
    internal void TransferArmy(FieldArmyState army, int previousCountry)
    {
        if (previousCountry == army.CountryId || !Contains(army)) return;
        _armiesByCountry.GetValueOrDefault(previousCountry)?.Remove(army);
        AddToBucket(_armiesByCountry, army.CountryId, army);
    }

    /// <summary>
    /// Inserts before the first army with a higher rank. Example: bucket ranks [0, 3, 7] and new
    /// rank 5 give insertAt 2, so the result is [0, 3, 5, 7]. If no rank is higher, insertAt is -1
    /// and the army is appended.
    /// </summary>
    private void AddToBucket(Dictionary<int, List<FieldArmyState>> buckets, int id, FieldArmyState army)
    {
        if (!buckets.TryGetValue(id, out var bucket))
            buckets[id] = bucket = [];
        var order = _armyOrder[army.Id];
        // Armies are kept in deterministic creation order.
        var insertAt = bucket.FindIndex(other => _armyOrder[other.Id] > order);
        if (insertAt < 0) bucket.Add(army);
        else bucket.Insert(insertAt, army);
    }

    /// <summary>
    /// A duplicate id throws. Only the neighbor cache is reset; owned-province buckets still need
    /// RefreshOwnership.
    /// </summary>
    internal void AddCountry(CountryState country)
    {
        Countries.Add(country.Id, country);
        _countryNeighbors = null;
    }

    /// <summary>
    /// Rebuilds every bucket in world list order, including buckets for non-positive owner ids, and
    /// drops the neighbor cache because borders may have moved.
    /// </summary>
    internal void RefreshOwnership()
    {
        _provincesByCountry.Clear();
        foreach (var province in _world.Provinces)
        {
            if (!_provincesByCountry.TryGetValue(province.CountryId, out var owned))
                _provincesByCountry[province.CountryId] = owned = [];
            owned.Add(province);
        }
        _countryNeighbors = null;
    }
}
