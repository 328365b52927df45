/*
 * Builds the main window's content in code. A root grid holds the sign-in view and the shell, each
 * wrapped in a panel that shows only while the window view model's Login or Shell is non-null, and
 * the About overlay is added last so it covers both. The overlay's controls bind against the view
 * model's About object, and a tunnelling key handler closes it on Escape. Themed binds control
 * themes and brushes through resource observables, so they follow changes to those resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels;

namespace BelvoLor.Desktop.Views;

public partial class MainWindow
{
    /// <summary>
    /// Set by BuildAbout to the dialog's Close button, so it is assigned once InitializeComponent
    /// has run.
    /// </summary>
    private Button AboutCloseButton = null!;

    /// <summary>
    /// The sign-in view while signed out, the shell once signed in, and the About dialog laid over
    /// both.
    /// </summary>
    private void InitializeComponent()
    {
        Title = L.AboutProduct;
        Width = 1200;
        Height = 800;
        MinWidth = 720;
        MinHeight = 480;

        var root = new Grid();
        // The wrapper's visibility is read against the window's view model; the view's own
        // bindings are read against the sign-in.
        root.Children.Add(new Panel
        {
            [!IsVisibleProperty] = new Binding("Login") { Converter = ObjectConverters.IsNotNull },
            Children = { new LoginView { [!DataContextProperty] = new Binding("Login") } },
        });
        root.Children.Add(new Panel
        {
            [!IsVisibleProperty] = new Binding("Shell") { Converter = ObjectConverters.IsNotNull },
            Children = { new ShellView { [!DataContextProperty] = new Binding("Shell") } },
        });
        root.Children.Add(BuildAbout());
        Content = root;

        // Escape closes the dialog unless an update is under way; tunnelling sees the key before
        // any control inside the dialog does.
        AddHandler(KeyDownEvent, OnAboutKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// The pattern needs a MainWindowViewModel whose About is open and not busy; any other key or
    /// state leaves the event to route on. Marking it handled keeps the key from reaching controls
    /// further down.
    /// </summary>
    private void OnAboutKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is MainWindowViewModel { About: { IsOpen: true, IsBusy: false } about })
        {
            about.CloseCommand.Execute(null);
            e.Handled = true;
        }
    }

    private Control BuildAbout()
    {
        var card = new StackPanel { Spacing = 10 };
        card.Children.Add(new TextBlock { Text = L.AboutProduct, Classes = { "large" } });
        card.Children.Add(new TextBlock { Text = L.AboutTitle, Classes = { "title" }, [AutomationProperties.HeadingLevelProperty] = 2 });
        card.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("VersionText") });
        card.Children.Add(new TextBlock { Text = L.AboutCopyright, Classes = { "caption" } });

        // Hidden while HasStatus is false.
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            [!IsVisibleProperty] = new Binding("HasStatus"),
        };
        // A failed or untrusted check reads as an error.
        status.BindClass("fieldError", new Binding("IsFailed"), null!);
        card.Children.Add(status);
        // A determinate bar on a 0 to 100 scale, shown while ShowProgress is true; the
        // indeterminate bar below has its own ShowSpinner flag.
        card.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            [!ProgressBar.ValueProperty] = new Binding("Progress"),
            [!IsVisibleProperty] = new Binding("ShowProgress"),
            [AutomationProperties.NameProperty] = L.AboutProgress,
        });
        card.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            [!IsVisibleProperty] = new Binding("ShowSpinner"),
        });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(Themed(new Button
        {
            Content = L.AboutCheck,
            [!Button.CommandProperty] = new Binding("CheckCommand"),
            [!IsVisibleProperty] = new Binding("ShowCheckButton"),
        }, "SecondaryButton"));
        buttons.Children.Add(Themed(new Button
        {
            Content = L.AboutInstall,
            [!Button.CommandProperty] = new Binding("InstallCommand"),
            [!IsVisibleProperty] = new Binding("CanInstall"),
        }, "PrimaryButton"));
        card.Children.Add(buttons);
        card.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Classes = { "secondary" },
            [!TextBlock.TextProperty] = new Binding("ReleaseNotes"),
            [!IsVisibleProperty] = new Binding("HasReleaseNotes"),
        });
        // Offered only while CanUpdate is true; the two-way binding stores the choice in
        // CheckOnStart.
        card.Children.Add(new CheckBox
        {
            Content = L.AboutCheckOnStart,
            [!Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Binding("CheckOnStart", BindingMode.TwoWay),
            [!IsVisibleProperty] = new Binding("CanUpdate"),
        });
        card.Children.Add(Themed(new Button
        {
            Content = L.AboutNotices,
            [!Button.CommandProperty] = new Binding("OpenNoticesCommand"),
        }, "LinkButton"));
        // The save button and the contents caption below share CanSaveDiagnostics, so they show
        // and hide together.
        card.Children.Add(Themed(new Button
        {
            Content = L.DiagnosticsSave,
            [!Button.CommandProperty] = new Binding("SaveDiagnosticsCommand"),
            [!IsVisibleProperty] = new Binding("CanSaveDiagnostics"),
        }, "SecondaryButton"));
        card.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Classes = { "caption" },
            [!TextBlock.TextProperty] = new Binding("DiagnosticsContents"),
            [!IsVisibleProperty] = new Binding("CanSaveDiagnostics"),
        });
        // Has no visibility binding, so this status line is always part of the card.
        card.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("DiagnosticsStatus"),
        });
        // Kept in the field as well as added to the card.
        AboutCloseButton = Themed(new Button
        {
            Content = L.Close,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!Button.CommandProperty] = new Binding("CloseCommand"),
        }, "PrimaryButton");
        card.Children.Add(AboutCloseButton);

        // Passing a property binds the SurfaceBrush resource to Background instead of to a control
        // theme.
        var dialog = Themed(new Border
        {
            Width = 460,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = card,
        }, "SurfaceBrush", Border.BackgroundProperty);
        // Setting DataContext to About makes every binding inside the dialog read against it, and
        // IsOpen shows or hides the whole overlay.
        var overlay = new Grid
        {
            [!DataContextProperty] = new Binding("About"),
            [!IsVisibleProperty] = new Binding("IsOpen"),
        };
        // Added first, so the scrim fills the grid under the dialog; its background makes it
        // hit-testable, so clicks outside the card land on it and not on the views behind.
        overlay.Children.Add(Themed(new Border(), "ScrimBrush", Border.BackgroundProperty));
        overlay.Children.Add(dialog);
        return overlay;
    }

    /// <summary>Binds a resource (a ControlTheme by default) through the resource observable.</summary>
    private static T Themed<T>(T control, string key, AvaloniaProperty? property = null) where T : Control
    {
        // With no property given, the resource is bound to ThemeProperty, so the key must name a
        // ControlTheme.
        control.Bind(property ?? ThemeProperty, control.GetResourceObservable(key));
        return control;
    }
}
