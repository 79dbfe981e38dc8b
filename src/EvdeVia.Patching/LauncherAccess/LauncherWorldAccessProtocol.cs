/*
 * Shared limits for the world-access protocol: two audience names, byte caps for envelope and
 * payload, a message length cap, and time bounds for lease length, clock skew and request timeout.
 */
namespace EvdeVia.Patching.LauncherAccess;

public static class LauncherWorldAccessProtocol
{
    public const string Audience = "zallavex-world-access";
    public const string SeasonalAudience = "zallavex-seasonal-access";
    public const int MaxEnvelopeBytes = 32 * 1024;
    public const int MaxPayloadBytes = 8 * 1024;
    public const int MaxMessageCharacters = 1024;
    public static readonly TimeSpan MaximumLease = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(4);
}
