using System.IO;

namespace EvdeVia.Extensions;

public static class DirectoryInfoExtensions
{
    /// <summary>The folder's files whose extension is one of <paramref name="extensions"/> (case-insensitive).</summary>
    public static IEnumerable<FileInfo> GetFilesByExtensions(this DirectoryInfo directory, IEnumerable<string> extensions)
    {
        // Entries need the leading dot, as in ".png", because FileInfo.Extension includes it;
        // duplicates collapse in the set.
        var wanted = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
        return directory.EnumerateFiles().Where(file => wanted.Contains(file.Extension)).OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase);
    }
}
