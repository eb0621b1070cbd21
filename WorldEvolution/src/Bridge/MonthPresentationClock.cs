/*
 * Paces the displayed month in seconds. Progress grows at speed times real time while running and
 * is clamped to five seconds. A day is due at 0.6 s and a month at 5 s.
 */
namespace WorldEvolution.Bridge;

internal sealed class MonthPresentationClock
{
    internal const double SecondsPerMonth = 5.0;
    internal const double SecondsPerDay = 0.6;
    private int _speed = 1;
    private double _elapsed;
    private DateTimeOffset _lastUpdated;
    private bool _running;

    internal double Progress(DateTimeOffset now) => double.Clamp(_elapsed + (_running ? Math.Max(0.0, (now - _lastUpdated).TotalSeconds) * _speed : 0.0), 0.0, SecondsPerMonth);
    internal bool IsDue(DateTimeOffset now) => _running && Progress(now) >= SecondsPerMonth;
    internal bool IsDayDue(DateTimeOffset now) => _running && Progress(now) >= SecondsPerDay;

    internal void ConsumeDay(DateTimeOffset now)
    {
        // Takes one day off the progress and stops the clock, so Start must run again before the
        // next day; at speed 2, 0.4 s after starting from 0, progress 0.8 leaves 0.2.
        _elapsed = Math.Max(0.0, Progress(now) - SecondsPerDay); _lastUpdated = now; _running = false;
    }

    internal void Start(DateTimeOffset now) { _elapsed = Progress(now); _lastUpdated = now; _running = true; }
    internal void Pause(DateTimeOffset now) { _elapsed = Progress(now); _running = false; }
    internal void SetSpeed(DateTimeOffset now, int speed) { _elapsed = Progress(now); _lastUpdated = now; _speed = speed; }
    internal void Reset(DateTimeOffset now) { _elapsed = 0; _lastUpdated = now; _running = false; }
}
