using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using BelvoLor.Desktop.ViewModels;

namespace BelvoLor.Desktop.Views;

public partial class ContactView : UserControl
{
    /// <summary>
    /// Avalonia code-behind for the contact panel; layout is built in code by ContactView.Layout.cs.
    /// </summary>
    public ContactView()
    {
        // Must run first so named controls exist before any code uses them.
        InitializeComponent();
    }
}
