/*
 * Owns the on-disk install under a root folder: Game/versions with one folder per version,
 * Game/staging, Cache, and an active-version JSON file naming the current version. Acquire takes
 * an exclusive lock file, and Prepare builds the layout. Read derives the install status from the
 * metadata file, its pending and backup siblings, and an uninstall marker. Activate writes the
 * pending file and then swaps it in, leaving a backup, while RestoreMissingMetadata puts the
 * backup back when the main file is gone. Paths where a file is expected must be plain files, and
 * a directory or reparse point there raises a FileSystem failure.
 */
using System.Text.Json;

namespace Launcher.Core;

internal sealed class InstallationStore(
    string root,
    Action<string, string, string>? replace = null,
    Action<string, string>? restore = null)
{
    /// <summary>
    /// The root is normalised once, and every other location is combined from it.
    /// </summary>
    internal string Root { get; } = Path.GetFullPath(root);
    internal string Game => Path.Combine(Root, "Game");
    internal string Versions => Path.Combine(Game, "versions");
    internal string Staging => Path.Combine(Game, "staging");
    internal string Cache => Path.Combine(Root, "Cache");
    string Metadata => Path.Combine(Game, "active-version.json");
    internal string PendingMetadata => Path.Combine(Game, "active-version.tmp");
    internal string BackupMetadata => Path.Combine(Game, "active-version.backup");
    string UninstallMarker => Path.Combine(Game, "uninstall.pending");
    /// <summary>
    /// Only a plain file counts as the marker; Prepare rejects anything else at that path.
    /// </summary>
    internal bool UninstallPending => IsPlainFile(UninstallMarker);

    /// <summary>
    /// The caller holds the returned stream for the whole operation. FileShare.None makes a
    /// concurrent Acquire on the same file fail until it is disposed.
    /// </summary>
    internal FileStream Acquire()
    {
        EnsureDirectory(Root);
        var lockPath = Path.Combine(Root, "launcher-operation.lock");
        RejectUnexpectedFile(lockPath);
        try
        {
            return new(lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
            when ((exception.HResult & 0xffff) is 11 or 32 or 33)
        {
            // Only the listed low-word error codes become Conflict; any other IO error propagates
            // unchanged.
            throw new LauncherFailure(LauncherError.Conflict, false, exception);
        }
    }

    internal void Prepare()
    {
        EnsureDirectory(Game);
        EnsureDirectory(Versions);
        EnsureDirectory(Staging);
        EnsureDirectory(Cache);
        // The marker may be absent, but if it is present it must be a plain file.
        RejectUnexpectedFile(UninstallMarker);
    }

    /// <summary>
    /// The folder name uses version.ToString(), the same text Activate writes into activeVersion.
    /// </summary>
    internal string VersionPath(Version version) => Path.Combine(
        Versions, version.ToString());

    // Ready also binds to the supported launcher distribution, not just to an
    // entry point.
    // AllowDuplicateProperties is deliberately false so a duplicate schema,
    // schemaVersion or activeVersion cannot become authority by last-wins order.
    internal (InstallationStatus Status, Version? Version) Read()
    {
        if (UninstallPending)
            return (InstallationStatus.RecoveryRequired, null);
        if (!IsPlainFile(Metadata))
        {
            // With no usable metadata, any leftover makes the install Corrupt instead of
            // NotInstalled: a non-file at the metadata path, a backup, or a version folder.
            var hasArtefact = Attributes(Metadata) is not null
                || Attributes(BackupMetadata) is not null
                || ManagedVersions().Any();
            return (hasArtefact ? InstallationStatus.Corrupt : InstallationStatus.NotInstalled,
                null);
        }
        var current = ReadMetadata(Metadata);
        // All three files present means a swap was interrupted. Current 1.0 with backup 1.0 and
        // pending 2.0 is still Ready 1.0, but a current version matching neither file cannot be
        // trusted.
        if (current.Status is InstallationStatus.Ready &&
            IsPlainFile(BackupMetadata) && IsPlainFile(PendingMetadata))
        {
            var previous = ReadMetadata(BackupMetadata);
            var next = ReadMetadata(PendingMetadata);
            if (current.Version != previous.Version &&
                current.Version != next.Version)
                return (InstallationStatus.RecoveryRequired, null);
        }
        return current;
    }

    private (InstallationStatus Status, Version? Version) ReadMetadata(string path)
    {
        if (!IsPlainFile(path))
            return (InstallationStatus.RecoveryRequired, null);
        try
        {
            using var stream = File.OpenRead(path);
            // Oversized files are refused before parsing.
            if (stream.Length > 4096)
                return (InstallationStatus.RecoveryRequired, null);
            using var document = JsonDocument.Parse(stream,
                new JsonDocumentOptions { AllowDuplicateProperties = false });
            var root = document.RootElement;
            // A missing property throws KeyNotFoundException, a wrong JSON kind throws
            // InvalidOperationException, and a non-Int32 number throws FormatException; all of
            // them are caught below.
            if (root.GetProperty("schemaVersion").GetInt32() != 1 ||
                root.GetProperty("entryPoint").GetString() != ReleaseManifest.EntryPoint ||
                !ReleaseManifest.TryVersion(
                    root.GetProperty("activeVersion").GetString(), out var version))
                return (InstallationStatus.RecoveryRequired, null);
            // Valid metadata whose version folder fails the distribution check yields Corrupt but
            // still reports the version.
            return (PackageExtractor.ValidDistribution(VersionPath(version))
                    ? InstallationStatus.Ready : InstallationStatus.Corrupt,
                version);
        }
        catch (Exception exception) when (exception is JsonException or
            FormatException or InvalidOperationException or
            KeyNotFoundException)
        {
            return (InstallationStatus.RecoveryRequired, null);
        }
    }

    internal void Activate(Version version)
    {
        RejectUnexpectedFile(Metadata);
        RejectUnexpectedFile(PendingMetadata);
        // A leftover backup from an earlier swap must be cleaned up before another Activate.
        if (Attributes(BackupMetadata) is not null)
            throw new LauncherFailure(LauncherError.InvalidInstallation, false);
        using (var output = new FileStream(PendingMetadata, FileMode.Create,
            FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, new
            {
                schemaVersion = 1,
                activeVersion = version.ToString(),
                entryPoint = ReleaseManifest.EntryPoint
            });
            // Flushing to disk before the swap keeps a crash from promoting an unwritten file.
            output.Flush(true);
        }
        if (IsPlainFile(Metadata))
        {
            // The old metadata becomes the backup and stays there, which blocks the next Activate
            // until cleanup removes it.
            if (replace is null) File.Replace(PendingMetadata, Metadata, BackupMetadata);
            else replace(PendingMetadata, Metadata, BackupMetadata);
        }
        else
        {
            // On first activation there is no prior file and no backup to create.
            File.Move(PendingMetadata, Metadata);
        }
    }

    internal void RestoreMissingMetadata()
    {
        // This acts only when nothing at all occupies the metadata path.
        if (Attributes(Metadata) is not null) return;
        var previous = ReadMetadata(BackupMetadata);
        var next = ReadMetadata(PendingMetadata);
        // Example: backup 1.0 and pending 2.0, both valid, restore 1.0 as active; equal or invalid
        // versions leave everything untouched.
        if (previous.Status != InstallationStatus.Ready ||
            next.Status != InstallationStatus.Ready ||
            previous.Version == next.Version)
            return;
        if (restore is null) File.Move(BackupMetadata, Metadata);
        else restore(BackupMetadata, Metadata);
    }

    internal void BeginUninstall()
    {
        RejectUnexpectedFile(Metadata);
        // OpenOrCreate keeps an existing marker, and the file stays empty.
        using (var marker = new FileStream(UninstallMarker, FileMode.OpenOrCreate,
            FileAccess.Write, FileShare.None))
            marker.Flush(true);
    }

    internal void FinishUninstall()
    {
        RejectUnexpectedFile(Metadata);
        // The metadata is deleted before the marker, so a crash in between still reads as
        // RecoveryRequired.
        File.Delete(Metadata);
        // The marker remains authoritative until cleanup succeeds. Recovery can
        // safely repeat deletion after a crash between the two Delete calls.
        File.Delete(UninstallMarker);
    }
    /// <summary>
    /// Junction folders also carry the Directory flag, so they are listed too; DeleteManaged
    /// unlinks them without following them.
    /// </summary>
    internal IEnumerable<string> ManagedVersions() => Directory.EnumerateFileSystemEntries(
        Versions).Where(path => ReleaseManifest.TryVersion(Path.GetFileName(path), out _) &&
        Attributes(path) is { } attributes && attributes.HasFlag(FileAttributes.Directory));

    internal IEnumerable<string> TemporaryArtifacts(bool includeMetadata)
    {
        if (includeMetadata)
        {
            // The path is yielded even when nothing exists there, since DeleteManaged treats a
            // missing path as a no-op.
            if (!IsPlainDirectory(PendingMetadata)) yield return PendingMetadata;
            if (!IsPlainDirectory(BackupMetadata)) yield return BackupMetadata;
        }
        foreach (var path in Directory.EnumerateFileSystemEntries(Staging))
            if (Guid.TryParseExact(Path.GetFileName(path), "N", out _)) yield return path;
        foreach (var path in Directory.EnumerateFileSystemEntries(Cache, "*.part"))
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _) &&
                !IsPlainDirectory(path)) yield return path;
    }

    internal static void DeleteManaged(string path)
    {
        var attributes = Attributes(path);
        if (attributes is null) return;
        if (attributes.Value.HasFlag(FileAttributes.Directory))
        {
            // Junction recovery must unlink only the junction itself, never the
            // target it points to. Deleting its "contents" would cross the
            // managed layout, so stop at the directory link boundary.
            if (!attributes.Value.HasFlag(FileAttributes.ReparsePoint))
                foreach (var child in Directory.EnumerateFileSystemEntries(path))
                    DeleteManaged(child);
            // A non-recursive delete succeeds only once the children have been removed above.
            Directory.Delete(path);
        }
        else
        {
            File.Delete(path);
        }
    }

    internal static void EnsureDirectory(string path)
    {
        var parent = Path.GetDirectoryName(path);
        // The recursion stops at the volume root, where GetDirectoryName returns null. It checks
        // every ancestor, so a link anywhere along the path fails.
        if (parent is not null && !string.Equals(parent, path, StringComparison.Ordinal))
            EnsureDirectory(parent);
        if (Attributes(path) is null) Directory.CreateDirectory(path);
        if (!IsPlainDirectory(path))
            throw new LauncherFailure(LauncherError.FileSystem, false);
    }

    internal static bool IsPlainDirectory(string path) =>
        Attributes(path) is { } attributes && (attributes &
            (FileAttributes.Directory | FileAttributes.ReparsePoint)) ==
            FileAttributes.Directory;

    internal static bool IsPlainFile(string path) => Attributes(path) is { } attributes &&
        (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;

    internal static void RejectUnexpectedFile(string path)
    {
        // A missing path is allowed; any existing non-plain entry throws.
        if (Attributes(path) is not null && !IsPlainFile(path))
            throw new LauncherFailure(LauncherError.FileSystem, false);
    }

    private static FileAttributes? Attributes(string path)
    {
        // Only not-found errors map to null; access or IO errors propagate to the caller.
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
}
