/*
 * Holds the shared account-server fixture and the AuthApiService tests for sign-up, sign-in,
 * two-factor, password reset, token refresh, account changes and devices. AccountServerFixture
 * starts one server per collection, builds the client on its base address, and offers the
 * multi-step helpers the other test classes reuse: SignUpAsync (register, fetch code, verify),
 * SignInAsync (password plus emailed code) and PairAsync (start, approve, poll). One-time codes
 * are read straight from the server through LastCode, keyed by address and purpose. Error cases
 * assert on AuthApiException's StatusCode, Message and IsConnectivityFailure.
 */
using System.Net;
using System.Security.Cryptography;
using Clementine.Stubs.AccountServer;
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

/// <summary>One account server stand-in on a free loopback port, shared by the account test classes.</summary>
public sealed class AccountServerFixture : IAsyncLifetime
{
    /// <summary>
    /// One password for every account the fixture creates, so sign-in, reset and deletion tests can
    /// reuse it.
    /// </summary>
    public const string Password = "correct horse 1";

    /// <summary>
    /// Both are set in InitializeAsync, which xUnit runs before any test of the collection, so they
    /// are non-null whenever a test reads them.
    /// </summary>
    public AccountServer Server { get; private set; } = null!;
    public AuthApiService Api { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await AccountServer.StartAsync();
        Api = new AuthApiService(Server.BaseAddress);
    }

    /// <summary>
    /// The client is disposed before the server it points at.
    /// </summary>
    public async Task DisposeAsync()
    {
        Api.Dispose();
        await Server.DisposeAsync();
    }

    /// <summary>
    /// A GUID in N format gives 32 hex digits, so each call yields a new, unique address.
    /// </summary>
    public static string NewEmail() => $"{Guid.NewGuid():N}@example.test";

    /// <summary>
    /// 32 random bytes written as lower-case hex give a 64-character hardware id that is new on
    /// every call.
    /// </summary>
    public static string NewHwid() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>A loopback address whose port nothing listens on.</summary>
    public static Uri ClosedPortAddress() => new($"http://127.0.0.1:{XrayService.GetFreeLoopbackPort()}/");

    /// <summary>
    /// Registers, fetches the "verify" code the server issued for that email, and verifies it on a
    /// device named "Desktop". The device uses hwid if given, or a fresh one otherwise. Returns the
    /// email together with the signed-in session.
    /// </summary>
    public async Task<(string Email, AuthSessionResponse Session)> SignUpAsync(string? hwid = null)
    {
        var email = NewEmail();
        await Api.RegisterAsync(email, Password, "en");
        return (email, await Api.VerifyEmailAsync(email, Server.LastCode(email, "verify"), hwid ?? NewHwid(), "Desktop"));
    }

    /// <summary>
    /// Signs in on a device named "Laptop" with the password and the "admin-login" code. Only the
    /// emailed code is supplied, with the last two arguments null, which matches an account without
    /// two-factor.
    /// </summary>
    public async Task<AdminLoginCompleteResponse> SignInAsync(string email, string hwid)
    {
        var pending = await Api.StartAdminLoginAsync(email, Password, hwid, "Laptop");
        return await Api.CompleteAdminLoginAsync(pending.ChallengeId, Server.LastCode(email, "admin-login"), null, null);
    }

    /// <summary>
    /// The new device gets a fresh hwid. Its device code is polled once, after the given admin
    /// token approves the user code, and callers read the result as the approved device's session.
    /// </summary>
    public async Task<DevicePairingPollResponse> PairAsync(string adminAccessToken, string deviceName)
    {
        var start = await Api.StartDevicePairingAsync(NewHwid(), deviceName);
        await Api.ApproveDevicePairingAsync(adminAccessToken, start.UserCode);
        return await Api.PollDevicePairingAsync(start.DeviceCode);
    }
}

