using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// The desktop clipboard: the main window's top-level clipboard. Having no clipboard is the
/// normal case rather than a broken dependency — during startup, or when no main window exists, we
/// report failure and the reply stays where it is for the staff member to copy by hand.
/// </summary>
public sealed class AvaloniaClipboardService : IClipboardService
{
    /// <summary>
    /// Returns false instead of throwing on every failure path, so callers only need to check the
    /// result and leave the reply in place.
    /// </summary>
    public async Task<bool> CopyAsync(string text)
    {
        // An empty string is refused before touching the clipboard, so copying nothing never
        // clears what the staff member already copied.
        if (text.Length == 0 || MainWindow?.Clipboard is not { } clipboard)
        {
            return false;
        }

        try
        {
            // The text goes in as a single plain-text item; other formats are not offered.
            var transfer = new DataTransfer();
            transfer.Add(DataTransferItem.Create(DataFormat.Text, text));

            await clipboard.SetDataAsync(transfer);
            return true;
        }
        catch (Exception)
        {
            // The clipboard host can refuse at any moment (another app holds it); a failed copy
            // must not become an unhandled exception.
            return false;
        }
    }

    /// <summary>
    /// Null while the lifetime is not a classic desktop one or before the main window is set, which
    /// makes CopyAsync report failure.
    /// </summary>
    private static Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
