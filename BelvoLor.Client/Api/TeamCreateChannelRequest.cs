/*
 * Request body that names a new channel and lists the member ids to add.
 */
namespace BelvoLor.Client.Api;

using System.Collections.Generic;

internal sealed record TeamCreateChannelRequest(string Name, IReadOnlyList<string> MemberIds);
