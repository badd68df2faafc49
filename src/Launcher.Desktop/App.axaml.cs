/*
 * Starts the Avalonia desktop app by loading its XAML and then, if it was built with a
 * configuration and an instance, wiring a launcher client, session and view model into the main
 * window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Launcher.Core;
using Avalonia.Threading;

namespace Launcher.Desktop;

public partial class App : Application
{
    private readonly DesktopConfiguration? configuration;
    private readonly DesktopInstance? instance;

    /// <summary>
    /// Leaves both fields null, so startup shows no main window.
    /// </summary>
    public App()
    {
    }

    internal App(DesktopConfiguration configuration, DesktopInstance instance)
    {
        this.configuration = configuration;
        this.instance = instance;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            configuration is not null &&
            instance is not null)
        {
            var window = new MainWindow();
            var session = new LauncherSession(new LauncherClient(
                configuration.Endpoint,
                configuration.StorageRoot,
                configuration.Configured));
            window.Connect(new MainWindowViewModel(
                session,
                configuration.Configured,
                UiThread,
                window.ConfirmUninstallAsync));
            desktop.MainWindow = window;
            // The callback from the instance is posted to the dispatcher so that the window is
            // activated on the UI thread.
            instance.Listen(() => Dispatcher.UIThread.Post(window.ActivateExisting));
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Handed to the view model as its way to run work on the UI thread; Background priority queues
    /// that work behind input and rendering.
    /// </summary>
    private static void UiThread(Action action) =>
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
}
