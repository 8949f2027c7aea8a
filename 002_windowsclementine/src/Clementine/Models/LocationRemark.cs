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
        => PickName(language, EnglishName, RussianName, ChineseName, ArabicName);

    /// <summary>The name in <paramref name="language"/>; English where that one is missing.</summary>
    internal static string PickName(AppLanguage language, string english, string russian, string chinese, string arabic)
    {
        var name = language switch
        {
            AppLanguage.Russian => russian,
            AppLanguage.Chinese => chinese,
            AppLanguage.Arabic => arabic,
            _ => english
        };
        return string.IsNullOrWhiteSpace(name) ? english : name;
    }
}
