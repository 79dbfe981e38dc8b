using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Win32.SafeHandles;

namespace EvdeVia.Patching;

/// <summary>One logical download spread over several connections.
/// A missing 32 MiB point costs 32 MiB instead of the whole file.</summary>
public static class RangeDownloader
{
    /// <summary>Unit of both transfer and resuming. Big enough that a slow
    /// range already keeps a proxy busy, small enough that a lost one is cheap.</summary>
    public const int SegmentBytes = 32 * 1024 * 1024;

    private const int Attempts = 5;

    private static readonly TimeSpan SegmentTimeout = TimeSpan.FromMinutes(5);

    public sealed record Progress(
        long BytesCompleted,
        long BytesTotal,
        bool UsingFallback,
        int Connections);

    /// <summary>Size and last modification time of the remote file.</summary>
    public sealed record RemoteFile(long? Length, DateTimeOffset? LastModified);

    public static string StatePath(string destination) => destination + ".ranges";

    public static bool HasPendingState(string destination) => File.Exists(StatePath(destination));

    public static async Task<RemoteFile> ProbeAsync(
        HttpClient http, Uri url, CancellationToken token = default)
    {
        using var probeCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        probeCancellation.CancelAfter(TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            probeCancellation.Token);

        using (response)
            return response.IsSuccessStatusCode
                ? new RemoteFile(
                    response.Content.Headers.ContentLength is > 0 and var n ? n : null,
                    response.Content.Headers.LastModified)
                : new RemoteFile(null, null);
    }

    /// <summary>Drops unfinished segments without thinking twice.
    ///
    /// This is the resume point for work whose bytes cannot be checked afterwards.
    /// Keeping a loose prefix there would let a half-written range look complete just
    /// because its size happens to match.</summary>
    public static long KeepCompletedPrefixOnly(string destination, long expectedLength)
    {
        var statePath = StatePath(destination);
        if (!File.Exists(statePath))
            return File.Exists(destination) ? new FileInfo(destination).Length : 0;

        var header = File.ReadAllText(statePath).Split('\n', 2)[0];
        long keep = 0;
        if (header == $"v1 {expectedLength} {SegmentBytes}")
        {
            var done = LoadState(destination, expectedLength);
            for (int i = 0; i < done.Length && done[i]; i++)
                keep += SegmentLength(i, expectedLength);
        }
        if (File.Exists(destination))
        {
            using var stream = new FileStream(destination, FileMode.Open,
                FileAccess.Write, FileShare.None);
            stream.SetLength(keep);
        }
        File.Delete(statePath);
        return keep;
    }

    /// <summary>Bytes that do not need re-downloading.</summary>
    public static long CompletedBytes(string destination, long length) =>
        LoadState(destination, length).Select((done, i) => done ? SegmentLength(i, length) : 0).Sum();

