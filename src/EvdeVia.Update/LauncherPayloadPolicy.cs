/*
 * Maps file paths from a patch archive onto files under one destination folder, and decides which
 * of those files belong to the launcher itself. ResolveTarget refuses any entry that is empty,
 * rooted, contains a colon, steps to a parent, ends a component in a dot or space, or resolves
 * outside the root. ShouldPreserve first resolves through ResolveTarget, so it throws on the same
 * bad entries. It then compares the result against the running launcher, the helper, binary
 * sidecars of known launcher names, and dependency assemblies at the root. The constructor turns
 * every path into a full path once, so later checks are plain case-insensitive string comparisons.
 */
using System;
using System.IO;
using System.Linq;

namespace EvdeVia.Update;

internal sealed class LauncherPayloadPolicy
{
    /// <summary>
    /// A name counts as launcher-owned only when it is exactly one of these stems plus a
    /// BinarySuffixes entry, for example "EvdeVia.exe" but not "EvdeVia.txt".
    /// </summary>
    private static readonly string[] LauncherStems =
    [
        "EvdeVia", "Zallavex Launcher", "ZallavexWorld Launcher", "World of Chantra"
    ];
    /// <summary>
    /// These prefixes are tested only against .dll and .pdb names that sit directly in the
    /// destination root.
    /// </summary>
    private static readonly string[] LauncherDependencyPrefixes =
    [
        "EvdeVia.", "CommunityToolkit.Mvvm", "GongSolutions.Wpf.DragDrop", "Microsoft.Extensions.",
        "Microsoft.Xaml.Behaviors", "PixiEditor.", "SharpVectors.", "Wpf.Ui", "WPF-UI"
    ];
    private static readonly string[] BinarySuffixes =
    [
        ".exe", ".dll", ".pdb", ".exe.config", ".deps.json", ".runtimeconfig.json", ".runtimeconfig.dev.json"
    ];
    private readonly string destinationRoot;
    private readonly string? currentLauncherPath;
    private readonly string helperPath;
    public LauncherPayloadPolicy(string destinationFolder, string? currentLauncherPath, string helperPath)
    {
        // The trailing separator is trimmed so that ResolveTarget can append exactly one:
        // "C:\Game\" becomes "C:\Game", which gives the prefix "C:\Game\".
        destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationFolder));
        this.currentLauncherPath = CanonicalOptionalPath(currentLauncherPath);
        this.helperPath = CanonicalOptionalPath(helperPath)!;
    }

    public string ResolveTarget(string archivePath)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new InvalidDataException("The patch contains an empty file path.");
        }
        // Both slash styles become the platform separator, so archives built with either style
        // resolve the same way.
        var relative = archivePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // A colon would allow a drive-relative name such as "C:foo" or a stream name such as
        // "a.txt:s", so any colon is refused.
        if (Path.IsPathRooted(relative) || relative.Contains(':'))
        {
            throw new InvalidDataException("The patch contains an absolute file path.");
        }
        foreach (var component in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            if (component == "..")
            {
                throw new InvalidDataException("The patch contains a parent-directory file path.");
            }
            // Windows drops trailing dots and spaces, so "a." and "a" would name the same file; a
            // lone "." component is still allowed.
            if (component != "." && (component.EndsWith('.') || component.EndsWith(' ')))
            {
                throw new InvalidDataException("The patch contains an ambiguous Windows file path.");
            }
        }
        var target = Path.GetFullPath(Path.Combine(destinationRoot, relative));
        var prefix = Path.EndsInDirectorySeparator(destinationRoot) ? destinationRoot : destinationRoot + Path.DirectorySeparatorChar;
        // The prefix includes the separator, so "C:\GameX\a" does not pass as being inside
        // "C:\Game". An entry of "." resolves to the root itself and is accepted.
        if (!target.Equals(destinationRoot, StringComparison.OrdinalIgnoreCase) &&
            !target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The patch contains a file path outside the game installation.");
        }
        return target;
    }

    public bool ShouldPreserve(string archivePath)
    {
        var target = ResolveTarget(archivePath);
        if (target.Equals(currentLauncherPath, StringComparison.OrdinalIgnoreCase) ||
            target.Equals(helperPath, StringComparison.OrdinalIgnoreCase)) return true;
        var relative = Path.GetRelativePath(destinationRoot, target);
        var directory = Path.GetDirectoryName(relative) ?? string.Empty;
        var fileName = Path.GetFileName(relative);
        // Only the root or its direct "Launcher" folder qualifies; "Launcher\sub" gives a
        // directory that matches neither.
        var launcherDirectory = directory.Length == 0 || directory.Equals("Launcher", StringComparison.OrdinalIgnoreCase);
        if (launcherDirectory && IsSidecar(fileName, "launcher_update")) return true;
        if (launcherDirectory && LauncherStems.Any(stem => IsSidecar(fileName, stem))) return true;
        // Sidecars named after the running launcher's own file name are kept as well, but only at
        // the root.
        if (directory.Length == 0 &&
            currentLauncherPath is not null &&
            IsSidecar(fileName, Path.GetFileNameWithoutExtension(currentLauncherPath))) return true;
        // For example, "Wpf.Ui.dll" at the root is preserved, while "Plugins\Wpf.Ui.dll" is not.
        return directory.Length == 0 &&
               (fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)) &&
               LauncherDependencyPrefixes.Any(prefix => fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSidecar(string fileName, string stem) => BinarySuffixes.Any(suffix =>
        fileName.Equals(stem + suffix, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Blank input yields null, so an optional path never matches a target.
    /// </summary>
    private static string? CanonicalOptionalPath(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
}
