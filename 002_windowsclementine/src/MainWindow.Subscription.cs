using Microsoft.UI.Xaml.Controls;
using windows_clementine.Models;

namespace windows_clementine;

public sealed partial class MainWindow
{
    // The provider ids the account server takes for quotes and checkouts (card/SBP in RUB, crypto in USD).
    private const string CardProvider = "card";
    private const string CryptoProvider = "crypto";

    private SubscriptionSummaryResponse? _subscriptionSummary;
    private SubscriptionQuoteResponse? _subscriptionCardQuote;
    private SubscriptionQuoteResponse? _subscriptionCryptoQuote;
    private SubscriptionDialogContent? _subscriptionDialogContent;
    private string? _subscriptionMessage;
    private bool _subscriptionMessageIsError;
    private bool _isSubscriptionBusy;
    private string? _selectedSubscriptionDeviceId;
    private SubscriptionRefreshWarningKind _subscriptionRefreshWarningKind;

    private async Task<bool> ShowConfirmationDialogAsync(
        string title,
        string message,
        string primaryButtonText,
        string? closeButtonText,
        bool closeSubscriptionWindowOnPrimaryAction)
    {
        // A null closeButtonText falls back to the localized cancel label. Any result other than
        // Primary counts as declined.
        var result = await ShowMessageAsync(title, message, primaryButtonText, closeButtonText ?? _localization["DialogCancel"]);
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        // The subscription window is hidden only after the user confirms, so cancelling leaves it
        // open.
        if (closeSubscriptionWindowOnPrimaryAction)
        {
            HideSubscriptionWindow();
        }

        return true;
    }

    /// <summary>
    /// Logging is synchronous. The Task return only lets callers await it like the other steps.
    /// </summary>
    private Task AppendCategorizedLogAsync(string category, string message)
    {
        AppendLog($"[{category}] {message}");
        return Task.CompletedTask;
    }
}
