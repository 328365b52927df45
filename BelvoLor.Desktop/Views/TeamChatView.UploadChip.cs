/*
 * Builds the visual for one file upload in team chat in code: a bordered chip whose parts bind to
 * the upload item set as its DataContext. A grid puts the icon, the trimmed file name, the status
 * caption and the action buttons on its first row, with a thin progress bar across all four
 * columns below. The retry and remove buttons get their commands through ChannelBinding from the
 * nearest ItemsControl ancestor's DataContext and pass the item itself, so the chip only works
 * when hosted inside such an ItemsControl.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Views
{
    public partial class TeamChatView : UserControl
    {
        private static Control BuildUploadChip()
        {
            var chip = new Border();
            chip.Classes.Add("uploadChip");
            // The "failed" style class is present only while IsFailed is true, so styles can mark
            // a failed upload.
            chip.BindClass("failed", new Binding("IsFailed"), null);
            chip.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

            // Only the file-name column is star-sized, so it takes the width left after the icon,
            // the caption and the actions.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
            };
            chip.Child = grid;

            var fileIcon = new PathIcon
            {
                Width = 13,
                Height = 13,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The geometry comes from an observed resource lookup, so it follows changes to that
            // resource.
            fileIcon.Bind(PathIcon.DataProperty, fileIcon.GetResourceObservable("SemiIconFile"));
            grid.Children.Add(fileIcon);

            var fileName = new TextBlock
            {
                MaxWidth = 200,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(fileName, 1);
            fileName.Classes.Add("fileName");
            fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
            grid.Children.Add(fileName);

            var caption = new TextBlock
            {
                Margin = new Thickness(8, 0, 0, 0),
                MaxWidth = 280,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(caption, 2);
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // The tooltip repeats the status because the caption is trimmed beyond 280 pixels.
            caption.Bind(ToolTip.TipProperty, new Binding("StatusText"));
            grid.Children.Add(caption);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(4, 0, 0, 0),
            };
            Grid.SetColumn(actions, 3);
            grid.Children.Add(actions);

            var retryButton = new Button
            {
                Padding = new Thickness(6, 0, 6, 0),
                Content = L.Retry,
            };
            retryButton.Classes.Add("link");
            retryButton.Bind(StyledElement.ThemeProperty, retryButton.GetResourceObservable("LinkButton"));
            retryButton.Bind(Visual.IsVisibleProperty, new Binding("CanRetry"));
            retryButton.Bind(Button.CommandProperty, ChannelBinding("RetryUploadCommand"));
            // An empty binding passes the chip's own DataContext, the upload item, so the command
            // knows which upload to retry.
            retryButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(retryButton);

            var removeButton = new Button();
            removeButton.Bind(StyledElement.ThemeProperty, removeButton.GetResourceObservable("IconButton"));
            removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
            removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
            removeButton.Bind(Button.CommandProperty, ChannelBinding("RemoveUploadCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            var closeIcon = new PathIcon
            {
                Width = 9,
                Height = 9,
            };
            closeIcon.Bind(PathIcon.DataProperty, closeIcon.GetResourceObservable("SemiIconClose"));
            removeButton.Content = closeIcon;
            actions.Children.Add(removeButton);

            // MinHeight is cleared so a larger minimum cannot override the 3-pixel height. With
            // Maximum at 100, a Progress of 45 fills 45 percent of the bar.
            var progress = new ProgressBar
            {
                Margin = new Thickness(0, 4, 4, 0),
                MinHeight = 0,
                Height = 3,
                Maximum = 100,
            };
            Grid.SetRow(progress, 1);
            Grid.SetColumnSpan(progress, 4);
            progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
            progress.Bind(Visual.IsVisibleProperty, new Binding("IsUploading"));
            grid.Children.Add(progress);

            return chip;
        }

        /// <summary>
        /// Binds to a path under the DataContext of the nearest ItemsControl ancestor, because the
        /// chip's own DataContext is the item, not the owner of the commands. For example,
        /// "RemoveUploadCommand" becomes "DataContext.RemoveUploadCommand".
        /// </summary>
        private static Binding ChannelBinding(string path) =>
            new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl),
                },
            };
    }
}
