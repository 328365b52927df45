using Avalonia;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop;

internal static class Program
{
    /// <summary>
    /// The error trace is hooked up before anything else, so a failure during start is recorded
    /// too; it is written to a file only where the organisation switched the error log on.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var policies = PolicySettings.Load();
        using var errors = new ErrorTraceObserver(policies.ErrorLog == true
            ? new ErrorFileTrace(ErrorFileTrace.DefaultDirectory)
            : NullErrorTrace.Instance);
        errors.AttachGlobalHooks();
        return AppBuilder.Configure(() => new App(errors, policies))
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }
}
