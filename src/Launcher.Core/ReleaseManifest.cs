/*
 * Turns release manifest JSON into a ReleaseManifest only when every field passes its check,
 * otherwise throwing LauncherFailure with InvalidManifest; TryVersion and IsHttps check the
 * version and URL.
 */
using System.Text.Json;

namespace Launcher.Core;

/// <summary>Download location plus total size and hash for one release package.</summary>
internal sealed record ReleaseManifest(Version Version, Uri Url,
    long Size, byte[] Hash, string Notes)
{
    /// <summary>
    /// PackageExtractor also rejects archives larger than this.
    /// </summary>
    internal const int MaximumPackageBytes = 150_000_000;
    internal const int MaximumManifestBytes = 64 * 1024;
    internal const string EntryPoint = "Tetris.exe";

    internal static ReleaseManifest Parse(ReadOnlyMemory<byte> json)
    {
        try
        {
            // Duplicate property names are refused, so no field can appear twice with different
            // values.
            using var document = JsonDocument.Parse(json,
                new JsonDocumentOptions { AllowDuplicateProperties = false });
            var root = document.RootElement;
            // Wrong value kinds, out-of-range numbers and missing properties throw and become
            // InvalidManifest with the cause kept; failed checks reach the throw after the try.
            long size = root.GetProperty("size").GetInt64();
            string? hash = root.GetProperty("sha256").GetString();
            if (root.GetProperty("schemaVersion").GetInt32() == 1 &&
                TryVersion(root.GetProperty("version").GetString(), out var version) &&
                Uri.TryCreate(root.GetProperty("url").GetString(), UriKind.Absolute, out var url) &&
                IsHttps(url) && size is > 0 and <= MaximumPackageBytes &&
                hash is { Length: 64 } && hash.All(char.IsAsciiHexDigit) &&
                root.GetProperty("entryPoint").GetString() == EntryPoint &&
                root.GetProperty("notes").GetString() is { } notes)
                return new(version, url, size, Convert.FromHexString(hash), notes);
        }
        catch (Exception error) when (error is JsonException or FormatException or
            InvalidOperationException or KeyNotFoundException)
        {
            throw new LauncherFailure(LauncherError.InvalidManifest, false, error);
        }
        throw new LauncherFailure(LauncherError.InvalidManifest, false);
    }

    /// <summary>
    /// Accepts three dot-separated decimal parts without signs or leading zeros; "1.2.10" gives
    /// 1.2.10, while "1.02.3", "1.2" and parts beyond int range fail, leaving 0.0.0.
    /// </summary>
    internal static bool TryVersion(string? value, out Version version)
    {
        version = new(0, 0, 0);
        if (value is null || value.Length > 32) return false;
        string[] parts = value.Split('.');
        if (parts.Length != 3) return false;
        var values = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            if (part.Length == 0 || part.Length > 1 && part[0] == '0' ||
                part.Any(c => !char.IsAsciiDigit(c)) || !int.TryParse(part,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out values[i])) return false;
        }
        version = new Version(values[0], values[1], values[2]);
        return true;
    }

    internal static bool IsHttps(Uri? uri) => uri is { IsAbsoluteUri: true,
        Scheme: "https", Host.Length: > 0 } &&
        uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
}
