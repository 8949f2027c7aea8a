/*
 * Turns split-tunnel executable paths into short labels and works out which newly picked paths are
 * new. A label is the file name without its extension. Names shared by several paths, compared
 * ignoring case, get their parent folder appended so the entries can be told apart.
 */
namespace windows_clementine.Services;

public static class SplitTunnelNaming
{
    public static IReadOnlyList<string> BuildDisplayNames(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return [];
        }

        var baseNames = paths.Select(GetBaseName).ToArray();
        var ambiguous = baseNames
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var result = new string[paths.Count];
        for (var i = 0; i < paths.Count; i++)
        {
            if (!ambiguous.Contains(baseNames[i]))
            {
                result[i] = baseNames[i];
                continue;
            }

            var parent = GetParentFolderName(paths[i]);
            // For C:\A\app.exe and D:\B\App.exe the base names collide, giving "app • A" and "App
            // • B"; with no parent folder name the full path is shown.
            result[i] = string.IsNullOrWhiteSpace(parent) ? paths[i] : $"{baseNames[i]} • {parent}";
        }

        return result;
    }

    public static SplitTunnelAddPlan PlanAddition(IReadOnlyList<string> existingPaths, IEnumerable<string>? pickedPaths)
    {
        // Picked paths are trimmed and deduplicated ignoring case, then split against the existing
        // set, also ignoring case; a null selection yields an empty plan.
        var picked = (pickedPaths ?? Enumerable.Empty<string>())
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(static path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var existing = new HashSet<string>(existingPaths, StringComparer.OrdinalIgnoreCase);
        var toAdd = picked.Where(path => !existing.Contains(path)).ToArray();
        var alreadyPresent = picked.Where(existing.Contains).ToArray();

        return new SplitTunnelAddPlan(toAdd, alreadyPresent);
    }

    internal static string GetBaseName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // Falls back to the whole path when it has no file-name part, such as a path ending in a
        // separator.
        return string.IsNullOrWhiteSpace(name) ? path : name;
    }

    private static string GetParentFolderName(string path)
    {
        try
        {
            return Path.GetFileName(Path.GetDirectoryName(path) ?? string.Empty);
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }
}

public sealed record SplitTunnelAddPlan(IReadOnlyList<string> ToAdd, IReadOnlyList<string> AlreadyPresent);
