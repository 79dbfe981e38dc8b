/*
 * Holds progress and result records and builds the UpdatePlan, which lists the target files to
 * verify, the old or new entries offered for reuse, and the old files to remove. Create picks one
 * of three strategies: an explicit UpdateScope that must match the manifest differences exactly, a
 * changed-files mode that verifies only entries whose content differs, or a full mode that
 * verifies everything. SnapshotScope validates a caller's scope and rebuilds it with deduplicated
 * path arrays. ScopeHash hashes that scope together with a target manifest hash, lowercasing and
 * sorting paths so that order and casing do not change the result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EvdeVia.Patching;

public sealed record UpdateProgress(
    string Phase,
    long BytesCompleted,
    long BytesTotal,
    int FilesCompleted,
    int FilesTotal,
    string Message);

public sealed record UpdateResult(string BuildId, long DownloadedBytes, long ReusedBytes);

/// <summary>
/// UncheckedBytes is the total target length that falls outside VerificationFiles.
/// </summary>
internal sealed record UpdatePlan(
    IReadOnlyList<ManifestFile> VerificationFiles,
    IReadOnlyList<ManifestFile> ReuseFiles,
    IReadOnlyList<ManifestFile> Removals,
    long UncheckedBytes)
{
    public static UpdatePlan Create(
        BuildManifest target,
        BuildManifest? previous,
        UpdateVerificationMode mode,
        UpdateScope? scope)
    {
        // Keys ignore case, so paths that differ only in casing are treated as one file;
        // ToDictionary throws ArgumentException if a manifest holds such duplicates.
        var oldFiles = previous?.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase)
                       ?? new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
        var newFiles = target.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // Removals are the previous files whose paths no longer appear in the target.
        var removals = oldFiles.Values.Where(f => !newFiles.ContainsKey(f.Path)).ToList();

        IReadOnlyList<ManifestFile> verification;
        IReadOnlyList<ManifestFile> reuse;
        if (scope != null)
        {
            // With no previous build, cachedHash is null, so the scope must also carry a null
            // baseline hash to pass.
            var cachedHash = previous == null ? null : InstalledBuildStore.GetManifestHash(previous);
            if (!string.Equals(
                    scope.ExpectedBaselineManifestHash,
                    cachedHash,
                    StringComparison.Ordinal))
                throw new InvalidDataException("The installed baseline changed. Prepare the deployment again.");
            var verificationPaths = scope.VerificationPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var reusePaths = scope.ReusePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var removalPaths = scope.RemovalPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each verification path must exist in the target, the removal set must equal the
            // computed removals exactly, and each reuse path must be a verification or removal
            // path.
            if (verificationPaths.Any(path => !newFiles.ContainsKey(path))
                || !removalPaths.SetEquals(removals.Select(f => f.Path))
                || reusePaths.Any(path => !verificationPaths.Contains(path)
                                          && !removalPaths.Contains(path)))
                throw new InvalidDataException("The deployment scope does not match its manifest changes.");
            // Any target file outside the verification set must already exist with an equal entry;
            // an unselected new or altered file throws.
            foreach (var file in target.Files)
            {
                if (!verificationPaths.Contains(file.Path)
                    && (!oldFiles.TryGetValue(file.Path, out var old)
                        || !ManifestComparison.EntryEquals(old, file)))
                    throw new InvalidDataException(
                        "Deployment changes an unselected file: " + file.Path);
            }
            verification = target.Files.Where(f => verificationPaths.Contains(f.Path)).ToList();
            // Reuse candidates come from the old entries followed by the new ones, so one path can
            // appear twice.
            reuse = oldFiles.Values.Concat(target.Files).Where(f
                => reusePaths.Contains(f.Path)).ToList();
        }
        else if (mode == UpdateVerificationMode.ChangedFiles && previous != null)
        {
            // A target file is verified when it is new or when ContentEquals finds that its
            // content differs; the scoped branch compares with EntryEquals instead.
            verification = target.Files.Where(f => !oldFiles.TryGetValue(f.Path, out var old)
                                                   || !ManifestComparison.ContentEquals(old, f)).ToList();
            var affected = verification.Select(f => f.Path).Concat(removals.Select(f => f.Path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            reuse = oldFiles.Values.Concat(target.Files).Where(f => affected.Contains(f.Path)).ToList();
        }
        else
        {
            // Used when there is no scope and either the mode is not ChangedFiles or there is no
            // previous build.
            verification = target.Files;
            reuse = oldFiles.Values.Concat(target.Files).ToList();
        }
        var plan = new UpdatePlan(
            verification,
            reuse,
            removals,
            target.Files.Sum(f => f.Length) - verification.Sum(f => f.Length));
        return plan;
    }

    public static UpdateScope SnapshotScope(UpdateScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ManifestCodec.ValidateIdentifier(scope.JobId, "deployment job");
        // A null baseline hash is kept as is, because it stands for a scope prepared with no
        // installed build.
        if (scope.ExpectedBaselineManifestHash != null)
            ManifestCodec.ValidateHash(scope.ExpectedBaselineManifestHash);
        return new UpdateScope
        {
            JobId = scope.JobId,
            ExpectedBaselineManifestHash = scope.ExpectedBaselineManifestHash,
            VerificationPaths = ValidatePaths(scope.VerificationPaths),
            ReusePaths = ValidatePaths(scope.ReusePaths),
            RemovalPaths = ValidatePaths(scope.RemovalPaths),
        };
    }

    public static string ScopeHash(UpdateScope scope, string targetHash)
    {
        // Properties serialize in declaration order, and Canonical turns ["B","a"] and ["A","b"]
        // into the same ["a","b"].
        var canonical = new
        {
            scope.JobId,
            scope.ExpectedBaselineManifestHash,
            TargetManifestHash = targetHash,
            VerificationPaths = Canonical(scope.VerificationPaths),
            ReusePaths = Canonical(scope.ReusePaths),
            RemovalPaths = Canonical(scope.RemovalPaths),
        };
        return ManifestCodec.Hash(JsonSerializer.SerializeToUtf8Bytes(canonical));
    }

    private static string[] Canonical(IEnumerable<string> paths)
        => paths.Select(p => p.ToLowerInvariant()).Order(StringComparer.Ordinal).ToArray();

    private static string[] ValidatePaths(IReadOnlyCollection<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Each path list is capped at 100,000 entries before any per-path work.
        if (paths.Count > 100_000) throw new InvalidDataException("Deployment scope is too large.");
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            PathPolicy.ValidateRelativePath(path);
            // Add returns false for a case-insensitive repeat, so "A.txt" together with "a.txt" is
            // rejected, as is any protected path.
            if (PathPolicy.IsProtected(path) || !selected.Add(path))
                throw new InvalidDataException(
                    "Deployment scope contains a protected or duplicate path.");
        }
        // The array follows the set's enumeration order, which need not match the input order.
        return selected.ToArray();
    }
}
