using System.IO;
using System.Text.Json;
using EvdeVia.Model;

namespace EvdeVia.Helpers;

/// <summary>The Easy Login accounts: a JSON array in the profile's file, read from the legacy file until
/// the first save, and written atomically.</summary>
public sealed class EasyLoginStorage(string path, string legacyPath)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public Task<List<EasyLoginModel>> LoadAsync(CancellationToken token = default)
        => ImportAsync(File.Exists(path) || !File.Exists(legacyPath) ? path : legacyPath, token);

    public async Task<List<EasyLoginModel>> ImportAsync(string source, CancellationToken token = default)
    {
        if (!File.Exists(source)) return [];
        await using var stream = File.OpenRead(source);
        try
        {
            // A JSON null reads as an empty list, and null entries are dropped.
            return (await JsonSerializer.DeserializeAsync<List<EasyLoginModel>>(stream, JsonOptions, token) ?? [])
                .Where(model => model is not null).ToList();
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"'{source}' is not an Easy Login file.", error);
        }
    }

    public async Task SaveAsync(IReadOnlyList<EasyLoginModel> models, string? destination = null)
    {
        destination ??= path;
        // The full path gives a bare file name a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var temporary = destination + ".tmp";
        // The stream is closed before the move; the open temporary file could not be moved.
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, models, JsonOptions);
        // Replacing in one move leaves either the old file or the complete new one.
        File.Move(temporary, destination, overwrite: true);
    }
}

/// <summary>The one client argument that logs an Easy Login account in.</summary>
public static class EasyLoginLaunchArguments
{
    /// <summary><c>/easylogin:&lt;account&gt;:&lt;password&gt;:&lt;character slot&gt;</c>.</summary>
    public static string Create(EasyLoginModel? model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A ':' in the name would shift the fields. A null password is rejected, an empty one
        // passes.
        if (string.IsNullOrEmpty(model.AccountName) || model.AccountName.Contains(':') || model.Password is null)
            throw new ArgumentException("The Easy Login account needs a name without ':' and a password.");
        return $"/easylogin:{model.AccountName}:{model.Password}:{model.SelectIndex}";
    }
}
