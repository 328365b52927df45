/*
 * Builds the team chat view in code as a single Avalonia control tree, with the channel pane in a
 * fixed 280-pixel column and the channel area beside it. Controls bind by property name to the
 * view's data context. The channel area rebinds an inner grid to Selected, so its header, message
 * list and composer read the open channel. Item templates build a fresh control tree for each
 * item, and buttons inside a row or card reach commands on an ancestor's data context. Theme
 * brushes, icons and control themes come from resource keys through BindResource.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Behaviors;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.TeamChat;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
    /// <summary>The compiled-binding builders of the message template need a service provider; none of
    /// theirs asks it for anything, so an empty one serves.</summary>
    private static readonly IServiceProvider NoServices = new CompiledAvaloniaXaml.XamlIlContext.Context<TeamChatView>(null);

    /// <summary>
    /// These are assigned while InitializeComponent builds the tree, so they hold null until that
    /// has run.
    /// </summary>
    private Button NewDirectButton = null!;
    private Button NewGroupButton = null!;
    private TextBox TeamComposer = null!;

    /// <summary>
    /// Builds the view in code: the channel list on the left, the open channel on the right. The
    /// attachment card is a resource, so the message template's attachment list finds it by key.
    /// </summary>
    private void InitializeComponent()
    {
        Resources["TeamAttachmentCard"] = new FuncDataTemplate<TeamAttachmentItemViewModel>((_, _) => BuildAttachmentCard());
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*") };
        BindResource(root, Panel.BackgroundProperty, "SurfaceBrush");
        root.Children.Add(BuildChannelPane());
        root.Children.Add(BuildChannelArea());
        Content = root;
    }

    /// <summary>
    /// Each call returns a new template, so the group list and the direct list each get their own,
    /// and every channel item gets a fresh row from CreateChannelItemContent that binds against its
    /// TeamChannelItemViewModel.
    /// </summary>
    private static IDataTemplate CreateChannelItemTemplate()
    {
        return new FuncDataTemplate<TeamChannelItemViewModel>(
            (channel, nameScope) => CreateChannelItemContent());
    }

    /// <summary>One channel row: avatar, name with the muted mark, the last message, the unread badge.</summary>
    private static Control CreateChannelItemContent()
    {
        // The empty Binding passes the row's own channel item as the command parameter, so
        // OpenChannelCommand on the ancestor view model learns which channel was clicked.
        var button = new Button { [!Button.CommandProperty] = AncestorViewModelBinding("OpenChannelCommand"), [!Button.CommandParameterProperty] = new Binding() };
        button.Classes.Add("rowButton");
        BindResource(button, ThemeProperty, "SubtleButton");
        button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var row = new Border();
        row.Classes.Add("listRow");
        // The "marked" class is added while IsSelected is true and removed when it turns false, so
        // the selected row is styled without rebuilding it.
        row.BindClass("marked", new Binding("IsSelected"), null);
        button.Content = row;

        // The columns are a 36-pixel avatar slot (the avatar is 28 pixels wide), the details
        // taking the rest, and the badge sized to its content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("36,*,Auto") };
        row.Child = grid;

        var avatar = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Top };
        avatar.Classes.Add("avatar");
        // The avatar colour is derived from the channel Title by AppConverters.AvatarBrush, and
        // the circle shows the Initials text.
        avatar.Bind(Border.BackgroundProperty, new Binding("Title") { Converter = AppConverters.AvatarBrush });
        avatar.Child = new TextBlock { FontSize = 11, [!TextBlock.TextProperty] = new Binding("Initials") };
        grid.Children.Add(avatar);

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Title") };
        name.Classes.Add("itemTitle");
        title.Children.Add(name);
        // The muted mark has fixed text and is only visible while IsMuted is true.
        var muted = new TextBlock { Text = L.TeamMuted, [!IsVisibleProperty] = new Binding("IsMuted") };
        muted.Classes.Add("caption");
        title.Children.Add(muted);
        var details = new StackPanel { [Grid.ColumnProperty] = 1, Children = { title } };
        // The last-message line is hidden when HasLastMessage is false, leaving only the title in
        // the details column.
        var last = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("LastMessageText"),
            [!IsVisibleProperty] = new Binding("HasLastMessage"),
        };
        last.Classes.Add("caption");
        details.Children.Add(last);
        grid.Children.Add(details);

        // The badge sits in the Auto column, so while HasUnread hides it the column takes no width
        // and the details get the room.
        var badge = new Border
        {
            [Grid.ColumnProperty] = 2,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("HasUnread"),
            Child = new TextBlock { FontSize = 10, [!TextBlock.TextProperty] = new Binding("UnreadText") },
        };
        badge.Classes.Add("badge");
        grid.Children.Add(badge);
        return button;
    }

    private Control BuildChannelPane()
    {
        // Only the right edge carries a border, which draws the divider between the pane and the
        // channel area.
        var pane = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        BindResource(pane, Border.BorderBrushProperty, "DividerBrush");
        var dock = new DockPanel();
        pane.Child = dock;

        // The heading fills the star column, and the two icon buttons take the Auto columns 1 and
        // 2 through HeaderButton's column argument.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(12, 12, 8, 8) };
        var heading = new TextBlock { Text = L.SectionTeam, VerticalAlignment = VerticalAlignment.Center };
        heading.Classes.Add("title");
        header.Children.Add(heading);
        NewDirectButton = HeaderButton(L.TeamNewDirect, "SemiIconUserAdd", 1);
        // Each header button gets its own flyout, built once here and shown when the button is
        // clicked.
        NewDirectButton.Flyout = new Flyout { Content = BuildPeoplePicker() };
        NewGroupButton = HeaderButton(L.TeamNewGroup, "SemiIconUserGroup", 2);
        NewGroupButton.Flyout = new Flyout { Content = BuildGroupPicker() };
        header.Children.Add(NewDirectButton);
        header.Children.Add(NewGroupButton);
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        // TwoWay sends each edit back to SearchText; the other bindings in this pane only read.
        var search = new TextBox { Watermark = L.TeamSearch, Margin = new Thickness(12, 0, 12, 8), [!TextBox.TextProperty] = new Binding("SearchText") { Mode = BindingMode.TwoWay } };
        search.Classes.Add("areaSearch");
        AutomationProperties.SetName(search, L.TeamSearch);
        DockPanel.SetDock(search, Dock.Top);
        dock.Children.Add(search);

        // The load-more button is docked before the list panel is added. A DockPanel fills the
        // remaining space with its last child, so this order keeps the button pinned at the
        // bottom.
        var more = new Button { Content = L.TeamLoadMore, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8), [!Button.CommandProperty] = new Binding("LoadMoreChannelsCommand"), [!IsVisibleProperty] = new Binding("HasMoreChannels") };
        BindResource(more, ThemeProperty, "LinkButton");
        DockPanel.SetDock(more, Dock.Bottom);
        dock.Children.Add(more);

        // Groups are listed above direct chats, and each section heading hides through its Has...
        // flag.
        var lists = new StackPanel { Margin = new Thickness(6, 0) };
        lists.Children.Add(SectionHeading(L.TeamSectionGroups, "HasGroups"));
        lists.Children.Add(new ItemsControl { ItemTemplate = CreateChannelItemTemplate(), [!ItemsControl.ItemsSourceProperty] = new Binding("Groups") });
        lists.Children.Add(SectionHeading(L.TeamSectionDirect, "HasDirects"));
        lists.Children.Add(new ItemsControl { ItemTemplate = CreateChannelItemTemplate(), [!ItemsControl.ItemsSourceProperty] = new Binding("Directs") });

        var empty = new StackPanel { Spacing = 6, Margin = new Thickness(16), [!IsVisibleProperty] = new Binding("IsEmpty") };
        var emptyText = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("EmptyText") };
        emptyText.Classes.Add("bodyStrong");
        empty.Children.Add(emptyText);
        var emptyHint = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("EmptyHint") };
        emptyHint.Classes.Add("secondary");
        empty.Children.Add(emptyHint);
        // The empty-state action button reports through the OnEmptyActionClick handler rather than
        // a bound command. Its label and visibility come from EmptyActionLabel and HasEmptyAction.
        var emptyAction = new Button { [!ContentProperty] = new Binding("EmptyActionLabel"), [!IsVisibleProperty] = new Binding("HasEmptyAction") };
        BindResource(emptyAction, ThemeProperty, "LinkButton");
        emptyAction.Click += OnEmptyActionClick;
        empty.Children.Add(emptyAction);

        // As the last DockPanel child this Panel fills the remaining space. Its children overlap
        // in order, so the empty state draws over the list and the 2-pixel loading bar lies across
        // the top edge. MinHeight 0 lets the height of 2 hold where a theme sets a larger minimum.
        dock.Children.Add(new Panel
        {
            Children =
            {
                new ScrollViewer { Content = lists },
                empty,
                new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2, VerticalAlignment = VerticalAlignment.Top, [!IsVisibleProperty] = new Binding("IsLoading") },
            },
        });
        return pane;
    }

    /// <summary>
    /// Both header buttons bind the same LoadPeopleCommand, so a click runs it and opens the
    /// button's picker flyout. Both hide together while CanStartChats is false.
    /// </summary>
    private static Button HeaderButton(string label, string icon, int column)
    {
        var button = new Button
        {
            [Grid.ColumnProperty] = column,
            Content = new PathIcon { Width = 16, Height = 16 },
            [!Button.CommandProperty] = new Binding("LoadPeopleCommand"),
            [!IsVisibleProperty] = new Binding("CanStartChats"),
        };
        // The cast holds because Content was set to a PathIcon just above; the icon's geometry
        // comes from the resource named by icon.
        BindResource((PathIcon)button.Content, PathIcon.DataProperty, icon);
        BindResource(button, ThemeProperty, "IconButton");
        // The button shows only an icon, so the label serves as both its tooltip and its
        // automation name.
        ToolTip.SetTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }

    private static Control SectionHeading(string text, string visibleWhen)
    {
        // visibleWhen is a property path on the pane's data context; for example, "HasGroups"
        // hides the groups heading while there are no groups.
        var heading = new TextBlock { Text = text, Margin = new Thickness(10, 8, 10, 2), [!IsVisibleProperty] = new Binding(visibleWhen) };
        heading.Classes.Add("label");
        return heading;
    }

    /// <summary>The people picker of a new direct chat: search and the team directory.</summary>
    private static Control BuildPeoplePicker()
    {
        var panel = new StackPanel { Width = 280, Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = L.TeamNewDirect, Classes = { "bodyStrong" } });
        panel.Children.Add(new TextBox { Watermark = L.TeamDirectSearch, [!TextBox.TextProperty] = new Binding("PeopleSearch") { Mode = BindingMode.TwoWay } });
        // MaxHeight 320 bounds the directory list; longer lists scroll inside the flyout instead
        // of growing it.
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 320,
            Content = new ItemsControl { ItemTemplate = CreateMemberRowTemplate(), [!ItemsControl.ItemsSourceProperty] = new Binding("People") },
        });
        // This hint is shown only when HasNoPeople is true.
        panel.Children.Add(new TextBlock { Text = L.TeamNoPeople, Classes = { "secondary" }, [!IsVisibleProperty] = new Binding("HasNoPeople") });
        return panel;
    }

    /// <summary>A new group: its name and the members picked from the directory.</summary>
    private static Control BuildGroupPicker()
    {
        var panel = new StackPanel { Width = 280, Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = L.TeamNewGroup, Classes = { "bodyStrong" } });
        // MaxLength caps typed input at BelvoLorApi.MaxTeamChannelNameLength, so the field keeps
        // names within the API's channel name limit.
        var name = new TextBox { Watermark = L.TeamGroupName, MaxLength = BelvoLorApi.MaxTeamChannelNameLength, [!TextBox.TextProperty] = new Binding("GroupName") { Mode = BindingMode.TwoWay } };
        AutomationProperties.SetName(name, L.TeamGroupName);
        panel.Children.Add(name);
        panel.Children.Add(new TextBlock { Text = L.TeamGroupMembers, Classes = { "label" } });
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 260,
            Content = new ItemsControl { ItemTemplate = CreateMemberPickerTemplate(), [!ItemsControl.ItemsSourceProperty] = new Binding("GroupCandidates") },
        });
        // CreateGroupCommand reads the group state set through this flyout's bindings: GroupName,
        // and the picks made in the GroupCandidates list.
        var create = new Button { Content = L.TeamCreateGroup, HorizontalAlignment = HorizontalAlignment.Right, [!Button.CommandProperty] = new Binding("CreateGroupCommand") };
        BindResource(create, ThemeProperty, "PrimaryButton");
        panel.Children.Add(create);
        return panel;
    }

    /// <summary>The open channel over the whole right side; a hint while none is open.</summary>
    private Control BuildChannelArea()
    {
        // The "!HasSelection" path negates the flag, so this hint shows only while no channel is
        // open.
        var placeholder = new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("!HasSelection"),
        };
        placeholder.Children.Add(new TextBlock { Text = L.TeamSelect, Classes = { "title" }, HorizontalAlignment = HorizontalAlignment.Center });
        placeholder.Children.Add(new TextBlock { Text = L.TeamSelectHint, Classes = { "secondary" }, HorizontalAlignment = HorizontalAlignment.Center });

        // Rebinding DataContext to Selected makes every binding below read the open channel. The
        // three rows hold the header (row 0 by default), the message list (row 1) and the composer
        // (row 2).
        var channel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            [!DataContextProperty] = new Binding("Selected"),
        };
        channel.Children.Add(BuildChannelHeader());
        channel.Children.Add(BuildMessageList());
        channel.Children.Add(BuildComposer());
        // The visibility is read on a wrapper, against the section, not against the (null) channel.
        var shown = new Panel { [!IsVisibleProperty] = new Binding("HasSelection"), Children = { channel } };
        // The hint and the channel overlap in one Panel, and their opposite HasSelection bindings
        // keep just one of them visible.
        return new Panel { [Grid.ColumnProperty] = 1, Children = { placeholder, shown } };
    }

    private static Control BuildChannelHeader()
    {
        // Only the bottom edge has a border, which separates the header from the messages.
        var header = new Border { Padding = new Thickness(16, 12), BorderThickness = new Thickness(0, 0, 0, 1) };
        BindResource(header, Border.BorderBrushProperty, "DividerBrush");
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        line.Children.Add(new TextBlock { Classes = { "title" }, [!TextBlock.TextProperty] = new Binding("Title") });
        // The archived and muted marks read nested paths through Item on the selected channel.
        line.Children.Add(new TextBlock { Text = L.TeamArchived, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, [!IsVisibleProperty] = new Binding("Item.IsArchived") });
        line.Children.Add(new TextBlock { Text = L.TeamMuted, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, [!IsVisibleProperty] = new Binding("Item.IsMuted") });
        header.Child = line;
        return header;
    }

    /// <summary>The messages, oldest first, under the button that pages back; TeamMessageTemplate.Build
    /// is the message template.</summary>
    private static Control BuildMessageList()
    {
        var list = new StackPanel { Margin = new Thickness(16, 8) };
        // The older button sits above the messages and is visible only while HasOlder is true.
        var older = new Button { Content = L.TeamLoadOlder, HorizontalAlignment = HorizontalAlignment.Center, [!Button.CommandProperty] = new Binding("LoadOlderCommand"), [!IsVisibleProperty] = new Binding("HasOlder") };
        BindResource(older, ThemeProperty, "LinkButton");
        list.Children.Add(older);
        list.Children.Add(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TeamChatMessageViewModel>((_, _) => (Control)TeamMessageTemplate.Build(NoServices)),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Messages"),
        });

        var scroller = new ScrollViewer { Content = list };
        // Both scroll behaviours are switched on for this scroller; the older button and the
        // messages scroll together inside it.
        ScrollViewerBehaviors.SetAutoScrollToEnd(scroller, true);
        ScrollViewerBehaviors.SetKeepPlaceOnPrepend(scroller, true);
        // The no-messages text is centered over the scroller and is shown only when HasNoMessages
        // is true.
        var none = new TextBlock { Text = L.TeamNoMessages, Classes = { "secondary" }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, [!IsVisibleProperty] = new Binding("HasNoMessages") };
        return new Panel
        {
            [Grid.RowProperty] = 1,
            Children =
            {
                scroller,
                none,
                new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2, VerticalAlignment = VerticalAlignment.Top, [!IsVisibleProperty] = new Binding("IsLoading") },
            },
        };
    }

    /// <summary>Mention suggestions, upload chips, the read-only and editing hints, and the composer
    /// with its attach and send buttons; files dropped on it go up as well.</summary>
    private Control BuildComposer()
    {
        var area = new StackPanel { [Grid.RowProperty] = 2, Spacing = 6, Margin = new Thickness(16, 8, 16, 12) };
        // Files dropped anywhere on the composer area go to DropFilesCommand of the open channel.
        area.Bind(FileDropBehaviors.DropCommandProperty, new Binding("DropFilesCommand"));

        // The suggestion rows and their panel come from BuildMentionRow and BuildMentionPanel. The
        // list is only visible while HasMentionSuggestions is true.
        var mentions = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TeamMentionItemViewModel>((_, _) => BuildMentionRow()),
            ItemsPanel = new FuncTemplate<Panel?>(BuildMentionPanel),
            [!ItemsControl.ItemsSourceProperty] = new Binding("MentionSuggestions"),
            [!IsVisibleProperty] = new Binding("HasMentionSuggestions"),
        };
        AutomationProperties.SetName(mentions, L.TeamMentionSuggestions);
        area.Children.Add(mentions);
        // A WrapPanel lets the upload chips flow onto further lines instead of widening the
        // composer.
        area.Children.Add(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TeamUploadItemViewModel>((_, _) => BuildUploadChip()),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Uploads"),
        });
        area.Children.Add(new TextBlock { Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("ReadOnlyHint"), [!IsVisibleProperty] = new Binding("IsReadOnly") });

        // The editing bar shows while IsEditing is true, and its cancel link runs
        // CancelEditCommand.
        var editing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, [!IsVisibleProperty] = new Binding("IsEditing") };
        editing.Children.Add(new TextBlock { Text = L.TeamEditingHint, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center });
        var cancel = new Button { Content = L.Cancel, [!Button.CommandProperty] = new Binding("CancelEditCommand") };
        BindResource(cancel, ThemeProperty, "LinkButton");
        editing.Children.Add(cancel);
        area.Children.Add(editing);

        // The columns hold the attach button, the text box, and the send button. The whole row is
        // hidden unless CanWrite is true.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 6, [!IsVisibleProperty] = new Binding("CanWrite") };
        var attach = new Button { Content = new PathIcon { Width = 16, Height = 16 }, VerticalAlignment = VerticalAlignment.Bottom, [!Button.CommandProperty] = new Binding("AttachCommand") };
        BindResource((PathIcon)attach.Content, PathIcon.DataProperty, "SemiIconPaperclip");
        BindResource(attach, ThemeProperty, "IconButton");
        ToolTip.SetTip(attach, L.AttachFile);
        AutomationProperties.SetName(attach, L.AttachFile);
        row.Children.Add(attach);

        // AcceptsReturn lets the text hold line breaks, and MaxHeight 160 lets the box grow with
        // its text up to that height. MaxLength caps a message at
        // BelvoLorApi.MaxTeamMessageLength.
        TeamComposer = new TextBox
        {
            [Grid.ColumnProperty] = 1,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 160,
            MaxLength = BelvoLorApi.MaxTeamMessageLength,
            [!TextBox.WatermarkProperty] = new Binding("ComposerPlaceholder"),
            [!TextBox.TextProperty] = new Binding("ComposerText") { Mode = BindingMode.TwoWay },
        };
        // The automation name follows the placeholder, so assistive tools announce whatever
        // ComposerPlaceholder currently says.
        TeamComposer.Bind(AutomationProperties.NameProperty, new Binding("ComposerPlaceholder"));
        TeamComposer.Bind(TextBoxBehaviors.SubmitCommandProperty, new Binding("SendCommand"));
        // The empty Binding passes the open channel view model itself as the suggestion target.
        TeamComposer.Bind(TextBoxBehaviors.SuggestionTargetProperty, new Binding());
        // SubmitCommand is bound to SendCommand through TextBoxBehaviors. Key presses also reach
        // OnComposerKeyDown in the code-behind.
        TeamComposer.KeyDown += OnComposerKeyDown;
        row.Children.Add(TeamComposer);

        var send = new Button { [Grid.ColumnProperty] = 2, Content = new PathIcon { Width = 16, Height = 16 }, VerticalAlignment = VerticalAlignment.Bottom, [!Button.CommandProperty] = new Binding("SendCommand") };
        BindResource((PathIcon)send.Content, PathIcon.DataProperty, "SemiIconSend");
        BindResource(send, ThemeProperty, "PrimaryButton");
        // The send button has only an icon, so SendLabel supplies both its tooltip and its
        // automation name.
        send.Bind(ToolTip.TipProperty, new Binding("SendLabel"));
        send.Bind(AutomationProperties.NameProperty, new Binding("SendLabel"));
        row.Children.Add(send);
        area.Children.Add(row);
        return area;
    }

    /// <summary>
    /// A file of a team message: the image preview, name and size, Open and Save as (Open only for
    /// a type that is safe to open, else the warning), and a busy bar while it downloads. The
    /// commands are the open channel's: the nearest ItemsControl is the message's attachment list,
    /// the second the channel's message list.
    /// </summary>
    private static Control BuildAttachmentCard()
    {
        // The card's automation name comes from AccessibleName, so it is read as one unit.
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(0, 2),
            BorderThickness = new Thickness(1),
            [!AutomationProperties.NameProperty] = new Binding("AccessibleName"),
        };
        BindResource(card, Border.BackgroundProperty, "AttachmentBrush");
        BindResource(card, Border.BorderBrushProperty, "DividerBrush");
        var stack = new StackPanel { Spacing = 4 };
        card.Child = stack;

        var preview = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8), [!IsVisibleProperty] = new Binding("HasPreview") };
        // Uniform with DownOnly shrinks an image to fit 320×240 and never enlarges it, keeping the
        // aspect ratio. For example, a 1280×720 image scales by min(320/1280, 240/720) = 0.25 to
        // 320×180, while a 100×50 image stays at 100×50.
        preview.Child = new Image
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            MaxWidth = 320,
            MaxHeight = 240,
            [!Image.SourceProperty] = new Binding("PreviewBytes") { Converter = AppConverters.PreviewImage },
            [!AutomationProperties.NameProperty] = new Binding("FileName"),
        };
        stack.Children.Add(preview);

        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var fileIcon = new PathIcon { Width = 14, Height = 14 };
        BindResource(fileIcon, PathIcon.DataProperty, "SemiIconFile");
        BindResource(fileIcon, PathIcon.ForegroundProperty, "TextSecondaryBrush");
        name.Children.Add(fileIcon);
        // Long file names are trimmed at 320 pixels, and the tooltip shows the full name.
        name.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 320,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("FileName"),
            [!ToolTip.TipProperty] = new Binding("FileName"),
        });
        name.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, [!TextBlock.TextProperty] = new Binding("SizeText") });
        stack.Children.Add(name);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var open = FileActionButton(L.OpenFile, "SemiIconExternalOpen", "OpenFileCommand");
        // The open button and the warning icon bind CanOpenDirectly and its negation, so just one
        // of them shows. The save button shows in both cases.
        open.Bind(IsVisibleProperty, new Binding("CanOpenDirectly"));
        actions.Children.Add(open);
        actions.Children.Add(FileActionButton(L.SaveFileAs, "SemiIconDownload", "SaveFileCommand"));
        var warning = new PathIcon { Width = 14, Height = 14, [!IsVisibleProperty] = new Binding("!CanOpenDirectly") };
        warning.Classes.Add("error");
        BindResource(warning, PathIcon.DataProperty, "SemiIconAlertTriangle");
        ToolTip.SetTip(warning, L.UnsafeFileWarning);
        AutomationProperties.SetName(warning, L.UnsafeFileWarning);
        actions.Children.Add(warning);
        // This bar runs while IsDownloading is true; the same flag disables both file actions
        // through FileActionButton.
        actions.Children.Add(new ProgressBar { Width = 40, Height = 3, MinHeight = 0, IsIndeterminate = true, VerticalAlignment = VerticalAlignment.Center, [!IsVisibleProperty] = new Binding("IsDownloading") });
        stack.Children.Add(actions);
        // The card keeps its own colours inside an own (accent) bubble, whose style whitens every text.
        foreach (var text in name.Children.OfType<TextBlock>().Concat(actions.Children.OfType<Button>().Select(b => ((Panel)b.Content!).Children.OfType<TextBlock>().First())))
            BindResource(text, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        return card;
    }

    /// <summary>
    /// The command path is built from the name. For example, "SaveFileCommand" becomes
    /// "DataContext.SaveFileCommand", resolved on the second ItemsControl ancestor, and the empty
    /// CommandParameter binding passes the attachment item itself.
    /// </summary>
    private static Button FileActionButton(string label, string icon, string command)
    {
        var iconControl = new PathIcon { Width = 12, Height = 12 };
        BindResource(iconControl, PathIcon.DataProperty, icon);
        var button = new Button
        {
            Padding = new Thickness(8, 6),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { iconControl, new TextBlock { Text = label } } },
            [!IsEnabledProperty] = new Binding("!IsDownloading"),
            [!Button.CommandProperty] = new Binding("DataContext." + command)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl), AncestorLevel = 2 },
            },
            [!Button.CommandParameterProperty] = new Binding(),
        };
        BindResource(button, ThemeProperty, "SubtleButton");
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// GetResourceObservable looks the key up through the target's resource chain and pushes new
    /// values when the resource changes, such as a theme switch. Static builders can therefore call
    /// this before the control is attached, because the lookup resolves once the control joins the
    /// tree.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
