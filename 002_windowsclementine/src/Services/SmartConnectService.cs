/*
 * Ranks VLESS profiles for automatic connection: it orders them, splits them into probe batches
 * and picks the best one from probe results. Every path drops gaming profiles. For a user whose
 * country code is "ru", it also drops profiles matching "moscow" or "моск", unless only such
 * profiles remain. Ordering uses a country bucket, then a bucket relative to the preferred
 * profile, then names. Choosing among probe results inserts measured latency before the name.
 */
using windows_clementine.Models;

namespace windows_clementine.Services;

public sealed class SmartConnectService
{
    public IReadOnlyList<VlessProfile> OrderProfiles(
        IReadOnlyCollection<VlessProfile> profiles,
        string? preferredProfileId,
        string? userCountryCode = null)
    {
        // When resolution yields null, the preference bucket only places non-reserve profiles
        // ahead of reserve ones.
        var preferredProfile = ResolvePreferredProfile(profiles, preferredProfileId);

        return ExcludeDomesticExits(profiles, userCountryCode)
            .OrderBy(profile => GetCountryPriorityBucket(profile, userCountryCode))
            .ThenBy(profile => GetPreferencePriorityBucket(profile, preferredProfile))
            .ThenBy(profile => profile.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.NetworkBadge, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public VlessProfile? SelectBestReachable(
        IEnumerable<XrayProbeResult> probeResults,
        VlessProfile? preferredProfile,
        string? userCountryCode = null)
    {
        // Only successful probes of non-gaming profiles count; domestic ones are used only if
        // nothing else succeeded, and empty or all-failed input returns null.
        var reachable = probeResults
            .Where(result => result.Success && result.Profile.Gaming is null)
            .ToArray();

        var nonDomesticReachable = reachable
            .Where(result => !IsDomesticFallbackProfile(result.Profile, userCountryCode))
            .ToArray();

        // Within equal buckets the faster probe wins, so of two equally ranked profiles at 120 ms
        // and 80 ms the 80 ms one is returned.
        return (nonDomesticReachable.Length > 0 ? nonDomesticReachable : reachable)
            .OrderBy(result => GetCountryPriorityBucket(result.Profile, userCountryCode))
            .ThenBy(result => GetPreferencePriorityBucket(result.Profile, preferredProfile))
            .ThenBy(result => result.Elapsed)
            .ThenBy(result => result.Profile.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(result => result.Profile)
            .FirstOrDefault();
    }

    public IReadOnlyList<IReadOnlyList<VlessProfile>> BuildProbeBatches(
        IReadOnlyCollection<VlessProfile> profiles,
        VlessProfile? preferredProfile,
        string? userCountryCode = null)
    {
        // GroupBy keeps first-seen order, and the combined bucket rises with the sort, so batches
        // come out highest priority first; for example, bucket 2 (country 0, preference 2)
        // precedes bucket 10 (country 1, preference 0).
        return ExcludeDomesticExits(profiles, userCountryCode)
            .OrderBy(profile => GetCountryPriorityBucket(profile, userCountryCode))
            .ThenBy(profile => GetPreferencePriorityBucket(profile, preferredProfile))
            .ThenBy(profile => profile.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.NetworkBadge, StringComparer.OrdinalIgnoreCase)
            .GroupBy(profile => GetCombinedPriorityBucket(profile, preferredProfile, userCountryCode))
            .Select(group => (IReadOnlyList<VlessProfile>)group.ToArray())
            .ToArray();
    }

    private static VlessProfile? ResolvePreferredProfile(IReadOnlyCollection<VlessProfile> profiles, string? preferredProfileId)
    {
        return NodeLinkIdentity.FindInList(profiles, preferredProfileId);
    }

    private static int GetCombinedPriorityBucket(VlessProfile profile, VlessProfile? preferredProfile, string? userCountryCode)
    {
        // Preference buckets range 0 to 3, so multiplying the country bucket by 10 keeps the two
        // from overlapping: country 0 with preference 3 gives 3, country 2 with preference 0 gives
        // 20.
        return GetCountryPriorityBucket(profile, userCountryCode) * 10 + GetPreferencePriorityBucket(profile, preferredProfile);
    }

    /// <summary>
    /// Lower sorts first. Without a user country all profiles tie at 0; otherwise foreign profiles
    /// get 0, unknown country 1, same country 2 and same-country Moscow profiles 3.
    /// </summary>
    private static int GetCountryPriorityBucket(VlessProfile profile, string? userCountryCode)
    {
        if (string.IsNullOrWhiteSpace(userCountryCode))
        {
            return 0;
        }

        if (string.IsNullOrWhiteSpace(profile.CountryCode))
        {
            return 1;
        }

        if (!string.Equals(profile.CountryCode, userCountryCode, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (IsDomesticFallbackProfile(profile, userCountryCode))
        {
            return 3;
        }

        return 2;
    }

    public bool IsLowPriorityFallback(VlessProfile profile, string? userCountryCode)
    {
        return profile.IsReserve || IsDomesticFallbackProfile(profile, userCountryCode);
    }

    private static IReadOnlyList<VlessProfile> ExcludeDomesticExits(IReadOnlyCollection<VlessProfile> profiles, string? userCountryCode)
    {
        var nonGaming = profiles.Where(p => p.Gaming is null).ToArray();
        var nonDomestic = nonGaming
            .Where(profile => !IsDomesticFallbackProfile(profile, userCountryCode))
            .ToArray();

        // Falls back to all non-gaming profiles when every one is domestic, so a user with only
        // Moscow servers still gets a list.
        return nonDomestic.Length > 0 ? nonDomestic : nonGaming;
    }

    private static bool IsDomesticFallbackProfile(VlessProfile profile, string? userCountryCode)
    {
        // The domestic rule applies only to a user country of "ru", compared ignoring case; any
        // other or null code makes every profile non-domestic.
        if (!string.Equals(userCountryCode, "ru", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return ContainsMoscowMarker(profile.LocationKey) || ContainsMoscowMarker(profile.DisplayName);
    }

    private static bool ContainsMoscowMarker(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Matches either the Latin or the Cyrillic stem as a case-insensitive substring, so
        // "Moscow-2" matches too.
        return value.Contains("moscow", StringComparison.OrdinalIgnoreCase)
            || value.Contains("моск", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower sorts first. Without a preferred profile only the reserve flag matters; otherwise an
    /// exact link match is 0, the same server group 1, another non-reserve profile 2 and another
    /// reserve profile 3.
    /// </summary>
    private static int GetPreferencePriorityBucket(VlessProfile profile, VlessProfile? preferredProfile)
    {
        if (preferredProfile is null)
        {
            return profile.IsReserve ? 1 : 0;
        }

        if (string.Equals(profile.OriginalLink, preferredProfile.OriginalLink, StringComparison.Ordinal))
        {
            return 0;
        }

        if (profile.IsSameServerGroup(preferredProfile))
        {
            return 1;
        }

        return profile.IsReserve
            ? 3
            : 2;
    }
}
