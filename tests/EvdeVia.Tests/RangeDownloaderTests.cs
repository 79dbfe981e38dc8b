/*
 * Tests the segmented range downloader against a local site. It covers probing a file's length,
 * resuming from an on-disk state file, falling back from a missing URL to a working one, and
 * trimming a partial download to its finished prefix.
 */
using EvdeVia.Patching;

namespace EvdeVia.Tests;

public class RangeDownloaderTests
{
    /// <summary>
    /// Two full segments plus 1,000 bytes, so the file splits into three segments and the last one
    /// is short.
    /// </summary>
    private const int Length = 2 * RangeDownloader.SegmentBytes + 1000;

    [Fact]
    public async Task Downloads_several_segments_resumes_from_its_state_and_fails_over()
    {
        await using var site = await TestSite.StartAsync();
        var data = TestSite.Random(Length, 7);
        TestSite.Write(site.Served, "Zallavex.zip", data);
        var url = new Uri(site.BaseUri, "Zallavex.zip");
        using var http = new HttpClient();
        Assert.Equal(Length, (await RangeDownloader.ProbeAsync(http, url)).Length);

        var destination = Path.Combine(site.Root, "Zallavex.zip");
        File.WriteAllBytes(destination, data.AsSpan(0, RangeDownloader.SegmentBytes).ToArray());
        // The state holds version, total length and segment size, then one flag per segment; 100
        // marks only the first segment as finished, which matches the bytes already written.
        File.WriteAllText(RangeDownloader.StatePath(destination), $"v1 {Length} {RangeDownloader.SegmentBytes}\n100");
        Assert.Equal(RangeDownloader.SegmentBytes, RangeDownloader.CompletedBytes(destination, Length));

        var reports = new List<RangeDownloader.Progress>();
        // The missing URL comes first, so the download has to fall back to the second.
        await RangeDownloader.DownloadAsync(http, [new Uri(site.BaseUri, "missing.zip"), url], destination, Length,
            new InlineProgress<RangeDownloader.Progress>(reports.Add), maxConnections: 2);
        Assert.Equal(data, File.ReadAllBytes(destination));
        Assert.False(RangeDownloader.HasPendingState(destination));
        Assert.True(reports[^1].UsingFallback);
        Assert.Equal(Length, reports[^1].BytesCompleted);
    }

    [Fact]
    public void KeepCompletedPrefixOnly_drops_everything_after_the_first_unfinished_segment()
    {
        var destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "file.zip");
        File.WriteAllBytes(destination, new byte[Length]);
        // Segments one and three are finished but two is not, so only the first segment counts as
        // the kept prefix.
        File.WriteAllText(RangeDownloader.StatePath(destination), $"v1 {Length} {RangeDownloader.SegmentBytes}\n101");
        Assert.Equal(RangeDownloader.SegmentBytes, RangeDownloader.KeepCompletedPrefixOnly(destination, Length));
        Assert.Equal(RangeDownloader.SegmentBytes, new FileInfo(destination).Length);
        Assert.False(RangeDownloader.HasPendingState(destination));

        // A state whose recorded length differs from the expected one keeps nothing and truncates
        // the file to zero.
        File.WriteAllText(RangeDownloader.StatePath(destination), $"v1 {Length + 1} {RangeDownloader.SegmentBytes}\n111");
        Assert.Equal(0, RangeDownloader.KeepCompletedPrefixOnly(destination, Length));
        Assert.Equal(0, new FileInfo(destination).Length);
    }
}

/// <summary>
/// Calls the callback directly, rather than posting through a captured context as Progress&lt;T&gt;
/// does.
/// </summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
