using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Tickets;

/// <summary>One entry in a ticket's history: a reply or an internal note.</summary>
public sealed class TicketCommentViewModel(TicketComment comment)
{
    public string Id => comment.Id;

    public string Author => comment.AuthorName ?? string.Empty;

    public string Initials => ChatFormatting.Initials(Author);

    public string Content => comment.Content ?? string.Empty;

    /// <summary>Internal notes are seen by the team only and carry a badge.</summary>
    public bool IsInternal => comment.IsInternal;

    public string InternalBadge => L.TicketInternalBadge;

    public string TimeText => comment.CreatedAt is { } at ? ChatFormatting.ConversationTimestamp(at) : string.Empty;
}
