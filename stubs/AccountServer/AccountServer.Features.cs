// Stand-in for the Clementine account server's subscription, support, notification and telemetry calls and its live
// channel (the part of the account API beside sign-in; see AccountServer.cs). Billing is a stand-in: no payment
// provider is reached, a checkout's order stays "pending", and only MarkOrderPaid, called in-process by a test, marks it
// paid (there is no HTTP route for it). Support replies come from ReplyToSupport (the support desk's side); a new device
// on an account raises a "device_added" notification. The live channel (WebSocket at /live) pushes
// support.message.created, notification.created and subscription.updated to the account's connections as they happen.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Clementine.Stubs.AccountServer;

public sealed partial class AccountServer
{
    public const string SupportEmail = "support@helpdesk.example";
    private const int MinDeviceLimit = 1, MaxDeviceLimit = 10, TrialDays = 7, PeriodDays = 30;
    private const int MonthlyBasePriceRub = 199, MonthlyLowestUnitPriceRub = 99, RubPerUsd = 90;
    private const double CryptoDiscountRate = 0.1;
    private const int MaxSupportMessageLength = 1000, MaxSupportAttachmentBytes = 1024 * 1024, MaxTelemetryBatch = 100;
    private static readonly JsonSerializerOptions LiveJson = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<User, AccountState> _accountStates = [];
    private readonly List<LiveConnection> _liveConnections = [];

    // ---- what only a test (or the operator) does, in-process ----

    /// <summary>The payment provider's confirmation: the order turns paid and its device limit applies.</summary>
    public void MarkOrderPaid(string orderId)
    {
        lock (_gate)
        {
            var (user, state) = _accountStates.First(p => p.Value.Orders.Any(o => o.Id == orderId));
            var order = state.Orders.Single(o => o.Id == orderId);
            var now = DateTimeOffset.UtcNow;
            state.PeriodEnd = (state.Paid && state.PeriodEnd > now ? state.PeriodEnd : now).AddDays(PeriodDays);
            (order.Status, state.Paid, state.DeviceLimit) = ("paid", true, order.DeviceLimit);
            Push(user, "subscription.updated", new { reason = "paid", orderId });
        }
    }

    /// <summary>The support desk answers the account's thread.</summary>
    public void ReplyToSupport(string email, string body)
    {
        lock (_gate)
            AddSupportMessage(FindUser(email) ?? throw new InvalidOperationException("Account was not found"), "admin", body, []);
    }

    /// <summary>Connection attempts the account has uploaded, in arrival order.</summary>
    public IReadOnlyList<JsonElement> ReceivedTelemetry(string email)
    {
        lock (_gate)
            return FindUser(email) is { } user ? State(user).Telemetry.ToList() : [];
    }

    /// <summary>Closes every open live connection, as a server restart would.</summary>
    public void DropLiveConnections()
    {
        lock (_gate)
            _liveConnections.ForEach(c => c.Outbox.Writer.TryComplete());
    }

    private void MapAccountFeatureRoutes()
    {
        _app.UseWebSockets();
        _app.Map("/live", (RequestDelegate)ServeLiveChannelAsync);
        _app.MapGet("/pay/{id}", () => "Clementine payment stand-in: nothing is charged here; the order stays pending.");
        _app.MapGet("/receipts/{id}", () => "Clementine receipt stand-in: no payment provider issued a receipt here.");
        MapFeature("GET", "subscription", (_, s) => Summary(s));
        MapFeature("GET", "subscription/quote", (r, s) => PriceOrder(RequireAdmin(s).User, r).View);
        MapFeature("POST", "subscription/checkout", (r, s) => Checkout(r, RequireAdmin(s)));
        MapFeature("GET", "subscription/orders/{id}", (r, s) => OrderView(
            State(s.User).Orders.FirstOrDefault(o => o.Id == r.Id) ?? throw new ApiError(404, "Order was not found")));
        MapFeature("GET", "support/messages", (r, s) => SupportThread(r, s));
        MapFeature("POST", "support/messages", (r, s) => PostSupportMessage(r, s));
        MapFeature("PUT", "support/preferences", (r, s) => SetSupportMode(r, s));
        MapFeature("GET", "notifications", (_, s) => new { notifications = State(s.User).Notifications.AsEnumerable().Reverse() });
        MapFeature("GET", "notifications/preferences", (_, s) => State(RequireAdmin(s).User).NotificationPreferences);
        MapFeature("PUT", "notifications/preferences", (r, s) => SaveNotificationPreferences(r, RequireAdmin(s)));
        MapFeature("POST", "telemetry/connections", (r, s) => ReceiveTelemetry(r, s));
    }

