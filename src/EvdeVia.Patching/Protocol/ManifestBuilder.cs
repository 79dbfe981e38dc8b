/*
 * Data shapes for manifest building: a request naming source and store directories with a
 * selection mode and path lists, progress records for reporting, the result with processed and
 * removed paths plus byte counts, and the package that PublisherPackage fills with manifest,
 * receipt and channel bytes.
 */
using System.Security.Cryptography;

namespace EvdeVia.Patching;

public sealed class ManifestBuildRequest
{
    public string SourceDirectory { get; set; } = "";
    public string StoreDirectory { get; set; } = "";
    public string GameId { get; set; } = "";
    public string BuildId { get; set; } = "";
    public BuildSelectionMode Mode { get; set; }
    /// <summary>
    /// Nullable, so a request can be made with no baseline receipt at all.
    /// </summary>
    public byte[]? BaselineReceipt { get; set; }
    public List<string> SelectedPaths { get; set; } = [];
    public List<string> RemovedPaths { get; set; } = [];
    public bool PruneAbsent { get; set; }
}

/// <summary>
/// Only path and running byte and file counts are required; totals, per-file counts and chunk
/// figures default to zero and Phase to "chunking", so partial reports stay valid.
/// </summary>
public sealed record BuildProgress(
    string Path,
    long BytesProcessed,
    int FilesProcessed,
    long BytesTotal = 0,
    int FilesTotal = 0,
    long FileBytesProcessed = 0,
    long FileBytesTotal = 0,
    string Phase = "chunking",
    int UniqueChunks = 0,
    long NewChunkBytes = 0);

public sealed class ManifestBuildResult
{
    public BuildManifest Manifest { get; init; } = new();
    public List<string> ProcessedPaths { get; init; } = [];
    public List<string> RemovedPaths { get; init; } = [];
    public long SourceBytes { get; init; }
    public long ChunkBytesWritten { get; init; }
}

public sealed class BuildPackage
{
    public BuildManifest Manifest { get; init; } = new();
    public byte[] ManifestBytes { get; init; } = [];
    public byte[] ReceiptBytes { get; init; } = [];
    public byte[] ChannelBytes { get; init; } = [];
    public string ManifestHash { get; init; } = "";
}
