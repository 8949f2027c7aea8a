namespace windows_clementine.Models;

/// <summary>
/// The manual server choice kept in the settings. An empty <see cref="VariantFingerprint"/> with a
/// <see cref="LocationKey"/> means "pick the variant of this location automatically".
/// </summary>
public sealed class ManualProfileSelectionSnapshot
{
    public string OriginalLink { get; set; } = string.Empty;
    public string LocationKey { get; set; } = string.Empty;
    public string VariantFingerprint { get; set; } = string.Empty;
    public string ServerGroupKey { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Protocol { get; set; } = string.Empty;
    public string NetworkType { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
