/*
 * Tests the chunked game updater against a local TestSite server. Each test publishes a source
 * folder with StorePublisher into the served store. It then updates a game folder under the site
 * root from that store's channel, with receipts, cached blocks and any pending journal kept in a
 * separate state folder. Results are read from returned byte counts, installed files, progress
 * reports and the installed receipt. InterruptedApplyAsync cancels an apply once it reports the
 * applying phase, leaving a pending journal that RecoverAsync is then expected to finish or
 * refuse.
 */
using EvdeVia.Patching;
using EvdeVia.Stubs.GameServer;

namespace EvdeVia.Tests;

public class ChunkUpdateTests
{
    /// <summary>
    /// One game id serves publishing, manifest validation and every UpdateOptions, so all of them
    /// refer to the same store entries.
    /// </summary>
    private const string Game = "zallavexworld";

    /// <summary>
    /// Install and state folders sit under the site root, and the channel defaults to the store the
    /// tests publish into. The default ChangedFiles mode is the one that, per the repair test,
    /// trusts the receipt over the files on disk.
    /// </summary>
    private static UpdateOptions Options(TestSite site, UpdateVerificationMode mode = UpdateVerificationMode.ChangedFiles, Uri? channel = null) => new()
    {
        GameId = Game,
        InstallDirectory = Path.Combine(site.Root, "game"),
        StateDirectory = Path.Combine(site.Root, "state"),
        ChannelUri = channel ?? new Uri(site.BaseUri, "store/channel.json"),
        VerificationMode = mode,
    };

    /// <summary>
    /// Returns the manifest exactly as served: the publisher gives the manifest hash, and the file
    /// stored under that hash is read back and validated for this game, so tests hold the same
    /// block hashes and payload hash the updater sees.
    /// </summary>
    private static async Task<BuildManifest> PublishAsync(TestSite site, string source, string build)
    {
        var hash = await StorePublisher.PublishAsync(source, Path.Combine(site.Served, "store"), Game, build);
        return ManifestSource.ValidateAndAttach(File.ReadAllBytes(Path.Combine(site.Served, "store", "manifests", hash + ".json")), Game);
    }

    [Fact]
    public async Task UpdateAsync_installs_fetches_only_changed_blocks_and_repairs()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        // 900,000 random bytes plus the five bytes of "first" make the first install download
        // 900,005 bytes.
        TestSite.Write(source, "ZallavexWorld/Content/a.pak", TestSite.Random(900_000, 1));
        TestSite.Write(source, "b.txt", "first"u8.ToArray());
        await PublishAsync(site, source, "1");
        var updater = new ChunkUpdateService(new HttpClient());

        var first = await updater.UpdateAsync(Options(site));
        Assert.Equal("1", first.BuildId);
        Assert.Equal(900_005, first.DownloadedBytes);
        Assert.Equal("first", File.ReadAllText(Path.Combine(site.Root, "game", "b.txt")));

        // Only b.txt changes, to six bytes, so the second build is expected to fetch just those
        // six bytes and reuse the blocks of a.pak.
        TestSite.Write(source, "b.txt", "second"u8.ToArray());
        await PublishAsync(site, source, "2");
        var second = await updater.UpdateAsync(Options(site));
        Assert.Equal(("2", 6L), (second.BuildId, second.DownloadedBytes));
        Assert.Equal("second", File.ReadAllText(Path.Combine(site.Root, "game", "b.txt")));

