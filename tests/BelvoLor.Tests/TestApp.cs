using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using BelvoLor.Desktop;
using Xunit.Sdk;

[assembly: AvaloniaTestApplication(typeof(BelvoLor.Tests.TestApp))]
// One application, UI thread and font manager for the whole run. Isolated per test, a test's end
// disposed its fonts, then ran the jobs still queued, and only then left the test's scope; the
// programs the tests start keep posting work (realtime, timers, demo traffic) across test ends, and
// a job that failed there left the disposed fonts to every later test ('fonts:SystemFonts').
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: BelvoLor.Tests.CloseWindows]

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

/// <summary>
/// Closes the windows a view test opened when it ends, so none of them keeps the keyboard focus
/// or lays out again in a later test of the one application.
/// </summary>
public sealed class CloseWindowsAttribute : BeforeAfterTestAttribute
{
    private static readonly List<Window> Opened = [];

    static CloseWindowsAttribute() => Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));

    public override void After(MethodInfo methodUnderTest)
    {
        if (!methodUnderTest.IsDefined(typeof(AvaloniaFactAttribute)))
            return;
        foreach (var window in Opened.ToList())
            window.Close();
        Opened.Clear();
    }
}
