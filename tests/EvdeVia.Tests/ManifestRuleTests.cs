/*
 * Exercises the manifest rules that guard publishing and patching. It covers rebuilding a
 * publisher package from its receipt, refusing bad manifest entries or the wrong game, checking
 * relative paths and links against a root, and checking theme asset sets. Theme sets are checked
 * both as a source folder and as a manifest that StorePublisher writes into a real store.
 */
using System.Text.Json;
using EvdeVia.Patching;
using EvdeVia.Patching.ThemeAssets;
using EvdeVia.Stubs.GameServer;

namespace EvdeVia.Tests;

public class ManifestRuleTests
{
    /// <summary>
    /// Builds a manifest in which each file is one chunk covering the whole file, so the chunk hash
    /// equals the file hash; an empty file gets no chunks, and the build ID is fixed at b1.
    /// </summary>
    private static BuildManifest Manifest(string gameId, params (string Path, byte[] Data)[] files) => new()
    {
        GameId = gameId,
        BuildId = "b1",
        Files = files.Select(f => new ManifestFile
        {
            Path = f.Path, Length = f.Data.Length, Sha256 = ManifestCodec.Hash(f.Data),
            Chunks = f.Data.Length == 0 ? [] : [new ChunkReference { Hash = ManifestCodec.Hash(f.Data), Length = f.Data.Length }],
        }).ToList(),
    };

    [Fact]
    public void PublisherPackage_round_trips_through_its_receipt()
    {
        // The empty b/c.txt entry checks that a zero-length file with no chunks survives the round
        // trip.
        var package = PublisherPackage.Create(Manifest("zallavexworld", ("a.txt", "a"u8.ToArray()), ("b/c.txt", []) ));
        var again = PublisherPackage.FromReceipt(package.ReceiptBytes, "zallavexworld");
        Assert.Equal(package.ManifestHash, again.ManifestHash);
        Assert.Equal(package.ManifestBytes, again.ManifestBytes);
        Assert.Equal(package.ChannelBytes, again.ChannelBytes);
        var channel = JsonSerializer.Deserialize<ChannelPointer>(again.ChannelBytes, ManifestCodec.JsonOptions)!;
        Assert.Equal(("b1", "manifests/" + package.ManifestHash + ".json"), (channel.BuildId, channel.ManifestPath));
        Assert.Equal(ManifestCodec.Hash(package.ManifestBytes), channel.ManifestSha256);
        // The receipt is bound to its game ID, so reading it back for another game fails.
        Assert.Throws<InvalidDataException>(() => PublisherPackage.FromReceipt(package.ReceiptBytes, "zallavex-seasonal"));
    }

    [Fact]
    public void Manifest_validation_refuses_bad_entries()
    {
        var good = Manifest("g", ("a.txt", "a"u8.ToArray()));
        ManifestCodec.Validate(good, "g");
        // Paths that differ only in letter case count as duplicates.
        var duplicate = Manifest("g", ("a.txt", "a"u8.ToArray()), ("A.TXT", "b"u8.ToArray()));
        var protectedPath = Manifest("g", ("Launcher/EvdeVia.dll", "a"u8.ToArray()));
        var shortBlocks = Manifest("g", ("a.txt", "a"u8.ToArray()));
        // A declared length of 2 no longer matches the single one-byte chunk.
        shortBlocks.Files[0].Length = 2;
        var badHash = Manifest("g", ("a.txt", "a"u8.ToArray()));
        // Digests must be lowercase hex, so upper-casing the same hash is enough to fail.
        badHash.Files[0].Sha256 = badHash.Files[0].Sha256.ToUpperInvariant();
        var badBuild = Manifest("g", ("a.txt", "a"u8.ToArray()));
        badBuild.BuildId = "../1";
        foreach (var manifest in new[] { duplicate, protectedPath, shortBlocks, badHash, badBuild })
            Assert.Throws<InvalidDataException>(() => ManifestCodec.Validate(manifest, "g"));
        Assert.Throws<InvalidDataException>(() => ManifestCodec.Validate(good, "other"));
        Assert.Throws<InvalidDataException>(() => ManifestSource.ValidateAndAttach("{not json"u8.ToArray(), "g"));
        Assert.Throws<InvalidDataException>(() => ManifestSource.ValidateChannelUri(new Uri("ftp://host/channel.json")));
    }

    [Theory]
    [InlineData("../a")]
    [InlineData("/a")]
    [InlineData("a\\b")]
    [InlineData("C:a")]
    [InlineData("a/./b")]
    [InlineData("a//b")]
    [InlineData("a/b.")]
    [InlineData("CON.txt")]
    [InlineData("")]
    public void Unsafe_relative_paths_are_refused(string path)
    {
        // The cases are a parent path, rooted, backslash, drive-relative, dot segment, empty
        // segment, trailing dot, reserved device name and empty; Resolve must refuse each one too.
        Assert.Throws<InvalidDataException>(() => PathPolicy.ValidateRelativePath(path));
        Assert.Throws<InvalidDataException>(() => PathPolicy.Resolve(Path.GetTempPath(), path));
    }

    [Fact]
    public void Links_inside_a_root_are_refused()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var outside = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateSymbolicLink(Path.Combine(root, "linked"), outside);
        // A path through the link fails with IOException, while a target outside the root fails as
        // invalid data.
        Assert.Throws<IOException>(() => PathPolicy.RejectReparsePoints(root, Path.Combine(root, "linked", "file.txt")));
        Assert.Throws<InvalidDataException>(() => PathPolicy.RejectReparsePoints(root, outside));
        // A path whose folders do not exist yet is accepted, so missing components are not taken
        // for links.
        PathPolicy.RejectReparsePoints(root, Path.Combine(root, "plain", "file.txt"));
    }

    [Fact]
    public async Task ThemeAssetGuard_accepts_a_theme_set_and_refuses_a_bad_one()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        TestSite.Write(source, "catalog.json", "{\"themes\":[]}"u8.ToArray());
        TestSite.Write(source, "images/hero.png", TestSite.Random(700_000, 9));
        ThemeAssetGuard.ValidateSourceDirectory(source);
        var store = Directory.CreateTempSubdirectory().FullName;
        var hash = await StorePublisher.PublishAsync(source, store, ThemeAssetGuard.GameId, "t1");
        var manifest = ManifestSource.ValidateAndAttach(File.ReadAllBytes(Path.Combine(store, "manifests", hash + ".json")), ThemeAssetGuard.GameId);
        ThemeAssetGuard.ValidateManifest(manifest);

        // Files[1] is the 700,000-byte image. The two new chunks still add up to that length, but
        // they split the file differently and reuse the manifest hash, and the guard refuses them.
        manifest.Files[1].Chunks = [new() { Hash = hash, Length = 1000 }, new() { Hash = hash, Length = 699_000 }];
        Assert.Throws<InvalidDataException>(() => ThemeAssetGuard.ValidateManifest(manifest));
        manifest.Files.RemoveAt(1);
        manifest.Files[0].Path = "images/catalog.png";
        Assert.Throws<InvalidDataException>(() => ThemeAssetGuard.ValidateManifest(manifest));
        // One script file in the source folder makes the whole folder invalid.
        TestSite.Write(source, "scripts/run.ps1", "x"u8.ToArray());
        Assert.Throws<InvalidDataException>(() => ThemeAssetGuard.ValidateSourceDirectory(source));
    }
}
