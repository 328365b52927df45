/*
 * Holds a shared template that builds a WrapPanel for laying out items in the conversation view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels;

namespace BelvoLor.Desktop.Views;

public partial class ConversationView : UserControl
{
    /// <summary>
    /// FuncTemplate runs the lambda on every Build, so each use gets its own new panel.
    /// </summary>
    private static readonly ITemplate<Panel?> WrapItemsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel());
}
