using Avalonia.Controls;

namespace BelvoLor.Desktop.Views;

public partial class InboxView : UserControl
{
    /// <summary>
    /// The conversations list beside the open conversation; the tree is built in InboxView.2.
    /// </summary>
    public InboxView()
    {
        InitializeComponent();
    }
}
