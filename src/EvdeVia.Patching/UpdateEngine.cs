namespace EvdeVia.Patching;

public enum UpdateVerificationMode
{
    VerifyAll,
    VerifyAllOnHashMismatch,
    /// <summary>Verify only files whose entry differs from the installed build.</summary>
    ChangedFiles
}

public sealed class UpdateScope
{
    public required string JobId { get; init; }
    public string? ExpectedBaselineManifestHash { get; init; }
    public IReadOnlyCollection<string> VerificationPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> ReusePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> RemovalPaths { get; init; } = Array.Empty<string>();
}

public sealed class UpdateOptions
{
    public required string GameId { get; init; }
    public required string InstallDirectory { get; init; }
    /// <summary>Already hardened state root. The engine never writes beside a game.</summary>
    public required string StateDirectory { get; init; }
    public Uri? ChannelUri { get; init; }
    /// <summary>True when this component owns the directory-wide install mutation.</summary>
    public bool UseInstallRootLock { get; init; }
    public IReadOnlyList<Uri> FallbackChannelUris { get; init; } = Array.Empty<Uri>();
    public int MaxParallelDownloads { get; init; } = 4;
    public UpdateVerificationMode VerificationMode { get; init; } =
        UpdateVerificationMode.VerifyAll;
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public Func<CancellationToken, Task>? WaitWhilePaused { get; init; }
    public Func<bool>? IsGameRunning { get; init; }
}
