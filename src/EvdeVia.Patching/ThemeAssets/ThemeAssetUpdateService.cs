namespace EvdeVia.Patching.ThemeAssets;

/// <summary>Installs the launcher's theme set (catalog.json and images) from a chunk channel.</summary>
public sealed class ThemeAssetUpdateService(HttpClient http)
{
    /// <summary>The result when a newer theme build was installed into <paramref name="contentDirectory"/>;
    /// null when it was already current. A manifest that breaks the theme rules is refused before anything is written.</summary>
    public async Task<UpdateResult?> UpdateAsync(string contentDirectory, string stateDirectory, Uri channelUri,
        IProgress<UpdateProgress>? progress = null, CancellationToken token = default)
    {
        var updater = new ChunkUpdateService(http);
        var options = ChunkUpdateService.Normalize(new UpdateOptions
        {
            GameId = ThemeAssetGuard.GameId,
            InstallDirectory = contentDirectory,
            StateDirectory = stateDirectory,
            ChannelUri = channelUri,
            VerificationMode = UpdateVerificationMode.ChangedFiles,
        });
        var target = await updater.ReadTargetAsync(options, token);
        ThemeAssetGuard.ValidateManifest(target);
        var installed = await InstalledBuildStore.LoadAsync(options.StateDirectory, ThemeAssetGuard.GameId, token);
        if (installed is not null && !ChunkUpdateService.HasPendingUpdate(options.StateDirectory)
            && InstalledBuildStore.GetManifestHash(installed) == InstalledBuildStore.GetManifestHash(target))
            return null;
        return await updater.ApplyTargetAsync(options, target, progress, token);
    }
}
