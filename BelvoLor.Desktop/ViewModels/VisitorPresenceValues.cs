namespace BelvoLor.Desktop.ViewModels;

/// <summary>The presence values a visitor's device reports.</summary>
public static class VisitorPresenceValues
{
    /// <summary>Whether the visitor is on the website now: online, idle, or with the tab in the
    /// background. Offline, unknown and null are not.</summary>
    public static bool IsActive(string? status) => status is "online" or "idle" or "background";
}
