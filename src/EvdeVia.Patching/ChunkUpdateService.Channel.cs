using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvdeVia.Patching;

public sealed partial class ChunkUpdateService
{
    private const int MaxChannelBytes = 64 * 1024;

    /// <summary>Installs or updates the build that the channel (or a fallback channel) points at.</summary>
    public async Task<UpdateResult> UpdateAsync(UpdateOptions options, IProgress<UpdateProgress>? progress = null, CancellationToken token = default)
    {
        options = Normalize(options);
        progress?.Report(new UpdateProgress("checking", 0, 0, 0, 0, "Checking published game version…"));
        return await ApplyTargetAsync(options, await ReadTargetAsync(options, token), progress, token);
    }

    /// <summary>The validated manifest that the first answering channel points at.</summary>
    internal async Task<BuildManifest> ReadTargetAsync(UpdateOptions options, CancellationToken token)
    {
        ManifestSource.ValidateChannelUri(options.ChannelUri);
        httpClient ??= new HttpClient();
        Exception? failure = null;
        foreach (var channel in Channels(options))
        {
            try
            {
                return await ReadChannelAsync(options, channel, token);
            }
            catch (Exception error) when (!token.IsCancellationRequested && error is HttpRequestException or IOException or OperationCanceledException)
            {
                failure = error;
            }
        }
        throw new IOException("No update channel answered.", failure);
    }

    /// <summary>The lock/recover/plan/execute path of <see cref="ApplyAsync"/> for a channel's build.</summary>
    internal Task<UpdateResult> ApplyTargetAsync(UpdateOptions options, BuildManifest target, IProgress<UpdateProgress>? progress, CancellationToken token)
        => LockAndExecuteAsync(options, target, new FailoverChunkSource(Channels(options).Select(CreateChunkSource).ToList()), null, progress, token);

    private static List<Uri> Channels(UpdateOptions options) => options.FallbackChannelUris.Prepend(options.ChannelUri!).ToList();

    /// <summary>Reads the channel pointer and the manifest it names, checking the manifest's hash.</summary>
    private async Task<BuildManifest> ReadChannelAsync(UpdateOptions options, Uri channel, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(options.RequestTimeout);
        var pointerBytes = await GetBoundedAsync(channel, MaxChannelBytes, timeout.Token);
        ChannelPointer pointer;
        try
        {
            pointer = JsonSerializer.Deserialize<ChannelPointer>(pointerBytes, ManifestCodec.JsonOptions)
                      ?? throw new InvalidDataException("The update channel is empty.");
        }
        catch (JsonException error) { throw new InvalidDataException("The update channel is not valid JSON.", error); }
        if (pointer.GameId != options.GameId)
            throw new InvalidDataException($"The update channel publishes '{pointer.GameId}', not '{options.GameId}'.");
        ManifestCodec.ValidateIdentifier(pointer.BuildId, "build");
        ManifestCodec.ValidateHash(pointer.ManifestSha256);
        PathPolicy.ValidateRelativePath(pointer.ManifestPath);

        var manifestBytes = await GetBoundedAsync(new Uri(channel, pointer.ManifestPath), ManifestCodec.MaxManifestBytes, timeout.Token);
        if (ManifestCodec.Hash(manifestBytes) != pointer.ManifestSha256)
            throw new InvalidDataException("The published manifest does not match its channel hash.");
        var manifest = ManifestSource.ValidateAndAttach(manifestBytes, options.GameId);
        if (manifest.BuildId != pointer.BuildId)
            throw new InvalidDataException("The published manifest names another build than its channel.");
        return manifest;
    }

    private async Task<byte[]> GetBoundedAsync(Uri uri, int limit, CancellationToken token)
    {
        using var response = await httpClient!.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"{uri} returned {(int)response.StatusCode}.", null, response.StatusCode);
        await using var body = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, token)) > 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException($"{uri} exceeds its size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>Fetches one block into its cache file and verifies its length and hash; a source
    /// that sends other bytes is retried, then failed over.</summary>
    private static async Task AcquireChunkAsync(
        UpdateOptions options, IChunkSource source, ChunkReference chunk, CancellationToken token, Action<long> onBytes)
    {
        var path = CachePath(options, chunk.Hash);
        var part = path + ".part";
        var failover = source as FailoverChunkSource ?? new FailoverChunkSource([source]);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(options.RequestTimeout);
        var requestTime = Stopwatch.StartNew(); // a pause does not count against the request's time-out
        long reported = 0; // a retry first takes back what the failed attempt reported
        await failover.GetAsync(chunk.Hash, async (stream, cancellation) =>
        {
            onBytes(-reported);
            long received = reported = 0;
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, cancellation)) > 0)
                    {
                        var pause = Pause(options, cancellation);
                        if (!pause.IsCompleted)
                        {
                            timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                            requestTime.Stop();
                            await pause;
                            requestTime.Start();
                            timeout.CancelAfter(TimeSpan.FromTicks(Math.Max(0, (options.RequestTimeout - requestTime.Elapsed).Ticks)));
                        }
                        if ((received += read) > chunk.Length) break;
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                        onBytes(read);
                        reported += read;
                    }
                }
                if (received != chunk.Length || Convert.ToHexStringLower(hash.GetHashAndReset()) != chunk.Hash)
                {
                    onBytes(-reported);
                    reported = 0;
                    File.Delete(part);
                    throw new InvalidDataException($"Block {chunk.Hash} failed verification.");
                }
            }
            File.Move(part, path, overwrite: true);
            return true;
        }, timeout.Token);
    }
}
