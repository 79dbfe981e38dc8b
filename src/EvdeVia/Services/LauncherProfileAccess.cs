/*
 * Gates a launcher world feature, and LauncherSeasonalAccess exposes one shared seasonal instance
 * of LauncherProfileAccess through static members. InitializeAsync loads an embedded JSON
 * configuration once per launcher root. It then builds one HttpClient shared by the verification
 * client and the request client, and wraps them in a LauncherWorldAccessService that holds the
 * access state. Later calls on the same root only refresh that service. The properties read the
 * service's state and fall back to defaults until it exists, and each initialization or refresh
 * attempt ends in RaiseChanged, which marshals the Changed event onto the WPF dispatcher thread.
 */
using EvdeVia.Patching.LauncherAccess;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EvdeVia.Services;

public static class LauncherSeasonalAccess
{
    /// <summary>
    /// Built with seasonal: true, so its configuration points at the seasonal endpoint and cache
    /// folder, and CanRequestAccess also requires a denied closed-beta snapshot.
    /// </summary>
    private static readonly LauncherProfileAccess Access = new(seasonal: true);

    public static event EventHandler Changed
    {
        add => Access.Changed += value;
        remove => Access.Changed -= value;
    }

    public static string InstallationId => Access.InstallationId;
    public static bool IsWorldAllowed => Access.IsWorldAllowed;
    public static bool ShowWorldButton => Access.ShowWorldButton;
    public static string Status => Access.Status;
    public static DateTimeOffset? ExpiresAtUtc => Access.ExpiresAtUtc;
    public static bool CanRequestAccess => Access.CanRequestAccess;

    public static Task InitializeAsync(string root, CancellationToken token = default)
        => Access.InitializeAsync(root, token);

    public static Task RefreshAsync(CancellationToken token = default)
        => Access.RefreshAsync(token);

    public static void RecheckExpiry()
        => Access.RecheckExpiry();

    public static Task<LauncherWorldAccessRequestResult> RequestAccessAsync(
        string label,
        string note,
        CancellationToken token,
        string characterName = null,
        string server = null) => Access.RequestAccessAsync(label, note, token, characterName, server);
}
/// <summary>
/// The service, request client and HttpClient fields stay null until InitializeAsync gets past
/// building them, and initializedRoot ties the instance to the first launcher root it accepted.
/// </summary>
internal sealed class LauncherProfileAccess
{
    private readonly bool seasonal;
    /// <summary>
    /// Lets only one InitializeAsync run at a time, so two callers cannot each build a service and
    /// an HttpClient.
    /// </summary>
    private readonly SemaphoreSlim Initialization = new(1, 1);
    private LauncherWorldAccessService service;
    private LauncherWorldAccessRequestClient requestClient;
    /// <summary>
    /// Holds the HttpClient that both clients share; it is assigned only after both clients have
    /// been constructed.
    /// </summary>
    private HttpClient ownedClient;
    private string initializedRoot;
    /// <summary>
    /// Reported by Status until the service has an installation id, and set to "unavailable" after
    /// a failed initialization.
    /// </summary>
    private string initializationStatus = "not-initialized";

    public LauncherProfileAccess(bool seasonal = false)
    {
        this.seasonal = seasonal;
    }

    public event EventHandler Changed;
    public string InstallationId => service?.InstallationId ?? string.Empty;
    public bool IsWorldAllowed => service?.IsWorldAllowed == true;
    public bool ShowWorldButton => service?.ShowWorldButton == true;
    /// <summary>
    /// Until the service has loaded a non-empty installation id, its own Status is hidden and
    /// callers see the initialization state instead.
    /// </summary>
    public string Status => service is { InstallationId: { Length: > 0 } } ? service.Status : initializationStatus;
    public DateTimeOffset? ExpiresAtUtc => service?.ExpiresAtUtc;
    /// <summary>
    /// A request needs the request client and a 32-character installation id; the seasonal instance
    /// also needs a snapshot with mode "closed-beta" and status "denied", so an allowed seasonal
    /// snapshot gives false.
    /// </summary>
    public bool CanRequestAccess => requestClient is not null
        && InstallationId.Length == 32
        && (!seasonal || service?.Snapshot?.Mode is "closed-beta" && service.Snapshot.Status is "denied");

