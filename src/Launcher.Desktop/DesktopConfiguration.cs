/*
 * Resolves the launcher's manifest endpoint and storage root from environment variables, falling
 * back to a packaged JSON file beside the executable and to the per-user local application data
 * folder. The parameterised Read holds the logic so it can run with explicit inputs, while the
 * parameterless one feeds it the process's real values. An endpoint counts only if it is an
 * absolute https URI with a host and no user info or fragment; otherwise a placeholder URI is
 * stored and Configured is false.
 */
using System.Text.Json;

namespace Launcher.Desktop;

internal sealed record DesktopConfiguration(Uri Endpoint, bool Configured, string StorageRoot)
{
    internal static DesktopConfiguration Read() => Read(
        AppContext.BaseDirectory,
        Environment.GetEnvironmentVariable("PRODUCT001_MANIFEST_URL"),
        Environment.GetEnvironmentVariable("PRODUCT001_STORAGE_ROOT"));

    internal static DesktopConfiguration Read(
        string applicationDirectory,
        string? manifestOverride,
        string? root)
    {
        // A non-null override wins even when it is empty or invalid, and in that case the packaged
        // file is not read.
        var configuredEndpoint = manifestOverride ?? ReadPackagedEndpoint(applicationDirectory);
        Uri? endpoint = ParseEndpoint(configuredEndpoint);
        // The root is made absolute and any trailing separator is trimmed, so C:\Data\ and C:\Data
        // produce the same string.
        return new DesktopConfiguration(endpoint ?? new Uri("https://127.0.0.1:0/"), endpoint is not null, Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Product001")
            : root)));
    }

    private static Uri? ParseEndpoint(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var endpoint) &&
            endpoint.Scheme == Uri.UriSchemeHttps &&
            endpoint.Host.Length > 0 &&
            endpoint.UserInfo.Length == 0 &&
            endpoint.Fragment.Length == 0
            ? endpoint
            : null;
    }

    private static string? ReadPackagedEndpoint(string applicationDirectory)
    {
        try
        {
            using var file = File.OpenRead(Path.Combine(applicationDirectory, "launcher-distribution.json"));
            using var document = JsonDocument.Parse(file);
            var root = document.RootElement;
            // The file is accepted only when it is an object with exactly one property,
            // manifestUrl, holding a string; any extra property rejects it.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("manifestUrl", out var endpoint) &&
                endpoint.ValueKind == JsonValueKind.String &&
                root.EnumerateObject().Count() == 1)
            {
                return endpoint.GetString();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
        }
        // A missing, unreadable or malformed file falls through to null, which leaves the
        // configuration unconfigured.
        return null;
    }
}
