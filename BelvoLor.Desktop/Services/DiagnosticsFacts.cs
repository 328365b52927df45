using System.Reflection;

namespace BelvoLor.Desktop.Services;

/// <summary>What a diagnostics package says about the running app.</summary>
/// <param name="InstallKind">How this copy was installed, e.g. "demo" or "portable".</param>
/// <param name="UiLanguage">The UI language code in use.</param>
public sealed record DiagnosticsFacts(
    string AppVersion,
    string InstallKind,
    bool IsDemo,
    UpdateMode UpdateMode,
    string UiLanguage,
    bool LogRealtime,
    bool LogApi,
    bool LogErrors);

/// <summary>The version of this build.</summary>
public static class AppVersion
{
    /// <summary>The informational version of the program (e.g. "1.4.0"), without the build metadata
    /// after a '+'.</summary>
    public static string Current { get; } =
        (typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppVersion).Assembly.GetName().Version?.ToString()
         ?? "0.0.0").Split('+')[0];
}
