/*
 * Immutable records that carry the fields of API requests and the shapes of note responses.
 */
using System.Net.Http.Json;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Http;

namespace BelvoLor.Client.Api;

internal sealed record SendMessageRequest(string ConversationId, string Content, string ContentType);
internal sealed record AssignRequest(string UserId);
/// <summary>
/// All fields default to null, so callers pass only the ones a given transfer needs.
/// </summary>
internal sealed record TransferRequest(string? UserId = null, string? Note = null, string? DepartmentId = null);
internal sealed record NoteRequest(string ConversationId, string Content);
/// <summary>
/// Wraps a single note in an outer object.
/// </summary>
internal sealed record NoteResponse(Note Note);
internal sealed record NotesResponse(List<Note> Notes);
internal sealed record AvailabilityRequest(string Status);
