/*
 * Tests the launcher's network services against a local TestSite server or a fixed-answer handler.
 * They cover the self-update client that checks a channel manifest and stages a verified
 * executable. They also cover the world-access service and client, which keep an installation id
 * and accept only signed, unexpired leases for it. The remaining tests check the access-request
 * form rules and the theme asset updater, which refuses an invalid asset set. Amd64Executable
 * builds a header-only image for the self-update payload check and is reused by the
 * launcher_update program tests.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvdeVia.Patching;
using EvdeVia.Patching.LauncherAccess;
using EvdeVia.Patching.LauncherUpdates;
using EvdeVia.Patching.ThemeAssets;
using EvdeVia.Stubs.GameServer;

namespace EvdeVia.Tests;

public class LauncherServiceTests
{
    /// <summary>Headers of a Windows AMD64 executable: enough for the payload check.</summary>
    internal static byte[] Amd64Executable()
    {
        // 328 bytes: a DOS header, the PE signature at 0x40, a 20-byte COFF header at 0x44 and a
        // 240-byte PE32+ optional header at 0x58, with no sections or code.
        var image = new byte[0x58 + 240];
        "MZ"u8.CopyTo(image);
        // e_lfanew at 0x3C points to the PE signature at 0x40.
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(0x3C), 0x40);
        "PE\0\0"u8.CopyTo(image.AsSpan(0x40));
        // COFF Machine field: 0x8664 is AMD64.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(0x44), 0x8664);
        // SizeOfOptionalHeader 240, the PE32+ size with sixteen data directories.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(0x54), 240);
        // Characteristics 0x22: executable image and large-address aware.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(0x56), 0x22);
        // Optional header magic 0x20B marks PE32+, the 64-bit format.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(0x58), 0x20B);
        // NumberOfRvaAndSizes, at offset 108 of a PE32+ optional header, is 16, matching the
        // 240-byte size.
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(0x58 + 108), 16);
        return image;
    }

    [Fact]
    public async Task Launcher_update_finds_a_newer_release_and_stages_a_verified_payload()
    {
        await using var site = await TestSite.StartAsync();
        var payload = Amd64Executable();
        // The manifest names the payload by a URL on the test site, its uppercase hex SHA-256 and
        // its byte size; later steps alter single fields of it.
        var manifest = new LauncherUpdateManifest
        {
            SchemaVersion = 1, ChannelId = "stable", Version = "2.0.0", Url = new Uri(site.BaseUri, "launcher/EvdeVia.exe").AbsoluteUri,
            Sha256 = Convert.ToHexString(SHA256.HashData(payload)), Size = payload.Length,
        };
        // Rewrites channel.json from the current manifest, so a field change followed by Publish
        // is what the next check reads.
        void Publish() => TestSite.Write(site.Served, "launcher/channel.json", JsonSerializer.SerializeToUtf8Bytes(manifest, LauncherUpdateProtocol.JsonOptions));
        Publish();
        TestSite.Write(site.Served, "launcher/EvdeVia.exe", payload);
        // The installed version 1.5 is below 2.0.0, so the check finds the release.
        var configuration = new LauncherUpdateConfiguration { ChannelId = "stable", Version = "1.5", ChannelUrl = new Uri(site.BaseUri, "launcher/channel.json").AbsoluteUri };
        var client = new LauncherUpdateClient(new HttpClient());

        var found = await client.CheckAsync(configuration);
        Assert.Equal("2.0.0", found!.Version);
        // The stage is a fresh Launcher/SelfUpdate/<GUID> folder under the site root, the shape
        // DownloadAsync accepts; an arbitrary folder is refused at the end.
        var stage = Directory.CreateDirectory(Path.Combine(site.Root, "Launcher", "SelfUpdate", Guid.NewGuid().ToString("N"))).FullName;
        var staged = await client.DownloadAsync(found, stage);
        Assert.Equal(Path.Combine(stage, "payload.exe"), staged);
        Assert.Equal(payload, File.ReadAllBytes(staged));
        // No payload.part is left in the stage once payload.exe is in place.
        Assert.False(File.Exists(Path.Combine(stage, "payload.part")));

        // 2.0 counts as the same release as 2.0.0, so the check reports nothing newer; the
        // versions are compared by value, not as text.
        configuration.Version = "2.0";
        Assert.Null(await client.CheckAsync(configuration));
        configuration.Version = "1.0";
        // A manifest whose URL points at another host and port is refused already at check time.
        manifest.Url = "http://localhost:1/EvdeVia.exe";
        Publish();
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync(configuration));
        manifest.Url = found.Url;
        // A hash that does not match the payload makes the download fail, and so does a size one
        // byte short.
        manifest.Sha256 = new string('A', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(manifest, stage));
        manifest.Sha256 = found.Sha256;
        manifest.Size = payload.Length - 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(manifest, stage));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(found, site.Dir("not-a-stage")));
    }

    [Fact]
    public async Task World_access_is_refused_without_a_server_by_the_stand_in_and_keeps_its_installation_id()
    {
        await using var site = await TestSite.StartAsync();
        var storage = Path.Combine(site.Root, "Launcher", "Access");
        // Every service built here shares one storage folder, so the installation id written by
        // the first is read by the second.
        LauncherWorldAccessService Service(string endpoint) => new(
            new LauncherWorldAccessClient(new HttpClient(), new LauncherWorldAccessConfiguration { EndpointUrl = endpoint, LauncherVersion = "1.0" }),
            storage, storageRootDirectory: storage);

        // Port 1 on the loopback address gets no answer, so the service reports unavailable with
        // neither world access nor the button.
        var offline = Service("http://127.0.0.1:1/api/launcher/world-access");
        await offline.InitializeAsync();
        // 32 characters, as a GUID formatted with N has.
        Assert.Equal(32, offline.InstallationId.Length);
        Assert.Equal(("unavailable", false, false), (offline.Status, offline.IsWorldAllowed, offline.ShowWorldButton));

        var refused = Service(new Uri(site.BaseUri, "api/launcher/world-access").AbsoluteUri);
        var changes = 0;
        refused.Changed += (_, _) => changes++;
        await refused.InitializeAsync();
        Assert.Equal(offline.InstallationId, refused.InstallationId);
        Assert.Equal("denied", refused.Snapshot.Status);
        Assert.False(refused.IsWorldAllowed);
        // Changed fires at least once during initialization.
        Assert.True(changes > 0);
    }

    [Fact]
    public async Task Unsigned_tampered_oversize_and_expired_leases_are_refused()
    {
        // Two P-256 keys: the configuration trusts only signer's public key, while envelopes
        // signed by other must fail.
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var configuration = new LauncherWorldAccessConfiguration { EndpointUrl = "http://127.0.0.1:1/api/launcher/world-access", PublicKeyPem = signer.ExportSubjectPublicKeyInfoPem(), LauncherVersion = "1.0" };
        var client = new LauncherWorldAccessClient(new HttpClient(), configuration);
        var id = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        // Builds a lease envelope: a JSON payload for the installation id, issued four minutes
        // before the given expiry, signed with ECDSA over SHA-256, then payload and signature as
        // base64. The optional tamper function changes the payload after signing, so the signature
        // no longer covers what is sent.
        byte[] Envelope(ECDsa key, DateTimeOffset expires, Func<byte[], byte[]>? tamper = null)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                audience = configuration.Audience, installationId = id, nonce = "n", mode = "closed-beta", allowed = true, showLockedButton = true,
                issuedAtUtc = expires.AddMinutes(-4), expiresAtUtc = expires, minimumLauncherVersion = "1.0", message = "",
            });
            var signature = key.SignData(payload, HashAlgorithmName.SHA256);
            return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(tamper?.Invoke(payload) ?? payload), signature = Convert.ToBase64String(signature) });
        }

        // Signed by the untrusted key.
        Assert.Throws<InvalidDataException>(() => client.Verify(Envelope(other, now.AddMinutes(1)), id, null, now));
        // Flipping allowed to false after signing breaks the signature, even though the change
        // would only lower access.
        Assert.Throws<InvalidDataException>(() => client.Verify(Envelope(signer, now.AddMinutes(1), p => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(p).Replace("\"allowed\":true", "\"allowed\":false"))), id, null, now));
        // One byte over MaxEnvelopeBytes is refused whatever it holds.
        Assert.Throws<InvalidDataException>(() => client.Verify(new byte[LauncherWorldAccessProtocol.MaxEnvelopeBytes + 1], id, null, now));
        // A correctly signed lease for another installation id.
        Assert.Throws<InvalidDataException>(() => client.Verify(Envelope(signer, now.AddMinutes(1)), Guid.NewGuid().ToString("N"), null, now));
        // A client built from a default configuration, without the signer's key, refuses even a
        // correctly signed envelope.
        Assert.Throws<InvalidDataException>(() => new LauncherWorldAccessClient(new HttpClient(), new LauncherWorldAccessConfiguration()).Verify(Envelope(signer, now.AddMinutes(1)), id, null, now));

        var storage = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(storage, "installation-id"), id);
        // A saved lease that expired one second ago; the endpoint is unreachable, so no fresh
        // lease can replace it.
        File.WriteAllBytes(Path.Combine(storage, "lease.json"), Envelope(signer, now.AddSeconds(-1)));
        var service = new LauncherWorldAccessService(client, storage, storageRootDirectory: storage);
        await service.InitializeAsync();
        Assert.Equal(id, service.InstallationId);
        // Initialization keeps the saved id but deletes the expired lease and grants nothing.
        Assert.False(File.Exists(Path.Combine(storage, "lease.json")));
        Assert.False(service.IsWorldAllowed);
        Assert.Null(service.ExpiresAtUtc);

        // The handler returns a lease signed by the untrusted key, and the service reports
        // unavailable, not denied, for an answer it cannot verify.
        var unverifiable = new LauncherWorldAccessService(
            new LauncherWorldAccessClient(new HttpClient(new Answer(Envelope(other, now.AddMinutes(1)))), configuration), storage, storageRootDirectory: storage);
        await unverifiable.InitializeAsync();
        Assert.Equal(("unavailable", false), (unverifiable.Status, unverifiable.IsWorldAllowed));
    }

    /// <summary>An access server that answers 200 with the given body.</summary>
    private sealed class Answer(byte[] body) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request, so any method or path receives the same answer.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task Access_request_form_rules_and_a_refusing_service()
    {
        // The form takes a non-blank name of at most 64 characters without tabs, and an optional
        // note of at most 500 characters that may contain line breaks.
        Assert.True(LauncherWorldAccessRequestClient.IsValidForm("Ana", null));
        Assert.True(LauncherWorldAccessRequestClient.IsValidForm("Ana", "line one\nline two"));
        Assert.False(LauncherWorldAccessRequestClient.IsValidForm(" ", "note"));
        Assert.False(LauncherWorldAccessRequestClient.IsValidForm(new string('a', 65), ""));
        Assert.False(LauncherWorldAccessRequestClient.IsValidForm("Ana", new string('a', 501)));
        Assert.False(LauncherWorldAccessRequestClient.IsValidForm("An\ta", ""));
        // A character name with a space, or an empty server name, is not a valid selection.
        Assert.True(LauncherWorldAccessRequestClient.IsValidCharacterSelection("Hero1", "Server 1"));
        Assert.False(LauncherWorldAccessRequestClient.IsValidCharacterSelection("Hero 1", "Server 1"));
        Assert.False(LauncherWorldAccessRequestClient.IsValidCharacterSelection("Hero", ""));

        await using var site = await TestSite.StartAsync();
        var requests = new LauncherWorldAccessRequestClient(new HttpClient(), new Uri(site.BaseUri, "api/launcher/world-access").AbsoluteUri);
        var id = Guid.NewGuid().ToString("N");
        // A blank name is refused as InvalidInput, and so is an installation id such as "short".
        Assert.Equal(LauncherWorldAccessRequestResult.InvalidInput, await requests.RequestAsync(id, "", ""));
        Assert.Equal(LauncherWorldAccessRequestResult.InvalidInput, await requests.RequestAsync("short", "Ana", ""));
        Assert.Equal(LauncherWorldAccessRequestResult.Unavailable, await requests.RequestAsync(id, "Ana", "", default, "Hero", "Server 1"));
    }

    [Fact]
    public async Task Theme_assets_install_once_and_an_invalid_set_is_refused()
    {
        await using var site = await TestSite.StartAsync();
        var source = site.Dir("themes");
        // A catalog and one image make the first published set, t1.
        TestSite.Write(source, "catalog.json", "{\"themes\":[]}"u8.ToArray());
        TestSite.Write(source, "images/hero.png", TestSite.Random(5000, 11));
        var store = Path.Combine(site.Served, "themes");
        await StorePublisher.PublishAsync(source, store, ThemeAssetGuard.GameId, "t1");
        var channel = new Uri(site.BaseUri, "themes/channel.json");
        var content = Path.Combine(site.Root, "ThemeAssets", "Content");
        var state = Path.Combine(site.Root, "ThemeAssets", "State");
        var service = new ThemeAssetUpdateService(new HttpClient());

        // The first update installs t1 and returns its receipt; a repeat with nothing new returns
        // null.
        Assert.Equal("t1", (await service.UpdateAsync(content, state, channel))!.BuildId);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "images/hero.png")), File.ReadAllBytes(Path.Combine(content, "images/hero.png")));
        Assert.Null(await service.UpdateAsync(content, state, channel));

        // Adding an executable makes set t2 invalid: the update throws, the file never reaches the
        // content folder and the state still records t1.
        TestSite.Write(source, "images/run.exe", "x"u8.ToArray());
        await StorePublisher.PublishAsync(source, store, ThemeAssetGuard.GameId, "t2");
        await Assert.ThrowsAsync<InvalidDataException>(() => service.UpdateAsync(content, state, channel));
        Assert.False(File.Exists(Path.Combine(content, "images/run.exe")));
        Assert.Equal("t1", (await InstalledBuildStore.LoadAsync(state, ThemeAssetGuard.GameId))!.BuildId);
    }
}
