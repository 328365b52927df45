namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// The four Copilot one-click actions. They are agent-only; nothing is
/// sent to the visitor unless the user edits and sends the produced text.
/// </summary>
public enum CopilotAction
{
  /// <summary>
  /// Explicit numbers keep each action's value fixed if members are reordered.
  /// </summary>
  Suggest = 0,
  Summarize = 1,
  Sentiment = 2,
  Improve = 3,
}
