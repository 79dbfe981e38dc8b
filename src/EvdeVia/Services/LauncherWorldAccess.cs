/*
 * Shares one LauncherProfileAccess, created with seasonal: false, across the whole application
 * through static members that forward every call and property to it. The Changed accessors
 * subscribe handlers directly on that instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvdeVia.Services;

/// <summary>Application-wide adapter over the launcher world access service.</summary>
public static class LauncherWorldAccess
{
  /// <summary>
  /// Created at type initialization. InitializeAsync must give it a root before refresh or request
  /// calls have data to work with.
  /// </summary>
  private static readonly LauncherProfileAccess Access = new(seasonal: false);

  public static event EventHandler? Changed { add => Access.Changed += value; remove => Access.Changed -= value; }
  public static string? InstallationId => Access.InstallationId;
  public static bool IsWorldAllowed => Access.IsWorldAllowed;
  public static bool ShowWorldButton => Access.ShowWorldButton;
  public static string Status => Access.Status;
  public static DateTimeOffset? ExpiresAtUtc => Access.ExpiresAtUtc;
  public static bool CanRequestAccess => Access.CanRequestAccess;

  public static Task InitializeAsync(string root, CancellationToken token = default) => Access.InitializeAsync(root, token);
  public static Task RefreshAsync(CancellationToken token = default) => Access.RefreshAsync(token);
  public static void RecheckExpiry() => Access.RecheckExpiry();
  public static Task<EvdeVia.Patching.LauncherAccess.LauncherWorldAccessRequestResult> RequestAccessAsync(
    string label, string note, CancellationToken token, string? characterName = null, string? server = null)
    => Access.RequestAccessAsync(label, note, token, characterName, server);
}
