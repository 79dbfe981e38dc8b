/*
 * Loads the launcher news feed from the API and fills in missing descriptions for patch-note items
 * by reading the og:description meta tag from each item's page. GetNewsAsync sends the current
 * culture as Accept-Language, deserializes the feed, then runs FillPatchDescriptionAsync for every
 * qualifying item concurrently and waits for all of them. Each fill rewrites the URL with a
 * culture parameter and checks a shared five-minute cache. On a miss it downloads the page under a
 * four-slot semaphore and a three-second budget, and ReadDescriptionAsync parses only the document
 * head. A separate method posts account credentials to fetch character lists when the game profile
 * supports legacy features.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvdeVia.Helpers;
using EvdeVia.Model;
using EvdeVia.Services.Interfaces;

namespace EvdeVia.Services
{
	public class NewsService(HttpClient httpClient, LocalizationService localizationService) : INewsService
	{
		private readonly HttpClient _httpClient = httpClient;
		private readonly LocalizationService _localizationService = localizationService;
		/// <summary>
		/// Caps page downloads at four at once across all concurrent fills; a fill still waiting
		/// when its timeout fires gives up without a description.
		/// </summary>
		private readonly SemaphoreSlim _metadataLoads = new(4, 4);
		/// <summary>
		/// Shared across calls and threads, and keyed by the rewritten absolute URL plus the full
		/// culture name, so the same page is cached separately per language.
		/// </summary>
		private readonly ConcurrentDictionary<(string Url, string Culture), CachedDescription> _descriptions = [];

		private static readonly TimeSpan MetadataTimeout = TimeSpan.FromSeconds(3);
		private static readonly TimeSpan MetadataCacheDuration = TimeSpan.FromMinutes(5);
		/// <summary>
		/// Most characters read from a page before parsing; the head is searched only within this
		/// much text.
		/// </summary>
		private const int MaximumMetadataCharacters = 65536;
		/// <summary>
		/// Matches a whole meta tag and allows &gt; inside quoted values; if a match exceeds the
		/// 100 ms timeout it throws, and the fill's catch absorbs that.
		/// </summary>
		private static readonly Regex MetaTagPattern = new(
			"<meta\\b(?<attributes>(?:[^\"'>]|\"[^\"]*\"|'[^']*')*)>",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
			TimeSpan.FromMilliseconds(100));
		/// <summary>
		/// Captures name=value pairs whose values are double-quoted, single-quoted or unquoted; an
		/// unquoted value stops at whitespace or &gt;.
		/// </summary>
		private static readonly Regex MetaAttributePattern = new(
			"(?<name>[\\w:-]+)\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)'|(?<value>[^\\s>]+))",
			RegexOptions.CultureInvariant,
			TimeSpan.FromMilliseconds(100));

		public async Task<ObservableCollection<NewsModel>> GetNewsAsync()
		{
			var culture = this._localizationService.CurrentCulture;
			// Accept-Language gets the full culture name, such as "de-DE", while the query uses
			// the two-letter code "de"; a missing or blank culture falls back to "en" for both.
			var language = string.IsNullOrWhiteSpace(culture?.Name) ? "en" : culture!.Name;
			var queryCulture = string.IsNullOrWhiteSpace(culture?.Name)
				? "en"
				: culture!.TwoLetterISOLanguageName;

			using var request = new HttpRequestMessage(HttpMethod.Get, "api/gamelauncher/getnews");
			request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(language));

			using var response = await this._httpClient.SendAsync(request).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();

			var news = await response.Content.ReadFromJsonAsync<ObservableCollection<NewsModel>>().ConfigureAwait(false)
				?? throw new System.IO.InvalidDataException("The news feed did not return any data.");
			// Descriptions are set in place on the returned items, and download failures are
			// swallowed inside each fill, so one bad page does not fail the whole feed.
			await Task.WhenAll(news
				.Where(item => item.Type == NewsType.PatchNotes && !item.HasDescription)
				.Select(item => this.FillPatchDescriptionAsync(item, language, queryCulture))).ConfigureAwait(false);
			return news;
		}

		private async Task FillPatchDescriptionAsync(NewsModel news, string language, string queryCulture)
		{
			// Only absolute http or https URLs without user info are fetched; anything else leaves
			// the item unchanged.
			if (!Uri.TryCreate(news.NewsUrl, UriKind.Absolute, out var source) ||
				(source.Scheme != Uri.UriSchemeHttp && source.Scheme != Uri.UriSchemeHttps) ||
				!string.IsNullOrEmpty(source.UserInfo))
			{
				return;
			}

			UriBuilder builder = new(source) { Fragment = string.Empty };
			// Drops existing culture and ui-culture parameters, comparing names after unescaping
			// and ignoring case, then appends the two-letter culture; for example
			// "?culture=en&page=2" with "de" becomes "?page=2&culture=de".
			var filteredQuery = builder.Query.TrimStart('?')
				.Split('&', StringSplitOptions.RemoveEmptyEntries)
				.Where(part =>
				{
					var separator = part.IndexOf('=');
					var name = Uri.UnescapeDataString(separator < 0 ? part : part[..separator]);
					return !name.Equals("culture", StringComparison.OrdinalIgnoreCase) &&
						   !name.Equals("ui-culture", StringComparison.OrdinalIgnoreCase);
				});
			builder.Query = string.Join("&", filteredQuery
				.Append($"culture={Uri.EscapeDataString(queryCulture)}"));
			var requestUri = builder.Uri;
			var cacheKey = (Url: requestUri.AbsoluteUri, Culture: language);
			var now = DateTimeOffset.UtcNow;

			// A cached description is used only while its expiry is later than now; an expired
			// entry falls through to a fresh download.
			if (this._descriptions.TryGetValue(cacheKey, out var cached) && cached.ExpiresAt > now)
			{
				news.Description = cached.Description;
				return;
			}

			// Records whether a semaphore slot was taken, so finally releases only a slot this
			// call holds; a timeout during WaitAsync leaves it false.
			var entered = false;
			// One three-second budget covers the semaphore wait, the headers and the body read
			// together.
			using var timeout = new CancellationTokenSource(MetadataTimeout);
			try
			{
				await this._metadataLoads.WaitAsync(timeout.Token).ConfigureAwait(false);
				entered = true;
				using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
				request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(language));
				// ResponseHeadersRead lets the body stream, so reading can stop after the head
				// instead of buffering the whole page.
				using var response = await this._httpClient.SendAsync(
					request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();
				var mediaType = response.Content.Headers.ContentType?.MediaType;
				// A response with no content type is still parsed; only an explicit type other
				// than HTML or XHTML skips the page.
				if (mediaType is not null &&
					!mediaType.Equals("text/html", StringComparison.OrdinalIgnoreCase) &&
					!mediaType.Equals("application/xhtml+xml", StringComparison.OrdinalIgnoreCase))
					return;

				var description = await ReadDescriptionAsync(
					response.Content, timeout.Token).ConfigureAwait(false);
				if (string.IsNullOrWhiteSpace(description))
					return;

				// Drops a result that finished after the budget ran out, so a late description is
				// neither set nor cached.
				timeout.Token.ThrowIfCancellationRequested();
				news.Description = description;
				this._descriptions[cacheKey] = new CachedDescription(
					description, DateTimeOffset.UtcNow + MetadataCacheDuration);
				// Removes entries that had already expired when this fill started; this cleanup
				// runs only after a successful fetch.
				foreach (var expired in this._descriptions.Where(entry => entry.Value.ExpiresAt <= now))
					this._descriptions.TryRemove(expired.Key, out _);
			}
			catch (Exception)
			{
			}
			finally
			{
				if (entered)
					this._metadataLoads.Release();
			}
		}

		private static async Task<string?> ReadDescriptionAsync(
			HttpContent content,
			CancellationToken cancellationToken)
		{
			// Uses the response charset with its surrounding quotes removed and defaults to UTF-8;
			// an unknown charset makes GetEncoding throw, and the caller swallows that.
			var charset = content.Headers.ContentType?.CharSet?.Trim('"');
			var encoding = string.IsNullOrWhiteSpace(charset)
				? Encoding.UTF8
				: Encoding.GetEncoding(charset);

			await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
			using StreamReader reader = new(stream, encoding, detectEncodingFromByteOrderMarks: true);
			StringBuilder head = new();
			var buffer = new char[4096];
			// Reads in chunks of up to 4096 characters and shrinks the last read so the total
			// never passes the cap; it stops early at end of stream or once "</head" appears.
			while (head.Length < MaximumMetadataCharacters)
			{
				var count = await reader.ReadAsync(
					buffer.AsMemory(0, Math.Min(buffer.Length, MaximumMetadataCharacters - head.Length)),
					cancellationToken).ConfigureAwait(false);
				if (count == 0)
					break;
				head.Append(buffer, 0, count);
				if (head.ToString().Contains("</head", StringComparison.OrdinalIgnoreCase))
					break;
			}

			var document = head.ToString();
			// Cuts the text at the head's closing tag so meta tags in the body are ignored; with
			// no closing tag, the whole capped text is searched.
			var closing = document.IndexOf("</head", StringComparison.OrdinalIgnoreCase);
			if (closing >= 0)
				document = document[..closing];
			foreach (Match tag in MetaTagPattern.Matches(document))
			{
				string? property = null;
				string? metaContent = null;
				// Within one tag, a later property or content attribute overrides an earlier one;
				// values are HTML-decoded, so "&amp;" becomes "&".
				foreach (Match attribute in MetaAttributePattern.Matches(tag.Groups["attributes"].Value))
				{
					var name = attribute.Groups["name"].Value;
					if (name.Equals("property", StringComparison.OrdinalIgnoreCase))
						property = System.Net.WebUtility.HtmlDecode(attribute.Groups["value"].Value);
					else if (name.Equals("content", StringComparison.OrdinalIgnoreCase))
						metaContent = System.Net.WebUtility.HtmlDecode(attribute.Groups["value"].Value);
				}
				// Returns the first og:description tag with non-blank content, trimmed; tags with
				// other properties or empty content are skipped.
				if (property?.Equals("og:description", StringComparison.OrdinalIgnoreCase) == true &&
					!string.IsNullOrWhiteSpace(metaContent))
				{
					return metaContent.Trim();
				}
			}

			return null;
		}

		/// <summary>
		/// Cache entry pairing a description with its absolute UTC expiry.
		/// </summary>
		private sealed record CachedDescription(string Description, DateTimeOffset ExpiresAt);

		public async Task<List<string[]>?> GetCharactersAsync(string accountName, string password)
		{
			// Returns null without sending any request when the current game profile lacks legacy
			// features.
			if (!GameProfile.Current.SupportsLegacyFeatures)
				return null;

			try
			{
				var request = new
				{
					AccountName = accountName,
					Password = password,
				};

				var json = JsonSerializer.Serialize(request);
				var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

				var response = await this._httpClient.PostAsync("api/gamelauncher/getcharacters", content);

				if (response.Content == null)
					return null;

				return await response.Content.ReadFromJsonAsync<List<string[]>>();
			}
			catch (Exception)
			{
				// Any exception, such as a failed request or a body that is not a JSON list of
				// string arrays, yields null.
				return null;
			}
		}
	}
}
