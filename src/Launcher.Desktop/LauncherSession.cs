/*
 * Defines the actions the desktop UI can request and a session interface over them. The
 * implementation forwards each action, the state, the change event and shutdown to a
 * LauncherClient. View code can then work against ILauncherSession without holding the client.
 */
using Launcher.Core;

namespace Launcher.Desktop;

internal enum LauncherAction { Initialize, Recover, Check, Install, Update, Play, Uninstall }

internal interface ILauncherSession
{
    LauncherSnapshot State { get; }
    event Action<LauncherSnapshot>? StateChanged;
    Task<OperationResult> RunAsync(LauncherAction action, CancellationToken token);
    ValueTask ShutdownAsync();
}

internal sealed class LauncherSession : ILauncherSession
{
    private readonly LauncherClient core;

    public LauncherSession(LauncherClient core)
    {
        this.core = core;
    }

    public LauncherSnapshot State => core.State;

    /// <summary>
    /// Handlers attach directly to the client's event, so they receive the client's snapshots on
    /// whichever thread raises it.
    /// </summary>
    public event Action<LauncherSnapshot>? StateChanged
    {
        add => core.StateChanged += value;
        remove => core.StateChanged -= value;
    }

    public Task<OperationResult> RunAsync(LauncherAction action, CancellationToken token)
    {
        // Each action maps to exactly one client call; an undefined value, such as a cast integer,
        // throws synchronously instead of returning a faulted task.
        return action switch
        {
            LauncherAction.Initialize => core.InitializeAsync(token),
            LauncherAction.Recover => core.RecoverAsync(token),
            LauncherAction.Check => core.CheckForUpdatesAsync(token),
            LauncherAction.Install => core.InstallAsync(token),
            LauncherAction.Update => core.UpdateAsync(token),
            LauncherAction.Play => core.LaunchAsync(token),
            LauncherAction.Uninstall => core.UninstallAsync(token),
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
    }

    /// <summary>
    /// Shutdown ends by disposing the wrapped client.
    /// </summary>
    public ValueTask ShutdownAsync() => core.DisposeAsync();
}
