namespace EvdeVia.Patching.LauncherUpdates;

public sealed class LauncherUpdateConfiguration
{
    public string ChannelId { get; set; } = "";
    public string Version { get; set; } = "";
    public string ChannelUrl { get; set; } = "";
}

public sealed class LauncherUpdateManifest
{
    public int SchemaVersion { get; set; }
    public string ChannelId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>What the launcher hands to launcher_update --replace-launcher, as request.json in its stage.</summary>
public sealed class LauncherReplacementRequest
{
    public int SchemaVersion { get; set; } = 1;
    public string ChannelId { get; set; } = "";
    public string Version { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string StagedPath { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string OriginalSha256 { get; set; } = "";
    public int ParentProcessId { get; set; }
    public long ParentStartTimeUtcTicks { get; set; }
    public string[] Arguments { get; set; } = [];
    public string WorkingDirectory { get; set; } = "";
}

public sealed class LauncherReplacementResult
{
    public string ChannelId { get; set; } = "";
    public string Version { get; set; } = "";
    public bool Success { get; set; }
    public bool RolledBack { get; set; }
    public string Message { get; set; } = "";
    public DateTime CompletedAtUtc { get; set; }
    public int? RestartedProcessId { get; set; }
}

/// <summary>A release whose replacement failed; the launcher does not offer it again.</summary>
public sealed class FailedLauncherRelease
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed record LauncherUpdateProgress(long DownloadedBytes, long? TotalBytes, double BytesPerSecond);
