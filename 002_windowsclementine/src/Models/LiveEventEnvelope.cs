using System.Text.Json;
using System.Text.Json.Serialization;

namespace windows_clementine.Models;

/// <summary>One event pushed by the account server over the live channel.</summary>
public sealed class LiveEventEnvelope
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("payload")]
    public JsonElement? Payload { get; init; }
}
