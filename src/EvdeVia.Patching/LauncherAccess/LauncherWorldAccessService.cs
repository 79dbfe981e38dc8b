namespace EvdeVia.Patching.LauncherAccess;

/// <summary>Holds this installation's access lease: its id, a verified lease cached until it expires,
/// and the status the launcher shows. Without a verified, unexpired lease nothing is allowed.</summary>
public sealed class LauncherWorldAccessService(LauncherWorldAccessClient client, string cacheDirectory, string? storageRootDirectory = null)
{
    /// <summary>
    /// Without a separate root, the installation id is stored beside the lease cache.
    /// </summary>
    private readonly string storageRoot = storageRootDirectory ?? cacheDirectory;
    private LauncherWorldAccessLease? lease;
    private string failureStatus = "not-checked";
    private bool refreshing;

    public event EventHandler? Changed;

    public string InstallationId { get; private set; } = "";
    public DateTimeOffset? ExpiresAtUtc => lease?.ExpiresAtUtc;
    /// <summary>
    /// Expiry is checked on every read, so a lease stops granting access even before RecheckExpiry
    /// drops it.
    /// </summary>
    public bool IsWorldAllowed => lease is { GrantsWorldAccess: true } current && current.ExpiresAtUtc > DateTimeOffset.UtcNow;
    public bool ShowWorldButton => IsWorldAllowed || lease?.ShowLockedButton == true;

    /// <summary>
    /// Order matters: an unsupported launcher version is reported before disabled, expired, allowed
    /// or denied.
    /// </summary>
    public string Status => lease switch
    {
        null => failureStatus,
        { IsLauncherVersionSupported: false } => "update-required",
        { Mode: "disabled" } => "disabled",
        var current when current.ExpiresAtUtc <= DateTimeOffset.UtcNow => "expired",
        { Allowed: true } => "allowed",
        _ => "denied",
    };

    public LauncherWorldAccessSnapshot Snapshot => new(IsWorldAllowed, ShowWorldButton, Status, lease?.Message ?? "",
        lease?.Mode ?? "", ExpiresAtUtc, refreshing);

    private string CachePath => PathPolicy.Resolve(cacheDirectory, "lease.json");

    public async Task InitializeAsync(CancellationToken token = default)
    {
        Directory.CreateDirectory(storageRoot);
        Directory.CreateDirectory(cacheDirectory);
        var idPath = PathPolicy.Resolve(storageRoot, "installation-id");
        PathPolicy.RejectReparsePoints(storageRoot, idPath);
        var id = File.Exists(idPath) ? (await File.ReadAllTextAsync(idPath, token)).Trim() : "";
        // Anything but 32 lowercase hex digits, the Guid "N" form, is replaced with a new id that
        // is written atomically.
        if (id.Length != 32 || !id.All(char.IsAsciiHexDigitLower))
        {
            id = Guid.NewGuid().ToString("N");
            InstallTransaction.WriteAtomic(storageRoot, idPath, System.Text.Encoding.ASCII.GetBytes(id));
        }
        InstallationId = id;
        if (File.Exists(CachePath))
        {
            // The cache is verified without a nonce. Any failure, expiry included, deletes it.
            try { lease = client.Verify(await File.ReadAllBytesAsync(CachePath, token), InstallationId, null, DateTimeOffset.UtcNow); }
            catch (InvalidDataException) { DropLease("expired"); }
        }
        await RefreshAsync(token);
    }

    public async Task RefreshAsync(CancellationToken token = default)
    {
        // No id exists before InitializeAsync, so there is nothing to request.
        if (InstallationId.Length != 32) return;
        refreshing = true;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            lease = await client.RequestLeaseAsync(InstallationId, token);
            // Only a lease that passed verification is cached.
            InstallTransaction.WriteAtomic(cacheDirectory, CachePath, lease.Envelope);
        }
        catch (LauncherWorldAccessRefusedException) { DropLease("denied"); }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or OperationCanceledException && !token.IsCancellationRequested)
        {
            // Not reachable or not verifiable: a still-valid cached lease stays in force until it expires.
            failureStatus = "unavailable";
            RecheckExpiry();
        }
        finally
        {
            refreshing = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void RecheckExpiry()
    {
        if (lease is null || lease.ExpiresAtUtc > DateTimeOffset.UtcNow) return;
        DropLease("expired");
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void DropLease(string status)
    {
        lease = null;
        failureStatus = status;
        if (File.Exists(CachePath)) File.Delete(CachePath);
    }
}
