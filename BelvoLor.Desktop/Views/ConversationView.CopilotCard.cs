/*
 * Builds in code the card for one copilot suggestion: a title with a confidence caption,
 * selectable suggestion text, an optional list of knowledge source links, and apply, copy and
 * dismiss buttons. Displayed values are bound by property name against the card's data context, so
 * one card layout serves whichever suggestion it is templated for. The buttons run commands found
 * on the data context of the nearest enclosing ItemsControl and pass the suggestion itself as the
 * command parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    private static Control BuildCopilotSuggestionCard()
    {
        var card = new Border();
        card.Classes.Add("copilotCard");

        var content = new StackPanel { Spacing = 4 };
        card.Child = content;

        // The star column gives the wrapping title the remaining width, and the Auto column keeps
        // the confidence caption at its natural size on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(header);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("bodyStrong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var caption = new TextBlock();
        Grid.SetColumn(caption, 1);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("ConfidenceText"));
        header.Children.Add(caption);

        var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        content.Children.Add(text);

        var sourcesPanel = new StackPanel();
        // When HasSources is false, the whole section is hidden, including its label.
        sourcesPanel.Bind(Visual.IsVisibleProperty, new Binding("HasSources"));
        content.Children.Add(sourcesPanel);

        var sourcesLabel = new TextBlock { Text = L.KnowledgeSources };
        sourcesLabel.Classes.Add("caption");
        sourcesPanel.Children.Add(sourcesLabel);

        var sources = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<KnowledgeSourceViewModel>((_, _) => BuildCopilotSourceLink())
        };
        sources.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sources"));
        sourcesPanel.Children.Add(sources);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(actions);

        var applyButton = new Button { Content = L.CopilotApply };
        applyButton.Bind(Visual.IsVisibleProperty, new Binding("CanApply"));
        AutomationProperties.SetName(applyButton, L.CopilotApply);
        BindSuggestionCommand(applyButton, "ApplyCopilotCommand");
        actions.Children.Add(applyButton);

        var copyButton = new Button { Content = L.CopilotCopy };
        // The theme comes from an observable resource lookup, so it resolves once the button joins
        // a tree that defines SubtleButton.
        copyButton.Bind(StyledElement.ThemeProperty, copyButton.GetResourceObservable("SubtleButton"));
        AutomationProperties.SetName(copyButton, L.CopilotCopy);
        BindSuggestionCommand(copyButton, "CopyCopilotCommand");
        actions.Children.Add(copyButton);

        var dismissButton = new Button();
        dismissButton.Bind(StyledElement.ThemeProperty, dismissButton.GetResourceObservable("IconButton"));
        ToolTip.SetTip(dismissButton, L.CopilotDismiss);
        AutomationProperties.SetName(dismissButton, L.CopilotDismiss);
        BindSuggestionCommand(dismissButton, "DismissCopilotCommand");
        var dismissIcon = new PathIcon { Width = 16, Height = 16 };
        // If the icon resource is missing, the button keeps an empty icon and is identified only
        // by its tooltip and automation name.
        if (Application.Current?.FindResource("SemiIconDelete") is Geometry deleteIcon)
        {
            dismissIcon.Data = deleteIcon;
        }
        dismissButton.Content = dismissIcon;
        actions.Children.Add(dismissButton);

        return card;
    }

    private static void BindSuggestionCommand(Button button, string commandName)
    {
        // The buttons sit beside the sources panel, not inside it, so this ancestor search skips
        // the sources ItemsControl and reaches the outer list that owns the commands.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A path-less binding passes the button's own data context, the suggestion, so one shared
        // command knows which suggestion to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
    }
}
