using System.Text.Json;

namespace EvdeVia.Patching;

/// <summary>The receipt of the build that is installed: <c>installed-manifest.json</c> in the state directory.</summary>
public static class InstalledBuildStore
{
    public const string ReceiptFileName = "installed-manifest.json";

    public static async Task<BuildManifest?> LoadAsync(string stateDirectory, string gameId, CancellationToken token = default)
    {
        var path = PathPolicy.Resolve(stateDirectory, ReceiptFileName);
        if (!File.Exists(path)) return null;
        PathPolicy.RejectReparsePoints(stateDirectory, path);
        return ManifestSource.DeserializeReceipt(await File.ReadAllBytesAsync(path, token), gameId);
    }

    public static string GetManifestHash(BuildManifest manifest)
        => manifest.ValidatedData?.PayloadHash ?? ManifestCodec.Hash(ManifestCodec.Serialize(manifest));

    internal static void Save(string stateDirectory, byte[] receipt)
        => InstallTransaction.WriteAtomic(stateDirectory, PathPolicy.Resolve(stateDirectory, ReceiptFileName), receipt);
}

/// <summary>
/// Stages rebuilt files under the state directory and moves them over the game in one journaled
/// step. A journal (<c>transaction.json</c>) written before the first move lets an interrupted
/// apply be finished by <see cref="RecoverAsync"/>.
/// </summary>
internal sealed class InstallTransaction(UpdateOptions options, UpdateScope? scope, string? targetHash)
{
    private const int MaxJournalBytes = 64 * 1024 * 1024;
    private readonly string journalPath = PathPolicy.Resolve(options.StateDirectory, "transaction.json");
    private readonly string stagingRoot = PathPolicy.Resolve(options.StateDirectory, "staging");

    private sealed class Journal
    {
        public string? ScopeHash { get; set; }
        public string TargetHash { get; set; } = "";
        public byte[] Receipt { get; set; } = [];
        public List<string> Files { get; set; } = [];
        public List<string> Removals { get; set; } = [];
    }

    /// <summary>
    /// Null unless both a scope and a target hash were given.
    /// </summary>
    private string? ScopeHash => scope is null || targetHash is null ? null : UpdatePlan.ScopeHash(scope, targetHash);

    /// <summary>Finishes a journaled apply. Without a scope the pending transaction keeps its own;
    /// with one, a journal written for another scope is refused.</summary>
    public async Task RecoverAsync(CancellationToken token)
    {
        PathPolicy.RejectReparsePoints(options.StateDirectory, journalPath);
        if (!File.Exists(journalPath))
        {
            // Nothing is pending, so staging left by an unfinished stage is discarded.
            DeleteStaging();
            return;
        }
        // The size is checked before the journal is read into memory.
        if (new FileInfo(journalPath).Length > MaxJournalBytes)
            throw new InvalidDataException("The pending update journal is too large.");
        var journal = JsonSerializer.Deserialize<Journal>(await File.ReadAllBytesAsync(journalPath, token), ManifestCodec.JsonOptions)
                      ?? throw new InvalidDataException("The pending update journal is empty.");
        if (scope is not null && journal.ScopeHash != ScopeHash)
            throw new InvalidDataException("Another deployment is pending for this installation. Finish it with its own scope first.");
        var target = ManifestSource.DeserializeReceipt(journal.Receipt, options.GameId);
        // The receipt must still hash to the recorded target before its files are moved in.
        if (InstalledBuildStore.GetManifestHash(target) != journal.TargetHash)
            throw new InvalidDataException("The pending update journal does not match its manifest.");
        Commit(journal);
    }

    /// <summary>Starts a fresh, empty staging directory.</summary>
    public void Prepare()
    {
        DeleteStaging();
        PathPolicy.RejectReparsePoints(options.StateDirectory, stagingRoot);
        Directory.CreateDirectory(stagingRoot);
    }

    public string Stage(string path) => PathPolicy.Resolve(stagingRoot, path);

    public Task ApplyAsync(BuildManifest target, IReadOnlyList<ManifestFile> changed, IReadOnlyList<ManifestFile> removals, CancellationToken token)
    {
        var journal = new Journal
        {
            ScopeHash = ScopeHash,
            TargetHash = InstalledBuildStore.GetManifestHash(target),
            Receipt = ManifestSource.SerializeReceipt(target),
            Files = changed.Select(f => f.Path).ToList(),
            Removals = removals.Select(f => f.Path).ToList(),
        };
        // The journal is written atomically before any file moves, so recovery sees either no
        // journal or a complete one.
        WriteAtomic(options.StateDirectory, journalPath, JsonSerializer.SerializeToUtf8Bytes(journal, ManifestCodec.JsonOptions));
        // From here on the update rolls forward: an interruption leaves the journal for RecoverAsync.
        token.ThrowIfCancellationRequested();
        Commit(journal);
        return Task.CompletedTask;
    }

    private void Commit(Journal journal)
    {
        // Commit can run again after an interruption. Files already moved are skipped, and the
        // journal stays until the end.
        foreach (var path in journal.Files)
        {
            var staged = Stage(path);
            var destination = PathPolicy.Resolve(options.InstallDirectory, path);
            // The destination is checked even when the staged file is gone.
            PathPolicy.RejectReparsePoints(options.InstallDirectory, destination);
            if (!File.Exists(staged)) continue; // moved before an interruption
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(staged, destination, overwrite: true);
        }
        foreach (var path in journal.Removals)
        {
            var destination = PathPolicy.Resolve(options.InstallDirectory, path);
            PathPolicy.RejectReparsePoints(options.InstallDirectory, destination);
            File.Delete(destination);
        }
        // The receipt is saved only after every move and removal. The journal is deleted after it,
        // so an interruption before then reruns Commit.
        InstalledBuildStore.Save(options.StateDirectory, journal.Receipt);
        File.Delete(journalPath);
        DeleteStaging();
    }

    private void DeleteStaging()
    {
        PathPolicy.RejectReparsePoints(options.StateDirectory, stagingRoot);
        if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, recursive: true);
    }

    internal static void WriteAtomic(string root, string path, byte[] data)
    {
        PathPolicy.RejectReparsePoints(root, path);
        // A unique name with CreateNew never writes into an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(data);
            // Flushes to disk so the moved file has its bytes.
            stream.Flush(true);
        }
        File.Move(temporary, path, overwrite: true);
    }
}
