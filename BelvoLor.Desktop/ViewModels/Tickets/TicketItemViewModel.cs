/*
 * Wraps a Ticket for list display with null-safe text recomputed from the current Ticket on each
 * read, a search filter and an IsOpen flag; Update swaps the Ticket and re-notifies bindings.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Tickets;

public sealed partial class TicketItemViewModel : ViewModelBase
{
    public TicketItemViewModel(Ticket ticket)
    {
        Ticket = ticket;
    }

    public Ticket Ticket { get; private set; }

    [ObservableProperty]
    private bool _isOpen;

    public string Id => Ticket.Id;
    /// <summary>
    /// A null or empty subject shows the localized placeholder, so Matches also searches that
    /// placeholder text.
    /// </summary>
    public string Subject => !string.IsNullOrEmpty(Ticket.Subject) ? Ticket.Subject : L.TicketWithoutSubject;
    public string Status => Ticket.Status ?? string.Empty;
    public bool HasStatus => Status.Length > 0;
    public string Priority => Ticket.Priority ?? string.Empty;
    public bool HasPriority => Priority.Length > 0;
    public string TimeText
    {
        get
        {
            // Prefers the update time and falls back to creation time; the text is empty when both
            // are missing.
            var t = Ticket.UpdatedAt ?? Ticket.CreatedAt;
            return t.HasValue ? ChatFormatting.ConversationTimestamp(t.Value) : string.Empty;
        }
    }

    public bool Matches(string query)
    {
        // The query must be non-null; an empty query matches every ticket.
        if (query.Length == 0)
            return true;
        return Subject.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Status.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (Ticket.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// Replace the cached Ticket with a fresher version. Refreshes every
    /// computed binding (Subject/Status/Priority/TimeText) regardless of
    /// which underlying fields the caller cared about.
    /// </summary>
    public void Update(Ticket ticket)
    {
        Ticket = ticket;
        // An empty property name tells listeners that every property changed, because Ticket
        // raises no notification of its own.
        OnPropertyChanged(string.Empty);
    }
}
