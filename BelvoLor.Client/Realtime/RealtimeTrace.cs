using System;
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace BelvoLor.Client.Realtime;

/// <summary>
/// The disabled wire trace of the realtime socket; <see cref="NullRealtimeTrace.Instance"/> is the zero-cost off
/// switch.
/// </summary>
public sealed class NullRealtimeTrace : IRealtimeTrace
{
    /// <summary>Shared instance — the trace is stateless, so callers never allocate one.</summary>
    public static readonly NullRealtimeTrace Instance = new();

    /// <inheritdoc />
    public bool IsEnabled => false;

    /// <inheritdoc />
    public void Frame(RealtimeDirection direction, string name, string room, int bytes, string fields)
    {
    }

    /// <inheritdoc />
    public void Note(string message)
    {
    }
}

/// <summary>Trace formatting shared by the tracing call sites — the one canonical field-name list of a payload.</summary>
public static class RealtimeTraceExtensions
{
    /// <summary>
    /// The payload's top-level field names, comma-joined in declaration order; one nesting level is shown as
    /// <c>field{inner,inner}</c>.
    /// </summary>
    public static string FieldNames(this JsonElement data)
    {
        // A non-object payload is reported by its kind, e.g. an array as "array" and a missing
        // element as "undefined".
        if (data.ValueKind != JsonValueKind.Object)
        {
            return data.ValueKind.ToString().ToLowerInvariant();
        }

        var builder = new StringBuilder();
        foreach (var property in data.EnumerateObject())
        {
            if (builder.Length > 0)
            {
                builder.Append(',');
            }

            builder.Append(property.Name);
            // Only one nesting level is expanded; an object nested deeper shows just its name, so
            // {"a":{"b":{"c":1}}} gives "a{b}".
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                builder.Append('{');
                var first = true;
                foreach (var inner in property.Value.EnumerateObject())
                {
                    if (!first)
                    {
                        builder.Append(',');
                    }

                    builder.Append(inner.Name);
                    first = false;
                }

                builder.Append('}');
            }
        }

        // An object with no properties reads "(empty)" rather than an empty string.
        return builder.Length == 0 ? "(empty)" : builder.ToString();
    }
}
