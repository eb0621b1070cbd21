using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using WorldEvolution.App.AI;
using WorldEvolution.App.Simulation;

namespace WorldEvolution.Bridge;

/// <summary>
/// The simulation service: holds the world and serves the front end's line protocol, one JSON
/// command per input line and one <see cref="BridgeResponse"/> per output line. Commands and the
/// run loop take turns on one flow, so neither sees the world half changed.
/// </summary>
internal sealed partial class SimulationBridge
{
    static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>Map edits older than this many steps drop off the undo list.</summary>
    const int UndoLimit = 20;
    /// <summary>WorldStorage's settings without indentation: a map-edit snapshot reads back as the world it was taken from.</summary>
    static readonly JsonSerializerOptions SnapshotJson = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    readonly object _worldGate = new();
    readonly TextWriter _output;
    readonly string _worldPath;
    readonly HistoryJournal _journal;
    readonly WorldSnapshotStream _stream = new();
    readonly MonthPresentationClock _clock = new();
    readonly WorldAiCoordinator _ai;
    readonly DpapiCredentialStore _credentials;
    readonly string _usagePath;
    readonly List<byte[]> _undo = [], _redo = [];
    IReadOnlyDictionary<string, bool> _keys = new Dictionary<string, bool>();
    IReadOnlyDictionary<string, AiUsageSummary> _usage = new Dictionary<string, AiUsageSummary>();
    WorldState? _world;
    /// <summary>This month's decisions; cultivation worlds use them on every day of the month.</summary>
    MonthDecisionBatch? _month;
    int? _selectedCountryId;
    int _speed = 1;
    bool _busy;
    string _lastError = "";

    public SimulationBridge(string dataDirectory, TextWriter output)
    {
        Directory.CreateDirectory(dataDirectory);
        _output = output;
        _worldPath = Path.Combine(dataDirectory, "world.json");
        _journal = new HistoryJournal(dataDirectory);
        _credentials = new DpapiCredentialStore(dataDirectory);
        // The file that AiUsageLedger writes; with the AI switch off no call is ever added to it.
        _usagePath = Path.Combine(dataDirectory, "ai-usage.jsonl");
        _ai = new WorldAiCoordinator(new AiGateway(_credentials, new AiUsageLedger(dataDirectory)), _worldGate);
    }

