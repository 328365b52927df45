/*
 * Serves file transfers and dictation for the demo server from memory. StartUpload registers a
 * DemoFile and returns a tokenized upload URL. Transfer accepts one PUT of exactly the announced
 * size through that token; after that, ConfirmUpload can post the file into an open conversation
 * and DownloadUrl can issue GET tokens for it. Tokens are random, expire after TransferLifetime
 * and map to their file in _transfers. Dictate parses a 16-bit PCM WAV, checks its length and
 * loudness, and answers with a canned sentence picked by a hash of the clip.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Dateien (Upload-Ticket, PUT der Bytes, Bestätigung, Download) und Diktat des Demo-Servers.
/// </summary>
public sealed partial class DemoApiHandler
{
    /// <summary>
    /// Limit in bytes, compared against the size announced to StartUpload; a size of exactly this
    /// value still passes.
    /// </summary>
    private const long MaxFileBytes = 25_000_000;

    /// <summary>How long an upload or download URL works.</summary>
    private static readonly TimeSpan TransferLifetime = TimeSpan.FromMinutes(60);

    private readonly Dictionary<string, DemoFile> _files = [];

    /// <summary>Per transfer token the file it moves, whether it is the upload, and until when it works.</summary>
    private readonly Dictionary<string, (DemoFile File, bool Upload, DateTimeOffset ExpiresAt)> _transfers = [];

    /// <summary>A stored file; Bytes stay null until the upload PUT arrives.</summary>
    private sealed record DemoFile(string Id, string TenantId, string FileName, string MimeType, long Size, string UploadedBy)
    {
        public byte[]? Bytes { get; set; }
    }

    /// <summary>
    /// A file of another tenant answers NotFound, the same as an unknown id.
    /// </summary>
    private DemoFile File(Call c, string id) =>
        _files.TryGetValue(id, out var file) && file.TenantId == c.TenantId ? file : throw NotFound();

    /// <summary>Hands out the https URL the bytes are PUT to; a conversation upload names its conversation.</summary>
    private JsonObject StartUpload(Call c)
    {
        // conversation_id is optional. When it is given, the conversation must exist for the
        // tenant and pass RequireOpen before any file is registered.
        if (c.Text("conversation_id") is { } conversationId)
        {
            RequireOpen(Conversation(c, conversationId));
        }

        // A missing or non-integer size becomes -1 and gets the same 413 as an oversized one; 0 is
        // accepted.
        var size = (c.Body?["size"] as JsonValue)?.TryGetValue(out long s) == true ? s : -1;
        if (size is < 0 or > MaxFileBytes)
        {
            throw Refused(HttpStatusCode.RequestEntityTooLarge, "ERR_FILE_TOO_LARGE", "Files are limited to 25 MB.");
        }

        // Path.GetFileName keeps only the last path segment of the client's filename. The mime
        // type defaults to application/octet-stream.
        var file = new DemoFile(NewId(), c.TenantId, Path.GetFileName(c.Required("filename")),
            c.Text("mime_type") ?? "application/octet-stream", size, c.UserId);
        _files[file.Id] = file;
        return new JsonObject
        {
            ["file"] = new JsonObject { ["id"] = file.Id },
            ["file_id"] = file.Id,
            ["upload_url"] = TransferUrl(file, upload: true),
        };
    }

    /// <summary>Posts the uploaded file into its conversation as a file or image message.</summary>
    private JsonObject ConfirmUpload(Call c)
    {
        var file = File(c, c.Required("file_id"));
        var conversation = Conversation(c, c.Required("conversation_id"));
        RequireOpen(conversation);
        // Bytes are set only by the upload PUT, so confirming before it arrives is a conflict.
        if (file.Bytes is null)
        {
            throw Refused(HttpStatusCode.Conflict, "ERR_CONFLICT", "The upload has not finished.");
        }

        // A mime type starting with "image/" (case-sensitive) makes an image message, and anything
        // else a file message. The file name is the message text.
        var message = AddMessage(conversation, "agent", c.UserId, c.Account.DisplayName, file.FileName,
            file.MimeType.StartsWith("image/", StringComparison.Ordinal) ? "image" : "file", FileMetadata(file));
        return new JsonObject { ["message"] = MessageJson(conversation, message) };
    }

    private static JsonObject FileMetadata(DemoFile file) => new()
    {
        ["file_id"] = file.Id,
        ["filename"] = file.FileName,
        ["mime_type"] = file.MimeType,
        ["size"] = file.Size,
    };

    private string DownloadUrl(DemoFile file) =>
        file.Bytes is null ? throw NotFound() : TransferUrl(file, upload: false);

    private string TransferUrl(DemoFile file, bool upload)
    {
        // 24 random bytes give a 32-character base64url token. Each call makes a new token, so one
        // file can have several live URLs.
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
        _transfers[token] = (file, upload, Now + TransferLifetime);
        // The token is resolved relative to TransferBaseUrl, so it is appended only when that base
        // ends in '/'; otherwise it replaces the base's last segment.
        return new Uri(TransferBaseUrl, token).ToString();
    }

    /// <summary>The bytes themselves: an upload URL takes one PUT of the announced size, a download URL answers GET.</summary>
    private HttpResponseMessage Transfer(HttpMethod method, string token, byte[] bytes)
    {
        // A token works only in its own direction: an upload token needs PUT, and a download token
        // any other method. An unknown, mismatched or expired token gives the same NotFound.
        if (!_transfers.TryGetValue(token, out var transfer) || transfer.Upload != (method == HttpMethod.Put)
            || transfer.ExpiresAt < Now)
        {
            throw NotFound();
        }

        if (transfer.Upload)
        {
            // The body must match the announced size exactly. On a mismatch the token stays, so
            // the PUT can be retried.
            if (bytes.LongLength != transfer.File.Size)
            {
                throw Invalid("The body does not have the announced size.", "size");
            }

            transfer.File.Bytes = bytes;
            // Removing the token limits an upload URL to one successful PUT; download tokens stay
            // until they expire.
            _transfers.Remove(token);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        // Bytes is set here because DownloadUrl issues download tokens only for files whose bytes
        // have arrived.
        var content = new ByteArrayContent(transfer.File.Bytes!);
        content.Headers.ContentType = new MediaTypeHeaderValue(transfer.File.MimeType);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }

    /// <summary>
    /// Reads the WAV the client sends: its format, length and loudness decide the answer. The demo
    /// has no speech recognition, so a clip that carries sound is given one of the language's
    /// sample sentences, chosen by the clip itself.
    /// </summary>
    private JsonObject Dictate(Call c, DemoConversation conversation)
    {
        RequireOpen(conversation);
        if (!c.Parts.TryGetValue("audio", out var wav) || wav.Length == 0)
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_VOICE_NO_AUDIO", "No recording was sent.");
        }

        // The 12-byte RIFF header needs "RIFF" at 0 and "WAVE" at 8, and the chunks start after
        // it.
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_VOICE_BAD_FORMAT", "The recording is not a WAV file.");
        }

        int byteRate = 0, bits = 0, position = 12;
        var samples = ReadOnlySpan<byte>.Empty;
        while (position + 8 <= wav.Length)
        {
            // Each chunk is a 4-byte id and a 4-byte little-endian size. The size is clamped to
            // the bytes left, so a truncated or overstated chunk is read only as far as the file
            // goes, and the cast to int cannot overflow.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(position + 4)), (uint)(wav.Length - position - 8));
            var chunk = wav.AsSpan(position + 8, size);
            switch (Encoding.ASCII.GetString(wav, position, 4))
            {
                // In fmt, the byte rate sits at offset 8 and the bits per sample at 14. A later
                // fmt or data chunk overrides an earlier one.
                case "fmt " when size >= 16:
                    byteRate = BinaryPrimitives.ReadInt32LittleEndian(chunk[8..]);
                    bits = BinaryPrimitives.ReadInt16LittleEndian(chunk[14..]);
                    break;
                case "data":
                    samples = chunk;
                    break;
            }

            // Chunks are padded to an even length, so an odd size skips one extra byte.
            position += 8 + size + (size & 1);
        }

        if (byteRate <= 0 || bits != 16 || samples.IsEmpty)
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_VOICE_BAD_FORMAT", "Only 16-bit PCM recordings are read.");
        }

        // Length is data bytes over byte rate. Example: 64,000 bytes at 32,000 bytes per second
        // give 2.0 s, which lies within the 1 to 120 s range.
        var seconds = (double)samples.Length / byteRate;
        if (seconds < 1 || seconds > 120)
        {
            throw Refused(HttpStatusCode.BadRequest, seconds < 1 ? "ERR_VOICE_TOO_SHORT" : "ERR_VOICE_TOO_LONG",
                "The recording must be 1 to 120 seconds long.");
        }

        var peak = 0;
        // The peak is the largest absolute 16-bit sample. Widening to int before Math.Abs keeps
        // -32768 from overflowing, and a clip that peaks below 500 is refused.
        for (var i = 0; i + 1 < samples.Length; i += 2)
        {
            peak = Math.Max(peak, Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(samples[i..])));
        }

        if (peak < 500)
        {
            throw Refused(HttpStatusCode.UnprocessableEntity, "ERR_VOICE_UNINTELLIGIBLE", "Nothing intelligible was recorded.");
        }

        // Only a language part that decodes to exactly "en" picks the English sentences; any other
        // value, or no part, gives German.
        string[] sentences = c.Parts.TryGetValue("language", out var language) && Encoding.UTF8.GetString(language) == "en"
            ? ["Thank you for your patience, I am looking into it right now.", "I have forwarded your request to our billing team."]
            : ["Vielen Dank für Ihre Geduld, ich sehe mir das sofort an.", "Ich habe Ihre Anfrage an unsere Buchhaltung weitergegeben."];
        // The first byte of the clip's SHA-256, modulo the sentence count, picks the sentence, so
        // the same recording always gets the same text.
        return new JsonObject
        {
            ["text"] = sentences[SHA256.HashData(wav)[0] % sentences.Length],
            ["duration_seconds"] = Math.Round(seconds, 1),
        };
    }
}
