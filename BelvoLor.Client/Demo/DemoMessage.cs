/*
 * Holds one demo message as a record in which every field is init-only except ReadAt.
 */
namespace BelvoLor.Client.Demo;

internal sealed record DemoMessage(
    string Id,
    DateTimeOffset CreatedAt,
    string SenderType,
    string SenderId,
    string SenderName,
    string Content,
    string ContentType,
    System.Text.Json.Nodes.JsonObject? Metadata = null)
{
    /// <summary>
    /// Starts null, and as a record member it counts in equality, so setting it changes Equals.
    /// </summary>
    public DateTimeOffset? ReadAt { get; set; }
}
