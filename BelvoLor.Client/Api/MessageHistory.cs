/*
 * Holds one page of message history, with its totals and reaction chips.
 */
using System.Collections.Generic;

namespace BelvoLor.Client.Api;

/// <summary>
/// Reactions has the same shape that MessageReaction.ReadMap returns.
/// </summary>
public sealed record MessageHistory(
    IReadOnlyList<Message> Items,
    int Total,
    int Page,
    int PageSize,
    IReadOnlyDictionary<string, IReadOnlyList<MessageReaction>> Reactions);
