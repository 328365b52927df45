using System.IO;
using System.Net;
using System.Net.Http;

namespace BelvoLor.Client.Api;

/// <summary>
/// Moves file bytes to and from the opaque URLs the daemon mints.
///
/// The body is streamed, never buffered whole.
/// </summary>
public sealed class FileTransferClient(IHttpClientFactory httpClientFactory, TimeProvider time)
{
    public const string HttpClientName = "BelvoLor.Transfer";

    /// <summary>
    /// How long the body stream may sit idle before the transfer is abandoned.
    /// A hard ceiling on whole-transfer time is wrong - a large file on a slow
    /// link is perfectly legitimate - so this polices stalls instead.
    /// </summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    private const int BufferSize = 80 * 1024;

    private HttpClient Http => httpClientFactory.CreateClient(HttpClientName);

    /// <summary>
    /// Uploads the body to the PUT URL the daemon returned.
    /// No Authorization header is sent - the token in the URL is the credential.
    /// Any non-2xx status is <see cref="FileTransferFailure.Rejected"/> so
    /// the caller does not confirm a transfer the server refused.
    /// </summary>
    public async Task UploadAsync(
        Uri uploadUrl,
        Stream content,
        long length,
        string mimeType,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The stall timer is re-armed after each chunk, so only idleness trips it and total
        // transfer time is unbounded.
        using var stall = new CancellationTokenSource(StallTimeout, time);
        // Linking lets either the caller's token or the stall timer stop the request through one
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stall.Token);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, RequireHttps(uploadUrl))
            {
                Content = new ProgressContent(
                    content,
                    length,
                    mimeType,
                    sent =>
                    {
                        // Pushing the deadline out on every written chunk is what turns a fixed
                        // timeout into an idle timeout.
                        stall.CancelAfter(StallTimeout);
                        progress?.Report(sent);
                    }),
            };

            // The body is sent with a declared Content-Length rather than chunked.
            request.Headers.TransferEncodingChunked = false;

            // ResponseHeadersRead returns once headers arrive, so a rejection is seen without
            // waiting for a response body.
            using var response = await Http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);

            // Any non-2xx answer fails here, so a refused upload never looks like a success to the
            // caller.
            if (!response.IsSuccessStatusCode)
            {
                throw new FileTransferException(FileTransferFailure.Rejected, response.StatusCode);
            }
        }
        catch (Exception exception) when (Translate(exception, stall, cancellationToken) is { } mapped)
        {
            throw mapped;
        }
    }

    /// <summary>
    /// Streams the GET response body into <paramref name="destination"/>. The
    /// caller owns the sink; nothing is persisted here.
    /// </summary>
    public async Task DownloadAsync(
        Uri downloadUrl,
        Stream destination,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var stall = new CancellationTokenSource(StallTimeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stall.Token);
        try
        {
            // Reading only headers first keeps the body from being buffered, and the read loop
            // below streams it.
            using var response = await Http
                .GetAsync(RequireHttps(downloadUrl), HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new FileTransferException(FileTransferFailure.Rejected, response.StatusCode);
            }

            // The stream is read with the linked token, so a stall during the body also cancels
            // it.
            await using var source = await response.Content
                .ReadAsStreamAsync(linked.Token)
                .ConfigureAwait(false);

            var buffer = new byte[BufferSize];
            long received = 0;
            int read;
            // A read of zero marks end of body. An empty file writes nothing and reports no
            // progress.
            while ((read = await source.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
                received += read;

                // Re-armed after the write as well as the read, so a slow destination stream also
                // counts as progress.
                stall.CancelAfter(StallTimeout);
                progress?.Report(received);
            }
        }
        catch (Exception exception) when (Translate(exception, stall, cancellationToken) is { } mapped)
        {
            throw mapped;
        }
    }

    /// <summary>
    /// A relative or unparsable string is reported as InvalidUrl rather than as a
    /// UriFormatException.
    /// </summary>
    internal static Uri ParseUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url))
        {
            throw new FileTransferException(FileTransferFailure.InvalidUrl);
        }
        return RequireHttps(url);
    }

    private static Uri RequireHttps(Uri url)
    {
        // The capability travels in the URL, so plain http would publish it on
        // the wire.
        if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new FileTransferException(FileTransferFailure.InvalidUrl);
        }
        return url;
    }

    /// <summary>
    /// Returning null lets the exception filter pass the original exception through unchanged. That
    /// covers FileTransferException already raised here, caller cancellation, and unrelated errors.
    /// </summary>
    private static FileTransferException? Translate(
        Exception exception,
        CancellationTokenSource stall,
        CancellationToken cancellationToken) => exception switch
        {
            FileTransferException => null,
            OperationCanceledException when stall.IsCancellationRequested &&
                                            !cancellationToken.IsCancellationRequested =>
                new FileTransferException(FileTransferFailure.Stalled),
            HttpRequestException or IOException => new FileTransferException(FileTransferFailure.Network),
            _ => null,
        };

    /// <summary>
    /// Wraps the caller's stream so the upload reports bytes sent as it streams, and the body is
    /// never copied whole into memory.
    /// </summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream _source;
        private readonly long _length;
        private readonly Action<long> _progress;

        public ProgressContent(Stream source, long length, string mimeType, Action<long> progress)
        {
            _source = source;
            _length = length;
            _progress = progress;

            Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType);
            // Declaring the length up front lets the PUT go out with Content-Length instead of
            // being chunked. The source must then yield exactly this many bytes.
            Headers.ContentLength = length;
        }

        /// <summary>
        /// The token-less overload forwards with CancellationToken.None, so only the token-aware
        /// overload can be cancelled.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            Stream stream,
            TransportContext? context,
            CancellationToken cancellationToken)
        {
            var buffer = new byte[BufferSize];
            long sent = 0;
            int read;
            while ((read = await _source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                sent += read;
                _progress(sent);
            }
        }

        /// <summary>
        /// Always reports the caller's stated length, never measuring the stream.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }
    }
}
