/*
 * Builds the conversation screen's control tree in code. Each builder returns a detached control
 * that the root grid places by its Grid.Row or Grid.Column value. Visibility comes from bindings
 * to Offers, Show, Has and Is flags, and commands are bound by name, both against the view's data
 * context. Builders that create controls needed elsewhere store them in fields, which
 * InitializeComponent then names. Small helpers at the end give the buttons here a shared pattern
 * for command, theme, tooltip and accessible name.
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
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Behaviors;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The conversation's tree: header, banners, the message list, the composer, and beside them the
/// side pane (ConversationView.SidePane.cs). Rows 0-4 of the first column hold header, banners, messages,
/// indicators and composer; the side pane spans all five rows of the second column, or lies over
/// the message row when the view is narrow (ApplySidePanelLayout).
/// </summary>
public partial class ConversationView
{
    /// <summary>
    /// These fields are filled while the builders run and stay null until InitializeComponent has
    /// executed. The null! only silences the nullable warning.
    /// </summary>
    private Border SidePane = null!;
    private Border HeaderBar = null!;
    private StackPanel CommandBar = null!;
    private Button CloseButton = null!;
    private Button MoreButton = null!;
    private Panel TeamShareAnchor = null!;
    private Button KnowledgeButton = null!;
    private TextBox KnowledgeSearchBox = null!;
    private Button CannedButton = null!;
    private TextBox ComposerBox = null!;
    private Button SidePanelToggle = null!;
    private Button SidePanelCloseButton = null!;
    private Button TransferButton = null!;
    private TextBox TransferSearchBox = null!;
    private TextBox TransferNoteBox = null!;
    private Button DictationFinishButton = null!;

    /// <summary>
    /// Row 2 is the only star row, so the messages get all spare height. The builders must run
    /// before the naming loop, because the loop reads the fields they assign, and a field still
    /// null would throw there.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
        };
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildBanners());
        root.Children.Add(BuildMessageList());
        root.Children.Add(BuildTransferDialog());
        root.Children.Add(BuildIndicators());
        root.Children.Add(BuildComposer());
        root.Children.Add(SidePane = BuildSidePane());
        // The named controls carry their names, as a loaded layout would give them.
        foreach (var (control, name) in new (Control, string)[]
        {
            (SidePane, nameof(SidePane)), (HeaderBar, nameof(HeaderBar)), (CommandBar, nameof(CommandBar)),
            (CloseButton, nameof(CloseButton)), (MoreButton, nameof(MoreButton)), (TeamShareAnchor, nameof(TeamShareAnchor)),
            (KnowledgeButton, nameof(KnowledgeButton)), (KnowledgeSearchBox, nameof(KnowledgeSearchBox)),
            (CannedButton, nameof(CannedButton)), (ComposerBox, nameof(ComposerBox)), (SidePanelToggle, nameof(SidePanelToggle)),
            (SidePanelCloseButton, nameof(SidePanelCloseButton)), (TransferButton, nameof(TransferButton)),
            (TransferSearchBox, nameof(TransferSearchBox)), (TransferNoteBox, nameof(TransferNoteBox)),
            (DictationFinishButton, nameof(DictationFinishButton)),
        })
            control.Name = name;
        Content = root;
    }

    // ---- header ------------------------------------------------------------

    private Control BuildHeader()
    {
        // A 36-pixel square with radius 18 draws a circle. Its fill is derived from Title through
        // AvatarBrush, so the colour follows the title, and the initials sit inside.
        var avatar = new Border
        {
            Classes = { "avatar" },
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding("Title") { Converter = AppConverters.AvatarBrush },
            Child = BoundText("Initials"),
        };
        var presence = new Border
        {
            Classes = { "presence" },
            Width = 11,
            Height = 11,
            CornerRadius = new CornerRadius(6),
            [!Border.BackgroundProperty] = new Binding("VisitorPresence") { Converter = AppConverters.VisitorPresenceBrush },
            [!ToolTip.TipProperty] = new Binding("VisitorPresenceText"),
        };
        // The presence dot is added after the avatar in the same Panel cell, so it is drawn on top
        // of it.
        var face = new Panel { VerticalAlignment = VerticalAlignment.Center, Children = { avatar, presence } };

        // The title trims with an ellipsis so that a long title cannot push the status and
        // priority out of view.
        var title = BoundText("Title", "title");
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var status = new Border { Classes = { "ticketValue" }, Child = BoundText("StatusText") };
        // Where the buttons leave too little room, the status and the priority wrap under the title.
        var titleLine = new WrapPanel { ItemSpacing = 8, Children = { title, status, BuildPriorityButton() } };
        var details = BoundText("HeaderDetails", "caption");
        details.TextTrimming = TextTrimming.CharacterEllipsis;
        var titles = new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 2, Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center, Children = { titleLine, details } };

        // Each command button shows only while its Offers or Show flag holds, so the bar's width
        // changes with the conversation's state.
        CommandBar = new StackPanel { [Grid.ColumnProperty] = 2, Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Take over gets the primary theme; the other buttons use the default secondary one.
        CommandBar.Children.Add(CommandButton(L.TakeOver, "TakeOverCommand", "OffersTakeOver", "PrimaryButton"));
        CommandBar.Children.Add(CommandButton(L.ResumeAi, "ResumeAiCommand", "OffersResumeAi"));
        var assign = CommandButton(L.AssignToMe, "AssignToMeCommand", "OffersAssignToMe");
        ToolTip.SetTip(assign, L.AssignToMeTip);
        CommandBar.Children.Add(assign);
        CommandBar.Children.Add(TransferButton = CommandButton(L.TransferDialogTitle, "OpenTransferCommand", "OffersTransfer"));
        CommandBar.Children.Add(CommandButton(L.Reopen, "ReopenCommand", "OffersReopen"));
        // Close appears here while ShowCloseInBar holds. The More menu has its own Close entry,
        // shown by ShowCloseInMenu.
        CloseButton = CommandButton(L.CloseConversation, "CloseCommand", "ShowCloseInBar");
        ToolTip.SetTip(CloseButton, L.CloseConversationTip);
        CommandBar.Children.Add(CloseButton);
        CommandBar.Children.Add(MoreButton = BuildMoreButton());
        // The sidebar toggle is given no fixed name; its tooltip and accessible name both follow
        // SidePanelToggleToolTip.
        SidePanelToggle = IconButton("SemiIconSidebar", "ToggleSidePanelCommand", null);
        SidePanelToggle.Bind(ToolTip.TipProperty, new Binding("SidePanelToggleToolTip"));
        SidePanelToggle.Bind(AutomationProperties.NameProperty, new Binding("SidePanelToggleToolTip"));
        CommandBar.Children.Add(SidePanelToggle);

        // The team-share flyout opens from this empty anchor once the More menu has closed.
        TeamShareAnchor = new Panel { [Grid.ColumnProperty] = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        // The anchor shares column 2 with the command bar, aligned bottom-right, so the flyout
        // opens below the bar's right edge.
        FlyoutBase.SetAttachedFlyout(TeamShareAnchor, new Flyout { Placement = PlacementMode.BottomEdgeAlignedRight, Content = BuildTeamShare() });

        // Column 0 is sized to the avatar, column 1 takes the rest for the titles, and column 2 is
        // sized to the command bar.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { face, titles, CommandBar, TeamShareAnchor } };
        HeaderBar = new Border { Padding = new Thickness(16, 10), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        BindResource(HeaderBar, Border.BorderBrushProperty, "DividerBrush");
        return HeaderBar;
    }

    /// <summary>
    /// The flyout lists one row per PriorityOption, and a tick marks the option whose IsSelected
    /// holds.
    /// </summary>
    private static Button BuildPriorityButton()
    {
        var flyout = new Flyout();
        var options = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("PriorityOptions"),
            ItemTemplate = new FuncDataTemplate<PriorityOption>((_, _) =>
            {
                var row = CreateRowButton("SetPriorityCommand", "Label");
                // The hide is posted to the UI thread instead of being called directly, so it runs
                // after the current click has finished being handled.
                row.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(flyout.Hide);
                var check = VisibleWhen(Icon("SemiIconTick"), "IsSelected");
                check.Width = 12;
                row.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { BoundText("Label"), check } };
                return row;
            }),
        };
        flyout.Content = options;
        // The button shows PriorityMenuText and is disabled while CanChangePriority is false,
        // which also keeps its flyout from opening.
        var button = new Button
        {
            Padding = new Thickness(6, 2),
            Flyout = flyout,
            [!ContentControl.ContentProperty] = new Binding("PriorityMenuText"),
            [!InputElement.IsEnabledProperty] = new Binding("CanChangePriority"),
        };
        button.Classes.Add("link");
        BindResource(button, StyledElement.ThemeProperty, "SubtleButton");
        AutomationProperties.SetName(button, L.PriorityLabel);
        return button;
    }

    private Button BuildMoreButton()
    {
        // Team share is the only entry in this menu wired to a click handler instead of a bound
        // command.
        var share = new MenuItem { Header = L.TeamShareButton, [!Visual.IsVisibleProperty] = new Binding("OffersTeamShare") };
        share.Click += OnTeamShareMenuClick;
        var menu = new MenuFlyout();
        menu.Items.Add(share);
        // Assign-other uses the same OffersTransfer flag as the transfer button in the bar.
        menu.Items.Add(new MenuItem { Header = L.AssignOther, [!MenuItem.CommandProperty] = new Binding("OpenAssignOtherCommand"), [!Visual.IsVisibleProperty] = new Binding("OffersTransfer") });
        menu.Items.Add(new MenuItem { Header = L.CloseConversation, [!MenuItem.CommandProperty] = new Binding("CloseCommand"), [!Visual.IsVisibleProperty] = new Binding("ShowCloseInMenu") });
        var button = IconButton("SemiIconMore", null, L.MoreActions);
        button.Flyout = menu;
        return button;
    }

    private static Control BuildTeamShare()
    {
        var channels = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("TeamShareChannels"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                // Each row runs SelectTeamShareChannelCommand, and the marked class follows
                // IsSelected, so the chosen channel is highlighted.
                var row = CreateRowButton("SelectTeamShareChannelCommand", "Title");
                var line = new Border { Classes = { "listRow" }, Child = BoundText("Title") };
                line.BindClass("marked", new Binding("IsSelected"), null!);
                row.Content = line;
                return row;
            }),
        };
        // The note accepts Return for new lines and writes its text back to TeamShareNote.
        var note = new TextBox { Watermark = L.TeamShareNote, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, [!TextBox.TextProperty] = new Binding("TeamShareNote") { Mode = BindingMode.TwoWay } };
        var share = new Button { Content = L.TeamShareSend, HorizontalAlignment = HorizontalAlignment.Right, [!Button.CommandProperty] = new Binding("ShareToTeamCommand") };
        BindResource(share, StyledElement.ThemeProperty, "PrimaryButton");
        var result = BoundText("TeamShareResult", "caption");
        // A fixed 300-pixel width, with the channel list capped at 240 pixels and scrolling, keeps
        // the flyout's size steady however many channels load.
        return new StackPanel
        {
            Width = 300,
            Spacing = 8,
            Children =
            {
                FixedText(L.TeamShareChannels, "bodyStrong"),
                VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsTeamShareLoading"),
                VisibleWhen(FixedText(L.TeamShareEmpty, "caption"), "IsTeamShareEmpty"),
                new ScrollViewer { MaxHeight = 240, Content = channels },
                note,
                share,
                VisibleWhen(result, "HasTeamShareResult"),
            },
        };
    }

    // ---- banners -------------------------------------------------------------

    private static Control BuildBanners()
    {
        // Confirm and Cancel appear only while ShowAssignConfirmation holds; the text comes from
        // AssignConfirmationText.
        var confirm = Banner(BoundText("AssignConfirmationText"), "ShowAssignConfirmation",
            CommandButton(L.ConfirmAssign, "ConfirmAssignCommand", null, "PrimaryButton"),
            CommandButton(L.Cancel, "CancelAssignCommand", null));
        var undo = Banner(FixedText(L.ClosedUndoText), "ShowClosedUndo",
            CommandButton(L.ContactUndo, "UndoCloseCommand", null),
            CommandButton(L.ClosedUndoDismiss, "HideClosedUndoCommand", null));
        // Passing no path leaves the banner without a visibility binding, so one is added here.
        // The error shows only while LoadError is neither null nor empty.
        var error = Banner(BoundText("LoadError"), null);
        error.Bind(Visual.IsVisibleProperty, new Binding("LoadError") { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        error.Classes.Add("error");
        var readOnly = Banner(BoundText("ReadOnlyText"), "IsReadOnly");
        // The stack order (error, confirm, undo, read-only) is the order the banners appear from
        // top to bottom.
        foreach (var bar in new[] { error, confirm, undo, readOnly })
            bar.Classes.Add("bar");
        return new StackPanel { [Grid.RowProperty] = 1, Children = { error, confirm, undo, readOnly } };
    }

    /// <summary>
    /// The text takes the star column and wraps, and the actions sit in the Auto column on the
    /// right. With a null path the banner is returned as is and stays visible unless the caller
    /// binds it.
    /// </summary>
    private static Border Banner(TextBlock text, string? visiblePath, params Button[] actions)
    {
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        var buttons = new StackPanel { [Grid.ColumnProperty] = 1, Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.AddRange(actions);
        var banner = new Border { Classes = { "infobar" }, Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { text, buttons } } };
        return visiblePath is null ? banner : VisibleWhen(banner, visiblePath);
    }

    // ---- messages ------------------------------------------------------------

    private static Control BuildMessageList()
    {
        var messages = new ItemsControl
        {
            Margin = new Thickness(16, 8),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Messages"),
            ItemTemplate = MessageTemplate,
        };
        var scroller = new ScrollViewer { Content = messages };
        ScrollViewerBehaviors.SetAutoScrollToEnd(scroller, true);
        ScrollViewerBehaviors.SetKeepPlaceOnPrepend(scroller, true);
        // The loading bar is pinned to the top of the same Panel cell, so it overlays the list
        // instead of pushing it down.
        var loading = VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2, VerticalAlignment = VerticalAlignment.Top }, "IsLoading");
        return new Panel { [Grid.RowProperty] = 2, Children = { scroller, loading } };
    }

    /// <summary>Typing and the AI's live answer, the slash suggestions and the upload chips.</summary>
    private Control BuildIndicators()
    {
        var typing = VisibleWhen(BoundText("TypingText", "caption"), "HasTypingText");
        // The Child is the TextBlock that BoundText has just built, so the cast holds. Wrapping
        // lets a long streamed answer break across lines.
        var stream = new Border { Classes = { "bubble", "bot" }, Child = BoundText("AiStreamText") };
        ((TextBlock)stream.Child).TextWrapping = TextWrapping.Wrap;
        // The slash suggestions reuse CannedResponseTemplate, the same template the
        // canned-response flyout uses.
        var suggestions = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Suggestions"), ItemTemplate = CannedResponseTemplate };
        var suggestionBox = new Border
        {
            Classes = { "detailCard" },
            Child = new StackPanel { Children = { FixedText(L.CannedSuggestions, "caption"), new ScrollViewer { MaxHeight = 220, Content = suggestions } } },
        };
        // The uploads are bound to the nested path Uploads.Items. Each upload renders as a chip,
        // and the chips wrap across lines.
        var uploads = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Uploads.Items"),
            ItemsPanel = WrapItemsPanelTemplate,
            ItemTemplate = new FuncDataTemplate<UploadItemViewModel>((_, _) => BuildUploadChip()),
        };
        return new StackPanel
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(16, 0),
            Spacing = 4,
            Children = { typing, VisibleWhen(stream, "IsAiStreaming"), VisibleWhen(suggestionBox, "IsSuggestionListOpen"), uploads },
        };
    }

    // ---- composer ------------------------------------------------------------

    private Control BuildComposer()
    {
        // Each mode button's check follows the view model's mode flag, and a click runs the
        // matching Set...ModeCommand.
        var reply = ModeButton(L.ModeReply, L.ModeReplyTip, "IsReplyMode", "SetReplyModeCommand");
        var note = ModeButton(L.ModeNote, L.ModeNoteTip, "IsNoteMode", "SetNoteModeCommand");
        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { reply, note } };

        // The AI-active hint offers the same TakeOverCommand as the header's Take over button.
        var aiHint = Banner(FixedText(L.AiActiveHintTitle), "ShowAiActiveHint", CommandButton(L.AiActiveHintAction, "TakeOverCommand", null));
        var hints = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                aiHint,
                VisibleWhen(FixedText(L.NoteOnlyHint, "caption"), "ShowNoteOnlyHint"),
                VisibleWhen(FixedText(L.ClosedHint, "caption"), "ShowClosedHint"),
                VisibleWhen(FixedText(L.PlaceholderHint, "caption"), "HasPlaceholders"),
                VisibleWhen(BoundText("ImproveHintText", "caption"), "HasImproveHint"),
            },
        };

        // MinHeight 64 and MaxHeight 200 let the box grow with the draft up to 200 pixels. When
        // CanCompose is false, typing is disabled.
        ComposerBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            MaxHeight = 200,
            [!TextBox.TextProperty] = new Binding("DraftText") { Mode = BindingMode.TwoWay },
            [!TextBox.WatermarkProperty] = new Binding("ComposerPlaceholder"),
            [!InputElement.IsEnabledProperty] = new Binding("CanCompose"),
        };
        AutomationProperties.SetHelpText(ComposerBox, L.ComposerHint);
        // Enter sends, Shift+Enter breaks the line; arrows, Tab and Esc steer the slash suggestions.
        ComposerBox.Bind(TextBoxBehaviors.SubmitCommandProperty, new Binding("SendCommand"));
        // An empty binding hands the conversation view model itself to the suggestion behaviour as
        // its target.
        ComposerBox.Bind(TextBoxBehaviors.SuggestionTargetProperty, new Binding());

        // Like the sidebar toggle, attach is given no fixed name; its tooltip and accessible name
        // come from AttachToolTip.
        var attach = IconButton("SemiIconPaperclip", "AttachCommand", null);
        attach.Bind(ToolTip.TipProperty, new Binding("AttachToolTip"));
        attach.Bind(AutomationProperties.NameProperty, new Binding("AttachToolTip"));
        CannedButton = IconButton("SemiIconArticle", "OpenCannedCommand", L.CannedResponses);
        CannedButton.Flyout = new Flyout { Content = BuildCannedFlyout() };
        KnowledgeButton = IconButton("SemiIconBookStroked", "OpenKnowledgeCommand", null);
        KnowledgeButton.Bind(ToolTip.TipProperty, new Binding("KnowledgeToolTip"));
        KnowledgeButton.Bind(Visual.IsVisibleProperty, new Binding("OffersKnowledge"));
        AutomationProperties.SetName(KnowledgeButton, L.KnowledgeBase);
        KnowledgeButton.Flyout = new Flyout { Content = BuildKnowledgeFlyout() };
        // The dictation button and the language picker are hidden when OffersDictation and
        // HasDictationLanguageChoice are false.
        var dictate = IconButton("SemiIconMicrophone", "StartDictationCommand", null);
        dictate.Bind(ToolTip.TipProperty, new Binding("DictationToolTip"));
        dictate.Bind(Visual.IsVisibleProperty, new Binding("OffersDictation"));
        AutomationProperties.SetName(dictate, L.DictationStart);
        var language = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("DictationLanguages"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedDictationLanguage") { Mode = BindingMode.TwoWay },
            [!Visual.IsVisibleProperty] = new Binding("HasDictationLanguageChoice"),
            ItemTemplate = new FuncDataTemplate<DictationLanguageOption>((_, _) => BoundText("Label")),
        };
        AutomationProperties.SetName(language, L.DictationLanguage);
        // Send sits in column 1 of the toolbar, so it stays at the right edge while the tools take
        // the star column.
        var send = new Button
        {
            [!ContentControl.ContentProperty] = new Binding("SendText"),
            [!ToolTip.TipProperty] = new Binding("SendToolTip"),
            [!Button.CommandProperty] = new Binding("SendCommand"),
            [Grid.ColumnProperty] = 1,
        };
        BindResource(send, StyledElement.ThemeProperty, "PrimaryButton");
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { attach, CannedButton, KnowledgeButton, dictate, language } };
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { tools, send } };

        // From top to bottom: mode buttons, hints, the dictation row, the text box, then the
        // toolbar.
        var composer = new StackPanel { Spacing = 6, Children = { modes, hints, BuildDictationRow(), ComposerBox, toolbar } };
        var host = new Border
        {
            [Grid.RowProperty] = 4,
            Padding = new Thickness(16, 8, 16, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = composer,
        };
        // The top border separates the composer from the indicators and messages above it.
        BindResource(host, Border.BorderBrushProperty, "DividerBrush");
        // Files dropped anywhere on the composer go to the upload queue.
        host.Bind(FileDropBehaviors.DropCommandProperty, new Binding("DropFilesCommand"));
        return host;
    }

    /// <summary>
    /// OneWay means the view model's flag sets the check and the click does not write it back. The
    /// command is what changes the mode.
    /// </summary>
    private static ToggleButton ModeButton(string text, string tip, string checkedPath, string command)
    {
        // A radio button stays checked when clicked again, so the chosen one keeps its mark.
        var button = new RadioButton
        {
            Content = text,
            [!ToggleButton.IsCheckedProperty] = new Binding(checkedPath) { Mode = BindingMode.OneWay },
            [!Button.CommandProperty] = new Binding(command),
        };
        ToolTip.SetTip(button, tip);
        BindResource(button, StyledElement.ThemeProperty, "SecondaryButton");
        return button;
    }

    private Control BuildDictationRow()
    {
        // The finish button is kept in a field, which InitializeComponent names.
        DictationFinishButton = CommandButton(L.DictationFinish, "FinishDictationCommand", null, "PrimaryButton");
        var recording = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                BoundText("DictationStatusText"),
                VisibleWhen(new ProgressBar { IsIndeterminate = true, Width = 60, MinHeight = 0, Height = 2 }, "IsRecognizingDictation"),
                DictationFinishButton,
                CommandButton(L.DictationCancel, "CancelDictationCommand", null),
            },
        };
        // Retry, Undo and Settings each show by their own flag; Dismiss is always present while
        // the notice shows.
        var notice = Banner(BoundText("DictationNotice"), "HasDictationNotice",
            CommandButton(L.DictationRetry, "RetryDictationCommand", "CanRetryDictation"),
            CommandButton(L.DictationUndo, "UndoDictationCommand", "CanUndoDictation"),
            CommandButton(L.DictationOpenSettings, "OpenMicrophoneSettingsCommand", "ShowMicrophoneSettings"),
            CommandButton(L.DictationDismiss, "DismissDictationNoticeCommand", null));
        // The recording row and the notice have separate flags, so either, both or neither may be
        // visible.
        return new StackPanel { Spacing = 4, Children = { VisibleWhen(recording, "ShowDictationRow"), notice } };
    }

    private static Control BuildCannedFlyout()
    {
        // The search text writes back to CannedSearchText, and the results list is capped at 320
        // pixels and scrolls.
        var search = new TextBox { Watermark = L.CannedSearch, [!TextBox.TextProperty] = new Binding("CannedSearchText") { Mode = BindingMode.TwoWay } };
        var items = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("CannedItems"), ItemTemplate = CannedResponseTemplate };
        return new StackPanel
        {
            Width = 340,
            Spacing = 6,
            Children =
            {
                FixedText(L.CannedResponses, "bodyStrong"),
                search,
                VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsCannedLoading"),
                VisibleWhen(FixedText(L.CannedEmpty, "caption"), "IsCannedEmpty"),
                new ScrollViewer { MaxHeight = 320, Content = items },
            },
        };
    }

    private Control BuildKnowledgeFlyout()
    {
        KnowledgeSearchBox = new TextBox { Watermark = L.KnowledgeSearch, [!TextBox.TextProperty] = new Binding("KnowledgeSearchText") { Mode = BindingMode.TwoWay } };
        // Articles and snippets share KnowledgeHitTemplate, each under its own header that shows
        // only when it has hits.
        var articles = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("KnowledgeArticles"), ItemTemplate = KnowledgeHitTemplate };
        var snippets = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("KnowledgeSnippets"), ItemTemplate = KnowledgeHitTemplate };
        var list = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                VisibleWhen(FixedText(L.KnowledgeArticles, "caption"), "HasKnowledgeArticles"),
                articles,
                VisibleWhen(FixedText(L.KnowledgeSnippets, "caption"), "HasKnowledgeSnippets"),
                snippets,
                VisibleWhen(FixedText(L.KnowledgeNoResults, "caption"), "IsKnowledgeEmpty"),
            },
        };
        // The preview lives in the same flyout as the results; ShowKnowledgeList and
        // HasKnowledgePreview decide which of the two is on screen.
        var preview = BuildPreview("KnowledgePreview", "KnowledgeBackCommand", L.KnowledgeBackToResults, "InsertKnowledgeCommand");
        return new StackPanel
        {
            Width = 380,
            Spacing = 6,
            Children =
            {
                FixedText(L.KnowledgeBase, "bodyStrong"),
                KnowledgeSearchBox,
                VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsKnowledgeBusy"),
                VisibleWhen(BoundText("KnowledgeNotice", "caption"), "HasKnowledgeNotice"),
                VisibleWhen(new ScrollViewer { MaxHeight = 320, Content = list }, "ShowKnowledgeList"),
                VisibleWhen(preview, "HasKnowledgePreview"),
            },
        };
    }

    /// <summary>An article, snippet or copilot source read in full, with Back and Insert.</summary>
    private static Control BuildPreview(string path, string backCommand, string backText, string insertCommand)
    {
        // The path is a prefix. With "KnowledgePreview", the bindings read
        // KnowledgePreview.DisplayText, .Title, .Note, .HasNote and .CanInsert.
        var text = BoundSelectableText(path + ".DisplayText");
        text.TextWrapping = TextWrapping.Wrap;
        // Insert shows only while the previewed item's CanInsert holds; Back is always shown.
        var insert = CommandButton(L.KnowledgeInsert, insertCommand, path + ".CanInsert", "PrimaryButton");
        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                BoundText(path + ".Title", "bodyStrong"),
                VisibleWhen(BoundText(path + ".Note", "caption"), path + ".HasNote"),
                new ScrollViewer { MaxHeight = 260, Content = text },
                new WrapPanel { ItemSpacing = 6, LineSpacing = 6, Children = { CommandButton(backText, backCommand, null), insert } },
            },
        };
    }

    // ---- small builders ------------------------------------------------------

    /// <summary>A text button on the view model's command, shown while <paramref name="visiblePath"/> holds.</summary>
    private static Button CommandButton(string text, string command, string? visiblePath, string theme = "SecondaryButton")
    {
        var button = new Button { Content = text, [!Button.CommandProperty] = new Binding(command) };
        // The theme defaults to SecondaryButton; callers pass PrimaryButton for the main action of
        // a group.
        BindResource(button, StyledElement.ThemeProperty, theme);
        return visiblePath is null ? button : VisibleWhen(button, visiblePath);
    }

    /// <summary>An icon-only button; its name and tooltip are the given text when there is one.</summary>
    private static Button IconButton(string icon, string? command, string? name)
    {
        var glyph = Icon(icon);
        // The glyph is fixed at 16 by 16 pixels, whatever its own size.
        glyph.Width = glyph.Height = 16;
        var button = new Button { Content = glyph };
        // With no command, the button does nothing on its own, as with More, which works only
        // through its flyout.
        if (command is not null) button.Bind(Button.CommandProperty, new Binding(command));
        // With no name, the caller must set the tooltip and accessible name, as the attach and
        // sidebar buttons do by binding.
        if (name is not null)
        {
            ToolTip.SetTip(button, name);
            AutomationProperties.SetName(button, name);
        }
        BindResource(button, StyledElement.ThemeProperty, "IconButton");
        return button;
    }
}