        var pak = Path.Combine(site.Root, "game", "ZallavexWorld/Content/a.pak");
        // Overwrites the installed pak with ten other bytes without going through the updater.
        File.WriteAllBytes(pak, TestSite.Random(10, 2));
        Assert.Equal(0, (await updater.UpdateAsync(Options(site))).DownloadedBytes); // changed files only: the receipt says current
        // VerifyAll checks the files on disk, finds the pak wrong and fetches its full 900,000
        // bytes again, leaving it equal to the source.
        var repair = await updater.UpdateAsync(Options(site, UpdateVerificationMode.VerifyAll));
        Assert.Equal(900_000, repair.DownloadedBytes);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "ZallavexWorld/Content/a.pak")), File.ReadAllBytes(pak));
        // Finished updates leave no pending journal in the state folder.
        Assert.False(ChunkUpdateService.HasPendingUpdate(Path.Combine(site.Root, "state")));
    }

    [Fact]
    public async Task ApplyAsync_with_scope_is_finished_by_RecoverAsync_after_an_interruption()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        TestSite.Write(source, "keep.txt", "keep"u8.ToArray());
        TestSite.Write(source, "old.txt", "old"u8.ToArray());
        await PublishAsync(site, source, "1");
        var updater = new ChunkUpdateService(new HttpClient());
        // A second publish of the unchanged build 1 source supplies the manifest whose hash the
        // scope later expects to find installed.
        var baseline = await PublishAsync(site, source, "1");
        await updater.UpdateAsync(Options(site));

        File.Delete(Path.Combine(source, "old.txt"));
        TestSite.Write(source, "new.txt", "new"u8.ToArray());
        var target = await PublishAsync(site, source, "2");
        // The scope ties the work to a job id, names the baseline the install must be on, selects
        // the one added file to verify and the one dropped file to remove.
        var scope = new UpdateScope
        {
            JobId = "job-1",
            ExpectedBaselineManifestHash = InstalledBuildStore.GetManifestHash(baseline),
            VerificationPaths = ["new.txt"],
            RemovalPaths = ["old.txt"],
        };
        await InterruptedApplyAsync(site, updater, target, scope);
        var state = Path.Combine(site.Root, "state");
        // The interruption leaves a journal behind while the new file has not yet reached the game
        // folder.
        Assert.True(ChunkUpdateService.HasPendingUpdate(state));
        Assert.False(File.Exists(Path.Combine(site.Root, "game", "new.txt")));

        // Same baseline and paths but another job id: recovery must refuse a journal written for a
        // different job.
        var otherScope = new UpdateScope { JobId = "job-2", ExpectedBaselineManifestHash = scope.ExpectedBaselineManifestHash, VerificationPaths = ["new.txt"], RemovalPaths = ["old.txt"] };
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.RecoverAsync(Options(site), otherScope, target));

        await updater.RecoverAsync(Options(site), scope, target);
        Assert.False(ChunkUpdateService.HasPendingUpdate(state));
        Assert.Equal("new", File.ReadAllText(Path.Combine(site.Root, "game", "new.txt")));
        Assert.False(File.Exists(Path.Combine(site.Root, "game", "old.txt")));
        // After recovery the installed receipt carries the target's manifest hash.
        var installed = await InstalledBuildStore.LoadAsync(state, Game);
        Assert.Equal(InstalledBuildStore.GetManifestHash(target), InstalledBuildStore.GetManifestHash(installed!));
    }

    [Fact]
    public async Task Scope_rules_refuse_a_stale_baseline_an_unselected_change_and_a_protected_path()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        TestSite.Write(source, "a.txt", "a"u8.ToArray());
        var target = await PublishAsync(site, source, "1");
        var updater = new ChunkUpdateService(new HttpClient());
        var chunks = new HttpChunkSource(new HttpClient(), new Uri(site.BaseUri, "store/channel.json"));
        // Nothing is installed here, so a scope demanding a particular baseline cannot be met and
        // is refused.
        var stale = new UpdateScope { JobId = "j", ExpectedBaselineManifestHash = new string('0', 64), VerificationPaths = ["a.txt"] };
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(Options(site), target, chunks, stale));
        // A scope that selects no paths, while the target adds a.txt, leaves a change unselected
        // and is refused.
        var unselected = new UpdateScope { JobId = "j" };
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(Options(site), target, chunks, unselected));
        // Selecting a path under Launcher is refused even though a.txt is selected too.
        var protectedPath = new UpdateScope { JobId = "j", VerificationPaths = ["a.txt", "Launcher/x.dll"] };
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(Options(site), target, chunks, protectedPath));
        // None of the refused applies wrote an install receipt.
        Assert.Null(await InstalledBuildStore.LoadAsync(Path.Combine(site.Root, "state"), Game));
    }

    [Fact]
    public async Task A_corrupt_cached_block_is_downloaded_again_and_a_tampered_manifest_is_refused()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        TestSite.Write(source, "a.bin", TestSite.Random(1000, 3));
        var manifest = await PublishAsync(site, source, "1");
        // Hash of the file's first block, under which a wrong copy is planted in the state's block
        // cache.
        var hash = manifest.Files[0].Chunks[0].Hash;
        // The planted 1000 bytes are other random data; the update still downloads 1000 bytes, so
        // a cached block whose content does not match its name is fetched again rather than used.
        TestSite.Write(Path.Combine(site.Root, "state"), Path.Combine("chunks", hash + ".bin"), TestSite.Random(1000, 4));
        var updater = new ChunkUpdateService(new HttpClient());
        Assert.Equal(1000, (await updater.UpdateAsync(Options(site))).DownloadedBytes);

        // The manifest file is stored under its payload hash; replacing the quoted build id 1 with
        // 9 changes its content, and the update must then refuse it as invalid data.
        var manifestPath = Path.Combine(site.Served, "store", "manifests", manifest.ValidatedData!.PayloadHash + ".json");
        File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("\"1\"", "\"9\""));
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.UpdateAsync(Options(site)));
    }

    [Fact]
    public async Task A_failing_channel_falls_back_and_a_held_install_is_locked()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        TestSite.Write(source, "a.bin", TestSite.Random(1000, 5));
        await PublishAsync(site, source, "1");
        // The primary channel points at a path the site does not serve, so only the fallback store
        // can supply the build.
        var options = Options(site, channel: new Uri(site.BaseUri, "missing/channel.json"));
        options = new UpdateOptions
        {
            GameId = options.GameId, InstallDirectory = options.InstallDirectory, StateDirectory = options.StateDirectory,
            ChannelUri = options.ChannelUri, FallbackChannelUris = [new Uri(site.BaseUri, "store/channel.json")],
            UseInstallRootLock = true,
        };
        var messages = new List<string>();
        var updater = new ChunkUpdateService(new HttpClient());
        // While the test holds the install-root lock, an update with UseInstallRootLock fails with
        // IOException.
        using (InstallRootLock.Acquire(options.InstallDirectory))
            await Assert.ThrowsAsync<IOException>(() => updater.UpdateAsync(options));
        // Once the lock is released the update succeeds, and one of its progress messages names
        // the fallback source as a backup.
        await updater.UpdateAsync(options, new Inline(p => messages.Add(p.Message)));
        Assert.Contains(messages, m => m.StartsWith("From ") && m.Contains(" (backup; "));
    }

    [Fact]
    public async Task An_overlong_block_fails_over_and_its_progress_still_reaches_the_total()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        TestSite.Write(source, "a.bin", TestSite.Random(1000, 7));
        // Hash of the file's first block, used to find its copy in the second store.
        var hash = (await PublishAsync(site, source, "1")).Files[0].Chunks[0].Hash;
        var longStore = Path.Combine(site.Served, "long");
        await StorePublisher.PublishAsync(source, longStore, Game, "1");
        // Stored blocks live in a folder named by the hash's first two characters.
        var block = Path.Combine(longStore, "chunks", hash[..2], hash + ".bin");
        File.AppendAllText(block, "!"); // the first source sends one byte too many
        // The long store is tried first; the normal store is the fallback.
        var defaults = Options(site, channel: new Uri(site.BaseUri, "long/channel.json"));
        var options = new UpdateOptions
        {
            GameId = defaults.GameId, InstallDirectory = defaults.InstallDirectory, StateDirectory = defaults.StateDirectory,
            ChannelUri = defaults.ChannelUri, FallbackChannelUris = [new Uri(site.BaseUri, "store/channel.json")],
        };
        // Keeps the last downloading report, which must show 1000 of 1000 bytes after failover, so
        // neither the extra byte nor the abandoned attempt leaves the count short of or over the
        // total.
        UpdateProgress? downloaded = null;
        await new ChunkUpdateService(new HttpClient()).UpdateAsync(options, new Inline(p => { if (p.Phase == "downloading") downloaded = p; }));
        Assert.Equal((1000L, 1000L), (downloaded!.BytesCompleted, downloaded.BytesTotal));
    }

    [Fact]
    public async Task A_pause_longer_than_the_request_timeout_does_not_end_the_download()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        TestSite.Write(source, "a.bin", TestSite.Random(1000, 6));
        await PublishAsync(site, source, "1");
        var defaults = Options(site);
        // Set to 1 by the first pause; Interlocked.Exchange returns the old value, so only the
        // first call with a cancelable token waits.
        var paused = 0;
        var http = new HttpClient();
        (await http.GetAsync(defaults.ChannelUri)).EnsureSuccessStatusCode(); // a warm server, so only the pause can outlast the time-out
        var options = new UpdateOptions
        {
            GameId = defaults.GameId, InstallDirectory = defaults.InstallDirectory, StateDirectory = defaults.StateDirectory,
            ChannelUri = defaults.ChannelUri, RequestTimeout = TimeSpan.FromSeconds(1),
            WaitWhilePaused = t => t.CanBeCanceled && Interlocked.Exchange(ref paused, 1) == 0 ? Task.Delay(2000, t) : Task.CompletedTask,
        };
        Assert.Equal(1000, (await new ChunkUpdateService(http).UpdateAsync(options)).DownloadedBytes);
        Assert.Equal(1, paused);
    }

    [Fact]
    public async Task RecoverAsync_without_a_scope_finishes_the_pending_transaction()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("source");
        TestSite.Write(source, "a.txt", "a"u8.ToArray());
        var target = await PublishAsync(site, source, "1");
        var updater = new ChunkUpdateService(new HttpClient());
        // Leaves a journal for build 1 over a folder where nothing is installed yet.
        await InterruptedApplyAsync(site, updater, target, new UpdateScope { JobId = "j", VerificationPaths = ["a.txt"] });
        // Only options are given, so the pending journal alone must carry what recovery needs to
        // place a.txt and clear itself.
        await updater.RecoverAsync(Options(site));
        Assert.Equal("a", File.ReadAllText(Path.Combine(site.Root, "game", "a.txt")));
        Assert.False(ChunkUpdateService.HasPendingUpdate(Path.Combine(site.Root, "state")));
    }

    /// <summary>Stops an apply right after its journal is written, as a crash would.</summary>
    private static async Task InterruptedApplyAsync(TestSite site, ChunkUpdateService updater, BuildManifest target, UpdateScope scope)
    {
        // Blocks come from the same store channel the default options use.
        var chunks = new HttpChunkSource(new HttpClient(), new Uri(site.BaseUri, "store/channel.json"));
        using var interrupt = new CancellationTokenSource();
        // The token is cancelled from inside the first applying report; Inline runs that callback
        // synchronously, so the cancel lands before the apply goes on.
        var progress = new Inline(p => { if (p.Phase == "applying") interrupt.Cancel(); });
        // ThrowsAnyAsync also accepts TaskCanceledException and other subclasses.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.ApplyAsync(Options(site), target, chunks, scope, progress, interrupt.Token));
    }

    /// <summary>
    /// Calls the action synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a synchronization context or the thread pool; the tests rely on seeing each report
    /// before the updater moves on.
    /// </summary>
    internal sealed class Inline(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
