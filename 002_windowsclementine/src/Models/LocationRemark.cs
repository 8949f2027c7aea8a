/*
 * Holds a location's flag, key and names in four languages, but GetDisplayName discards the
 * requested language and returns the English name.
 */
using windows_clementine.Services;

namespace windows_clementine.Models;

public sealed class StructuredLocationRemark
{
    public required string FlagEmoji { get; init; }
    public required string Key { get; init; }
    public required string EnglishName { get; init; }
    public string RussianName { get; init; } = string.Empty;
    public string ChineseName { get; init; } = string.Empty;
    public string ArabicName { get; init; } = string.Empty;

    public string GetDisplayName(AppLanguage language)
    {
        _ = language;
        return EnglishName;
    }
}
