/*
 * Builds, in code rather than markup, the list-row templates for canned responses and knowledge
 * hits in the conversation view. Each template ignores its arguments and builds a fresh control
 * tree whose text all comes from bindings on the row's item. Both builders share CreateRowButton,
 * which turns a button into a subtle row whose command lives on the DataContext of the nearest
 * enclosing ItemsControl and whose parameter is the row's own item.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    /// <summary>
    /// Both template parameters are discarded, so every item gets the same tree and differs only
    /// through its bindings.
    /// </summary>
    internal static readonly FuncDataTemplate<object> CannedResponseTemplate =
        new((_, _) => BuildCannedResponseItem());

    internal static readonly FuncDataTemplate<object> KnowledgeHitTemplate =
        new((_, _) => BuildKnowledgeHitItem());

    private static Control BuildCannedResponseItem()
    {
        // The panel, not the button, is returned so the category header sits above the button and
        // outside its clickable area.
        var panel = new StackPanel();

        var categoryHeader = new TextBlock();
        categoryHeader.Classes.Add("caption");
        categoryHeader.Classes.Add("cannedCategory");
        categoryHeader.Bind(TextBlock.TextProperty, new Binding("Category"));
        categoryHeader.Bind(Visual.IsVisibleProperty, new Binding("ShowCategory"));
        panel.Children.Add(categoryHeader);

        var button = CreateRowButton("InsertCannedCommand", "Title");
        panel.Children.Add(button);

        var row = new Border();
        row.Classes.Add("listRow");
        // Toggles the marked style class while IsSelected is true, letting styles highlight the
        // chosen row.
        row.BindClass("marked", new Binding("IsSelected"), null!);
        button.Content = row;

        // The star column gives the texts all remaining width, while the Auto column sizes to the
        // shortcut text so it is never squeezed.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        row.Child = grid;

        var texts = new StackPanel { Spacing = 1 };
        grid.Children.Add(texts);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        // Wraps up to two lines, then trims the rest with an ellipsis.
        var preview = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        preview.Classes.Add("secondary");
        preview.Bind(TextBlock.TextProperty, new Binding("Preview"));
        texts.Children.Add(preview);

        var shortcut = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(shortcut, 1);
        shortcut.Classes.Add("caption");
        shortcut.Bind(TextBlock.TextProperty, new Binding("ShortcutText"));
        grid.Children.Add(shortcut);

        return panel;
    }

    private static Control BuildKnowledgeHitItem()
    {
        // Knowledge rows have no header, so the button itself is the template root.
        var button = CreateRowButton("ShowKnowledgeHitCommand", "Title");

        var row = new Border();
        row.Classes.Add("listRow");
        button.Content = row;

        var texts = new StackPanel { Spacing = 1 };
        row.Child = texts;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var subtitle = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Classes.Add("secondary");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The subtitle is hidden when HasDetail is false, so no empty second line takes space.
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        texts.Children.Add(subtitle);

        return button;
    }

    private static Button CreateRowButton(string commandName, string automationNamePath)
    {
        var button = new Button();
        button.Classes.Add("rowButton");
        // The theme follows the SubtleButton resource as it resolves or changes; a value that is
        // not a ControlTheme yields null.
        button.Bind(StyledElement.ThemeProperty, button.GetResourceObservable("SubtleButton", value => value as ControlTheme));
        // The button's own DataContext is the item, so the command is found on the list's
        // DataContext, e.g. "InsertCannedCommand" becomes the path
        // DataContext.InsertCannedCommand.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // An empty binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The content is a layout tree, so accessibility tools get a name from the item's Title
        // path instead.
        button.Bind(AutomationProperties.NameProperty, new Binding(automationNamePath));
        return button;
    }
}
