using windows_clementine.Models;

namespace windows_clementine.Services;

/// <summary>
/// A node's identity is its share link without the <c>#remark</c>: a relocalized or renamed entry is the same node.
/// </summary>
public static class NodeLinkIdentity
{
    public static bool SameNode(string? linkA, string? linkB)
    {
        var a = Key(linkA);
        return a.Length > 0 && string.Equals(a, Key(linkB), StringComparison.Ordinal);
    }

    public static VlessProfile? FindInList(IEnumerable<VlessProfile> profiles, string? link)
    {
        if (string.IsNullOrWhiteSpace(link))
        {
            return null;
        }

        return profiles.FirstOrDefault(profile => string.Equals(profile.OriginalLink, link, StringComparison.Ordinal))
               ?? profiles.FirstOrDefault(profile => SameNode(profile.OriginalLink, link));
    }

    private static string Key(string? link)
    {
        var value = link?.Trim() ?? string.Empty;
        var remarkIndex = value.IndexOf('#');
        return remarkIndex >= 0 ? value[..remarkIndex] : value;
    }
}
