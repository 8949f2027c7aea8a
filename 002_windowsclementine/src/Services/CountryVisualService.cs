/*
 * Works out display data for a server entry (country code, flag emoji, grouping key, display name
 * and a "via" route hint) from its display name and host. A name made of a leading flag and six
 * pipe-separated fields is read as a structured remark. Any other name goes through
 * ResolveLegacyLocation, which chains DetectCountryCode, SanitizeDisplayName,
 * StripLegacyVariantMarkers and the route split. The result is the canonical entry when the exit
 * location matches the alias table, and a "legacy-group:" key otherwise. Country codes are looked
 * for in this order: a leading flag pair, a two-letter prefix, a known city or country word in the
 * name, and finally the host's last label. Flags are read and built as pairs of regional-indicator
 * runes.
 */
using System.Text;
using System.Text.Json;
using windows_clementine.Models;

namespace windows_clementine.Services;

public static class CountryVisualService
{
    public static StructuredLocationRemark? TryParseStructuredRemark(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        var parts = displayName.Split('|').Select(part => part.Trim()).ToArray();
        // Needs exactly six fields with the first three non-empty; fields 3 to 5 may be empty. The
        // first field must begin with two regional-indicator runes.
        if (parts.Length != 6
            || parts[0].Length == 0
            || parts[1].Length == 0
            || parts[2].Length == 0
            || TryReadLeadingFlagCode(parts[0]) is null)
        {
            return null;
        }

        return new StructuredLocationRemark
        {
            FlagEmoji = parts[0],
            Key = NormalizeGroupKey(parts[1]),
            EnglishName = parts[2],
            RussianName = parts[3],
            ChineseName = parts[4],
            ArabicName = parts[5]
        };
    }

    public static (string? GroupKey, string DisplayName, string? CountryCode, string? FlagEmoji, string? RoutedVia) ResolveLegacyLocation(string? displayName, string host, AppLanguage language)
    {
        var countryCode = DetectCountryCode(displayName, host);
        var friendlyName = SanitizeDisplayName(displayName, countryCode);
        var baseName = StripLegacyVariantMarkers(friendlyName);
        var routedVia = TryBuildRouteHint(baseName, language);
        var exitLocation = ExtractExitLocationTitle(baseName);
        var exitLocationKey = NormalizeGroupKey(exitLocation);
        // A name such as "Frankfurt via Moscow" splits into the exit "Frankfurt", which gives the
        // key "frankfurt", and the hint "via Moscow".
        if (LegacyLocationAliases.TryGetValue(exitLocationKey, out var canonicalLocationKey)
            && LegacyLocations.TryGetValue(canonicalLocationKey, out var legacyLocation))
        {
            return (
                canonicalLocationKey,
                legacyLocation.GetDisplayName(language),
                legacyLocation.CountryCode,
                FlagEmojiForCountryCode(legacyLocation.CountryCode),
                routedVia);
        }

        var displayBase = string.IsNullOrWhiteSpace(exitLocation) ? friendlyName : exitLocation;
        // With a blank exit location, for example a null display name, entries are grouped by host
        // instead.
        var groupingBase = string.IsNullOrWhiteSpace(exitLocation) ? host : exitLocation;
        var groupKey = "legacy-group:" + NormalizeGroupKey(groupingBase);
        return (groupKey, displayBase, countryCode, FlagEmojiForCountryCode(countryCode), routedVia);
    }

    public static string? DetectCountryCode(string? displayName, string host)
    {
        var leadingFlagCountryCode = TryReadLeadingFlagCode(displayName);
        if (leadingFlagCountryCode is not null)
        {
            return leadingFlagCountryCode;
        }

        var normalized = RemoveLeadingFlagRunes(displayName).Trim();
        // The prefix must be followed by the end of the string, whitespace, '-', '_' or '|'. "RU
        // Moscow" matches here, while "Russia" does not and falls through to the word table.
        if (normalized.Length >= 2)
        {
            var prefix = normalized[..2].ToUpperInvariant();
            if (SupportedCountryCodes.Contains(prefix)
                && (normalized.Length == 2 || char.IsWhiteSpace(normalized[2]) || normalized[2] is '-' or '_' or '|'))
            {
                return prefix;
            }
        }

        // A substring match against the name with its flags removed. If a name contains several
        // known words, whichever entry is enumerated first decides the code.
        foreach (var item in LocationToCountryCode)
        {
            if (normalized.Contains(item.Key, StringComparison.OrdinalIgnoreCase))
            {
                return item.Value;
            }
        }

        var separatorIndex = host.LastIndexOf('.');
        // Takes the host's last label after its final dot and accepts it only if it is in
        // SupportedCountryCodes. A host ending in a dot or having no dot skips this step.
        if (separatorIndex >= 0 && separatorIndex < host.Length - 1)
        {
            var tld = host[(separatorIndex + 1)..].ToUpperInvariant();
            if (SupportedCountryCodes.Contains(tld))
            {
                return tld;
            }
        }

        return null;
    }

