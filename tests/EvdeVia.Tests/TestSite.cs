using EvdeVia.Stubs.GameServer;
using Microsoft.AspNetCore.Builder;

namespace EvdeVia.Tests;

/// <summary>A temporary folder served over HTTP on loopback by the stand-in game server.</summary>
public sealed class TestSite : IAsyncDisposable
{
    private WebApplication? app;
    public string Root { get; } = Directory.CreateTempSubdirectory("evdevia-").FullName;
    public string Served => Path.Combine(Root, "www");
    public Uri BaseUri { get; private set; } = null!;

    public static async Task<TestSite> StartAsync()
    {
        var site = new TestSite();
        Directory.CreateDirectory(site.Served);
        // Port 0 lets the OS pick a free port, and the real address is read back after start.
        site.app = GameServerHost.Build(site.Served, "http://127.0.0.1:0");
        await site.app.StartAsync();
        // The trailing slash makes relative URIs resolve inside the site root.
        site.BaseUri = new Uri(site.app.Urls.First() + "/");
        return site;
    }

    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public static byte[] Random(int length, int seed)
    {
        var data = new byte[length];
        // A fixed seed gives the same bytes on every run.
        new Random(seed).NextBytes(data);
        return data;
    }

    public static void Write(string root, string relative, byte[] data)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    public async ValueTask DisposeAsync()
    {
        await app!.StopAsync();
        await app.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