    /// <summary>Maps one bearer-authenticated JSON route whose body and query the handler reads itself.</summary>
    private void MapFeature(string method, string pattern, Func<FeatureRequest, Session, object> handler)
        => _app.MapMethods("/" + pattern, [method], async (HttpContext context) =>
        {
            var body = context.Request.HasJsonContentType() ? await context.Request.ReadFromJsonAsync<JsonElement>() : default;
            var request = new FeatureRequest(body, context.Request.Query, context.Request.RouteValues["id"] as string);
            lock (_gate)
                return Results.Json(handler(request, Authenticate(context.Request.Headers.Authorization.ToString())));
        });

    private AccountState State(User user)
        => _accountStates.TryGetValue(user, out var state) ? state : _accountStates[user] = new AccountState { PeriodEnd = user.CreatedAt.AddDays(TrialDays) };

    private int DeviceLimitOf(User user) => State(user).DeviceLimit;

    private string SubscriptionStatusOf(User user)
        => State(user) is var state && state.PeriodEnd <= DateTimeOffset.UtcNow ? "expired" : state.Paid ? "paid" : "trial";

    // ---- subscription and checkout ----

    private object Summary(Session s)
    {
        var state = State(s.User);
        var pending = state.Orders.LastOrDefault(o => o.Status == "pending");
        var paid = state.Orders.LastOrDefault(o => o.Status == "paid");
        return new
        {
            status = SubscriptionStatusOf(s.User), currentPeriodEnd = state.PeriodEnd, currentDeviceLimit = state.DeviceLimit,
            connectedDevicesCount = s.User.Devices.Count, currentDeviceId = s.Device.Id, devices = s.User.Devices.Select(d => DeviceView(d, s.Device)),
            billing = new
            {
                minDeviceLimit = MinDeviceLimit, maxDeviceLimit = MaxDeviceLimit, trialDeviceLimit = DeviceLimit, monthlyBasePriceRub = MonthlyBasePriceRub,
                monthlyLowestUnitPriceRub = MonthlyLowestUnitPriceRub, cryptoDiscountRate = CryptoDiscountRate, manualRenewalOnly = true
            },
            latestReceipt = paid is null ? null : new { receiptUrl = $"{BaseAddress}receipts/{paid.Id}" },
            pendingCheckout = pending is null ? null : OrderView(pending),
            allowedProviders = new[] { "yookassa", "heleket" },
            isAdmin = s.Device.Role == "admin"
        };
    }

    /// <summary>Prices a device limit: 199 ₽ for one device and 99 ₽ a further device per 30 days; crypto in USD, 10 % off.
    /// A paid account that raises its limit also pays the difference for the days left in its period.</summary>
    private Price PriceOrder(User user, FeatureRequest r)
    {
        var provider = r.Text("provider")?.ToLowerInvariant() switch
        {
            "card" or "yookassa" => "yookassa",
            "crypto" or "heleket" => "heleket",
            _ => throw new ApiError(400, "Invalid request body")
        };
        var currency = provider == "heleket" ? "USD" : "RUB";
        if (!int.TryParse(r.Text("deviceLimit"), out var limit) || limit is < MinDeviceLimit or > MaxDeviceLimit
            || !string.Equals(r.Text("currency"), currency, StringComparison.OrdinalIgnoreCase))
            throw new ApiError(400, "Invalid request body");

        var state = State(user);
        long ToMinor(double rub) => currency == "RUB" ? (long)Math.Round(rub * 100) : (long)Math.Round(rub * 100 / RubPerUsd * (1 - CryptoDiscountRate));
        static int MonthlyRub(int devices) => MonthlyBasePriceRub + (devices - 1) * MonthlyLowestUnitPriceRub;
        var monthly = ToMinor(MonthlyRub(limit));
        var upgrade = state.Paid && limit > state.DeviceLimit && state.PeriodEnd > DateTimeOffset.UtcNow;
        long? delta = upgrade
            ? ToMinor((MonthlyRub(limit) - MonthlyRub(state.DeviceLimit)) * (state.PeriodEnd - DateTimeOffset.UtcNow).TotalDays / PeriodDays)
            : null;
        var blockedReason = limit < user.Devices.Count ? "Device limit reached. Remove a device from your account first." : null;
        return new Price(limit, blockedReason, new
        {
            kind = upgrade ? "upgrade" : state.Paid ? "renewal" : "new", provider, displayCurrency = currency,
            displayAmountMinor = monthly + (delta ?? 0), displayMonthlyAmountMinor = monthly, displayUpgradeDeltaMinor = delta,
            appliesImmediately = upgrade || !state.Paid, blockedReason
        });
    }

