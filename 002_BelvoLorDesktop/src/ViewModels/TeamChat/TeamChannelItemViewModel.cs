using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>A team channel as the lists show it.</summary>
public sealed partial class TeamChannelItemViewModel : ViewModelBase
{
    /// <summary>
    /// A direct chat is named after the other person, a group after itself; either falls back to
    /// a placeholder when the server sent no name.
    /// </summary>
    public static string TitleOf(TeamChannel channel) => channel.IsDirect
        ? channel.Peer?.DisplayName is { Length: > 0 } peer ? peer : L.TeamUnknownPerson
        : channel.Name is { Length: > 0 } name ? name : L.TeamUnnamedChannel;
}
