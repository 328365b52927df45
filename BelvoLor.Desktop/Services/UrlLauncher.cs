using System.Diagnostics;

namespace BelvoLor.Desktop.Services;

/// <summary>Hands an address to the system, which opens it in the user's browser or app.</summary>
public interface IUrlLauncher
{
    void Open(Uri uri);
}

/// <summary>
/// Opens addresses and downloaded files with whatever the operating system has for them:
/// the shell on Windows and macOS, xdg-open on Linux. A system that cannot open it leaves
/// nothing open; the failure is traced, not thrown, since the user can still copy the address.
/// </summary>
public sealed class UrlLauncher : IUrlLauncher
{
    /// <summary>The licences of the libraries the app ships with, a text file beside the program.</summary>
    public static Uri ThirdPartyNotices { get; } =
        new(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"));

    /// <summary>The Windows settings page that grants apps the microphone.</summary>
    public static Uri WindowsMicrophoneSettings { get; } = new("ms-settings:privacy-microphone");

    public void Open(Uri uri) => Start(uri.IsFile ? uri.LocalPath : uri.AbsoluteUri);

    /// <summary>Opens a local file with the app the system has for its type.</summary>
    public void Open(string path) => Start(Path.GetFullPath(path));

    private static void Start(string target)
    {
        try
        {
            var start = OperatingSystem.IsLinux()
                ? new ProcessStartInfo("xdg-open") { ArgumentList = { target }, UseShellExecute = false }
                : new ProcessStartInfo(target) { UseShellExecute = true };
            Process.Start(start)?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Trace.TraceWarning("Could not open with the system: " + exception.GetType().Name);
        }
    }
}