    public static string SanitizeDisplayName(string? displayName, string? countryCode)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return displayName ?? string.Empty;
        }

        var cleaned = RemoveLeadingFlagRunes(displayName).Trim();
        // Removes a leading country-code token only when a separator or the end follows it, so "DE
        // Frankfurt" becomes "Frankfurt" while "Deutschland" is left whole.
        if (!string.IsNullOrWhiteSpace(countryCode)
            && cleaned.StartsWith(countryCode, StringComparison.OrdinalIgnoreCase)
            && (cleaned.Length == countryCode.Length || char.IsWhiteSpace(cleaned[countryCode.Length]) || cleaned[countryCode.Length] is '-' or '_' or '|'))
        {
            cleaned = cleaned[countryCode.Length..].TrimStart(' ', '-', '_', '|');
        }

        // If nothing is left, for example a name that is only "DE", the trimmed original is
        // returned.
        return string.IsNullOrWhiteSpace(cleaned) ? displayName.Trim() : cleaned.Trim();
    }

    public static string FormatServerName(VlessProfile profile)
    {
        if (!string.IsNullOrWhiteSpace(profile.CountryCode))
        {
            return profile.CountryCode + " " + profile.DisplayName;
        }

        return profile.DisplayName;
    }

    public static string? FlagEmojiForCountryCode(string? countryCode)
    {
        // Only exactly two characters after trimming produce a flag. Each letter maps to its
        // regional indicator, so 'N' gives 0x1F1E6+13 and 'L' gives 0x1F1E6+11.
        var normalized = countryCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length != 2)
        {
            return null;
        }

        var first = new Rune(0x1F1E6 + normalized[0] - 'A').ToString();
        var second = new Rune(0x1F1E6 + normalized[1] - 'A').ToString();
        return first + second;
    }

    private static string? TryReadLeadingFlagCode(string? value)
    {
        var letters = new StringBuilder(2);
        // Leading whitespace is skipped, and a single indicator followed by anything else returns
        // null.
        foreach (var rune in (value ?? string.Empty).TrimStart().EnumerateRunes())
        {
            if (rune.Value is < 0x1F1E6 or > 0x1F1FF)
            {
                break;
            }

            // Reverses the regional-indicator offset, so 0x1F1E6 maps to 'A' and 0x1F1FF to 'Z'.
            letters.Append((char)('A' + rune.Value - 0x1F1E6));
            if (letters.Length == 2)
            {
                return letters.ToString();
            }
        }

        return null;
    }

    private static string RemoveLeadingFlagRunes(string? value)
    {
        var result = new StringBuilder(value?.Length ?? 0);
        var prefix = true;
        // Walks by rune so that surrogate-pair flags are handled as one unit. Any number of
        // leading flags and spaces are dropped, and flags later in the text are kept.
        foreach (var rune in (value ?? string.Empty).EnumerateRunes())
        {
            if (prefix)
            {
                if (Rune.IsWhiteSpace(rune))
                {
                    continue;
                }

                if (rune.Value is >= 0x1F1E6 and <= 0x1F1FF)
                {
                    continue;
                }

                prefix = false;
            }

            result.Append(rune.ToString());
        }

        return result.ToString();
    }

    internal static string NormalizeGroupKey(string value)
    {
        var result = new StringBuilder(value.Length);
        // Keeps only letters and digits, lowercased, so "Frankfurt via Moscow" becomes
        // "frankfurtviamoscow". Input with no letters or digits, such as "---", falls back to its
        // trimmed lowercase form.
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                result.Append(char.ToLowerInvariant(character));
            }
        }

        return result.Length == 0 ? value.Trim().ToLowerInvariant() : result.ToString();
    }

    internal static string StripLegacyVariantMarkers(string value)
    {
        // The reserve/backup suffix is removed once, before the loop. The loop then repeats until
        // a pass changes nothing, for example "Tokyo 3 ⚡" becomes "Tokyo 3" and then "Tokyo".
        var current = StripVariantSuffix(value);
        while (true)
        {
            var result = current;
            while (result.EndsWith("⚡", StringComparison.Ordinal))
            {
                result = result[..^1].TrimEnd();
            }

            var lastSpaceIndex = result.LastIndexOf(' ');
            // A trailing number is stripped only if the text before it contains a letter, so
            // "Tokyo 2" becomes "Tokyo" but "2 3" stays as it is.
            if (lastSpaceIndex > 0 && int.TryParse(result[(lastSpaceIndex + 1)..], out _))
            {
                var prefix = result[..lastSpaceIndex];
                if (prefix.Any(char.IsLetter))
                {
                    result = prefix.TrimEnd();
                }
            }

            if (string.Equals(result, current, StringComparison.Ordinal))
            {
                // If stripping leaves only blanks, the trimmed input is returned instead.
                return string.IsNullOrWhiteSpace(result) ? value.Trim() : result;
            }

            current = result;
        }
    }

    private static string ExtractExitLocationTitle(string value)
    {
        // The separators are tried in list order, and the first one found decides the split. A
        // name with none of them is returned trimmed.
        foreach (var separator in new[] { " via ", " through ", " через " })
        {
            var separatorIndex = value.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
            if (separatorIndex > 0)
            {
                return value[..separatorIndex].Trim();
            }
        }

        return value.Trim();
    }

    private static string? TryBuildRouteHint(string value, AppLanguage language)
    {
        foreach (var separator in new[] { " via ", " through ", " через " })
        {
            var separatorIndex = value.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
            if (separatorIndex <= 0)
            {
                continue;
            }

            // An empty target after the separator yields no hint, and the other separators are not
            // tried.
            var rawTarget = value[(separatorIndex + separator.Length)..].Trim();
            if (string.IsNullOrWhiteSpace(rawTarget))
            {
                return null;
            }

            var normalizedTarget = NormalizeGroupKey(rawTarget);
            if (LegacyLocationAliases.TryGetValue(normalizedTarget, out var canonicalTarget)
                && LegacyLocations.TryGetValue(canonicalTarget, out var localized))
            {
                return GetRoutePrefix(language) + " " + localized.GetRouteDisplayName(language);
            }

            // An unknown target is shown as written, so "Tokyo via Seoul" gives "via Seoul".
            return GetRoutePrefix(language) + " " + rawTarget;
        }

        return null;
    }

    /// <summary>
    /// Returns "via" for every language.
    /// </summary>
    private static string GetRoutePrefix(AppLanguage language)
    {
        _ = language;
        return "via";
    }

    private static string StripVariantSuffix(string value)
    {
        var normalized = value.Trim();
        foreach (var suffix in new[] { " reserve", " backup", " резерв" })
        {
            if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return normalized[..^suffix.Length].Trim();
            }
        }

        return normalized;
    }

    private sealed class LocalizedLegacyLocation
    {
        public LocalizedLegacyLocation(
            string countryCode,
            string englishName,
            string russianName,
            string chineseName,
            string arabicName)
        {
            CountryCode = countryCode;
            EnglishName = englishName;
            RussianName = russianName;
            ChineseName = chineseName;
            ArabicName = arabicName;
        }

        public string CountryCode { get; }

        private string EnglishName { get; }

        private string RussianName { get; }

        private string ChineseName { get; }

        private string ArabicName { get; }

        /// <summary>
        /// Both getters return the English name whatever the language passed.
        /// </summary>
        public string GetDisplayName(AppLanguage language)
        {
            _ = language;
            return EnglishName;
        }

        public string GetRouteDisplayName(AppLanguage language)
        {
            _ = language;
            return EnglishName;
        }
    }

    /// <summary>
    /// Canonical entries keyed by normalized name, each with a country code and four names.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LocalizedLegacyLocation> LegacyLocations =
        new Dictionary<string, LocalizedLegacyLocation>(StringComparer.OrdinalIgnoreCase)
        {
            ["amsterdam"] = new("NL", "Amsterdam", "Амстердам", "阿姆斯特丹", "أمستردام"),
            ["frankfurt"] = new("DE", "Frankfurt", "Франкфурт", "法兰克福", "فرانكفورت"),
            ["frankfurtviamoscow"] = new("DE", "Frankfurt via Moscow", "Франкфурт через Москву", "法兰克福经莫斯科", "فرانكفورت عبر موسكو"),
            ["helsinki"] = new("FI", "Helsinki", "Хельсинки", "赫尔辛基", "هلسنكي"),
            ["istanbul"] = new("TR", "Istanbul", "Стамбул", "伊斯坦布尔", "إسطنبول"),
            ["moscow"] = new("RU", "Moscow", "Москва", "莫斯科", "موسكو"),
            ["phoenix"] = new("US", "Phoenix", "Финикс", "凤凰城", "فينيكس"),
            ["tokyo"] = new("JP", "Tokyo", "Токио", "东京", "طوكيو")
        };

    /// <summary>
    /// Maps normalized name variants, including Russian spellings of the route word, onto the keys
    /// of LegacyLocations.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyLocationAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["amsterdam"] = "amsterdam",
            ["frankfurt"] = "frankfurt",
            ["frankfurtviamoscow"] = "frankfurtviamoscow",
            ["frankfurtthroughmoscow"] = "frankfurtviamoscow",
            ["frankfurtчерезmoscow"] = "frankfurtviamoscow",
            ["frankfurtчерезмоскву"] = "frankfurtviamoscow",
            ["helsinki"] = "helsinki",
            ["istanbul"] = "istanbul",
            ["moscow"] = "moscow",
            ["phoenix"] = "phoenix",
            ["tokyo"] = "tokyo"
        };

    /// <summary>
    /// Limits the codes that prefix and host detection will accept.
    /// </summary>
    private static readonly HashSet<string> SupportedCountryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "DE",
        "FI",
        "JP",
        "NL",
        "RU",
        "TR",
        "US"
    };

    /// <summary>
    /// Words searched as substrings of the name; both English and Russian spellings map to RU.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LocationToCountryCode =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["amsterdam"] = "NL",
            ["frankfurt"] = "DE",
            ["helsinki"] = "FI",
            ["istanbul"] = "TR",
            ["moscow"] = "RU",
            ["russia"] = "RU",
            ["москва"] = "RU",
            ["россия"] = "RU",
            ["phoenix"] = "US",
            ["tokyo"] = "JP"
        };
}
