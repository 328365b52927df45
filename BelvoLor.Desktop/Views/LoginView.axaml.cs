/*
 * Builds the sign-in card in code, with all of it bound to the view's DataContext: a heading and
 * an optional subheading, the info and error banners with an error link, and then one StackPanel
 * per sign-in step whose visibility follows the step flag of the same name. Small factory methods
 * make each text, banner, field and button. Button themes and brushes are bound through resource
 * observables, so they follow changes to those resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using BelvoLor.Desktop.Behaviors;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Views;

/// <summary>
/// The sign-in card over <see cref="ViewModels.LoginViewModel"/>: one panel per step, each shown
/// on its step flag, with the error, notice and demo hint above them.
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Children are added top to bottom, so the banners and the retry button sit above the visible
    /// step panel. The restore step's spinner hides once CanRetryRestore is true, because the
    /// leading ! in its binding path negates the flag.
    /// </summary>
    private void InitializeComponent()
    {
        var card = new StackPanel { Spacing = 12 };
        card.Children.Add(Text("Heading", "title"));
        // The deletion step has no subheading; hidden, it leaves no gap.
        var subheading = Text("Subheading", "secondary");
        subheading.Bind(IsVisibleProperty, new Binding("Subheading") { Converter = StringConverters.IsNotNullOrEmpty });
        card.Children.Add(subheading);
        card.Children.Add(Banner("InfoMessage", "HasInfo", "infoBanner"));
        card.Children.Add(Banner("ErrorMessage", "HasError", "errorBanner"));
        card.Children.Add(WithResource(new Button
        {
            [!ContentProperty] = new Binding("ErrorLinkText"),
            [!Button.CommandProperty] = new Binding("OpenErrorLinkCommand"),
            [!IsVisibleProperty] = new Binding("HasErrorLink"),
        }, ThemeProperty, "LinkButton"));

        card.Children.Add(Action(L.Retry, "RetryRestoreCommand", "PrimaryButton", "CanRetryRestore"));
        card.Children.Add(Step("IsRestoringStep",
            new TextBlock { Text = L.Restoring },
            new ProgressBar { IsIndeterminate = true, [!IsVisibleProperty] = new Binding("!CanRetryRestore") }));
        card.Children.Add(Step("IsEmailStep",
            Field(L.EmailLabel, "Email", "ContinueCommand", L.EmailPlaceholder),
            Action(L.Continue, "ContinueCommand", "PrimaryButton"),
            Text(L.SsoHint, "caption", bind: false)));
        card.Children.Add(Step("IsCodeStep",
            Field(L.CodeLabel, "Code", "SubmitCodeCommand"),
            Action(L.SignIn, "SubmitCodeCommand", "PrimaryButton"),
            Action(null, "ResendCodeCommand", "LinkButton", contentPath: "ResendText"),
            Action(L.UsePassword, "UsePasswordCommand", "LinkButton", "HasPassword"),
            Action(L.OtherEmail, "BackCommand", "LinkButton")));
        card.Children.Add(Step("IsPasswordStep",
            Field(L.PasswordLabel, "Password", "SubmitPasswordCommand", password: true),
            Action(L.SignIn, "SubmitPasswordCommand", "PrimaryButton"),
            Action(L.UseCode, "UseCodeCommand", "LinkButton"),
            Action(L.OtherEmail, "BackCommand", "LinkButton")));
        card.Children.Add(Step("IsTwoFactorStep",
            Field(L.CodeLabel, "TwoFactorCode", "SubmitTwoFactorCommand"),
            new CheckBox { Content = L.TrustDevice, [!ToggleButtonIsChecked] = new Binding("TrustDevice", BindingMode.TwoWay) },
            Text("TwoFactorRemainingText", "caption"),
            Action(L.Confirm, "SubmitTwoFactorCommand", "PrimaryButton"),
            Action(L.Back, "BackCommand", "LinkButton")));
        card.Children.Add(Step("IsDeletionStep",
            Text("DeletionText", null),
            Action(L.OpenWebApp, "OpenWebAppCommand", "PrimaryButton"),
            Action(L.Back, "BackCommand", "LinkButton")));

        card.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            MinHeight = 0,
            Height = 2,
            [!IsVisibleProperty] = new Binding("IsBusy"),
        });
        card.Children.Add(Banner("DemoHint", "IsDemo", "infoBanner"));

        var border = new Border
        {
            Width = 420,
            Padding = new Thickness(32),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = card,
        };
        WithResource(border, Border.BackgroundProperty, "SurfaceBrush");
        Content = WithResource(new ScrollViewer { Content = border }, BackgroundProperty, "InsetBrush");
    }

    /// <summary>
    /// Short alias for the toggle button's IsChecked property, used to bind the trust-device check
    /// box.
    /// </summary>
    private static readonly AvaloniaProperty ToggleButtonIsChecked = Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;

    private static Control Step(string flag, params Control[] children)
    {
        // Shown only while the named flag is true; a hidden panel takes no space in the card.
        var panel = new StackPanel { Spacing = 10, [!IsVisibleProperty] = new Binding(flag) };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>A text bound to a view model path, or a fixed text when <paramref name="bind"/> is false.</summary>
    private static TextBlock Text(string pathOrText, string? styleClass, bool bind = true)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (bind)
        {
            text.Bind(TextBlock.TextProperty, new Binding(pathOrText));
        }
        else
        {
            text.Text = pathOrText;
        }

        if (styleClass is not null)
        {
            text.Classes.Add(styleClass);
        }

        return text;
    }

    /// <summary>The padding is set here because the errorBanner style, a bar in the shell, has none.</summary>
    private static Control Banner(string textPath, string visiblePath, string styleClass) => new Border
    {
        Classes = { styleClass },
        Padding = new Thickness(12, 10),
        Child = Text(textPath, null),
        [!IsVisibleProperty] = new Binding(visiblePath),
    };

    /// <summary>A labelled box; Enter runs the step's submit command.</summary>
    private static Control Field(string label, string path, string submitCommand, string? watermark = null,
        bool password = false)
    {
        // Password fields mask their input with a bullet. Other fields keep PasswordChar at its
        // default, which leaves the text visible.
        var box = new TextBox
        {
            Watermark = watermark,
            PasswordChar = password ? '•' : default,
            [!TextBox.TextProperty] = new Binding(path, BindingMode.TwoWay),
            [!TextBoxBehaviors.SubmitCommandProperty] = new Binding(submitCommand),
        };
        // The label doubles as the box's automation name, because the visible label is a separate
        // TextBlock.
        AutomationProperties.SetName(box, label);
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = label, Classes = { "label" } });
        panel.Children.Add(box);
        return panel;
    }

    private static Button Action(string? text, string command, string theme, string? visiblePath = null,
        string? contentPath = null)
    {
        var button = WithResource(new Button
        {
            Content = text,
            [!Button.CommandProperty] = new Binding(command),
        }, ThemeProperty, theme);
        // A bound content replaces the fixed text; the resend button gets its ResendText this way,
        // with a null fixed text.
        if (contentPath is not null)
        {
            button.Bind(ContentProperty, new Binding(contentPath));
        }

        if (visiblePath is not null)
        {
            button.Bind(IsVisibleProperty, new Binding(visiblePath));
        }

        return button;
    }

    /// <summary>Binds the property to a resource observable, so theme changes reach the control.</summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
