/*
 * Writes each Serilog event as one UTF-8 JSON line into GUID-named .jsonl files in a local
 * directory, and defines the public state types a launcher UI reads. Emit holds an in-process lock
 * and an exclusive lock file, formats the event, and removes files from the oldest end while the
 * oldest is over seven days old or the new line would push the total past Budget. It then appends
 * to the newest file when it was last written on the current UTC day and still has room, or
 * creates a new file otherwise. The snapshot record derives its Can flags from the operation, game
 * and installation states.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Launcher.Core;

/// <summary>Serilog local-only JSON line sink with an exact 20,000,000 byte budget.</summary>
internal sealed class LauncherLog : ILogEventSink
{
    internal const long Budget = 20_000_000;
    private const long FileLimit = 1_000_000;
    private readonly string directory;
    private readonly TimeProvider clock;
    private readonly JsonFormatter formatter = new(renderMessage: true);
    private readonly Lock sync = new();

    /// <summary>Initializes the sink.</summary>
    internal LauncherLog(string directory, TimeProvider clock) { this.directory = directory; this.clock = clock; }

    /// <summary>
    /// A null directory yields a logger with no sinks, so every event is discarded.
    /// </summary>
    internal static Logger Create(string? directory, TimeProvider clock)
    {
        var configuration = new LoggerConfiguration();
        if (directory is not null) configuration.WriteTo.Sink(new LauncherLog(directory, clock));
        return configuration.CreateLogger();
    }

    /// <summary>Writes one UTF-8 JSON line.</summary>
    public void Emit(LogEvent logEvent)
    {
        // The in-process lock orders threads; the lock file opened below with FileShare.None keeps
        // other processes out until Emit returns.
        using var scope = sync.EnterScope();
        try
        {
            InstallationStore.EnsureDirectory(directory);
            var gate = Path.Combine(directory, "launcher-log.lock");
            InstallationStore.RejectUnexpectedFile(gate);
            // If another process holds the lock file, opening fails with an IOException, which the
            // catch turns into a warning, so the event is dropped rather than waited for.
            using var serialize = new FileStream(gate, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            using var writer = new StringWriter(CultureInfo.InvariantCulture);
            formatter.Format(logEvent, writer);
            var bytes = Encoding.UTF8.GetBytes(writer.ToString());
            // A line over FileLimit could never fit in any file, so it is skipped.
            if (bytes.Length > FileLimit) return; // exact file cap
            var now = clock.GetUtcNow();
            // AsSpan(9) skips the nine characters of "launcher-", so only names whose remainder is
            // a 32-digit GUID count; other files are neither counted toward the budget nor
            // deleted.
            var files = new DirectoryInfo(directory).EnumerateFiles("launcher-*.jsonl")
                                                  .Where(static file => Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name).AsSpan(9), "N", out _) && InstallationStore.IsPlainFile(file.FullName))
                                                  .OrderBy(OldestEventTime).ToList();
            long total = files.Sum(static file => file.Length);
            // Example: total 19,999,900 plus a 200-byte line gives 20,000,100, which is over
            // Budget, so the oldest file goes.
            while (files.Count > 0 && (OldestEventTime(files[0]) < now.UtcDateTime.AddDays(-7) || total + bytes.Length > Budget))
            {
                var oldest = files[0];
                total -= oldest.Length;
                oldest.Delete();
                files.RemoveAt(0);
            }
            var last = files.LastOrDefault();
            // Example: a file of 999,900 bytes plus a 200-byte line gives 1,000,100, which is over
            // FileLimit, so a new file is started.
            bool append = last is not null && last.LastWriteTimeUtc.Date == now.UtcDateTime.Date && last.Length + bytes.Length <= FileLimit;
            // CreateNew fails instead of overwriting if the generated name already exists.
            using var output = new FileStream(append ? last!.FullName : Path.Combine(directory, $"launcher-{Guid.NewGuid():N}.jsonl"), append ? FileMode.Append : FileMode.CreateNew, FileAccess.Write);
            output.Write(bytes);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or LauncherFailure)
        {
            // Only the exception type name is traced, never its message.
            Trace.TraceWarning("Launcher local log write failed ({0}).", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Taking the earlier of the creation and write times ties a file's age to its first possible
    /// event.
    /// </summary>
    private static DateTime OldestEventTime(FileInfo file) => file.CreationTimeUtc < file.LastWriteTimeUtc ? file.CreationTimeUtc : file.LastWriteTimeUtc;
}

/// <summary>Current launcher operation.</summary>
public enum LauncherOperation { Idle, Initializing, Checking, Recovering, Downloading, Verifying, Installing, Launching, Uninstalling }
/// <summary>Local installation state.</summary>
public enum InstallationStatus { NotInstalled, Ready, Corrupt, RecoveryRequired }
/// <summary>Managed game process state.</summary>
public enum GameStatus { Unknown, Stopped, Running }
/// <summary>Failure category of an operation.</summary>
public enum LauncherError { NetworkUnavailable, ManifestTimeout, InvalidManifest, DownloadFailed, SizeMismatch, ChecksumMismatch, UnsafeArchive, DiskSpace, FileSystem, InvalidInstallation, GameRunning, GameRunningUntracked, Conflict, LaunchFailed, Cancelled, CleanupFailed }
/// <summary>Public result of an awaited operation.</summary>
public sealed record OperationResult(LauncherError? Error = null, LauncherError? Warning = null) { public bool Succeeded => Error is null; }
/// <summary>Download progress.</summary>
public sealed record DownloadProgress(long ReceivedBytes, long TotalBytes, double BytesPerSecond) { public double Percentage => 100.0 * ReceivedBytes / TotalBytes; }
/// <summary>Complete, immutable, UI-neutral launcher state.</summary>
public sealed record LauncherSnapshot
{
    public LauncherOperation Operation { get; init; } = LauncherOperation.Idle;
    public InstallationStatus Installation { get; init; } = InstallationStatus.NotInstalled;
    public GameStatus Game { get; init; } = GameStatus.Unknown;
    public string? InstalledVersion { get; init; }
    public string? AvailableVersion { get; init; }
    public bool UpdateAvailable { get; init; }
    public string? ReleaseNotes { get; init; }
    public DownloadProgress? Progress { get; init; }
    public OperationResult? LastResult { get; init; }
    public LauncherError? UpdateCheckError { get; init; }
    /// <summary>
    /// Unknown game status blocks launching just as Running does; only Stopped qualifies.
    /// </summary>
    public bool CanLaunch => IdleAndStopped && Installation == InstallationStatus.Ready;
    public bool CanInstall => IdleAndStopped && Installation == InstallationStatus.NotInstalled;
    public bool CanUpdate => CanLaunch && UpdateAvailable;
    /// <summary>
    /// Corrupt installations can be uninstalled, but RecoveryRequired and NotInstalled ones cannot.
    /// </summary>
    public bool CanUninstall => IdleAndStopped && Installation is InstallationStatus.Ready or InstallationStatus.Corrupt;
    private bool IdleAndStopped => Operation == LauncherOperation.Idle && Game == GameStatus.Stopped;
}
/// <summary>
/// The message is null; Retryable defaults to false. Emit catches this type alongside I/O errors.
/// </summary>
internal sealed class LauncherFailure(LauncherError error, bool retryable = false, Exception? inner = null) : Exception(null, inner) { internal LauncherError Error { get; } = error; internal bool Retryable { get; } = retryable; }
