/*
 * Routes keyboard shortcuts to the inbox view model and handles focus around the About panel. A
 * bubbling key handler asks KeyboardShortcuts.Map for an action. It passes the key, the modifiers,
 * whether focus sits in an input or popup, and whether an open conversation without a transfer
 * dialog exists, then runs the action. When About opens, the focused element is saved and the
 * close button takes focus. When it closes, the saved element gets focus back.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds a value only while About is open and is cleared once focus is restored.
    /// </summary>
    private IInputElement? _focusBeforeAbout;

    public MainWindow()
    {
        InitializeComponent();
        // Bubble routing means this runs after child controls; keys they marked handled are
        // skipped by the first check in the handler.
        AddHandler(InputElement.KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Bubble);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The window wires its own focus management; the view model only owns the state.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.About.PropertyChanged += OnAboutChanged;
        }
    }

    private void OnAboutChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AboutViewModel.IsOpen) || sender is not AboutViewModel about)
        {
            return;
        }

        if (about.IsOpen)
        {
            // Keep the element that had focus so focus can come back to it.
            _focusBeforeAbout = FocusManager?.GetFocusedElement();

            // Posted to run on a later dispatcher pass, after the current PropertyChanged handling
            // finishes.
            Dispatcher.UIThread.Post(() => AboutCloseButton.Focus());
        }
        else
        {
            _focusBeforeAbout?.Focus();
            _focusBeforeAbout = null;
        }
    }

    private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled
            || DataContext is not MainWindowViewModel { Shell: { } shell } vm
            || vm.About.IsOpen)
        {
            return;
        }

        var focused = FocusManager?.GetFocusedElement();

        // Text entry, menus, switches and popups keep their own keys.
        var inInput = focused is TextBox or ComboBox or MenuItem or ToggleSwitch
            || (focused is Visual visual && visual.GetVisualAncestors().OfType<PopupRoot>().Any());

        // Null outside the conversations section or while a transfer dialog is open; whether it is
        // null is passed to Map.
        var conversation = shell.IsConversationsSection && shell.ActiveConversation is { IsTransferDialogOpen: false } value
            ? value
            : null;

        switch (KeyboardShortcuts.Map(e.Key, e.KeyModifiers, inInput, conversation is not null))
        {
            case ShortcutAction.Search:
                // Marked handled only when a search box was found, so otherwise the key keeps
                // bubbling.
                e.Handled = FocusAreaSearch();
                break;
            case ShortcutAction.Reply:
                conversation!.StartReply();
                e.Handled = true;
                break;
            case ShortcutAction.Note:
                conversation!.StartNote();
                e.Handled = true;
                break;
            case ShortcutAction.AssignToMe:
                // The returned task is not awaited; the key is marked handled at once.
                conversation!.AssignToMeByShortcutAsync();
                e.Handled = true;
                break;
            case ShortcutAction.Close:
                conversation!.CloseByShortcutAsync();
                e.Handled = true;
                break;
        }
    }

    /// <summary>Focuses and selects the current area's filter box; false when none is visible.</summary>
    private bool FocusAreaSearch()
    {
        // Takes the first match in visual-tree order among boxes with the areaSearch class that
        // are visible and enabled.
        var box = this.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(candidate => candidate.Classes.Contains("areaSearch")
                && candidate.IsEffectivelyVisible
                && candidate.IsEffectivelyEnabled);
        if (box is null)
        {
            return false;
        }

        box.Focus();
        box.SelectAll();
        return true;
    }
}
