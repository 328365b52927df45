/*
 * Builds in code the control tree for one conversation message row, for reuse by an item list.
 * BuildMessageItem stacks a day divider above six message variants: incoming, own text, own
 * attachment, system line, handoff card and note. Each one is shown or hidden by a binding to a
 * flag on the row's data context. The small helpers at the end create text blocks, icons and
 * buttons and attach bindings, which keeps each builder short. Buttons take their commands from
 * the nearest ItemsControl's data context and pass the row's own view model as the parameter.
 * Brushes, icon geometry and button themes are bound as resource observables rather than read
 * once.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.VisualTree;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    /// <summary>
    /// Every message uses one shared tree, with all seven row variants built up front. Each
    /// variant's IsVisible is bound to a MessageItemViewModel flag, so a recycled container just
    /// switches which variant shows instead of rebuilding controls.
    /// </summary>
    internal static readonly FuncDataTemplate<MessageItemViewModel> MessageTemplate =
        new((_, _) => BuildMessageItem());

    /// <summary>
    /// Children are added in visual order: the day divider sits above whichever variant is visible.
    /// The "last" class mirrors IsLastInGroup so styles can space out the final message of a run.
    /// </summary>
    private static Control BuildMessageItem()
    {
        // The template factory ignores both of its arguments, so every container gets a fresh tree
        // from here. Row data reaches it only through the inherited DataContext.
        var item = new StackPanel();
        item.Classes.Add("message");
        item.BindClass("last", new Binding("IsLastInGroup"), null);
        item.Children.Add(BuildDayDivider());
        item.Children.Add(BuildIncomingMessage());
        item.Children.Add(BuildOwnTextMessage());
        item.Children.Add(BuildOwnAttachmentMessage());
        item.Children.Add(BuildSystemEvent());
        item.Children.Add(BuildHandoffCard());
        item.Children.Add(BuildNote());
        return item;
    }

    private static Control BuildDayDivider()
    {
        // The chip sits in the Auto column between two star columns, so the lines on either side
        // split the leftover width equally and the chip stays centred.
        var chip = new Border { Margin = new Thickness(12, 0), Child = BoundText("DateSeparatorText", "caption") };
        chip.Classes.Add("dayChip");
        Grid.SetColumn(chip, 1);

        var divider = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 12) };
        divider.Children.Add(DividerLine(0));
        divider.Children.Add(chip);
        divider.Children.Add(DividerLine(2));
        // VisibleWhen returns the control it binds, so the divider can be bound and returned in
        // one expression.
        return VisibleWhen(divider, "ShowDateSeparator");
    }

    private static Border DividerLine(int column)
    {
        // A 1-pixel-high border, centred vertically, draws a hairline through the middle of the
        // divider row next to the chip.
        var line = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(line, column);
        // Binding through GetResourceObservable lets the brush follow later changes to the
        // DividerBrush resource instead of keeping the first value found.
        BindResource(line, Border.BackgroundProperty, "DividerBrush");
        return line;
    }

    private static Control BuildIncomingMessage()
    {
        // A 32×32 border with corner radius 16 is a circle. It is left-aligned in the 40-wide
        // first column, which leaves an 8-pixel gap before the bubble.
        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        avatar.Classes.Add("avatar");
        // The return value is not needed here because the binding is attached in place. When
        // ShowAvatar is false, column 0 still keeps its fixed 40 width, so bubbles in a run line
        // up under the one that shows an avatar.
        VisibleWhen(avatar, "ShowAvatar");
        // The avatar background and the sender name colour both pass SenderName through the same
        // converter.
        avatar.Bind(Border.BackgroundProperty, new Binding("SenderName") { Converter = AppConverters.AvatarBrush });
        var initials = BoundText("SenderInitials");
        initials.FontSize = 12;
        avatar.Child = initials;

        var senderName = VisibleWhen(BoundText("SenderName", "senderName"), "ShowSenderName");
        senderName.Bind(TextBlock.ForegroundProperty, new Binding("SenderName") { Converter = AppConverters.AvatarBrush });

        var time = BoundText("TimeText", "meta");
        time.HorizontalAlignment = HorizontalAlignment.Right;

        var content = new StackPanel { Spacing = 4 };
        // FileCard gets no explicit binding and reads the inherited DataContext.
        content.Children.Add(VisibleWhen(new FileCard(), "IsFile"));
        // Text and attachment are shown by opposite bindings on IsFile, so an incoming
        // message shows exactly one of them.
        content.Children.Add(VisibleWhen(BoundSelectableText("DisplayText"), "!IsFile"));
        content.Children.Add(BuildTranslationInfo());
        // This text is assigned once when the tree is built and is not bound, so it does not
        // change while the container is reused.
        content.Children.Add(VisibleWhen(FixedText(L.TranslationFailed, "meta"), "TranslationFailed"));
        content.Children.Add(time);

        // Incoming bubbles get no "own" class. They take a "bot" class bound to IsBot instead.
        var bubble = Bubble(own: false);
        bubble.Child = content;

        var body = new StackPanel();
        body.Classes.Add("messageBody");
        Grid.SetColumn(body, 1);
        body.Children.Add(senderName);
        body.Children.Add(bubble);
        body.Children.Add(new ReactionRow());

        // Column 0 holds the avatar. The body was moved to column 1 before it was added.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*") };
        row.Children.Add(avatar);
        row.Children.Add(body);
        return VisibleWhen(row, "IsOtherBubble");
    }

    private static Control BuildTranslationInfo()
    {
        var language = BoundText("TranslationNote", "meta");
        language.VerticalAlignment = VerticalAlignment.Center;

        var toggle = LinkButton();
        toggle.Padding = new Thickness(0);
        // The button's content and its accessible name come from the same property, so assistive
        // tools announce the visible label.
        toggle.Bind(ContentControl.ContentProperty, new Binding("ToggleTranslationText"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("ToggleTranslationText"));
        BindConversationCommand(toggle, "ToggleMessageTranslationCommand");

        var info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        info.Children.Add(Icon("SemiIconLanguage", "meta"));
        info.Children.Add(language);
        info.Children.Add(toggle);
        return VisibleWhen(info, "HasTranslation");
    }

    private static Control BuildOwnTextMessage()
    {
        var failedTranslation = FixedText(L.VisitorTranslationFailed, "meta", "failed");
        failedTranslation.TextWrapping = TextWrapping.Wrap;

        // The status items appear in this order: time, clock, tick, read text and failure text.
        // Each item after the time has its own flag, so any mix of them can show at once.
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        status.Children.Add(BoundText("TimeText", "meta"));
        status.Children.Add(VisibleWhen(Icon("SemiIconClock", "meta"), "IsSending"));
        status.Children.Add(VisibleWhen(Icon("SemiIconTick", "meta"), "ShowSentTick"));
        status.Children.Add(VisibleWhen(FixedText(L.ReadByVisitor, "meta"), "IsReadByVisitor"));
        status.Children.Add(VisibleWhen(FixedText(L.NotSent, "meta", "failed"), "IsFailed"));

        var content = new StackPanel { Spacing = 4 };
        // Own text binds the raw Text property, while the incoming variant binds DisplayText.
        content.Children.Add(BoundSelectableText("Text"));
        content.Children.Add(VisibleWhen(failedTranslation, "VisitorTranslationFailed"));
        content.Children.Add(status);

        var bubble = Bubble(own: true);
        bubble.Child = content;

        // RetryButton already binds its visibility to IsFailed, so the button takes no space until
        // a send fails.
        var retry = RetryButton();
        retry.HorizontalAlignment = HorizontalAlignment.Right;

        var body = OwnBody();
        body.Children.Add(bubble);
        body.Children.Add(new ReactionRow());
        body.Children.Add(retry);
        return VisibleWhen(body, "IsOwnBubble");
    }

    private static Control BuildOwnAttachmentMessage()
    {
        var time = BoundText("TimeText", "meta");
        time.HorizontalAlignment = HorizontalAlignment.Right;

        var content = new StackPanel { Spacing = 4 };
        // This FileCard is not gated by IsFile. The whole variant is shown only through IsOwnFile.
        content.Children.Add(new FileCard());
        content.Children.Add(time);

        var bubble = Bubble(own: true);
        bubble.Child = content;

        var body = OwnBody();
        body.Children.Add(bubble);
        body.Children.Add(new ReactionRow());
        return VisibleWhen(body, "IsOwnFile");
    }

    private static Control BuildSystemEvent()
    {
        // Wrapping keeps long event text inside the centred horizontal panel instead of letting it
        // run past the row width.
        var text = BoundText("Text", "caption");
        text.TextWrapping = TextWrapping.Wrap;

        var systemEvent = new StackPanel
        {
            Margin = new Thickness(0, 6),
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        systemEvent.Children.Add(text);
        systemEvent.Children.Add(BoundText("TimeText", "caption"));
        return VisibleWhen(systemEvent, "IsSystemLine");
    }

    private static Control BuildHandoffCard()
    {
        // The flag icon is held to 12×12 so it matches the caption-sized header text next to it.
        var flag = Icon("SemiIconFlag");
        flag.Width = 12;
        flag.Height = 12;

        var time = BoundText("TimeText", "caption");
        time.VerticalAlignment = VerticalAlignment.Center;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(flag);
        header.Children.Add(FixedText(L.HandoffReasonTitle, "cardTitle"));
        header.Children.Add(time);

        var reason = BoundSelectableText("Text");
        reason.FontWeight = FontWeight.SemiBold;

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(header);
        content.Children.Add(reason);
        // The optional detail line is hidden unless HasDetail is true. The reason text above it
        // always shows in this variant.
        content.Children.Add(VisibleWhen(BoundSelectableText("Detail"), "HasDetail"));

        var card = new Border { Child = content };
        card.Classes.Add("handoffCard");
        return VisibleWhen(card, "IsHandoffReason");
    }

    private static Control BuildNote()
    {
        var lockIcon = Icon("SemiIconLock");
        lockIcon.Width = 12;
        lockIcon.Height = 12;
        lockIcon.VerticalAlignment = VerticalAlignment.Center;

        var badge = FixedText(L.NoteBadge, "noteBadge");
        badge.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(badge, 1);

        var deleteIcon = Icon("SemiIconDelete");
        deleteIcon.Width = 12;
        deleteIcon.Height = 12;

        var delete = new Button { Padding = new Thickness(4), Content = deleteIcon };
        Grid.SetColumn(delete, 2);
        BindResource(delete, StyledElement.ThemeProperty, "SubtleButton");
        // The visibility binding is applied in place. The delete button shows only when the row's
        // CanDelete flag is true.
        VisibleWhen(delete, "CanDelete");
        // The tooltip and the automation name use the same string, so hovering and assistive tools
        // give the same label.
        ToolTip.SetTip(delete, L.DeleteNote);
        AutomationProperties.SetName(delete, L.DeleteNote);
        BindConversationCommand(delete, "DeleteNoteCommand");

        // Columns Auto, star and Auto hold the lock icon, the badge and the delete button. The
        // star column pushes the delete button to the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        header.Children.Add(lockIcon);
        header.Children.Add(badge);
        header.Children.Add(delete);

        var retry = RetryButton();
        // Zero padding lets the retry link sit inline with the small meta text around it.
        retry.Padding = new Thickness(0);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        meta.Children.Add(BoundText("SenderName", "noteMeta"));
        meta.Children.Add(BoundText("TimeText", "noteMeta"));
        meta.Children.Add(VisibleWhen(Icon("SemiIconClock", "noteMeta"), "IsSending"));
        meta.Children.Add(VisibleWhen(FixedText(L.NotSent, "noteMeta", "failed"), "IsFailed"));
        meta.Children.Add(retry);

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(header);
        content.Children.Add(BoundSelectableText("Text"));
        content.Children.Add(meta);

        var note = new Border { Child = content };
        note.Classes.Add("note");
        return VisibleWhen(note, "IsNote");
    }

    private static StackPanel OwnBody()
    {
        var body = new StackPanel();
        body.Classes.Add("messageBody");
        body.Classes.Add("own");
        return body;
    }

    /// <summary>
    /// Every bubble carries the "bubble" class. Own bubbles add a fixed "own" class and others a
    /// bound "bot" class. The bound first and last classes let styles tell apart the ends of a
    /// message run.
    /// </summary>
    private static Border Bubble(bool own)
    {
        var bubble = new Border();
        bubble.Classes.Add("bubble");
        if (own)
            bubble.Classes.Add("own");
        else
            bubble.BindClass("bot", new Binding("IsBot"), null);
        bubble.BindClass("first", new Binding("IsFirstInGroup"), null);
        bubble.BindClass("last", new Binding("IsLastInGroup"), null);
        return bubble;
    }

    private static Button LinkButton()
    {
        var button = new Button();
        button.Classes.Add("link");
        // The theme is a resource binding, so the button picks up the LinkButton theme when the
        // resource resolves from its place in the tree.
        BindResource(button, StyledElement.ThemeProperty, "LinkButton");
        return button;
    }

    private static Button RetryButton()
    {
        var retry = LinkButton();
        // Putting the IsFailed binding in this helper means every retry button, on own text rows
        // and on notes, is hidden unless its message failed.
        VisibleWhen(retry, "IsFailed");
        retry.Content = L.RetrySend;
        BindConversationCommand(retry, "RetryCommand");
        return retry;
    }

    private static void BindConversationCommand(Button button, string command)
    {
        // The path climbs from the button to the nearest ItemsControl and reads a command on that
        // control's DataContext. If there is no such ancestor, the binding has no source and the
        // button has no command.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding passes the item's own DataContext, the MessageItemViewModel, as the
        // parameter. That tells the shared command which message it acts on.
        button.Bind(Button.CommandParameterProperty, new Binding());
    }

    private static PathIcon Icon(string resourceKey, string? cssClass = null)
    {
        var icon = new PathIcon();
        // A null class is skipped, so the icon gets at most one extra class.
        if (cssClass is not null) icon.Classes.Add(cssClass);
        BindResource(icon, PathIcon.DataProperty, resourceKey);
        return icon;
    }

    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        // With no classes passed, params gives an empty array and nothing is added.
        text.Classes.AddRange(classes);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static TextBlock FixedText(string text, params string[] classes)
    {
        var block = new TextBlock();
        block.Classes.AddRange(classes);
        block.Text = text;
        return block;
    }

    private static SelectableTextBlock BoundSelectableText(string path)
    {
        var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        // SelectableTextBlock derives from TextBlock, so the base TextProperty is the one bound
        // here.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static T VisibleWhen<T>(T control, string path) where T : Control
    {
        // Avalonia binding paths accept a leading "!" that negates the value, which is how callers
        // pass "!IsFile".
        control.Bind(Visual.IsVisibleProperty, new Binding(path));
        return control;
    }

    /// <summary>
    /// The resource observable pushes a new value whenever the key resolves differently, for
    /// example after the control joins a tree that defines it or when the resource changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string resourceKey) =>
        control.Bind(property, control.GetResourceObservable(resourceKey));
}
