namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Client-area keys the licence-resolved feature gate understands. A key's
/// presence in the resolved areas list enables the matching feature.
/// </summary>
public static class AppAreas
{
  /// <summary>
  /// The resolved list must contain the string value, not the member name; changing a value hides
  /// that feature.
  /// </summary>
  public const string Copilot = "copilot";
  public const string Tickets = "tickets";
  public const string Departments = "departments";
  public const string TeamChat = "team_chat";
  public const string TranslateNow = "translate_now";
  public const string Reactions = "reactions";
  public const string Dictation = "dictation";
  public const string KnowledgeBase = "knowledge_base";
}
