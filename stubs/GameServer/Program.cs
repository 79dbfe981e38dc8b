// STAND-IN: the game's web server and CDN, which can't be had here. It serves one folder of this
// machine: static files with byte ranges (legacy patches, the installation archive, chunk stores,
// launcher and theme update channels), the news feed and character list computed from news.json
// and characters.json in that folder, and world/seasonal access endpoints that always refuse.
//   dotnet run --project stubs/GameServer -- serve <folder> [port] [httpsPort]
//   dotnet run --project stubs/GameServer -- publish <source folder> <store folder> <gameId> <buildId>
using EvdeVia.Stubs.GameServer;

if (args.Length == 5 && args[0] == "publish")
{
    var hash = await StorePublisher.PublishAsync(args[1], args[2], args[3], args[4]);
    Console.WriteLine($"Published {args[3]} {args[4]} to {Path.GetFullPath(args[2])} (manifest {hash}); channel: channel.json");
    return 0;
}
if (args.Length is >= 2 and <= 4 && args[0] == "serve")
{
    var port = args.Length >= 3 ? int.Parse(args[2]) : 5080;
    // HTTPS (for the launcher's news client) uses the ASP.NET Core development certificate.
    var urls = $"http://127.0.0.1:{port}" + (args.Length == 4 ? $";https://127.0.0.1:{int.Parse(args[3])}" : "");
    var app = GameServerHost.Build(args[1], urls);
    await app.RunAsync();
    return 0;
}
Console.Error.WriteLine("usage: serve <folder> [port] [httpsPort] | publish <source> <store> <gameId> <buildId>");
return 2;
