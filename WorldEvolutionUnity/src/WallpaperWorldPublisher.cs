using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Writes the world for the wallpaper instance (wallpaper-world.json) on a worker thread. Only
    /// the latest queued world is written; each file is written beside the target and then moved
    /// over it, so the reader never sees half a file.
    /// </summary>
    internal sealed class WallpaperWorldPublisher : IDisposable
    {
        private readonly string _path;
        private readonly object _gate = new object();
        private readonly AutoResetEvent _queued = new AutoResetEvent(false);
        private readonly Thread _worker;
        private WorldData _pendingWorld;
        private long _pendingSequence;
        private long _sequence;
        private long _publishedSequence;
        private string _error;
        private volatile bool _disposed;

        internal WallpaperWorldPublisher(string path)
        {
            _path = path;
            _worker = new Thread(Publish) { IsBackground = true, Name = "WorldEvolution wallpaper publisher" };
            _worker.Start();
        }

        /// <summary>The sequence of the last world written to the file.</summary>
        internal long PublishedSequence => Interlocked.Read(ref _publishedSequence);

        /// <summary>Queues the world with its playback speed and month progress; returns its sequence.</summary>
        internal long Enqueue(WorldData world, int speed, float elapsed)
        {
            lock (_gate)
            {
                _pendingWorld = world.CaptureWallpaperPresentation(speed, elapsed);
                _pendingSequence = ++_sequence;
                _queued.Set();
                return _pendingSequence;
            }
        }

        /// <summary>Returns the last write error once, or null.</summary>
        internal string TakeError()
        {
            return Interlocked.Exchange(ref _error, null);
        }

        internal void DiscardPending()
        {
            lock (_gate) _pendingWorld = null;
        }

        public void Dispose()
        {
            _disposed = true;
            _queued.Set();
            _worker.Join(2000);
        }

        private void Publish()
        {
            while (true)
            {
                _queued.WaitOne();
                if (_disposed) return;
                WorldData world;
                long sequence;
                lock (_gate)
                {
                    world = _pendingWorld;
                    sequence = _pendingSequence;
                    _pendingWorld = null;
                }
                if (world == null) continue;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    var temporary = _path + ".tmp";
                    File.WriteAllText(temporary, JsonUtility.ToJson(world));
                    File.Move(temporary, _path, true);
                    Interlocked.Exchange(ref _publishedSequence, sequence);
                }
                catch (Exception exception)
                {
                    Interlocked.Exchange(ref _error, exception.Message);
                }
            }
        }
    }
}
