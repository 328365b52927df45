namespace BelvoLor.Desktop.Services;

/// <summary>Where trapped failures are recorded, as metadata only.</summary>
public interface IErrorTrace
{
    void Write(ErrorTraceEvent entry);
}

/// <summary>One trapped failure: where it was caught and what kind it was.</summary>
public readonly record struct ErrorTraceEvent(ErrorTraceSource Source, ErrorTraceKind Kind);

/// <summary>The hook that caught the failure.</summary>
public enum ErrorTraceSource
{
    AppDomain,
    Task,
    Dispatcher,
}

/// <summary>What kind of failure it was; see <see cref="ErrorTraceClassifier"/>.</summary>
public enum ErrorTraceKind
{
    Api,
    Network,
    Timeout,
    Io,
    Json,
    TokenStore,
    Other,
}
