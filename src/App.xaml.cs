using Microsoft.UI.Xaml;

namespace PhoneAppBridge;

public partial class App : Application
{
    private Window? _window;

    public static BridgeService? Bridge { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        LocalSettings.MigratePersistentToDisk();
        Bridge = new BridgeService();
        _window = new MainWindow();
        _window.Activate();
    }
}
