/*
 * Shared constants: local and public API and relay endpoints, a download location, session expiry
 * and trial usage limits.
 */
namespace SyveVik.Shared;

public static class SyveVikDefaults
{
    public const string LocalApiUrl = "http://localhost:5088";
    /// <summary>
    /// Same host and port as the local API, over WebSocket.
    /// </summary>
    public const string LocalRelayUrl = "ws://localhost:5088/relay";
    public const string PublicApiUrl = "https://connect.remotedesk.example";
    public const string PublicRelayUrl = "wss://relay.remotedesk.example";
    public const string DownloadUrl = "https://download.remotedesk.example";

    public const int SessionExpiryMinutes = 10;
    public const int TrialOutgoingSessionsPerDay = 3;
    public const int TrialMaxSessionMinutes = 30;
    public const int TrialRemoteAccessDays = 30;
}