    /// <summary>Loads the saved world and its journal where present, then pushes the first snapshot (with no world if none).</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        _keys = new Dictionary<string, bool>
        {
            ["jev"] = await _credentials.ReadKeyAsync(AiProvider.Jev, ct) is not null,
            ["deepSeek"] = await _credentials.ReadKeyAsync(AiProvider.DeepSeek, ct) is not null
        };
        if (File.Exists(_usagePath))
            _usage = File.ReadLines(_usagePath).Where(line => line.Length > 0).Select(line => JsonSerializer.Deserialize<AiUsageRecord>(line)!).GroupBy(call => call.Provider)
                .ToDictionary(calls => calls.Key == AiProvider.Jev ? "jev" : "deepSeek", calls => new AiUsageSummary(calls.Count(), calls.Count(call => call.Succeeded),
                    calls.Sum(call => call.Tokens.InputTokens), calls.Sum(call => call.Tokens.OutputTokens), calls.Sum(call => call.Tokens.CachedInputTokens)));
        if (File.Exists(_worldPath))
        {
            _world = await WorldStorage.LoadAsync(_worldPath, ct);
            await _journal.LoadOrResetAsync(_world, ct);
        }
        Write(new BridgeResponse(null, true, Snapshot()));
    }

    /// <summary>Serves the input until it ends, advancing the world between commands; saves on the way out.</summary>
    public async Task RunAsync(TextReader input, CancellationToken ct = default)
    {
        await StartAsync(ct);
        var lines = Channel.CreateUnbounded<string>();
        _ = Task.Run(async () =>
        {
            try { while (await input.ReadLineAsync(ct) is { } line) await lines.Writer.WriteAsync(line, ct); lines.Writer.Complete(); }
            catch (Exception exception) { lines.Writer.Complete(exception); }
        }, ct);
        while (!lines.Reader.Completion.IsCompleted)
        {
            while (lines.Reader.TryRead(out var line)) await HandleLineAsync(line, ct);
            await TickAsync(DateTimeOffset.UtcNow, ct);
            await Task.WhenAny(lines.Reader.WaitToReadAsync(ct).AsTask(), Task.Delay(TickInterval, ct));
        }
        if (_world is not null) { await WorldStorage.SaveAsync(_world, _worldPath, ct); await _journal.SaveAsync(ct); }
    }

    /// <summary>Answers one command line; a bad command gets ok:false with its reason and changes nothing else.</summary>
    public async Task HandleLineAsync(string line, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        JsonElement? id = null;
        try
        {
            using var document = Parse(line);
            var command = document.RootElement;
            if (command.ValueKind != JsonValueKind.Object) throw new BridgeCommandException("命令必须是 JSON 对象。");
            if (command.TryGetProperty("id", out var given)) id = given.Clone();
            Write(await ExecuteAsync(id, command, ct));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Write(new BridgeResponse(id, false, null, Reason(exception)));
        }
    }

    /// <summary>Advances a running world by the day or month that the clock says is due and pushes the result.</summary>
    public async Task TickAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        if (_world is not { IsPaused: false } world || !(world.IsCultivation ? _clock.IsDayDue(now) : _clock.IsDue(now))) return;
        try { await StepAsync(world, ct); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            world.IsPaused = true;
            _lastError = Reason(exception);
        }
        if (world.IsCultivation) _clock.ConsumeDay(now); else _clock.Reset(now);
        if (!world.IsPaused) _clock.Start(now);
        Write(new BridgeResponse(null, true, Snapshot()));
    }

    /// <summary>One day of a cultivation world or one month of another; at a month's end the journal and the save are written.</summary>
    async Task StepAsync(WorldState world, CancellationToken ct)
    {
        _busy = true;
        // Undo would rewind the days run since the edit, so the map editor's history ends here.
        _undo.Clear(); _redo.Clear();
        try
        {
            if (_month is null || !world.IsCultivation || !world.CultivationMonthStarted) _month = await _ai.DecideMonthWithRecordsAsync(world, ct);
            bool monthEnded, reflectionDue = false;
            lock (_worldGate)
            {
                if (world.IsCultivation) monthEnded = CultivationEngine.AdvanceDay(world, _month.Decisions).MonthCompleted;
                else { reflectionDue = SimulationEngine.AdvanceMonth(world, _month.Decisions).ReflectionDue; monthEnded = true; }
            }
            if (!monthEnded) return;
            _journal.Record(world, _month.Records);
            _month = null;
            await _journal.SaveAsync(ct);
            await WorldStorage.SaveAsync(world, _worldPath, ct);
            await _ai.SetupPendingCountriesAsync(world, ct);
            if (reflectionDue) await _ai.ReflectDueCountriesAsync(world, ct);
        }
        finally { _busy = false; }
    }

    BridgeSnapshot Snapshot(string status = "")
    {
        JsonElement? state = null;
        WorldSync? sync = null;
        if (_world is not null) (state, sync) = _stream.Capture(_world);
        return new(state, _selectedCountryId, _speed, _busy, status, _lastError, _keys, _usage, _journal.Range,
            _ai.LastSuccessfulDecisionRecords, _clock.Progress(DateTimeOffset.UtcNow), AiFeatureAvailability.IsEnabled,
            _undo.Count > 0, _redo.Count > 0, _undo.Count, _redo.Count, sync);
    }

    void Write(BridgeResponse response) => _output.WriteLine(JsonSerializer.Serialize(response, BridgeProtocol.Json));

    static byte[] Capture(WorldState world) => JsonSerializer.SerializeToUtf8Bytes(world, SnapshotJson);
    static WorldState Restore(byte[] snapshot) => JsonSerializer.Deserialize<WorldState>(snapshot, SnapshotJson)!;

    static JsonDocument Parse(string line)
    {
        try { return JsonDocument.Parse(line); }
        catch (JsonException) { throw new BridgeCommandException("命令不是有效的 JSON。"); }
    }

    /// <summary>The text a player sees: a parameter name that .NET appends to argument errors is left out.</summary>
    static string Reason(Exception exception) => exception switch
    {
        JsonException => "存档地图或国家数据损坏。",
        FileNotFoundException missing => $"找不到文件：{missing.FileName}。",
        ArgumentException { ParamName: { } name } argument => argument.Message.Replace($" (Parameter '{name}')", ""),
        _ => exception.Message
    };
}
