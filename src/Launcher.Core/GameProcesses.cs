/*
 * Tracks running copies of the game that were started from the managed versions folder. Probe
 * lists processes named after the release entry point and keeps those whose executable sits
 * exactly at versions/<version>/<entry point>. Start launches such an executable and registers it
 * the same way. Each kept process gets a wait task, stored by process id in one shared dictionary;
 * later probes prune finished waits. The result is Running while any wait is pending, Unknown if a
 * live process could not be inspected or a wait faulted, and otherwise Stopped.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;

namespace Launcher.Core;

/// <summary>
/// Exit is set only for Running and carries one of the still-pending wait tasks.
/// </summary>
internal readonly record struct GameProbe(
    GameStatus Status,
    Task? Exit = null);

internal interface IGameProcesses
{
    GameProbe Probe(string versions, CancellationToken observationToken);
    Task Start(string executable, CancellationToken observationToken);
    /// <summary>
    /// Implementations that track no waits inherit this already-finished task.
    /// </summary>
    Task DrainObservationsAsync() => Task.CompletedTask;
}

internal sealed class GameProcessManager(
    Action<ProcessStartInfo>? configureStart = null)
    : IGameProcesses
{
    /// <summary>
    /// Keyed by process id; each task owns its Process and disposes it once the wait ends.
    /// </summary>
    private readonly Dictionary<int, Task> observed = [];
    public GameProbe Probe(string versions, CancellationToken observationToken)
    {
        var inspectionFailed = false;
        string? canonicalVersions = null;
        foreach (var candidate in Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(ReleaseManifest.EntryPoint)))
        {
            var retained = false;
            try
            {
                var path = candidate.MainModule?.FileName;
                if (path is null)
                {
                    // An unreadable module path counts as a failure only while the process is
                    // still alive; an exited one is simply skipped.
                    inspectionFailed |= !candidate.HasExited;
                    continue;
                }
                // A process already under a pending wait is not re-checked; a finished entry under
                // the same id is re-evaluated and replaced.
                if (!observed.TryGetValue(candidate.Id, out var observation) ||
                    observation.IsCompleted)
                {
                    // The versions root is resolved at most once per probe, and only when some
                    // candidate actually needs matching.
                    canonicalVersions ??= WindowsExecutablePath.Resolve(versions);
                    if (!IsManagedExecutable(
                        canonicalVersions, WindowsExecutablePath.Resolve(path)))
                        continue;
                    // Ownership passes to Observe, so the finally block must not dispose this
                    // process.
                    retained = true;
                    observed[candidate.Id] = Observe(candidate, observationToken);
                }
            }
            catch (Exception exception) when (
                exception is Win32Exception or InvalidOperationException
                    or ArgumentException)
            {
                // HasExited can itself throw; that leaves the state unknowable and forces Unknown.
                try { inspectionFailed |= !candidate.HasExited; }
                catch (Exception observationFailure) when (
                    observationFailure is Win32Exception or InvalidOperationException)
                {
                    inspectionFailed = true;
                }
            }
            finally
            {
                if (!retained) candidate.Dispose();
            }
        }
        foreach (var (id, observation) in observed.ToArray())
        {
            if (!observation.IsCompleted) continue;
            // A faulted wait makes the probe report Unknown. A canceled wait is pruned without
            // that, because Observe ends as canceled rather than faulted.
            inspectionFailed |= observation.IsFaulted;
            // Reading Exception marks a faulted task's error as observed before the entry is
            // dropped.
            _ = observation.Exception;
            observed.Remove(id);
        }
        return observed.Count > 0
            ? new(GameStatus.Running, observed.Values.First())
            : new(inspectionFailed ? GameStatus.Unknown : GameStatus.Stopped);
    }

    public Task Start(string executable, CancellationToken observationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false
        };
        configureStart?.Invoke(startInfo);
        var process = Process.Start(startInfo)
            ?? throw new LauncherFailure(LauncherError.LaunchFailed, false);
        // The new wait replaces any stale entry that had the same process id.
        return observed[process.Id] = Observe(process, observationToken);
    }

    public Task DrainObservationsAsync() => Task.WhenAll(observed.Values);

    internal static bool IsManagedExecutable(string versions, string executable)
    {
        if (!Path.IsPathFullyQualified(executable)) return false;
        // Example: versions C:\G\versions and executable C:\G\versions\1.2\X.exe give "1.2\X.exe",
        // which splits into two segments: a version name and the entry point file.
        var relative = Path.GetRelativePath(versions, executable);
        var segments = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return segments.Length == 2 && ReleaseManifest.TryVersion(
            segments[0], out _) && segments[1].Equals(
            ReleaseManifest.EntryPoint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cancelling the token stops the wait and still disposes the process through the using block.
    /// </summary>
    private static async Task Observe(Process process, CancellationToken token)
    {
        using (process)
            await process.WaitForExitAsync(token).ConfigureAwait(false);
    }
}

internal static class WindowsExecutablePath
{
    /// <summary>
    /// The \\?\ prefix is removed before normalising, so C:\G\x.exe and \\?\C:\G\x.exe resolve to
    /// the same string for comparison.
    /// </summary>
    internal static string Resolve(string path) => Path.GetFullPath(
        path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path);
}
