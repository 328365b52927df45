/*
 * Builds the notification settings screen in code from Avalonia controls, with each changing value
 * set through bindings by property name against the DataContext. InitializeComponent lays out a
 * header row and a scrolling row, and fills the scrolling row with four cards made by the Build
 * helpers, each wrapped by Card. IsFirstLoad shows the loading text, IsLoaded shows the cards, and
 * IsLoading shows the thin progress bar across the top of the scrolling row. Because the paths are
 * plain strings, a renamed view model property is not caught when compiling; the bound control
 * just keeps its default value.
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
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The notification settings of the account: mute, the events, quiet hours and sound, one card
/// each. DataContext is the shell's <c>NotificationSettings</c>.
/// </summary>
public partial class NotificationSettingsView : UserControl
{
    public NotificationSettingsView()
    {
        // Builds the whole control tree and sets Content; the constructor does nothing else.
        InitializeComponent();
    }

    /// <summary>
    /// The header sits in row 0 and the scrolling cards in row 1; the cards appear once the
    /// settings have loaded.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        WithResource(root, Panel.BackgroundProperty, "SurfaceBrush");
        root.Children.Add(BuildHeader());

        var cards = new StackPanel
        {
            Spacing = 16,
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            [!IsVisibleProperty] = new Binding("IsLoaded")
        };
        cards.Children.Add(BuildMuteCard());
        cards.Children.Add(BuildEventsCard());
        cards.Children.Add(BuildQuietCard());
        cards.Children.Add(Card(L.SoundSection, new ToggleSwitch
        {
            Content = L.SoundSetting,
            OnContent = null,
            OffContent = null,
            [AutomationProperties.NameProperty] = L.SoundSetting,
            [!ToggleButton.IsCheckedProperty] = new Binding("SoundEnabled") { Mode = BindingMode.TwoWay }
        }));
        var body = new StackPanel { Margin = new Thickness(24, 0, 24, 24), Spacing = 16 };
        body.Children.Add(new TextBlock
        {
            Classes = { "secondary" },
            Text = L.PreferencesLoading,
            [!IsVisibleProperty] = new Binding("IsFirstLoad")
        });
        body.Children.Add(cards);
        root.Children.Add(new ScrollViewer { [Grid.RowProperty] = 1, Content = body });
        root.Children.Add(new ProgressBar
        {
            [Grid.RowProperty] = 1,
            VerticalAlignment = VerticalAlignment.Top,
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
            [!IsVisibleProperty] = new Binding("IsLoading")
        });
        Content = root;
    }

    /// <summary>Title, hint, and the load or save failure with its reload button.</summary>
    private static Control BuildHeader()
    {
        // The side margin of 24 matches the left and right margins of the body below, so the
        // header and the cards line up.
        var header = new StackPanel { Margin = new Thickness(24, 16), Spacing = 8 };
        // Heading level 1 marks the page title for screen readers; each Card title is level 2
        // under it.
        header.Children.Add(new TextBlock
        {
            Classes = { "title" },
            Text = L.NotificationSettings,
            [AutomationProperties.HeadingLevelProperty] = 1
        });
        header.Children.Add(new TextBlock { Classes = { "secondary" }, Text = L.NotificationSettingsHint, TextWrapping = TextWrapping.Wrap });
        // The error bar and its Reload button are shown only while HasError is true, and the
        // message comes from ErrorText.
        header.Children.Add(new Border
        {
            Classes = { "infobar", "error" },
            Padding = new Thickness(12, 8),
            [!IsVisibleProperty] = new Binding("HasError"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        // The message sits in the star column and wraps, so a long error never
                        // pushes the Auto-sized Reload button out of view.
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("ErrorText")
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(12, 0, 0, 0),
                        Content = L.PreferencesReload,
                        [!Button.CommandProperty] = new Binding("ReloadCommand")
                    }
                }
            }
        });
        return header;
    }

    /// <summary>
    /// Mute card: the current state from MuteText, then the timed mute buttons and Unmute.
    /// </summary>
    private static Control BuildMuteCard()
    {
        // A WrapPanel moves buttons onto a new line when the card is narrow instead of clipping
        // them.
        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        buttons.Children.Add(MuteButton(L.MuteOneHour, "MuteOneHourCommand"));
        buttons.Children.Add(MuteButton(L.MuteFourHours, "MuteFourHoursCommand"));
        // Unlike the fixed-label buttons, this label is bound, because the view model supplies
        // MuteUntilMorningText.
        var morning = new Button { [!Button.CommandProperty] = new Binding("MuteUntilMorningCommand") };
        morning.Bind(ContentProperty, new Binding("MuteUntilMorningText"));
        // The accessible name passes the same text through MuteForName, so it is phrased like the
        // names MuteButton gives the other buttons.
        morning.Bind(AutomationProperties.NameProperty, new Binding("MuteUntilMorningText") { Converter = MuteForName });
        buttons.Children.Add(morning);
        // Unmute is shown only while IsMuted is true.
        buttons.Children.Add(new Button
        {
            Content = L.Unmute,
            [!Button.CommandProperty] = new Binding("UnmuteCommand"),
            [!IsVisibleProperty] = new Binding("IsMuted")
        });
        return Card(L.MuteSection,
            new TextBlock { Classes = { "secondary" }, Text = L.MuteHint, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Classes = { "bodyStrong" }, [!TextBlock.TextProperty] = new Binding("MuteText") },
            buttons);
    }

    /// <summary>
    /// Null text, as before the binding has a value, becomes an empty string before it reaches
    /// L.MuteFor.
    /// </summary>
    private static readonly IValueConverter MuteForName =
        new FuncValueConverter<string, string>(text => L.MuteFor(text ?? string.Empty));

    /// <summary>
    /// The label serves as the visible content and, through L.MuteFor, as the accessible name;
    /// command is a binding path resolved on the DataContext.
    /// </summary>
    private static Button MuteButton(string label, string command) => new()
    {
        Content = label,
        [AutomationProperties.NameProperty] = L.MuteFor(label),
        [!Button.CommandProperty] = new Binding(command)
    };

    /// <summary>
    /// One row per entry of Events, each built by BuildEventRow with that
    /// NotificationEventSettingViewModel as its DataContext.
    /// </summary>
    private static Control BuildEventsCard() => Card(L.EventsSection,
        new TextBlock { Classes = { "secondary" }, Text = L.EventsHint, TextWrapping = TextWrapping.Wrap },
        new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Events"),
            ItemTemplate = new FuncDataTemplate<NotificationEventSettingViewModel>((_, _) => BuildEventRow())
        });

    /// <summary>The event's name and push state beside its switch; a switch the app cannot set
    /// says why.</summary>
    private static Control BuildEventRow()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 6) };
        // The hint line shows only when CanSwitch is false, which is exactly when the switch
        // beside it is disabled.
        row.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") },
                new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("PushText") },
                new TextBlock
                {
                    Classes = { "caption" },
                    TextWrapping = TextWrapping.Wrap,
                    [!TextBlock.TextProperty] = new Binding("HintText"),
                    [!IsVisibleProperty] = new Binding("!CanSwitch")
                }
            }
        });
        // OnContent and OffContent are cleared so only the switch itself shows; its accessible
        // name is the row's Label, since the switch carries no visible text of its own.
        row.Children.Add(new ToggleSwitch
        {
            [Grid.ColumnProperty] = 1,
            OnContent = null,
            OffContent = null,
            VerticalAlignment = VerticalAlignment.Center,
            [!AutomationProperties.NameProperty] = new Binding("Label"),
            [!ToggleButton.IsCheckedProperty] = new Binding("IsOn") { Mode = BindingMode.TwoWay },
            [!IsEnabledProperty] = new Binding("CanSwitch")
        });
        return row;
    }

    /// <summary>
    /// Quiet hours card: enable box, from and to times, day boxes, zone note, validation error and
    /// the apply button, in that order.
    /// </summary>
    private static Control BuildQuietCard()
    {
        // Both time fields sit in a WrapPanel, so the To field drops below From when the card is
        // too narrow.
        var times = new WrapPanel { ItemSpacing = 12, LineSpacing = 8 };
        times.Children.Add(TimeField(L.QuietFrom, "QuietFrom"));
        times.Children.Add(TimeField(L.QuietTo, "QuietTo"));

        // The over-midnight note shows only while IsOverMidnight is true, and the error line only
        // while HasQuietError is true. The day boxes come from QuietDays, one two-way CheckBox per
        // QuietDayViewModel, laid out in a WrapPanel.
        return Card(L.QuietSection,
            new CheckBox
            {
                Content = L.QuietEnabled,
                [!ToggleButton.IsCheckedProperty] = new Binding("QuietEnabled") { Mode = BindingMode.TwoWay }
            },
            times,
            new TextBlock
            {
                Classes = { "caption" },
                Text = L.QuietOverMidnight,
                TextWrapping = TextWrapping.Wrap,
                [!IsVisibleProperty] = new Binding("IsOverMidnight")
            },
            new TextBlock { Classes = { "label" }, Text = L.QuietDays },
            new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("QuietDays"),
                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 8 }),
                ItemTemplate = new FuncDataTemplate<QuietDayViewModel>((_, _) => new CheckBox
                {
                    [!ContentProperty] = new Binding("Label"),
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked") { Mode = BindingMode.TwoWay }
                })
            },
            new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("QuietZoneText") },
            new TextBlock
            {
                Classes = { "fieldError" },
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("QuietError"),
                [!IsVisibleProperty] = new Binding("HasQuietError")
            },
            WithResource(new Button
            {
                Content = L.QuietApply,
                HorizontalAlignment = HorizontalAlignment.Left,
                [!Button.CommandProperty] = new Binding("ApplyQuietCommand")
            }, ThemeProperty, "PrimaryButton"));
    }

    /// <summary>
    /// A labelled text field bound two-way to path; the label is repeated as the TextBox's
    /// accessible name because the TextBlock above it is not linked to the box.
    /// </summary>
    private static Control TimeField(string label, string path) => new StackPanel
    {
        Spacing = 4,
        Children =
        {
            new TextBlock { Classes = { "label" }, Text = label },
            new TextBox
            {
                Width = 96,
                [AutomationProperties.NameProperty] = label,
                [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay }
            }
        }
    };

    /// <summary>
    /// A detailCard border holding a level-2 heading and then the children in the order given.
    /// </summary>
    private static Border Card(string title, params Control[] children)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Classes = { "bodyStrong" },
            Text = title,
            [AutomationProperties.HeadingLevelProperty] = 2
        });
        panel.Children.AddRange(children);
        return new Border { Classes = { "detailCard" }, Child = panel };
    }

    /// <summary>
    /// Binds property to the resource under key instead of reading it once, so the value follows
    /// any later change to that resource, such as a theme switch. It returns the control so the
    /// call can be used inline.
    /// </summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
