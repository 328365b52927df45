/*
 * Builds, in code, the visual tree for one row in the team chat view: a round avatar with
 * initials, a name with a caption beside it, and a close button on the right. Build_7 creates the
 * controls and attaches compiled bindings. Most bindings are one-step property reads on the row's
 * data context, made through InpcBinding. The close button is the exception: its command comes
 * from the channel view model on the nearest ItemsControl ancestor, and its parameter is the row's
 * own data context, so one shared command acts on whichever row was clicked.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.ViewModels.TeamChat;

namespace BelvoLor.Desktop.Views
{
    public partial class TeamChatView : UserControl
    {
        private partial class XamlClosure_13
        {
            /// <summary>
            /// Returns the row's root Grid. The service provider is used only to resolve the
            /// IconButton theme and the SemiIconClose geometry from resources.
            /// </summary>
            public static object Build_7(IServiceProvider serviceProvider)
            {
                // The two Auto columns size to the avatar and the button, and the Star column
                // gives the name and caption all the remaining width.
                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
                    },
                    ColumnSpacing = 8d,
                    Margin = new Thickness(0d, 2d, 0d, 2d)
                };

                // A corner radius of 12 on a 24 by 24 box is half the side, which turns the border
                // into a circle.
                var avatar = new Border
                {
                    Width = 24d,
                    Height = 24d,
                    CornerRadius = new CornerRadius(12d, 12d, 12d, 12d)
                };
                avatar.Classes.Add("avatar");
                root.Children.Add(avatar);

                // Binds the same property as the name text below, passed through AvatarBrush to
                // produce the background brush.
                var avatarBackground = InpcBinding(XamlIlHelpers.gpr());
                avatarBackground.Converter = AppConverters.AvatarBrush;
                avatar.Bind(Border.BackgroundProperty, avatarBackground);

                var initials = new TextBlock();
                avatar.Child = initials;
                initials.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.gpt()));
                initials.FontSize = 10d;

                var details = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                root.Children.Add(details);
                Grid.SetColumn(details, 1);

                var name = new TextBlock();
                details.Children.Add(name);
                name.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.gpr()));
                name.TextTrimming = TextTrimming.CharacterEllipsis;

                var caption = new TextBlock();
                details.Children.Add(caption);
                caption.Classes.Add("caption");
                caption.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.gpv()));
                caption.Bind(Visual.IsVisibleProperty, InpcBinding(XamlIlHelpers.gpx()));

                var closeButton = new Button();
                root.Children.Add(closeButton);
                Grid.SetColumn(closeButton, 2);
                // A dynamic resource lets the button theme follow resource changes at runtime
                // instead of being fixed when the row is built.
                closeButton.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("IconButton").ProvideValue(serviceProvider));
                closeButton.Bind(Visual.IsVisibleProperty, InpcBinding(XamlIlHelpers.gpz()));

                // Ancestor level 0 selects the nearest ItemsControl above the row. Its DataContext
                // is cast to TeamChannelViewModel before the command property is read.
                var channelCommand = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<TeamChannelViewModel>()
                    .Property(XamlIlHelpers.gqb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                closeButton.Bind(Button.CommandProperty, channelCommand);
                // An empty path binds to the row's DataContext itself, which tells the shared
                // command which item to act on.
                closeButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
                closeButton.Bind(ToolTip.TipProperty, InpcBinding(XamlIlHelpers.gqd()));
                // The tooltip and the automation name share one source, so pointer users and
                // screen readers get the same label.
                closeButton.Bind(AutomationProperties.NameProperty, InpcBinding(XamlIlHelpers.gqd()));

                var closeIcon = new PathIcon();
                closeButton.Content = closeIcon;
                closeIcon.Data = new StaticResourceExtension("SemiIconClose").ProvideValue(serviceProvider) as Geometry;
                closeIcon.Width = 9d;
                closeIcon.Height = 9d;

                return root;
            }

            /// <summary>
            /// Builds a single-step path read through the INotifyPropertyChanged accessor, so the
            /// target updates when the data context raises PropertyChanged for that property.
            /// </summary>
            private static CompiledBindingExtension InpcBinding(IPropertyInfo property)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }
        }
    }
}
