using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// The outcome of one copilot suggestion as it is reported; <see cref="FinalText"/> is the text that
/// went out when the agent edited it first.
/// </summary>
public sealed record CopilotFeedbackItem(string SuggestionId, CopilotFeedback Action, string? FinalText);
