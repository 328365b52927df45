using System.Text.Json;
using BelvoLor.Client.Auth;

namespace BelvoLor.Client.Api;

/// <summary>One conversation as the list and detail endpoints return it.</summary>
public sealed record Conversation
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Priority { get; init; } = string.Empty;
    public string? Subject { get; init; }
    public string? AssignedUserId { get; init; }

    /// <summary>The assignee's name and address, when the server embeds them.</summary>
    public UserInfo? AssignedUser { get; init; }

    public string? VisitorId { get; init; }
    public string? VisitorName { get; init; }
    public string? VisitorEmail { get; init; }
    public string? VisitorPresence { get; init; }
    public string? VisitorPreferredLanguage { get; init; }
    public int UnreadCount { get; init; }
    public bool TranslationEnabled { get; init; }
    public string? TranslationDetectedSource { get; init; }

    /// <summary>Set while a person has taken over from the AI.</summary>
    public DateTimeOffset? AiDisabledAt { get; init; }

    public DateTimeOffset? LastMessageAt { get; init; }
}

/// <summary>One chat message.</summary>
public sealed record Message
{
    public string Id { get; init; } = string.Empty;
    public string? ConversationId { get; init; }
    public string? SenderType { get; init; }
    public string? SenderId { get; init; }
    public string? SenderName { get; init; }
    public string? Content { get; init; }
    public string? ContentType { get; init; }
    public JsonElement? Metadata { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Whether the visitor has read the message.</summary>
    public bool Seen { get; init; }
}

/// <summary>An internal note on a conversation, seen by agents only.</summary>
public sealed record Note(string Id, string? ConversationId, string Content, DateTimeOffset CreatedAt)
{
    /// <summary>The note as a message of the note sender type, so it can stand in the history.</summary>
    public Message ToMessage() => new()
    {
        Id = Id,
        ConversationId = ConversationId,
        SenderType = SenderTypes.Note,
        Content = Content,
        ContentType = ContentTypes.Text,
        CreatedAt = CreatedAt,
    };
}

/// <summary>One workspace the user belongs to.</summary>
public sealed record TenantMembership(string Id, string TenantId, string? TenantName, string? Role, string? SeatType);

public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Total, int Page, int PageSize);

/// <summary>How many conversations each inbox filter holds.</summary>
public sealed record ConversationCounts(int Active, int Handoff, int Open, int Closed);

/// <summary>A partial update; members left null are not sent.</summary>
public sealed record ConversationUpdate(string? Status, string? Priority, string? Subject);

/// <summary>A presigned upload: the file's id and the address its bytes go to.</summary>
public sealed record FileUploadTicket(string FileId, Uri UploadUrl);
