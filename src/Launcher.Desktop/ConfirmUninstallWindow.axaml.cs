/*
 * Modal dialog that closes with true when Confirm is clicked and false when Cancel is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Launcher.Desktop;

public partial class ConfirmUninstallWindow : Window
{
    public ConfirmUninstallWindow()
    {
        InitializeComponent();
        // Keyboard focus starts on Cancel rather than Confirm once the window opens.
        Opened += (_, _) => CancelButton.Focus();
    }

    private void Cancel(object sender, RoutedEventArgs e) => Close(false);

    private void Confirm(object sender, RoutedEventArgs e) => Close(true);
}
