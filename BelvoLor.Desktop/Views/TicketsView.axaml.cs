/*
 * Builds the tickets screen in code: a list column 320 wide and a detail column, with every
 * changing value bound by path name. The list column binds to this view's DataContext, while the
 * detail tree that BuildDetail builds once gets Selected as its DataContext, so the same tree
 * serves whichever ticket is opened. A row's button sends its TicketItemViewModel to OpenCommand
 * on the list's DataContext; the header, cards, comments and composer of the detail then bind to
 * the opened ticket's view model. Card, Banner, Busy and Themed keep the repeated styling in one
 * place.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Tickets;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The tickets section: the loaded tickets with a search and "load more" on the left, the opened
/// ticket's description, history and reply box on the right.
/// </summary>
public partial class TicketsView : UserControl
{
    /// <summary>
    /// Turn the raw status and priority values into display text through L; null is passed on as an
    /// empty string.
    /// </summary>
    private static readonly IValueConverter StatusText = new FuncValueConverter<string, string>(s => L.Status(s ?? string.Empty));
    private static readonly IValueConverter PriorityText = new FuncValueConverter<string, string>(p => L.Priority(p ?? string.Empty));

    public TicketsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The two children in column 1 have opposite visibility bindings on HasSelection, so exactly
    /// one of the detail and the placeholder shows at a time.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*") };
        root.Children.Add(BuildList());
        // The visibility is read on a wrapper, against the list, not against the (null) selection.
        root.Children.Add(new Panel
        {
            [Grid.ColumnProperty] = 1,
            [!IsVisibleProperty] = new Binding("HasSelection"),
            Children = { new ContentControl { Content = BuildDetail(), [!DataContextProperty] = new Binding("Selected") } }
        });
        root.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("!HasSelection"),
            Children =
            {
                new TextBlock { Classes = { "bodyStrong" }, Text = L.TicketSelect, TextAlignment = TextAlignment.Center },
                new TextBlock { Classes = { "secondary" }, Text = L.TicketSelectHint, TextAlignment = TextAlignment.Center }
            }
        });
        Content = root;
    }

    /// <summary>
    /// Left column: the search box in row 0, and in row 1 the scrolling rows with layered states,
    /// all inside a border that draws the divider.
    /// </summary>
    private static Control BuildList()
    {
        var list = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        // Only the right edge gets a border of 1, which separates the list from the detail column.
        var border = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = list };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DividerBrush"));

        // SearchText is bound two-way, so edits reach the view model; nothing in this view filters
        // the rows.
        list.Children.Add(new TextBox
        {
            Margin = new Thickness(12),
            Classes = { "areaSearch" },
            Watermark = L.TicketsSearch,
            [AutomationProperties.NameProperty] = L.TicketsSearch,
            [ToolTip.TipProperty] = L.TicketsSearchHint,
            [!TextBox.TextProperty] = new Binding("SearchText") { Mode = BindingMode.TwoWay }
        });

        var rows = new StackPanel { Margin = new Thickness(6, 0, 6, 12), Spacing = 8 };
        // Each row is built by BuildTicketRow over one TicketItemViewModel of Items.
        rows.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
            ItemTemplate = new FuncDataTemplate<TicketItemViewModel>((_, _) => BuildTicketRow())
        });
        // Load more appears only while HasMore is true and runs LoadMoreCommand.
        rows.Children.Add(new Button
        {
            Content = L.TicketsLoadMore,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Button.CommandProperty] = new Binding("LoadMoreCommand"),
            [!IsVisibleProperty] = new Binding("HasMore")
        });

        // Every child of this Panel fills the same cell, so the empty, no-match and error layers
        // and the progress bar lie over the scrolling rows, each shown by its own flag.
        var body = new Panel { [Grid.RowProperty] = 1 };
        body.Children.Add(new ScrollViewer { Content = rows });
        // The first layer gets fixed strings; the next two pass null for them and name NoMatchText
        // and ErrorText as well.
        body.Children.Add(ContactsView.EmptyState(L.TicketsEmpty, L.TicketsEmptyHint, "IsEmpty"));
        body.Children.Add(ContactsView.EmptyState(null, null, "IsNoMatch", "NoMatchText"));
        body.Children.Add(ContactsView.EmptyState(null, null, "HasError", "ErrorText"));
        // Added last, so the thin bar is drawn above the other layers at the top of the cell.
        body.Children.Add(Busy("IsLoading"));
        list.Children.Add(body);
        return border;
    }

    /// <summary>One ticket over a <see cref="TicketItemViewModel"/>; the list opens it.</summary>
    private static Control BuildTicketRow()
    {
        // The subject in the star column is trimmed with an ellipsis so the time in the Auto
        // column stays whole; the chips line in row 1 spans both columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 4,
            Children =
            {
                new TextBlock
                {
                    Classes = { "itemTitle" },
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding("Subject")
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("TimeText")
                },
                new StackPanel
                {
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnSpanProperty] = 2,
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Chip("Status", "HasStatus", StatusText),
                        Chip("Priority", "HasPriority", PriorityText)
                    }
                }
            }
        };
        // The marked class, bound to IsOpen, lets styles set the opened ticket apart.
        var row = new Border { Classes = { "listRow" }, Child = grid };
        row.BindClass("marked", new Binding("IsOpen"), null!);
        // The row's DataContext is the ticket item, so the command is looked up on the DataContext
        // of the ancestor ItemsControl; the empty Binding passes the item itself as the parameter.
        var button = new Button
        {
            Classes = { "rowButton" },
            Content = row,
            [!Button.CommandProperty] = new Binding("DataContext.OpenCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [!AutomationProperties.NameProperty] = new Binding("Subject")
        };
        // The theme comes from the SubtleButton resource and follows it if that resource changes.
        button.Bind(ThemeProperty, button.GetResourceObservable("SubtleButton"));
        return button;
    }

    /// <summary>
    /// A chip shown only while visibilityPath is true, with its text from path passed through
    /// converter; for example, the Status chip passes the Status value to L.Status.
    /// </summary>
    private static Border Chip(string path, string visibilityPath, IValueConverter converter) => new()
    {
        Classes = { "ticketValue" },
        [!IsVisibleProperty] = new Binding(visibilityPath),
        Child = new TextBlock { [!TextBlock.TextProperty] = new Binding(path) { Converter = converter } }
    };

    /// <summary>The detail's DataContext is the opened <see cref="TicketViewModel"/>.</summary>
    private static Control BuildDetail()
    {
        // Three rows: the header, the scrolling content and the composer at the bottom; the
        // progress bar also lies across the top of the content row.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        // Resolve sits in the header's Auto column and shows only while CanWrite is true.
        var resolve = new Button
        {
            Content = L.TicketResolve,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 1,
            [!Button.CommandProperty] = new Binding("ResolveCommand"),
            [!IsVisibleProperty] = new Binding("CanWrite")
        };
        var header = new Border
        {
            Padding = new Thickness(16, 12),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // The subject is read through the ticket's Item property and
                                // trimmed so a long one does not push the Resolve button aside.
                                Classes = { "large" },
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                [!TextBlock.TextProperty] = new Binding("Item.Subject")
                            },
                            new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("HeaderDetails") }
                        }
                    },
                    resolve
                }
            }
        };
        // The bottom border alone, tinted by DividerBrush, separates the header from the content.
        header.Bind(Border.BorderBrushProperty, header.GetResourceObservable("DividerBrush"));
        root.Children.Add(header);

        var content = new StackPanel { Margin = new Thickness(24, 16), Spacing = 16 };
        // The read-only and error banners share Banner, each with its own text and visibility
        // flag.
        content.Children.Add(Banner("ReadOnlyText", "IsReadOnly"));
        content.Children.Add(Banner("ErrorText", "HasError"));
        // The confirmation banner shows while ShowResolveConfirmation is true; its two buttons run
        // ConfirmResolveCommand and CancelResolveCommand.
        content.Children.Add(new Border
        {
            Classes = { "infoBanner" },
            [!IsVisibleProperty] = new Binding("ShowResolveConfirmation"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = L.TicketResolveQuestion,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(12, 0, 0, 0),
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Themed(new Button { Content = L.TicketResolve, [!Button.CommandProperty] = new Binding("ConfirmResolveCommand") }, "PrimaryButton"),
                            new Button { Content = L.Cancel, [!Button.CommandProperty] = new Binding("CancelResolveCommand") }
                        }
                    }
                }
            }
        });
        // The description and requester cards hide while HasDescription and HasRequester are
        // false; SelectableTextBlock lets the user copy their text.
        content.Children.Add(Card(L.TicketDescription, "HasDescription", new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Description")
        }));
        content.Children.Add(Card(L.TicketRequester, "HasRequester", new SelectableTextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Requester")
        }));
        // The comments card takes no visibility path, so it is always shown; the no-comments line
        // appears while HasComments is false.
        content.Children.Add(Card(L.TicketComments, null, new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "secondary" }, Text = L.TicketNoComments, [!IsVisibleProperty] = new Binding("!HasComments") },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Comments"),
                    ItemTemplate = new FuncDataTemplate<TicketCommentViewModel>((_, _) => BuildComment())
                }
            }
        }));
        // Horizontal scrolling is disabled so wrapping text takes the viewer's width instead of
        // growing sideways.
        root.Children.Add(new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        });
        // The composer goes in row 2 and hides itself while CanWrite is false.
        root.Children.Add(BuildComposer());

        // Shown while either IsLoading or IsBusy is true; BoolConverters.Or joins the two flags
        // into one value.
        root.Children.Add(new ProgressBar
        {
            [Grid.RowProperty] = 1,
            VerticalAlignment = VerticalAlignment.Top,
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
            [!IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.Or,
                Bindings = { new Binding("IsLoading"), new Binding("IsBusy") }
            }
        });
        return root;
    }

    /// <summary>
    /// One entry over a TicketCommentViewModel: avatar, author, time and internal badge on one
    /// line, then the selectable text.
    /// </summary>
    private static Control BuildComment()
    {
        var head = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Border
                {
                    // A 24 by 24 circle, since the corner radius is half the size;
                    // AppConverters.AvatarBrush derives its colour from Author, and it shows
                    // Initials.
                    Classes = { "avatar" },
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(12),
                    [!Border.BackgroundProperty] = new Binding("Author") { Converter = AppConverters.AvatarBrush },
                    Child = new TextBlock { FontSize = 10, [!TextBlock.TextProperty] = new Binding("Initials") }
                },
                new TextBlock { Classes = { "bodyStrong" }, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding("Author") },
                new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding("TimeText") },
                new TextBlock { Classes = { "noteBadge" }, [!TextBlock.TextProperty] = new Binding("InternalBadge"), [!IsVisibleProperty] = new Binding("IsInternal") }
            }
        };
        var entry = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                head,
                new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Content") }
            }
        };
        // Internal notes sit on the note colours, so they are not taken for replies to the customer.
        var border = new Border { Margin = new Thickness(0, 4), Child = entry };
        // Bound to IsInternal, the note class switches the entry to the note styles.
        border.BindClass("note", new Binding("IsInternal"), null!);
        return border;
    }

    /// <summary>Reply or internal note, the text and the send button; hidden where nothing may be written.</summary>
    private static Control BuildComposer()
    {
        // Sits in the detail's row 2 with a top divider line, and shows only while CanWrite is
        // true.
        var composer = new Border
        {
            [Grid.RowProperty] = 2,
            Padding = new Thickness(16, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            [!IsVisibleProperty] = new Binding("CanWrite")
        };
        composer.Bind(Border.BorderBrushProperty, composer.GetResourceObservable("DividerBrush"));
        // Mode toggles, then a multi-line box between 60 and 200 high whose watermark and
        // accessible name both come from CommentPlaceholder, then the send button running
        // AddCommentCommand.
        composer.Child = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new StackPanel
                {
                    // The two toggles act as a pair: each IsChecked only flows one way from
                    // IsInternalMode, negated for Reply, and their commands SetReplyModeCommand
                    // and SetInternalModeCommand change the mode.
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        new ToggleButton
                        {
                            Content = L.TicketReply,
                            [!ToggleButton.IsCheckedProperty] = new Binding("!IsInternalMode") { Mode = BindingMode.OneWay },
                            [!Button.CommandProperty] = new Binding("SetReplyModeCommand")
                        },
                        new ToggleButton
                        {
                            Content = L.TicketInternalNote,
                            [!ToggleButton.IsCheckedProperty] = new Binding("IsInternalMode") { Mode = BindingMode.OneWay },
                            [!Button.CommandProperty] = new Binding("SetInternalModeCommand")
                        }
                    }
                },
                new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 60,
                    MaxHeight = 200,
                    [!TextBox.TextProperty] = new Binding("CommentText") { Mode = BindingMode.TwoWay },
                    [!TextBox.WatermarkProperty] = new Binding("CommentPlaceholder"),
                    [!AutomationProperties.NameProperty] = new Binding("CommentPlaceholder")
                },
                Themed(new Button
                {
                    Content = L.TicketAddComment,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [!Button.CommandProperty] = new Binding("AddCommentCommand")
                }, "PrimaryButton")
            }
        };
        return composer;
    }

    /// <summary>
    /// An infoBanner with wrapping text from textPath, shown while visibilityPath is true.
    /// </summary>
    private static Border Banner(string textPath, string visibilityPath) => new()
    {
        Classes = { "infoBanner" },
        [!IsVisibleProperty] = new Binding(visibilityPath),
        Child = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(textPath) }
    };

    /// <summary>
    /// A titled detailCard with a level-2 heading over one body control.
    /// </summary>
    private static Border Card(string title, string? visibilityPath, Control body)
    {
        var card = new Border
        {
            Classes = { "detailCard" },
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Classes = { "bodyStrong" }, Text = title, [AutomationProperties.HeadingLevelProperty] = 2 },
                    body
                }
            }
        };
        // Bound only when a path is given; a null path leaves IsVisible at its default, true.
        if (visibilityPath is not null)
            card.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return card;
    }

    /// <summary>
    /// A 2-high indeterminate bar at the top of its cell, shown while path is true.
    /// </summary>
    private static ProgressBar Busy(string path) => new()
    {
        VerticalAlignment = VerticalAlignment.Top,
        IsIndeterminate = true,
        MinHeight = 0,
        Height = 2,
        [!IsVisibleProperty] = new Binding(path)
    };

    /// <summary>
    /// Binds Theme to the resource under key so it follows later changes, and returns the control
    /// so the call can be used inline.
    /// </summary>
    private static T Themed<T>(T control, string key) where T : Control
    {
        control.Bind(ThemeProperty, control.GetResourceObservable(key));
        return control;
    }
}
