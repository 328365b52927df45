/*
 * Builds, in code, the two item templates for people lists in the team chat view: a clickable
 * member row and a checkbox row for picking members. Each template binds its controls to the
 * item's DisplayName and Initials, and the member row also binds Email and HasEmail. Commands come
 * from the view model of the enclosing ItemsControl, and the item itself is passed as the command
 * parameter. Both templates draw a round avatar whose colour the AvatarBrush converter derives
 * from the display name.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.TeamChat;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
    /// <summary>
    /// Inside an item template the DataContext is the item, so list-level commands are reached by
    /// walking up to the nearest ItemsControl and reading its DataContext. For example,
    /// "OpenDirectChatCommand" becomes the path "DataContext.OpenDirectChatCommand".
    /// </summary>
    private static Binding AncestorViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

    private static FuncDataTemplate<object> CreateMemberRowTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("rowButton");
            button.Bind(ThemeProperty, new DynamicResourceExtension("SubtleButton"));
            button.Bind(Button.CommandProperty, AncestorViewModelBinding("OpenDirectChatCommand"));
            // An empty Binding yields the row's own data item, so the command receives the member
            // that was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("36,*"),
                Margin = new Thickness(4, 6, 4, 6)
            };

            var avatar = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(14)
            };
            avatar.Classes.Add("avatar");
            avatar.Bind(Border.BackgroundProperty, new Binding("DisplayName") { Converter = AppConverters.AvatarBrush });

            var initials = new TextBlock { FontSize = 11 };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            avatar.Child = initials;
            grid.Children.Add(avatar);

            var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(details, 1);

            var title = new TextBlock { FontSize = 13 };
            title.Classes.Add("itemTitle");
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            details.Children.Add(title);

            var caption = new TextBlock();
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Email"));
            // Hiding the caption when HasEmail is false keeps rows without an email from showing
            // an empty second line.
            caption.Bind(IsVisibleProperty, new Binding("HasEmail"));
            details.Children.Add(caption);

            grid.Children.Add(details);
            button.Content = grid;
            return button;
        });

    private static FuncDataTemplate<object> CreateMemberPickerTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var checkBox = new CheckBox { Margin = new Thickness(4, 2, 4, 2) };
            // This is one-way because a click only runs the toggle command, so the checked mark
            // always reflects the view model's IsSelected.
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.OneWay });
            // CheckBox inherits from Button through ToggleButton, so the Button command properties
            // apply to it.
            checkBox.Bind(Button.CommandProperty, AncestorViewModelBinding("ToggleMemberSelectionCommand"));
            checkBox.Bind(Button.CommandParameterProperty, new Binding());
            checkBox.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var avatar = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12)
            };
            avatar.Classes.Add("avatar");
            avatar.Bind(Border.BackgroundProperty, new Binding("DisplayName") { Converter = AppConverters.AvatarBrush });

            var initials = new TextBlock { FontSize = 10 };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            avatar.Child = initials;
            row.Children.Add(avatar);

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            row.Children.Add(name);

            checkBox.Content = row;
            return checkBox;
        });
}
