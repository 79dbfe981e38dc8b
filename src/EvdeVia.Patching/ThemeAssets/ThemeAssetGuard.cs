/*
 * Enforces the layout and size limits of a theme asset set, either as listed in a build manifest
 * or as found in a source folder on disk. Both entry points pass each file through ValidateFile,
 * which applies ValidatePath and a per-file size cap, and then keep running counts and totals
 * against the shared constants. A valid set has exactly one root catalog.json plus images placed
 * directly under images/ with a .png, .jpg or .jpeg extension. Source validation also parses the
 * catalog to confirm that it is a JSON object.
 */
using System.Text.Json;

namespace EvdeVia.Patching.ThemeAssets;

public static class ThemeAssetGuard
{
    public const string GameId = "zallavex-launcher-themes";
    public const int MaxFiles = 96;
    public const int MaxCatalogBytes = 131_072;
    public const long MaxImageBytes = 32L * 1024 * 1024;
    public const long MaxTotalBytes = 256L * 1024 * 1024;
    public const int MaxChunkReferences = 1_120;
    public const int MaxJournalBytes = 2 * 1024 * 1024;

    public static void ValidateManifest(BuildManifest manifest)
    {
        // The shared manifest validation runs first with GameId; the checks below only add theme
        // limits on top of it.
        ManifestCodec.Validate(manifest, GameId);
        if (manifest.Files.Count is < 1 or > MaxFiles)
            throw new InvalidDataException("Theme manifest must contain 1 to 96 files.");
        // Totals are checked after each file, so the loop throws at the first file that pushes the
        // byte or block count over its cap.
        long total = 0;
        var catalogs = 0;
        var chunks = 0;
        foreach (var file in manifest.Files)
        {
            ValidateFile(file.Path, file.Length);
            if (file.Path == "catalog.json") catalogs++;
            total += file.Length;
            if (total > MaxTotalBytes)
                throw new InvalidDataException("Theme assets exceed the 256 MiB limit.");
            chunks += file.Chunks.Count;
            if (chunks > MaxChunkReferences)
                throw new InvalidDataException("Theme manifest contains too many blocks.");
            // Every block except the last must be at least GearChunker.MinSize, so only a file's
            // final block may be short; with three blocks, indices 0 and 1 are checked, and a
            // one-block file checks nothing.
            for (var index = 0; index < file.Chunks.Count - 1; index++)
                if (file.Chunks[index].Length < GearChunker.MinSize)
                    throw new InvalidDataException("Theme manifest contains a noncanonical gear block.");
        }
        if (catalogs != 1)
            throw new InvalidDataException("Theme manifest requires exactly one catalog.json.");
    }

    public static void ValidatePath(string path)
    {
        PathPolicy.ValidateRelativePath(path);
        // Only the exact lowercase root name counts as the catalog; any other path must split into
        // two segments, so "images/a/b.png" (three segments) or "Catalog.json" (one) is rejected.
        if (path == "catalog.json") return;
        var segments = path.Split('/');
        var extension = Path.GetExtension(path);
        if (segments.Length != 2 || segments[0] != "images"
            || (!extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(
                "Theme assets may contain only catalog.json and direct images/*.png, *.jpg or *.jpeg files.");
    }

    /// <summary>
    /// Applies the theme filename and size rules to a source folder and
    /// checks that its catalog is a JSON object.
    /// </summary>
    public static void ValidateSourceDirectory(
        string directory,
        CancellationToken token = default)
    {
        var root = PathPolicy.NormalizeRoot(directory, true);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException(root);
        var count = 0;
        var catalogs = 0;
        long total = 0;
        // Scan is a local function that updates count, catalogs and total, so these must be
        // declared before it runs.
        Scan(root);
        if (catalogs != 1)
            throw new InvalidDataException("Theme source requires exactly one catalog.json.");
        using var stream = File.OpenRead(PathPolicy.Resolve(root, "catalog.json"));
        // Scan already capped the catalog size, so a larger stream here means the file grew
        // between the scan and the open.
        if (stream.Length > MaxCatalogBytes)
            throw new InvalidDataException("Theme catalog changed during validation.");
        // Nesting deeper than 24 levels makes Parse throw a JsonException instead of building the
        // document.
        using var document =
            JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 24 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Theme catalog must be a JSON object.");

        void Scan(string folder)
        {
            // Reparse points are rejected for the folder and for each entry before anything is
            // followed or measured.
            PathPolicy.RejectReparsePoints(root, folder);
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                token.ThrowIfCancellationRequested();
                PathPolicy.RejectReparsePoints(root, entry);
                // Separators are turned into '/' so that ValidatePath sees the same form as
                // manifest paths.
                var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                if (Directory.Exists(entry))
                {
                    // Only the root "images" folder is scanned; a folder inside it yields
                    // "images/x" and is rejected, which limits nesting to one level.
                    if (relative != "images")
                        throw new InvalidDataException("Theme source contains an unsupported directory.");
                    Scan(entry);
                    continue;
                }
                var size = new FileInfo(entry).Length;
                ValidateFile(relative, size);
                if (relative == "catalog.json") catalogs++;
                count++;
                // The total is added only while the count is within MaxFiles, because ||
                // short-circuits, and the method throws in either case.
                if (count > MaxFiles || (total += size) > MaxTotalBytes)
                    throw new InvalidDataException(
                        "Theme source exceeds its file count or total size limit.");
            }
        }
    }

    private static void ValidateFile(string path, long length)
    {
        ValidatePath(path);
        // Zero-length files are rejected as well as oversized ones; the catalog is capped at 128
        // KiB and each image at 32 MiB.
        var maximum = path == "catalog.json" ? MaxCatalogBytes : MaxImageBytes;
        if (length <= 0 || length > maximum)
            throw new InvalidDataException("Theme asset has an invalid size: " + path);
    }
}
