// STAND-IN for the game's web server and CDN (see Program.cs).
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.StaticFiles;

namespace EvdeVia.Stubs.GameServer;

public static class GameServerHost
{
    private sealed record Account(string AccountName, string Password, List<string[]> Characters);
    private sealed record CharacterRequest(string AccountName, string Password);

    public static WebApplication Build(string folder, string url)
    {
        var root = Path.GetFullPath(folder);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = root, WebRootPath = root });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        app.MapGet("/api/gamelauncher/getnews", () => Results.File(Path.Combine(root, "news.json"), "application/json"));
        app.MapPost("/api/gamelauncher/getcharacters", async (CharacterRequest request) =>
        {
            var path = Path.Combine(root, "characters.json");
            var accounts = File.Exists(path)
                ? JsonSerializer.Deserialize<List<Account>>(await File.ReadAllBytesAsync(path), JsonSerializerOptions.Web) ?? []
                : [];
            var account = accounts.FirstOrDefault(a => a.AccountName.Equals(request.AccountName, StringComparison.OrdinalIgnoreCase)
                                                       && a.Password == request.Password);
            return Results.Json(account?.Characters ?? []);
        });
        // World and Seasonal access: the stand-in grants nothing.
        app.Map("/api/launcher/{**rest}", () => Results.Json(new { error = "access refused by the stand-in server" }, statusCode: 403));

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root),
            ServeUnknownFileTypes = true,
            ContentTypeProvider = new FileExtensionContentTypeProvider(),
        });
        return app;
    }
}
