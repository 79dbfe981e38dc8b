using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeVia.Patching;

public enum BuildSelectionMode
{
    Full,
    Selected
}

public sealed class ChunkReference
{
    public string Hash { get; set; } = "";
    public int Length { get; set; }
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Length { get; set; }
    public string Sha256 { get; set; } = "";
    public List<ChunkReference> Chunks { get; set; } = [];
}

public sealed class BuildManifest
{
    public string GameId { get; set; } = "";
    public string BuildId { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = [];

    /// <summary>The exact bytes this manifest was validated from, and their hash.</summary>
    [JsonIgnore]
    public ValidatedManifestData? ValidatedData { get; internal set; }
}

public sealed record ValidatedManifestData(byte[] Payload, string PayloadHash);

/// <summary>Points a channel at the manifest of its current build.</summary>
public sealed class ChannelPointer
{
    public string GameId { get; set; } = "";
    public string BuildId { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string ManifestSha256 { get; set; } = "";
}

public static class ManifestCodec
{
    public const int MaxManifestBytes = 64 * 1024 * 1024;
    public const int MaxFiles = 1_000_000;

    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };

    public static byte[] Serialize(BuildManifest manifest) => JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);

    /// <summary>Lower-case hexadecimal SHA-256.</summary>
    public static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data));

    public static void Validate(BuildManifest manifest, string gameId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!string.Equals(manifest.GameId, gameId, StringComparison.Ordinal))
            throw new InvalidDataException($"The manifest belongs to '{manifest.GameId}', not '{gameId}'.");
        ValidateIdentifier(manifest.BuildId, "build");
        if (manifest.Files is null || manifest.Files.Count > MaxFiles)
            throw new InvalidDataException("The manifest file list is missing or too large.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file?.Chunks is null) throw new InvalidDataException("The manifest contains an incomplete file entry.");
            PathPolicy.ValidateRelativePath(file.Path);
            if (PathPolicy.IsProtected(file.Path) || !paths.Add(file.Path))
                throw new InvalidDataException("The manifest contains a protected or duplicate path: " + file.Path);
            ValidateHash(file.Sha256);
            long sum = 0;
            foreach (var chunk in file.Chunks)
            {
                if (chunk is null || chunk.Length is < 1 or > GearChunker.MaxSize)
                    throw new InvalidDataException("The manifest contains an invalid block in " + file.Path);
                ValidateHash(chunk.Hash);
                sum += chunk.Length;
            }
            if (file.Length < 0 || sum != file.Length)
                throw new InvalidDataException("The blocks of " + file.Path + " do not add up to its length.");
        }
    }

    public static void ValidateHash(string? hash)
    {
        if (hash is null || hash.Length != 64 || hash.Any(c => !char.IsAsciiDigit(c) && c is < 'a' or > 'f'))
            throw new InvalidDataException("A SHA-256 value must be 64 lower-case hexadecimal characters.");
    }

    public static void ValidateIdentifier(string? value, string name)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 128
            || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '-' or '_')) || value.Trim('.').Length == 0)
            throw new InvalidDataException($"The {name} identifier is empty, too long or contains invalid characters.");
    }
}

public static class ManifestSource
{
    /// <summary>Parses and validates manifest bytes and attaches them, with their hash, to the result.</summary>
    public static BuildManifest ValidateAndAttach(byte[] receipt, string gameId)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (receipt.Length > ManifestCodec.MaxManifestBytes)
            throw new InvalidDataException("The manifest exceeds its size limit.");
        BuildManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<BuildManifest>(receipt, ManifestCodec.JsonOptions); }
        catch (JsonException error) { throw new InvalidDataException("The manifest is not valid JSON.", error); }
        if (manifest is null) throw new InvalidDataException("The manifest is empty.");
        ManifestCodec.Validate(manifest, gameId);
        manifest.ValidatedData = new ValidatedManifestData(receipt.ToArray(), ManifestCodec.Hash(receipt));
        return manifest;
    }

    /// <summary>A receipt holds the exact validated manifest bytes, so its hash is the manifest hash.</summary>
    public static BuildManifest DeserializeReceipt(byte[] receipt, string gameId) => ValidateAndAttach(receipt, gameId);

    public static byte[] SerializeReceipt(BuildManifest manifest)
        => manifest.ValidatedData?.Payload.ToArray() ?? ManifestCodec.Serialize(manifest);

    public static void ValidateChannelUri(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("A channel URL must be absolute HTTP or HTTPS without credentials, query or fragment.");
    }
}

public static class ManifestComparison
{
    /// <summary>Same path and same content.</summary>
    public static bool EntryEquals(ManifestFile left, ManifestFile right)
        => string.Equals(left.Path, right.Path, StringComparison.OrdinalIgnoreCase) && ContentEquals(left, right);

    public static bool ContentEquals(ManifestFile left, ManifestFile right)
        => left.Length == right.Length && string.Equals(left.Sha256, right.Sha256, StringComparison.Ordinal)
           && left.Chunks.Select(c => (c.Hash, c.Length)).SequenceEqual(right.Chunks.Select(c => (c.Hash, c.Length)));
}
