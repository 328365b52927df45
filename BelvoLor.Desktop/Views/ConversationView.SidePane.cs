/*
 * Builds part of the conversation view in code rather than markup: the side pane with its Details
 * and Copilot tabs, the transfer dialog laid over the message area, and the file card and reaction
 * row drawn inside each message. Every piece binds to data-context properties by path string, so
 * which parts show, what they say and which commands they run are decided by the view model, not
 * by this code. BuildSidePane pulls in BuildDetails and BuildCopilot, and both of those compose
 * the small helpers Card, KeyValue and VisibleWhen. SidePanelLayout holds the width thresholds
 * that decide when the pane overlays the messages and when Close moves into a menu.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The side pane (Details and Copilot tabs), the transfer dialog laid over the message list, and
/// the file card and reaction row of a message.
/// </summary>
public partial class ConversationView
{
    // ---- side pane -------------------------------------------------------------

    private Border BuildSidePane()
    {
        // Both tabs are ToggleButtons whose checked state comes from IsDetailsTab or IsCopilotTab,
        // so the view model decides which tab is selected.
        var details = ModeTab(L.SidePanelDetails, "IsDetailsTab", "ShowDetailsTabCommand");
        var copilot = ModeTab(L.Copilot, "IsCopilotTab", "ShowCopilotTabCommand");
        // The Copilot tab is shown only while OffersCopilot is true, so the tab row can hold just
        // Details.
        copilot.Bind(Visual.IsVisibleProperty, new Binding("OffersCopilot"));
        // The close button is assigned to a member of the view instead of a local, so other parts
        // of the class can reach it after the pane is built.
        SidePanelCloseButton = IconButton("SemiIconClose", "CloseSidePanelCommand", null);
        ToolTip.SetTip(SidePanelCloseButton, L.SidePanelHide);
        AutomationProperties.SetName(SidePanelCloseButton, L.SidePanelHide);
        SidePanelCloseButton[Grid.ColumnProperty] = 1;
        var tabs = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { details, copilot } }, SidePanelCloseButton },
        };
        // Both bodies are built up front and stacked together, and the ShowDetails and ShowCopilot
        // bindings decide which one is visible; switching tabs does not rebuild any controls.
        var body = new StackPanel { Spacing = 12, Children = { tabs, VisibleWhen(BuildDetails(), "ShowDetails"), VisibleWhen(BuildCopilot(), "ShowCopilot") } };
        // Hints, notices and errors wrap at the pane's width instead of running out of it.
        foreach (var text in body.GetLogicalDescendants().OfType<TextBlock>())
            text.TextWrapping = TextWrapping.Wrap;
        // The Grid attached properties place the pane in column 1 of the parent grid across five
        // rows. The fixed 320-px width matches the pane width that SidePanelLayout.NarrowWidth
        // assumes.
        var pane = new Border
        {
            [Grid.ColumnProperty] = 1,
            [Grid.RowSpanProperty] = 5,
            Width = 320,
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1, 0, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("IsSidePanelOpen"),
            Child = new ScrollViewer { Content = body },
        };
        // Both brushes are bound as resources instead of being set once, so the pane keeps up with
        // a theme change.
        BindResource(pane, Border.BorderBrushProperty, "DividerBrush");
        BindResource(pane, Border.BackgroundProperty, "SurfaceBrush");
        return pane;
    }

    private static ToggleButton ModeTab(string text, string checkedPath, string command) => ModeButton(text, text, checkedPath, command);

    /// <summary>
    /// Returns three stacked cards for contact, visitor session and translation. Each card switches
    /// between a loading bar, an error, the data and an empty message through separate boolean
    /// paths, so the view model must keep those flags consistent.
    /// </summary>
    private static Control BuildDetails()
    {
        // Contact: the visitor's contact card, or the offer to create one.
        var contact = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                BoundText("VisitorContact.DisplayName", "bodyStrong"),
                VisibleWhen(BoundText("VisitorContact.Email", "secondary"), "VisitorContact.HasEmail"),
                VisibleWhen(BoundText("VisitorContact.Phone", "secondary"), "VisitorContact.HasPhone"),
                VisibleWhen(BoundText("VisitorContact.Company", "secondary"), "VisitorContact.HasCompany"),
                VisibleWhen(BoundText("VisitorContact.TypeText", "caption"), "VisitorContact.HasType"),
                CommandButton(L.ContactOpenInArea, "OpenContactInAreaCommand", null, "LinkButton"),
            },
        };
        // The create form binds the name and e-mail fields two-way, so whatever is typed is
        // already in the view model when CreateContactCommand runs. Errors come back through
        // NewContactError.
        var create = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBox { Watermark = L.ContactName, [!TextBox.TextProperty] = new Binding("NewContactName") { Mode = BindingMode.TwoWay } },
                new TextBox { Watermark = L.ContactEmail, [!TextBox.TextProperty] = new Binding("NewContactEmail") { Mode = BindingMode.TwoWay } },
                VisibleWhen(BoundText("NewContactError", "fieldError"), "HasNewContactError"),
                CommandButton(L.ContactCreate, "CreateContactCommand", null, "PrimaryButton"),
            },
        };
        var contactCard = Card(L.DetailsContact,
            VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsContactLoading"),
            VisibleWhen(BoundText("ContactError", "fieldError"), "HasContactError"),
            VisibleWhen(contact, "HasContact"),
            VisibleWhen(FixedText(L.ContactNone, "caption"), "HasNoContact"),
            VisibleWhen(create, "OffersCreateContact"));
        // OffersContactCard hides the whole card, heading included, whatever state the contact
        // flags are in.
        contactCard.Bind(Visual.IsVisibleProperty, new Binding("OffersContactCard"));

        // Each KeyValue row is hidden on its own by its Has... flag, so a session that has only a
        // country and a browser shows just those two rows.
        var session = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                BoundText("VisitorSessionTitle", "bodyStrong"),
                KeyValue(L.VisitorCurrentPage, "VisitorSession.CurrentPage", "VisitorSession.HasCurrentPage"),
                KeyValue(L.VisitorSource, "VisitorSession.Source", "VisitorSession.HasSource"),
                KeyValue(L.VisitorCountry, "VisitorSession.Country", "VisitorSession.HasCountry"),
                KeyValue(L.VisitorLanguage, "VisitorSession.Language", "VisitorSession.HasLanguage"),
                KeyValue(L.VisitorDevice, "VisitorSession.Device", "VisitorSession.HasDevice"),
                KeyValue(L.VisitorBrowser, "VisitorSession.Browser", "VisitorSession.HasBrowser"),
                BoundText("VisitorSession.StartedText", "caption"),
                BoundText("VisitorSession.PageCountText", "caption"),
            },
        };
        var sessionCard = Card(L.DetailsSession,
            VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsSessionLoading"),
            VisibleWhen(BoundText("SessionError", "fieldError"), "HasSessionError"),
            VisibleWhen(session, "HasVisitorSession"),
            VisibleWhen(FixedText(L.VisitorNoSessions, "caption"), "HasNoVisitorSession"));

        // IsChecked is bound one way, so the switch shows TranslationEnabled and does not write
        // back. A click runs ToggleTranslationCommand, and the displayed state follows the view
        // model each time TranslationEnabled changes.
        var translationSwitch = new ToggleSwitch
        {
            OnContent = L.TranslationStateOn,
            OffContent = L.TranslationStateOff,
            [!ToggleButton.IsCheckedProperty] = new Binding("TranslationEnabled") { Mode = BindingMode.OneWay },
            [!Button.CommandProperty] = new Binding("ToggleTranslationCommand"),
            [!ToolTip.TipProperty] = new Binding("TranslationToolTip"),
            [!Visual.IsVisibleProperty] = new Binding("OffersTranslationSwitch"),
        };
        // A ToggleSwitch has no text label of its own, so the automation name gives screen readers
        // something to announce.
        AutomationProperties.SetName(translationSwitch, L.TranslationButton);
        var translationCard = Card(L.DetailsTranslation,
            translationSwitch,
            BoundText("DetectedLanguageText", "caption"),
            VisibleWhen(BoundText("PreferredLanguageText", "caption"), "HasPreferredLanguage"),
            CommandButton(L.RedetectLanguage, "RedetectLanguageCommand", "OffersTranslationSwitch", "LinkButton"),
            CommandButton(L.TranslateNow, "TranslateNowCommand", "OffersTranslateNow"),
            VisibleWhen(FixedText(L.TranslateNowOnlyWhenOn, "caption"), "ShowTranslateNowHint"),
            VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsTranslationBusy"),
            VisibleWhen(BoundText("TranslationResult", "caption"), "HasTranslationResult"));

        return new StackPanel { Spacing = 12, Children = { contactCard, sessionCard, translationCard } };
    }

    /// <summary>
    /// The header text and the action buttons are always present. Below them come the blocked text,
    /// the thinking hint, the notice, the source preview and the suggestion cards, each shown by
    /// its own binding.
    /// </summary>
    private Control BuildCopilot()
    {
        // Improve asks for the tone first; each tone runs the command.
        var improve = new Button { Content = L.CopilotImprove, [!InputElement.IsEnabledProperty] = new Binding("CanImproveDraft") };
        // The Improve button has no command of its own. Clicking it only opens the tone flyout,
        // and CanImproveDraft enables or disables it.
        BindResource(improve, StyledElement.ThemeProperty, "SecondaryButton");
        var tones = new MenuFlyout();
        // All three menu items run the same CopilotImproveCommand and differ only in
        // CommandParameter, so the command receives Formal, Friendly or Concise depending on the
        // item chosen.
        foreach (var (label, tone) in new[] { (L.CopilotToneFormal, CopilotTones.Formal), (L.CopilotToneFriendly, CopilotTones.Friendly), (L.CopilotToneConcise, CopilotTones.Concise) })
            tones.Items.Add(new MenuItem { Header = label, CommandParameter = tone, [!MenuItem.CommandProperty] = new Binding("CopilotImproveCommand") });
        improve.Flyout = tones;
        ToolTip.SetTip(improve, L.CopilotToneMenu);
        var actions = new WrapPanel
        {
            ItemSpacing = 6,
            LineSpacing = 6,
            Children =
            {
                CommandButton(L.CopilotSuggest, "CopilotSuggestCommand", null, "PrimaryButton"),
                CommandButton(L.CopilotSummarize, "CopilotSummarizeCommand", null),
                CommandButton(L.CopilotSentiment, "CopilotSentimentCommand", null),
                improve,
            },
        };
        // The template ignores its arguments and builds a new card for each item in CopilotCards.
        // The card's bindings then resolve against that item's CopilotCardViewModel.
        var cards = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("CopilotCards"),
            ItemTemplate = new FuncDataTemplate<CopilotCardViewModel>((_, _) => BuildCopilotSuggestionCard()),
        };
        var source = BuildPreview("CopilotSourcePreview", "CloseCopilotSourceCommand", L.Close, "InsertCopilotSourceCommand");
        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                FixedText(L.CopilotNeverSends, "caption"),
                VisibleWhen(BoundText("CopilotBlockedText", "caption"), "CopilotBlockedText", isText: true),
                actions,
                VisibleWhen(FixedText(L.CopilotThinking, "caption"), "IsCopilotThinking"),
                VisibleWhen(BoundText("CopilotNotice", "caption"), "CopilotNotice", isText: true),
                VisibleWhen(new Border { Classes = { "detailCard" }, Child = source }, "HasCopilotSourcePreview"),
                cards,
            },
        };
    }

    /// <summary>
    /// The heading always comes first, then the children in the order passed. The heading is marked
    /// as level 2 so assistive tools can move from card to card by heading.
    /// </summary>
    private static Border Card(string title, params Control[] children)
    {
        var content = new StackPanel { Spacing = 6 };
        var heading = FixedText(title, "cardTitle");
        AutomationProperties.SetHeadingLevel(heading, 2);
        content.Children.Add(heading);
        content.Children.AddRange(children);
        return new Border { Classes = { "detailCard" }, Child = content };
    }

    /// <summary>
    /// Builds a two-column row with a fixed 100-px key column and a value column that takes the
    /// remaining width and wraps. The whole row is hidden through visiblePath.
    /// </summary>
    private static Control KeyValue(string key, string path, string visiblePath)
    {
        var value = BoundText(path);
        value.TextWrapping = TextWrapping.Wrap;
        value[Grid.ColumnProperty] = 1;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*"), Children = { FixedText(key, "kvKey"), value } };
        return VisibleWhen(row, visiblePath);
    }

    /// <summary>Shows the control while the text at <paramref name="path"/> is not empty.</summary>
    private static T VisibleWhen<T>(T control, string path, bool isText) where T : Control
    {
        // StringConverters.IsNotNullOrEmpty turns null and "" into false. A string of only spaces
        // counts as not empty, so " " still shows the control.
        control.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        return control;
    }

    // ---- transfer dialog ---------------------------------------------------------

    private Control BuildTransferDialog()
    {
        // The search and note boxes are assigned to members of the view, and their text is bound
        // two-way to TransferSearchText and TransferNote.
        TransferSearchBox = new TextBox { Watermark = L.TransferSearch, [!TextBox.TextProperty] = new Binding("TransferSearchText") { Mode = BindingMode.TwoWay } };
        // People and departments are each rendered from their own collection with a row template
        // that ignores its arguments. Each row binds to its item view model through its data
        // context.
        var people = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("TeamMembers"), ItemTemplate = new FuncDataTemplate<TeamMemberItemViewModel>((_, _) => BuildMemberRow()) };
        var departments = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Departments"), ItemTemplate = new FuncDataTemplate<DepartmentItemViewModel>((_, _) => BuildDepartmentRow()) };
        // The picker step contains search, loading, empty state, people and departments. The
        // departments heading and list share the ShowDepartments flag, so they appear or hide
        // together.
        var picker = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                TransferSearchBox,
                VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsTeamLoading"),
                VisibleWhen(FixedText(L.TransferEmpty, "caption"), "IsTeamEmpty"),
                FixedText(L.TransferPeople, "caption"),
                people,
                VisibleWhen(FixedText(L.TransferDepartments, "caption"), "ShowDepartments"),
                VisibleWhen(departments, "ShowDepartments"),
            },
        };

        // AcceptsReturn lets Enter start a new line in the note. The height is limited to between
        // 60 and 160 px, after which the box scrolls its text.
        TransferNoteBox = new TextBox { Watermark = L.TransferNote, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxHeight = 160, [!TextBox.TextProperty] = new Binding("TransferNote") { Mode = BindingMode.TwoWay } };
        var note = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                TransferNoteBox,
                BoundText("TransferNoteCounter", "caption"),
                VisibleWhen(FixedText(L.TransferNoteTooLong, "fieldError"), "IsTransferNoteTooLong"),
                FixedText(L.TransferNoteHelp, "caption"),
            },
        };
        // The target row shows an avatar whose colour comes from TransferTargetName through
        // AvatarBrush, the target's initials inside it and the target's name text beside it.
        var target = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Border
                {
                    Classes = { "avatar" }, Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                    [!Border.BackgroundProperty] = new Binding("TransferTargetName") { Converter = AppConverters.AvatarBrush },
                    Child = BoundText("TransferTargetInitials"),
                },
                BoundText("TransferTargetText", "bodyStrong"),
            },
        };
        var question = BoundText("TransferConfirmationText");
        question.TextWrapping = TextWrapping.Wrap;
        var assignHint = BoundText("AssignOtherHint", "caption");
        assignHint.TextWrapping = TextWrapping.Wrap;
        var assignExplanation = BoundText("AssignOtherExplanation", "caption");
        assignExplanation.TextWrapping = TextWrapping.Wrap;
        // The confirmation step holds the target, the question, the optional note and the
        // assign-other texts, followed by three buttons. The Confirm button's path is negated with
        // "!", so it applies while IsAssignOnly is false.
        var confirmation = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                target,
                question,
                VisibleWhen(note, "ShowTransferNote"),
                VisibleWhen(assignExplanation, "OffersAssignOther"),
                VisibleWhen(assignHint, "HasAssignOtherHint"),
                new WrapPanel
                {
                    ItemSpacing = 6,
                    LineSpacing = 6,
                    Children =
                    {
                        CommandButton(L.TransferConfirm, "ConfirmTransferCommand", "!IsAssignOnly", "PrimaryButton"),
                        CommandButton(L.AssignOtherConfirm, "ConfirmAssignOtherCommand", "OffersAssignOther"),
                        CommandButton(L.TransferChangeTarget, "ChangeTransferTargetCommand", null),
                    },
                },
            },
        };

        var close = IconButton("SemiIconClose", "CancelTransferCommand", L.Cancel);
        close[Grid.ColumnProperty] = 1;
        var title = BoundText("TransferDialogTitle", "title");
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { title, close } };
        // The dialog card is 420 px wide, centred and pinned to the top. The picker's ScrollViewer
        // is also capped at 420 px, so a long list scrolls inside the card. ShowTransferPicker and
        // ShowTransferConfirmation choose which step is shown under the shared header.
        var card = new Border
        {
            Classes = { "detailCard" },
            Width = 420,
            Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { header, VisibleWhen(new ScrollViewer { MaxHeight = 420, Content = picker }, "ShowTransferPicker"), VisibleWhen(confirmation, "ShowTransferConfirmation") },
            },
        };
        BindResource(card, Border.BackgroundProperty, "SurfaceBrush");
        // The layer takes row 2 of the parent grid with ZIndex 5, so it draws above the
        // lower-ZIndex children of that row. Because it has a scrim background, clicks on the area
        // around the card hit the layer and do not reach the controls under it.
        var layer = new Panel { [Grid.RowProperty] = 2, ZIndex = 5, Children = { card } };
        BindResource(layer, Panel.BackgroundProperty, "ScrimBrush");
        // IsTransferDialogOpen shows or hides the whole overlay. Closing it leaves the controls
        // and their bound state in place.
        return VisibleWhen(layer, "IsTransferDialogOpen");
    }

    // ---- a message's file card and reactions --------------------------------------

    /// <summary>A file in a message: preview, name and size, Open and Save, the unsafe-file warning.</summary>
    private sealed class FileCard : Border
    {
        /// <summary>
        /// Every binding in the card resolves against the card's data context, the file item it is
        /// shown for. The file commands are attached through BindConversationCommand.
        /// </summary>
        public FileCard()
        {
            Classes.Add("attachment");
            // The preview fits inside 260 by 180 px with its proportions kept. PreviewBytes is
            // turned into an image by the PreviewImage converter.
            var preview = new Image
            {
                MaxHeight = 180,
                MaxWidth = 260,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                [!Image.SourceProperty] = new Binding("PreviewBytes") { Converter = AppConverters.PreviewImage },
            };
            var name = BoundText("SafeFileName", "fileName");
            // Long file names are cut with an ellipsis so the size text stays on the same line.
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var file = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { Icon("SemiIconFile"), name, BoundText("FileSizeText", "meta") },
            };
            var open = LinkButton();
            open.Content = L.OpenFile;
            VisibleWhen(open, "CanOpenDirectly");
            BindConversationCommand(open, "OpenFileCommand");
            var save = LinkButton();
            save.Content = L.SaveFileAs;
            BindConversationCommand(save, "SaveFileCommand");
            var warning = FixedText(L.UnsafeFileWarning, "meta");
            warning.TextWrapping = TextWrapping.Wrap;
            // The order, top to bottom, is preview, name line, Open and Save, unsafe-file warning,
            // then download progress. The preview, the warning and the progress bar each appear
            // only under their own flag.
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    VisibleWhen(preview, "HasPreview"),
                    file,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { open, save } },
                    VisibleWhen(warning, "IsUnsafeFile"),
                    VisibleWhen(new ProgressBar { IsIndeterminate = true, MinHeight = 0, Height = 2 }, "IsDownloading"),
                },
            };
        }
    }

    /// <summary>The reaction chips under a message and the React button with every reaction offered.</summary>
    private sealed class ReactionRow : StackPanel
    {
        /// <summary>
        /// The row holds the chips for reactions already given and a React button whose flyout
        /// lists every reaction on offer. Both lists use the same chip builder and the same
        /// wrapping panel.
        /// </summary>
        public ReactionRow()
        {
            Orientation = Orientation.Horizontal;
            Spacing = 4;
            // The row hides itself through ShowReactionRow, which is bound on the row as a whole.
            VisibleWhen(this, "ShowReactionRow");
            var chips = new ItemsControl
            {
                ItemsPanel = WrapItemsPanelTemplate,
                [!ItemsControl.ItemsSourceProperty] = new Binding("Reactions"),
                ItemTemplate = new FuncDataTemplate<ReactionChipViewModel>((_, _) => Chip(withCount: true)),
            };
            // The flyout is created before the options list so that each option chip built by the
            // template can capture it and close it.
            var flyout = new Flyout();
            var options = new ItemsControl
            {
                ItemsPanel = WrapItemsPanelTemplate,
                [!ItemsControl.ItemsSourceProperty] = new Binding("ReactionOptions"),
                ItemTemplate = new FuncDataTemplate<ReactionChipViewModel>((_, _) => Chip(withCount: false, flyout)),
            };
            flyout.Content = options;
            var react = new Button { Content = L.React, Padding = new Thickness(6, 0), Flyout = flyout };
            BindResource(react, StyledElement.ThemeProperty, "SubtleButton");
            ToolTip.SetTip(react, L.ReactHint);
            // CanReact hides only the React button. Existing chips stay visible while
            // ShowReactionRow is true.
            VisibleWhen(react, "CanReact");
            Children.Add(chips);
            Children.Add(react);
        }

        /// <summary>A reaction chip; one chosen from <paramref name="picker"/> closes it.</summary>
        private static Button Chip(bool withCount, Flyout? picker = null)
        {
            // Each chip runs its item's ToggleCommand, and Name serves as both the tooltip and the
            // accessible name.
            var chip = new Button
            {
                Padding = new Thickness(6, 0),
                Margin = new Thickness(0, 0, 4, 0),
                [!Button.CommandProperty] = new Binding("ToggleCommand"),
                [!ToolTip.TipProperty] = new Binding("Name"),
                [!AutomationProperties.NameProperty] = new Binding("Name"),
            };
            // The chip gets the "marked" style class while ReactedByMe is true, which is how the
            // user's own reactions stand out.
            chip.BindClass("marked", new Binding("ReactedByMe"), null!);
            // Hide is posted to the UI thread instead of being called at once, so the flyout
            // closes only after the current click has been handled, which includes running the
            // chip's command.
            if (picker is not null) chip.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(picker.Hide);
            BindResource(chip, StyledElement.ThemeProperty, "SubtleButton");
            var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Children = { BoundText("Character") } };
            // Only chips for existing reactions show a count. Picker options show just the
            // character.
            if (withCount) text.Children.Add(BoundText("Count", "meta"));
            chip.Content = text;
            return chip;
        }
    }
}

/// <summary>When the conversation view lays its side pane over the messages, and when the header
/// moves Close into the More menu.</summary>
internal static class SidePanelLayout
{
    /// <summary>Below this width the messages and a 320-px pane side by side would leave the
    /// messages too little room.</summary>
    public const double NarrowWidth = 880;

    /// <summary>Room kept for the avatar and the title left of the header's buttons.</summary>
    public const double TitleWidth = 260;

    /// <summary>
    /// The comparison is strict: a width of 880 is not narrow, 879.5 is.
    /// </summary>
    public static bool IsNarrow(double width) => width < NarrowWidth;

    /// <summary>
    /// Close moves into the menu when the width left after the title area is smaller than the
    /// buttons need. For example, with a header of 600 and a requirement of 350, 600 − 260 = 340,
    /// and 340 &lt; 350 gives true.
    /// </summary>
    public static bool CloseInMenu(double headerWidth, double requiredWidth) => headerWidth - TitleWidth < requiredWidth;
}
