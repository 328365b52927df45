/*
 * Avalonia code-behind that loads the shell markup and closes notification settings through the
 * view model when the rail is tapped.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace BelvoLor.Desktop.Views;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when DataContext is null or not a ShellViewModel.
    /// </summary>
    private void OnRailTapped(object? sender, TappedEventArgs e)
    {
        (DataContext as ViewModels.ShellViewModel)?.CloseNotificationSettings();
    }
}