    public async Task InitializeAsync(string launcherDirectory, CancellationToken cancellationToken = default)
    {
        // Set only after the semaphore is acquired, so a cancelled WaitAsync does not lead finally
        // to release a slot it never took.
        var entered = false;
        try
        {
            await Initialization.WaitAsync(cancellationToken);
            entered = true;
            var launcherRoot = EvdeVia.Patching.PathPolicy.NormalizeRoot(launcherDirectory, requireExisting: true);
            if (service is not null)
            {
                // Paths are compared case-insensitively; a different root throws, and the catch
                // below turns that into the "unavailable" status.
                if (!launcherRoot.Equals(initializedRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("World access was already initialized for another launcher installation.");
                await service.RefreshAsync(cancellationToken);
            }
            else
            {
                using var stream = typeof(LauncherProfileAccess).Assembly
                    .GetManifestResourceStream("EvdeVia.LauncherWorldAccess.json")
                    ?? throw new InvalidDataException("World access configuration is missing.");
                // Rejects an empty resource or one larger than 16 KiB before parsing, and MaxDepth
                // 4 limits how deeply the JSON may nest.
                if (stream.Length is <= 0 or > 16 * 1024)
                    throw new InvalidDataException("World access configuration is invalid.");
                var configuration = JsonSerializer.Deserialize<LauncherWorldAccessConfiguration>(stream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 4 })
                    ?? throw new InvalidDataException("World access configuration is empty.");
                // Replaces any version held in the embedded file with the value fixed here.
                configuration.LauncherVersion = "2026.12.2.2";
                if (seasonal)
                {
                    configuration.Audience = "zallavex-seasonal-access";
                    // The absolute path replaces the configured endpoint's path while keeping its
                    // scheme, host and port, so an endpoint with any path ends up at
                    // /api/launcher/seasonal-access on the same host.
                    var configuredEndpoint = new Uri(configuration.EndpointUrl, UriKind.Absolute);
                    configuration.EndpointUrl = new Uri(configuredEndpoint, "/api/launcher/seasonal-access").AbsoluteUri;
                }
                // Redirects and cookies are turned off, and the client-level timeout is disabled.
                var client = new HttpClient(new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false,
                    MaxResponseDrainSize = 0,
                })
                { Timeout = Timeout.InfiniteTimeSpan };
                // If a constructor below throws, the new client is disposed and no field has been
                // assigned, so the instance stays uninitialized and a later call can try again.
                try
                {
                    var verificationClient = new LauncherWorldAccessClient(client, configuration);
                    var storageRoot = EvdeVia.Patching.PathPolicy.Resolve(launcherRoot, "Launcher/Access");
                    var cacheDirectory = seasonal
                        ? EvdeVia.Patching.PathPolicy.Resolve(launcherRoot, "Launcher/Access/Seasonal")
                        : storageRoot;
                    var worldAccess = new LauncherWorldAccessService(verificationClient, cacheDirectory, storageRootDirectory: storageRoot);
                    var requests = new LauncherWorldAccessRequestClient(client, configuration.EndpointUrl);
                    // Forwards service changes through RaiseChanged, so subscribers get them on
                    // the dispatcher thread when a WPF application is running.
                    worldAccess.Changed += (_, _) => RaiseChanged();
                    ownedClient = client;
                    initializedRoot = launcherRoot;
                    requestClient = requests;
                    service = worldAccess;
                }
                catch
                {
                    client.Dispose();
                    throw;
                }
                // Runs after the fields are set, so if it fails the service stays assigned and the
                // next call with the same root only refreshes it.
                await service.InitializeAsync(cancellationToken);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except OutOfMemoryException, including cancellation, is swallowed
            // here; callers learn the outcome from Status and the Changed event.
            initializationStatus = "unavailable";
        }
        finally
        {
            if (entered) Initialization.Release();
            // Raised after failure or cancellation too, so listeners re-read the state.
            RaiseChanged();
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Before initialization has built the service this does nothing, and Changed is not raised
        // either.
        if (service is null) return;
        try { await service.RefreshAsync(cancellationToken); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
        RaiseChanged();
    }

    public void RecheckExpiry() => service?.RecheckExpiry();

    public Task<LauncherWorldAccessRequestResult> RequestAccessAsync(string label, string note, CancellationToken cancellationToken,
        string characterName = null, string server = null)
    {
        var installationId = InstallationId;
        // The conditions are checked again against one read of the installation id; if they fail,
        // the Unavailable result is returned without contacting the server.
        return CanRequestAccess && requestClient is { } client && installationId.Length == 32
            ? client.RequestAsync(installationId, label, note, cancellationToken, characterName, server)
            : Task.FromResult(LauncherWorldAccessRequestResult.Unavailable);
    }

    private void RaiseChanged()
    {
        // Application.Current is null outside a running WPF application; in that case, or when
        // already on the UI thread, handlers run inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Queued asynchronously, and dropped once the dispatcher has begun shutting down.
            if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(InvokeChanged);
            return;
        }

        InvokeChanged();
    }

    private void InvokeChanged()
    {
        if (Changed is not { } handlers) return;
        foreach (EventHandler handler in handlers.GetInvocationList())
        {
            // Each handler is called on its own so that one throwing handler does not stop the
            // rest; the sender passed is null.
            try { handler(null, EventArgs.Empty); } catch (Exception exception) when (exception is not OutOfMemoryException) { }
        }
    }
}
