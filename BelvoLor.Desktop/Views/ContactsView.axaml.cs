/*
 * Builds the contacts screen in code. A fixed 320-pixel left column holds search, sort and the
 * contact list. A star column on the right shows either the opened contact or a prompt to pick
 * one. The view keeps no fields of its own: visibility, text and selection all come from bindings
 * on its data context (HasSelection, Selected, SearchText, SortIndex, Items and the IsEmpty,
 * IsNoMatch, HasError and IsLoading flags). Each contact row opens its contact through a command
 * read from the list's view model, passing its own item as the parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Contacts;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The contacts section: the list with its search and sort on the left, the opened contact's
/// screen (<see cref="ContactView"/>) on the right.
/// </summary>
public partial class ContactsView : UserControl
{
    public ContactsView()
    {
        // The whole tree is built by the method below and assigned to Content.
        InitializeComponent();
    }

    /// <summary>
    /// Column 1 holds two overlapping children, the contact screen wrapper and the prompt.
    /// HasSelection and !HasSelection make exactly one of them visible at a time.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*") };
        root.Children.Add(BuildList());
        // The visibility is read on a wrapper, against the list: on the view itself it would be read
        // against the selected contact, which is null when none is selected.
        root.Children.Add(new Panel
        {
            [Grid.ColumnProperty] = 1,
            [!IsVisibleProperty] = new Binding("HasSelection"),
            Children = { new ContactView { [!DataContextProperty] = new Binding("Selected") } }
        });
        root.Children.Add(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "secondary" },
            Text = L.ContactSelect,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("!HasSelection")
        });
        Content = root;
    }

    private static Control BuildList()
    {
        // Row 0 sizes to the search and sort tools, and row 1 takes the remaining height for the
        // list body.
        var list = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        var border = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = list };
        // The divider brush is bound to a resource observable instead of being read once, so it
        // follows a later change of that resource.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DividerBrush"));

        var tools = new StackPanel { Margin = new Thickness(12), Spacing = 8 };
        tools.Children.Add(new TextBox
        {
            Classes = { "areaSearch" },
            Watermark = L.ContactsSearch,
            [AutomationProperties.NameProperty] = L.ContactsSearch,
            [ToolTip.TipProperty] = L.SearchShortcut,
            [!TextBox.TextProperty] = new Binding("SearchText") { Mode = BindingMode.TwoWay }
        });
        // SortIndex is an index into this array: 0 is newest and 1 is score. The array order and
        // the view model's meaning for each index must stay in step.
        tools.Children.Add(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { L.ContactsSortNewest, L.ContactsSortScore },
            [AutomationProperties.NameProperty] = L.ContactsSort,
            [ToolTip.TipProperty] = L.ContactsSort,
            [!ComboBox.SelectedIndexProperty] = new Binding("SortIndex") { Mode = BindingMode.TwoWay }
        });
        list.Children.Add(tools);

        // All children of this panel share one cell and overlay each other. The list, the three
        // empty states and the progress bar each show by their own flag, and the bar, pinned to
        // the top, draws over the list while loading.
        var body = new Panel { [Grid.RowProperty] = 1 };
        body.Children.Add(new ScrollViewer
        {
            Content = new ItemsControl
            {
                Margin = new Thickness(6, 0),
                [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
                ItemTemplate = new FuncDataTemplate<ContactItemViewModel>((_, _) => BuildContactRow())
            }
        });
        body.Children.Add(EmptyState(L.ContactsEmpty, L.ContactsEmptyHint, "IsEmpty"));
        body.Children.Add(EmptyState(L.ContactsNoMatch, L.ContactsNoMatchHint, "IsNoMatch"));
        // With no title and no static hint, the error state shows a single line whose text is
        // bound to ErrorText.
        body.Children.Add(EmptyState(null, null, "HasError", "ErrorText"));
        body.Children.Add(new ProgressBar
        {
            VerticalAlignment = VerticalAlignment.Top,
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
            [!IsVisibleProperty] = new Binding("IsLoading")
        });
        list.Children.Add(body);
        return border;
    }

    /// <summary>A centred title and hint, shown by its flag; with a path the hint is bound.</summary>
    internal static Control EmptyState(string? title, string? hint, string visibilityPath, string? hintPath = null)
    {
        // The flag path switches the whole block on and off. A null title adds no title line at
        // all, so the block is then only the hint.
        var panel = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding(visibilityPath)
        };
        if (title is not null)
        {
            panel.Children.Add(new TextBlock { Classes = { "bodyStrong" }, Text = title, TextAlignment = TextAlignment.Center });
        }
        // The static hint is set first. When hintPath is given, the binding replaces that value,
        // so a bound hint ignores the hint argument.
        var text = new TextBlock { Classes = { "secondary" }, Text = hint, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        if (hintPath is not null)
        {
            text.Bind(TextBlock.TextProperty, new Binding(hintPath));
        }
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>
    /// Builds one contact row over a <see cref="ContactItemViewModel"/>. The open command sits on
    /// the list's view model, reached through the ItemsControl, with the row as its parameter.
    /// </summary>
    private static Control BuildContactRow()
    {
        var button = new Button();
        button.Classes.Add("rowButton");
        button.Bind(StyledElement.ThemeProperty, button.GetResourceObservable("SubtleButton"));
        // The binding climbs to the nearest ItemsControl ancestor and reads OpenCommand from that
        // control's DataContext. If a row were hosted outside an ItemsControl, the ancestor would
        // not be found and the button would have no command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty binding passes the row's own data context, its ContactItemViewModel, as the
        // command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // A button whose content is a layout panel has no text to read out, so screen readers are
        // given the contact name, with its presence.
        button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var row = new Border();
        row.Classes.Add("listRow");
        // The marked class is toggled by IsOpen, so the row of the contact currently open is
        // styled apart from the rest.
        row.BindClass("marked", new Binding("IsOpen"), null!);
        button.Content = row;

        // Row 0 has three columns: presence dot, name taking the remaining width, and type chip.
        // Row 1 holds the caption.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10
        };
        row.Child = grid;

        var dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center
        };
        // When HasPresence is false, the dot is hidden and takes no space in its Auto column.
        dot.Bind(IsVisibleProperty, new Binding("HasPresence"));
        dot.Bind(Border.BackgroundProperty, new Binding("Presence") { Converter = AppConverters.VisitorPresenceBrush });
        dot.Bind(ToolTip.TipProperty, new Binding("PresenceToolTip"));
        grid.Children.Add(dot);

        // The name sits in the star column; trimming with an ellipsis lets a long name give way to
        // the type chip in the Auto column.
        var title = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Classes.Add("itemTitle");
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(title);

        var typeChip = new Border();
        Grid.SetColumn(typeChip, 2);
        typeChip.Classes.Add("ticketValue");
        // The chip is hidden when HasType is false, and its text comes from TypeText.
        typeChip.Bind(IsVisibleProperty, new Binding("HasType"));
        var typeText = new TextBlock();
        typeText.Bind(TextBlock.TextProperty, new Binding("TypeText"));
        typeChip.Child = typeText;
        grid.Children.Add(typeChip);

        var caption = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetRow(caption, 1);
        Grid.SetColumn(caption, 1);
        // The caption starts in column 1 and spans the name and chip columns, so it lines up under
        // the name rather than under the dot.
        Grid.SetColumnSpan(caption, 2);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        grid.Children.Add(caption);

        return button;
    }
}
