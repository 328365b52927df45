/*
 * Builds the visual tree for one team chat message in code, binding each control to a
 * TeamChatMessageViewModel data context through compiled bindings. Build stacks an incoming layout
 * and an outgoing layout. The incoming grid is bound to the negated IsOutgoing flag and the
 * outgoing body to IsOutgoing, so that flag decides which one shows. Both layouts call the same
 * small builders for text, thread link, attachments and labels, and each call makes new controls
 * because an Avalonia control can have only one parent. Channel commands are reached through the
 * nearest ItemsControl ancestor's DataContext, while edit and delete go through the message's
 * ParentViewModel.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Threading;
using BelvoLor.Desktop.Converters;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.ViewModels.TeamChat;

namespace BelvoLor.Desktop.Views;

public partial class TeamChatView : UserControl
{
    private partial class TeamMessageTemplate
    {
        /// <summary>
        /// Both layouts are always built and added, whatever the message is, and bindings switch
        /// between them at runtime. Every binding is resolved against the serviceProvider passed in
        /// here, so that provider must be valid for the template's context.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            // Gives the whole item an accessible name from the sender label, so assistive tools
            // announce who wrote the message whichever layout is visible.
            root.Bind(AutomationProperties.NameProperty, MessageBinding(serviceProvider, "SenderLabel", m => m.SenderLabel));

            root.Children.Add(BuildIncomingMessage(serviceProvider));
            root.Children.Add(BuildOutgoingMessage(serviceProvider));
            return root;
        }

        private static Control BuildIncomingMessage(IServiceProvider serviceProvider)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*") };
            // negate: true puts a Not step in front of the path: IsOutgoing true gives false and
            // hides this grid, while IsOutgoing false shows it.
            grid.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsOutgoing", m => m.IsOutgoing, negate: true));

            var initials = new TextBlock { FontSize = 12 };
            initials.Bind(TextBlock.TextProperty, MessageBinding(serviceProvider, "Initials", m => m.Initials));

            var avatar = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Margin = new Thickness(0, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = initials
            };
            avatar.Classes.Add("avatar");
            // This is a separate flag from the grid's negated IsOutgoing, so the 40-wide first
            // column stays reserved even when IsIncoming is false and the avatar is hidden.
            avatar.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsIncoming", m => m.IsIncoming));
            // The avatar fill is derived from SenderLabel through AvatarBrush, and the sender name
            // foreground below uses the same converter on the same value.
            avatar.Bind(Border.BackgroundProperty, MessageBinding(serviceProvider, "SenderLabel", m => m.SenderLabel, AppConverters.AvatarBrush));
            grid.Children.Add(avatar);

            var body = new StackPanel();
            Grid.SetColumn(body, 1);
            body.Classes.Add("messageBody");
            grid.Children.Add(body);

            var senderName = new TextBlock();
            senderName.Classes.Add("senderName");
            senderName.Bind(TextBlock.TextProperty, MessageBinding(serviceProvider, "SenderLabel", m => m.SenderLabel));
            senderName.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsIncoming", m => m.IsIncoming));
            senderName.Bind(TextBlock.ForegroundProperty, MessageBinding(serviceProvider, "SenderLabel", m => m.SenderLabel, AppConverters.AvatarBrush));
            body.Children.Add(senderName);

            var bubbleContent = new StackPanel { Spacing = 4 };
            var bubble = new Border { Child = bubbleContent };
            bubble.Classes.Add("bubble");
            // BindClass adds the "mention" style class while HasMentionForCurrentUser is true and
            // removes it when false, so styles selecting bubble.mention restyle it. The null
            // argument is the binding anchor.
            bubble.BindClass("mention", MessageBinding(serviceProvider, "HasMentionForCurrentUser", m => m.HasMentionForCurrentUser), null);
            bubble.BindClass("removed", MessageBinding(serviceProvider, "IsRemoved", m => m.IsRemoved), null);
            body.Children.Add(bubble);

            // The order of these three adds is the vertical order inside the bubble, and each
            // child hides itself when its part is empty.
            bubbleContent.Children.Add(BuildMessageText(serviceProvider));
            bubbleContent.Children.Add(BuildThreadLink(serviceProvider));
            bubbleContent.Children.Add(BuildAttachments(serviceProvider));

            var meta = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            bubbleContent.Children.Add(meta);

            var mentionIcon = new PathIcon { Width = 11, Height = 11 };
            // The icon geometry is bound to the resource observable rather than looked up once, so
            // it follows the resource whenever the lookup result for "SemiIconAt" changes.
            BindResource(mentionIcon, PathIcon.DataProperty, "SemiIconAt");
            mentionIcon.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "HasMentionForCurrentUser", m => m.HasMentionForCurrentUser));
            ToolTip.SetTip(mentionIcon, L.TeamMentionsYou);
            meta.Children.Add(mentionIcon);

            meta.Children.Add(BuildEditedLabel(serviceProvider));
            meta.Children.Add(BuildCreatedLabel(serviceProvider));

            return grid;
        }

        /// <summary>
        /// Own messages put the actions button in the Auto column to the left of the bubble, and
        /// the grid is right-aligned. The retry button goes into the outer body below the grid, not
        /// inside the bubble.
        /// </summary>
        private static Control BuildOutgoingMessage(IServiceProvider serviceProvider)
        {
            var body = new StackPanel();
            body.Classes.Add("messageBody");
            body.Classes.Add("own");
            body.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsOutgoing", m => m.IsOutgoing));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            grid.Classes.Add("ownMessage");
            body.Children.Add(grid);

            // This is added without Grid.SetColumn, so it sits in column 0, the Auto column. The
            // bubble is set to column 1 below.
            grid.Children.Add(BuildMessageActions(serviceProvider));

            var bubbleContent = new StackPanel { Spacing = 4 };
            var bubble = new Border { Child = bubbleContent };
            Grid.SetColumn(bubble, 1);
            bubble.Classes.Add("bubble");
            bubble.Classes.Add("own");
            bubble.BindClass("removed", MessageBinding(serviceProvider, "IsRemoved", m => m.IsRemoved), null);
            grid.Children.Add(bubble);

            bubbleContent.Children.Add(BuildMessageText(serviceProvider));
            bubbleContent.Children.Add(BuildThreadLink(serviceProvider));
            bubbleContent.Children.Add(BuildAttachments(serviceProvider));

            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            bubbleContent.Children.Add(status);

            status.Children.Add(BuildEditedLabel(serviceProvider));
            status.Children.Add(BuildCreatedLabel(serviceProvider));

            var pendingIcon = new PathIcon();
            pendingIcon.Classes.Add("meta");
            BindResource(pendingIcon, PathIcon.DataProperty, "SemiIconClock");
            // The clock shows while IsPending is true. The "not sent" text and the retry button
            // below are both bound to IsFailed, so they appear and disappear together.
            pendingIcon.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsPending", m => m.IsPending));
            status.Children.Add(pendingIcon);

            var notSent = new TextBlock { Text = L.NotSent };
            notSent.Classes.Add("meta");
            notSent.Classes.Add("failed");
            notSent.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsFailed", m => m.IsFailed));
            status.Children.Add(notSent);

            var seen = new TextBlock { Text = L.TeamSeen };
            seen.Classes.Add("meta");
            seen.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsSeen", m => m.IsSeen));
            status.Children.Add(seen);

            var retryButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Content = L.RetrySend
            };
            retryButton.Classes.Add("link");
            BindResource(retryButton, StyledElement.ThemeProperty, "LinkButton");
            retryButton.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsFailed", m => m.IsFailed));
            // The retry command comes from the channel view model found above the item, and the
            // parameter is the message view model itself, so the command receives the message to
            // resend.
            retryButton.Bind(Button.CommandProperty, ChannelCommandBinding(serviceProvider, "RetryMessageCommand", c => c.RetryMessageCommand));
            retryButton.Bind(Button.CommandParameterProperty, ItemBinding(serviceProvider));
            body.Children.Add(retryButton);

            return body;
        }

        /// <summary>
        /// Builds the "more" button for a message. It is visible only when CanManageMessage is
        /// true. It carries both the channel's ShowMessageActionsCommand and a flyout whose edit
        /// and delete items have their own visibility flags.
        /// </summary>
        private static Control BuildMessageActions(IServiceProvider serviceProvider)
        {
            var moreIcon = new PathIcon { Width = 14, Height = 14 };
            BindResource(moreIcon, PathIcon.DataProperty, "SemiIconMore");

            var button = new Button
            {
                Width = 28,
                Height = 28,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Content = moreIcon
            };
            button.Classes.Add("messageActions");
            BindResource(button, StyledElement.ThemeProperty, "SubtleButton");
            button.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "CanManageMessage", m => m.CanManageMessage));
            button.Bind(Button.CommandProperty, ChannelCommandBinding(serviceProvider, "ShowMessageActionsCommand", c => c.ShowMessageActionsCommand));
            button.Bind(Button.CommandParameterProperty, ItemBinding(serviceProvider));
            ToolTip.SetTip(button, L.TeamMessageActions);
            AutomationProperties.SetName(button, L.TeamMessageActions);

            var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };

            var editIcon = new PathIcon { Width = 13, Height = 13 };
            BindResource(editIcon, PathIcon.DataProperty, "SemiIconEdit");
            var editItem = new MenuItem { Header = L.TeamEditMessage, Icon = editIcon };
            editItem.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "CanEdit", m => m.CanEdit));
            // Edit and delete take their commands through the message's ParentViewModel rather
            // than through an ancestor lookup. Both receive the message as the parameter.
            editItem.Bind(MenuItem.CommandProperty, ParentCommandBinding(serviceProvider, "BeginEditMessageCommand", p => p.BeginEditMessageCommand));
            editItem.Bind(MenuItem.CommandParameterProperty, ItemBinding(serviceProvider));
            flyout.Items.Add(editItem);

            var deleteIcon = new PathIcon { Width = 13, Height = 13 };
            BindResource(deleteIcon, PathIcon.DataProperty, "SemiIconDelete");
            var deleteItem = new MenuItem { Header = L.TeamDeleteMessage, Icon = deleteIcon };
            deleteItem.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "CanDelete", m => m.CanDelete));
            deleteItem.Bind(MenuItem.CommandProperty, ParentCommandBinding(serviceProvider, "DeleteMessageCommand", p => p.DeleteMessageCommand));
            deleteItem.Bind(MenuItem.CommandParameterProperty, ItemBinding(serviceProvider));
            flyout.Items.Add(deleteItem);

            button.Flyout = flyout;
            return button;
        }

        private static Control BuildMessageText(IServiceProvider serviceProvider)
        {
            // SelectableTextBlock derives from TextBlock, so TextBlock.TextProperty binds here. It
            // lets users select and copy the message text.
            var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, MessageBinding(serviceProvider, "DisplayMessage", m => m.DisplayMessage));
            // Text visibility follows HasText rather than the emptiness of DisplayMessage, so it
            // is the view model that decides when the text line shows.
            text.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "HasText", m => m.HasText));
            return text;
        }

        private static Control BuildThreadLink(IServiceProvider serviceProvider)
        {
            var icon = new PathIcon { Width = 11, Height = 11 };
            BindResource(icon, PathIcon.DataProperty, "SemiIconComment");

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            content.Children.Add(icon);
            content.Children.Add(new TextBlock { Text = L.TeamConversationReference, FontSize = 12 });

            var button = new Button
            {
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Content = content
            };
            button.Classes.Add("link");
            BindResource(button, StyledElement.ThemeProperty, "LinkButton");
            // The link shows only when HasThreadRoot is true. OpenThreadCommand receives the
            // message, so the channel knows which thread to open.
            button.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "HasThreadRoot", m => m.HasThreadRoot));
            button.Bind(Button.CommandProperty, ChannelCommandBinding(serviceProvider, "OpenThreadCommand", c => c.OpenThreadCommand));
            button.Bind(Button.CommandParameterProperty, ItemBinding(serviceProvider));
            ToolTip.SetTip(button, L.TeamOpenConversation);
            AutomationProperties.SetName(button, L.TeamOpenConversation);
            return button;
        }

        private static Control BuildAttachments(IServiceProvider serviceProvider)
        {
            var attachments = new ItemsControl();
            attachments.Bind(ItemsControl.ItemsSourceProperty, MessageBinding(serviceProvider, "Attachments", m => m.Attachments));
            attachments.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "HasAttachments", m => m.HasAttachments));
            // Each attachment is rendered with the "TeamAttachmentCard" template resource. The
            // template is bound as an observable, so a change to the resource re-templates the
            // cards.
            BindResource(attachments, ItemsControl.ItemTemplateProperty, "TeamAttachmentCard");
            return attachments;
        }

        private static Control BuildEditedLabel(IServiceProvider serviceProvider)
        {
            var edited = new TextBlock { Text = L.TeamEdited };
            edited.Classes.Add("meta");
            // Both layouts use this builder, so an edited own message and an edited incoming
            // message show the same label, styled by the "meta" class.
            edited.Bind(Visual.IsVisibleProperty, MessageBinding(serviceProvider, "IsEdited", m => m.IsEdited));
            return edited;
        }

        private static Control BuildCreatedLabel(IServiceProvider serviceProvider)
        {
            var created = new TextBlock();
            created.Classes.Add("meta");
            created.Bind(TextBlock.TextProperty, MessageBinding(serviceProvider, "CreatedLabel", m => m.CreatedLabel));
            return created;
        }

        /// <summary>
        /// Binds the property to GetResourceObservable(key), so the value follows whatever the key
        /// resolves to from the element's position in the tree, and updates when that changes.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        /// <summary>
        /// The getter casts the source to TeamChatMessageViewModel with no type check, so every
        /// binding built on it assumes that data context. The setter is null, so the property is
        /// read-only and bindings built on it can only flow from view model to view.
        /// </summary>
        private static ClrPropertyInfo MessageProperty<T>(string name, Func<TeamChatMessageViewModel, T> getter) =>
            new ClrPropertyInfo(name, o => getter((TeamChatMessageViewModel)o), null, typeof(T));

        /// <summary>
        /// The name must match the real property name. The INPC accessor compares PropertyChanged
        /// names against it, and a mismatch leaves the first value showing with no updates
        /// afterwards. For example, "IsOutgoing" with negate yields !IsOutgoing, and any converter
        /// is applied after the path.
        /// </summary>
        private static CompiledBindingExtension MessageBinding<T>(
            IServiceProvider serviceProvider,
            string name,
            Func<TeamChatMessageViewModel, T> getter,
            IValueConverter? converter = null,
            bool negate = false)
        {
            var builder = new CompiledBindingPathBuilder();
            if (negate)
            {
                builder = builder.Not();
            }

            var extension = new CompiledBindingExtension(builder
                .Property(MessageProperty(name, getter), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            if (converter != null)
            {
                extension.Converter = converter;
            }

            // ProvideValue resolves the extension against the template's service provider and
            // returns a binding ready for Control.Bind.
            return extension.ProvideValue(serviceProvider);
        }

        private static CompiledBindingExtension ChannelCommandBinding(IServiceProvider serviceProvider, string name, Func<TeamChannelViewModel, ICommand> getter)
        {
            // Level 0 means the first ItemsControl found walking up. The attachments ItemsControl
            // is a sibling of these buttons, not their ancestor, so the search passes it. That
            // ancestor's DataContext is then cast to TeamChannelViewModel before the command is
            // read.
            var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<TeamChannelViewModel>()
                .Property(new ClrPropertyInfo(name, o => getter((TeamChannelViewModel)o), null, typeof(ICommand)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            return extension.ProvideValue(serviceProvider);
        }

        private static CompiledBindingExtension ParentCommandBinding(IServiceProvider serviceProvider, string name, Func<TeamChatViewModel, ICommand> getter)
        {
            var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(MessageProperty("ParentViewModel", m => m.ParentViewModel), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Property(new ClrPropertyInfo(name, o => getter((TeamChatViewModel)o), null, typeof(ICommand)), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // When the path cannot be resolved, for example when ParentViewModel is null, the menu
            // item's command receives null instead of an unset value.
            extension.FallbackValue = null;
            return extension.ProvideValue(serviceProvider);
        }

        /// <summary>
        /// An extension with no path binds to the DataContext itself, which here is the message
        /// view model. It is used as CommandParameter so each command knows which message it acts
        /// on.
        /// </summary>
        private static CompiledBindingExtension ItemBinding(IServiceProvider serviceProvider) =>
            new CompiledBindingExtension().ProvideValue(serviceProvider);
    }
}
