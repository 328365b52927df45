using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// The "collect diagnostics" share: daily-rotated traffic logs from fourteen days back plus a
/// system-facts text file, packed as a plain .zip into whatever stream the caller gives us.
/// Which files match is decided by name (api|realtime|errors + 8 digits + .log), age and
/// not being a reparse point — everything else in the directory stays out without this class
/// ever needing to know the rest of the store's layout.
/// </summary>
public sealed class DiagnosticsPackage(string logDirectory, TimeProvider time, PolicySettings policies, DiagnosticsFacts facts)
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    /// <summary>
    /// The date is eight digits, e.g. api-20240131.log; backups such as errors-20240131.log.1 do
    /// not match and stay out.
    /// </summary>
    private static readonly Regex LogName = new(@"^(api|realtime|errors)-\d{8}\.log$", RegexOptions.CultureInvariant);

    /// <summary>Ordered by file name, which puts each kind of log in date order.</summary>
    private IEnumerable<FileInfo> LogFiles()
    {
        DirectoryInfo directory = new(logDirectory);
        if (!directory.Exists)
        {
            return [];
        }

        // Age is judged by last write time, so an old-named file still being appended to is
        // included.
        DateTimeOffset oldest = time.GetUtcNow() - MaxAge;
        // Only the top directory is searched; subfolders are never packed.
        return directory.EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
            .Where(file => LogName.IsMatch(file.Name)
                && !file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                && file.LastWriteTimeUtc >= oldest.UtcDateTime)
            .OrderBy(file => file.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Packs the bundle straight into the target stream — no temporary file.</summary>
    public void Write(Stream target)
    {
        // leaveOpen: the caller owns the stream's lifetime.
        using ZipArchive archive = new(target, ZipArchiveMode.Create, leaveOpen: true);
        // Written first so system.txt is always the first entry, even when no logs match. No BOM,
        // so the file starts with the first key.
        using (StreamWriter writer = new(archive.CreateEntry("system.txt").Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(SystemText());
        }

        foreach (FileInfo file in LogFiles())
        {
            // Entries use the bare file name; the ordinal sort from LogFiles keeps the zip in a
            // stable order.
            ZipArchiveEntry entry = archive.CreateEntry(file.Name);
            using FileStream source = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using Stream destination = entry.Open();
            // FileShare.ReadWrite | Delete lets the logger keep appending or rotating while the
            // copy runs.
            source.CopyTo(destination);
        }
    }

    /// <summary>
    /// Lists the same files Write would pack, but the directory is read again, so a file written in
    /// between can differ.
    /// </summary>
    public IReadOnlyList<string> FileNames => ["system.txt", .. LogFiles().Select(file => file.Name)];

    /// <summary>What is running, how it is configured and which logs are switched on.</summary>
    public string SystemText()
    {
        StringBuilder text = new();
        // Uses '\n' regardless of platform so the text is identical everywhere.
        void Line(string key, string value) => text.Append(key).Append(": ").Append(value).Append('\n');

        Line("created_utc", time.GetUtcNow().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        Line("app_version", facts.AppVersion);
        Line("install", facts.InstallKind);
        Line("demo", facts.IsDemo ? "yes" : "no");
        Line("update_mode", facts.UpdateMode.ToString());
        Line("ui_language", facts.UiLanguage);
        Line("windows", Environment.OSVersion.Version.ToString());
        Line("runtime", RuntimeInformation.FrameworkDescription);
        Line("architecture", RuntimeInformation.ProcessArchitecture.ToString());
        Line("log_realtime", facts.LogRealtime ? "on" : "off");
        Line("log_api", facts.LogApi ? "on" : "off");
        Line("log_errors", facts.LogErrors ? "on" : "off");
        foreach (string name in policies.ManagedNames)
        {
            // Only known, harmless values are printed — any other policy can carry hostnames and
            // file paths, so it shows as "(set)", as does a known one without a readable value.
            string value = name switch
            {
                nameof(PolicySettings.UpdateMode) => policies.UpdateMode?.ToString(),
                nameof(PolicySettings.Language) => policies.Language,
                nameof(PolicySettings.ProxyUseDefaultCredentials) => Flag(policies.ProxyUseDefaultCredentials),
                nameof(PolicySettings.AllowMessageTextInNotifications) => Flag(policies.AllowMessageTextInNotifications),
                nameof(PolicySettings.AllowDictation) => Flag(policies.AllowDictation),
                nameof(PolicySettings.ErrorLog) => Flag(policies.ErrorLog),
                _ => "(set)"
            };

            // A known policy whose value is null, such as an unset flag, prints "(set)" as well.
            Line("policy." + name, value ?? "(set)");
        }

        return text.ToString();
    }

    /// <summary>
    /// Null passes through so the caller's "(set)" fallback applies.
    /// </summary>
    private static string? Flag(bool? value) => value switch { true => "1", false => "0", null => null };
}