    private object Checkout(FeatureRequest r, Session s)
    {
        var price = PriceOrder(s.User, r);
        if (price.BlockedReason is not null)
            throw new ApiError(409, price.BlockedReason);
        var order = new Order(Guid.NewGuid().ToString("N"), price.DeviceLimit);
        order.PaymentUrl = $"{BaseAddress}pay/{order.Id}";
        State(s.User).Orders.Add(order);
        return new { orderId = order.Id, paymentUrl = order.PaymentUrl, openMode = "browser" };
    }

    private static object OrderView(Order o) => new { orderId = o.Id, status = o.Status, paymentUrl = o.PaymentUrl, message = (string?)null };

    // ---- support thread ----

    private object SupportThread(FeatureRequest r, Session s)
    {
        var state = State(s.User);
        if (r.Text("markAsRead") == "true")
            state.Support.ForEach(m => m.Read = true);
        var unread = state.Support.Count(m => !m.Read);
        var last = state.Support.LastOrDefault();
        return new
        {
            supportEmail = SupportEmail, messages = state.Support.Select(m => SupportMessageView(s.User, m)), unreadCount = unread, conversation = new { },
            thread = new
            {
                id = s.User.Id, kind = "support", channel = "app", notificationMode = state.SupportMode, deviceName = s.Device.DeviceName,
                lastMessageAt = last?.CreatedAt, lastMessagePreview = last?.Body, unreadCount = unread
            }
        };
    }

    private object PostSupportMessage(FeatureRequest r, Session s)
    {
        var body = r.Text("body")?.Trim() ?? "";
        var attachments = new List<(string FileName, string MimeType, int Size)>();
        if (r.Body.TryGetProperty("attachment", out var attachment) && attachment.ValueKind == JsonValueKind.Object)
        {
            var bytes = attachment.GetProperty("bytes").GetBytesFromBase64();
            if (bytes.Length is 0 or > MaxSupportAttachmentBytes)
                throw new ApiError(400, "Invalid request body");
            attachments.Add((attachment.GetProperty("fileName").GetString()!, attachment.GetProperty("mimeType").GetString()!, bytes.Length));
        }
        if (body.Length == 0 && attachments.Count == 0)
            throw new ApiError(400, "Write a support message or attach a file.");
        if (body.Length > MaxSupportMessageLength)
            throw new ApiError(400, "Invalid request body");
        return new { message = AddSupportMessage(s.User, "user", body, attachments) };
    }

    private object AddSupportMessage(User user, string authorType, string body, List<(string FileName, string MimeType, int Size)> attachments)
    {
        var message = new SupportMessage(Guid.NewGuid().ToString("N"), authorType, body, DateTimeOffset.UtcNow, attachments) { Read = authorType == "user" };
        State(user).Support.Add(message);
        var view = SupportMessageView(user, message);
        Push(user, "support.message.created", new { message = view });
        return view;
    }

    private static object SupportMessageView(User user, SupportMessage m) => new
    {
        id = m.Id, threadId = user.Id, authorType = m.AuthorType, sourceType = "app", senderEmail = m.AuthorType == "admin" ? SupportEmail : user.Email,
        senderName = m.AuthorType == "admin" ? "Clementine support" : null, body = m.Body, createdAt = m.CreatedAt,
        attachments = m.Attachments.Select(a => new { fileName = a.FileName, mimeType = a.MimeType, sizeBytes = a.Size })
    };

    private object SetSupportMode(FeatureRequest r, Session s)
    {
        var mode = r.Text("mode");
        if (mode is not ("none" or "in_app" or "email" or "both"))
            throw new ApiError(400, "Invalid request body");
        State(s.User).SupportMode = mode;
        return new { mode, web = false };
    }

    // ---- notifications and telemetry ----

    /// <summary>Called when a device joins an account: its admins hear of it unless they switched the in-app alert off.</summary>
    private void OnDeviceAdded(User user, Device device)
    {
        var state = State(user);
        if (user.Devices.Count < 2 || !state.NotificationPreferences["deviceAddedInApp"])
            return;
        var notification = new
        {
            id = Guid.NewGuid().ToString("N"), type = "device_added", title = "New sign-in",
            body = $"Your account was just used on a new device: {device.DeviceName}.", createdAt = DateTimeOffset.UtcNow,
            deviceId = device.Id, deviceName = device.DeviceName
        };
        state.Notifications.Add(notification);
        Push(user, "notification.created", new { notification });
    }

