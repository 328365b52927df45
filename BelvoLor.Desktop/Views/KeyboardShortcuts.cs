using Avalonia.Input;

namespace BelvoLor.Desktop.Views;

/// <summary>Pure key-to-action mapping for the triage shortcuts. Kept free of Avalonia
/// controls so it is unit-testable without instantiating a window.</summary>
internal static class KeyboardShortcuts
{
    public static ShortcutAction Map(Key key, KeyModifiers modifiers, bool typing, bool conversationOpen)
    {
        // Ctrl+K is checked before the typing and open-conversation guards, so search opens even
        // from a text box or with no conversation selected.
        if (key == Key.K && modifiers == KeyModifiers.Control)
        {
            return ShortcutAction.Search;
        }

        // An exact match on None means Shift or Alt also turn the single-letter keys off.
        if (modifiers != KeyModifiers.None || typing || !conversationOpen)
        {
            return ShortcutAction.None;
        }

        return key switch
        {
            Key.R => ShortcutAction.Reply,
            Key.N => ShortcutAction.Note,
            Key.A => ShortcutAction.AssignToMe,
            Key.E => ShortcutAction.Close,
            _ => ShortcutAction.None
        };
    }
}
