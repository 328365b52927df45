/*
 * Builds in code the visual tree for one conversation entry: a button holding a bordered stack
 * with a name line and an optional preview line, each bound to the row's data context. The
 * button's command comes from the nearest ItemsControl ancestor's data context, and the row's own
 * item is passed as the parameter, so one command serves every row. Two smaller builders each
 * return a lone text block, bound to the display name or to the automation name.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace BelvoLor.Desktop.Views;

public partial class InboxView : UserControl
{
    private partial class ConversationRowTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("rowButton");
            // Resolved as a dynamic resource, so the theme follows resource changes at runtime.
            button.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("SubtleButton").ProvideValue(serviceProvider));
            // The path is resolved from the ancestor ItemsControl rather than from the row's own
            // item.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty-path binding passes the whole row item as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // Gives the button an accessible name, since its content is a layout border rather
            // than text.
            button.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));

            var row = new Border();
            row.Classes.Add("listRow");
            button.Content = row;

            var stack = new StackPanel
            {
                Spacing = 1d
            };
            row.Child = stack;

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            stack.Children.Add(name);

            var preview = new TextBlock();
            preview.Classes.Add("secondary");
            preview.Bind(TextBlock.TextProperty, new Binding("LastMessagePreview"));
            preview.Bind(Visual.IsVisibleProperty, new Binding("HasLastMessagePreview"));
            preview.TextWrapping = TextWrapping.Wrap;
            // Together with wrapping and ellipsis, long previews are cut after two lines.
            preview.MaxLines = 2;
            preview.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(preview);

            return button;
        }

        public static object BuildDisplayNameText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return textBlock;
        }

        public static object BuildAutomationNameText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The path reads the automation Name property through an Avalonia property accessor.
            var path = new CompiledBindingPathBuilder()
                .Property(AutomationProperties.NameProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Build();
            textBlock.Bind(TextBlock.TextProperty, new CompiledBindingExtension(path).ProvideValue(serviceProvider));
            return textBlock;
        }
    }
}
