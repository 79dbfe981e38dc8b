/*
 * Bundles thirteen path strings for one launcher replacement into an immutable value.
 */
namespace EvdeVia.Patching.LauncherUpdates;

/// <summary>
/// Record equality compares all thirteen paths by value.
/// </summary>
public sealed record ValidatedLauncherReplacementPaths(
    string RootDirectory,
    string StageDirectory,
    string RequestPath,
    string TargetPath,
    string StagedPath,
    string HelperPath,
    string BackupPath,
    string ReadyPath,
    string ApplyPath,
    string ResultPath,
    string LogPath,
    string LockPath,
    string FailedReleasePath);
