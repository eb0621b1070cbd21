using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Runs the simulation service (WorldEvolution.dll, built beside the player) as a child process
    /// and speaks its line protocol: one JSON command per line on its standard input, one JSON reply
    /// or pushed snapshot per line on its standard output. Each snapshot's sync is merged here into
    /// the world held so far, so the game always receives a complete world.
    /// </summary>
    internal sealed class BridgeClient : IDisposable
    {
        private const string ServiceAssembly = "WorldEvolution.dll";

        /// <summary>
        /// Fields whose default value is no valid value of any command that sends them, so the
        /// default means "not set" and is left out. Every other number and flag is always sent,
        /// because 0 and false are meaningful there (country 0 = none or rogue, history month 0,
        /// realm 0, amount 0, an image hidden, a lock removed…).
        /// </summary>
        private static readonly HashSet<string> OmittedWhenDefault = new HashSet<string>
        {
            "ageYears", "biome", "countryCount", "lifespanYears", "objectId", "personId", "value",
            "fontSize", "health", "scale"
        };

        private static readonly FieldInfo[] CommandFields = typeof(BridgeCommand).GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>The geography fields a sync carries apart from the dynamic world (the service's GeographyNames).</summary>
        private static readonly FieldInfo[] GeographyFields = Array.ConvertAll(new[]
        {
            "elevation", "temperature", "moisture", "biomes", "landforms", "ecoBiomes", "snowCover", "rivers",
            "riverDownstream", "riverFlow", "waterBodyIds", "provinceIds", "lakes", "mapEcoOverrides",
            "mapRiverErasedCells", "mapRivers", "mapLabels", "mapImages", "mapDistricts", "novelOrigin"
        }, name => typeof(WorldData).GetField(name));

        /// <summary>
        /// Public fields by their wire names. The service writes null for optional numbers that the
        /// game keeps as plain values; those read as 0.
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new NullAsDefault<int>(), new NullAsDefault<long>(), new NullAsDefault<float>(), new NullAsDefault<double>(), new NullAsDefault<bool>() }
        };

        private readonly ConcurrentQueue<BridgeReply> _replies = new ConcurrentQueue<BridgeReply>();
        private readonly object _writeLock = new object();
        private Process _process;
        private Thread _reader;
        private long _nextId;

        // The sync cache: owned by the reader thread.
        private long _sequence;
        private WorldData _geography;
        private int[] _cells;
        private readonly List<WorldEventData> _events = new List<WorldEventData>();

        internal bool Running
        {
            get
            {
                var process = _process;
                return process != null && !process.HasExited;
            }
        }

        /// <summary>
        /// Starts the service. Without a directory, the game's own --data-dir is passed on; without
        /// that the service keeps its default data folder.
        /// </summary>
        internal void Start(string dataDirectory)
        {
            var service = Path.Combine(AppContext.BaseDirectory, ServiceAssembly);
            var arguments = Environment.GetCommandLineArgs();
            for (var i = 0; dataDirectory == null && i + 1 < arguments.Length; i++)
                if (arguments[i] == "--data-dir") dataDirectory = arguments[i + 1];
            var start = new ProcessStartInfo
            {
                FileName = DotnetHost(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                WorkingDirectory = AppContext.BaseDirectory
            };
            start.ArgumentList.Add(service);
            if (!string.IsNullOrEmpty(dataDirectory))
            {
                start.ArgumentList.Add("--data-dir");
                start.ArgumentList.Add(Path.GetFullPath(dataDirectory));
            }
            _process = Process.Start(start);
            _reader = new Thread(ReadOutput) { IsBackground = true, Name = "WorldEvolution bridge" };
            _reader.Start();
        }

        /// <summary>Writes the command as one line and returns the id its reply will carry.</summary>
        internal string Send(BridgeCommand command)
        {
            var id = Interlocked.Increment(ref _nextId).ToString();
            lock (_writeLock)
            {
                _process.StandardInput.WriteLine(CommandLine(id, command));
                _process.StandardInput.Flush();
            }
            return id;
        }

        internal bool TryReadReply(out BridgeReply reply)
        {
            return _replies.TryDequeue(out reply);
        }

        /// <summary>
        /// Closing standard input asks the service to end; one that has not ended after three
        /// seconds is killed.
        /// </summary>
        public void Dispose()
        {
            var process = _process;
            if (process == null) return;
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(3000)) process.Kill(true);
                process.WaitForExit(1000);
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is IOException || exception is System.ComponentModel.Win32Exception)
            {
                UnityEngine.Debug.LogWarning("模拟服务关闭异常：" + exception.Message);
            }
            _reader?.Join(1000);
            process.Dispose();
            _process = null;
        }

        internal static string CommandLine(string id, BridgeCommand command)
        {
            var line = new JsonObject { ["id"] = id };
            foreach (var field in CommandFields)
            {
                var value = field.GetValue(command);
                if (value == null || OmittedWhenDefault.Contains(field.Name) && Convert.ToDouble(value) == 0) continue;
                line[field.Name] = JsonSerializer.SerializeToNode(value, field.FieldType);
            }
            return line.ToJsonString();
        }

        /// <summary>Reads one output line into a reply whose snapshot world is complete.</summary>
        internal BridgeReply ReadLine(string line)
        {
            var root = JsonNode.Parse(line).AsObject();
            JsonObject sync = null;
            if (root["snapshot"] is JsonObject snapshotNode)
            {
                sync = snapshotNode["sync"] as JsonObject;
                snapshotNode.Remove("sync");
            }
            var reply = root.Deserialize<BridgeReply>(ReadOptions);
            if (sync != null && reply.snapshot != null) reply.snapshot.world = MergeSync(reply.snapshot.world, sync);
            return reply;
        }

        /// <summary>
        /// A sync with base 0 (or full) starts the cache afresh; any other must build on the last
        /// sequence applied, else the world is withheld and the game keeps its last complete one.
        /// Geography, cells and events that the sync leaves out are the ones held from before.
        /// </summary>
        private WorldData MergeSync(WorldData world, JsonObject sync)
        {
            var baseSequence = (long)sync["baseSequence"];
            if (baseSequence == 0 || (bool)sync["full"])
            {
                _geography = null;
                _cells = null;
                _events.Clear();
            }
            else if (baseSequence != _sequence) return null;
            _sequence = (long)sync["sequence"];
            if ((bool)sync["hasGeography"]) _geography = sync["geography"].Deserialize<WorldData>(ReadOptions);
            if ((bool)sync["hasCells"]) _cells = sync["cells"].Deserialize<int[]>();
            else if (sync["ownerChanges"] is JsonArray changes && _cells != null)
            {
                // A copy, so the world handed out earlier keeps its own cells.
                _cells = (int[])_cells.Clone();
                foreach (var change in changes) _cells[(int)change["cell"]] = (int)change["owner"];
            }
            var events = sync["events"]?.Deserialize<WorldEventData[]>(ReadOptions);
            if ((bool)sync["eventsAreFull"]) _events.Clear();
            else if (events != null) _events.RemoveRange((int)sync["eventBaseCount"], _events.Count - (int)sync["eventBaseCount"]);
            if (events != null) _events.AddRange(events);
            if (world == null || _cells == null) return null;
            if (_geography != null)
                foreach (var field in GeographyFields) field.SetValue(world, field.GetValue(_geography));
            world.cells = _cells;
            world.events = _events.ToArray();
            world.geographyRevision = (long)sync["geographyRevision"];
            world.ownershipRevision = (long)sync["ownershipRevision"];
            world.provinceRevision = (long)sync["provinceRevision"];
            world.paletteRevision = (long)sync["paletteRevision"];
            return world;
        }

        private void ReadOutput()
        {
            var output = _process.StandardOutput;
            string line;
            while ((line = output.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                try
                {
                    _replies.Enqueue(ReadLine(line));
                }
                catch (Exception exception)
                {
                    // The game passes a null reply by; the line is only logged.
                    UnityEngine.Debug.LogWarning("模拟服务输出无法解析：" + exception.Message);
                    _replies.Enqueue(null);
                }
            }
        }

        /// <summary>The dotnet host running this player when there is one, else the one on PATH.</summary>
        private static string DotnetHost()
        {
            var current = Environment.ProcessPath;
            return current != null && Path.GetFileNameWithoutExtension(current) == "dotnet" ? current : "dotnet";
        }

        private sealed class NullAsDefault<T> : JsonConverter<T> where T : struct
        {
            public override bool HandleNull => true;

            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                return reader.TokenType == JsonTokenType.Null ? default : JsonSerializer.Deserialize<T>(ref reader);
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                JsonSerializer.Serialize(writer, value);
            }
        }
    }
}
