namespace BelvoLor.Client.Api;

/// <summary>
/// Pure visitor-session selection snapshotted by the agent's visitor pane.
/// </summary>
public static class VisitorSessions
{
    /// <summary>
    /// Resolves the visitor's current session: the session with the given id
    /// when one matches, else the active session, else the most recently
    /// started. Null only when the conversation has no sessions.
    /// </summary>
    public static VisitorSession? Current(
        IReadOnlyList<VisitorSession> sessions,
        string? sessionId) =>
        sessions.FirstOrDefault(s => sessionId != null && s.Id == sessionId)
        ?? sessions.FirstOrDefault(s => s.IsActive == true)
        ?? sessions.OrderByDescending(s => s.StartedAt ?? DateTimeOffset.MinValue).FirstOrDefault();

    /// <summary>
    /// The session's current page: the latest pageview event by timestamp, else
    /// the latest event of any type.
    /// </summary>
    public static VisitorPageview? CurrentPage(VisitorSession session) =>
        session.Pageviews.Where(p => p.EventType == "pageview").MaxBy(p => p.Timestamp ?? DateTimeOffset.MinValue)
        ?? session.Pageviews.MaxBy(p => p.Timestamp ?? DateTimeOffset.MinValue);
}
