namespace BelvoLor.Client.Realtime;

/// <summary>
/// Direction of one realtime frame.
/// </summary>
public enum RealtimeDirection
{
    /// <summary>Frame received from the server.</summary>
    Incoming,

    /// <summary>Frame sent to the server.</summary>
    Outgoing
}

/// <summary>
/// A sink for realtime-channel diagnostics; null disables tracing.
/// </summary>
public interface IRealtimeTrace
{
    /// <summary>Records one frame.</summary>
    void Frame(RealtimeDirection direction, string name, string room, int bytes, string fields);

    /// <summary>Records a lifecycle note.</summary>
    void Note(string message);
}
