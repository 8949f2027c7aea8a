using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppLifecycle;
using windows_clementine.Services;
using Windows.ApplicationModel.Activation;

namespace windows_clementine;

/// <summary>
/// The application, in code (no App.xaml): the control resources, the window, and the signals of the single-instance guard.
/// </summary>
public sealed partial class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _xamlMetadataProvider = CreateXamlMetadataProvider();
    private readonly object _signalLock = new();
    private MainWindow? _window;
    private bool _pendingActivation;
    private bool _pendingShutdown;

    public App()
    {
        UnhandledException += (_, e) => CrashReportService.Report(e.Exception, "Application.UnhandledException");
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => CrashReportService.Report(e.ExceptionObject as Exception, "AppDomain.UnhandledException");
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        AddAppResources();

        // The window shows itself, or stays in the tray on a silent start.
        var window = new MainWindow(Program.StartupLaunchRequested);
        window.AppClosed += (_, _) => Exit();

        bool shutdown, activation;
        lock (_signalLock)
        {
            _window = window;
            shutdown = _pendingShutdown;
            activation = _pendingActivation;
        }

        if (shutdown || activation)
        {
            HandlePrimaryInstanceSignal(shutdown);
        }

        Program.FlushPendingSingleInstanceSignals(this);
    }

    /// <summary>The keys the window and its controls read, on the WinUI styles.</summary>
    private void AddAppResources()
    {
        Resources["SegmentedModeButtonStyle"] = BasedOn(typeof(Button), "DefaultButtonStyle");
        Resources["SegmentedModeButtonActiveStyle"] = BasedOn(typeof(Button), "AccentButtonStyle");
        var capsule = BasedOn(typeof(Button), "AccentButtonStyle");
        capsule.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(16)));
        Resources["CapsulePrimaryButtonStyle"] = capsule;
        Resources["SettingsItemLabelTextStyle"] = BasedOn(typeof(TextBlock), "BodyStrongTextBlockStyle");
        Resources["SettingsItemDescriptionTextStyle"] = BasedOn(typeof(TextBlock), "CaptionTextBlockStyle");
        // Read by theme name (GetThemedBrush), so keyed "Light" and "Dark".
        Resources.ThemeDictionaries["Light"] = new ResourceDictionary
        {
            ["SupportDayDividerBackgroundBrush"] = new SolidColorBrush(ColorHelper.FromArgb(0x14, 0, 0, 0)),
            ["SupportDayDividerForegroundBrush"] = new SolidColorBrush(ColorHelper.FromArgb(0x9E, 0, 0, 0))
        };
        Resources.ThemeDictionaries["Dark"] = new ResourceDictionary
        {
            ["SupportDayDividerBackgroundBrush"] = new SolidColorBrush(ColorHelper.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)),
            ["SupportDayDividerForegroundBrush"] = new SolidColorBrush(ColorHelper.FromArgb(0xC8, 0xFF, 0xFF, 0xFF))
        };
    }

    private Style BasedOn(Type targetType, string styleKey) => new(targetType) { BasedOn = (Style)Resources[styleKey] };

    /// <summary>Called off the UI thread; a signal that comes before the window is replayed once it exists.</summary>
    public void HandlePrimaryInstanceSignal(bool requestShutdown)
    {
        MainWindow? window;
        lock (_signalLock)
        {
            window = _window;
            if (window == null)
            {
                _pendingShutdown |= requestShutdown;
                _pendingActivation = !_pendingShutdown;
                return;
            }
        }

        if (requestShutdown)
        {
            window.HandleExternalShutdownRequest();
        }
        else
        {
            window.HandleExternalActivationRequest();
        }
    }

    /// <summary>A launch redirected to this instance: as in Main, --shutdown quits and --startup signals nothing.</summary>
    public void HandleActivatedArguments(AppActivationArguments activationArguments)
    {
        var arguments = (activationArguments.Data as ILaunchActivatedEventArgs)?.Arguments ?? string.Empty;
        if (arguments.Contains("--shutdown", StringComparison.OrdinalIgnoreCase))
        {
            HandlePrimaryInstanceSignal(requestShutdown: true);
        }
        else if (!arguments.Contains("--startup", StringComparison.OrdinalIgnoreCase))
        {
            HandlePrimaryInstanceSignal(requestShutdown: false);
        }
    }

    /// <summary>What the XAML compiler's generated provider does first: the controls' pre-activation, then the provider.</summary>
    private static XamlControlsXamlMetaDataProvider CreateXamlMetadataProvider()
    {
        XamlControlsXamlMetaDataProvider.Initialize();
        return new XamlControlsXamlMetaDataProvider();
    }

    public IXamlType GetXamlType(Type type) => _xamlMetadataProvider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _xamlMetadataProvider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _xamlMetadataProvider.GetXmlnsDefinitions();
}
