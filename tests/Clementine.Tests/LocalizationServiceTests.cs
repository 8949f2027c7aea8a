/*
 * Tests the shared LocalizationService instance. Switching language changes texts, API locale, UI
 * culture and right-to-left layout. Format fills placeholders, TranslateServerError maps known
 * server messages, and DescribeException turns exceptions into user text. Dispose resets the
 * language to System after every test.
 */
using System.Globalization;
using windows_clementine.Services;

namespace windows_clementine.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test collection.
/// </summary>
[CollectionDefinition(nameof(LocalizationService), DisableParallelization = true)]
public sealed class LocalizationCollection;

// LocalizationService.Current is process-wide: every test switches it back to System.
[Collection(nameof(LocalizationService))]
public sealed class LocalizationServiceTests : IDisposable
{
    private readonly LocalizationService _localization = LocalizationService.Current;

    public void Dispose() => _localization.SetLanguage(AppLanguage.System);

    [Theory]
    [InlineData(AppLanguage.Russian, "ru", "Отмена")]
    [InlineData(AppLanguage.Arabic, "ar", "إلغاء")]
    public void SetLanguage_SwitchesTextsLocaleAndCulture(AppLanguage language, string locale, string cancel)
    {
        _localization.SetLanguage(language);

        Assert.Equal(cancel, _localization["DialogCancel"]);
        Assert.Equal(locale, _localization.GetApiLocale());
        Assert.Equal(locale, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        // Of the two cases, only Arabic is right-to-left.
        Assert.Equal(language == AppLanguage.Arabic, _localization.IsRightToLeft);
    }

    [Fact]
    public void Format_FillsPlaceholders()
    {
        _localization.SetLanguage(AppLanguage.Russian);

        // The arguments fill the template's placeholders in the order given, 1 then 2.
        Assert.Equal("1/2 слотов занято", _localization.Format("SubscriptionSecurityAdminDevicesValue", 1, 2));
    }

    /// <summary>
    /// The first case has a trailing space and still translates. The 5 in the rate-limit text is
    /// carried into the translation. Unknown texts, and all English texts, come back unchanged.
    /// </summary>
    [Theory]
    [InlineData(AppLanguage.Russian, "Invalid email or password ", "Неверный email или пароль")]
    [InlineData(AppLanguage.Russian, "Too many requests. Try again in 5 min.", "Слишком много запросов. Попробуйте через 5 мин.")]
    [InlineData(AppLanguage.Russian, "Unknown failure", "Unknown failure")]
    [InlineData(AppLanguage.English, "Invalid email or password", "Invalid email or password")]
    public void TranslateServerError_TranslatesKnownTextsAndKeepsOthers(AppLanguage language, string message, string expected)
    {
        _localization.SetLanguage(language);

        Assert.Equal(expected, _localization.TranslateServerError(new AuthApiException(message)));
    }

    /// <summary>
    /// The HTTP and update connectivity failures share one message, while the AuthApiException
    /// connectivity failure gets its own. InvalidOperationException's message is shown as is, and
    /// ArgumentException falls back to a generic text.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new HttpRequestException("dns"), "No internet connection. Check your network and try again." },
        { new UpdateServiceException("stalled", isConnectivityFailure: true), "No internet connection. Check your network and try again." },
        { new TaskCanceledException(), "The operation took too long. Try again." },
        { new TunAdapterUnavailableException("wintun", new IOException()), "Windows could not create the VPN network adapter. Restart your computer and connect again. If the error comes back, contact support." },
        { new InvalidOperationException("Already localized."), "Already localized." },
        { new AuthApiException("down", isConnectivityFailure: true), "Couldn’t reach Clementine. Check your internet connection and try again." },
        { new ArgumentException("x"), "Something went wrong. The details are in the log." },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void DescribeException_GivesUserText(Exception exception, string expected)
    {
        _localization.SetLanguage(AppLanguage.English);

        Assert.Equal(expected, _localization.DescribeException(exception));
    }
}
