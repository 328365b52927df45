using System;
using System.Collections.Generic;
using System.Net;

namespace BelvoLor.Client.Http;

/// <summary>
/// A REST request that came back as an error envelope.
/// <para>
/// <see cref="Code"/> is an open string on purpose: the server may ship codes this SDK pre-dates, and they must
/// survive as the raw value rather than collapse to a sentinel. Code that needs stable code names uses the constants
/// on <see cref="ApiErrorCodes"/>.
/// </para>
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>Builds the exception from an already-envelope-decoded failure.</summary>
    public ApiException(
        HttpStatusCode statusCode,
        string code,
        string message,
        IReadOnlyDictionary<string, string>? details = null,
        TimeSpan? retryAfter = null) : base(message)
    {
        // The status is kept separate from Code because the same code may arrive under different
        // HTTP statuses, and callers branch on either.
        StatusCode = statusCode;
        Code = code;
        // A null details argument becomes an empty dictionary, so Details is never null and Detail
        // can look up keys without a check.
        Details = details ?? new Dictionary<string, string>();
        // Null means the response carried no Retry-After, not a zero wait; callers should not
        // treat it as retry-immediately.
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// The HTTP status of the failed response.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// The platform error code, e.g. <c>ERR_RBAC_PERMISSION_DENIED</c>; compare against the constants on
    /// <see cref="ApiErrorCodes"/>. Open by design — unknown future codes reach apps as the raw value.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Extra fields the error carried next to its code and message. Empty when there were none.
    /// </summary>
    public IReadOnlyDictionary<string, string> Details { get; }

    /// <summary>The <c>Retry-After</c> timeout when the server rate-limited this request, else <c>null</c>.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Returns the named extra field, or <c>null</c> when the server did not set it.
    /// </summary>
    public string? Detail(string key) =>
        Details.TryGetValue(key, out var value) ? value : null;
}
