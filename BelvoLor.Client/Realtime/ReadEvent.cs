using System;
using System.Collections.Generic;

namespace BelvoLor.Client.Realtime;

/// <summary>
/// Read-state event for one or more messages.
/// </summary>
public sealed record ReadEvent(
    IReadOnlyList<string> MessageIds,
    DateTimeOffset? ReadAt);
