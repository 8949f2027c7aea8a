namespace windows_clementine.Services;

/// <summary>
/// Groups a server list's variants by location: the variants of one location differ only by markers such as
/// "reserve", a number or "⚡" after the location's name, and share its flag and route.
/// </summary>
public static class LocationGrouping
{
    public static string BuildGroupId(string? flagEmoji, string? routeHint, string displayName)
    {
        return $"location:{flagEmoji?.Trim()}|{CountryVisualService.NormalizeGroupKey(BaseName(displayName))}|" +
               CountryVisualService.NormalizeGroupKey(routeHint ?? string.Empty);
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

    private static string BaseName(string displayName) => CountryVisualService.StripLegacyVariantMarkers(displayName);
}
