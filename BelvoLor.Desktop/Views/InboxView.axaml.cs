using Avalonia.Controls;

namespace BelvoLor.Desktop.Views;

public partial class InboxView : UserControl
{
    /// <summary>
    /// The conversations list beside the open conversation; the tree is built in InboxView.Layout.cs.
    /// </summary>
    public InboxView()
    {
        InitializeComponent();
    }
}
