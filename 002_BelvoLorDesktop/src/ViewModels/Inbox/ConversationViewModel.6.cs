using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.ViewModels.TeamChat;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// A conversation list item and the state of the open dialog.
/// </summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SidePanelToggleToolTip),
         nameof(ShowDetails), nameof(ShowCopilot))]
    public partial bool IsSidePanelOpen { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActiveSidePanelTab),
         nameof(IsDetailsTab), nameof(IsCopilotTab), nameof(ShowDetails), nameof(ShowCopilot))]
    public partial SidePanelTab SidePanelTab { get; set; }

    /// <summary>The tab actually rendered — Copilot collapses with its entry point.</summary>
    public SidePanelTab ActiveSidePanelTab =>
        SidePanelTab == SidePanelTab.Copilot && OffersCopilot
            ? SidePanelTab.Copilot
            : SidePanelTab.Details;

    public bool IsDetailsTab => ActiveSidePanelTab == SidePanelTab.Details;

    public bool IsCopilotTab => ActiveSidePanelTab == SidePanelTab.Copilot;

    public bool ShowDetails => IsSidePanelOpen && IsDetailsTab;

    public bool ShowCopilot => IsSidePanelOpen && IsCopilotTab;

    public string SidePanelToggleToolTip =>
        IsSidePanelOpen ? L.SidePanelHide : L.SidePanelShow;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCloseInBar),
         nameof(ShowCloseInMenu))]
    public partial bool IsHeaderCompact { get; set; }

    /// <summary>The Inbox header's close button: wide enough for one beside the other.</summary>
    public bool ShowCloseInBar => OffersClose && !IsHeaderCompact;

    /// <summary>The close button, now inside the per-chat menu.</summary>
    public bool ShowCloseInMenu => OffersClose && IsHeaderCompact;

    [RelayCommand]
    private void ToggleSidePanel() => SetSidePanel(!IsSidePanelOpen, SidePanelTab);

    [RelayCommand]
    private void CloseSidePanel() => SetSidePanel(false, SidePanelTab);

    [RelayCommand]
    private void ShowDetailsTab() => SetSidePanel(true, SidePanelTab.Details);

    [RelayCommand]
    private void ShowCopilotTab() => SetSidePanel(true, SidePanelTab.Copilot);

    private void SetSidePanel(bool open, SidePanelTab tab)
    {
        // Compare before assigning: afterwards both values always match the properties. The event
        // fires only on a real change, but loading is retried on every call.
        bool changed = open != IsSidePanelOpen || tab != SidePanelTab;
        IsSidePanelOpen = open;
        SidePanelTab = tab;
        LoadDetailsIfShown();
        if (changed)
            SidePanelChanged?.Invoke(this, new SidePanelState(open, tab));
    }

    /// <summary>Loads the contact card and session once the Details tab is shown.</summary>
    private void LoadDetailsIfShown()
    {
        // Nothing loads while the Details tab is hidden or the context is paused.
        if (!ShowDetails || _context.IsPaused) return;
        if (LoadContactCardCommand.CanExecute(null))
            LoadContactCardCommand.Execute(null);
        if (ShowSessionCommand.CanExecute(null))
            ShowSessionCommand.Execute(null);
    }

    /// <summary>
    /// ActiveSidePanelTab also depends on OffersCopilot, which the property attributes do not
    /// cover, so its dependents are raised here by hand.
    /// </summary>
    private void NotifySidePanelStates()
    {
        OnPropertyChanged(nameof(ActiveSidePanelTab));
        OnPropertyChanged(nameof(IsDetailsTab));
        OnPropertyChanged(nameof(IsCopilotTab));
        OnPropertyChanged(nameof(ShowDetails));
        OnPropertyChanged(nameof(ShowCopilot));
    }

    /// <summary>Fires with the channel id once a post succeeded.</summary>
    public event EventHandler<string>? SharedToTeam;

    /// <summary>Optional note sent with the shared contact snapshot.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShareToTeamCommand))]
    public partial string TeamShareNote { get; set; } = null!;

    [ObservableProperty]
    public partial bool IsTeamShareLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsTeamShareEmpty { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShareToTeamCommand))]
    public partial bool IsTeamSharing { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTeamShareResult))]
    public partial string? TeamShareResult { get; private set; }
    public bool HasTeamShareResult => TeamShareResult is not null;

    /// <summary>
    /// Lite seats and a locked "team_chat" feature hide sharing altogether.
    /// </summary>
    public bool OffersTeamShare =>
        Conversation is not null && !_context.IsLiteSeat && !_context.IsLocked("team_chat");

    /// <summary>
    /// The 10,000-character limit counts the untrimmed note.
    /// </summary>
    public bool CanShareToTeam =>
        OffersTeamShare && _shareChannel is not null && !IsTeamSharing &&
        TeamShareNote.Length <= 10_000;

    [RelayCommand(CanExecute = nameof(OffersTeamShare))]
    private async Task OpenTeamShareAsync()
    {
        // Clear the previous outcome so an old result message does not show beside a fresh channel
        // list.
        TeamShareResult = null;
        IsTeamShareLoading = true;
        IsTeamShareEmpty = false;
        try
        {
            var page = await _context.Api.GetTeamChannelsAsync();
            // Capture the old selection before clearing, so a reload keeps the chosen channel. If
            // that channel is gone or now archived, nothing stays selected and sharing stays
            // disabled.
            string? previousId = _shareChannel?.Id;
            TeamShareChannels.Clear();
            _shareChannel = null;
            foreach (var channel in page.Items.Where(c => !c.IsArchived))
            {
                var item = new TeamShareChannelViewModel(
                    channel.Id, TeamChannelItemViewModel.TitleOf(channel));
                TeamShareChannels.Add(item);
                if (item.Id == previousId)
                    SelectShareChannel(item);
            }
            // The list is also empty when every channel is archived.
            IsTeamShareEmpty = TeamShareChannels.Count == 0;
        }
        catch (Exception error)
        {
            FailTeamShare(error);
        }
        finally
        {
            IsTeamShareLoading = false;
            // CanShareToTeam reads the plain _shareChannel field, which raises no change
            // notification, so the command must be re-queried after every reload.
            ShareToTeamCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void SelectTeamShareChannel(TeamShareChannelViewModel channel)
    {
        SelectShareChannel(channel);
        // The selection lives in a field, so the command's state is refreshed by hand.
        ShareToTeamCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanShareToTeam))]
    private async Task ShareToTeamAsync()
    {
        // Hold the channel locally so a selection made during the await cannot alter the id or
        // title reported below.
        var channel = _shareChannel;
        // Execute can be called without CanExecute, so the inputs are checked again.
        if (channel is null || Conversation is null) return;
        IsTeamSharing = true;
        try
        {
            string note = TeamShareNote.Trim();
            await _context.Api.SendTeamMessageAsync(
                channel.Id, note.Length > 0 ? note : null, Id);
            // Cleared only on success, so a failed post leaves the note for a retry.
            TeamShareNote = string.Empty;
            TeamShareResult = L.TeamShared(channel.Title);
            SharedToTeam?.Invoke(this, channel.Id);
        }
        catch (Exception error) { FailTeamShare(error); }
        finally { IsTeamSharing = false; }
    }

    private void SelectShareChannel(TeamShareChannelViewModel channel)
    {
        _shareChannel = channel;
        // Only the given instance is marked selected, compared by reference.
        foreach (var item in TeamShareChannels)
            item.IsSelected = ReferenceEquals(item, channel);
    }

    private void FailTeamShare(Exception exception)
    {
        // This error locks "team_chat", which OffersTeamShare checks. The error is still reported.
        if (exception is ApiException { Code: "ERR_FEATURE_NOT_AVAILABLE" })
            _context.Lock("team_chat");
        _context.Report(exception);
    }

    public event EventHandler? TransferPicked;

    [ObservableProperty]
    public partial string TransferSearchText { get; set; } = null!;

    [ObservableProperty]
    public partial bool IsTeamLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsTeamEmpty { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDepartments))]
    public partial bool HasDepartments { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTransferPicker))]
    public partial bool IsTransferDialogOpen { get; private set; }

    /// <summary>
    /// True for "assign to someone else": the picker shows colleagues instead of departments,
    /// and the chosen colleague takes the chat rather than just seeing it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransferDialogTitle),
         nameof(ShowDepartments))]
    public partial bool IsAssignOnly { get; private set; }

    public string TransferDialogTitle => IsAssignOnly ? L.AssignOther : L.TransferDialogTitle;

    /// <summary>A tenant without a departments tree has no second level to show.</summary>
    public bool ShowDepartments => HasDepartments && !IsAssignOnly;

    /// <summary>The popup shows the picker until the agent has committed to a recipient.</summary>
    public bool ShowTransferPicker => IsTransferDialogOpen && !ShowTransferConfirmation;

    [ObservableProperty]
    public partial string TransferTargetText { get; private set; } = null!;

    [ObservableProperty]
    public partial string TransferTargetName { get; private set; } = null!;

    public string TransferTargetInitials => ChatFormatting.Initials(TransferTargetName);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTransferPicker))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmTransferCommand), nameof(ConfirmAssignOtherCommand))]
    public partial bool ShowTransferConfirmation { get; private set; }
}