    private object SaveNotificationPreferences(FeatureRequest r, Session s)
    {
        var preferences = State(s.User).NotificationPreferences;
        foreach (var name in preferences.Keys.ToList())
        {
            if (r.Body.ValueKind == JsonValueKind.Object && r.Body.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                preferences[name] = value.GetBoolean();
        }
        Push(s.User, "profile.updated", new { reason = "notification_preferences" });
        return preferences;
    }

    private object ReceiveTelemetry(FeatureRequest r, Session s)
    {
        if (r.Body.ValueKind != JsonValueKind.Object || !r.Body.TryGetProperty("attempts", out var attempts)
            || attempts.ValueKind != JsonValueKind.Array || attempts.GetArrayLength() > MaxTelemetryBatch)
            throw new ApiError(400, "Invalid request body");
        State(s.User).Telemetry.AddRange(attempts.EnumerateArray().Select(a => a.Clone()));
        return new { accepted = attempts.GetArrayLength() };
    }

    // ---- live channel ----

    private async Task ServeLiveChannelAsync(HttpContext context)
    {
        Session session;
        lock (_gate)
            session = Authenticate(context.Request.Headers.Authorization.ToString());
        if (!context.WebSockets.IsWebSocketRequest)
            throw new ApiError(400, "Invalid request body");

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var connection = new LiveConnection(session.User, Channel.CreateUnbounded<string>());
        lock (_gate)
            _liveConnections.Add(connection);
        connection.Outbox.Writer.TryWrite(LiveMessage("system.connected", new { }));
        var receiving = Task.Run(async () =>
        {
            try
            {
                var buffer = new byte[1024];
                while ((await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception) { /* the client went away */ }
            connection.Outbox.Writer.TryComplete();
        });
        try
        {
            await foreach (var message in connection.Outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, context.RequestAborted);
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
        }
        catch (Exception) { /* the client went away */ }
        finally
        {
            lock (_gate)
                _liveConnections.Remove(connection);
        }
        await receiving;
    }

    private void Push(User user, string type, object payload)
    {
        var message = LiveMessage(type, payload);
        foreach (var connection in _liveConnections.Where(c => c.User == user))
            connection.Outbox.Writer.TryWrite(message);
    }

    private static string LiveMessage(string type, object payload) => JsonSerializer.Serialize(new { type, payload }, LiveJson);

    private sealed record FeatureRequest(JsonElement Body, IQueryCollection Query, string? Id)
    {
        public string? Text(string name)
            => Query.TryGetValue(name, out var value) ? value.ToString()
                : Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var property)
                    ? property.ValueKind == JsonValueKind.String ? property.GetString() : property.GetRawText()
                    : null;
    }

    private sealed record Price(int DeviceLimit, string? BlockedReason, object View);

    private sealed record Order(string Id, int DeviceLimit)
    {
        public string Status { get; set; } = "pending";
        public string PaymentUrl { get; set; } = "";
    }

    private sealed record SupportMessage(string Id, string AuthorType, string Body, DateTimeOffset CreatedAt, List<(string FileName, string MimeType, int Size)> Attachments)
    {
        public bool Read { get; set; }
    }

    private sealed record LiveConnection(User User, Channel<string> Outbox);

    private sealed class AccountState
    {
        public int DeviceLimit { get; set; } = AccountServer.DeviceLimit;
        public bool Paid { get; set; }
        public DateTimeOffset PeriodEnd { get; set; }
        public List<Order> Orders { get; } = [];
        public List<SupportMessage> Support { get; } = [];
        public string SupportMode { get; set; } = "both";
        public List<object> Notifications { get; } = [];
        public List<JsonElement> Telemetry { get; } = [];
        public Dictionary<string, bool> NotificationPreferences { get; } = new()
        {
            ["subscriptionExpiringInApp"] = true, ["subscriptionExpiredInApp"] = true, ["subscriptionExpiringEmail"] = false,
            ["subscriptionExpiredEmail"] = false, ["subscriptionExpiringWeb"] = false, ["subscriptionExpiredWeb"] = false,
            ["deviceAddedInApp"] = true, ["deviceAddedEmail"] = true, ["deviceAddedWeb"] = false
        };
    }
}
