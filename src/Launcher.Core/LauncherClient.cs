/*
 * Runs the game launcher's operations: recovery, manifest checks, download, verification, install,
 * update, launch and uninstall, all over an installation store and a process manager. Every public
 * operation goes through RunAsync, which lets only one run at a time and turns failures into an
 * OperationResult instead of throwing. Each state change replaces an immutable LauncherSnapshot
 * and raises StateChanged with that copy. Game exits are watched so that a check and update can
 * run after the game stops. When enabled, background polling starts after the first
 * initialization. Shutdown cancels the client lifetime and drains all outstanding work before
 * disposing owned resources.
 */
using System.Diagnostics;
using Serilog.Core;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace Launcher.Core;

/// <summary>Deterministic manifest, transfer, installation, and launch client.</summary>
public sealed class LauncherClient : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Period of the background poll timer that PollAsync drives through the injected clock.
    /// </summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Single permit, taken without blocking in RunAsync and released in RunOperationAsync's
    /// innermost finally, so two operations never overlap.
    /// </summary>
    readonly SemaphoreSlim operation = new(1, 1);
    readonly InstallationStore store;
    readonly IGameProcesses processes;
    readonly DistributionClient distribution;
    readonly HttpClient http;
    readonly Logger log;
    /// <summary>
    /// Guards disposed, activeOperation, polling and shutdown, so that starting an operation and
    /// beginning shutdown are decided one at a time.
    /// </summary>
    readonly object lifecycle = new();
    /// <summary>
    /// Cancelled at shutdown to stop polling, exit observers, running operations and
    /// launched-process watches.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly Uri endpoint;
    readonly TimeProvider clock;
    readonly bool enableBackgroundPolling;
    readonly Action<string>? beforeActivate;
    readonly Action<string> delete;
    /// <summary>
    /// Copied once, because reading Token from a disposed CancellationTokenSource throws and the
    /// source is disposed at shutdown while late work may still read the token.
    /// </summary>
    readonly CancellationToken lifetimeToken;
    /// <summary>
    /// Weakly keyed set of exit tasks already watched, so repeated probes of the same process add
    /// no second observer.
    /// </summary>
    readonly ConditionalWeakTable<Task, object> observedExits = new();
    /// <summary>
    /// Exit tasks and their observers, pruned as they complete and awaited together during
    /// shutdown.
    /// </summary>
    readonly List<Task> exitWork = [];
    Task<OperationResult>? activeOperation;
    Task? polling;
    Task? shutdown;
    /// <summary>
    /// Reset at the start of each operation and set by any failed cleanup step; it is reported as a
    /// CleanupFailed warning on the result.
    /// </summary>
    bool cleanupWarning;
    /// <summary>
    /// Zero until shutdown begins, then 1; read with Volatile where the lock is not held.
    /// </summary>
    int disposed;
    /// <summary>
    /// Replaced whole on every change, so readers always see one consistent copy and never a
    /// half-updated one.
    /// </summary>
    volatile LauncherSnapshot snapshot = new();

    /// <summary>Creates a launcher using a TLS 1.2+ production HTTP client.</summary>
    public LauncherClient(Uri manifestEndpoint, string? storageRoot = null, string? logRoot = null)
        : this(manifestEndpoint, storageRoot ?? DefaultStorageRoot(), DistributionClient.CreateHttpClient(),
            new GameProcessManager(), TimeProvider.System, logRoot)
    { }

    /// <summary>Creates a launcher and optionally starts bounded background update polling.</summary>
    public LauncherClient(Uri manifestEndpoint, string? storageRoot, bool enableBackgroundPolling)
        : this(manifestEndpoint, storageRoot ?? DefaultStorageRoot(), DistributionClient.CreateHttpClient(),
            new GameProcessManager(), TimeProvider.System, enableBackgroundPolling: enableBackgroundPolling)
    { }

    /// <summary>Creates a client with explicit deterministic adapters for testing.</summary>
    internal LauncherClient(Uri manifestEndpoint, string storageRoot, HttpClient http, IGameProcesses processes,
        TimeProvider clock, string? logRoot = null, Action<string>? beforeActivate = null, Action<string>? delete = null,
        Action<string, string, string>? replace = null, Action<string, string>? restore = null,
        bool enableBackgroundPolling = false)
    {
        // Rejects endpoints that are not absolute HTTPS before any store, log or client is
        // created.
        if (!ReleaseManifest.IsHttps(manifestEndpoint))
            throw new ArgumentException("An absolute HTTPS manifest endpoint is required.", nameof(manifestEndpoint));
        endpoint = manifestEndpoint;
        this.clock = clock;
        this.enableBackgroundPolling = enableBackgroundPolling;
        lifetimeToken = lifetime.Token;
        store = new(storageRoot, replace, restore);
        this.processes = processes;
        this.http = http;
        this.beforeActivate = beforeActivate;
        // Tests can inject a deleter; otherwise managed paths are removed by the store's own
        // deletion rules.
        this.delete = delete ?? InstallationStore.DeleteManaged;
        // Logs default to a Logs folder under the store root, so the store must be built before
        // the logger.
        log = LauncherLog.Create(logRoot ?? Path.Combine(store.Root, "Logs"), clock);
        // Each transfer retry is only logged; errors still surface through DistributionClient's
        // exceptions.
        distribution = new(http, clock, (error, retry) =>
            log.Warning("Retry {Retry} scheduled after {Category}", retry, error));
    }

    /// <summary>Latest copied launcher state.</summary>
    public LauncherSnapshot State => snapshot;
    /// <summary>Raised with detached state snapshots.</summary>
    public event Action<LauncherSnapshot>? StateChanged;
    /// <summary>Raised when a launched game process exits.</summary>
    public event Action? GameExited;

    /// <summary>Recovers local state, checks remote metadata, and installs updates when ready.</summary>
    public Task<OperationResult> InitializeAsync(CancellationToken token = default) =>
        RunAsync(LauncherOperation.Initializing, async ct =>
        {
            // Recovery runs first so that the update check sees repaired metadata; a still-broken
            // installation stops the operation before any network access.
            Recover();
            if (State.Installation == InstallationStatus.RecoveryRequired)
                throw new LauncherFailure(LauncherError.InvalidInstallation);
            await CheckAndMaybeUpdateAsync(ct).ConfigureAwait(false);
        }, token);

    /// <summary>Fetches and verifies remote metadata without installing it.</summary>
    public Task<OperationResult> CheckForUpdatesAsync(CancellationToken token = default) =>
        RunAsync(LauncherOperation.Checking, async ct => { await CheckAsync(ct).ConfigureAwait(false); }, token);
    /// <summary>Installs the latest verified release when nothing is installed.</summary>
    public Task<OperationResult> InstallAsync(CancellationToken token = default) =>
        RunAsync(LauncherOperation.Checking, async ct =>
        {
            // An already Ready installation makes install a successful no-op; every other state
            // except NotInstalled, such as RecoveryRequired, fails as InvalidInstallation.
            RequireStopped();
            if (State.Installation == InstallationStatus.Ready) return;
            if (State.Installation != InstallationStatus.NotInstalled) throw new LauncherFailure(LauncherError.InvalidInstallation);
            var manifest = await CheckAsync(ct).ConfigureAwait(false);
            await InstallReleaseAsync(manifest, ct).ConfigureAwait(false);
        }, token);
    /// <summary>Checks for and installs a newer verified release.</summary>
    public Task<OperationResult> UpdateAsync(CancellationToken token = default) =>
        RunAsync(LauncherOperation.Checking, async ct =>
        {
            // Both checks come before the network fetch, so a running game or a missing install
            // fails without contacting the endpoint.
            RequireStopped(); RequireValid();
            var manifest = await CheckAsync(ct).ConfigureAwait(false);
            await UpdateIfNewerAsync(manifest, ct).ConfigureAwait(false);
        }, token);
    /// <summary>Recovers interrupted installation state and obsolete artifacts.</summary>
    public Task<OperationResult> RecoverAsync(CancellationToken token = default) =>
        RunAsync(LauncherOperation.Recovering, ct =>
        {
            Recover();
            if (State.Installation == InstallationStatus.RecoveryRequired)
                throw new LauncherFailure(LauncherError.InvalidInstallation);
            return Task.CompletedTask;
        }, token);

    /// <summary>Starts the selected installed executable from its verified version directory.</summary>
    public Task<OperationResult> LaunchAsync(CancellationToken token = default) =>
        RunAsync(LauncherOperation.Launching, ct =>
        {
            // Validity, a stopped game and cancellation are all checked before the process starts,
            // because nothing below can be undone.
            RequireValid(); RequireStopped(); ct.ThrowIfCancellationRequested();
            var executable = Path.Combine(store.VersionPath(InstalledVersion()), ReleaseManifest.EntryPoint);
            Task exit;
            // The process is tied to the client lifetime rather than to this call's token, so
            // cancelling the launch call does not affect the running game.
            try { exit = processes.Start(executable, lifetimeToken); }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
            { throw new LauncherFailure(LauncherError.LaunchFailed, inner: error); }
            // Running is published before the exit is watched, so that an immediate exit moves the
            // state from Running back to stopped rather than the other way round.
            Set(State with { Game = GameStatus.Running });
            WatchExit(exit);
            return Task.CompletedTask;
        }, token);

    /// <summary>Completes a durable uninstall by cleaning owned state after the game exits.</summary>
    public Task<OperationResult> UninstallAsync(CancellationToken token = default) =>
        RunAsync(LauncherOperation.Uninstalling, ct =>
        {
            RequireStopped();
            ct.ThrowIfCancellationRequested();
            // The uninstall is recorded before any deletion, so an interrupted uninstall is
            // resumed by Recover later.
            store.BeginUninstall(); RefreshLocal();
            if (!CompleteUninstall()) throw new LauncherFailure(LauncherError.FileSystem);
            return Task.CompletedTask;
        }, token);

    /// <summary>
    /// Admits at most one operation: after disposal it returns a faulted task, and while another
    /// operation is active or the permit is taken it returns Conflict without starting anything.
    /// </summary>
    Task<OperationResult> RunAsync(LauncherOperation phase, Func<CancellationToken, Task> action, CancellationToken cancellationToken,
        bool quiet = false)
    {
        Task<OperationResult> started;
        lock (lifecycle)
        {
            if (disposed != 0) return Task.FromException<OperationResult>(new ObjectDisposedException(nameof(LauncherClient)));
            var active = activeOperation;
            if ((active is not null && !active.IsCompleted) || !operation.Wait(0))
                return Task.FromResult(new OperationResult(LauncherError.Conflict));
            // Assigned under the lock so that BeginShutdown always captures the operation it must
            // wait for.
            started = activeOperation = RunOperationAsync(phase, action, cancellationToken, quiet);
        }
        return started;
    }

    async Task<OperationResult> RunOperationAsync(LauncherOperation phase, Func<CancellationToken, Task> action,
        CancellationToken cancellationToken, bool quiet)
    {
        // Forces a yield so none of the operation body runs synchronously while RunAsync still
        // holds the lifecycle lock.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // Starts as FileSystem, so an unexpected exception escaping the catches below is still
        // reported in the finally as a failure and not as success.
        OperationResult result = new(LauncherError.FileSystem);
        FileStream? ownership = null;
        cleanupWarning = false;
        try
        {
            // Either the caller's token or client shutdown cancels the action.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeToken);
            linked.Token.ThrowIfCancellationRequested();
            // The returned stream is held for the whole operation and disposed in the finally
            // before the permit is released.
            ownership = store.Acquire();
            // Quiet runs, used by polling, publish no phase, so a background check does not show
            // as a user operation.
            if (!quiet) Set(State with { Operation = phase, Progress = null });
            // If the store cannot be prepared or read, the snapshot is marked RecoveryRequired
            // with no version or update before the failure is rethrown.
            try { store.Prepare(); RefreshLocal(quiet); }
            catch (Exception error) when (error is LauncherFailure or IOException or UnauthorizedAccessException)
            {
                LauncherSnapshot recovery =
                    State with { Installation = InstallationStatus.RecoveryRequired, InstalledVersion = null, UpdateAvailable = false, Game = GameStatus.Unknown };
                if (!quiet || recovery != State) Set(recovery);
                throw;
            }
            if (!quiet) log.Information("Launcher operation {Operation} started", phase);
            await action(linked.Token).ConfigureAwait(false);
            result = new OperationResult();
        }
        catch (OperationCanceledException) { result = new OperationResult(LauncherError.Cancelled); }
        catch (LauncherFailure error)
        {
            result = new OperationResult(error.Error);
            LogFailure(phase, error.Error, error.InnerException ?? error);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // The low 16 bits of HResult pick the category; for example 0x80070070 gives 0x70,
            // which is 112, so the result is DiskSpace.
            LauncherError category = (error.HResult & 0xFFFF) is 28 or 39 or 112
                ? LauncherError.DiskSpace : LauncherError.FileSystem;
            result = new OperationResult(category);
            LogFailure(phase, category, error);
        }
        finally
        {
            try
            {
                // A cleanup failure becomes a warning and does not replace the main error, so a
                // successful install can still report CleanupFailed.
                if (cleanupWarning) result = result with { Warning = LauncherError.CleanupFailed };
                // A quiet run that never left Idle publishes nothing, so a poll that finds no
                // update emits no StateChanged event.
                if (!quiet || State.Operation != LauncherOperation.Idle)
                {
                    log.Information("Launcher operation {Operation} finished with {Error} and {Warning}",
                        phase, result.Error, result.Warning);
                    // A quiet download failure without a warning keeps the previous LastResult, so
                    // background retries don't overwrite what the user last saw.
                    var completion = quiet && result.Error is LauncherError.DownloadFailed && result.Warning is null ? State.LastResult : result;
                    Set(State with { Operation = LauncherOperation.Idle, LastResult = completion });
                }
            }
            finally
            {
                // Nested finally blocks release the permit even if disposing the ownership stream
                // throws.
                try { ownership?.Dispose(); }
                finally { operation.Release(); }
            }
        }
        // Polling starts only after an Initializing run that was neither conflicted nor cancelled;
        // other failures still start it, so it can keep retrying.
        if (phase == LauncherOperation.Initializing && enableBackgroundPolling && !cancellationToken.IsCancellationRequested &&
            result.Error is not LauncherError.Conflict and not LauncherError.Cancelled)
        {
            lock (lifecycle)
            {
                // Checked under the lock so that only one poll loop ever starts and none starts
                // after shutdown has begun.
                if (disposed == 0 && polling is null)
                    polling = PollAsync();
            }
        }
        return result;
    }

    async Task<ReleaseManifest> CheckAsync(CancellationToken token)
    {
        // The old manifest data is cleared first, so a failed fetch leaves no stale version or
        // update flag.
        Set(State with { Operation = LauncherOperation.Checking, AvailableVersion = null, UpdateAvailable = false, ReleaseNotes = null });
        ReleaseManifest manifest;
        try { manifest = await distribution.GetManifestAsync(endpoint, token).ConfigureAwait(false); }
        catch (LauncherFailure error) { Set(State with { UpdateCheckError = error.Error }); throw; }
        PublishManifest(manifest, false);
        return manifest;
    }

    private void PublishManifest(ReleaseManifest manifest, bool quiet)
    {
        // An update is flagged only for a Ready installation with a strictly newer version; the
        // short-circuit keeps InstalledVersion from being parsed when nothing is installed.
        var next = State with { AvailableVersion = manifest.Version.ToString(), ReleaseNotes = manifest.Notes,
            UpdateCheckError = null, UpdateAvailable = State.Installation == InstallationStatus.Ready && manifest.Version > InstalledVersion() };
        // A quiet success clears a LastResult error that matches the previous check error; for
        // example, a poll that fails and then succeeds drops that error from the result.
        if (quiet && State.UpdateCheckError is { } previousError && State.LastResult is { } result && result.Error == previousError)
            next = next with { LastResult = result with { Error = null } };
        if (!quiet || next != State) Set(next);
    }

    /// <summary>
    /// Each tick runs one quiet poll; the loop ends quietly when the lifetime is cancelled or the
    /// client is disposed.
    /// </summary>
    async Task PollAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(PollInterval, clock);
            while (await timer.WaitForNextTickAsync(lifetimeToken).ConfigureAwait(false))
                await PollForUpdatesAsync(lifetimeToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (Volatile.Read(ref disposed) != 0) { }
    }

    internal Task<OperationResult> PollForUpdatesAsync(CancellationToken token) =>
        RunAsync(LauncherOperation.Checking, async ct =>
        {
            // Skips polling while a game runs or the installation needs recovery; NotInstalled
            // only publishes the manifest, and only Ready goes on to update.
            if (State.Game != GameStatus.Stopped ||
                State.Installation is not (InstallationStatus.NotInstalled or InstallationStatus.Ready))
                return;
            var manifest = await distribution.GetManifestAsync(endpoint, ct, false).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            PublishManifest(manifest, true);
            if (State.Installation == InstallationStatus.Ready)
                await UpdateIfNewerAsync(manifest, ct).ConfigureAwait(false);
        }, token, quiet: true);

    /// <summary>
    /// Updates after the check only if the game is stopped, so initialization still succeeds when
    /// the game is running.
    /// </summary>
    async Task CheckAndMaybeUpdateAsync(CancellationToken token)
    {
        var manifest = await CheckAsync(token).ConfigureAwait(false);
        if (State.Installation == InstallationStatus.Ready && State.Game == GameStatus.Stopped)
            await UpdateIfNewerAsync(manifest, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Installs only a strictly newer version; an equal or older manifest is a no-op, and a Ready
    /// installed version is required.
    /// </summary>
    Task UpdateIfNewerAsync(ReleaseManifest manifest, CancellationToken token) =>
        manifest.Version > InstalledVersion() ? InstallReleaseAsync(manifest, token) : Task.CompletedTask;

    /// <summary>
    /// Downloads into the cache, verifies, extracts to staging, moves the result into the version
    /// directory and then activates it. The promoted, rollbackSafe and metadataResolved flags tell
    /// the finally block what it may remove.
    /// </summary>
    async Task InstallReleaseAsync(ReleaseManifest manifest, CancellationToken token)
    {
        RequireStopped(); token.ThrowIfCancellationRequested();
        // A random id keeps the cache and staging names of different installs from colliding.
        var id = Guid.NewGuid().ToString("N");
        var package = Path.Combine(store.Cache, id + ".part");
        var staged = Path.Combine(store.Staging, id);
        var target = store.VersionPath(manifest.Version);
        // Kept to test whether a failed activation restored the earlier version.
        var previous = State.InstalledVersion;
        bool promoted = false, rollbackSafe = true, metadataResolved = false;
        try
        {
            Set(State with { Operation = LauncherOperation.Downloading });
            await distribution.DownloadAsync(manifest, package,
                progress => Set(State with { Progress = progress }), token).ConfigureAwait(false);
            Set(State with { Operation = LauncherOperation.Verifying });
            await DistributionClient.VerifyAsync(manifest, package, token).ConfigureAwait(false);
            Set(State with { Operation = LauncherOperation.Installing });
            Directory.CreateDirectory(staged);
            await PackageExtractor.ExtractAsync(package, staged, token).ConfigureAwait(false);
            // Checked again after the long download and extraction, because the game may have
            // started meanwhile.
            RequireStopped(); token.ThrowIfCancellationRequested();
            // A failed promotion may leave a staged version directory; it is not metadata-backed yet.
            if (store.ManagedVersions().Contains(target, StringComparer.OrdinalIgnoreCase)) delete(target);
            // After the move, the new version directory exists and the finally block may have to
            // remove it.
            Directory.Move(staged, target); promoted = true;
            // The test hook runs before the final stopped and cancellation checks, so it can
            // simulate a game start or a cancel just before activation.
            beforeActivate?.Invoke(target); RequireStopped(); token.ThrowIfCancellationRequested();
            // From here the target may be referenced by metadata, so it is kept unless activation
            // failure is shown to have restored the previous version.
            rollbackSafe = false;
            try { store.Activate(manifest.Version); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or LauncherFailure)
            {
                // The snapshot shows recovery first, then restored metadata decides the outcome.
                Set(State with { Installation = InstallationStatus.RecoveryRequired, InstalledVersion = null, UpdateAvailable = false });
                RunCleanup(store.RestoreMissingMetadata);
                // If the restored metadata already shows Ready at the new version, activation
                // counts as done: the error is logged and the install continues.
                var (installation, version) = store.Read();
                if (installation is not InstallationStatus.Ready || version != manifest.Version)
                {
                    // Rollback is safe only if metadata is Ready at the previous version; for
                    // example, previous "1.0" with a restored 1.0 lets the finally delete the 2.0
                    // target before the error is rethrown.
                    rollbackSafe = installation is InstallationStatus.Ready && version?.ToString() == previous;
                    metadataResolved = rollbackSafe;
                    if (rollbackSafe) RefreshLocal();
                    throw;
                }
                LogFailure(State.Operation, LauncherError.FileSystem, error);
            }
            metadataResolved = true;
            Set(State with { Installation = InstallationStatus.Ready, InstalledVersion = manifest.Version.ToString(), UpdateAvailable = false });
            log.Information("Activated game version {Version}", manifest.Version);
            // Older versions are pruned only while no game runs; otherwise the result carries a
            // cleanup warning.
            RunCleanup(() => { if (RefreshGame() == GameStatus.Stopped) { foreach (var version in store.ManagedVersions()) if (!string.Equals(version, target, StringComparison.OrdinalIgnoreCase)) Clean(version); } else cleanupWarning = true; });
        }
        finally
        {
            // Removes the promoted target only when activation was safely rolled back and the game
            // is stopped.
            if (promoted && rollbackSafe) RunCleanup(() => { if (RefreshGame() == GameStatus.Stopped) Clean(target); else cleanupWarning = true; });
            // Staging and the partial package are always removed, whatever the outcome.
            Clean(staged); Clean(package);
            // Pending and backup metadata are removed only once the metadata is settled, and only
            // when they are not plain directories.
            if (metadataResolved) RunCleanup(() => { if (!InstallationStore.IsPlainDirectory(store.PendingMetadata)) Clean(store.PendingMetadata); if (!InstallationStore.IsPlainDirectory(store.BackupMetadata)) Clean(store.BackupMetadata); });
        }
    }

    /// <summary>
    /// Does nothing while a game may be running, because files in use must not be touched. A
    /// pending uninstall is finished instead of repaired.
    /// </summary>
    void Recover()
    {
        if (RefreshGame() != GameStatus.Stopped) return;
        if (store.UninstallPending) { if (!CompleteUninstall()) cleanupWarning = true; return; }
        RunCleanup(store.RestoreMissingMetadata);
        var metadata = store.Read();
        RunCleanup(() =>
        {
            // Leftover temporary artifacts are removed, passing whether the metadata is not
            // RecoveryRequired. For a Ready installation, every managed version other than the
            // active one is pruned.
            foreach (var artifact in store.TemporaryArtifacts(metadata.Status != InstallationStatus.RecoveryRequired)) Clean(artifact);
            if (metadata.Status == InstallationStatus.Ready && metadata.Version is not null)
            {
                // A failure here is caught by RunCleanup and becomes a cleanup warning, not an
                // operation error.
                RequireStopped();
                foreach (var version in store.ManagedVersions()) if (!string.Equals(version, store.VersionPath(metadata.Version), StringComparison.OrdinalIgnoreCase)) Clean(version);
            }
        });
        RefreshLocal();
    }

    /// <summary>
    /// Deletes every managed version and temporary artifact and clears the uninstall marker only if
    /// every deletion succeeded; success is judged by whether the marker is gone.
    /// </summary>
    bool CompleteUninstall()
    {
        bool clean = true;
        RunCleanup(() =>
        {
            RequireStopped();
            foreach (var managed in store.ManagedVersions().Concat(store.TemporaryArtifacts(true)))
                clean &= Clean(managed);
            if (clean) store.FinishUninstall();
        });
        RefreshLocal();
        return !store.UninstallPending;
    }

    /// <summary>
    /// Never throws for the exception types that RunCleanup catches; it returns false and sets the
    /// cleanup warning instead.
    /// </summary>
    bool Clean(string path) => RunCleanup(() => delete(path));

    /// <summary>
    /// Turns IO, access, launcher and Win32 failures into a logged warning and false; any other
    /// exception still propagates.
    /// </summary>
    bool RunCleanup(Action cleanup)
    {
        try { cleanup(); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or LauncherFailure or Win32Exception)
        {
            cleanupWarning = true;
            LogFailure(State.Operation, LauncherError.CleanupFailed, error);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds installation, version and game status from disk and probes; the update flag comes
    /// from the last published AvailableVersion.
    /// </summary>
    void RefreshLocal(bool quiet = false)
    {
        var (installation, version) = store.Read();
        var game = RefreshGame();
        bool update = installation == InstallationStatus.Ready &&
            ReleaseManifest.TryVersion(State.AvailableVersion, out var newest) && newest > version;
        var next = State with { Installation = installation, InstalledVersion = version?.ToString(), Game = game, UpdateAvailable = update };
        if (!quiet || next != State) Set(next);
    }

    /// <summary>
    /// Probing may find a process started earlier or elsewhere; its exit task is watched like one
    /// from LaunchAsync.
    /// </summary>
    GameStatus RefreshGame()
    {
        var probe = processes.Probe(store.Versions, lifetimeToken);
        if (probe.Exit is not null) WatchExit(probe.Exit);
        if (State.Game != probe.Status) Set(State with { Game = probe.Status });
        return probe.Status;
    }

    void RequireStopped()
    {
        var status = RefreshGame();
        if (status == GameStatus.Stopped) return;
        // Running means a tracked game; any other non-stopped status reports an untracked one.
        throw new LauncherFailure(status == GameStatus.Running ? LauncherError.GameRunning : LauncherError.GameRunningUntracked);
    }

    void RequireValid()
    {
        if (State.Installation != InstallationStatus.Ready)
            throw new LauncherFailure(LauncherError.InvalidInstallation);
    }

    /// <summary>
    /// Callers must first make sure the installation is Ready, otherwise there is no version to
    /// parse.
    /// </summary>
    Version InstalledVersion() => Version.Parse(State.InstalledVersion!);

    /// <summary>
    /// Each exit task is registered once; completed entries are pruned before both the exit and its
    /// observer are added.
    /// </summary>
    void WatchExit(Task exit)
    {
        if (observedExits.TryGetValue(exit, out _)) return;
        observedExits.Add(exit, new());
        for (var index = exitWork.Count - 1; index >= 0; --index)
        {
            if (!exitWork[index].IsCompleted) continue;
            // Reading Exception marks a faulted task as observed, so pruning it does not leave an
            // unobserved task exception.
            _ = exitWork[index].Exception;
            exitWork.RemoveAt(index);
        }
        exitWork.Add(exit);
        exitWork.Add(ObserveExitAsync(exit));
    }

    /// <summary>
    /// After an exit it raises GameExited and then tries a check and update, retrying every 100 ms
    /// while another operation holds the permit.
    /// </summary>
    async Task ObserveExitAsync(Task exit)
    {
        try
        {
            // Forces a yield so handlers and the follow-up operation don't run inline on the
            // thread that completed the exit task.
            await exit.WaitAsync(lifetimeToken).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            Notify(GameExited, handler => handler());
            while (!lifetimeToken.IsCancellationRequested)
            {
                var result = await RunAsync(LauncherOperation.Checking, async ct =>
                {
                    if (State.Game == GameStatus.Stopped) await CheckAndMaybeUpdateAsync(ct).ConfigureAwait(false);
                }, lifetimeToken).ConfigureAwait(false);
                if (result.Error != LauncherError.Conflict) break;
                await Task.Delay(100, lifetimeToken).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException) { }
        catch (Exception error) { Trace.TraceWarning("Launcher game observation failed ({0}).", error.GetType().Name); }
    }

    /// <summary>
    /// The snapshot is stored before notifying, so handlers that read State see the copy they were
    /// given.
    /// </summary>
    private void Set(LauncherSnapshot next)
    {
        snapshot = next;
        Notify(StateChanged, handler => handler(next));
    }

    /// <summary>
    /// Calls each handler on its own, so one throwing handler does not stop the rest; delivery
    /// stops once shutdown begins.
    /// </summary>
    private void Notify<T>(T? listeners, Action<T> notify) where T : Delegate
    {
        if (listeners is null) return;
        foreach (T listener in listeners.GetInvocationList())
        {
            if (Volatile.Read(ref disposed) != 0) return;
            try { notify(listener); }
            catch (Exception error) { Trace.TraceWarning("Launcher notification handler failed ({0}).", error.GetType().Name); }
        }
    }

    /// <summary>
    /// Only the exception type name and HResult are logged, not the message.
    /// </summary>
    void LogFailure(LauncherOperation phase, LauncherError category, Exception error) =>
        log.Warning("Launcher operation {Operation} reported {Category} ({Diagnostic}, {HResult})",
            phase, category, error.GetType().Name, error.HResult);

    private static string DefaultStorageRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Product001");

    /// <summary>Begins client shutdown and returns its observed completion task.</summary>
    public void Dispose() => BeginShutdown();
    /// <summary>Cancels, drains, and releases owned resources.</summary>
    public ValueTask DisposeAsync() => new(BeginShutdown());

    /// <summary>
    /// Idempotent: every call returns the same shutdown task. Clearing the events under the lock
    /// stops further notifications, and the operation captured there is the one that will be
    /// awaited.
    /// </summary>
    Task BeginShutdown()
    {
        lock (lifecycle)
        {
            if (shutdown is not null) return shutdown;
            Volatile.Write(ref disposed, 1);
            StateChanged = null;
            GameExited = null;
            // Runs on the thread pool so that neither Dispose nor DisposeAsync does draining work
            // under the lock.
            return shutdown = Task.Run(() => FinishShutdownAsync(activeOperation));
        }
    }

    /// <summary>
    /// Cancellation comes first so that in-flight work ends. Everything that uses the HTTP client,
    /// log and permit is awaited before those are disposed, with the permit disposed last.
    /// </summary>
    async Task FinishShutdownAsync(Task? active)
    {
        await ObserveShutdownTask(lifetime.CancelAsync()).ConfigureAwait(false);
        if (active is not null) await ObserveShutdownTask(active).ConfigureAwait(false);
        if (polling is not null) await ObserveShutdownTask(polling).ConfigureAwait(false);
        await ObserveShutdownTask(Task.WhenAll(exitWork)).ConfigureAwait(false);
        await ObserveShutdownTask(processes.DrainObservationsAsync()).ConfigureAwait(false);
        exitWork.Clear();
        foreach (IDisposable resource in new IDisposable[] { http, log, lifetime, operation })
        {
            try { resource.Dispose(); }
            catch (Exception error) { ReportShutdownError(error); }
        }
    }

    /// <summary>
    /// Cancellation is expected during shutdown; any other failure is traced so that the remaining
    /// shutdown steps still run.
    /// </summary>
    static async Task ObserveShutdownTask(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception error) { ReportShutdownError(error); }
    }
    static void ReportShutdownError(Exception error) =>
        Trace.TraceWarning("Launcher shutdown component failed ({0}).", error.GetType().Name);
}
