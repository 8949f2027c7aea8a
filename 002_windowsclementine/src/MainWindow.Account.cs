using Microsoft.UI.Xaml.Controls;
using windows_clementine.Models;

namespace windows_clementine;

/// <summary>
/// Sign-in and account state: the auth screen shown, the pending sign-in steps, device pairing and the account region.
/// </summary>
public sealed partial class MainWindow
{
    private AuthScreen _authScreen = AuthScreen.SignIn;
    private bool _authStatusIsError;
    private bool _pendingAdminLoginRequiresTwoFactor;
    private bool _pendingAdminLoginTotpOnly;
    private bool _pendingPasswordResetRequiresTwoFactor;
    private CancellationTokenSource? _devicePairingPollCts;
    private string? _effectiveRegion;
    private string? _pendingRegionSelection;
    private bool _accountRegionSelectionArmed;
    private int _suppressAccountRegionSelectionChangedCount;

    private ComboBoxItem CreateAdminLimitDeviceComboItem(AuthConnectedDevice device)
    {
        return new ComboBoxItem
        {
            Content = BuildAdminDeviceLabel(device),
            Tag = device.Id
        };
    }
}
