/*
 * Turns UI string keys, server error messages and exceptions into text for the language picked by
 * override or taken from the system. The locale from GetApiLocale chooses both the string table
 * the indexer reads and the server-error table. Lookups fall back to English and then to the key
 * itself. SetLanguage stores the override and then sets matching cultures on the current thread
 * and as thread defaults.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Resources;
using System.Text.RegularExpressions;
using Windows.Globalization;

namespace windows_clementine.Services;

public sealed partial class LocalizationService
{
    private AppLanguage _languageOverride;
    /// <summary>
    /// Captured once when the singleton is built, so choosing System later can restore them after
    /// an override has changed the process cultures.
    /// </summary>
    private readonly CultureInfo _systemCulture = CultureInfo.CurrentCulture;
    private readonly CultureInfo _systemUiCulture = CultureInfo.CurrentUICulture;

    public static LocalizationService Current { get; } = new();

    /// <summary>
    /// Lookup order is the active table, then English, then the key itself, so a missing entry
    /// shows up as its key text.
    /// </summary>
    public string this[string key] =>
        ActiveTable.TryGetValue(key, out var value) || _english.TryGetValue(key, out value) ? value : key;

    public bool IsRightToLeft => GetApiLocale() == "ar";

    public string GenericError => this["ErrorUnexpected"];

    private IReadOnlyDictionary<string, string> ActiveTable => GetApiLocale() switch
    {
        "ru" => _russian,
        "ar" => _arabic,
        "zh" => _chinese,
        _ => _english
    };

    public string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, this[key], args);

    public void SetLanguage(AppLanguage language)
    {
        _languageOverride = language;
        ApplyThreadCulture();
    }

    /// <summary>
    /// Any other value uses _systemLanguage only if it is one of the three supported locales; for
    /// example "de" yields "en".
    /// </summary>
    public string GetApiLocale() => _languageOverride switch
    {
        AppLanguage.English => "en",
        AppLanguage.Russian => "ru",
        AppLanguage.Arabic => "ar",
        AppLanguage.Chinese => "zh",
        _ => _systemLanguage is "ru" or "ar" or "zh" ? _systemLanguage : "en"
    };

    public string TranslateServerError(Exception exception) => DescribeException(exception);

    public string TranslateServerError(string? message)
    {
        message = message?.Trim();
        if (string.IsNullOrEmpty(message))
        {
            return GenericError;
        }

        IReadOnlyDictionary<string, string>? table = GetApiLocale() switch
        {
            "ru" => _serverErrorsRussian,
            "ar" => _serverErrorsArabic,
            "zh" => _serverErrorsChinese,
            _ => null
        };
        // English and unsupported locales get the trimmed message back as is.
        if (table is null)
        {
            return message;
        }

        if (table.TryGetValue(message, out var translated))
        {
            return translated;
        }

        // "Try again in 5 min." is stored as "Try again in {0} min.".
        var number = Regex.Match(message, @"\d+");
        // Only the first digit run is swapped for {0}, so "Wait 10 s, retry 3" looks up "Wait {0}
        // s, retry 3". If no pattern matches, the message is returned unchanged.
        return number.Success
            && table.TryGetValue(message.Remove(number.Index, number.Length).Insert(number.Index, "{0}"), out var pattern)
            ? string.Format(CultureInfo.CurrentCulture, pattern, number.Value)
            : message;
    }

    /// <summary>
    /// Arms are tested in order: the connectivity-failure AuthApiException must precede the general
    /// one, and the two HResult-specific IOException cases must precede plain IOException.
    /// </summary>
    public string DescribeException(Exception exception) => exception switch
    {
        AuthApiException { IsConnectivityFailure: true } => this["AccountApiUnreachableMessage"],
        AuthApiException or InvalidOperationException => TranslateServerError(exception.Message),
        HttpRequestException or SocketException => this["ErrorNetworkUnavailable"],
        { InnerException: HttpRequestException or SocketException } => this["ErrorNetworkUnavailable"],
        UpdateServiceException { IsConnectivityFailure: true } => this["ErrorNetworkUnavailable"],
        TimeoutException or TaskCanceledException => this["ErrorTimeout"],
        UnauthorizedAccessException => this["ErrorAccessDenied"],
        TunAdapterUnavailableException => this["ErrorTunAdapterUnavailable"],
        IOException { HResult: unchecked((int)0x80070070) or unchecked((int)0x80070027) } => this["ErrorDiskFull"],
        IOException => this["ErrorFileAccess"],
        _ => GenericError
    };

    private void ApplyThreadCulture()
    {
        var uiCulture = _languageOverride == AppLanguage.System
            ? _systemUiCulture
            : CultureInfo.GetCultureInfo(GetApiLocale());
        // With an override, formatting follows the UI language, so Russian sets both cultures to
        // "ru". Setting the Default* properties makes threads created afterwards inherit them.
        var culture = _languageOverride == AppLanguage.System ? _systemCulture : uiCulture;

        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
    }
}
