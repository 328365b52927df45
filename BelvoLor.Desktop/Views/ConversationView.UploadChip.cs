/*
 * Builds in code the visual for one upload entry: a bordered grid with a file icon, name, status
 * caption, retry and remove buttons, and a thin progress bar on a second row. Text, visibility and
 * the failed style are bound to the item's own data context (FileName, StatusText, IsFailed,
 * CanRetry, CanRemove, Progress, IsUploading), so the chip follows that item as it changes. The
 * two buttons look up commands on the data context of the nearest enclosing ItemsControl and pass
 * the item itself as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Views;

public sealed partial class ConversationView : UserControl
{
    private Control BuildUploadChip()
    {
        var chip = new Border();
        chip.Classes.Add("uploadChip");
        // The "failed" class is switched on and off as IsFailed changes, so styles can restyle a
        // failed chip.
        chip.BindClass("failed", new Binding("IsFailed"), null!);
        chip.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        // Row 0 holds icon, name, caption and actions in four columns; row 1 holds only the
        // progress bar spanning all of them.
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
        // If the resource is missing or is not a Geometry, the icon is simply left empty.
        if (this.TryFindResource("SemiIconFile", out var fileData))
        {
            fileIcon.Data = fileData as Geometry;
        }
        grid.Children.Add(fileIcon);

        // Names are capped at 200 with an ellipsis so long file names can't push the caption and
        // buttons out of the row.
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
        // The tooltip repeats the status so text trimmed at 280 can still be read in full.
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
        // Binding the theme to a resource observable keeps it in step if the resource changes
        // later.
        retryButton.Bind(StyledElement.ThemeProperty, retryButton.GetResourceObservable("LinkButton"));
        retryButton.Bind(Visual.IsVisibleProperty, new Binding("CanRetry"));
        // The chip's DataContext is the upload item, so the command is taken from the
        // ItemsControl's DataContext instead.
        retryButton.Bind(Button.CommandProperty, new Binding("DataContext.RetryUploadCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // An empty Binding passes the chip's own DataContext, the upload item, telling the command
        // which entry to retry.
        retryButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(retryButton);

        var removeButton = new Button
        {
            Width = 24,
            Height = 24,
        };
        removeButton.Bind(StyledElement.ThemeProperty, removeButton.GetResourceObservable("IconButton"));
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemove"));
        removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
        removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.DismissUploadCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // Same pattern as retry: the item is passed so the dismiss command knows which entry to
        // remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        var closeIcon = new PathIcon
        {
            Width = 12,
            Height = 12,
        };
        if (this.TryFindResource("SemiIconClose", out var closeData))
        {
            closeIcon.Data = closeData as Geometry;
        }
        removeButton.Content = closeIcon;
        actions.Children.Add(removeButton);

        // Maximum 100 means Progress is read on a 0 to 100 scale; MinHeight is cleared so a theme
        // minimum can't stretch the bar past 3.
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
        // The bar is shown only while IsUploading is true, so finished or failed entries show just
        // the caption.
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsUploading"));
        grid.Children.Add(progress);

        return chip;
    }
}
