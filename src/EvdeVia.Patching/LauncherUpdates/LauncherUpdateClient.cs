using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace EvdeVia.Patching.LauncherUpdates;

/// <summary>Reads a launcher update channel and stages a verified payload.</summary>
public sealed class LauncherUpdateClient(HttpClient http)
{
    /// <summary>The channel's manifest when it offers a version newer than the configured one, else null.</summary>
    public async Task<LauncherUpdateManifest?> CheckAsync(LauncherUpdateConfiguration configuration, CancellationToken token = default)
    {
        LauncherUpdateValidator.ValidateConfiguration(configuration);
        using var response = await http.GetAsync(LauncherUpdateValidator.ParseRemoteUri(configuration.ChannelUrl), HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Launcher update channel returned {(int)response.StatusCode}.", null, response.StatusCode);
        if (response.Content.Headers.ContentLength > LauncherUpdateProtocol.MaxManifestBytes)
            throw new InvalidDataException("Launcher update manifest exceeds its size limit.");
        await using var body = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        await CopyBoundedAsync(body, buffer, LauncherUpdateProtocol.MaxManifestBytes, null, token);
        LauncherUpdateManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(buffer.ToArray(), LauncherUpdateProtocol.JsonOptions)
                       ?? throw new InvalidDataException("Launcher update manifest is empty.");
        }
        catch (JsonException error) { throw new InvalidDataException("Launcher update manifest is not valid JSON.", error); }
        LauncherUpdateValidator.ValidateManifest(manifest, configuration);
        return LauncherUpdateValidator.ParseVersion(manifest.Version) > LauncherUpdateValidator.ParseVersion(configuration.Version)
            ? manifest : null;
    }

    /// <summary>Downloads the payload to payload.part, verifies it and renames it to payload.exe.</summary>
    public async Task<string> DownloadAsync(
        LauncherUpdateManifest manifest, string stageDirectory, IProgress<LauncherUpdateProgress>? progress = null, CancellationToken token = default)
    {
        var stage = LauncherUpdateValidator.ValidateStageDirectory(stageDirectory);
        var part = PathPolicy.Resolve(stage, "payload.part");
        var payload = PathPolicy.Resolve(stage, "payload.exe");
        LauncherUpdateValidator.ValidateSha256(manifest.Sha256);
        using var response = await http.GetAsync(LauncherUpdateValidator.ParseRemoteUri(manifest.Url), HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Launcher payload request returned {(int)response.StatusCode}.", null, response.StatusCode);
        await using (var body = await response.Content.ReadAsStreamAsync(token))
        await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await CopyBoundedAsync(body, output, manifest.Size, progress, token);
            output.Flush(true);
        }
        LauncherUpdateValidator.VerifyPayload(part, manifest.Size, manifest.Sha256);
        File.Move(part, payload, overwrite: true);
        return payload;
    }

    private static async Task CopyBoundedAsync(Stream input, Stream output, long limit, IProgress<LauncherUpdateProgress>? progress, CancellationToken token)
    {
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        long copied = 0, lastReport = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            if ((copied += read) > limit) throw new InvalidDataException("Launcher update download exceeds its declared size.");
            await output.WriteAsync(buffer.AsMemory(0, read), token);
            if (progress is not null && clock.ElapsedMilliseconds - lastReport >= 250)
            {
                lastReport = clock.ElapsedMilliseconds;
                progress.Report(new LauncherUpdateProgress(copied, limit, copied / Math.Max(0.001, clock.Elapsed.TotalSeconds)));
            }
        }
        progress?.Report(new LauncherUpdateProgress(copied, limit, copied / Math.Max(0.001, clock.Elapsed.TotalSeconds)));
    }
}