/// <summary>
/// Binds the "account server" name used by [Collection] attributes to AccountServerFixture. Every
/// class in that collection then shares one instance, and xUnit does not run them in parallel.
/// </summary>
[CollectionDefinition("account server")]
public sealed class AccountServerCollection : ICollectionFixture<AccountServerFixture>;

[Collection("account server")]
public sealed class AuthApiServiceTests(AccountServerFixture fx)
{
    private const string Password = AccountServerFixture.Password;
    private AuthApiService Api => fx.Api;

    // ---- sign-up and sign-in ----

    [Fact]
    public async Task Register_ResendCode_AndVerify_SignsThisDeviceInAsAdmin()
    {
        var email = AccountServerFixture.NewEmail();
        var pending = await Api.RegisterAsync(email, Password, "en");
        await Api.ResendVerificationCodeAsync(pending.Email, "en");

        var session = await Api.VerifyEmailAsync(pending.Email, fx.Server.LastCode(email, "verify"), AccountServerFixture.NewHwid(), "Desktop");

        // The first verified device of a new account is expected to be the admin device. The
        // issued tokens pass HasUsableAccessToken when stamped with the current time.
        Assert.NotNull(session.User.EmailVerifiedAt);
        Assert.True(session.User.IsAdminDevice);
        Assert.True(AuthSessionManager.HasUsableAccessToken(new AuthSessionSnapshot(session.User, session.Tokens.AccessToken, session.Tokens.RefreshToken, DateTimeOffset.UtcNow)));
        Assert.Equal(email, (await Api.GetCurrentUserAsync(session.Tokens.AccessToken)).User.Email);
    }

    [Fact]
    public async Task SignIn_WithPasswordAndEmailCode()
    {
        var (email, _) = await fx.SignUpAsync();

        var pending = await Api.StartAdminLoginAsync(email, Password, AccountServerFixture.NewHwid(), "Laptop");
        var done = await Api.CompleteAdminLoginAsync(pending.ChallengeId, fx.Server.LastCode(email, "admin-login"), null, null);

        // Without two-factor the challenge must use a method other than "totp", so the emailed
        // code completes it.
        Assert.NotEqual("totp", pending.VerificationMethod);
        Assert.Equal("authenticated", done.Status);
        Assert.True(done.User!.IsAdminDevice);
        Assert.NotEmpty(done.Tokens!.RefreshToken);
    }

    [Fact]
    public async Task TwoFactor_SetUp_SignInWithTotpOrRecoveryCode_ThenDisable()
    {
        var (email, session) = await fx.SignUpAsync();
        var access = session.Tokens.AccessToken;
        var setup = await Api.StartTwoFactorSetupAsync(access);
        // Setup is confirmed with a code computed from the returned secret at the current time.
        // Confirmation also returns the recovery codes used further down.
        var confirm = await Api.ConfirmTwoFactorSetupAsync(access, Totp.Compute(setup.Secret, DateTimeOffset.UtcNow));
        Assert.True(confirm.User.TwoFactorEnabled);
        Assert.Contains(setup.Secret, setup.OtpAuthUri);

        var laptop = AccountServerFixture.NewHwid();
        var pending = await Api.StartAdminLoginAsync(email, Password, laptop, "Laptop");
        Assert.Equal("totp", pending.VerificationMethod);
        // With two-factor on, the same login flow now reports "totp", and the code goes in the
        // third argument instead of the email code.
        Assert.Equal("authenticated", (await Api.CompleteAdminLoginAsync(pending.ChallengeId, null, Totp.Compute(setup.Secret, DateTimeOffset.UtcNow), null)).Status);

        // A recovery code goes in the fourth argument, and a new challenge is started for this
        // attempt.
        var recovery = confirm.RecoveryCodes[0];
        pending = await Api.StartAdminLoginAsync(email, Password, laptop, "Laptop");
        Assert.Equal("authenticated", (await Api.CompleteAdminLoginAsync(pending.ChallengeId, null, null, recovery)).Status);

        // Disabling is called with both the password and a current code.
        var disabled = await Api.DisableTwoFactorAsync(access, Password, Totp.Compute(setup.Secret, DateTimeOffset.UtcNow), null);
        Assert.False(disabled.User.TwoFactorEnabled);
    }

