/*
 * Builds the visitors screen in code: a fixed list column on the left and a detail column on the
 * right, with every control bound by path to the DataContext rather than holding state of its own.
 * The list column stacks a header with a refresh button, an error bar and a body. In the body, the
 * item list, placeholder rows and empty notice share one Panel, and the view model's flags switch
 * between them. Clicking a row sends that item to the DataContext's OpenCommand, and the detail
 * column then shows the Selected object through a template that builds the header, start form and
 * session card. Brushes, icons and button themes are attached through WithResource, so they follow
 * resource changes instead of being read once.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Visitors;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The Visitors section: who is on the website now, and the open visitor's session and
/// start-conversation form. DataContext is the shell's <c>Visitors</c>.
/// </summary>
public partial class VisitorsView : UserControl
{
    public VisitorsView()
    {
        // The hand-written builder below creates the whole tree; the bindings set up there resolve
        // only once a DataContext reaches this control.
        InitializeComponent();
    }

    /// <summary>
    /// The list column is a fixed 320 pixels and the detail takes the rest; the loading bar lies
    /// over the top of both.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*") };
        WithResource(root, Panel.BackgroundProperty, "SurfaceBrush");
        root.Children.Add(BuildList());
        root.Children.Add(BuildDetailArea());
        root.Children.Add(new ProgressBar
        {
            [Grid.ColumnSpanProperty] = 2,
            VerticalAlignment = VerticalAlignment.Top,
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
            [!IsVisibleProperty] = new Binding("IsLoading")
        });
        Content = root;
    }

    /// <summary>
    /// Builds the left column. The returned Border draws only a one-pixel right edge as the
    /// divider, and because no column is set it lands in the root grid's column 0.
    /// </summary>
    private static Control BuildList()
    {
        // The header and error bar dock to the top, and the body, added last and undocked, fills
        // the rest, since a DockPanel's last child fills by default.
        var column = new DockPanel();
        var border = WithResource(new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = column
        }, Border.BorderBrushProperty, "DividerBrush");

        // The star column holds the title and the Auto column keeps the refresh button at its own
        // width on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(16, 12) };
        header.Children.Add(new TextBlock
        {
            Classes = { "title" },
            Text = L.SectionVisitors,
            VerticalAlignment = VerticalAlignment.Center,
            [AutomationProperties.HeadingLevelProperty] = 2
        });
        // The refresh button here and the error bar's Retry both run LoadCommand, so a retry is
        // simply another load.
        header.Children.Add(WithResource(new Button
        {
            [Grid.ColumnProperty] = 1,
            [!Button.CommandProperty] = new Binding("LoadCommand"),
            [ToolTip.TipProperty] = L.Refresh,
            [AutomationProperties.NameProperty] = L.Refresh,
            Content = WithResource(new PathIcon { Width = 18, Height = 18 }, PathIcon.DataProperty, "SemiIconRefresh")
        }, ThemeProperty, "IconButton"));
        // Top-docked children stack in the order they are added, so the header sits above the
        // error bar.
        DockPanel.SetDock(header, Dock.Top);
        column.Children.Add(header);

        // A failed reload keeps the list and says how old it is.
        var error = new Border
        {
            Classes = { "infobar", "error" },
            Padding = new Thickness(16, 8),
            [!IsVisibleProperty] = new Binding("HasError"),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("ErrorText") },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("AsOfText"),
                        [!IsVisibleProperty] = new Binding("AsOfText") { Converter = StringConverters.IsNotNullOrEmpty }
                    },
                    WithResource(new Button
                    {
                        Content = L.Retry,
                        [!Button.CommandProperty] = new Binding("LoadCommand")
                    }, ThemeProperty, "LinkButton")
                }
            }
        };
        DockPanel.SetDock(error, Dock.Top);
        column.Children.Add(error);

        // The body layers three children in one Panel: the scrolling list, the placeholder rows
        // and the empty notice. Only the IsEmpty, ShowPlaceholders and list state decide which is
        // seen, and any two that are visible at once are drawn over each other.
        var body = new Panel();
        // Each row's DataContext is a VisitorItemViewModel; the template ignores its arguments and
        // builds a fresh row whose bindings read that item.
        body.Children.Add(new ScrollViewer
        {
            Content = new ItemsControl
            {
                Margin = new Thickness(8, 0, 8, 8),
                [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
                ItemTemplate = new FuncDataTemplate<VisitorItemViewModel>((_, _) => BuildVisitorRow())
            }
        });
        body.Children.Add(BuildPlaceholders());
        // Shown on IsEmpty; its two texts are fixed localized strings, not bound.
        body.Children.Add(new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 4,
            [!IsVisibleProperty] = new Binding("IsEmpty"),
            Children =
            {
                new TextBlock { Classes = { "bodyStrong" }, Text = L.VisitorsEmpty, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Classes = { "caption" }, Text = L.VisitorsEmptyHint, TextWrapping = TextWrapping.Wrap }
            }
        });
        column.Children.Add(body);
        // The border is returned instead of the DockPanel, so the divider runs the full height of
        // the column.
        return border;
    }

    /// <summary>Grey rows while the first load takes longer than a moment.</summary>
    private static Control BuildPlaceholders()
    {
        // The whole stack carries the loading text as its automation name and hides as one unit on
        // ShowPlaceholders.
        var rows = new StackPanel
        {
            Margin = new Thickness(8, 0),
            [!IsVisibleProperty] = new Binding("ShowPlaceholders"),
            [AutomationProperties.NameProperty] = L.LoadingPlaceholder
        };
        // Always three identical rows; the count is fixed and not tied to how many visitors will
        // arrive.
        for (var i = 0; i < 3; i++)
        {
            rows.Children.Add(new Border
            {
                Classes = { "listRow" },
                Child = new TextBlock { Classes = { "secondary" }, Text = L.LoadingPlaceholder }
            });
        }
        return rows;
    }

    /// <summary>
    /// One list row. The whole row is a button, so a click anywhere on it opens that visitor.
    /// </summary>
    private static Control BuildVisitorRow()
    {
        // The row's own DataContext is the item, so the command is fetched from the enclosing
        // ItemsControl's DataContext, the list view model, while the empty Binding() passes the
        // item itself as the parameter.
        var button = WithResource(new Button
        {
            Classes = { "rowButton" },
            [!Button.CommandProperty] = new Binding("DataContext.OpenCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [!AutomationProperties.NameProperty] = new Binding("AutomationName")
        }, ThemeProperty, "SubtleButton");

        var row = new Border { Classes = { "listRow" } };
        // The marked class follows IsOpen, so styles can pick out the visitor whose detail is
        // shown.
        row.BindClass("marked", new Binding("IsOpen"), null);
        button.Content = row;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        row.Child = grid;
        // These paths are relative to the row item. The detail header passes Item-prefixed paths
        // to the same helper because its DataContext is the open visitor.
        grid.Children.Add(Avatar("DisplayName", "Initials", 36, "Presence"));

        var lines = new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(new TextBlock
        {
            Classes = { "itemTitle" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("DisplayName")
        });
        lines.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("DetailText")
        });
        // A WrapPanel lets the in-conversation tag move under the presence text when the 320-pixel
        // column leaves too little width.
        lines.Children.Add(new WrapPanel
        {
            ItemSpacing = 6,
            Children =
            {
                new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("PresenceText") },
                new Border
                {
                    Classes = { "ticketValue" },
                    [!IsVisibleProperty] = new Binding("InConversation"),
                    Child = new TextBlock { Text = L.VisitorInConversation }
                }
            }
        });
        grid.Children.Add(lines);
        return button;
    }

    /// <summary>
    /// The detail column holds a hint bound to !HasSelection and a ContentControl bound to
    /// HasSelection, so exactly one of them is visible at any time.
    /// </summary>
    private static Control BuildDetailArea()
    {
        var area = new Panel { [Grid.ColumnProperty] = 1 };
        area.Children.Add(new TextBlock
        {
            Classes = { "secondary" },
            Text = L.VisitorSelect,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("!HasSelection")
        });
        // The template builds a new detail tree for the VisitorViewModel in Selected, and bindings
        // inside it resolve against that view model.
        area.Children.Add(new ContentControl
        {
            [!ContentProperty] = new Binding("Selected"),
            [!IsVisibleProperty] = new Binding("HasSelection"),
            ContentTemplate = new FuncDataTemplate<VisitorViewModel>((_, _) => BuildDetail())
        });
        return area;
    }

    /// <summary>The open visitor: header, start form, session facts and pages.</summary>
    private static Control BuildDetail()
    {
        // Each section sits in one vertical stack 16 pixels apart, and the stack is wrapped in a
        // ScrollViewer so long page lists scroll.
        var content = new StackPanel { Margin = new Thickness(24), Spacing = 16 };

        // The columns hold the avatar, the name block that takes the remaining width and an Auto
        // column for the open-conversation button.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        // The header reaches the visitor's list item through Item, so it shows the same name,
        // initials and presence as the row.
        header.Children.Add(Avatar("Item.DisplayName", "Item.Initials", 48, "Item.Presence"));
        header.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Classes = { "large" },
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding("Item.DisplayName"),
                    [AutomationProperties.HeadingLevelProperty] = 2
                },
                new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("Item.PresenceText") }
            }
        });
        // Shown only while HasConversation is true; the start card below has its own CanStart
        // flag.
        header.Children.Add(new Button
        {
            [Grid.ColumnProperty] = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Content = L.VisitorOpenConversation,
            [!Button.CommandProperty] = new Binding("OpenConversationCommand"),
            [!IsVisibleProperty] = new Binding("HasConversation")
        });
        content.Children.Add(header);

        // Each banner and the start card bind separate flags, so a missing consent and an
        // unavailable start can appear together, with or without the form.
        content.Children.Add(Banner("HasNoConsent", new TextBlock { Text = L.VisitorNoConsent, TextWrapping = TextWrapping.Wrap }));
        content.Children.Add(Banner("HasStartUnavailable",
            new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("StartUnavailableText") }));
        content.Children.Add(BuildStartCard());
        // This field shows errors from the detail itself; start errors go to the start card's own
        // field.
        content.Children.Add(new TextBlock
        {
            Classes = { "fieldError" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("ErrorText"),
            [!IsVisibleProperty] = new Binding("HasError")
        });
        // A thin loading bar for the detail alone, separate from the one across the whole section.
        content.Children.Add(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2, [!IsVisibleProperty] = new Binding("IsLoading") });
        content.Children.Add(BuildSessionCard());
        return new ScrollViewer { Content = content };
    }

    /// <summary>
    /// The start-conversation form. The card hides as a whole when CanStart is false.
    /// </summary>
    private static Control BuildStartCard()
    {
        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(new TextBlock { Classes = { "cardTitle" }, Text = L.VisitorStart, [AutomationProperties.HeadingLevelProperty] = 2 });
        // TwoWay makes what is typed reach StartMessage, and AcceptsReturn makes Return insert a
        // line break.
        card.Children.Add(new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            Watermark = L.VisitorStartPlaceholder,
            [AutomationProperties.NameProperty] = L.VisitorStartPlaceholder,
            [!TextBox.TextProperty] = new Binding("StartMessage") { Mode = BindingMode.TwoWay }
        });
        card.Children.Add(new TextBlock { Classes = { "caption" }, Text = L.VisitorStartVisible, TextWrapping = TextWrapping.Wrap });
        card.Children.Add(new TextBlock { Classes = { "caption" }, Text = L.VisitorStartContinues, TextWrapping = TextWrapping.Wrap });
        // StartError has its own visibility flag, while the sent note is a fixed text shown on
        // IsStartSent.
        card.Children.Add(new TextBlock
        {
            Classes = { "fieldError" },
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("StartError"),
            [!IsVisibleProperty] = new Binding("HasStartError")
        });
        card.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = L.VisitorStartSent,
            [!IsVisibleProperty] = new Binding("IsStartSent")
        });
        // The PrimaryButton theme is attached by resource key through WithResource, not assigned
        // directly.
        card.Children.Add(WithResource(new Button
        {
            Content = L.VisitorStartSend,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!Button.CommandProperty] = new Binding("StartCommand")
        }, ThemeProperty, "PrimaryButton"));
        return new Border { Classes = { "detailCard" }, Child = card, [!IsVisibleProperty] = new Binding("CanStart") };
    }

    /// <summary>
    /// The session card reads everything under Details. The card hides on HasDetails, and each row
    /// hides on its own Has flag.
    /// </summary>
    private static Control BuildSessionCard()
    {
        var facts = new StackPanel { Classes = { "kv" } };
        // StringFormat joins the fixed label and the start time; a StartedText of 10:42 reads as
        // the session label followed by " · 10:42".
        facts.Children.Add(new TextBlock
        {
            Classes = { "cardTitle" },
            [!TextBlock.TextProperty] = new Binding("Details.StartedText") { StringFormat = L.VisitorCurrentSession + " · {0}" },
            [AutomationProperties.HeadingLevelProperty] = 2
        });
        // The current-page row shows both the page and its address as selectable text, so either
        // can be copied.
        facts.Children.Add(KeyValueRow(L.VisitorCurrentPage, "Details.HasCurrentPage", new StackPanel
        {
            Children =
            {
                new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Details.CurrentPage") },
                new SelectableTextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Details.CurrentPageAddress") }
            }
        }));
        // Each plain fact row pairs a localized key with one selectable value and its own
        // visibility path.
        facts.Children.Add(KeyValueRow(L.VisitorSource, "Details.HasSource", Value("Details.Source")));
        facts.Children.Add(KeyValueRow(L.VisitorCountry, "Details.HasCountry", Value("Details.Country")));
        facts.Children.Add(KeyValueRow(L.VisitorLanguage, "Details.HasLanguage", Value("Details.Language")));
        facts.Children.Add(KeyValueRow(L.VisitorDevice, "Details.HasDevice", Value("Details.Device")));
        facts.Children.Add(KeyValueRow(L.VisitorBrowser, "Details.HasBrowser", Value("Details.Browser")));

        // Formatted like the session title: a PageCountText of 3 reads as the pages label followed
        // by " · 3".
        facts.Children.Add(new TextBlock
        {
            Classes = { "label" },
            [!TextBlock.TextProperty] = new Binding("Details.PageCountText") { StringFormat = L.VisitorPages + " · {0}" },
            [!IsVisibleProperty] = new Binding("Details.HasPages")
        });
        // Each VisitorPageItem gets a row built by BuildPageRow.
        facts.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Details.Pages"),
            ItemTemplate = new FuncDataTemplate<VisitorPageItem>((_, _) => BuildPageRow())
        });
        return new Border { Classes = { "detailCard" }, Child = facts, [!IsVisibleProperty] = new Binding("HasDetails") };
    }

    private static Control BuildPageRow()
    {
        // The Auto column keeps the duration whole, while the star column's label and address are
        // trimmed with an ellipsis.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4) };
        grid.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Label") },
                new TextBlock { Classes = { "caption" }, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Address") }
            }
        });
        grid.Children.Add(new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("Duration") });
        return grid;
    }

    /// <summary>An avatar bubble with the visitor's presence dot in its corner.</summary>
    private static Control Avatar(string namePath, string initialsPath, double size, string presencePath)
    {
        // A fixed square of the given size; both borders share one Panel, so the dot added second
        // is drawn over the avatar.
        var panel = new Panel { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // A radius of size/2 turns the square into a circle, and the initials take a third of the
        // size: size 36 gives radius 18 and font 12, and size 48 gives radius 24 and font 16. The
        // background is converted from the name path, not from the initials.
        panel.Children.Add(new Border
        {
            Classes = { "avatar" },
            CornerRadius = new CornerRadius(size / 2),
            [!Border.BackgroundProperty] = new Binding(namePath) { Converter = AppConverters.AvatarBrush },
            Child = new TextBlock { FontSize = size / 3, [!TextBlock.TextProperty] = new Binding(initialsPath) }
        });
        // Twelve by twelve with radius 6 makes a round dot, coloured by converting the presence
        // value.
        panel.Children.Add(new Border
        {
            Classes = { "presence" },
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            [!Border.BackgroundProperty] = new Binding(presencePath) { Converter = AppConverters.VisitorPresenceBrush }
        });
        return panel;
    }

    /// <summary>
    /// Banner, Value and KeyValueRow take binding paths, so each detail row above stays a single
    /// call.
    /// </summary>
    private static Border Banner(string visibilityPath, Control child) => new()
    {
        Classes = { "infoBanner" },
        [!IsVisibleProperty] = new Binding(visibilityPath),
        Child = child
    };

    private static SelectableTextBlock Value(string path) => new()
    {
        TextWrapping = TextWrapping.Wrap,
        [!TextBlock.TextProperty] = new Binding(path)
    };

    /// <summary>A fixed 120-pixel key column, so keys line up over the rows.</summary>
    private static Grid KeyValueRow(string key, string visibilityPath, Control value)
    {
        // The value is moved into column 1 before it joins the grid, and the key stays in column
        // 0.
        Grid.SetColumn(value, 1);
        // FallbackValue false hides the row when the path cannot be resolved, for example while
        // Details is null.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            [!IsVisibleProperty] = new Binding(visibilityPath) { FallbackValue = false },
            Children = { new TextBlock { Classes = { "kvKey" }, Text = key }, value }
        };
    }

    /// <summary>
    /// Binds the property to a resource looked up by key from the control's place in the tree, so
    /// the value follows resource changes instead of being read once.
    /// </summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
