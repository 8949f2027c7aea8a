/*
 * Carries one support-message attachment. System.Text.Json writes Bytes as a base64 string.
 */
namespace windows_clementine.Services;

public sealed class SupportAttachmentUpload
{
    public required string FileName { get; init; }
    public required string MimeType { get; init; }
    public required byte[] Bytes { get; init; }
}
