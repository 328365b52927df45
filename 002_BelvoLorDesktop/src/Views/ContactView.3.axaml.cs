using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Toolkit.Uwp.Notifications;
using BelvoLor.Client;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelvoLor.Desktop.Views;

public partial class ContactView : UserControl
{
    /// <summary>
    /// Builds one contact row. Bindings have no explicit source, so they resolve against the row's
    /// DataContext, which must expose OpenCommand, DisplayName, Ticket and LastSeen.
    /// </summary>
    private static Control BuildContactRow()
    {
        var button = new Button();
        button.Classes.Add("rowButton");
        // The theme comes from a resource lookup that updates when the resource changes, instead
        // of being read once when the row is built.
        button.Bind(StyledElement.ThemeProperty, button.GetResourceObservable("SubtleButton"));
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        // A button whose content is a layout panel has no text to read out, so screen readers are
        // given the contact name.
        button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));

        var row = new Border();
        row.Classes.Add("listRow");
        button.Content = row;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 10
        };
        row.Child = grid;

        var title = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Classes.Add("itemTitle");
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(title);

        var ticketBorder = new Border();
        Grid.SetColumn(ticketBorder, 1);
        ticketBorder.Classes.Add("ticketValue");
        var ticketText = new TextBlock();
        ticketText.Bind(TextBlock.TextProperty, new Binding("Ticket"));
        ticketBorder.Child = ticketText;
        grid.Children.Add(ticketBorder);

        var caption = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(caption, 2);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("LastSeen"));
        grid.Children.Add(caption);

        return button;
    }
}
