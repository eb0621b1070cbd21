/*
 * Keeps a per-world history of monthly map frames in a JSON file and replays any month from it.
 * Each frame stores the cell-ownership grid as run-length pairs, a copy of every country's figures
 * and that month's decision records. LoadOrResetAsync or ResetAsync fits the archive to the live
 * world. Record only accepts a world with the archive's id and size, and SaveAsync writes the
 * whole archive. At decodes the latest frame at or before a requested month, so months between
 * frames show the last recorded state.
 */
using System.Text.Json;
using WorldEvolution.App.AI;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Bridge;

internal sealed class HistoryJournal
{
    private readonly string _path;
    private HistoryArchive _archive = new();
    public HistoryJournal(string dataDirectory, string fileName = "history.json") => _path = Path.Combine(dataDirectory, fileName);
    /// <summary>
    /// With no frames the first month reads as 0. The end is LastElapsedMonth, which Record sets to
    /// the month it records, always the newest frame's month.
    /// </summary>
    public HistoryRange Range => new(_archive.Frames.Count == 0 ? 0 : _archive.Frames[0].ElapsedMonth, _archive.LastElapsedMonth);
    internal Guid WorldId => _archive.WorldId;
    /// <summary>
    /// The serialized bytes do not change if the archive changes later, so a caller can capture
    /// them now and write them later through SaveSnapshotAsync.
    /// </summary>
    internal byte[] CaptureSnapshot() => JsonSerializer.SerializeToUtf8Bytes(_archive, BridgeProtocol.Json);

    public async Task LoadOrResetAsync(WorldState world, CancellationToken cancellationToken = default)
    {
        HistoryArchive? loaded = null;
        if (File.Exists(_path))
        {
            // A missing, unreadable or malformed file leaves loaded null, which falls through to a
            // reset.
            try { await using var stream = File.OpenRead(_path); loaded = await JsonSerializer.DeserializeAsync<HistoryArchive>(stream, BridgeProtocol.Json, cancellationToken); }
            catch (Exception exception) when (exception is JsonException or IOException or InvalidDataException) { }
        }
        // A different format version, world id or grid size, or an empty frame list, discards the
        // file and starts a fresh history from the current world.
        if (loaded is null || loaded.Version != 1 || loaded.WorldId != world.WorldId || loaded.Width != world.Width || loaded.Height != world.Height || loaded.Frames is not { Count: > 0 })
        {
            await ResetAsync(world, cancellationToken);
            return;
        }
        // _archive is replaced before the checks finish, so an InvalidDataException from them or
        // from Decode is caught below and rebuilds the archive from scratch.
        try
        {
            _archive = loaded;
            // Drops frames newer than the live world, so the journal never holds months the world
            // has not reached.
            _archive.Frames.RemoveAll(frame => frame.ElapsedMonth > world.ElapsedMonths);
            if (_archive.Frames.Count == 0) { await ResetAsync(world, cancellationToken); return; }
            var last = _archive.Frames[^1];
            // JSON can set these arrays to null despite their initializers; treating that as
            // corrupt routes to the reset below.
            if (last.OwnershipRuns is null || last.Countries is null) throw new InvalidDataException("历史档案缺少地图或国家数据。");
            // A backward/paused live world can lag the journal; its current frame is the durable truth.
            if (last.ElapsedMonth < world.ElapsedMonths || !Decode(last.OwnershipRuns, world.Cells.Length).SequenceEqual(world.Cells)) Record(world);
            _archive.LastElapsedMonth = world.ElapsedMonths;
            await SaveAsync(cancellationToken);
        }
        catch (InvalidDataException) { await ResetAsync(world, cancellationToken); }
    }

    public async Task ResetAsync(WorldState world, CancellationToken cancellationToken = default)
    {
        // A fresh archive holds exactly one frame: the world's current month.
        _archive = new HistoryArchive { WorldId = world.WorldId, Width = world.Width, Height = world.Height };
        Record(world);
        await SaveAsync(cancellationToken);
    }

    public void Record(WorldState world, IReadOnlyList<JevCountryDecisionRecord>? decisions = null)
    {
        if (_archive.WorldId != world.WorldId || _archive.Width != world.Width || _archive.Height != world.Height) throw new InvalidOperationException("历史档案与当前世界不匹配。");
        if (world.Cells.Length != world.Width * world.Height) throw new InvalidDataException("历史地图尺寸无效。");
        // A frame already stored for this month passes on its decision records when none are
        // given, so re-recording a month keeps them.
        var existing = _archive.Frames.Count > 0 && _archive.Frames[^1].ElapsedMonth == world.ElapsedMonths ? _archive.Frames[^1] : null;
        var frame = new StoredHistoryFrame
        {
            ElapsedMonth = world.ElapsedMonths,
            Year = world.Year,
            Month = world.Month,
            OwnershipRuns = Encode(world.Cells),
            DecisionRecords = decisions?.ToArray() ?? existing?.DecisionRecords ?? [],
            Countries = world.Countries.Select(country => new HistoryCountry { Id = country.Id, Name = country.Name, Color = country.Color, IsAlive = country.IsAlive, CapitalCityId = country.CapitalCityId, TerritoryCount = country.TerritoryCount, Population = country.Population, Economy = country.Economy, Stability = country.Stability, Military = country.Military }).ToArray()
        };
        while (_archive.Frames.Count > 0 && _archive.Frames[^1].ElapsedMonth > frame.ElapsedMonth) _archive.Frames.RemoveAt(_archive.Frames.Count - 1);
        // Later frames were trimmed just above, so the new frame either overwrites the same month
        // or is appended, keeping Frames sorted by month without duplicates. Recording an earlier
        // month than before rewinds the history.
        if (_archive.Frames.Count > 0 && _archive.Frames[^1].ElapsedMonth == frame.ElapsedMonth) _archive.Frames[^1] = frame; else _archive.Frames.Add(frame);
        _archive.LastElapsedMonth = frame.ElapsedMonth;
    }

