namespace EvdeVia.Helpers;

/// <summary>What the footer shows of one download: bytes, speed and time left.</summary>
public sealed record DownloadTelemetrySnapshot(
    long DownloadedBytes,
    bool IsActive,
    long Sequence,
    long? TotalBytes,
    double BytesPerSecond,
    TimeSpan? EstimatedTimeRemaining)
{
    /// <summary>The speed while the download runs; zero once it stopped.</summary>
    public double EffectiveBytesPerSecond => IsActive ? BytesPerSecond : 0d;
}

/// <summary>Smooths the speed of one download over its progress reports (times in seconds).</summary>
public sealed class DownloadTelemetryTracker
{
    /// <summary>
    /// A gap this long or longer lets the newest sample replace the smoothed speed outright;
    /// shorter gaps blend in proportionally.
    /// </summary>
    private const double SmoothingSeconds = 3;
    private long _downloaded, _sequence;
    private long? _total;
    private double _lastTime, _speed;
    private bool _active, _paused;

    public DownloadTelemetrySnapshot Start(long existingBytes, long? totalBytes, double time)
    {
        _downloaded = existingBytes;
        _total = totalBytes;
        _lastTime = time;
        _speed = 0;
        _active = true;
        _paused = false;
        return Snapshot();
    }

    public DownloadTelemetrySnapshot Report(long downloadedBytes, long? totalBytes, double time)
    {
        if (!_active) return Snapshot();
        double elapsed = time - _lastTime;
        if (elapsed > 0 && !_paused)
        {
            // Bytes going backwards give a zero sample instead of a negative speed.
            double sample = Math.Max(0, downloadedBytes - _downloaded) / elapsed;
            double weight = Math.Min(1, elapsed / SmoothingSeconds);
            // The gap sets the weight: at 300 B/s, a 600 B/s sample after 1 s gives 300 + 300 ×
            // 1/3 = 400. When the speed is zero (at start, after a pause or stop), the sample is
            // taken as it is.
            _speed = _speed <= 0 ? sample : _speed + (sample - _speed) * weight;
        }
        _downloaded = downloadedBytes;
        _total = totalBytes ?? _total;
        _lastTime = time;
        return Snapshot();
    }

    public DownloadTelemetrySnapshot SetPaused(bool paused, double time)
    {
        _paused = paused;
        // Moving the clock keeps the paused span out of the first sample after resuming.
        _lastTime = time;
        if (paused) _speed = 0;
        return Snapshot();
    }

    public DownloadTelemetrySnapshot Stop()
    {
        _active = false;
        _speed = 0;
        return Snapshot();
    }

    private DownloadTelemetrySnapshot Snapshot()
    {
        // No estimate without a positive speed and a total at least the bytes so far. The cap
        // keeps FromSeconds from overflowing on a tiny speed.
        TimeSpan? remaining = _active && _speed > 0 && _total is { } total && total >= _downloaded
            ? TimeSpan.FromSeconds(Math.Min((total - _downloaded) / _speed, TimeSpan.MaxValue.TotalSeconds - 1))
            : null;
        // Every snapshot takes the next sequence number, so later snapshots always compare higher.
        return new DownloadTelemetrySnapshot(_downloaded, _active, ++_sequence, _total, _paused ? 0 : _speed, remaining);
    }
}
