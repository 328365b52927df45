/*
 * Builds the inbox list's control tree in code, with every value coming from bindings against the
 * view's DataContext, so the view model's property and command names must match the binding paths
 * used here. InitializeComponent stacks the search box, the view bar and the list into three grid
 * rows, and each builder places itself through its own Grid.Row value. The list layers its
 * scrolling rows, the loading placeholders, the empty state and a thin progress bar in one cell,
 * and view model flags decide which of them show. Each conversation row reuses the shared row
 * template and appends a status line to it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

public partial class InboxView
{
    /// <summary>
    /// Search on top, then the view picker with its counts and the Mine switch, then the rows with
    /// "load more" under them; the empty state and the loading placeholders take the rows' place.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        root.Children.Add(BuildSearch());
        root.Children.Add(BuildViewBar());
        root.Children.Add(BuildList());
        Content = root;
    }

    /// <summary>
    /// Binds the property to the resource's observable rather than reading the resource once, so
    /// the control picks up a new value whenever the resource changes.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    private static Control BuildSearch()
    {
        // Takes row 0 of the root grid by default; the two-way binding writes edits back into
        // SearchText.
        var search = new TextBox
        {
            Classes = { "areaSearch" },
            Margin = new Thickness(12, 12, 12, 6),
            Watermark = L.InboxSearch,
            [!TextBox.TextProperty] = new Binding("SearchText") { Mode = BindingMode.TwoWay },
        };
        ToolTip.SetTip(search, L.SearchShortcut);
        // Gives screen readers the same label that the watermark shows.
        AutomationProperties.SetName(search, L.InboxSearch);
        return search;
    }

    private static Control BuildViewBar()
    {
        // Lists the Filters collection and writes the chosen entry back to SelectedFilter; the
        // item template only applies to FilterOption items.
        var picker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Filters"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedFilter") { Mode = BindingMode.TwoWay },
            ItemTemplate = new FuncDataTemplate<FilterOption>((_, _) =>
            {
                // The badge shows the item's Count and hides while HasCount is false, so a view
                // with no count shows just its label.
                var count = new Border
                {
                    Classes = { "badge" },
                    Margin = new Thickness(6, 0, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("HasCount"),
                    Child = new TextBlock { FontSize = 10, [!TextBlock.TextProperty] = new Binding("Count") },
                };
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") }, count },
                };
            }),
        };
        AutomationProperties.SetName(picker, L.InboxViewPick);
        ToolTip.SetTip(picker, L.InboxViewPick);

        // Sits in column 1, which is sized Auto, so the picker in the star column 0 takes the rest
        // of the width.
        var mine = new ToggleButton
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(6, 0, 0, 0),
            Content = L.FilterMine,
            [!ToggleButton.IsCheckedProperty] = new Binding("IsMine") { Mode = BindingMode.TwoWay },
        };
        BindResource(mine, StyledElement.ThemeProperty, "SecondaryButton");
        ToolTip.SetTip(mine, L.FilterMineToolTip);

        // Second row of the bar, spanning both columns, so the ViewText line runs under both the
        // picker and the switch.
        var total = new TextBlock
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnSpanProperty] = 2,
            Margin = new Thickness(0, 4, 0, 0),
            Classes = { "caption" },
            [!TextBlock.TextProperty] = new Binding("ViewText"),
        };
        // Places itself in row 1 of the root grid.
        return new Grid
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(12, 0, 12, 6),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children = { picker, mine, total },
        };
    }

    private static Control BuildList()
    {
        // Each Items entry is built through BuildRow, and the template only matches
        // ConversationItemViewModel items.
        var rows = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
            ItemTemplate = new FuncDataTemplate<ConversationItemViewModel>((_, _) => BuildRow()),
        };
        // Sits inside the scroll viewer after the rows, so it is reached by scrolling to the end;
        // it hides while HasMore is false.
        var loadMore = new Button
        {
            Content = L.LoadMore,
            Margin = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Button.CommandProperty] = new Binding("LoadMoreCommand"),
            [!Visual.IsVisibleProperty] = new Binding("HasMore"),
        };
        BindResource(loadMore, StyledElement.ThemeProperty, "SecondaryButton");

        // Four fixed placeholder lines, shown while ShowPlaceholders is true in place of the rows.
        var placeholders = new StackPanel { Margin = new Thickness(12), Spacing = 14, [!Visual.IsVisibleProperty] = new Binding("ShowPlaceholders") };
        for (var i = 0; i < 4; i++)
            placeholders.Children.Add(new TextBlock { Classes = { "secondary" }, Text = L.LoadingPlaceholder });

        // Both the text and the command come from the view model, so the empty state's action is
        // set by the view model.
        var emptyAction = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            [!ContentControl.ContentProperty] = new Binding("EmptyActionText"),
            [!Button.CommandProperty] = new Binding("EmptyActionCommand"),
        };
        BindResource(emptyAction, StyledElement.ThemeProperty, "LinkButton");
        var empty = new StackPanel
        {
            Margin = new Thickness(16, 32),
            Spacing = 6,
            [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
            Children =
            {
                new TextBlock { Classes = { "bodyStrong" }, Text = L.InboxEmpty, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                new TextBlock { Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, [!TextBlock.TextProperty] = new Binding("EmptyHint") },
                emptyAction,
            },
        };

        // MinHeight is zeroed so that nothing raises the bar above its 2-pixel Height; it is
        // pinned to the top of the list area.
        var progress = new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2, VerticalAlignment = VerticalAlignment.Top, [!Visual.IsVisibleProperty] = new Binding("IsLoading") };
        // A Panel draws all of its children in the same cell, later ones on top, so the
        // placeholders, the empty state and the progress bar cover the scroll viewer whenever
        // their flags show them. Row 2 is the star row, so the list fills the height left under
        // the search box and the bar.
        return new Panel
        {
            [Grid.RowProperty] = 2,
            Children =
            {
                new ScrollViewer { Content = new StackPanel { Children = { rows, loadMore } } },
                placeholders,
                empty,
                progress,
            },
        };
    }

    /// <summary>
    /// The row of ConversationRowTemplate.Build (name and preview, the whole row opening the
    /// conversation) with a line of status, priority, time, presence and unread count under it.
    /// </summary>
    private static Control BuildRow()
    {
        // Build must return a Button whose Content is a Border holding a StackPanel; the casts
        // here and below depend on that shape and throw if it differs.
        var button = (Button)ConversationRowTemplate.Build(NoServices.Instance);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Stretching both the button and its content lets the status line's star column push the
        // time and unread badge to the right edge.
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ((Border)button.Content!).BindClass("marked", new Binding("IsOpen"), null!);
        // The Border above takes the marked class while the row's IsOpen is true. The status line
        // is appended to this panel, so it lands under the name and preview lines.
        var lines = (StackPanel)((Border)button.Content!).Child!;

        // An 8 by 8 border with a corner radius of 4 draws as a round dot, and its colour is
        // converted from the Presence value.
        var presence = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding("Presence") { Converter = AppConverters.VisitorPresenceBrush },
        };
        // Shown only while HasPriority is true, and coloured by the WarnBrush resource.
        var priority = new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("PriorityText"), [!Visual.IsVisibleProperty] = new Binding("HasPriority") };
        BindResource(priority, TextBlock.ForegroundProperty, "WarnBrush");
        // The unread badge hides while HasUnread is false.
        var unread = new Border
        {
            Classes = { "badge" },
            [!Visual.IsVisibleProperty] = new Binding("HasUnread"),
            Child = new TextBlock { FontSize = 10, [!TextBlock.TextProperty] = new Binding("UnreadCount") },
        };
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                presence,
                new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("StatusText") },
                priority,
            },
        };
        // Column 1 is sized Auto, so time and unread keep their natural width while the left group
        // takes the star column.
        var right = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("TimeText") }, unread },
        };
        // The top margin of 2 separates the status line from the preview above it.
        lines.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2, 0, 0), Children = { left, right } });
        return button;
    }

    /// <summary>The closure's builders look up nothing: resources are bound dynamically.</summary>
    private sealed class NoServices : IServiceProvider
    {
        /// <summary>
        /// A single shared instance serves every row, because the provider holds no state.
        /// </summary>
        public static readonly NoServices Instance = new();

        /// <summary>
        /// Returns null for every service type.
        /// </summary>
        public object? GetService(Type serviceType) => null;
    }
}
