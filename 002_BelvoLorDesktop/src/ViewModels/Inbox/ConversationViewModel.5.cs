using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase
{
    /// <summary>
    /// Subscribers receive the new SidePanelState whenever the side panel changes.
    /// </summary>
    public event EventHandler<SidePanelState>? SidePanelChanged;
}
