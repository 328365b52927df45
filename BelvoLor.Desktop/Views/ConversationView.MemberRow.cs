/*
 * Builds, in code, one clickable member row whose parts all bind to the item in the row's
 * DataContext. The left column holds a round avatar with initials and a presence dot laid over it,
 * and the right column holds the name, the email and a line of status captions. Clicking runs the
 * ancestor list's command with that item as its parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    /// <summary>
    /// Each call returns a new, unshared control tree whose bindings have no source of their own.
    /// They resolve against whatever DataContext the button inherits.
    /// </summary>
    private static Button BuildMemberRow()
    {
        var button = new Button();
        button.Classes.Add("rowButton");
        // Binding to the resource observable re-applies the theme if the SubtleButton resource
        // changes or is found only once the button joins the visual tree.
        button.Bind(ThemeProperty, button.GetResourceObservable("SubtleButton"));
        // The command comes from the DataContext of the nearest ItemsControl ancestor, so the row
        // only gets a command once it sits inside an ItemsControl whose DataContext exposes
        // SelectTransferCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTransferCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty Binding is the DataContext itself, so the command receives the whole row item.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Screen readers get AutomationName instead of the text nested inside the row.
        button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var row = new Border();
        row.Classes.Add("listRow");
        button.Content = row;

        // The Auto column takes only the avatar's width and the star column takes the rest, so
        // long text trims rather than squeezing the avatar.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8
        };
        row.Child = grid;

        // A Panel stacks its children in the same spot, so the presence dot, added second, is
        // drawn over the avatar.
        var avatarHost = new Panel { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(avatarHost);

        // A radius of 14 is half of 28, which makes the border a circle.
        var avatar = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14)
        };
        avatar.Classes.Add("avatar");
        avatar.Bind(Border.BackgroundProperty, new Binding("DisplayName") { Converter = AppConverters.AvatarBrush });
        avatarHost.Children.Add(avatar);

        var initials = new TextBlock { FontSize = 11 };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;

        // A radius of 6 is just over half of 11, so the corners meet and the dot stays round.
        var presence = new Border
        {
            Width = 11,
            Height = 11,
            CornerRadius = new CornerRadius(6)
        };
        presence.Classes.Add("presence");
        // The dot and the presence text share HasPresence, so they appear and disappear together.
        presence.Bind(IsVisibleProperty, new Binding("HasPresence"));
        presence.Bind(Border.BackgroundProperty, new Binding("Member.Presence") { Converter = AppConverters.TeamPresenceBrush });
        avatarHost.Children.Add(presence);

        var details = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        details.Children.Add(name);

        var subtitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Email"));
        // When HasEmail is false the caption takes no space, and the status line moves up.
        subtitle.Bind(IsVisibleProperty, new Binding("HasEmail"));
        details.Children.Add(subtitle);

        // The wrap panel moves the open-conversations caption to a new line when the row is too
        // narrow for both captions.
        var status = new WrapPanel { Orientation = Orientation.Horizontal };
        details.Children.Add(status);

        // The right margin of 8 only separates the presence text from the open-conversations text
        // in the wrap panel.
        var presenceText = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
        presenceText.Classes.Add("caption");
        presenceText.Bind(TextBlock.TextProperty, new Binding("PresenceText"));
        presenceText.Bind(IsVisibleProperty, new Binding("HasPresence"));
        status.Children.Add(presenceText);

        var openConversations = new TextBlock();
        openConversations.Classes.Add("caption");
        openConversations.Bind(TextBlock.TextProperty, new Binding("OpenConversationsText"));
        openConversations.Bind(IsVisibleProperty, new Binding("HasOpenConversations"));
        status.Children.Add(openConversations);

        return button;
    }
}
