using Avalonia;
using Avalonia.Headless;
using BelvoLor.Desktop;

[assembly: AvaloniaTestApplication(typeof(BelvoLor.Tests.TestApp))]

namespace BelvoLor.Tests;

/// <summary>
/// Runs the tests on the program's own App (theme, button themes, styles) over the headless
/// platform, on the UI thread and without a display.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
