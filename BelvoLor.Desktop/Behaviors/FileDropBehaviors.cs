using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.Behaviors;

/// <summary>
/// Drag-and-drop upload target. Works on any Control; dropped files are handed to
/// the bound command as platform file handles wrapped in a <see cref="FileDrop"/>.
/// </summary>
public static class FileDropBehaviors
{
    public static readonly AttachedProperty<ICommand?> DropCommandProperty =
        AvaloniaProperty.RegisterAttached<Control, ICommand?>("DropCommand", typeof(FileDropBehaviors));

    static FileDropBehaviors()
    {
        // Hooks every Control at once, so the drop handlers follow the property without any
        // per-control setup.
        DropCommandProperty.Changed.AddClassHandler<Control>(OnDropCommandChanged);
    }

    public static ICommand? GetDropCommand(Control element) => element.GetValue(DropCommandProperty);
    public static void SetDropCommand(Control element, ICommand? value) => element.SetValue(DropCommandProperty, value);

    private static void OnDropCommandChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Removing first stops handlers from stacking up when the command is replaced by another
        // non-null command.
        control.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
        control.RemoveHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        control.RemoveHandler(DragDrop.DropEvent, OnDrop);
        // AllowDrop and the handlers always switch together, so clearing the command turns the
        // control back into a plain control.
        DragDrop.SetAllowDrop(control, e.NewValue is not null);
        if (e.NewValue is null)
        {
            return;
        }
        // handledEventsToo lets the drop still arrive when a child control, such as the TextBox,
        // has already marked the drag event handled.
        control.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble, handledEventsToo: true);
        control.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Bubble, handledEventsToo: true);
        control.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }
        // Copy shows the accept cursor only when files are present. Any other payload gets None,
        // and the highlight is cleared.
        var accepted = e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        control.Classes.Set("dragOver", accepted);
        // Marking this handled keeps a parent drop target from resetting DragEffects further up
        // the route.
        e.Handled = true;
    }

    private static void OnDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is Control control)
        {
            control.Classes.Set("dragOver", false);
        }
    }

    /// <summary>
    /// async void is required by the event signature, so every exception has to be caught here; one
    /// that escaped would crash the UI thread.
    /// </summary>
    private static async void OnDrop(object? sender, DragEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }
        // The highlight is cleared before the first await so it does not linger while files are
        // being read.
        control.Classes.Set("dragOver", false);
        e.Handled = true;
        if (GetDropCommand(control) is not { } command)
        {
            return;
        }
        try
        {
            // TryGetFiles() returns null when the whole drag isn't files — no files to act on
            // at all. Files returned but TryGetFiles()'s count doesn't match DataTransfer.Items
            // means the drag was mixed (at least one non-file entry was silently dropped);
            // report it through FileDrop's unsupported flag.
            var storageItems = e.DataTransfer.TryGetFiles() ?? [];
            // A drag with no files counts as unsupported, so the command can still tell the user
            // that nothing was uploaded.
            var unsupported = storageItems.Length == 0 || storageItems.Length < e.DataTransfer.Items.Count;
            var files = new List<IPickedFile>(storageItems.Length);
            foreach (var item in storageItems)
            {
                if (item is IStorageFile platformFile)
                {
                    // Each file is opened in turn. If one fails, the catch below drops the whole
                    // batch and the command is never called.
                    files.Add(await StoragePickedFile.CreateAsync(platformFile));
                }
                else
                {
                    // A dropped folder (or any other non-file storage item) has no
                    // readable content here — flag it rather than passing it on.
                    unsupported = true;
                }
            }
            var drop = new FileDrop(files, unsupported);
            // The FileDrop is passed to CanExecute so the command can refuse according to what was
            // actually dropped.
            if (command.CanExecute(drop))
            {
                command.Execute(drop);
            }
        }
        catch (Exception)
        {
            // The platform could withdraw a dragged file before it is read.
        }
    }
}
