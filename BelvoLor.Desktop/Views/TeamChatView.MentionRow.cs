/*
 * Builds, in code, the visual for one mention row and the panel that lays such rows out. The row
 * is a button whose command comes from the nearest ItemsControl's data context, and whose
 * parameter is the row's own item. Inside it, a bordered row holds a round avatar and a name,
 * bound to the item's DisplayName, Initials and IsSelected.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using BelvoLor.Desktop.Converters;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
    private static Control BuildMentionRow()
    {
        var button = new Button { Focusable = false };
        button.Classes.Add("rowButton");
        // The theme follows the SubtleButton resource as it changes; a value that isn't a
        // ControlTheme becomes null.
        button.Bind(StyledElement.ThemeProperty,
            button.GetResourceObservable("SubtleButton", value => value as ControlTheme));
        // The button's own DataContext is the row item, so the command is looked up on the
        // ancestor ItemsControl's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectMemberCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty-path binding passes the whole item as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));

        var row = new Border();
        row.Classes.Add("listRow");
        // Adds the "marked" class while IsSelected is true and removes it when false.
        row.BindClass("marked", new Binding("IsSelected"), null);
        button.Content = row;

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        row.Child = content;

        // A corner radius of 12 on a 24 by 24 box makes the avatar a circle.
        var avatar = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12)
        };
        avatar.Classes.Add("avatar");
        // The background brush is derived from DisplayName through the converter.
        avatar.Bind(Border.BackgroundProperty, new Binding("DisplayName")
        {
            Converter = AppConverters.AvatarBrush
        });
        content.Children.Add(avatar);

        var initials = new TextBlock { FontSize = 10 };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        content.Children.Add(name);

        return button;
    }

    /// <summary>
    /// A WrapPanel moves rows onto the next line when the width runs out.
    /// </summary>
    private static Panel BuildMentionPanel() => new WrapPanel();
}
