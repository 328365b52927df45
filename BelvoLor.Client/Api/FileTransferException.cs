using System.Net;

namespace BelvoLor.Client.Api;

/// <summary>
/// Raised when a file transfer fails; <see cref="StatusCode"/> is set only when
/// the server answered with a non-success status.
/// </summary>
public sealed partial class FileTransferException : Exception
{
    public FileTransferException(FileTransferFailure failure, HttpStatusCode? statusCode = null)
        : base(statusCode is null ? $"File transfer failed: {failure}." : $"File transfer failed: {failure} ({(int)statusCode}).")
    {
        Failure = failure;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Says what kind of failure ended the transfer, and so how the caller should react.
    /// </summary>
    public FileTransferFailure Failure { get; }

    /// <summary>
    /// Stays null for stalled, invalid-URL and network failures.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
}
