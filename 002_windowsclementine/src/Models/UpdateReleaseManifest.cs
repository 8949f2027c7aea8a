/*
 * Models a release manifest read from JSON, with property names fixed by the JsonPropertyName
 * attributes, and picks release notes for a UI locale. GetReleaseNotesForLocale prefers the
 * structured releaseNotesLocalized object: Russian only for locales starting with "ru", otherwise
 * English, then any Russian text. Failing that, it parses the plain releaseNotes string into
 * legacy sections headed by language labels and picks one the same way. As a last resort it
 * returns the whole string trimmed.
 */
using System.Text.Json.Serialization;

namespace windows_clementine.Models;

/// <summary>
/// This is the nested JSON object with "en" and "ru" keys, and a missing key leaves an empty
/// string.
/// </summary>
public sealed class UpdateLocalizedReleaseNotes
{
    [JsonPropertyName("en")]
    public string English { get; init; } = string.Empty;

    [JsonPropertyName("ru")]
    public string Russian { get; init; } = string.Empty;
}

public sealed class UpdateReleaseManifest
{
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("fileName")]
    public string FileName { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// Missing size or date fields keep their defaults: 0 bytes and DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }

    [JsonPropertyName("publishedAt")]
    public DateTimeOffset PublishedAt { get; init; }

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; init; } = string.Empty;

    [JsonPropertyName("releaseNotesLocalized")]
    public UpdateLocalizedReleaseNotes? ReleaseNotesLocalized { get; init; }

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; init; } = string.Empty;

    /// <summary>
    /// Unlike DownloadUrl, this is nullable, so absent mirrors stay null rather than becoming an
    /// empty list.
    /// </summary>
    [JsonPropertyName("downloadMirrors")]
    public IReadOnlyList<string>? DownloadMirrors { get; init; }

    public string GetReleaseNotesForLocale(string locale)
    {
        // A null locale becomes empty, which fails the "ru" prefix test and takes the English
        // path, while " RU-ru " normalizes to "ru-ru".
        var normalizedLocale = locale?.Trim().ToLowerInvariant() ?? string.Empty;

        if (normalizedLocale.StartsWith("ru", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(ReleaseNotesLocalized?.Russian))
        {
            return ReleaseNotesLocalized.Russian;
        }

        if (!string.IsNullOrWhiteSpace(ReleaseNotesLocalized?.English))
        {
            return ReleaseNotesLocalized.English;
        }

        // This is reached only when English is blank, so a non-Russian locale gets Russian text
        // rather than nothing.
        if (!string.IsNullOrWhiteSpace(ReleaseNotesLocalized?.Russian))
        {
            return ReleaseNotesLocalized.Russian;
        }

        // Legacy sections are consulted only when the structured object is absent or both of its
        // fields are blank.
        var localized = TryExtractLegacyLocalizedReleaseNotes(normalizedLocale);
        if (!string.IsNullOrWhiteSpace(localized))
        {
            return localized;
        }

        // When no section is recognised, the raw notes are returned whole, trimmed.
        return ReleaseNotes.Trim();
    }

    private string TryExtractLegacyLocalizedReleaseNotes(string normalizedLocale)
    {
        if (string.IsNullOrWhiteSpace(ReleaseNotes))
        {
            return string.Empty;
        }

        // For notes "English:\nHello\nRussian:\nПривет" the parse gives en="Hello" and
        // ru="Привет", so locale "ru-ru" returns "Привет" and "de" returns "Hello".
        var sections = ParseLegacySections(ReleaseNotes);
        if (sections.Count == 0)
        {
            return string.Empty;
        }

        if (normalizedLocale.StartsWith("ru", StringComparison.Ordinal) && sections.TryGetValue("ru", out var russian))
        {
            return russian;
        }

        if (sections.TryGetValue("en", out var english))
        {
            return english;
        }

        return sections.TryGetValue("ru", out var fallbackRussian)
            ? fallbackRussian
            : string.Empty;
    }

    private static Dictionary<string, string> ParseLegacySections(string rawNotes)
    {
        // Keys are case-insensitive, and a repeated label later in the notes overwrites the
        // earlier section, because CommitSection assigns by indexer.
        var sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // CRLF and lone CR both become LF, so splitting on '\n' handles all three line-ending
        // styles.
        var normalized = rawNotes.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var lines = normalized.Split('\n');
        string? currentKey = null;
        var currentLines = new List<string>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            var sectionKey = GetLegacySectionKey(line);

            if (sectionKey is not null)
            {
                CommitSection(sections, currentKey, currentLines);
                currentKey = sectionKey;
                currentLines.Clear();
                continue;
            }

            // Text before the first header has no key and is dropped.
            if (currentKey is not null)
            {
                // The untrimmed line is kept so indentation inside a section survives, and only
                // the joined block is trimmed later.
                currentLines.Add(rawLine);
            }
        }

        CommitSection(sections, currentKey, currentLines);
        return sections;
    }

    private static string? GetLegacySectionKey(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        // Header matching ignores case and trailing colons, so "English:" and "RU" both count, but
        // the line must hold the label alone.
        var normalized = line.Trim().TrimEnd(':').ToLowerInvariant();
        return normalized switch
        {
            "english" or "en" => "en",
            "russian" or "русский" or "ru" or "russian note" or "русская заметка" => "ru",
            _ => null
        };
    }

    private static void CommitSection(IDictionary<string, string> sections, string? sectionKey, IReadOnlyCollection<string> lines)
    {
        // A header followed by no lines, or only blank ones, adds nothing, so an empty section
        // never shadows another language.
        if (sectionKey is null || lines.Count == 0)
        {
            return;
        }

        var content = string.Join(Environment.NewLine, lines).Trim();
        if (!string.IsNullOrWhiteSpace(content))
        {
            sections[sectionKey] = content;
        }
    }
}
