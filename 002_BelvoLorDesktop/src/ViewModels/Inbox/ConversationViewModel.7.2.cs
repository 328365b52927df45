using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.TeamChat;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// One open conversation and its side panel. Details load only while the
/// details tab is shown and the shell is not paused.
/// </summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    /// <summary>Whether the conversation detail side panel is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidePanelToggleToolTip), nameof(ShowDetails), nameof(ShowCopilot))]
    private bool _isSidePanelOpen;

    /// <summary>Side-panel tab selected by the user; unavailable tabs collapse to details.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ActiveSidePanelTab),
        nameof(IsDetailsTab),
        nameof(IsCopilotTab),
        nameof(ShowDetails),
        nameof(ShowCopilot))]
    private SidePanelTab _sidePanelTab = SidePanelTab.Details;

    /// <summary>
    /// The user's choice stays in SidePanelTab; Copilot is active only while OffersCopilot holds,
    /// otherwise Details shows, so the choice returns once Copilot is offered again.
    /// </summary>
    public SidePanelTab ActiveSidePanelTab =>
        SidePanelTab == SidePanelTab.Copilot && OffersCopilot
            ? SidePanelTab.Copilot
            : SidePanelTab.Details;

    public bool IsDetailsTab => ActiveSidePanelTab == SidePanelTab.Details;

    public bool IsCopilotTab => ActiveSidePanelTab == SidePanelTab.Copilot;

    public bool ShowDetails => IsSidePanelOpen && IsDetailsTab;

    public bool ShowCopilot => IsSidePanelOpen && IsCopilotTab;

    public string SidePanelToggleToolTip => IsSidePanelOpen ? L.SidePanelHide : L.SidePanelShow;

    /// <summary>The density the view reports back: compact means the Close
    /// action lives in the menu instead of the header bar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCloseInBar), nameof(ShowCloseInMenu))]
    private bool _isHeaderCompact;

    /// <summary>
    /// When Close is offered, exactly one of the bar and menu placements is true, chosen by the
    /// header density the view reports.
    /// </summary>
    public bool ShowCloseInBar => OffersClose && !IsHeaderCompact;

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
        // Compare before assigning, or the event could never fire. SidePanelChanged is raised only
        // on a real change, while the load below is still tried on every call.
        bool changed = open != IsSidePanelOpen || tab != SidePanelTab;
        IsSidePanelOpen = open;
        SidePanelTab = tab;
        // Runs after both assignments so ShowDetails already reflects the new open state and tab.
        LoadDetailsIfShown();
        if (changed) SidePanelChanged?.Invoke(this, new SidePanelState(open, tab));
    }

    /// <summary>
    /// Starts the contact card and session loads while the details tab is
    /// visible and the shell is not paused.
    /// </summary>
    private void LoadDetailsIfShown()
    {
        // Nothing loads while hidden or paused. The CanExecute checks leave a command alone
        // whenever it refuses to run.
        if (!ShowDetails || _context.IsPaused) return;
        if (LoadContactCardCommand.CanExecute(null)) LoadContactCardCommand.Execute(null);
        if (ShowSessionCommand.CanExecute(null)) ShowSessionCommand.Execute(null);
    }

    /// <summary>
    /// Re-raises the derived tab and visibility states for changes that do not go through
    /// IsSidePanelOpen or SidePanelTab, whose own notifications cover those two.
    /// </summary>
    private void NotifySidePanelStates()
    {
        OnPropertyChanged(nameof(ActiveSidePanelTab));
        OnPropertyChanged(nameof(IsDetailsTab));
        OnPropertyChanged(nameof(IsCopilotTab));
        OnPropertyChanged(nameof(ShowDetails));
        OnPropertyChanged(nameof(ShowCopilot));
    }

    /// <summary>
    /// Raised with the channel id once the conversation was shared to a team
    /// channel.
    /// </summary>
    public event EventHandler<string>? SharedToTeam;

    /// <summary>
    /// The note posted together with the conversation; it is trimmed before
    /// sending and may hold at most 10000 characters.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShareToTeamCommand))]
    private string _teamShareNote = string.Empty;

    [ObservableProperty]
    public partial bool IsTeamShareLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsTeamShareEmpty { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShareToTeamCommand))]
    public partial bool IsTeamSharing { get; private set; }

    /// <summary>Outcome shown next to the action; null until one is known.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTeamShareResult))]
    public partial string? TeamShareResult { get; private set; }

    public bool HasTeamShareResult => TeamShareResult is not null;

    /// <summary>Conditions the share icon is shown at: this conversation is
    /// on screen, the seat offers Team Chat, and it is not locked here.</summary>
    public bool OffersTeamShare =>
        Conversation is not null && !_context.IsLiteSeat && !_context.IsLocked("team_chat");

    /// <summary>
    /// The 10000 limit is checked on the untrimmed note, so trailing spaces count toward it.
    /// Sharing is also blocked until a channel is picked and while a send is in flight.
    /// </summary>
    public bool CanShareToTeam =>
        OffersTeamShare && _shareChannel is not null && !IsTeamSharing && TeamShareNote.Length <= 10000;

    [RelayCommand(CanExecute = nameof(OffersTeamShare))]
    private async Task OpenTeamShareAsync()
    {
        // Clears any previous outcome so a stale result is not shown with the fresh list.
        TeamShareResult = null;
        IsTeamShareLoading = true;
        IsTeamShareEmpty = false;
        try
        {
            // Only the first 100 channels are requested; archived ones are left out of the list.
            var page = await _context.Api.GetTeamChannelsAsync(null, 100);
            // Taken before the list is cleared so the earlier pick can be matched again by id.
            string? previous = _shareChannel?.Id;
            TeamShareChannels.Clear();
            _shareChannel = null;
            foreach (var channel in page.Items.Where(channel => !channel.IsArchived))
            {
                var item = new TeamShareChannelViewModel(channel.Id, TeamChannelItemViewModel.TitleOf(channel));
                TeamShareChannels.Add(item);
                // Restores the earlier selection if that channel is still listed; otherwise none
                // stays selected.
                if (item.Id == previous) SelectShareChannel(item);
            }

            IsTeamShareEmpty = TeamShareChannels.Count == 0;
        }
        catch (Exception exception)
        {
            FailTeamShare(exception);
        }
        finally
        {
            IsTeamShareLoading = false;
            // _shareChannel is a plain field and raises nothing, so the share command is refreshed
            // here, on success and failure alike.
            ShareToTeamCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void SelectTeamShareChannel(TeamShareChannelViewModel channel)
    {
        SelectShareChannel(channel);
        ShareToTeamCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanShareToTeam))]
    private async Task ShareToTeamAsync()
    {
        // Snapshot of the target, so a channel reload during the await cannot change where the
        // message goes or whose title is reported.
        var channel = _shareChannel;
        if (channel is null || Conversation is null) return;
        IsTeamSharing = true;
        try
        {
            string note = TeamShareNote.Trim();
            // A blank or whitespace-only note is sent as null, so the conversation is shared
            // without text.
            await _context.Api.SendTeamMessageAsync(channel.Id, note.Length > 0 ? note : null, Id, null);
            // The note is cleared only after a successful send; on failure it stays for a retry.
            TeamShareNote = string.Empty;
            TeamShareResult = L.TeamShared(channel.Title);
            SharedToTeam?.Invoke(this, channel.Id);
        }
        catch (Exception exception) { FailTeamShare(exception); }
        finally { IsTeamSharing = false; }
    }

    private void SelectShareChannel(TeamShareChannelViewModel channel)
    {
        _shareChannel = channel;
        // Marks exactly this instance as selected and all others as not, by reference rather than
        // by id.
        foreach (var item in TeamShareChannels) item.IsSelected = ReferenceEquals(item, channel);
    }

    private void FailTeamShare(Exception exception)
    {
        // This error locks Team Chat here, so OffersTeamShare turns false and the share icon
        // disappears. The error is still reported either way.
        if (exception is ApiException { Code: "ERR_FEATURE_NOT_AVAILABLE" })
            _context.Lock("team_chat");
        _context.Report(exception);
    }

    /// <summary>Chosen target after the confirmation step.</summary>
    public event EventHandler? TransferPicked;

    /// <summary>Filter text for the directory search (transfer / assign).</summary>
    [ObservableProperty]
    private string _transferSearchText = string.Empty;

    [ObservableProperty]
    public partial bool IsTeamLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsTeamEmpty { get; private set; }

    /// <summary>Whether departments are offered at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDepartments))]
    public partial bool HasDepartments { get; private set; }

    /// <summary>Transfer picker visibility.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTransferPicker))]
    public partial bool IsTransferDialogOpen { get; private set; }

    /// <summary>
    /// Assign-within-the-cell mode for a pending conversation: departments
    /// stay away.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferDialogTitle), nameof(ShowDepartments))]
    public partial bool IsAssignOnly { get; private set; }

    /// <summary>
    /// Assign-only mode shows its own title for the same dialog.
    /// </summary>
    public string TransferDialogTitle => IsAssignOnly ? L.AssignOther : L.TransferDialogTitle;

    /// <summary>Departments as a transfer scope; assignment stays cell-only.</summary>
    public bool ShowDepartments => HasDepartments && !IsAssignOnly;

    /// <summary>
    /// The picker hides while the confirmation step is shown, even though the dialog stays open.
    /// </summary>
    public bool ShowTransferPicker => IsTransferDialogOpen && !ShowTransferConfirmation;

    /// <summary>The chosen service line, for the confirmation step.</summary>
    [ObservableProperty]
    public partial string? TransferTargetText { get; private set; }

    /// <summary>The chosen operator's name, for the confirmation step.</summary>
    [ObservableProperty]
    public partial string? TransferTargetName { get; private set; }

    public string? TransferTargetInitials => ChatFormatting.Initials(TransferTargetName);

    /// <summary>Confirmation step before <see cref="TransferPicked"/> runs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTransferPicker))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmTransferCommand), nameof(ConfirmAssignOtherCommand))]
    public partial bool ShowTransferConfirmation { get; private set; }
}
