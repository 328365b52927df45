namespace BelvoLor.Client.Demo;

/// <summary>A sign-in account of the demo server with its tenant memberships.</summary>
internal sealed class DemoAccount
{
    public required string Id { get; init; }
    public required string Uuid { get; init; }
    public required string Email { get; init; }
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public bool HasPassword { get; init; }
    public bool TwoFactorEnabled { get; init; }
    public bool DeletionScheduled { get; init; }
    public List<DemoMembership> Memberships { get; init; } = [];

    public string DisplayName => $"{FirstName} {LastName}";
}

/// <summary>One account's seat in one tenant; Role is the key the API reports, RoleName its label.</summary>
internal sealed record DemoMembership(
    string Id,
    string TenantId,
    string TenantName,
    string RoleId,
    string Role,
    string RoleName,
    string SeatType);

/// <summary>
/// A visitor conversation as the demo server keeps it. Messages are held in ascending time order;
/// the translation switch and the notes are server state the sample data leaves at their defaults.
/// </summary>
internal sealed class DemoConversation
{
    public required string Id { get; init; }
    public required string TenantId { get; init; }
    public required string Status { get; set; }
    public required string Priority { get; set; }
    public string? Subject { get; set; }
    public string? AssignedUserId { get; set; }
    public required string VisitorId { get; init; }
    public string? VisitorName { get; set; }
    public string? VisitorEmail { get; set; }
    public string? VisitorPresence { get; set; }
    public DateTimeOffset? HandoffAt { get; set; }
    public DateTimeOffset? AiDisabledAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public int UnreadCount { get; set; }
    public bool TranslationEnabled { get; set; }
    public string? TranslationDetectedSource { get; set; }
    public List<DemoMessage> Messages { get; } = [];
}
