#pragma warning disable CA1416
namespace TransportMauiApp.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Initializes the singleton instance of the Application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Loads the markup from App.xaml. It has to run before anything that App.xaml declares is
        // used.
        InitializeComponent();
    }

    /// <summary>
    /// The WinUI host hands startup to the shared MauiProgram, so every platform builds the app the
    /// same way.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
