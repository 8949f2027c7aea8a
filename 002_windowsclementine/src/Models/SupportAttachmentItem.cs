using System.Text.Json.Serialization;

namespace windows_clementine.Models;

/// <summary>A file attached to a support message.</summary>
public sealed class SupportAttachmentItem
{
    [JsonPropertyName("fileName")]
    public string FileName { get; init; } = string.Empty;

    [JsonPropertyName("mimeType")]
    public string? MimeType { get; init; }
}
