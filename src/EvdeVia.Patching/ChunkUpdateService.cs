/*
 * Updates a game installation to a target manifest by reusing bytes already on disk and
 * downloading only the content-hashed blocks it cannot find locally. ApplyAsync snapshots the
 * scope, normalizes options, re-parses the manifest from its receipt form and checks the seasonal
 * scope. It then takes the install-root lock and the state-directory lock, finishes any pending
 * transaction and builds a plan. ExecuteAsync runs fixed phases in order: check installed files,
 * rehash cached blocks, scan old files for wanted blocks, download the rest in parallel, rebuild
 * and hash each changed file in staging, and commit through InstallTransaction. One hash-keyed
 * dictionary of block locations carries results from phase to phase.
 */
using System.Security.Cryptography;
using System.Net.Http;
using EvdeVia.Patching.Seasonal;

namespace EvdeVia.Patching;

/// <summary>Updates games from signed manifests and CDC block deltas.</summary>
public sealed partial class ChunkUpdateService
{
    /// <summary>
    /// Handed to HttpChunkSource when a chunk source is built from a URI; it may be null.
    /// </summary>
    private HttpClient? httpClient;
    /// <summary>
    /// 64 MiB (67,108,864 bytes) of headroom added to the staging and download bytes before
    /// EnsureFreeSpace compares them with the drive.
    /// </summary>
    private const long FreeSpaceMargin = 64L * 1024 * 1024;

    public ChunkUpdateService(HttpClient? httpClient = null) => this.httpClient = httpClient;
    /// <summary>
    /// Only tests whether the transaction file exists in the state directory; it neither reads nor
    /// locks it, so the answer can change before a later recovery takes the locks.
    /// </summary>
    public static bool HasPendingUpdate(string stateDirectory)
        => File.Exists(Path.Combine(stateDirectory, "transaction.json"));

    /// <summary>Finish committing or rolling back an update before any game launch.</summary>
    public async Task RecoverAsync(UpdateOptions options, CancellationToken token = default)
    {
        // Normalizing first means both locks below are taken on the canonical install and state
        // paths.
        options = Normalize(options);
        // Every entry point takes the install-root lock before update.lock, so all callers acquire
        // the two locks in one order.
        using var installLock = AcquireInstallLock(options);
        using var updateLock = AcquireLock(options);
        // Preserve a pending transaction's own scope. Never synthesize a permissive empty scope
        // here or an interrupted seasonal transaction can be rolled back.
        await new InstallTransaction(options, null, null).RecoverAsync(token);
    }

    /// <summary>Verify/fetch/stage/commit a validated manifest and explicit transaction root.</summary>
    public async Task<UpdateResult> ApplyAsync(
        UpdateOptions options,
        BuildManifest validatedTarget,
        IChunkSource source,
        UpdateScope scope,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // From here on the snapshot, not the caller's object, is what validation, planning and the
        // transaction see.
        scope = UpdatePlan.SnapshotScope(scope);
        options = Normalize(options);
        // Round-tripping through the receipt format yields a separate manifest built by
        // DeserializeReceipt for options.GameId; every later step uses that copy instead of
        // validatedTarget.
        var target = ManifestSource.DeserializeReceipt(ManifestSource.SerializeReceipt(validatedTarget), options.GameId);
        // This runs before any lock is taken, so a rejected scope throws without opening the
        // transaction.
        ValidateSeasonalScope(options, target, scope);
        return await LockAndExecuteAsync(options, target, source, scope, progress, token);
    }

    /// <summary>Locks the installation, finishes a pending transaction, plans and executes the update.</summary>
    private async Task<UpdateResult> LockAndExecuteAsync(
        UpdateOptions options, BuildManifest target, IChunkSource source, UpdateScope? scope,
        IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        using var installLock = AcquireInstallLock(options);
        using var updateLock = AcquireLock(options);
        // Recovery completes before the installed build is loaded, so the plan is compared against
        // whatever state recovery leaves committed.
        var transaction = new InstallTransaction(options, scope, InstalledBuildStore.GetManifestHash(target));
        await transaction.RecoverAsync(token);

        // Can be null; ExecuteAsync then runs the extra adopt scan and skips the early no-op
        // return.
        var previous = await InstalledBuildStore.LoadAsync(options.StateDirectory, options.GameId, token);
        var plan = UpdatePlan.Create(target, previous, options.VerificationMode, scope);
        return await ExecuteAsync(options, target, previous, plan, source, transaction, progress, token);
    }

