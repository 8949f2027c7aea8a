/*
 * Tests AuthApiService's subscription, support and notification calls against the shared account
 * server from AccountServerFixture. Each test signs up a new account through fx.SignUpAsync and
 * drives the service with that account's access token. Where the server has to act on its own, the
 * test calls the server's helpers (MarkOrderPaid, ReplyToSupport) between client calls. Most
 * assertions check both the immediate response and what a later read returns, so each feature is
 * tested as a round trip.
 */
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

/// <summary>AuthApiService's subscription, support and notification calls against the account stand-in.</summary>
[Collection("account server")]
public sealed class AuthApiServiceAccountFeatureTests(AccountServerFixture fx)
{
    /// <summary>
    /// Every call goes through the fixture's single AuthApiService, shared by the whole "account
    /// server" collection. The fixture disposes it in DisposeAsync.
    /// </summary>
    private AuthApiService Api => fx.Api;

    // ---- subscription ----

    [Fact]
    public async Task Summary_ShowsTheTrialAndTheAccountsDevices()
    {
        var (_, session) = await fx.SignUpAsync();
        // Pairing adds a second device, so the summary is expected to list the sign-up device
        // "Desktop" and then "Phone", in that order.
        await fx.PairAsync(session.Tokens.AccessToken, "Phone");

        var summary = await Api.GetSubscriptionSummaryAsync(session.Tokens.AccessToken);

        Assert.Equal("trial", summary.Status);
        Assert.Equal(session.User.CurrentDeviceId, summary.CurrentDeviceId);
        Assert.Equal(["Desktop", "Phone"], summary.Devices.Select(d => d.DeviceName));
        Assert.Contains("yookassa", summary.AllowedProviders);
    }

    [Fact]
    public async Task Checkout_StaysPending_UntilThePaymentIsConfirmed_ThenTheNewLimitApplies()
    {
        var (_, session) = await fx.SignUpAsync();
        var token = session.Tokens.AccessToken;

        // The 6 requested here is the value paid.CurrentDeviceLimit must equal once the order is
        // paid.
        var checkout = await Api.CreateSubscriptionCheckoutAsync(token, 6, "card", "RUB");
        Assert.StartsWith(fx.Server.BaseAddress.ToString(), checkout.PaymentUrl);
        Assert.Equal("pending", (await Api.GetSubscriptionOrderStatusAsync(token, checkout.OrderId)).Status);
        var unpaid = await Api.GetSubscriptionSummaryAsync(token);
        // Before payment the status stays "trial", but the summary already carries the open order
        // as PendingCheckout.
        Assert.Equal(("trial", checkout.OrderId), (unpaid.Status, unpaid.PendingCheckout?.OrderId));

        // Only the server-side MarkOrderPaid moves the order to "paid". No client call in this
        // test does.
        fx.Server.MarkOrderPaid(checkout.OrderId);

        Assert.Equal("paid", (await Api.GetSubscriptionOrderStatusAsync(token, checkout.OrderId)).Status);
        var paid = await Api.GetSubscriptionSummaryAsync(token);
        Assert.Equal(("paid", 6), (paid.Status, paid.CurrentDeviceLimit));
        Assert.NotNull(paid.LatestReceipt?.ReceiptUrl);
    }

    // ---- support ----

    [Fact]
    public async Task Support_AMessageWithAnAttachmentIsSent_TheReplyIsUnreadUntilRead_AndTheModeIsSaved()
    {
        var (email, session) = await fx.SignUpAsync();
        var token = session.Tokens.AccessToken;

        // The four bytes are sent as the attachment content under the image/png type. Only the
        // attachment's name and type are checked later.
        await Api.PostSupportMessageAsync(token, "It does not connect.", "screen.png", "image/png", [0x89, 0x50, 0x4E, 0x47]);
        fx.Server.ReplyToSupport(email, "We are looking into it.");

        // With markAsRead false the call only peeks: the admin reply counts as one unread. It
        // stays unread until the call with true below, after which the final peek sees 0.
        Assert.Equal(1, (await Api.GetSupportMessagesAsync(token, markAsRead: false)).UnreadCount);
        var thread = await Api.GetSupportMessagesAsync(token, markAsRead: true);
        var attachment = Assert.Single(thread.Messages[0].Attachments);
        Assert.Equal(("screen.png", "image/png"), (attachment.FileName, attachment.MimeType));
        // Messages come oldest first: the user's own message, then the reply added by
        // ReplyToSupport.
        Assert.Equal(["user", "admin"], thread.Messages.Select(m => m.AuthorType));
        Assert.Equal(0, (await Api.GetSupportMessagesAsync(token, markAsRead: false)).UnreadCount);

        // The mode is checked twice, once in the update's response and once in a later thread
        // read. This shows it was stored and not just echoed.
        Assert.Equal(SupportNotificationMode.InApp, (await Api.UpdateSupportPreferencesAsync(token, SupportNotificationMode.InApp)).Mode);
        Assert.Equal(SupportNotificationMode.InApp, (await Api.GetSupportMessagesAsync(token, false)).Thread.NotificationMode);
    }

    // ---- notifications ----

    [Fact]
    public async Task Notifications_ListTheNewDevice_AndPreferencesAreSaved()
    {
        var (_, session) = await fx.SignUpAsync();
        var token = session.Tokens.AccessToken;
        await fx.PairAsync(token, "Phone");

        // Pairing "Phone" must produce exactly one notification, of type device_added, carrying
        // the new device's name.
        var notification = Assert.Single((await Api.GetNotificationsAsync(token)).Notifications);
        Assert.Equal(("device_added", "Phone"), (notification.Type, notification.DeviceName));

        var saved = await Api.UpdateNotificationPreferencesAsync(token, new NotificationPreferences { DeviceAddedEmail = false, SubscriptionExpiredEmail = true });
        var read = await Api.GetNotificationPreferencesAsync(token);
        // DeviceAddedInApp is not set in the object sent, yet the saved response is expected to
        // report it as true.
        Assert.Equal((false, true, true), (saved.DeviceAddedEmail, saved.SubscriptionExpiredEmail, saved.DeviceAddedInApp));
        Assert.Equal((false, true), (read.DeviceAddedEmail, read.SubscriptionExpiredEmail));
    }
}
