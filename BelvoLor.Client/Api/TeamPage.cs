namespace BelvoLor.Client.Api;

using System.Collections.Generic;

/// <summary>Page of results from a team-chat list operation.</summary>
public sealed record TeamPage<T>(IReadOnlyList<T> Items, string? Cursor, bool HasMore);
