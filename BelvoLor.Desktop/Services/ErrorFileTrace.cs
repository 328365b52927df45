using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// The persisted errors-YYYYMMDD.log. Opt-in, file-only. One metadata line per trapped
/// failure, nothing else — time, source and kind; no exception text, no endpoint, nothing from
/// a request or response body. The line is forced to printable ASCII and written as ASCII.
/// </summary>
internal sealed class ErrorFileTrace(string directory, Func<DateTime>? utcNow = null) : IErrorTrace
{
    /// <summary>
    /// 5 MiB = 5,242,880 bytes per day file before it is rotated.
    /// </summary>
    internal const long MaxBytes = 5 * 1024 * 1024;

    private readonly Lock _gate = new();
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
    private bool _disabled;

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BelvoLor", "logs");

    internal string FilePath => Path.Combine(directory, $"errors-{_utcNow():yyyyMMdd}.log");

    public void Write(ErrorTraceEvent entry)
    {
        // Read outside the lock; once set it only ever turns true, so a stale read costs one extra
        // attempt at most.
        if (_disabled)
        {
            return;
        }

        try
        {
            lock (_gate)
            {
                // Time is read once inside the lock, so the file name and the timestamp always
                // name the same UTC day.
                DateTime now = _utcNow();
                string path = Path.Combine(directory, $"errors-{now:yyyyMMdd}.log");
                // Only enum-derived names enter the line; Ascii replaces anything outside space to
                // '~' with '?', so it is exactly one byte per character.
                string line = Ascii($"{now:HH:mm:ss.fff} source={SourceName(entry.Source)} kind={KindName(entry.Kind)}") + "\n";
                int bytes = System.Text.Encoding.ASCII.GetByteCount(line);
                Directory.CreateDirectory(directory);
                // Rotation happens before the line that would reach the limit, so a day file stays
                // below MaxBytes; the older .1 is overwritten, leaving at most two files per day.
                if (new FileInfo(path) is { Exists: true } existing && existing.Length + bytes >= MaxBytes)
                {
                    // 5 MB, then one .1 generation.
                    File.Move(path, path + ".1", overwrite: true);
                }

                File.AppendAllText(path, line, System.Text.Encoding.ASCII);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Disable for the rest of the run rather than retry on every trapped failure.
            _disabled = true;
        }
    }

    /// <summary>
    /// Unknown values map to fixed words, so a new enum member never leaks its own text into the
    /// log.
    /// </summary>
    private static string SourceName(ErrorTraceSource source) => source switch
    {
        ErrorTraceSource.AppDomain => "appdomain",
        ErrorTraceSource.Task => "task",
        ErrorTraceSource.Dispatcher => "dispatcher",
        _ => "unknown"
    };

    private static string KindName(ErrorTraceKind kind) => kind switch
    {
        ErrorTraceKind.Api => "api",
        ErrorTraceKind.Network => "network",
        ErrorTraceKind.Timeout => "timeout",
        ErrorTraceKind.Io => "io",
        ErrorTraceKind.Json => "json",
        ErrorTraceKind.TokenStore => "token-store",
        _ => "other"
    };

    private static string Ascii(string value) =>
        new(value.Select(character => character is >= ' ' and <= '~' ? character : '?').ToArray());
}

/// <summary>A trace that writes nothing.</summary>
internal sealed class NullErrorTrace : IErrorTrace
{
    /// <summary>
    /// Private constructor: this shared instance is the only one.
    /// </summary>
    public static readonly NullErrorTrace Instance = new();
    private NullErrorTrace()
    {
    }

    public void Write(ErrorTraceEvent entry)
    {
    }
}
