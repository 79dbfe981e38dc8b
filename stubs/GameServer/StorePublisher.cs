// STAND-IN tooling: publishes a chunk store with EvdeVia.Patching's own classes (see Program.cs).
using EvdeVia.Patching;

namespace EvdeVia.Stubs.GameServer;

public static class StorePublisher
{
    /// <summary>Writes chunks/xx/hash.bin, manifests/hash.json and channel.json; returns the manifest hash.</summary>
    public static async Task<string> PublishAsync(string sourceDirectory, string storeDirectory, string gameId, string buildId)
    {
        var source = Path.GetFullPath(sourceDirectory);
        var manifest = new BuildManifest { GameId = gameId, BuildId = buildId };
        foreach (var path in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var file = new ManifestFile { Path = Path.GetRelativePath(source, path).Replace('\\', '/') };
            await using var input = File.OpenRead(path);
            await GearChunker.ChunkAsync(input, async data =>
            {
                var hash = ManifestCodec.Hash(data.Span);
                var blockPath = Path.Combine(storeDirectory, "chunks", hash[..2], hash + ".bin");
                Directory.CreateDirectory(Path.GetDirectoryName(blockPath)!);
                if (!File.Exists(blockPath)) await File.WriteAllBytesAsync(blockPath, data.ToArray());
                file.Chunks.Add(new ChunkReference { Hash = hash, Length = data.Length });
            });
            input.Position = 0;
            file.Length = input.Length;
            file.Sha256 = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(input));
            manifest.Files.Add(file);
        }
        var package = PublisherPackage.Create(manifest);
        Directory.CreateDirectory(Path.Combine(storeDirectory, "manifests"));
        await File.WriteAllBytesAsync(Path.Combine(storeDirectory, "manifests", package.ManifestHash + ".json"), package.ManifestBytes);
        await File.WriteAllBytesAsync(Path.Combine(storeDirectory, "channel.json"), package.ChannelBytes);
        return package.ManifestHash;
    }
}
