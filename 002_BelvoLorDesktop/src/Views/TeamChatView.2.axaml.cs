using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using BelvoLor.Desktop.ViewModels.TeamChat;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
    /// <summary>
    /// Builds the template for each channel entry; content is the same regardless of which channel
    /// it shows.
    /// </summary>
    private static IDataTemplate CreateChannelItemTemplate()
    {
        // The channel and name scope arguments are ignored, so bindings must supply per-channel
        // values.
        return new FuncDataTemplate<TeamChannelItemViewModel>(
            (channel, nameScope) => CreateChannelItemContent());
    }
}