    [Fact]
    public async Task SignIn_PastTheAdminDeviceLimit_DemotesTheChosenAdmin()
    {
        var (email, first) = await fx.SignUpAsync();
        // Sign-up plus this sign-in makes two admin devices. The next sign-in from a third new
        // hwid reaches the limit, and its response lists both current admins.
        await fx.SignInAsync(email, AccountServerFixture.NewHwid());

        var limited = await fx.SignInAsync(email, AccountServerFixture.NewHwid());
        Assert.Equal("admin_limit_reached", limited.Status);
        Assert.Equal(2, limited.AdminDevices.Count);

        // The pending challenge is finished by demoting the sign-up device. After that, the device
        // appears in ConnectedDevices with IsAdmin false.
        var done = await Api.ResolveAdminLoginLimitAsync(limited.ChallengeId!, first.User.CurrentDeviceId!, "demote");
        Assert.Equal("authenticated", done.Status);
        Assert.False(done.User!.ConnectedDevices.Single(d => d.Id == first.User.CurrentDeviceId).IsAdmin);
    }

    [Fact]
    public async Task ForgottenPassword_IsReplacedByTheNewOne()
    {
        var (email, _) = await fx.SignUpAsync();

        var reset = await Api.StartPasswordResetAsync(email, "en");
        await Api.CompletePasswordResetAsync(reset.ChallengeId, fx.Server.LastCode(email, "password-reset"), "new password 2", null, null);

        // After the reset the old password must be refused with AuthApiException and the new one
        // accepted.
        await Assert.ThrowsAsync<AuthApiException>(() => Api.StartAdminLoginAsync(email, Password, AccountServerFixture.NewHwid(), "PC"));
        Assert.Equal(email, (await Api.StartAdminLoginAsync(email, "new password 2", AccountServerFixture.NewHwid(), "PC")).Email);
    }