    /// <summary>
    /// Downloads the whole file in segments. Parallel connections help only when
    /// <paramref name="maxConnections"/> is above one and more than one
    /// chunk of work remains.
    /// </summary>
    public static async Task DownloadAsync(
        HttpClient http,
        IReadOnlyList<Uri> sources,
        string destination,
        long length,
        IProgress<Progress>? progress = null,
        Func<CancellationToken, Task>? waitWhilePaused = null,
        int maxConnections = 16,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        if (sources is not { Count: > 0 })
            throw new ArgumentException("At least one download URL is required.", nameof(sources));
        if (length <= 0)
            throw new ArgumentOutOfRangeException(nameof(length));
        // Each range is a request; a proxy makes us look like a crowd, so keep
        // the crowd small.
        if (maxConnections is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(maxConnections));

        var done = LoadState(destination, length);
        var stateLock = new object();
        // Publish a state file before the first byte arrives. Otherwise a
        // process death between probing and the first completed segment
        // removes the remote validator and strands the partial download.
        SaveState(destination, length, done);

        var failover = new FailoverChunkSource(sources.Select(url =>
            new HttpRangeSource(http, url, length)).ToList());
        long received = Enumerable.Range(0, done.Length)
            .Select(i => done[i] ? SegmentLength(i, length) : 0L).Sum();
        int connections = 0;
        var pending = Enumerable.Range(0, done.Length).Where(i => !done[i]).ToList();

        await using var file = new FileStream(destination, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.Asynchronous);
        if (file.Length != length) file.SetLength(length);
        var handle = file.SafeFileHandle;

        void EmitProgress() => progress?.Report(new Progress(
            Math.Clamp(Interlocked.Read(ref received), 0, length), length,
            failover.ActiveIndex != 0, Volatile.Read(ref connections)));

        using var stopReporting = CancellationTokenSource.CreateLinkedTokenSource(token);
        var reporter = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(250, stopReporting.Token);
                    EmitProgress();
                }
            }
            catch (OperationCanceledException) { }
        });

        try
        {
            // Workers, never one task per segment: every chunk pools a buffer for its
            // whole life, and the link has a fixed number of useful connections.
            await AdaptiveParallel.RunAsync(
                pending,
                AdaptiveParallel.Tuning.ForDownloads(maxConnections),
                async (segment, cancellation) =>
                {
                    await DownloadSegmentAsync(failover, handle, segment, length,
                        waitWhilePaused,
                        bytes => Interlocked.Add(ref received, bytes),
                        cancellation);
                    lock (stateLock)
                    {
                        done[segment] = true;
                        SaveState(destination, length, done);
                    }
                },
                () => Interlocked.Read(ref received),
                token,
                count => Volatile.Write(ref connections, count));
        }
        finally
        {
            stopReporting.Cancel();
            await reporter;
        }
        EmitProgress();
        file.Flush(flushToDisk: true);
        File.Delete(StatePath(destination));
    }

    /// <summary>Fetches one range: pooled buffer, positional write,
    /// connections returned while another point is being written.</summary>
    private static async Task DownloadSegmentAsync(
        FailoverChunkSource failover, SafeFileHandle handle, int segment, long length,
        Func<CancellationToken, Task>? waitWhilePaused, Action<long> onReceived,
        CancellationToken token)
    {
        long offset = (long)segment * SegmentBytes;
        long size = SegmentLength(segment, length);

        // The one retry loop. A healthy peer mirror can finish the remainder, and only
        // when the whole point fails is the parent named in the exception.
        byte[] buffer = await failover.GetAsync(
            $"{offset}-{offset + size - 1}",
            async (stream, cancellation) =>
            {
                // Each attempt has its own time-out; a pause does not count against it.
                using var perAttempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                perAttempt.CancelAfter(SegmentTimeout);
                var attemptTime = Stopwatch.StartNew();
                byte[] data = ArrayPool<byte>.Shared.Rent((int)size);
                try
                {
                    int filled = 0;
                    while (filled < size)
                    {
                        var pause = waitWhilePaused?.Invoke(perAttempt.Token) ?? Task.CompletedTask;
                        if (!pause.IsCompleted)
                        {
                            perAttempt.CancelAfter(Timeout.InfiniteTimeSpan);
                            attemptTime.Stop();
                            await pause;
                            attemptTime.Start();
                            perAttempt.CancelAfter(TimeSpan.FromTicks(Math.Max(0, (SegmentTimeout - attemptTime.Elapsed).Ticks)));
                        }
                        int read = await stream.ReadAsync(data.AsMemory(filled, (int)(size - filled)),
                            perAttempt.Token);
                        if (read == 0)
                            throw new EndOfStreamException("The server closed the range early.");
                        filled += read;
                    }
                    RandomAccess.Write(handle, data.AsSpan(0, (int)size), offset);
                    return data;
                }
                catch
                {
                    ArrayPool<byte>.Shared.Return(data);
                    throw;
                }
            },
            token);

        try
        {
            onReceived(size);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static long SegmentLength(int segment, long length) =>
        Math.Min(SegmentBytes, length - (long)segment * SegmentBytes);

    private static int SegmentCount(long length) =>
        (int)((length + SegmentBytes - 1) / SegmentBytes);

    /// <summary>Which segments are already on disk. A size that no longer matches (a channel
    /// update, a different segment size) throws the whole map away.
    ///
    /// With no map at hand, whatever matches the channel already exercises the authenticated
    /// manifest: a file either is the baseline or will be validated against it before any
    /// client is allowed to start.</summary>
    private static bool[] LoadState(string destination, long length)
    {
        var done = new bool[SegmentCount(length)];
        var statePath = StatePath(destination);

        if (File.Exists(statePath))
        {
            var lines = File.ReadAllText(statePath).Split('\n', 2);
            bool valid = lines.Length == 2
                && lines[0] == $"v1 {length} {SegmentBytes}"
                && lines[1].Trim().Length == done.Length;
            if (valid)
            {
                string map = lines[1].Trim();
                for (int i = 0; i < done.Length; i++) done[i] = map[i] == '1';
            }
            return done;
        }

        if (File.Exists(destination))
        {
            long existing = new FileInfo(destination).Length;
            if (existing <= length)
                for (int i = 0; i < done.Length; i++)
                    done[i] = (long)i * SegmentBytes + SegmentLength(i, length) <= existing;
        }
        return done;
    }

    private static void SaveState(string destination, long length, bool[] done)
    {
        var statePath = StatePath(destination);
        var temp = statePath + ".tmp";
        File.WriteAllText(temp, $"v1 {length} {SegmentBytes}\n" +
            string.Concat(done.Select(d => d ? '1' : '0')));
        File.Move(temp, statePath, overwrite: true);
    }

    /// <summary>Random access over HTTP on the connection we already own.</summary>
    private sealed class HttpRangeSource(HttpClient http, Uri url, long length) : IChunkSource
    {
        public string Description => url.Host;

        public async Task<Stream> OpenReadAsync(string key, CancellationToken token = default)
        {
            int dash = key.IndexOf('-');
            long start = long.Parse(key[..dash]);
            long end = long.Parse(key[(dash + 1)..]);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new RangeHeaderValue(start, end);
            var response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token);
            try
            {
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    throw new HttpRequestException(
                        $"Range request returned {(int)response.StatusCode}.",
                        null, response.StatusCode);

                var range = response.Content.Headers.ContentRange;
                if (range?.From != start || range.To != end)
                    throw new InvalidDataException("The server answered a different byte range.");
                if (range.Length is { } total && total != length)
                    throw new InvalidDataException("The file on this server has a different size.");

                var body = await response.Content.ReadAsStreamAsync(token);
                return new HttpChunkSource.ResponseStream(body, response);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
    }
}
