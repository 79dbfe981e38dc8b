using System.Net;
using System.Net.Http.Json;

namespace EvdeVia.Patching.LauncherAccess;

/// <summary>Sends an access request for this installation to <c>{endpoint}/request</c>.</summary>
public sealed class LauncherWorldAccessRequestClient(HttpClient http, string endpointUrl)
{
    public const int MaxNameCharacters = 64;
    public const int MaxNoteCharacters = 500;
    public const int MaxCharacterNameCharacters = 32;

    public static bool IsValidForm(string? name, string? note)
        => name?.Trim() is { Length: >= 2 and <= MaxNameCharacters } trimmed && !trimmed.Any(char.IsControl)
           && (note is null || (note.Length <= MaxNoteCharacters && !note.Any(c => char.IsControl(c) && c is not ('\n' or '\r'))));

    public static bool IsValidCharacterSelection(string? name, string? server)
        => name is { Length: >= 1 and <= MaxCharacterNameCharacters } && name.All(char.IsLetterOrDigit)
           && server?.Trim() is { Length: >= 1 and <= MaxNameCharacters } trimmed && !trimmed.Any(char.IsControl);

    public async Task<LauncherWorldAccessRequestResult> RequestAsync(string installationId, string label, string note,
        CancellationToken token = default, string? characterName = null, string? server = null)
    {
        // Ids are 32 characters, as InitializeAsync creates them. Giving either the character name
        // or the server requires both to be valid.
        if (installationId is not { Length: 32 } || !IsValidForm(label, note)
            || ((characterName is not null || server is not null) && !IsValidCharacterSelection(characterName, server)))
            return LauncherWorldAccessRequestResult.InvalidInput;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(LauncherWorldAccessProtocol.RequestTimeout);
            using var response = await http.PostAsJsonAsync(new Uri(endpointUrl.TrimEnd('/') + "/request", UriKind.Absolute),
                new { installationId, label = label.Trim(), note, characterName, server }, timeout.Token);
            return response.StatusCode switch
            {
                HttpStatusCode.OK or HttpStatusCode.Accepted or HttpStatusCode.Created or HttpStatusCode.NoContent => LauncherWorldAccessRequestResult.Sent,
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => LauncherWorldAccessRequestResult.InvalidInput,
                HttpStatusCode.TooManyRequests => LauncherWorldAccessRequestResult.RateLimited,
                _ => LauncherWorldAccessRequestResult.Unavailable,
            };
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException && !token.IsCancellationRequested)
        {
            return LauncherWorldAccessRequestResult.Unavailable;
        }
    }
}
