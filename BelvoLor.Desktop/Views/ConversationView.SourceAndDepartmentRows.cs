/*
 * Builds, in code, the buttons used as item visuals in two lists: a wrapping link for a copilot
 * source, and a department row with a coloured initials avatar, a trimmed name and an optional
 * member caption. Each button takes its item as DataContext, passes that whole item as its command
 * parameter, and finds its command on the DataContext of an enclosing ItemsControl. Both controls
 * therefore only work once they are placed inside such a list.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.ViewModels.Inbox;
using System;
using System.Net.NetworkInformation;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    private static Button BuildCopilotSourceLink()
    {
        var button = new Button
        {
            Padding = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Bind(StyledElement.ThemeProperty, button.GetResourceObservable("LinkButton"));
        button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        // AncestorLevel 2 skips the nearest ItemsControl and uses the second one up, so the source
        // list must sit inside another ItemsControl whose DataContext has
        // ShowCopilotSourceCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ShowCopilotSourceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
                AncestorLevel = 2
            }
        });
        // An empty path binds the item itself, so the command receives the whole source entry
        // rather than just its label.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        button.Content = text;

        return button;
    }

    private static Button BuildDepartmentRow()
    {
        var button = new Button();
        button.Classes.Add("rowButton");
        button.Bind(StyledElement.ThemeProperty, button.GetResourceObservable("SubtleButton"));
        // Level 1 is the nearest ItemsControl, which is the list holding the department rows.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectDepartmentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
                AncestorLevel = 1
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var row = new Border();
        row.Classes.Add("listRow");

        // The Auto column fits the 28-pixel avatar, and the star column gives the text the rest of
        // the width, which the name's ellipsis trimming relies on.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8
        };
        row.Child = grid;

        var avatar = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(6)
        };
        avatar.Classes.Add("avatar");
        // The avatar colour comes from Name through a converter, while the text inside it comes
        // from Initials.
        avatar.Bind(Border.BackgroundProperty, new Binding("Name") { Converter = AppConverters.AvatarBrush });

        var initials = new TextBlock { FontSize = 11 };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        grid.Children.Add(avatar);

        var details = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(name);

        var caption = new TextBlock();
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("MembersText"));
        // When HasMembersText is false the caption is hidden, leaving only the name centred beside
        // the avatar.
        caption.Bind(Visual.IsVisibleProperty, new Binding("HasMembersText"));
        details.Children.Add(caption);

        grid.Children.Add(details);
        button.Content = row;

        return button;
    }
}
