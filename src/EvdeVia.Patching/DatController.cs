using System.Globalization;
using System.Text;

namespace EvdeVia.Patching;

/// <summary>
/// Merges a patch's packed entries into the game's packed data. A pack is two files in one folder:
/// <c>Reference.datx</c>, UTF-8 text with one line per entry, <c>name TAB offset TAB length</c>, and
/// <c>Data.datx</c>, whose bytes those offsets point into. The patch's pair lists the entries it brings;
/// the game's pair keeps every other entry.
/// </summary>
public static class DatController
{
    /// <summary>
    /// Parse rejects a reference above 16 MiB before decoding it, so an oversized patch never gets
    /// split into lines in memory.
    /// </summary>
    private const long MaxReferenceBytes = 16 * 1024 * 1024;

    private sealed record Entry(string Name, long Offset, long Length, string DataPath);

    /// <summary>Writes the merged pack beside the old one and then moves it into place, so a failed merge
    /// leaves the old pack. Entries whose names start with one of <paramref name="keepLocal"/> keep the
    /// game's own copy when it has one (the player's settings). False when either pair is malformed.</summary>
    public static bool Update(Stream reference, Stream data, string folder, Action<string>? log, IProgress<int>? progress, params string[] keepLocal)
    {
        Directory.CreateDirectory(folder);
        var referencePath = Path.Combine(folder, "Reference.datx");
        var dataPath = Path.Combine(folder, "Data.datx");
        // The patch's data is copied to a file beside the pack because Parse checks offsets
        // against a file's length and the merge reads every entry from a path.
        var patchData = dataPath + ".patch.tmp";
        var newData = dataPath + ".new.tmp";
        var newReference = referencePath + ".new.tmp";
        try
        {
            using (var output = File.Create(patchData)) data.CopyTo(output);
            using var referenceCopy = new MemoryStream();
            reference.CopyTo(referenceCopy);
            var patch = Parse(referenceCopy.ToArray(), patchData);
            var local = File.Exists(referencePath) ? Parse(File.ReadAllBytes(referencePath), dataPath) : [];

            var merged = local.ToList();
            // Names match ignoring case, the same rule Parse uses for duplicates, so a patch entry
            // differing only in case replaces the local one.
            var index = merged.Select((entry, i) => (entry.Name, i)).ToDictionary(e => e.Name, e => e.i, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in patch)
            {
                // New names go after every local entry, and replaced entries keep their slot, so
                // the local order is kept.
                if (!index.TryGetValue(entry.Name, out var at)) { index[entry.Name] = merged.Count; merged.Add(entry); }
                else if (!keepLocal.Any(name => entry.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))) merged[at] = entry;
                else log?.Invoke("Keeping the local " + entry.Name + ".");
            }

            var lines = new StringBuilder();
            using (var output = File.Create(newData))
            {
                for (int i = 0; i < merged.Count; i++)
                {
                    var entry = merged[i];
                    // Offsets are rewritten for the new file and entries are packed back to back.
                    // For example, lengths 10 and 5 get offsets 0 and 10.
                    lines.Append(CultureInfo.InvariantCulture, $"{entry.Name}\t{output.Position}\t{entry.Length}\n");
                    using var input = File.OpenRead(entry.DataPath);
                    input.Position = entry.Offset;
                    CopyExactly(input, output, entry.Length);
                    // Progress is a whole percent of entries written. For example, 3 of 8 reports
                    // 37. An empty merge never reaches this line.
                    progress?.Report((i + 1) * 100 / merged.Count);
                }
                // Forces the bytes to disk before the moves replace the old pack.
                output.Flush(true);
            }
            File.WriteAllText(newReference, lines.ToString(), new UTF8Encoding(false));
            File.Move(newData, dataPath, overwrite: true);
            File.Move(newReference, referencePath, overwrite: true);
            log?.Invoke($"Merged {patch.Count} entries into {merged.Count}.");
            return true;
        }
        catch (InvalidDataException error)
        {
            log?.Invoke(error.Message);
            return false;
        }
        finally
        {
            // Runs on success and on any exception, so no temporary file outlives the call.
            // Exceptions other than InvalidDataException still propagate.
            foreach (var path in new[] { patchData, newData, newReference })
                if (File.Exists(path)) File.Delete(path);
        }
    }

    private static List<Entry> Parse(byte[] reference, string dataPath)
    {
        if (reference.Length > MaxReferenceBytes) throw new InvalidDataException("The pack reference is too large.");
        // A missing data file counts as empty, so only zero-length entries at offset 0 pass the
        // extent check.
        long dataLength = File.Exists(dataPath) ? new FileInfo(dataPath).Length : 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<Entry>();
        // Blank lines are skipped, and the TrimEnd below also accepts CRLF line ends.
        foreach (var line in Encoding.UTF8.GetString(reference).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            // NumberStyles.None allows digits only: no sign, space or separator.
            if (fields.Length != 3 || fields[0].Length == 0 || !names.Add(fields[0])
                || !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var offset)
                || !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                || offset + length > dataLength)
                throw new InvalidDataException("Malformed pack reference line: " + line);
            entries.Add(new Entry(fields[0], offset, length, dataPath));
        }
        return entries;
    }

    private static void CopyExactly(Stream input, Stream output, long length)
    {
        var buffer = new byte[81920];
        while (length > 0)
        {
            // Reads no more than the bytes left, so the copy never takes bytes of the next entry.
            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            // The source ended before the recorded length was copied.
            if (read == 0) throw new InvalidDataException("The pack data ended early.");
            output.Write(buffer, 0, read);
            length -= read;
        }
    }
}
