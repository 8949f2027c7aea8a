using System.Text;

namespace windows_clementine.Services;

/// <summary>
/// Groups a server list's variants by location: the variants of one location differ only by markers such as
/// "reserve", a number or "⚡" after the location's name, and share its flag and route.
/// </summary>
public static class LocationGrouping
{
    private static readonly string[] VariantSuffixes = [" reserve", " backup", " резерв"];

    public static string BuildGroupId(string? flagEmoji, string? routeHint, string displayName)
    {
        return $"location:{flagEmoji?.Trim()}|{Normalize(BaseName(displayName))}|{Normalize(routeHint ?? string.Empty)}";
    }

    public static string SortKey(string[] displayNames)
    {
        return BaseName(displayNames.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty);
    }

    /// <summary>One title per group, in the groups' order; groups that would read alike are numbered.</summary>
    public static IReadOnlyList<string> BuildTitles(LocationGroupSource[] groups)
    {
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        return groups.Select(group =>
        {
            var title = SortKey(group.DisplayNames);
            if (!string.IsNullOrWhiteSpace(group.RouteHint))
            {
                title = $"{title} {group.RouteHint.Trim()}";
            }

            var count = seen[title] = seen.GetValueOrDefault(title) + 1;
            return count == 1 ? title : $"{title} {count}";
        }).ToArray();
    }

    private static string BaseName(string displayName)
    {
        var current = displayName.Trim();
        while (true)
        {
            var result = current.TrimEnd('⚡', ' ');
            var suffix = VariantSuffixes.FirstOrDefault(item => result.EndsWith(item, StringComparison.OrdinalIgnoreCase));
            if (suffix is not null)
            {
                result = result[..^suffix.Length].TrimEnd();
            }

            var lastSpace = result.LastIndexOf(' ');
            if (lastSpace > 0 && int.TryParse(result[(lastSpace + 1)..], out _) && result[..lastSpace].Any(char.IsLetter))
            {
                result = result[..lastSpace].TrimEnd();
            }

            if (result == current)
            {
                return result.Length == 0 ? displayName.Trim() : result;
            }

            current = result;
        }
    }

    private static string Normalize(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value.Where(char.IsLetterOrDigit))
        {
            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.Length > 0 ? builder.ToString() : value.Trim().ToLowerInvariant();
    }
}
