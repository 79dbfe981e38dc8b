/*
 * Holds the settings for asking for world access, an immutable snapshot of access state for
 * display, and a lease whose values are fixed when it is built. The lease grants access only when
 * its allow flag, its mode and its launcher version check all agree.
 */
namespace EvdeVia.Patching.LauncherAccess;

public sealed class LauncherWorldAccessConfiguration
{
    public string EndpointUrl { get; set; } = "";
    public string PublicKeyPem { get; set; } = "";
    public string LauncherVersion { get; set; } = "";
    /// <summary>
    /// The default holds the same text as LauncherWorldAccessProtocol.Audience, but as a separate
    /// literal, so changing one does not change the other.
    /// </summary>
    public string Audience { get; set; } = "zallavex-world-access";
}

public sealed record LauncherWorldAccessSnapshot(
    bool IsWorldAllowed,
    bool ShowWorldButton,
    string Status,
    string Message,
    string Mode,
    DateTimeOffset? ExpiresAtUtc,
    bool IsRefreshing);

public sealed class LauncherWorldAccessLease
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a lease, and each
    /// value is set once here.
    /// </summary>
    internal LauncherWorldAccessLease(
        byte[] envelope, string payloadHash, string installationId, string mode, bool allowed, bool showLockedButton,
        DateTimeOffset issued, DateTimeOffset expires, Version minimumVersion, bool versionSupported, string message)
    {
        Envelope = envelope;
        PayloadHash = payloadHash;
        InstallationId = installationId;
        Mode = mode;
        Allowed = allowed;
        ShowLockedButton = showLockedButton;
        IssuedAtUtc = issued;
        ExpiresAtUtc = expires;
        MinimumLauncherVersion = minimumVersion;
        IsLauncherVersionSupported = versionSupported;
        Message = message;
    }
    internal byte[] Envelope { get; }
    internal string PayloadHash { get; }
    public string InstallationId { get; }
    public string Mode { get; }
    public bool Allowed { get; }
    public bool ShowLockedButton { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public Version MinimumLauncherVersion { get; }
    public bool IsLauncherVersionSupported { get; }
    public string Message { get; }
    /// <summary>
    /// For example, Allowed true with Mode "disabled" gives false, as does a supported mode with
    /// IsLauncherVersionSupported false.
    /// </summary>
    public bool GrantsWorldAccess => Allowed && Mode != "disabled" && IsLauncherVersionSupported;
}
