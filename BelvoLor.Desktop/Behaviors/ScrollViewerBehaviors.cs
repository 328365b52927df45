using Avalonia;
using Avalonia.Controls;

namespace BelvoLor.Desktop.Behaviors;

/// <summary>
/// Declarative chat-window scrolling. The attached property keeps the rule in XAML.
/// </summary>
public static class ScrollViewerBehaviors
{
    /// <summary>
    /// Measured in device-independent pixels. Being within this distance of the bottom counts as
    /// "at the bottom", which absorbs rounding and small overscroll.
    /// </summary>
    private const double BottomTolerance = 32;

    public static readonly AttachedProperty<bool> AutoScrollToEndProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("AutoScrollToEnd", typeof(ScrollViewerBehaviors));

    // Prepended history keeps the reader's place instead of jumping them to the top.
    public static readonly AttachedProperty<bool> KeepPlaceOnPrependProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("KeepPlaceOnPrepend", typeof(ScrollViewerBehaviors));

    /// <summary>
    /// Defaults to true, so a newly attached viewer follows new messages until the user scrolls
    /// away.
    /// </summary>
    private static readonly AttachedProperty<bool> IsPinnedToEndProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("IsPinnedToEnd", typeof(ScrollViewerBehaviors), defaultValue: true);

    static ScrollViewerBehaviors()
    {
        AutoScrollToEndProperty.Changed.AddClassHandler<ScrollViewer>(OnAutoScrollToEndChanged);
    }

    public static bool GetKeepPlaceOnPrepend(ScrollViewer element) => element.GetValue(KeepPlaceOnPrependProperty);
    public static void SetKeepPlaceOnPrepend(ScrollViewer element, bool value) => element.SetValue(KeepPlaceOnPrependProperty, value);

    public static bool GetAutoScrollToEnd(ScrollViewer element) => element.GetValue(AutoScrollToEndProperty);
    public static void SetAutoScrollToEnd(ScrollViewer element, bool value) => element.SetValue(AutoScrollToEndProperty, value);

    private static void OnAutoScrollToEndChanged(ScrollViewer scrollViewer, AvaloniaPropertyChangedEventArgs e)
    {
        // Unsubscribing first keeps each handler attached at most once, however often the property
        // is toggled.
        scrollViewer.ScrollChanged -= OnScrollChanged;
        scrollViewer.DataContextChanged -= OnDataContextChanged;
        if (e.NewValue is true)
        {
            scrollViewer.ScrollChanged += OnScrollChanged;
            scrollViewer.DataContextChanged += OnDataContextChanged;
        }
    }

    private static void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }
        // Content or viewport size changed: stay pinned to the end, or keep the
        // reader's place when history was prepended above them.
        if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)
        {
            // An extent or viewport change is checked before the offset: one scroll event can
            // carry both, and a change in size must not unpin the viewer.
            if (scrollViewer.GetValue(IsPinnedToEndProperty))
            {
                scrollViewer.ScrollToEnd();
            }
            else if (e.ExtentDelta.Y > 0 && scrollViewer.GetValue(KeepPlaceOnPrependProperty) && scrollViewer.Offset.Y <= BottomTolerance)
            {
                // Shifting down by the added height keeps the same message under the reader.
                // Example: at offset 10, a 500-pixel prepend moves the offset to 510.
                scrollViewer.Offset = scrollViewer.Offset.WithY(scrollViewer.Offset.Y + e.ExtentDelta.Y);
            }
        }
        else if (e.OffsetDelta.Y != 0)
        {
            // The user scrolled: pin again once they are back near the bottom.
            var distanceFromBottom = scrollViewer.Extent.Height - scrollViewer.Viewport.Height - scrollViewer.Offset.Y;
            // Scrolling away unpins; coming back within BottomTolerance of the bottom pins again.
            scrollViewer.SetValue(IsPinnedToEndProperty, distanceFromBottom <= BottomTolerance);
        }
    }

    private static void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }
        // Switching chats swaps an entirely different document in — always open at the
        // bottom, and post it: the new content renders after this event.
        scrollViewer.SetValue(IsPinnedToEndProperty, true);
        // The pin above still covers ScrollToEnd calls triggered by extent changes before this
        // posted call runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(scrollViewer.ScrollToEnd, Avalonia.Threading.DispatcherPriority.Background);
    }
}
