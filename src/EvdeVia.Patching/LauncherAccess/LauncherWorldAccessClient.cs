using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvdeVia.Patching.LauncherAccess;

public enum LauncherWorldAccessRequestResult
{
    Sent,
    InvalidInput,
    RateLimited,
    Unavailable
}

/// <summary>The server refused to issue a lease for this installation.</summary>
public sealed class LauncherWorldAccessRefusedException(string message) : Exception(message);

/// <summary>
/// Asks the access endpoint for a lease and verifies its signed envelope:
/// <c>{"payload": base64 JSON, "signature": base64 ECDSA P-256/SHA-256 over the payload bytes}</c>,
/// checked with the configured <see cref="LauncherWorldAccessConfiguration.PublicKeyPem"/>.
/// </summary>
public sealed class LauncherWorldAccessClient(HttpClient http, LauncherWorldAccessConfiguration configuration)
{
    private sealed record Envelope(string Payload, string Signature);
    private sealed record Payload(string Audience, string InstallationId, string Nonce, string Mode, bool Allowed, bool ShowLockedButton,
        DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc, string MinimumLauncherVersion, string? Message);

    public async Task<LauncherWorldAccessLease> RequestLeaseAsync(string installationId, CancellationToken token = default)
    {
        // 16 random bytes as 32 lowercase hex characters. The signed payload must carry the same
        // nonce.
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The timeout is linked to the caller's token, so either one cancels the request.
        timeout.CancelAfter(LauncherWorldAccessProtocol.RequestTimeout);
        using var response = await http.PostAsJsonAsync(new Uri(configuration.EndpointUrl, UriKind.Absolute), new
        {
            installationId, audience = configuration.Audience, launcherVersion = configuration.LauncherVersion, nonce
        }, timeout.Token);
        // 401 and 403 are reported apart from other failures, and the service drops its lease on
        // them.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
            throw new LauncherWorldAccessRefusedException("The access server refused this installation.");
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"The access server returned {(int)response.StatusCode}.", null, response.StatusCode);
        // A declared length is refused early. The BoundedStream still enforces the limit when the
        // length is absent or lower.
        if (response.Content.Headers.ContentLength > LauncherWorldAccessProtocol.MaxEnvelopeBytes)
            throw new InvalidDataException("The access envelope exceeds its size limit.");
        await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
        var buffer = new MemoryStream();
        await body.CopyToAsync(new BoundedStream(buffer, LauncherWorldAccessProtocol.MaxEnvelopeBytes), timeout.Token);
        return Verify(buffer.ToArray(), installationId, nonce, DateTimeOffset.UtcNow);
    }

    /// <summary>Checks signature, audience, installation, lease length, expiry and size limits.
    /// A cached envelope is checked without its nonce.</summary>
    public LauncherWorldAccessLease Verify(byte[] envelopeBytes, string installationId, string? nonce, DateTimeOffset now)
    {
        if (envelopeBytes.Length > LauncherWorldAccessProtocol.MaxEnvelopeBytes)
            throw new InvalidDataException("The access envelope exceeds its size limit.");
        if (string.IsNullOrWhiteSpace(configuration.PublicKeyPem))
            throw new InvalidDataException("No access verification key is configured.");
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(envelopeBytes, JsonSerializerOptions.Web)
                           ?? throw new InvalidDataException("The access envelope is empty.");
            // The limit applies to the decoded bytes, not the base64 text.
            var payloadBytes = Convert.FromBase64String(envelope.Payload);
            if (payloadBytes.Length > LauncherWorldAccessProtocol.MaxPayloadBytes)
                throw new InvalidDataException("The access payload exceeds its size limit.");
            using var key = ECDsa.Create();
            key.ImportFromPem(configuration.PublicKeyPem);
            // The signature is checked before the payload's JSON is parsed, so unsigned content
            // never reaches the deserializer.
            if (!key.VerifyData(payloadBytes, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256))
                throw new InvalidDataException("The access envelope signature is invalid.");
            var payload = JsonSerializer.Deserialize<Payload>(payloadBytes, JsonSerializerOptions.Web)
                          ?? throw new InvalidDataException("The access payload is empty.");
            // Audience and installation are always compared. The nonce only when one is given,
            // which excludes cached envelopes.
            if (payload.Audience != configuration.Audience || payload.InstallationId != installationId
                || (nonce is not null && payload.Nonce != nonce))
                throw new InvalidDataException("The access lease was issued for another request.");
            // Issue time may run ahead of the local clock by ClockSkew. The lease must last a
            // positive span no longer than MaximumLease.
            if (payload.IssuedAtUtc > now + LauncherWorldAccessProtocol.ClockSkew
                || payload.ExpiresAtUtc <= payload.IssuedAtUtc
                || payload.ExpiresAtUtc - payload.IssuedAtUtc > LauncherWorldAccessProtocol.MaximumLease)
                throw new InvalidDataException("The access lease times are invalid.");
            // Expiry is compared with now without the skew allowance.
            if (payload.ExpiresAtUtc <= now)
                throw new InvalidDataException("The access lease has expired.");
            var message = payload.Message ?? "";
            if (message.Length > LauncherWorldAccessProtocol.MaxMessageCharacters)
                throw new InvalidDataException("The access message is too long.");
            // A missing or malformed minimum version throws and becomes "malformed". A local
            // version that does not parse counts as unsupported.
            var minimum = Version.Parse(payload.MinimumLauncherVersion);
            var supported = Version.TryParse(configuration.LauncherVersion, out var current) && current >= minimum;
            // The raw envelope is kept so the service can cache it and verify it again later.
            return new LauncherWorldAccessLease(envelopeBytes, ManifestCodec.Hash(payloadBytes), installationId, payload.Mode,
                payload.Allowed, payload.ShowLockedButton, payload.IssuedAtUtc, payload.ExpiresAtUtc, minimum, supported, message);
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentException or CryptographicException or NullReferenceException)
        {
            throw new InvalidDataException("The access envelope is malformed.", error);
        }
    }

    /// <summary>
    /// Counts the bytes already held by the inner stream. For example, with a limit of 1000 and 900
    /// held, a 200-byte write throws.
    /// </summary>
    private sealed class BoundedStream(Stream inner, long limit) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (inner.Length + count > limit) throw new InvalidDataException("The access envelope exceeds its size limit.");
            inner.Write(buffer, offset, count);
        }
    }
}
