/*
 * Adds a tunneling key handler to a TextBox while it has a submit command or a suggestion target.
 * Each key goes first to the suggestion target, which may consume it. Otherwise plain Enter runs
 * the submit command and Shift+Enter is left for the TextBox.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Behaviors;

/// <summary>
/// Enter-to-send treatment: plain Enter submits, shift+Enter stays a line break.
/// </summary>
public static class TextBoxBehaviors
{
    public static readonly AttachedProperty<ICommand?> SubmitCommandProperty =
        AvaloniaProperty.RegisterAttached<TextBox, ICommand?>("SubmitCommand", typeof(TextBoxBehaviors));

    public static readonly AttachedProperty<ISuggestionKeyTarget?> SuggestionTargetProperty =
        AvaloniaProperty.RegisterAttached<TextBox, ISuggestionKeyTarget?>("SuggestionTarget", typeof(TextBoxBehaviors));

    static TextBoxBehaviors()
    {
        SubmitCommandProperty.Changed.AddClassHandler<TextBox>((textBox, _) => Attach(textBox));
        SuggestionTargetProperty.Changed.AddClassHandler<TextBox>((textBox, _) => Attach(textBox));
    }

    public static ICommand? GetSubmitCommand(TextBox element) => element.GetValue(SubmitCommandProperty);
    public static void SetSubmitCommand(TextBox element, ICommand? value) => element.SetValue(SubmitCommandProperty, value);

    public static ISuggestionKeyTarget? GetSuggestionTarget(TextBox element) => element.GetValue(SuggestionTargetProperty);
    public static void SetSuggestionTarget(TextBox element, ISuggestionKeyTarget? value) => element.SetValue(SuggestionTargetProperty, value);

    private static void Attach(TextBox textBox)
    {
        // Removing the handler first stops repeated property changes from adding it twice, and
        // clearing both properties leaves no handler at all.
        textBox.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        if (GetSubmitCommand(textBox) is not null || GetSuggestionTarget(textBox) is not null)
        {
            // Tunnel routing runs this before the TextBox handles the key itself, so Enter can be
            // taken before it becomes a newline.
            textBox.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        }
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }
        if (GetSuggestionTarget(textBox) is { } target && ToSuggestionKey(e) is { } suggestionKey)
        {
            if (target.HandleSuggestionKey(suggestionKey))
            {
                e.Handled = true;
                if (suggestionKey == SuggestionKey.Accept)
                {
                    // After an accepted suggestion the caret moves to the end of the text, or to 0
                    // when the text is null.
                    textBox.CaretIndex = textBox.Text?.Length ?? 0;
                }
                return;
            }
        }
        // Ctrl+Enter or Alt+Enter still counts as a send here, because only Shift is checked.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }
        // Enter counts as handled even when the command is missing or cannot run, so plain Enter
        // never adds a line break.
        e.Handled = true;
        if (GetSubmitCommand(textBox) is { } command && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// The modifier guard covers both Tab and Enter. Shift+Tab maps to null, while arrow and page
    /// keys map with any modifiers.
    /// </summary>
    private static SuggestionKey? ToSuggestionKey(KeyEventArgs e) => e.Key switch
    {
        Key.Up => SuggestionKey.Up,
        Key.Down => SuggestionKey.Down,
        Key.PageUp => SuggestionKey.PageUp,
        Key.PageDown => SuggestionKey.PageDown,
        Key.Tab or Key.Enter when e.KeyModifiers == KeyModifiers.None => SuggestionKey.Accept,
        Key.Escape => SuggestionKey.Close,
        _ => null
    };
}
