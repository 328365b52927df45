using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using Xunit;

namespace BelvoLor.Tests;

public class ThemeTests
{
    /// <summary>
    /// The views set their buttons' Theme from these keys, and Semi reads DefaultFontFamily as a
    /// FontFamily; a theme whose BasedOn chain does not resolve, or a value of another type, breaks
    /// styling. A shown button takes the app's look.
    /// </summary>
    [AvaloniaFact]
    public void ButtonThemesAndDefaultFontResolve()
    {
        var app = Application.Current!;
        foreach (var key in new object[] { "PrimaryButton", "SubtleButton", "IconButton", "LinkButton", "DangerFillButton", typeof(Button) })
            Assert.IsType<ControlTheme>(app.FindResource(key));
        Assert.IsType<FontFamily>(app.FindResource("DefaultFontFamily"));

        var primary = new Button { Theme = (ControlTheme)app.FindResource("PrimaryButton")!, Content = "Save" };
        var window = new Window { Content = primary };
        window.Show();
        Assert.Same(app.FindResource(primary.ActualThemeVariant, "AccentStrongBrush"), primary.Background);
        window.Close();
    }
}
