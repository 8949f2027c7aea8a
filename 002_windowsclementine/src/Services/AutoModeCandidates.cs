/*
 * Builds the ordered list of profiles to try, with the selected profile always first. Later
 * profiles follow in the given order, skipping duplicates by link, and the list is capped at
 * maxCandidates. Build leaves out plain TLS over TCP profiles, while BuildForLocation keeps them.
 */
using windows_clementine.Models;

namespace windows_clementine.Services;

public static class AutoModeCandidates
{
    public const int MaxCandidates = 16;

    public static IReadOnlyList<VlessProfile> Build(
        VlessProfile selected,
        IEnumerable<VlessProfile> orderedProfiles,
        int maxCandidates = MaxCandidates)
    {
        return BuildCore(selected, orderedProfiles, maxCandidates, skipPlainTls: true);
    }

    public static IReadOnlyList<VlessProfile> BuildForLocation(
        VlessProfile selected,
        IEnumerable<VlessProfile> locationVariants,
        int maxCandidates = MaxCandidates)
    {
        return BuildCore(selected, locationVariants, maxCandidates, skipPlainTls: false);
    }

    private static IReadOnlyList<VlessProfile> BuildCore(
        VlessProfile selected,
        IEnumerable<VlessProfile> orderedProfiles,
        int maxCandidates,
        bool skipPlainTls)
    {
        ArgumentNullException.ThrowIfNull(selected);

        var profiles = new List<VlessProfile> { selected };
        // Zero or negative limits still return the selected profile alone.
        if (maxCandidates <= 1)
        {
            return profiles;
        }

        // Deduplicates case-insensitively by OriginalLink. The selected link is seeded first so it
        // cannot appear twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            selected.OriginalLink
        };

        // skipPlainTls=true: plain-TLS-over-TCP candidates are left out of the
        // Auto rotation.
        //
        // For location variants (skipPlainTls=false) the caller is explicitly
        // pointing at the route they want, so honor it.
        foreach (var profile in orderedProfiles ?? Enumerable.Empty<VlessProfile>())
        {
            // With maxCandidates 3, the list holds the selected profile plus the first two
            // eligible ones.
            if (profiles.Count >= maxCandidates)
            {
                break;
            }

            // A null sequence counts as empty, and null or linkless entries are skipped without
            // counting toward the limit.
            if (profile is null || string.IsNullOrWhiteSpace(profile.OriginalLink))
            {
                continue;
            }

            if (skipPlainTls && profile.IsPlainTlsOverTcp)
            {
                continue;
            }

            if (!seen.Add(profile.OriginalLink))
            {
                continue;
            }

            profiles.Add(profile);
        }

        return profiles;
    }
}