    public HistoryReplayFrame At(int elapsedMonth)
    {
        if (_archive.Frames.Count == 0) throw new InvalidOperationException("没有可回放的历史。");
        // A month inside the range need not have its own frame.
        if (elapsedMonth < _archive.Frames[0].ElapsedMonth || elapsedMonth > _archive.LastElapsedMonth) throw new BridgeCommandException("请求的历史月份超出范围。");
        var low = 0; var high = _archive.Frames.Count - 1;
        // Finds the last frame whose month is at most the request; rounding the middle up keeps
        // low advancing when high is low + 1. Example: months [0, 3, 7], request 5: middle 1 (3 ≤
        // 5) sets low 1, then middle 2 (7 > 5) sets high 1, giving the month-3 frame.
        while (low < high) { var middle = (low + high + 1) / 2; if (_archive.Frames[middle].ElapsedMonth <= elapsedMonth) low = middle; else high = middle - 1; }
        var frame = _archive.Frames[low];
        return new(frame.ElapsedMonth, frame.Year, frame.Month, _archive.Width, _archive.Height, Decode(frame.OwnershipRuns, _archive.Width * _archive.Height), frame.Countries, frame.DecisionRecords);
    }
    public Task SaveAsync(CancellationToken cancellationToken = default) => SaveSnapshotAsync(CaptureSnapshot(), cancellationToken);
    internal Task SaveSnapshotAsync(byte[] snapshot, CancellationToken cancellationToken = default) => WorldStorage.SaveSnapshotAsync(snapshot, _path, cancellationToken);

    /// <summary>
    /// Run-length encodes the grid as (owner, count) pairs in cell order; for example [2, 2, 5]
    /// becomes [2, 2, 5, 1]. An empty grid gives an empty array.
    /// </summary>
    private static int[] Encode(int[] cells)
    {
        var runs = new List<int>();
        var offset = 0;
        while (offset < cells.Length)
        {
            var owner = cells[offset]; var count = 1;
            while (offset + count < cells.Length && cells[offset + count] == owner) count++;
            runs.Add(owner);
            runs.Add(count);
            offset += count;
        }
        return runs.ToArray();
    }

    /// <summary>
    /// Inverts Encode. It throws InvalidDataException for odd-length input, non-positive counts,
    /// runs that would pass expectedLength and totals short of it.
    /// </summary>
    private static int[] Decode(int[] runs, int expectedLength)
    {
        if (runs.Length % 2 != 0) throw new InvalidDataException("历史地图编码损坏。");
        var cells = new int[expectedLength];
        var offset = 0;
        for (var index = 0; index < runs.Length; index += 2)
        {
            var count = runs[index + 1];
            if (count <= 0 || count > expectedLength - offset) throw new InvalidDataException("历史地图长度无效。");
            Array.Fill(cells, runs[index], offset, count);
            offset += count;
        }
        if (offset != expectedLength) throw new InvalidDataException("历史地图数据不完整。");
        return cells;
    }
}

internal sealed class HistoryArchive
{
    /// <summary>
    /// LoadOrResetAsync discards any archive whose Version is not 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public Guid WorldId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int LastElapsedMonth { get; set; }
    public List<StoredHistoryFrame> Frames { get; set; } = [];
}

internal sealed class StoredHistoryFrame
{
    public int ElapsedMonth { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public int[] OwnershipRuns { get; set; } = [];
    public HistoryCountry[] Countries { get; set; } = [];
    public JevCountryDecisionRecord[] DecisionRecords { get; set; } = [];
}

internal sealed class HistoryCountry
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#808080";
    public bool IsAlive { get; set; }
    public int CapitalCityId { get; set; }
    public int TerritoryCount { get; set; }
    public long Population { get; set; }
    public double Economy { get; set; }
    public double Stability { get; set; }
    public double Military { get; set; }
}

internal sealed record HistoryRange(int FirstElapsedMonth, int LastElapsedMonth);
internal sealed record HistoryReplayFrame(int ElapsedMonth, int Year, int Month, int Width, int Height, int[] Cells, HistoryCountry[] Countries, IReadOnlyList<JevCountryDecisionRecord> DecisionRecords);
