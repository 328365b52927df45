/*
 * Builds the whole shell layout in code, with no markup: a fixed 72-pixel navigation rail on the
 * left and a main area on the right. The rail holds section tabs and an account button with its
 * menu. The main area stacks an error banner and status bars above one content row, where every
 * section view overlaps and only the one whose flag is true is visible. Nearly everything is a
 * binding path resolved against the shell's DataContext, so the view model drives selection,
 * visibility and commands. Theme values come through live resource bindings, while icons are
 * looked up once when the layout is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AppConverters = BelvoLor.Desktop.Converters.AppConverters;
using PresenceBrushes = BelvoLor.Desktop.Converters.PresenceBrushes;
using L = BelvoLor.Desktop.Localization.L;
namespace BelvoLor.Desktop.Views;

public partial class ShellView : UserControl {
    private void InitializeComponent() {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("72,*") };
        root.Children.Add(BuildRail());
        root.Children.Add(BuildMain());
        Content = root;
    }

    /// <summary>
    /// Binds to the resource observable rather than reading the value once, so the property updates
    /// whenever the resource changes, such as on a theme switch.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Unlike BindResource, this is a one-time lookup in the application resources; it yields null
    /// when there is no current application or the key is not a Geometry.
    /// </summary>
    private static Geometry? Icon(string key) {
        return Application.Current?.FindResource(key) as Geometry;
    }

    private Control BuildRail() {
        var rail = new Border();
        BindResource(rail, Border.BackgroundProperty, "RailBackgroundBrush");
        var dock = new DockPanel();
        // The bottom-docked account button must be added before the section list, because the
        // DockPanel's last child fills whatever space remains.
        dock.Children.Add(BuildAccountButton());
        dock.Children.Add(BuildSectionList());
        rail.Child = dock;
        return rail;
    }

    private Button BuildAccountButton() {
        var button = new Button {
            Margin = new Thickness(0, 8, 0, 14),
            Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        DockPanel.SetDock(button, Dock.Bottom);
        BindResource(button, StyledElement.ThemeProperty, "SubtleButton");
        // One binding drives both the hover text and the screen-reader name, so they stay
        // identical.
        button.Bind(ToolTip.TipProperty, new Binding("AccountTooltip"));
        button.Bind(AutomationProperties.NameProperty, new Binding("AccountTooltip"));
        button.Flyout = BuildAccountMenu();

        // The three avatar layers overlap in this 36 by 36 panel; a corner radius of 18, half the
        // size, makes the initials border a circle.
        var avatar = new Panel { Width = 36, Height = 36 };

        var initials = new TextBlock { FontSize = 13 };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        var avatarCircle = new Border { Classes = { "avatar" }, CornerRadius = new CornerRadius(18), Child = initials };
        avatarCircle.Bind(Border.BackgroundProperty, new Binding("DisplayName") { Converter = AppConverters.AvatarBrush });
        avatar.Children.Add(avatarCircle);

        // The negative right and bottom margins push the dot 2 pixels past the avatar's edge.
        var availabilityDot = new Border { Classes = { "availabilityDot" }, Margin = new Thickness(0, 0, -2, -2) };
        // The fallback is the online brush itself (a fallback does not pass through the converter),
        // so the dot shows the online colour instead of none before availability loads.
        availabilityDot.Bind(Border.BackgroundProperty, new Binding("Availability.Status") { FallbackValue = PresenceBrushes.Online, Converter = AppConverters.AvailabilityBrush });
        availabilityDot.Bind(ToolTip.TipProperty, new Binding("Availability.StatusLabel") { FallbackValue = "" });
        availabilityDot.Bind(AutomationProperties.NameProperty, new Binding("Availability.StatusLabel") { FallbackValue = "" });
        avatar.Children.Add(availabilityDot);

        var updateDot = new Border { Classes = { "updateDot" } };
        // The update badge shows only while the update view model reports a hint.
        updateDot.Bind(Visual.IsVisibleProperty, new Binding("Updates.HasUpdateHint"));
        avatar.Children.Add(updateDot);

        button.Content = avatar;
        return button;
    }

    private static MenuFlyout BuildAccountMenu() {
        var menu = new MenuFlyout { Placement = PlacementMode.RightEdgeAlignedBottom };

        // Name and email are disabled items, so they act as non-clickable header lines at the top
        // of the menu.
        var name = new MenuItem { IsEnabled = false };
        name.Bind(MenuItem.HeaderProperty, new Binding("DisplayName"));
        menu.Items.Add(name);

        var email = new MenuItem { IsEnabled = false };
        email.Bind(MenuItem.HeaderProperty, new Binding("Email"));
        // Hides the email line when the address is null or empty instead of leaving a blank row.
        email.Bind(Visual.IsVisibleProperty, new Binding("Email") { Converter = StringConverters.IsNotNullOrEmpty });
        menu.Items.Add(email);

        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = L.AvailabilityLabel, IsEnabled = false });
        // The three entries share one command and differ only in the string parameter ("online",
        // "busy", "offline") and in which flag marks them checked.
        menu.Items.Add(AvailabilityItem(L.AvailabilityOnline, "Availability.IsOnline", "online"));
        menu.Items.Add(AvailabilityItem(L.AvailabilityBusy, "Availability.IsBusy", "busy"));
        menu.Items.Add(AvailabilityItem(L.AvailabilityOffline, "Availability.IsOffline", "offline"));
        menu.Items.Add(new Separator());

        var notifications = new MenuItem { Header = L.NotificationSettings };
        notifications.Bind(MenuItem.CommandProperty, new Binding("OpenNotificationSettingsCommand"));
        menu.Items.Add(notifications);

        var update = new MenuItem();
        // The empty fallbacks keep the item blank and without a command while the Updates path
        // cannot be resolved.
        update.Bind(MenuItem.HeaderProperty, new Binding("Updates.MenuText") { FallbackValue = "" });
        update.Bind(MenuItem.CommandProperty, new Binding("Updates.OpenCommand") { FallbackValue = null });
        menu.Items.Add(update);

        menu.Items.Add(new Separator());

        var signOut = new MenuItem { Header = L.SignOut };
        signOut.Bind(MenuItem.CommandProperty, new Binding("SignOutCommand"));
        menu.Items.Add(signOut);

        return menu;
    }

    /// <summary>
    /// Builds one radio-style availability entry. The checked state is OneWay because clicking a
    /// radio item sets IsChecked locally, and that change must not write back; the view model's
    /// flag decides which entry is checked. The availability string travels as the command
    /// parameter to SetAvailabilityCommand.
    /// </summary>
    private static MenuItem AvailabilityItem(string header, string isCheckedPath, string availability) {
        var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.Radio, CommandParameter = availability };
        item.Bind(MenuItem.IsCheckedProperty, new Binding(isCheckedPath) { FallbackValue = false, Mode = BindingMode.OneWay });
        item.Bind(MenuItem.CommandProperty, new Binding("Availability.SetAvailabilityCommand") { FallbackValue = null });
        return item;
    }

    private ListBox BuildSectionList() {
        var sections = new ListBox { Classes = { "rail" }, Margin = new Thickness(0, 12, 0, 0) };
        // The order of the items below defines the index: 0 conversations, 1 tickets, 2 team, 3
        // contacts, 4 visitors. Adding or reordering items changes which index the view model
        // receives.
        sections.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedSectionIndex") { Mode = BindingMode.TwoWay });
        // The handler receives direct and bubbled taps; passing false means taps already marked
        // handled by an inner element never reach it.
        sections.AddHandler(InputElement.TappedEvent, OnRailTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        sections.Items.Add(RailItem(L.SectionConversations, "SemiIconComment", "Inbox"));
        sections.Items.Add(RailItem(L.SectionTickets, "SemiIconCheckList", "Tickets"));
        sections.Items.Add(RailItem(L.SectionTeam, "SemiIconUserListStroked", "TeamChat"));
        sections.Items.Add(ContactsRailItem());
        sections.Items.Add(RailItem(L.SectionVisitors, "SemiIconGlobe", "Visitors"));
        return sections;
    }

    /// <summary>
    /// The section argument prefixes every bound path. For example, "Tickets" binds
    /// "Tickets.RailTooltip", "Tickets.UnreadBadgeText" and "Tickets.HasUnread". When the
    /// sub-view-model is missing, the tooltip and help text fall back to the plain label and the
    /// badge stays hidden.
    /// </summary>
    private static ListBoxItem RailItem(string label, string iconKey, string section) {
        var item = new ListBoxItem();
        item.Bind(ToolTip.TipProperty, new Binding(section + ".RailTooltip") { FallbackValue = label });
        // The accessible name is the fixed label; the changing tooltip text goes to the help text
        // instead.
        AutomationProperties.SetName(item, label);
        item.Bind(AutomationProperties.HelpTextProperty, new Binding(section + ".RailTooltip") { FallbackValue = label });

        var badgeText = new TextBlock { FontSize = 10 };
        badgeText.Bind(TextBlock.TextProperty, new Binding(section + ".UnreadBadgeText") { FallbackValue = "" });
        var badge = new Border { Classes = { "badge", "onRail" }, Child = badgeText };
        badge.Bind(Visual.IsVisibleProperty, new Binding(section + ".HasUnread") { FallbackValue = false });

        // Icon and badge share one panel, so the unread badge draws over the icon.
        var icon = new Panel { HorizontalAlignment = HorizontalAlignment.Center };
        icon.Children.Add(new PathIcon { Data = Icon(iconKey) });
        icon.Children.Add(badge);

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Classes = { "railLabel" }, Text = label });
        item.Content = content;
        return item;
    }

    /// <summary>
    /// Unlike RailItem, this entry has fixed tooltip text and no unread badge, so it binds nothing
    /// from the view model.
    /// </summary>
    private static ListBoxItem ContactsRailItem() {
        var item = new ListBoxItem();
        ToolTip.SetTip(item, L.SectionContacts);
        AutomationProperties.SetName(item, L.SectionContacts);
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new PathIcon { Data = Icon("SemiIconUserGroup"), HorizontalAlignment = HorizontalAlignment.Center });
        content.Children.Add(new TextBlock { Classes = { "railLabel" }, Text = L.SectionContacts });
        item.Content = content;
        return item;
    }

    private Control BuildMain() {
        // Row 0 holds the error banner, row 1 the status bars, and row 2 every section view plus
        // the loading bar, all overlapping.
        var main = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetColumn(main, 1);

        // The banner keeps the default row 0, so it needs no Grid.SetRow call.
        main.Children.Add(BuildErrorBanner());

        var bars = new StackPanel();
        Grid.SetRow(bars, 1);
        bars.Children.Add(BuildConnectionBar());
        bars.Children.Add(BuildAvailabilityBar());
        main.Children.Add(bars);

        main.Children.Add(BuildConversations());
        main.Children.Add(SectionView(new TicketsView(), "Tickets", "IsTicketsSection"));
        main.Children.Add(SectionView(new TeamChatView(), "TeamChat", "IsTeamChatSection"));
        main.Children.Add(SectionView(new ContactsView(), "Contacts", "IsContactsSection"));
        main.Children.Add(SectionView(new VisitorsView(), "Visitors", "IsVisitorsSection"));
        // Notification settings get a section view here but have no entry in the rail list.
        main.Children.Add(SectionView(new NotificationSettingsView(), "NotificationSettings", "IsNotificationSettingsSection"));

        // Shares row 2 with the section views and is added last, so it draws on top as a 2-pixel
        // strip along the top edge. MinHeight 0 lets the 2-pixel height hold against any larger
        // minimum from the theme.
        var progress = new ProgressBar {
            VerticalAlignment = VerticalAlignment.Top,
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
        };
        Grid.SetRow(progress, 2);
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        main.Children.Add(progress);

        return main;
    }

    /// <summary>
    /// Gives a section view its own sub-view-model as DataContext. Because of that, its visibility
    /// flag cannot be read from its own DataContext. FindAncestor searches upward from the view's
    /// parent to the nearest UserControl, the shell, and reads the flag from the shell's view
    /// model. The false fallback keeps the view hidden until that ancestor is found.
    /// </summary>
    private static Control SectionView(Control view, string viewModelPath, string isVisiblePath) {
        Grid.SetRow(view, 2);
        view.Bind(StyledElement.DataContextProperty, new Binding(viewModelPath));
        view.Bind(Visual.IsVisibleProperty, new Binding("DataContext." + isVisiblePath) {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            FallbackValue = false,
        });
        return view;
    }

    private static Control BuildErrorBanner() {
        var banner = new Border { Classes = { "errorBanner", "bar" } };
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

        // The message takes the flexible column and wraps, and the optional action and the close
        // button take only their own width on the right.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };

        var message = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        layout.Children.Add(message);

        var action = new Button { Classes = { "link" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(action, 1);
        BindResource(action, StyledElement.ThemeProperty, "LinkButton");
        // The action link appears only when the current error offers one; its label and command
        // also come from the view model.
        action.Bind(Visual.IsVisibleProperty, new Binding("HasErrorAction"));
        action.Bind(Button.CommandProperty, new Binding("ErrorActionCommand"));
        action.Bind(ContentControl.ContentProperty, new Binding("ErrorActionLabel"));
        layout.Children.Add(action);

        var close = new Button {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new PathIcon { Data = Icon("SemiIconClose"), Width = 10, Height = 10 },
        };
        Grid.SetColumn(close, 2);
        BindResource(close, StyledElement.ThemeProperty, "IconButton");
        close.Bind(Button.CommandProperty, new Binding("DismissErrorCommand"));
        ToolTip.SetTip(close, L.Close);
        AutomationProperties.SetName(close, L.Close);
        layout.Children.Add(close);

        banner.Child = layout;
        return banner;
    }

    private static Control BuildConnectionBar() {
        // This bar sits above the availability bar in row 1, so both stack when the connection is
        // lost while the user is not online.
        var bar = new Border { Classes = { "infobar", "error", "bar" } };
        bar.Bind(Visual.IsVisibleProperty, new Binding("IsDisconnected"));

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };

        layout.Children.Add(new PathIcon {
            Classes = { "error" },
            Data = Icon("SemiIconAlertTriangle"),
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The title run is semibold and the retry text is regular; the plain " " string becomes a
        // run of its own, giving the space between them.
        var text = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Inlines = new InlineCollection {
                new Run(L.ConnectionLostTitle) { FontWeight = FontWeight.SemiBold },
                " ",
                new Run(L.ConnectionLostRetrying),
            },
        };
        Grid.SetColumn(text, 1);
        layout.Children.Add(text);

        var reconnect = new Button { Content = L.ReconnectNow, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(reconnect, 2);
        reconnect.Bind(Button.CommandProperty, new Binding("ReconnectCommand"));
        layout.Children.Add(reconnect);

        bar.Child = layout;
        return bar;
    }

    private static Control BuildAvailabilityBar() {
        var bar = new Border { Classes = { "infobar", "warn", "bar" } };
        // The false fallback keeps the warning hidden until the availability view model is
        // present.
        bar.Bind(Visual.IsVisibleProperty, new Binding("Availability.IsNotOnline") { FallbackValue = false });

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };

        var dot = new Border {
            Classes = { "availabilityDot" },
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Uses the same binding and online fallback as the avatar dot, so both dots always show
        // the same colour.
        dot.Bind(Border.BackgroundProperty, new Binding("Availability.Status") { FallbackValue = PresenceBrushes.Online, Converter = AppConverters.AvailabilityBrush });
        layout.Children.Add(dot);

        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Availability.BannerText") { FallbackValue = "" });
        layout.Children.Add(text);

        // Passes "online", the same parameter the menu's online entry sends, to the same command,
        // so both controls take the same path.
        var setOnline = new Button {
            VerticalAlignment = VerticalAlignment.Center,
            Content = L.SetOnline,
            CommandParameter = "online",
        };
        Grid.SetColumn(setOnline, 2);
        BindResource(setOnline, StyledElement.ThemeProperty, "LinkButton");
        setOnline.Bind(Button.CommandProperty, new Binding("Availability.SetAvailabilityCommand") { FallbackValue = null });
        layout.Children.Add(setOnline);

        bar.Child = layout;
        return bar;
    }

    private static Control BuildConversations() {
        // This grid gets no DataContext of its own, so the "Inbox" and "ActiveConversation" paths
        // below resolve against the shell's view model.
        var conversations = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*") };
        Grid.SetRow(conversations, 2);
        conversations.Bind(Visual.IsVisibleProperty, new Binding("IsConversationsSection"));

        var inbox = new InboxView();
        inbox.Bind(StyledElement.DataContextProperty, new Binding("Inbox"));
        var inboxBorder = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = inbox };
        BindResource(inboxBorder, Border.BorderBrushProperty, "DividerBrush");
        conversations.Children.Add(inboxBorder);

        var detail = new Panel();
        Grid.SetColumn(detail, 1);

        var conversation = new ConversationView();
        conversation.Bind(StyledElement.DataContextProperty, new Binding("ActiveConversation"));
        var conversationHost = new Panel { Children = { conversation } };
        // The conversation host and the empty placeholder bind to the same flag, one directly and
        // one negated with the "!" prefix, so exactly one of them shows.
        conversationHost.Bind(Visual.IsVisibleProperty, new Binding("HasActiveConversation"));
        detail.Children.Add(conversationHost);

        var empty = new StackPanel {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        empty.Bind(Visual.IsVisibleProperty, new Binding("!HasActiveConversation"));
        var emptyIcon = new PathIcon { Data = Icon("SemiIconComment"), Width = 44, Height = 44 };
        // The icon colour follows the theme through a live resource binding.
        BindResource(emptyIcon, TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
        empty.Children.Add(emptyIcon);
        empty.Children.Add(new TextBlock { Classes = { "title" }, Text = L.NoConversationSelected, HorizontalAlignment = HorizontalAlignment.Center });
        empty.Children.Add(new TextBlock { Classes = { "secondary" }, Text = L.NoConversationSelectedHint, HorizontalAlignment = HorizontalAlignment.Center });
        detail.Children.Add(empty);

        conversations.Children.Add(detail);
        return conversations;
    }
}
