/*
 * Declares the records exchanged with the API, and the client settings record that holds the API
 * and relay URLs. ClientAppSettings.Load reads a saved JSON file, preferring the per-user copy
 * over the one beside the app, and falls back to LocalDefault. FromServerAddress instead derives
 * both URLs from an address the user types. SaveForCurrentUser writes to the per-user path, so the
 * next Load picks that file first. Local and private hosts keep plain http and ws, while other
 * hosts are moved to https and wss.
 */
namespace SyveVik.Shared;

public sealed record SessionLogStartRequest(
    string SessionId,
    string TechnicianUser,
    string CustomerId,
    string DeviceName);

public sealed record SessionLogEndRequest(
    string SessionId,
    string Reason,
    string Remark);

public sealed record SessionNoteRequest(
    string SessionId,
    string TechnicianUser,
    string Remark);

public sealed record DownloadInfoResponse(
    string ProductName,
    string Version,
    string DownloadUrl,
    string Message);

public sealed record ApiResult(
    bool Success,
    string Message);

public sealed record ClientAppSettings(
    string ApiUrl,
    string RelayUrl)
{
    /// <summary>
    /// Web defaults use camelCase property names and match names case-insensitively when reading,
    /// so files written by SaveForCurrentUser load back through Load.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static ClientAppSettings LocalDefault { get; } = new(
        SyveVikDefaults.LocalApiUrl,
        SyveVikDefaults.LocalRelayUrl);

    public static string UserSettingsPath =>
        System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "SyveVik",
            "appsettings.json");

    /// <summary>
    /// Candidates are tried in order: the per-user file, then the copy in baseDirectory. A file is
    /// accepted only if it parses and both URLs are non-blank. Missing, unreadable or incomplete
    /// files are skipped, and LocalDefault is returned when none qualifies.
    /// </summary>
    public static ClientAppSettings Load(string baseDirectory)
    {
        var candidates = new[]
        {
            UserSettingsPath,
            System.IO.Path.Combine(baseDirectory, "appsettings.json")
        };

        foreach (var candidate in candidates)
        {
            if (!System.IO.File.Exists(candidate))
            {
                continue;
            }

            try
            {
                var json = System.IO.File.ReadAllText(candidate);
                var settings = System.Text.Json.JsonSerializer.Deserialize<ClientAppSettings>(json, JsonOptions);
                if (settings is not null && !string.IsNullOrWhiteSpace(settings.ApiUrl) && !string.IsNullOrWhiteSpace(settings.RelayUrl))
                {
                    return settings;
                }
            }
            catch
            {
                // Keep looking. A broken per-user file should not prevent support.
            }
        }

        return LocalDefault;
    }

    public static ClientAppSettings FromServerAddress(string serverAddress)
    {
        if (string.IsNullOrWhiteSpace(serverAddress))
        {
            return LocalDefault;
        }

        var normalized = serverAddress.Trim();
        // With no scheme given, the bare host is probed first: local or private hosts get http,
        // and all others get https.
        if (!normalized.Contains("://", StringComparison.Ordinal))
        {
            normalized = (Uri.TryCreate("http://" + normalized, UriKind.Absolute, out var hostOnly) && IsLocalOrPrivateHost(hostOnly.Host) ? "http" : "https") + "://" + normalized;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("Server address is not valid.");
        }

        var local = IsLocalOrPrivateHost(uri.Host);
        // Path, query and fragment are dropped, so only scheme, host and port carry over into both
        // URLs.
        var apiBuilder = new UriBuilder(uri)
        {
            Path = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty
        };

        if (!local && string.Equals(apiBuilder.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            apiBuilder.Scheme = Uri.UriSchemeHttps;
            apiBuilder.Port = -1;
        }
        else if (string.Equals(apiBuilder.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && apiBuilder.Uri.IsDefaultPort)
        {
            apiBuilder.Port = -1;
        }
        else if (apiBuilder.Port <= 0 || apiBuilder.Uri.IsDefaultPort)
        {
            apiBuilder.Port = 5088;
        }

        // The trailing slash that Uri.ToString adds for an empty path is removed.
        var apiUrl = apiBuilder.Uri.ToString().TrimEnd('/');
        // The relay URL reuses the API host and port at path /relay. It uses wss when the API is
        // https and ws otherwise.
        var relayBuilder = new UriBuilder(apiBuilder.Uri)
        {
            Scheme = string.Equals(apiBuilder.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Path = "relay",
            Query = string.Empty,
            Fragment = string.Empty
        };

        return new ClientAppSettings(apiUrl, relayBuilder.Uri.ToString());
    }

    private static bool IsLocalOrPrivateHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!host.Contains('.', StringComparison.Ordinal) && !host.Contains(':', StringComparison.Ordinal))
        {
            return true;
        }

        if (!System.Net.IPAddress.TryParse(host, out var address))
        {
            return false;
        }

        if (System.Net.IPAddress.IsLoopback(address))
        {
            return true;
        }

        var bytes = address.GetAddressBytes();
        return address.AddressFamily switch
        {
            System.Net.Sockets.AddressFamily.InterNetwork =>
                bytes[0] == 10 ||
                (bytes[0] == 192 && bytes[1] == 168) ||
                (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31),
            System.Net.Sockets.AddressFamily.InterNetworkV6 =>
                (bytes[0] & 0xFE) == 0xFC,
            _ => false
        };
    }

    /// <summary>
    /// Creates the folder when needed and overwrites the per-user file, which Load reads before the
    /// base-directory copy.
    /// </summary>
    public void SaveForCurrentUser()
    {
        var directory = System.IO.Path.GetDirectoryName(UserSettingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        var json = System.Text.Json.JsonSerializer.Serialize(this, JsonOptions);
        System.IO.File.WriteAllText(UserSettingsPath, json);
    }
}
