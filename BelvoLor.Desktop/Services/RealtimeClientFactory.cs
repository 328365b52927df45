using BelvoLor.Client;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Realtime;

namespace BelvoLor.Desktop.Services;

/// <summary>Makes the realtime connection of one shell, over the transports of this run (the
/// network, or the demo server).</summary>
public sealed class RealtimeClientFactory(
    AuthSession session,
    IRealtimeTransportFactory transports,
    BelvoLorClientOptions options,
    TimeProvider time)
{
    /// <param name="tenantId">The workspace the shell shows; events of any other are refused.</param>
    public RealtimeClient Create(string? tenantId) => new(session, transports, options, time, tenantId);
}