    /// <summary>
    /// Recovers with a known scope and target hash instead of the nulls the other overload passes,
    /// after the same validation as ApplyAsync; nothing is planned or downloaded.
    /// </summary>
    public async Task RecoverAsync(
        UpdateOptions options, UpdateScope scope, BuildManifest validatedTarget,
        CancellationToken token = default)
    {
        scope = UpdatePlan.SnapshotScope(scope);
        options = Normalize(options);
        var target = ManifestSource.DeserializeReceipt(ManifestSource.SerializeReceipt(validatedTarget), options.GameId);
        ValidateSeasonalScope(options, target, scope);
        using var installLock = AcquireInstallLock(options);
        using var updateLock = AcquireLock(options);
        await new InstallTransaction(options, scope, InstalledBuildStore.GetManifestHash(target)).RecoverAsync(token);
    }

    /// <summary>
    /// Must run with both locks held and after recovery; the lists changed and missing and the
    /// dictionaries needed and sources carry each phase's results into the next.
    /// </summary>
    private async Task<UpdateResult> ExecuteAsync(
        UpdateOptions options, BuildManifest target, BuildManifest? previous, UpdatePlan plan,
        IChunkSource chunkSource, InstallTransaction transaction,
        IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        var removals = plan.Removals;
        var changed = new List<ManifestFile>();
        // unchecked_ starts at the bytes the plan skipped and grows by every file that verifies as
        // unchanged; it later seeds unchangedBytes.
        long verified = 0, unchecked_ = plan.UncheckedBytes;
        long total = target.Files.Sum(f => f.Length), verificationTotal = plan.VerificationFiles.Sum(f => f.Length);
        int verifiedFiles = 0;
        // Starting at 0 makes the first throttled call report, since TickCount64 counts
        // milliseconds since boot.
        long lastProgressReport = 0;

        void Report(string phase, long done, long size, int files, int fileCount, string message)
            => progress?.Report(new UpdateProgress(phase, done, size, files, fileCount, message));

        // Frequent phases report at most every 100 ms, but a finished phase always reports.
        void ReportThrottled(string phase, long done, long size, int files, int fileCount, string message)
        {
            long now = Environment.TickCount64;
            // Example: last report at tick 1000, now 1050, done 5 of 10, so it is skipped; done 10
            // of 10 reports regardless of the interval.
            if (done < size && now - lastProgressReport < 100) return;
            lastProgressReport = now;
            Report(phase, done, size, files, fileCount, message);
        }

        foreach (var file in plan.VerificationFiles)
        {
            await Pause(options, token);
            var path = PathPolicy.Resolve(options.InstallDirectory, file.Path);
            bool match = await FileIntegrity.MatchesAsync(path, file.Length, file.Sha256, token);
            // verified counts every examined byte for progress, while only matching files add to
            // unchecked_.
            if (match) unchecked_ += file.Length; else changed.Add(file);
            verified += file.Length;
            Report("checking", verified, verificationTotal, ++verifiedFiles, plan.VerificationFiles.Count, file.Path);
        }

        // For the seasonal game the metadata in effect is always validated: the staged copy if it
        // is being rebuilt, otherwise the installed copy.
        bool writeSeasonConfig = options.GameId == SeasonalOverlayPolicy.GameId && changed.Any(f => f.Path == SeasonalOverlayPolicy.MetadataPath);
        if (options.GameId == SeasonalOverlayPolicy.GameId && !writeSeasonConfig)
            await SeasonalOverlayPolicy.ValidateMetadataAsync(PathPolicy.Resolve(options.InstallDirectory, SeasonalOverlayPolicy.MetadataPath), token);

        // The no-op exit needs no changed files, no removals and an identical manifest hash; with
        // previous null it never applies, so a first install always goes through the transaction.
        if (changed.Count == 0 && removals.Count == 0
            && previous is not null && InstalledBuildStore.GetManifestHash(target) == InstalledBuildStore.GetManifestHash(previous))
        {
            Report("complete", verificationTotal, verificationTotal, verifiedFiles, plan.VerificationFiles.Count, target.BuildId);
            // Nothing downloaded; the whole target counts as unchanged.
            return new UpdateResult(target.BuildId, 0, total);
        }

        // One entry per distinct block hash across all changed files, keeping the first reference;
        // a block used by two files is fetched at most once. Ordinal comparison treats case
        // variants of a hash as different keys.
        var needed = changed.SelectMany(f => f.Chunks)
            .GroupBy(c => c.Hash, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Maps each found hash to a file, offset and length; staging reads blocks only through
        // this map.
        var sources = new Dictionary<string, LocalChunk>(StringComparer.Ordinal);
        var chunkRoot = Path.Combine(options.StateDirectory, "chunks");
        PathPolicy.RejectReparsePoints(options.StateDirectory, chunkRoot);
        Directory.CreateDirectory(chunkRoot);

        // Cached block files are independently rehashed even when their file names are trusted,
        // so a corrupted cache entry automatically falls back to a verified server transfer.
        long foundBytes = 0;
        var neededTotal = needed.Values.Sum(c => c.Length);
        long cached = 0;
        int cachedChunks = 0;
        foreach (var chunk in needed.Values)
        {
            await Pause(options, token);
            // Cache entries are named by hash; a valid one becomes a whole-file source at offset
            // 0, and an invalid one is deleted.
            var path = CachePath(options, chunk.Hash);
            if (await FileIntegrity.MatchesAsync(path, chunk.Length, chunk.Hash, token))
            {
                sources.Add(chunk.Hash, new LocalChunk(path, 0, chunk.Length));
                foundBytes += chunk.Length;
            }
            else if (File.Exists(path)) File.Delete(path);
            // Rejected blocks also advance the counter so this phase's progress reaches
            // neededTotal.
            cached += chunk.Length;
            ReportThrottled("verifying", cached, neededTotal, ++cachedChunks, needed.Count, "Verifying previously downloaded data.");
        }

        // Duplicate reusable files share one pass; offsets use Stream.Position, not ReadAt.
        var reusable = plan.ReuseFiles;
        // The key is path plus NUL plus hash, compared case-insensitively; NUL cannot occur in a
        // path, so two different pairs cannot form the same key, and a duplicate entry is scanned
        // once.
        var reused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The total uses the same de-duplication key so the progress denominator matches the bytes
        // actually scanned.
        long reuseTotal = reusable.DistinctBy(f => f.Path + "\0" + f.Sha256, StringComparer.OrdinalIgnoreCase).Sum(f => f.Length), reuseScanned = 0;
        foreach (var file in reusable)
        {
            // sources only receives keys taken from needed, so equal counts mean every needed
            // block has a location.
            if (sources.Count == needed.Count) break; // skip the remaining old-file scan
            await Pause(options, token);
            if (!reused.Add(file.Path + "\0" + file.Sha256)) continue;
            var sourcePath = PathPolicy.Resolve(options.InstallDirectory, file.Path);
            // A vanished file still advances progress by its manifest length.
            if (!File.Exists(sourcePath)) { reuseScanned += file.Length; continue; }
            await using var input = OpenRead(sourcePath);
            // Offsets add up manifest chunk lengths in order; with chunks of 4096 and 8192 bytes
            // the second starts at 4096.
            long offset = 0;
            foreach (var chunk in file.Chunks)
            {
                await Pause(options, token);
                // The bounds test keeps a read inside the current file: file length 10000, offset
                // 8192, chunk 4096 gives 8192 > 5904, so it is skipped.
                if (needed.ContainsKey(chunk.Hash) && !sources.ContainsKey(chunk.Hash) && offset <= input.Length - chunk.Length)
                {
                    var data = new byte[chunk.Length]; input.Position = offset;
                    await input.ReadExactlyAsync(data, token);
                    // The old file may no longer match its manifest, so only bytes whose hash
                    // matches are recorded.
                    if (ManifestCodec.Hash(data) == chunk.Hash)
                    {
                        sources.Add(chunk.Hash, new LocalChunk(sourcePath, offset, chunk.Length));
                        foundBytes += chunk.Length;
                    }
                }
                offset += chunk.Length;
                ReportThrottled("reusing", reuseScanned + offset, reuseTotal, 0, changed.Count, file.Path);
            }
            reuseScanned += file.Length;
        }
        // With no installed build, changed files that are also reuse candidates and exist on disk
        // are split by GearChunker's content-defined boundaries, so a block is found wherever its
        // bytes now sit.
        if (previous is null && sources.Count != needed.Count)
        {
            var reusablePaths = new HashSet<string>(plan.ReuseFiles.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            var verificationFiles = changed.Where(f => reusablePaths.Contains(f.Path))
                .Select(f => (File: f, Path: PathPolicy.Resolve(options.InstallDirectory, f.Path)))
                .Where(f => File.Exists(f.Path))
                .Select(f => (File: f.File, Path: f.Path, Length: new FileInfo(f.Path).Length)).ToList();
            long adoptTotal = verificationFiles.Sum(f => f.Length), adoptScanned = 0;
            foreach (var item in verificationFiles)
            {
                var file = item.File; var sourcePath = item.Path;
                if (sources.Count == needed.Count) break;
                await Pause(options, token);
                // Rechecked because a file may disappear after the list was built.
                if (!File.Exists(sourcePath)) continue;
                await using var input = OpenRead(sourcePath);
                long offset = 0;
                await GearChunker.ChunkAsync(input, async data =>
                {
                    await Pause(options, token);
                    var hash = ManifestCodec.Hash(data.Span);
                    // Hash and length must both match; TryAdd keeps the first location found and
                    // counts bytes only for a new entry.
                    if (needed.TryGetValue(hash, out var chunk) && chunk.Length == data.Length
                        && sources.TryAdd(hash, new LocalChunk(sourcePath, offset, data.Length)))
                        foundBytes += data.Length;

                    // offset is the running sum of piece lengths in the order ChunkAsync delivers
                    // them, giving the start recorded for the next piece.
                    offset += data.Length;
                    ReportThrottled("reusing", adoptScanned + offset, adoptTotal, 0, changed.Count, file.Path);
                }, token);
                adoptScanned += input.Length;
            }
        }
        // Blocks still without a location; their size drives download progress and the space
        // check.
        var missing = needed.Values.Where(c => !sources.ContainsKey(c.Hash)).ToList();
        long downloadTotal = missing.Sum(c => c.Length);
        // Counts each reference in changed files, so a locally found block used twice adds its
        // length twice; missing blocks are excluded because they have no source yet.
        long unchangedBytes = unchecked_ + changed.SelectMany(f => f.Chunks).Where(c => sources.ContainsKey(c.Hash)).Sum(c => c.Length);

        transaction.Prepare();
        // Needs room for the rebuilt files plus the downloads plus the margin; for example 2 GiB
        // changed and 500 MiB to fetch require about 2.56 GiB. checked makes an overflowing sum
        // throw instead of wrapping.
        EnsureFreeSpace(options, checked(changed.Sum(f => f.Length) + downloadTotal + FreeSpaceMargin));

        // receivedBytes grows with every read callback; downloadedBytes and downloadedChunks
        // change only when a whole block finishes.
        long downloadedBytes = 0, receivedBytes = 0;
        int downloadedChunks = 0, connections = 0;

        // Telemetry only: each ReadAsync chunk updates one counter; a background task reports a
        // coherent snapshot four times per second and stops before the downloaded file is committed.
        string RateText()
        {
            // Reconfigurable targets revise their connection count while the transfer is running.
            int count = Volatile.Read(ref connections);
            return $"From {chunkSource.Description} · {count} connections";
        }
        // Clamping keeps the reported value within 0 and downloadTotal, whatever the callback sums
        // reach.
        void ReportDownload() => Report("downloading", Math.Clamp(Interlocked.Read(ref receivedBytes), 0, downloadTotal), downloadTotal,
            Volatile.Read(ref downloadedChunks), missing.Count, RateText());
        Report("downloading", 0, downloadTotal, 0, missing.Count, "Downloading missing blocks.");
        // The linked source stops the reporter either on caller cancellation or explicitly in the
        // finally block.
        using var stopReporting = CancellationTokenSource.CreateLinkedTokenSource(token);
        var telemetry = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // Cancelling the delay throws OperationCanceledException, which ends the loop
                    // quietly.
                    await Task.Delay(250, stopReporting.Token);
                    ReportDownload();
                }
            }
            catch (OperationCanceledException) { }
        });
        try
        {
            // Concurrency tuning starts from MaxParallelDownloads, limited to 1..32 by Normalize;
            // the byte reader lets AdaptiveParallel observe throughput, and the last callback
            // publishes the connection count to RateText.
            await AdaptiveParallel.RunAsync(missing, AdaptiveParallel.Tuning.ForDownloads(options.MaxParallelDownloads), async (chunk, cancellation) =>
            {
                await AcquireChunkAsync(options, chunkSource, chunk, cancellation,
                    (bytes) => Interlocked.Add(ref receivedBytes, bytes));

                Interlocked.Add(ref downloadedBytes, chunk.Length);
                Interlocked.Increment(ref downloadedChunks);
            }, () => Interlocked.Read(ref receivedBytes), token, (count) => Volatile.Write(ref connections, count));
        }
        finally
        {
            // Awaiting the stopped task ensures no background report runs after this; the
            // following ReportDownload supplies the final values.
            stopReporting.Cancel();
            await telemetry;
        }
        ReportDownload();

        // After this every key in needed has an entry, so the lookups during staging cannot miss.
        foreach (var chunk in missing)
            sources[chunk.Hash] = new LocalChunk(CachePath(options, chunk.Hash), 0, chunk.Length);

        // Reconstruct every changed file in one temporary transaction directory, verify every
        // complete file, and then atomically replace the old generation.
        long stagedBytes = 0, stagingTotal = changed.Sum(f => f.Length);
        int stagedFiles = 0;
        foreach (var file in changed)
        {
            await Pause(options, token);
            var staged = transaction.Stage(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            PathPolicy.RejectReparsePoints(options.StateDirectory, staged);
            // CreateNew makes the open fail if the staged path already exists rather than
            // overwriting a leftover file.
            await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                foreach (var expected in file.Chunks)
                {
                    await Pause(options, token);
                    var local = sources[expected.Hash];
                    // Checked before each read because a source may be an installed file or a
                    // cache file under either root.
                    CheckSourcePath(options, local.Path);
                    await using var block = OpenRead(local.Path);
                    block.Position = local.Offset;
                    var data = new byte[local.Length];
                    await block.ReadExactlyAsync(data, token);
                    // A block that no longer hashes correctly aborts before anything is applied.
                    if (ManifestCodec.Hash(data) != expected.Hash)
                        throw new InvalidDataException("A local block changed while preparing the update. Retry the update.");
                    fileHash.AppendData(data);
                    await output.WriteAsync(data, token);
                    stagedBytes += data.Length;
                    Report("staging", stagedBytes, stagingTotal, stagedFiles, changed.Count, file.Path);
                }
                // The whole file must match length and lowercase hex SHA-256, catching wrong block
                // order or content that per-block checks miss.
                if (output.Length != file.Length || Convert.ToHexStringLower(fileHash.GetHashAndReset()) != file.Sha256)
                    throw new InvalidDataException($"Rebuilt file '{file.Path}' failed verification.");
                // Flush(true) pushes the bytes to disk before the transaction applies them.
                output.Flush(true);
            }
            // stagedFiles increases only after the file passes verification.
            Report("staging", stagedBytes, stagingTotal, ++stagedFiles, changed.Count, file.Path);
        }

        if (writeSeasonConfig)
            await SeasonalOverlayPolicy.ValidateMetadataAsync(transaction.Stage(SeasonalOverlayPolicy.MetadataPath), token);

        await Pause(options, token);
        Report("applying", 0, 0, 0, changed.Count + removals.Count, "Applying verified files.");
        await transaction.ApplyAsync(target, changed, removals, token);

        // The manifest is committed, so any failure here only leaves optional cache cleanup.
        foreach (var chunk in needed.Keys)
        {
            // File.Delete does nothing for a nonexistent file, so hashes sourced from old
            // installed files pass through without error.
            var cache = CachePath(options, chunk);
            PathPolicy.RejectReparsePoints(options.StateDirectory, cache);
            try { File.Delete(cache); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        Report("complete", total, total, target.Files.Count, target.Files.Count, target.BuildId);
        // downloadedBytes counts whole fetched blocks; unchangedBytes counts bytes that were
        // already present locally.
        return new UpdateResult(target.BuildId, downloadedBytes, unchangedBytes);
    }
    private IChunkSource CreateChunkSource(Uri uri) => new HttpChunkSource(httpClient, uri);

    /// <summary>
    /// FileShare.Read lets others read but not write while this stream is open.
    /// </summary>
    private static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
    private static string CachePath(UpdateOptions options, string hash)
    {
        // The hash is used directly as the file name, and the path is rechecked on every call.
        var path = Path.Combine(options.StateDirectory, "chunks", hash + ".bin");
        PathPolicy.RejectReparsePoints(options.StateDirectory, path);
        return path;
    }

    // The installation is immutable during an update, but referential integrity is not: every
    // reused range is revalidated immediately before its bytes are hashed or copied.
    private static void CheckSourcePath(UpdateOptions options, string path)
    {
        // Paths under the install directory are checked from that root; all others, such as cache
        // files, from the state root.
        var root = IsWithin(options.InstallDirectory, path) ? options.InstallDirectory : options.StateDirectory;
        PathPolicy.RejectReparsePoints(root, path);
    }

    private static void EnsureFreeSpace(UpdateOptions options, long required)
    {
        var drive = new DriveInfo(Path.GetPathRoot(options.StateDirectory)!);
        if (drive.AvailableFreeSpace < required)
            throw new IOException($"The update needs {required:N0} additional bytes of free disk space.");
    }
    private static Task Pause(UpdateOptions options, CancellationToken token)
    {
        // Make cancellation responsive even while a user-hold pause callback is still mounted.
        token.ThrowIfCancellationRequested();
        // The token is checked first so a cancelled update throws even while a pause callback is
        // attached; a null callback yields a completed task.
        return options.WaitWhilePaused?.Invoke(token) ?? Task.CompletedTask;
    }

    private static FileStream AcquireLock(UpdateOptions options)
    {
        var path = Path.Combine(options.StateDirectory, "update.lock");
        PathPolicy.RejectReparsePoints(options.StateDirectory, path);
        // FileShare.None makes the handle exclusive; a second process gets an IOException,
        // rethrown with a clearer message. The caller's using releases it.
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) { throw new IOException("Another launcher is updating this installation.", error); }
    }
    /// <summary>
    /// Only taken when enabled or for the seasonal game; otherwise null, which a using declaration
    /// accepts.
    /// </summary>
    private static IDisposable? AcquireInstallLock(UpdateOptions options) => options.UseInstallRootLock || options.GameId == SeasonalOverlayPolicy.GameId
        ? InstallRootLock.Acquire(options.InstallDirectory) : null;

    private static void ValidateSeasonalScope(UpdateOptions options, BuildManifest target, UpdateScope scope)
    {
        // The verification paths must equal the target's file paths exactly, ignoring case; one
        // missing or extra path throws.
        if (options.GameId == SeasonalOverlayPolicy.GameId && !scope.VerificationPaths.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(target.Files.Select(file => file.Path)))
            throw new InvalidDataException("Seasonal updates must verify every file in their overlay.");
    }

    /// <summary>
    /// Validates every setting, canonicalizes both roots, creates them and returns a new options
    /// object that later steps use instead of the caller's.
    /// </summary>
    internal static UpdateOptions Normalize(UpdateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.GameId)) throw new ArgumentException("A game ID is required.");
        const int MaxConnections = 32;
        // Accepts 1 through 32 parallel downloads.
        if (options.MaxParallelDownloads is < 1 or > MaxConnections)
            throw new ArgumentOutOfRangeException(nameof(options.MaxParallelDownloads));
        if (!Enum.IsDefined(options.VerificationMode)) throw new ArgumentOutOfRangeException(nameof(options.VerificationMode));
        // Timeout must be greater than zero and at most one day.
        if (options.RequestTimeout <= TimeSpan.Zero || options.RequestTimeout > TimeSpan.FromDays(1))
            throw new ArgumentOutOfRangeException(nameof(options.RequestTimeout));

        var install = PathPolicy.NormalizeRoot(options.InstallDirectory, true);
        var state = PathPolicy.NormalizeRoot(options.StateDirectory, true);
        // IsWithin is also true for equal paths, so identical directories are rejected along with
        // nesting in either direction.
        if (IsWithin(install, state) || IsWithin(state, install))
            throw new ArgumentException("The update state directory and game directory must be separate, non-nested directories.");
        // EnsureFreeSpace measures only the state directory's drive; this check makes it the
        // install's drive as well.
        if (!string.Equals(Path.GetPathRoot(install), Path.GetPathRoot(state), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The game and update state directories must be on the same volume.");
        // Reject an existing reparse-point root before opening locks/journals and creating children.
        PathPolicy.RejectReparsePoints(Path.GetPathRoot(install)!, install);
        PathPolicy.RejectReparsePoints(Path.GetPathRoot(state)!, state);
        // Created only after both reparse checks have passed.
        Directory.CreateDirectory(install); Directory.CreateDirectory(state);
        foreach (var channelUri in options.FallbackChannelUris)
            ManifestSource.ValidateChannelUri(channelUri);
        // FallbackChannelUris is copied with ToArray, and the seasonal game is forced to VerifyAll
        // whatever the caller asked.
        return new UpdateOptions
        {
            GameId = options.GameId, InstallDirectory = install, StateDirectory = state,
            ChannelUri = options.ChannelUri, FallbackChannelUris = options.FallbackChannelUris.ToArray(), MaxParallelDownloads = options.MaxParallelDownloads,
            VerificationMode = options.GameId == SeasonalOverlayPolicy.GameId ? UpdateVerificationMode.VerifyAll : options.VerificationMode,
            UseInstallRootLock = options.UseInstallRootLock,
            RequestTimeout = options.RequestTimeout, WaitWhilePaused = options.WaitWhilePaused, IsGameRunning = options.IsGameRunning
        };
    }

    /// <summary>
    /// True for the same directory or a path beneath it; with root C:\Games, C:\Games\X matches but
    /// C:\GamesOld does not, because the prefix includes the separator.
    /// </summary>
    private static bool IsWithin(string root, string path)
    {
        var normalizedRoot = Path.TrimEndingDirectorySeparator(root);
        var prefix = Path.EndsInDirectorySeparator(normalizedRoot)
            ? normalizedRoot : normalizedRoot + Path.DirectorySeparatorChar;
        return string.Equals(normalizedRoot, Path.TrimEndingDirectorySeparator(path), StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A block's location: a file path, a byte offset into it, and the block length.
    /// </summary>
    private sealed record LocalChunk(string Path, long Offset, int Length);
}
