using System.Diagnostics;
using Serilog;

namespace MouseSuite.Core.Input;

/// <summary>
/// How long a trigger press must be held before it opens the menu; updated at runtime when the
/// setting changes.
/// </summary>
public sealed class HoldThresholdTimer
{
    private readonly ILogger _logger;
    private int _thresholdMs;

    public HoldThresholdTimer(int holdThresholdMs, ILogger logger)
    {
        _logger = logger.ForContext<HoldThresholdTimer>();
        _thresholdMs = holdThresholdMs;
    }

    public int ThresholdMs
    {
        get => Volatile.Read(ref _thresholdMs);
        set
        {
            Volatile.Write(ref _thresholdMs, value);
            _logger.Information("Hold threshold set. ThresholdMs={ThresholdMs}", value);
        }
    }

    /// <summary>Tells whether a press made at one Stopwatch timestamp has been held long enough at another.</summary>
    public bool IsHeldLongEnough(long downTimestamp, long nowTimestamp)
    {
        return Stopwatch.GetElapsedTime(downTimestamp, nowTimestamp).TotalMilliseconds >= ThresholdMs;
    }
}
