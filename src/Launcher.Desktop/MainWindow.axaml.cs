using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Launcher.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set on the first close request and never cleared; blocks window activation and repeated
    /// shutdown attempts.
    /// </summary>
    private bool shutdownStarted;
    private bool canClose;

    public MainWindow()
    {
        InitializeComponent();
    }

    internal void Connect(MainWindowViewModel viewModel)
    {
        DataContext = viewModel;
        // Background priority queues the start behind higher-priority dispatcher work such as
        // rendering, so the window can appear before startup begins.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => viewModel.StartAsync(), DispatcherPriority.Background);
        Closing += (_, e) =>
        {
            if (canClose)
                return;
            // Every close is cancelled until the view model has finished closing; while that runs,
            // extra close requests are ignored.
            e.Cancel = true;
            if (shutdownStarted)
                return;
            shutdownStarted = true;
            _ = CloseWhenReadyAsync(viewModel);
        };
    }

    internal void ActivateExisting()
    {
        if (shutdownStarted || !IsVisible)
        {
            return;
        }

        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    internal async Task<bool> ConfirmUninstallAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var dialog = new ConfirmUninstallWindow();
        // The token callback may run on any thread, so closing the dialog is posted to the UI
        // thread; cancellation makes the dialog return false.
        using var registration = token.Register(() => Dispatcher.UIThread.Post(() =>
        {
            if (dialog.IsVisible)
                dialog.Close(false);
        }));
        return await dialog.ShowDialog<bool>(this);
    }

    private async Task CloseWhenReadyAsync(MainWindowViewModel viewModel)
    {
        try
        {
            await viewModel.CloseAsync();
        }
        catch (Exception error)
        {
            Trace.TraceWarning("Launcher shutdown failed ({0}).", error.GetType().Name);
            DesktopMessage.Show(UiText.Unexpected);
            // Close is not called here, so the window stays open; the user's next close then goes
            // through.
            canClose = true;
            return;
        }
        canClose = true;
        // This re-enters the Closing handler, which now returns early because canClose is true.
        Close();
    }
}
