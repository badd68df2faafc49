/*
 * Presents an ILauncherSession to the main window as bindable properties and three commands,
 * running one user action at a time. Execute marks the model busy and stores the action's task,
 * and when that task ends the session state is read again. Session StateChanged events are
 * coalesced and applied through the post callback. CloseAsync detaches from the session, cancels
 * the shared lifetime token, and waits for both the running command and the session shutdown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using Launcher.Core;

namespace Launcher.Desktop;

public sealed class MainWindowViewModel : INotifyPropertyChanged
{
	/// <summary>
	/// Progress numbers are formatted with Ukrainian conventions to match the interface text, so
	/// the decimal separator is a comma.
	/// </summary>
	private static readonly IFormatProvider Culture = System.Globalization.CultureInfo.GetCultureInfo("uk-UA");
	private readonly ILauncherSession session;
	private readonly bool configured;
	private readonly Action<Action> post;
	private readonly Func<CancellationToken, Task<bool>> confirm;
	private readonly DesktopCommand primary;
	private readonly DesktopCommand check;
	private readonly DesktopCommand uninstall;
	private readonly CancellationTokenSource lifetime = new();
	private LauncherSnapshot state;
	private Task? command, shutdown;
	private bool busy, closing, installFailed;
	private string? commandError;
	/// <summary>
	/// These are ints so that Interlocked and Volatile can use them across threads: queued is 1
	/// while a refresh is waiting in post, and disposed is 1 once closing starts.
	/// </summary>
	private int queued, disposed;

	public string Version { get; } = typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? UiText.Missing;

	internal MainWindowViewModel(ILauncherSession session, bool configured, Action<Action> post, Func<CancellationToken, Task<bool>> confirm)
	{
		this.session = session;
		this.configured = configured;
		this.post = post;
		this.confirm = confirm;
		state = session.State;
		// Plays when a launch is possible and installs otherwise; Idle keeps it disabled during
		// any operation.
		primary = new DesktopCommand(() => Idle && (state.CanLaunch || CanInstall), () => Execute(() => state.CanLaunch ? Run(LauncherAction.Play) : Install()));
		check = new DesktopCommand(() => Idle && configured && state.Installation != InstallationStatus.RecoveryRequired, () => Execute(Check));
		uninstall = new DesktopCommand(() => Idle && state.CanUninstall, () => Execute(Uninstall));
		session.StateChanged += OnState;
	}

	public event PropertyChangedEventHandler? PropertyChanged;
	public ICommand PrimaryCommand => primary;
	public ICommand CheckCommand => check;
	public ICommand UninstallCommand => uninstall;
	private bool Idle => !busy && !closing && state.Operation == LauncherOperation.Idle;
	/// <summary>
	/// Install needs a known available version, unless the last install failed, which lets the user
	/// retry without a fresh manifest.
	/// </summary>
	private bool CanInstall => configured && state.CanInstall && (state.AvailableVersion is not null || installFailed);
	public string PrimaryLabel => closing ? UiText.Wait : state.Game == GameStatus.Running ? UiText.Running : state.CanLaunch ? UiText.Play : !state.CanInstall ? UiText.Wait : installFailed ? UiText.Retry : UiText.Install;
	public string Status => closing ? UiText.Closing : UiText.Status(state);
	public string InstalledVersion => state.InstalledVersion ?? UiText.Missing;
	public string AvailableVersion => configured ? state.AvailableVersion ?? UiText.Missing : UiText.Missing;
	public string ReleaseNotes => configured && !string.IsNullOrWhiteSpace(state.ReleaseNotes) ? state.ReleaseNotes : UiText.NoNotes;
	public bool ShowConfiguration => !configured;
	/// <summary>
	/// An error from the last command wins over the session's own last result or update check
	/// error.
	/// </summary>
	public string? ErrorMessage => commandError ?? Message(state.LastResult?.Error ?? state.UpdateCheckError);
	public string? WarningMessage => Message(state.LastResult?.Warning);
	public bool ShowError => ErrorMessage is not null;
	public bool ShowWarning => WarningMessage is not null;
	private DownloadProgress? CurrentProgress => state.Operation == LauncherOperation.Downloading ? state.Progress : null;
	public bool HasProgress => CurrentProgress is { TotalBytes: > 0 };
	public bool ShowProgress => closing || busy || state.Operation != LauncherOperation.Idle;
	public bool Indeterminate => !HasProgress;
	public double Progress => HasProgress ? Math.Clamp(CurrentProgress!.Percentage, 0, 100) : 0;
	public string? ProgressDetails => CurrentProgress is not { TotalBytes: > 0 } progress ? null : string.Create(Culture, $"{Progress:0}%  ·  {FormatSize(progress.ReceivedBytes)} / {FormatSize(progress.TotalBytes)}  ·  {FormatSize(progress.BytesPerSecond)}/с");

	internal Task StartAsync() => Execute(() => Run(configured ? LauncherAction.Initialize : LauncherAction.Recover));
	/// <summary>
	/// Repeated calls share the first shutdown task, so the close sequence runs only once.
	/// </summary>
	internal Task CloseAsync() => shutdown ??= CloseCoreAsync();

	private async Task CloseCoreAsync()
	{
		closing = true;
		Interlocked.Exchange(ref disposed, 1);
		session.StateChanged -= OnState;
		Refresh();
		var stopping = lifetime.CancelAsync();
		var shuttingDown = session.ShutdownAsync().AsTask();
		try
		{
			await Task.WhenAll(stopping, command ?? Task.CompletedTask, shuttingDown);
		}
		finally
		{
			lifetime.Dispose();
		}
	}

	private Task Execute(Func<Task> action)
	{
		// Clicks made while a command, a session operation or closing is in progress are ignored
		// rather than queued.
		if (!Idle) return Task.CompletedTask;
		busy = true;
		commandError = null;
		Refresh();
		return command = ExecuteCore(action);
	}

	private async Task ExecuteCore(Func<Task> action)
	{
		// Cancellation is swallowed only when closing caused it; any other failure, including
		// cancellation from elsewhere, becomes the generic message.
		try { await action(); }
		catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
		catch (Exception exception)
		{
			Trace.TraceWarning("Launcher desktop command failed ({0}).", exception.GetType().Name);
			commandError = UiText.Unexpected;
		}
		finally
		{
			busy = false;
			if (!closing)
			{
				state = session.State;
				Refresh();
			}
		}
	}

	private async Task<OperationResult> Run(LauncherAction action)
	{
		// Task.Run keeps the session work off the caller's synchronization context. If the result
		// is the session's recorded last result, its error already shows through ErrorMessage;
		// otherwise the error is shown through commandError.
		var result = await Task.Run(() => session.RunAsync(action, lifetime.Token));
		commandError = session.State.LastResult == result ? null : Message(result.Error);
		return result;
	}

	private async Task Install()
	{
		var result = await Run(LauncherAction.Install);
		installFailed = !result.Succeeded;
	}

	private async Task Check()
	{
		var result = await Run(LauncherAction.Check);
		if (result.Succeeded && !lifetime.IsCancellationRequested && session.State.CanUpdate)
			await Run(LauncherAction.Update);
	}

	private async Task Uninstall()
	{
		// The state is checked again after the dialog, because it can change while the user
		// decides.
		if (await confirm(lifetime.Token) && !lifetime.IsCancellationRequested && session.State.CanUninstall)
			await Run(LauncherAction.Uninstall);
	}

	private void OnState(LauncherSnapshot value)
	{
		// Only the first event while a refresh is pending posts a callback. The event value is
		// ignored, and the callback reads the newest session state instead.
		if (Volatile.Read(in disposed) != 0 || Interlocked.Exchange(ref queued, 1) != 0) return;
		post(() =>
		{
			Interlocked.Exchange(ref queued, 0);
			if (Volatile.Read(in disposed) != 0) return;
			var snapshot = session.State;
			if (!ReferenceEquals(snapshot.LastResult, state.LastResult))
				commandError = null;
			state = snapshot;
			Refresh();
		});
	}

	private void Refresh()
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
		primary.Refresh(); check.Refresh(); uninstall.Refresh();
	}

	/// <summary>
	/// Without a configured update source, network and manifest timeout errors are hidden; every
	/// other error maps through UiText.Error.
	/// </summary>
	private string? Message(LauncherError? error) => error is null || !configured && error is LauncherError.NetworkUnavailable or LauncherError.ManifestTimeout ? null : UiText.Error(error.Value);

	/// <summary>
	/// For example, 3145728 gives "3,0 МіБ", 1536 gives "1,5 КіБ", and a negative value gives "0
	/// Б".
	/// </summary>
	private static string FormatSize(double bytes) => bytes >= 1024 * 1024 ? string.Create(Culture, $"{bytes / (1024 * 1024):0.0} МіБ") : bytes >= 1024 ? string.Create(Culture, $"{bytes / 1024:0.0} КіБ") : string.Create(Culture, $"{Math.Max(0, bytes):0} Б");
}
