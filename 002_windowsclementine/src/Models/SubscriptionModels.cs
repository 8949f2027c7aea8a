/*
 * Models the subscription replies: the billing rules, the account summary with its devices and any
 * open checkout, a price quote, a checkout link, an order's status, and the result of removing a
 * connected device. Properties bind to camelCase keys through JsonPropertyName. The summary reuses
 * the order-status shape for its pending checkout, so one type describes an order whether it comes
 * from a status poll or from the summary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace windows_clementine.Models;

/// <summary>
/// Prices here are int ruble amounts, as their names state, while SubscriptionQuoteResponse gives
/// amounts in minor units.
/// </summary>
public sealed class SubscriptionBillingRules
{
    [JsonPropertyName("minDeviceLimit")]
    public int MinDeviceLimit { get; init; }

    [JsonPropertyName("maxDeviceLimit")]
    public int MaxDeviceLimit { get; init; }

    [JsonPropertyName("trialDeviceLimit")]
    public int TrialDeviceLimit { get; init; }

    [JsonPropertyName("monthlyBasePriceRub")]
    public int MonthlyBasePriceRub { get; init; }

    [JsonPropertyName("monthlyLowestUnitPriceRub")]
    public int MonthlyLowestUnitPriceRub { get; init; }

    [JsonPropertyName("cryptoDiscountRate")]
    public double CryptoDiscountRate { get; init; }

    [JsonPropertyName("manualRenewalOnly")]
    public bool ManualRenewalOnly { get; init; }
}

public sealed class SubscriptionReceiptLink
{
    [JsonPropertyName("receiptUrl")]
    public string? ReceiptUrl { get; init; }
}

public sealed class SubscriptionSummaryResponse
{
    /// <summary>
    /// An omitted status reads as "trial", not as an empty string.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "trial";

    [JsonPropertyName("currentPeriodEnd")]
    public DateTimeOffset? CurrentPeriodEnd { get; init; }

    /// <summary>
    /// Nullable, unlike ConnectedDevicesCount, so a missing limit stays distinguishable from 0.
    /// </summary>
    [JsonPropertyName("currentDeviceLimit")]
    public int? CurrentDeviceLimit { get; init; }

    [JsonPropertyName("connectedDevicesCount")]
    public int ConnectedDevicesCount { get; init; }

    [JsonPropertyName("currentDeviceId")]
    public string? CurrentDeviceId { get; init; }

    [JsonPropertyName("devices")]
    public IReadOnlyList<AuthConnectedDevice> Devices { get; init; } = Array.Empty<AuthConnectedDevice>();

    [JsonPropertyName("billing")]
    public SubscriptionBillingRules Billing { get; init; } = new();

    [JsonPropertyName("latestReceipt")]
    public SubscriptionReceiptLink? LatestReceipt { get; init; }

    [JsonPropertyName("pendingCheckout")]
    public SubscriptionOrderStatusResponse? PendingCheckout { get; init; }

    /// <summary>
    /// Empty array when the key is absent.
    /// </summary>
    [JsonPropertyName("allowedProviders")]
    public IReadOnlyList<string> AllowedProviders { get; init; } = Array.Empty<string>();

    [JsonPropertyName("isAdmin")]
    public bool IsAdmin { get; init; }
}

public sealed class SubscriptionQuoteResponse
{
    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("provider")]
    public string Provider { get; init; } = string.Empty;

    [JsonPropertyName("displayCurrency")]
    public string DisplayCurrency { get; init; } = "RUB";

    /// <summary>
    /// Amounts are in minor units of DisplayCurrency: 49900 with the default "RUB" is 499.00. All
    /// three are nullable, so a quote may leave any of them out.
    /// </summary>
    [JsonPropertyName("displayAmountMinor")]
    public int? DisplayAmountMinor { get; init; }

    [JsonPropertyName("displayMonthlyAmountMinor")]
    public int? DisplayMonthlyAmountMinor { get; init; }

    [JsonPropertyName("displayUpgradeDeltaMinor")]
    public int? DisplayUpgradeDeltaMinor { get; init; }

    [JsonPropertyName("appliesImmediately")]
    public bool AppliesImmediately { get; init; }

    [JsonPropertyName("blockedReason")]
    public string? BlockedReason { get; init; }
}

public sealed class SubscriptionCheckoutResponse
{
    [JsonPropertyName("orderId")]
    public string OrderId { get; init; } = string.Empty;

    [JsonPropertyName("paymentUrl")]
    public string PaymentUrl { get; init; } = string.Empty;

    [JsonPropertyName("openMode")]
    public string OpenMode { get; init; } = string.Empty;
}

public sealed class SubscriptionOrderStatusResponse
{
    [JsonPropertyName("orderId")]
    public string OrderId { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Nullable here, though SubscriptionCheckoutResponse defaults its PaymentUrl to an empty
    /// string.
    /// </summary>
    [JsonPropertyName("paymentUrl")]
    public string? PaymentUrl { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}

public sealed class DeleteConnectedDeviceResponse
{
    [JsonPropertyName("deletedDeviceId")]
    public string DeletedDeviceId { get; init; } = string.Empty;

    [JsonPropertyName("deletedCurrentDevice")]
    public bool DeletedCurrentDevice { get; init; }
}
