/*
 * Builds the contact screen's visual tree in code. A two-row grid holds a header with the avatar,
 * titles and actions, then a scrolling body with status banners and a CardGrid of cards, and a
 * thin busy bar is laid over the top of the body. Nearly every state is a binding by path to the
 * view model in DataContext. The data, classification and notes cards rebind their inner
 * DataContext to "Contact", and the edit form rebinds to "Editor", so paths inside them resolve on
 * those objects. Brushes, icons and button themes come through WithResource, which binds to
 * resource lookups instead of copying values once.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Contacts;

namespace BelvoLor.Desktop.Views;

public partial class ContactView : UserControl
{
    /// <summary>
    /// Row 0 ("Auto") takes the header and row 1 ("*") takes the ScrollViewer that BuildBody places
    /// there. The busy bar also sits in row 1, aligned to the top, so it overlays the body's upper
    /// edge instead of taking a row of its own. It is added last so it draws above the scroll
    /// content.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        WithResource(root, Panel.BackgroundProperty, "SurfaceBrush");
        Content = root;

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildBody());
        root.Children.Add(new ProgressBar
        {
            [Grid.RowProperty] = 1,
            VerticalAlignment = VerticalAlignment.Top,
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
            [!IsVisibleProperty] = new Binding("IsBusy")
        });
    }

    /// <summary>
    /// Three columns: avatar (Auto), titles (*), actions (Auto). Only the star column gives up
    /// space, so a long name is trimmed with an ellipsis instead of pushing the action buttons out
    /// of view.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Border
        {
            Padding = new Thickness(16, 12),
            MinHeight = 64,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // With a thickness of (0,0,0,1) only the bottom edge is drawn, so the divider brush shows
        // as one line under the header.
        WithResource(header, Border.BorderBrushProperty, "DividerBrush");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        header.Child = grid;

        // A corner radius of 20 on a 40 by 40 box makes the avatar a circle. Its background is not
        // a fixed resource: AppConverters.AvatarBrush derives it from the contact's display name.
        grid.Children.Add(new Border
        {
            Classes = { "avatar" },
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding("Contact.DisplayName") { Converter = AppConverters.AvatarBrush },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Contact.Initials"),
                FontSize = 14
            }
        });

        var titles = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        // A WrapPanel lets the type badge move below the name when the column is too narrow to
        // hold both. ItemSpacing of 8 separates them on one line, and LineSpacing of 2 separates
        // them when wrapped.
        titles.Children.Add(new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 2,
            Children =
            {
                new TextBlock
                {
                    // The tooltip repeats the full display name because the text shown here may be
                    // cut off by the ellipsis trimming.
                    Classes = { "large" },
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding("Contact.DisplayName"),
                    [!ToolTip.TipProperty] = new Binding("Contact.DisplayName")
                },
                new Border
                {
                    Classes = { "ticketValue" },
                    [!IsVisibleProperty] = new Binding("Contact.HasType"),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Contact.TypeText")
                    }
                }
            }
        });
        // A single caption line under the name, also trimmed rather than wrapped, so the header
        // keeps its height.
        titles.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Contact.HeaderDetails")
        });
        grid.Children.Add(titles);

        var actions = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Edit is hidden when CanEdit is false and disabled through the "!" negation binding while
        // IsEditing is true, so the editor cannot be opened a second time while it is open.
        actions.Children.Add(new Button
        {
            [!Button.CommandProperty] = new Binding("EditCommand"),
            [!IsVisibleProperty] = new Binding("CanEdit"),
            [!IsEnabledProperty] = new Binding("!IsEditing"),
            [AutomationProperties.NameProperty] = L.ContactEdit,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    WithResource(new PathIcon { Width = 16, Height = 16 }, PathIcon.DataProperty, "SemiIconEdit"),
                    new TextBlock
                    {
                        Text = L.ContactEdit,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        });
        // Delete shows only an icon, so the tooltip and automation name carry its text for pointer
        // and screen-reader users.
        actions.Children.Add(WithResource(new Button
        {
            [!Button.CommandProperty] = new Binding("DeleteCommand"),
            [!IsVisibleProperty] = new Binding("CanDelete"),
            [ToolTip.TipProperty] = L.ContactDelete,
            [AutomationProperties.NameProperty] = L.ContactDelete,
            Content = WithResource(new PathIcon { Width = 18, Height = 18 }, PathIcon.DataProperty, "SemiIconDelete")
        }, ThemeProperty, "IconButton"));
        // Refresh stays visible but is disabled once IsContactGone is true.
        actions.Children.Add(WithResource(new Button
        {
            [!Button.CommandProperty] = new Binding("RefreshCommand"),
            [!IsEnabledProperty] = new Binding("!IsContactGone"),
            [ToolTip.TipProperty] = L.Refresh,
            [AutomationProperties.NameProperty] = L.Refresh,
            Content = WithResource(new PathIcon { Width = 18, Height = 18 }, PathIcon.DataProperty, "SemiIconRefresh")
        }, ThemeProperty, "IconButton"));
        grid.Children.Add(actions);

        return header;
    }

    /// <summary>
    /// A vertical stack of three banners followed by the card grid, inside a ScrollViewer.
    /// Horizontal scrolling is disabled, so the content is measured at the viewport's width and has
    /// to fit it instead of growing sideways.
    /// </summary>
    private Control BuildBody()
    {
        var content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16
        };

        // Shown only while IsContactGone is true; the text wraps to the available width.
        content.Children.Add(new Border
        {
            Classes = { "infoBanner" },
            [!IsVisibleProperty] = new Binding("IsContactGone"),
            Child = new TextBlock
            {
                Text = L.ContactGone,
                TextWrapping = TextWrapping.Wrap
            }
        });

        // These buttons go in column 1 ("Auto") of the banner's grid, and the question text takes
        // column 0 ("*") and wraps. With the 12-pixel left margin, the buttons keep their full
        // size however narrow the banner becomes.
        var confirmButtons = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(12, 0, 0, 0),
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // The confirming button reuses the delete label and takes the "DangerFillButton" theme
        // from resources.
        confirmButtons.Children.Add(WithResource(new Button
        {
            Content = L.ContactDelete,
            [!Button.CommandProperty] = new Binding("ConfirmDeleteCommand")
        }, ThemeProperty, "DangerFillButton"));
        confirmButtons.Children.Add(new Button
        {
            Content = L.Cancel,
            [!Button.CommandProperty] = new Binding("CancelDeleteCommand")
        });
        // The confirmation banner is driven only by IsConfirmingDelete. Confirm and cancel are
        // separate commands on the screen's view model.
        content.Children.Add(new Border
        {
            Classes = { "infoBanner" },
            [!IsVisibleProperty] = new Binding("IsConfirmingDelete"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = L.ContactDeleteQuestion,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    confirmButtons
                }
            }
        });

        // The banner follows IsDeleted, but the undo button inside it has its own CanUndoDelete
        // binding, so the deleted message can stay on screen after undo is no longer offered.
        content.Children.Add(new Border
        {
            Classes = { "infoBanner" },
            [!IsVisibleProperty] = new Binding("IsDeleted"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        Text = L.ContactDeleted,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(12, 0, 0, 0),
                        Content = L.ContactUndo,
                        [!Button.CommandProperty] = new Binding("UndoDeleteCommand"),
                        [!IsVisibleProperty] = new Binding("CanUndoDelete")
                    }
                }
            }
        });

        // Cards are added in display order. The edit card asks CardGrid for a span of 2 in
        // BuildEditCard, and the rest use the default.
        var cards = new CardGrid();
        cards.Children.Add(BuildDataCard());
        cards.Children.Add(BuildClassificationCard());
        cards.Children.Add(BuildNotesCard());
        cards.Children.Add(BuildEditCard());
        cards.Children.Add(BuildConversationsCard());
        content.Children.Add(cards);

        return new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };
    }

    /// <summary>
    /// The data, classification and notes cards bind their content to "Contact". Their row paths
    /// such as "HasEmail" and "TypeText" therefore resolve on the contact, while the card's
    /// IsVisible path resolves on the screen's view model.
    /// </summary>
    private Control BuildDataCard()
    {
        // Each row binds its visibility to a Has* flag on the contact, so empty fields leave no
        // blank key.
        var rows = new StackPanel { Classes = { "kv" } };
        rows.Children.Add(KeyValueRow(L.ContactEmail, "HasEmail", SelectableValue("Email")));
        rows.Children.Add(KeyValueRow(L.ContactPhone, "HasPhone", SelectableValue("Phone")));
        rows.Children.Add(KeyValueRow(L.ContactCompany, "HasCompany", SelectableValue("Company")));
        rows.Children.Add(KeyValueRow(L.ContactWebsite, "HasWebsite", SelectableValue("Website")));
        rows.Children.Add(KeyValueRow(L.ContactIndustry, "HasIndustry", SelectableValue("Industry")));

        // The card's own visibility binding sits on the Border, above the StackPanel that switches
        // DataContext to "Contact".
        return new Border
        {
            Classes = { "detailCard" },
            [!IsVisibleProperty] = new Binding("ShowDataCard"),
            Child = new StackPanel
            {
                Spacing = 12,
                [!DataContextProperty] = new Binding("Contact"),
                Children =
                {
                    Heading(L.ContactCardData),
                    rows
                }
            }
        };
    }

    private Control BuildClassificationCard()
    {
        var rows = new StackPanel { Classes = { "kv" } };
        // The type value uses SelectableTextBlock so it can be selected and copied, while the
        // score below is a plain TextBlock.
        rows.Children.Add(KeyValueRow(L.ContactTypeLabel, "HasType", new SelectableTextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TypeText")
        }));
        rows.Children.Add(KeyValueRow(L.ContactScore, "HasScore", new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ScoreText")
        }));
        // Tags is bound as a list of strings. Each item becomes a chip whose text binds with an
        // empty path, that is, to the string itself, and the items are laid out in a wrapping
        // panel.
        rows.Children.Add(KeyValueRow(L.ContactTags, "HasTags", new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Tags"),
            ItemsPanel = new FuncTemplate<Panel>(BuildTagsPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildTagChip())
        }));
        rows.Children.Add(KeyValueRow(L.ContactLastActivity, "HasLastActivity", new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LastActivityText"),
            TextWrapping = TextWrapping.Wrap
        }));

        return new Border
        {
            Classes = { "detailCard" },
            [!IsVisibleProperty] = new Binding("ShowClassificationCard"),
            Child = new StackPanel
            {
                Spacing = 12,
                [!DataContextProperty] = new Binding("Contact"),
                Children =
                {
                    Heading(L.ContactCardClassification),
                    rows
                }
            }
        };
    }

    private Control BuildNotesCard()
    {
        // The notes toggle appears only when HasLongNotes is true. Its visible text and its
        // automation name both come from NotesToggleText, so they change together when the notes
        // expand or collapse.
        var toggle = WithResource(new Button
        {
            Classes = { "link" },
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!IsVisibleProperty] = new Binding("HasLongNotes"),
            [!ContentControl.ContentProperty] = new Binding("NotesToggleText"),
            [!AutomationProperties.NameProperty] = new Binding("NotesToggleText"),
            [!Button.CommandProperty] = new Binding("ToggleNotesCommand")
        }, ThemeProperty, "LinkButton");

        return new Border
        {
            Classes = { "detailCard" },
            [!IsVisibleProperty] = new Binding("ShowNotesCard"),
            Child = new StackPanel
            {
                Spacing = 12,
                [!DataContextProperty] = new Binding("Contact"),
                Children =
                {
                    Heading(L.ContactNotes),
                    new SelectableTextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("NotesText"),
                        TextWrapping = TextWrapping.Wrap
                    },
                    toggle
                }
            }
        };
    }

    /// <summary>
    /// The form switches DataContext to "Editor", so its paths (Name, Email, TagChips and so on)
    /// resolve on the editor. The card around it keeps the screen's view model, so its IsEditing
    /// binding is read there. MaxWidth 520 with left alignment keeps the fields from stretching
    /// across both columns the card spans.
    /// </summary>
    private Control BuildEditCard()
    {
        var form = new StackPanel
        {
            Spacing = 8,
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Left,
            [!DataContextProperty] = new Binding("Editor")
        };

        // Label only adds visible text. Each input sets its own automation name with the same
        // string, because nothing ties the label to the box.
        form.Children.Add(Label(L.ContactName));
        form.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Name"),
            [AutomationProperties.NameProperty] = L.ContactName
        });

        form.Children.Add(Label(L.ContactEmail));
        form.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Email"),
            [AutomationProperties.NameProperty] = L.ContactEmail
        });
        // Shown only when the editor reports HasEmailError, with the message itself taken from
        // EmailError.
        form.Children.Add(new TextBlock
        {
            Classes = { "fieldError" },
            [!TextBlock.TextProperty] = new Binding("EmailError"),
            [!IsVisibleProperty] = new Binding("HasEmailError"),
            TextWrapping = TextWrapping.Wrap
        });

        form.Children.Add(Label(L.ContactPhone));
        form.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Phone"),
            [AutomationProperties.NameProperty] = L.ContactPhone
        });

        form.Children.Add(Label(L.ContactCompany));
        form.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Company"),
            [AutomationProperties.NameProperty] = L.ContactCompany
        });

        form.Children.Add(Label(L.ContactTypeLabel));
        // Items are ContactTypeOption objects displayed through their Label. SelectedType is bound
        // to the selected option object, not to its label text.
        form.Children.Add(new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("TypeOptions"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedType"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [AutomationProperties.NameProperty] = L.ContactTypeLabel,
            ItemTemplate = new FuncDataTemplate<ContactTypeOption>((_, _) => BuildContactTypeItem())
        });

        form.Children.Add(Label(L.ContactTags));
        // The chip list is hidden when HasTagChips is false, so an empty list takes no space in
        // the form.
        form.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("TagChips"),
            [!IsVisibleProperty] = new Binding("HasTagChips"),
            ItemsPanel = new FuncTemplate<Panel>(BuildEditTagsPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildEditTagChip())
        });

        // Disabled while CanEditTags is false. The watermark doubles as the automation name
        // because the box has no label of its own.
        var tagInput = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("NewTag"),
            [!IsEnabledProperty] = new Binding("CanEditTags"),
            Watermark = L.ContactTagAdd,
            [AutomationProperties.NameProperty] = L.ContactTagAdd
        };
        // Enter runs AddTagCommand. The binding is sourced from the text box itself with a
        // "DataContext." path, so the command is read from the editor that the box inherits as its
        // DataContext.
        var addTag = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        addTag.Bind(KeyBinding.CommandProperty, new Binding("DataContext.AddTagCommand") { Source = tagInput });
        tagInput.KeyBindings.Add(addTag);
        // A comma commits the tag and clears NewTag while the box is still writing it, so the box
        // takes NewTag again once its input is done.
        tagInput.TextChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            tagInput.SetCurrentValue(TextBox.TextProperty, (tagInput.DataContext as ContactEditorViewModel)?.NewTag));
        // When the box's DataContext is not a ContactEditorViewModel, the deferred TextChanged
        // handler above writes null into the box. SetCurrentValue changes the text without
        // replacing the NewTag binding.
        form.Children.Add(tagInput);

        // The hint and the locked message bind to CanEditTags and its negation, so exactly one of
        // the two captions shows at a time.
        form.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = L.ContactTagsHint,
            [!IsVisibleProperty] = new Binding("CanEditTags")
        });
        form.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Text = L.ContactTagsLocked,
            [!IsVisibleProperty] = new Binding("!CanEditTags"),
            TextWrapping = TextWrapping.Wrap
        });

        form.Children.Add(Label(L.ContactNotes));
        // AcceptsReturn lets Enter insert line breaks here. MinHeight 80 keeps several lines
        // visible while the notes are empty.
        form.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Notes"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            [AutomationProperties.NameProperty] = L.ContactNotes
        });
        // Errors that belong to no single field show here, visible only when HasGeneralError is
        // true.
        form.Children.Add(new TextBlock
        {
            Classes = { "fieldError" },
            [!TextBlock.TextProperty] = new Binding("GeneralError"),
            [!IsVisibleProperty] = new Binding("HasGeneralError"),
            TextWrapping = TextWrapping.Wrap
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // Save and Cancel use ViewModelBinding, so their paths start at this view and read the
        // screen's view model rather than the editor. If the IsSaving path cannot resolve, the
        // fallback of true keeps Save enabled; the command falls back to null.
        buttons.Children.Add(WithResource(new Button
        {
            Content = L.ContactSave,
            [!Button.CommandProperty] = ViewModelBinding("DataContext.SaveCommand", null),
            [!IsEnabledProperty] = ViewModelBinding("!DataContext.IsSaving", true)
        }, ThemeProperty, "PrimaryButton"));
        buttons.Children.Add(new Button
        {
            Content = L.Cancel,
            [!Button.CommandProperty] = ViewModelBinding("DataContext.CancelEditCommand", null)
        });
        form.Children.Add(buttons);

        // IsEditing resolves on the Border's DataContext, the screen's view model, because only
        // the inner form was rebound to the editor.
        var card = new Border
        {
            Classes = { "detailCard" },
            [!IsVisibleProperty] = new Binding("IsEditing"),
            Child = form
        };
        // Requests a span of 2 from CardGrid, giving the form more width than the single-span
        // cards.
        CardGrid.SetSpan(card, 2);
        return card;
    }

    /// <summary>
    /// This card keeps the screen's view model as its DataContext and has no visibility binding, so
    /// it shows whenever the body does. A message replaces the list when HasVisitor is false, and
    /// the list itself follows CanShowConversations.
    /// </summary>
    private Control BuildConversationsCard()
    {
        var list = new StackPanel
        {
            Spacing = 6,
            [!IsVisibleProperty] = new Binding("CanShowConversations")
        };
        // The empty message, error text and loading bar each have their own flag, so more than one
        // can show at once if the view model sets several.
        list.Children.Add(new TextBlock
        {
            Classes = { "secondary" },
            Text = L.ContactNoConversations,
            [!IsVisibleProperty] = new Binding("HasNoConversations")
        });
        list.Children.Add(new TextBlock
        {
            Classes = { "secondary" },
            [!TextBlock.TextProperty] = new Binding("ConversationsError"),
            [!IsVisibleProperty] = new Binding("HasConversationsError"),
            TextWrapping = TextWrapping.Wrap
        });
        // MinHeight 0 keeps the bar at its 2-pixel Height, as with the screen-wide busy bar.
        list.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
            [!IsVisibleProperty] = new Binding("IsLoadingConversations")
        });
        // Each conversation is a ContactConversationItemViewModel, and each row is built by
        // BuildConversationItem.
        list.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Conversations"),
            ItemTemplate = new FuncDataTemplate<ContactConversationItemViewModel>((_, _) => BuildConversationItem())
        });

        return new Border
        {
            Classes = { "detailCard" },
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    Heading(L.ContactConversations),
                    new TextBlock
                    {
                        Classes = { "secondary" },
                        Text = L.ContactNoVisitor,
                        [!IsVisibleProperty] = new Binding("!HasVisitor"),
                        TextWrapping = TextWrapping.Wrap
                    },
                    list
                }
            }
        };
    }

    /// <summary>
    /// HeadingLevel 2 exposes card titles as headings to assistive technology, not only as bold
    /// text.
    /// </summary>
    private static TextBlock Heading(string text) => new()
    {
        Classes = { "bodyStrong" },
        Text = text,
        [AutomationProperties.HeadingLevelProperty] = 2
    };

    /// <summary>
    /// Styled by the "label" class only. It sets no automation link to the input that follows it.
    /// </summary>
    private static TextBlock Label(string text) => new()
    {
        Classes = { "label" },
        Text = text
    };

    /// <summary>
    /// The path resolves against whatever DataContext the value inherits, which is the contact
    /// inside the data card.
    /// </summary>
    private static SelectableTextBlock SelectableValue(string path) => new()
    {
        [!TextBlock.TextProperty] = new Binding(path),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Changes the passed control by placing it in column 1 before adding it. Keys take a fixed
    /// 120-pixel column and values the rest. The whole row, key included, is hidden through
    /// visibilityPath, resolved on the same DataContext as the value.
    /// </summary>
    private static Grid KeyValueRow(string key, string visibilityPath, Control value)
    {
        Grid.SetColumn(value, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            [!IsVisibleProperty] = new Binding(visibilityPath),
            Children =
            {
                new TextBlock
                {
                    Classes = { "kvKey" },
                    Text = key
                },
                value
            }
        };
    }

    /// <summary>
    /// A new WrapPanel is created on each call, so each ItemsControl using this template gets its
    /// own panel.
    /// </summary>
    private static Panel BuildTagsPanel() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };

    /// <summary>
    /// The edit list uses the same layout as the read-only tag list, through a separate method.
    /// </summary>
    private static Panel BuildEditTagsPanel() => BuildTagsPanel();

    /// <summary>
    /// Read-only chip: the text binds with an empty path to the tag string, which is the item's
    /// DataContext.
    /// </summary>
    private static Control BuildTagChip() => new Border
    {
        Classes = { "ticketValue" },
        Child = new TextBlock { [!TextBlock.TextProperty] = new Binding() }
    };

    /// <summary>
    /// A tag of the form with its remove button. The chip's DataContext is the tag itself, so the
    /// command is taken from the editor on the chip list and gets the tag as its parameter.
    /// </summary>
    private static Control BuildEditTagChip()
    {
        // Both the command and IsEnabled walk up to the nearest ItemsControl, the editor's chip
        // list, to reach RemoveTagCommand and CanEditTags on the editor. The empty-path parameter
        // passes the chip's tag string to the command. The automation name and tooltip are built
        // from the tag by AppConverters.TagRemoveName.
        var remove = WithResource(new Button
        {
            Padding = new Thickness(2),
            [!Button.CommandProperty] = new Binding("DataContext.RemoveTagCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [!AutomationProperties.NameProperty] = new Binding { Converter = AppConverters.TagRemoveName },
            [!ToolTip.TipProperty] = new Binding { Converter = AppConverters.TagRemoveName },
            [!IsEnabledProperty] = new Binding("DataContext.CanEditTags")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            },
            Content = WithResource(new PathIcon { Width = 10, Height = 10 }, PathIcon.DataProperty, "SemiIconClose")
        }, ThemeProperty, "IconButton");
        // The chip reuses the "ticketValue" look of the read-only chip, adding the remove button
        // beside the text.
        return new Border
        {
            Classes = { "ticketValue" },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Binding(), VerticalAlignment = VerticalAlignment.Center },
                    remove
                }
            }
        };
    }

    /// <summary>
    /// Combo items show the option's Label property.
    /// </summary>
    private static Control BuildContactTypeItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") };

    /// <summary>One conversation of the contact's visitor; the row's own command opens it in the inbox.</summary>
    private static Control BuildConversationItem()
    {
        // A two-by-two grid: the subject, trimmed, in the star column with the time beside it in
        // the Auto column; the status goes on the second row under the subject.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 10,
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
                new TextBlock
                {
                    Classes = { "caption" },
                    [Grid.RowProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("StatusText")
                }
            }
        };
        // The whole row is a button bound to the item's OpenCommand, so a click anywhere on it
        // opens the conversation. The subject is its automation name.
        return WithResource(new Button
        {
            Classes = { "rowButton" },
            [!Button.CommandProperty] = new Binding("OpenCommand"),
            [!AutomationProperties.NameProperty] = new Binding("Subject"),
            Content = new Border { Classes = { "listRow" }, Child = row }
        }, ThemeProperty, "SubtleButton");
    }

    /// <summary>
    /// FindAncestor of type UserControl takes the nearest UserControl above the target, which is
    /// this view unless one is nested between them. Paths therefore start with "DataContext.". The
    /// fallback is used while the path cannot be resolved.
    /// </summary>
    private static Binding ViewModelBinding(string path, object? fallbackValue) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        FallbackValue = fallbackValue
    };

    /// <summary>
    /// Binds the property to the resource lookup for key, starting from the control's own place in
    /// the tree. The value follows resource changes instead of being copied once. Returns the same
    /// control so calls can be nested inside object initializers.
    /// </summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
