/*
 * Picks the profile to reconnect to by trying, in order, the resume id, the active profile's
 * equivalent, the last successful link and the selected profile's equivalent.
 */
using System;
using System.Collections.Generic;
using windows_clementine.Models;

namespace windows_clementine.Services;

public static class ReconnectTargetResolver
{
    public static VlessProfile? Resolve(
        IReadOnlyList<VlessProfile> profiles,
        string? resumeProfileId,
        VlessProfile? activeProfile,
        string lastSuccessfulProfileLink,
        VlessProfile? selectedProfile,
        bool tunnelLive,
        Func<IReadOnlyList<VlessProfile>, string, VlessProfile?> findEquivalent)
    {
        // With no profiles there is nothing to match against, so the selected profile wins over
        // the active one.
        if (profiles.Count == 0)
        {
            return selectedProfile ?? activeProfile;
        }

        VlessProfile? target = FindByLink(profiles, resumeProfileId);
        target ??= activeProfile is null ? null : findEquivalent(profiles, activeProfile.OriginalLink);
        target ??= FindByLink(profiles, lastSuccessfulProfileLink);
        target ??= selectedProfile is null ? null : findEquivalent(profiles, selectedProfile.OriginalLink);
        if (target is null)
        {
            // When no candidate matches, the active profile is kept only while the tunnel is still
            // live.
            return tunnelLive ? activeProfile : null;
        }

        return target;
    }

    static VlessProfile? FindByLink(IReadOnlyList<VlessProfile> profiles, string? link)
    {
        return NodeLinkIdentity.FindInList(profiles, link);
    }
}