    [Fact]
    public async Task Refresh_RotatesTheRefreshToken_AndSignOutRevokesIt()
    {
        var hwid = AccountServerFixture.NewHwid();
        var (_, session) = await fx.SignUpAsync(hwid);

        // Refreshing with the same hwid and device name issues a new refresh token, and the old
        // one is refused from then on.
        var refreshed = await Api.RefreshAsync(session.Tokens.RefreshToken, hwid, "Desktop");
        Assert.NotEqual(session.Tokens.RefreshToken, refreshed.Tokens.RefreshToken);
        await Assert.ThrowsAsync<AuthApiException>(() => Api.RefreshAsync(session.Tokens.RefreshToken, hwid, "Desktop"));

        // Logout revokes the current refresh token, so refreshing with it fails with 401.
        await Api.LogoutAsync(refreshed.Tokens.RefreshToken);
        var ex = await Assert.ThrowsAsync<AuthApiException>(() => Api.RefreshAsync(refreshed.Tokens.RefreshToken, hwid, "Desktop"));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    // ---- account ----

    [Fact]
    public async Task ChangeEmail_WithTheCodeSentToTheNewAddress()
    {
        var (_, session) = await fx.SignUpAsync();
        var next = AccountServerFixture.NewEmail();

        // The confirmation code is looked up under the new address, with the "email-change"
        // purpose.
        var pending = await Api.StartEmailChangeAsync(session.Tokens.AccessToken, next, Password, null, null);
        var changed = await Api.CompleteEmailChangeAsync(session.Tokens.AccessToken, pending.ChallengeId, fx.Server.LastCode(next, "email-change"));

        Assert.Equal(next, changed.User.Email);
    }

    [Fact]
    public async Task ChangeRegion_ReturnsTheChosenRegion()
    {
        var (_, session) = await fx.SignUpAsync();

        var user = (await Api.ChangeRegionAsync(session.Tokens.AccessToken, "cn")).User;

        Assert.Equal("cn", user.Region);
    }

    [Fact]
    public async Task DeleteAccount_EndsItsSessions()
    {
        var (_, session) = await fx.SignUpAsync();

        // After deletion the access token that was valid before is rejected with 401.
        await Api.DeleteAccountAsync(session.Tokens.AccessToken, Password, null, null);

        var ex = await Assert.ThrowsAsync<AuthApiException>(() => Api.GetCurrentUserAsync(session.Tokens.AccessToken));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    // ---- devices ----

    [Fact]
    public async Task Pairing_NewDeviceJoinsAsMemberOnceAnAdminApprovesItsCode()
    {
        var (_, admin) = await fx.SignUpAsync();
        var start = await Api.StartDevicePairingAsync(AccountServerFixture.NewHwid(), "Tablet");
        // Before approval a poll reports "pending". LookupDevicePairingAsync lets the admin see
        // the requested device name from the short user code.
        Assert.Equal("pending", (await Api.PollDevicePairingAsync(start.DeviceCode)).Status);

        Assert.Equal("Tablet", (await Api.LookupDevicePairingAsync(admin.Tokens.AccessToken, start.UserCode)).DeviceName);
        await Api.ApproveDevicePairingAsync(admin.Tokens.AccessToken, start.UserCode);
        var poll = await Api.PollDevicePairingAsync(start.DeviceCode);

        Assert.Equal("approved", poll.Status);
        // The approved device joins the admin's account (same user id) but is not an admin device,
        // and it gets its own tokens.
        Assert.Equal(admin.User.Id, poll.User!.Id);
        Assert.False(poll.User.IsAdminDevice);
        Assert.NotEmpty(poll.Tokens!.AccessToken);
    }

    [Fact]
    public async Task Devices_PromotePastTheAdminLimit_Demote_AndRemove()
    {
        var (_, admin) = await fx.SignUpAsync();
        var access = admin.Tokens.AccessToken;
        var second = await fx.PairAsync(access, "Tablet");
        var third = await fx.PairAsync(access, "Phone");
        // The sign-up device plus Tablet make two admins. Promoting Phone then reports
        // admin_limit_reached and names Tablet as DemoteTargetDeviceId.
        Assert.Equal("promoted", (await Api.PromoteManagedDeviceAsync(access, second.User!.CurrentDeviceId!)).Status);

        var limited = await Api.PromoteManagedDeviceAsync(access, third.User!.CurrentDeviceId!);
        Assert.Equal("admin_limit_reached", limited.Status);
        Assert.Equal(second.User.CurrentDeviceId, limited.DemoteTargetDeviceId);
        await Api.DemoteManagedDeviceAsync(access, limited.DemoteTargetDeviceId!);
        // After that demotion, promoting Phone again with forceAdminLimit true is expected to
        // succeed.
        Assert.Equal("promoted", (await Api.PromoteManagedDeviceAsync(access, third.User.CurrentDeviceId!, forceAdminLimit: true)).Status);

        var removed = await Api.RemoveDeviceAsync(access, third.User.CurrentDeviceId!);
        Assert.Equal(third.User.CurrentDeviceId, removed.DeletedDeviceId);
        // Removing a device invalidates its access token, and the error message carries the
        // server's "no longer linked" text.
        var ex = await Assert.ThrowsAsync<AuthApiException>(() => Api.GetCurrentUserAsync(third.Tokens!.AccessToken));
        Assert.Contains("no longer linked", ex.Message);
    }

    // ---- error paths ----

    [Fact]
    public async Task ClosedPort_IsAConnectivityFailure()
    {
        // Nothing listens on the chosen loopback port, so the request fails before any HTTP
        // response. IsConnectivityFailure is set and StatusCode stays null.
        using var api = new AuthApiService(AccountServerFixture.ClosedPortAddress());

        var ex = await Assert.ThrowsAsync<AuthApiException>(() => api.GetCurrentUserAsync("token"));

        Assert.True(ex.IsConnectivityFailure);
        Assert.Null(ex.StatusCode);
    }
}
