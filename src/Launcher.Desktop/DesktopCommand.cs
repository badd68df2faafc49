/*
 * Adapts a guard predicate and an async action to ICommand for view bindings; the guard is checked
 * again at execution, and Refresh must be called whenever its answer may have changed.
 */
using System.Windows.Input;

namespace Launcher.Desktop;

internal sealed class DesktopCommand : ICommand
{
    private readonly Func<bool> allowed;
    private readonly Func<Task> execute;

    public DesktopCommand(Func<bool> allowed, Func<Task> execute)
    {
        this.allowed = allowed;
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => allowed();

    /// <summary>
    /// Bindings get no task back; ExecuteAsync exposes the same guarded work as an awaitable task.
    /// </summary>
    public void Execute(object? parameter) => ExecuteAsync();

    internal Task ExecuteAsync()
    {
        return CanExecute(null) ? execute() : Task.CompletedTask;
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
