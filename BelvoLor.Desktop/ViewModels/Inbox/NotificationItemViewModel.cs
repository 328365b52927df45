using System;

using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Builds the user-facing notification text. Every composed line goes through <see cref="L"/>
/// so the client owns locale-correct copy for the notification kinds it knows.
/// </summary>
internal static class NotificationTexts
{
	/// <summary>
	/// Notification title. Known kinds get a full localized title of their own. Anything else
	/// falls back to the server's title when allowed and present or, failing that, the generic one.
	/// </summary>
	public static string Title(string kind, string serverTitle, bool isMention = false, bool showServerTitle = true)
	{
		// The team-message title depends on isMention, so a mention gets its own title. Unknown
		// kinds show the server title only when showServerTitle is set and the title is not blank
		// or whitespace; otherwise they get the generic notifications title.
		return kind switch
		{
			"team_message" or "team.message" => isMention ? L.ToastTeamMentionTitle : L.ToastTeamMessageTitle,
			"conversation.handoff_received" => L.ToastHandoffTitle,
			"conversation.assigned_to_me" or "chat_assigned" => L.ToastAssignedTitle,
			"message.new_in_my_conversation" => L.ToastMessageTitle,
			"chat_transferred" => L.ToastTransferredTitle,
			_ => showServerTitle && !string.IsNullOrWhiteSpace(serverTitle) ? serverTitle : L.NotificationsTitle,
		};
	}

	/// <summary>
	/// OS-toast body text. When message text may be shown and the server provided one, it is
	/// used as is; otherwise known kinds return localized copy and unknown kinds an empty body.
	/// </summary>
	public static string ToastBody(string kind, string serverBody, bool showMessageText, bool isMention = false)
	{
		// Server text wins for every kind, including known ones, whenever it may be shown. A
		// whitespace-only body counts as absent.
		if (showMessageText && !string.IsNullOrWhiteSpace(serverBody))
			return serverBody;
		// Unknown kinds return an empty string, never null, so callers can test the length.
		return kind switch
		{
			"conversation.handoff_received" => L.ToastHandoffBody,
			"conversation.assigned_to_me" or "chat_assigned" => L.ToastAssignedBody,
			"message.new_in_my_conversation" => L.ToastMessageBody,
			"chat_transferred" => L.ToastTransferredBody,
			"team_message" or "team.message" => isMention ? L.ToastTeamMentionBody : L.ToastTeamMessageBody,
			_ => string.Empty,
		};
	}
}

/// <summary>
/// One in-app notification, already mapped to user-facing localized text.
/// </summary>
public sealed partial class NotificationItemViewModel : ViewModelBase
{
	public NotificationItemViewModel(BelvoLor.Client.Api.AppNotification notification)
	{
		Id = notification.Id;
		// The title is built from the kind, while the body below is the raw server text without
		// localization. A null body becomes empty, so HasBody is false.
		Title = NotificationTexts.Title(notification.Kind, notification.Title, notification.IsMention);
		Body = notification.Body ?? string.Empty;
		ConversationId = notification.ConversationId;
		ChannelId = notification.ChannelId;
		CreatedAt = notification.CreatedAt;
		IsRead = notification.IsRead;
	}

	public string Id { get; }
	public string Title { get; }
	public string Body { get; }
	public bool HasBody => Body.Length > 0;

	/// <summary>The conversation the notification refers to.</summary>
	public string? ConversationId { get; }

	/// <summary>The team channel the notification refers to.</summary>
	public string? ChannelId { get; }

	/// <summary>When the notification was raised, or null when it was not reported.</summary>
	public DateTimeOffset? CreatedAt { get; }

	/// <summary>
	/// Compact time text for the notification list, using the shared conversation-line formatter.
	/// Empty when no time was reported.
	/// </summary>
	public string TimeText => CreatedAt is { } created ? ChatFormatting.ConversationTimestamp(created) : string.Empty;

	/// <summary>
	/// IsRead is the only mutable, observable state here. Its first value comes from the server,
	/// and marking the item read raises a change notification for bindings.
	/// </summary>
	[ObservableProperty]
	public partial bool IsRead { get; set; }
}
