using System.Diagnostics;

namespace Corkboard.Services;

/// <summary>
/// Per-frame timing instrumentation: each presented frame records the interval since the previous one.
/// CompositionTarget.Rendering fires once per DWM frame, so the interval IS the delivered frame period,
/// and the tail of its distribution is the stutter the user feels.
/// </summary>
public sealed class FrameMetrics
{
    private const int Capacity = 600; // ~10 s at 60 Hz

    private readonly double[] _samples = new double[Capacity];
    private readonly double[] _sortBuffer = new double[Capacity];
    private int _count;
    private int _next;
    private long _lastTimestamp;

    /// <remarks>Called at the start of an instrumented run; the first recorded interval is measured from here.</remarks>
    public void Reset()
    {
        _count = 0;
        _next = 0;
        _lastTimestamp = 0;
    }

    /// <remarks>Called once per presented frame, from CompositionTarget.Rendering on the UI thread.</remarks>
    public void Record()
    {
        var now = Stopwatch.GetTimestamp();
        // The first call after Reset only sets the baseline, so n calls record n - 1 intervals.
        if (_lastTimestamp != 0)
        {
            var ms = (now - _lastTimestamp) * 1000.0 / Stopwatch.Frequency;
            _samples[_next] = ms;
            // Once the ring is full the oldest sample is overwritten; _count stops at Capacity, so
            // percentiles cover the last 600 intervals at most.
            _next = (_next + 1) % Capacity;
            if (_count < Capacity) _count++;
        }
        _lastTimestamp = now;
    }

    /// <remarks>Percentiles over a copy of the ring, sorted.</remarks>
    public Snapshot Read()
    {
        // With no samples yet, every field of the snapshot is zero.
        if (_count == 0) return default;
        // Sorting a separate buffer keeps the ring in write order, so recording carries on
        // correctly after a read.
        Array.Copy(_samples, _sortBuffer, _count);
        Array.Sort(_sortBuffer, 0, _count);

        double Percentile(double p)
        {
            // The clamp keeps the index inside the sorted range; with 600 samples, p = 0.95 gives
            // round(0.95 * 599) = 569.
            var index = (int)Math.Clamp(Math.Round(p * (_count - 1)), 0, _count - 1);
            return _sortBuffer[index];
        }

        return new Snapshot(Percentile(0.50), Percentile(0.95), Percentile(0.99), _sortBuffer[_count - 1], _count);
    }

    /// <summary>Frame-interval percentiles in milliseconds.</summary>
    public readonly record struct Snapshot(double P50, double P95, double P99, double Worst, int Samples);
}
