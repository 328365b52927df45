namespace BelvoLor.Client.Http;

/// <summary>
/// A sink for API request/response diagnostics; null disables tracing.
/// </summary>
public interface IApiTrace
{
    /// <summary>Records one response line.</summary>
    void Response(string line);
}
