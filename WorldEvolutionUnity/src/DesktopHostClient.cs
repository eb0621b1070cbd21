/*
 * Runs a background thread that connects to a named pipe, sends a hello line naming its role and
 * protocol version, then queues each non-empty incoming line for the game to drain with TryRead.
 * Outgoing messages go through Write under a lock that the thread also holds while it connects, so
 * a message cannot interleave with the hello. When a connect times out or the pipe breaks, the
 * thread disposes the pipe, queues a connection.error line if it had been connected, waits, and
 * tries again until Dispose sets the stop event.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// The game's end of the desktop host pipe: one JSON message per line each way. It connects in
    /// the background and keeps retrying, so without a host it simply stays unconnected and the
    /// game runs on. Its first line tells the host which instance speaks: the main game or the
    /// wallpaper.
    /// </summary>
    internal sealed class DesktopHostClient : IDisposable
    {
        /// <summary>
        /// Bounds each Connect attempt; with no host listening the attempt ends in a
        /// TimeoutException, which Run catches before it retries.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 1000;
        /// <summary>
        /// Pause between attempts, waited on the stop event so that Dispose cuts it short instead
        /// of waiting the full second.
        /// </summary>
        private const int RetryMilliseconds = 1000;

        private readonly bool _wallpaper;
        private readonly string _pipeName;
        private readonly ConcurrentQueue<string> _messages = new ConcurrentQueue<string>();
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private readonly object _writeLock = new object();
        private Thread _thread;
        private NamedPipeClientStream _pipe;
        private StreamWriter _writer;
        /// <summary>
        /// Volatile because the worker thread writes it while the game thread reads it through
        /// Connected and clears it in Write.
        /// </summary>
        private volatile bool _connected;

        internal DesktopHostClient(bool wallpaper)
        {
            _wallpaper = wallpaper;
            _pipeName = ResolvePipeName();
        }

        internal bool Connected => _connected;

        /// <summary>The pipe named for this player's folder, or the valid --wallpaper-pipe given to it.</summary>
        internal static string ResolvePipeName()
        {
            var arguments = Environment.GetCommandLineArgs();
            return DesktopHostEndpoint.ResolvePipeName(arguments[0], arguments);
        }

        internal void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "WorldEvolution desktop host" };
            _thread.Start();
        }

        internal bool TryRead(out string json)
        {
            return _messages.TryDequeue(out json);
        }

        internal void SendCommand(string command)
        {
            Write(new JsonObject { ["type"] = command });
        }

        internal void SendCommand(string command, bool value)
        {
            Write(new JsonObject { ["type"] = command, ["value"] = value });
        }

        internal void SendCommand(string command, string value)
        {
            Write(new JsonObject { ["type"] = command, ["value"] = value });
        }

        internal void SendMainState(bool paused, bool hasWorld)
        {
            Write(new JsonObject { ["type"] = "mainState", ["paused"] = paused, ["hasWorld"] = hasWorld });
        }

        internal void SendCountrySelection(int countryId)
        {
            Write(new JsonObject { ["type"] = "selectCountry", ["countryId"] = countryId });
        }

        public void Dispose()
        {
            // The stop event is set first so that Run, once its current read ends, neither queues
            // a connection.error nor starts another attempt.
            _stopped.Set();
            _connected = false;
            _pipe?.Dispose();
            _thread?.Join(2000);
        }

        /// <summary>
        /// Each message becomes one UTF-8 JSON line, flushed at once; an IO or disposal failure
        /// marks the client unconnected and reaches the caller as an IOException.
        /// </summary>
        private void Write(JsonObject message)
        {
            lock (_writeLock)
            {
                try
                {
                    _writer.WriteLine(message.ToJsonString());
                    _writer.Flush();
                }
                catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
                {
                    _connected = false;
                    throw new IOException("桌面宿主连接已中断。", exception);
                }
            }
        }

        private void Run()
        {
            while (!_stopped.WaitOne(0))
            {
                var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    pipe.Connect(ConnectTimeoutMilliseconds);
                    var reader = new StreamReader(pipe, new UTF8Encoding(false));
                    // The writer is created and the hello flushed under the write lock before
                    // _connected turns true, so a caller that checks Connected never writes ahead
                    // of the hello.
                    lock (_writeLock)
                    {
                        _pipe = pipe;
                        _writer = new StreamWriter(pipe, new UTF8Encoding(false));
                        _writer.WriteLine(new JsonObject { ["type"] = "hello", ["role"] = _wallpaper ? "wallpaper" : "main", ["protocolVersion"] = DesktopHostEndpoint.ProtocolVersion }.ToJsonString());
                        _writer.Flush();
                        _connected = true;
                    }
                    string line;
                    // ReadLine returns null when the host closes its end, which ends this attempt
                    // just as a caught exception does.
                    while ((line = reader.ReadLine()) != null)
                        if (line.Length > 0) _messages.Enqueue(line);
                }
                catch (Exception exception) when (exception is TimeoutException || exception is IOException || exception is ObjectDisposedException)
                {
                }
                // Only a drop after a successful hello produces connection.error; failed connects
                // retry silently, and nothing is reported once stopping.
                var wasConnected = _connected;
                _connected = false;
                pipe.Dispose();
                if (wasConnected && !_stopped.WaitOne(0))
                    _messages.Enqueue(new JsonObject { ["type"] = "connection.error", ["message"] = "桌面宿主连接已中断，正在重新连接。" }.ToJsonString());
                _stopped.WaitOne(RetryMilliseconds);
            }
        }
    }
}
