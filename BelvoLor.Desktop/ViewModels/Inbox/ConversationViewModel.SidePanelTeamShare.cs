using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.ViewModels.TeamChat;
using BelvoLor.Desktop.Localization;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// A conversation list item and the state of the open dialog.
/// </summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{



    public bool IsDetailsTab => ActiveSidePanelTab == SidePanelTab.Details;

    public bool IsCopilotTab => ActiveSidePanelTab == SidePanelTab.Copilot;

    public bool ShowDetails => IsSidePanelOpen && IsDetailsTab;

    public bool ShowCopilot => IsSidePanelOpen && IsCopilotTab;

    public string SidePanelToggleToolTip =>
        IsSidePanelOpen ? L.SidePanelHide : L.SidePanelShow;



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



    [ObservableProperty]
    public partial bool IsTeamShareLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsTeamShareEmpty { get; private set; }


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
        TeamShareNote.Length <= BelvoLorApi.MaxTeamMessageLength;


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




    [ObservableProperty]
    public partial bool IsTeamLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsTeamEmpty { get; private set; }



    /// <summary>
    /// True for "assign to someone else": the picker shows colleagues instead of departments,
    /// and the chosen colleague takes the chat rather than just seeing it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TransferDialogTitle),
         nameof(ShowDepartments))]
    public partial bool IsAssignOnly { get; private set; }


    /// <summary>A tenant without a departments tree has no second level to show.</summary>
    public bool ShowDepartments => HasDepartments && !IsAssignOnly;


    [ObservableProperty]
    public partial string TransferTargetText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string TransferTargetName { get; private set; } = string.Empty;

    public string TransferTargetInitials => ChatFormatting.Initials(TransferTargetName);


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
    [NotifyCanExecuteChangedFor(nameof(ShareToTeamCommand))]
    public partial bool IsTeamSharing { get; private set; }

    /// <summary>Outcome shown next to the action; null until one is known.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTeamShareResult))]
    public partial string? TeamShareResult { get; private set; }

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
            var page = await _context.Api.GetTeamChannelsAsync(null, BelvoLorApi.MaxTeamPageSize);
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

    /// <summary>Whether departments are offered at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDepartments))]
    public partial bool HasDepartments { get; private set; }

    /// <summary>Transfer picker visibility.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTransferPicker))]
    public partial bool IsTransferDialogOpen { get; private set; }

    /// <summary>
    /// Assign-only mode shows its own title for the same dialog.
    /// </summary>
    public string TransferDialogTitle => IsAssignOnly ? L.AssignOther : L.TransferDialogTitle;

    /// <summary>
    /// The picker hides while the confirmation step is shown, even though the dialog stays open.
    /// </summary>
    public bool ShowTransferPicker => IsTransferDialogOpen && !ShowTransferConfirmation;

    /// <summary>Confirmation step before <see cref="TransferPicked"/> runs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTransferPicker))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmTransferCommand), nameof(ConfirmAssignOtherCommand))]
    public partial bool ShowTransferConfirmation { get; private set; }
}
