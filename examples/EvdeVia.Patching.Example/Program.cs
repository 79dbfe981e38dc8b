// Updates a game folder from a chunk channel:
//   dotnet run --project examples/EvdeVia.Patching.Example -- <channel URL> <game folder> <state folder> [gameId]
using EvdeVia.Patching;

if (args.Length is < 3 or > 4)
{
    Console.Error.WriteLine("usage: <channel URL> <game folder> <state folder> [gameId]");
    return 2;
}
var options = new UpdateOptions
{
    GameId = args.Length == 4 ? args[3] : "zallavexworld",
    ChannelUri = new Uri(args[0]),
    InstallDirectory = args[1],
    StateDirectory = args[2],
    VerificationMode = UpdateVerificationMode.ChangedFiles,
};
var progress = new ConsoleProgress();
try
{
    var result = await new ChunkUpdateService(new HttpClient()).UpdateAsync(options, progress);
    Console.WriteLine($"Build {result.BuildId}: downloaded {result.DownloadedBytes:N0} bytes, reused {result.ReusedBytes:N0} bytes.");
    return 0;
}
catch (Exception error) when (error is IOException or InvalidDataException or HttpRequestException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(error.InnerException is null ? error.Message : $"{error.Message} {error.InnerException.Message}");
    return 1;
}

/// <summary>Prints each progress report as it happens.</summary>
sealed class ConsoleProgress : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress p) => Console.WriteLine($"{p.Phase,-11} {p.BytesCompleted,12:N0}/{p.BytesTotal,-12:N0} {p.Message}");
}
