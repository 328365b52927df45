using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Http;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// Maps one trapped failure to an ErrorTraceKind. Shared by all three sources.
/// Order matters: the first matching type wins; TaskCanceledException (HttpClient's timeout)
/// counts as a timeout.
/// </summary>
internal static class ErrorTraceClassifier
{
    /// <summary>
    /// ApiException is checked before HttpRequestException, and TaskCanceledException counts as a
    /// timeout even when caused by a plain cancellation.
    /// </summary>
    public static ErrorTraceKind Classify(Exception exception) => exception switch
    {
        ApiException => ErrorTraceKind.Api,
        HttpRequestException => ErrorTraceKind.Network,
        TimeoutException or TaskCanceledException => ErrorTraceKind.Timeout,
        IOException or UnauthorizedAccessException => ErrorTraceKind.Io,
        System.Text.Json.JsonException => ErrorTraceKind.Json,
        TokenStoreException => ErrorTraceKind.TokenStore,
        _ => ErrorTraceKind.Other
    };
}
