using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using GeekMovies.Services;
using GeekMovies.Views;
using GeekMovies.Views.Dialogs;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace GeekMovies;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned in the constructor, so it is non-null by OnLaunched.
    /// </summary>
    public static ServiceProvider Services { get; private set; } = null!;


    public static Window? MainWindow { get; private set; }

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        InitializeComponent();
        var services = new ServiceCollection();
        services.AddSingleton<ApiService>();
        services.AddSingleton<AppConfig>();
        services.AddSingleton<UserSessionManager>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<MainWindow>();
        services.AddSingleton<HistoryService>();
        services.AddSingleton<UpdatePlayerService>();
        Services = services.BuildServiceProvider();

    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Singletons are created on first resolve, so the window is built here, not in the
        // constructor.
        MainWindow = Services.GetService<MainWindow>();

        MainWindow!.Activate();

        // Not awaited, so the player check runs alongside the version check.
        CheckAndRunUpdatePlayer();
        await CheckForUpdatesAsync();
    }

    private void CheckAndRunUpdatePlayer()
    {
        try
        {
            var updatePlayerService = Services.GetService<UpdatePlayerService>();
            if (updatePlayerService == null) return;

            // Runs on a thread pool thread and is not awaited, so CheckAndRun runs off the UI
            // thread; the catch below only covers resolving the service, not anything thrown
            // inside the task.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2000);
                updatePlayerService.CheckAndRun();
            });
        }
        catch (Exception)
        {
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var updateService = Services.GetService<UpdateService>();
            if (updateService == null) return;

            var updateInfo = await updateService.CheckForUpdatesAsync();
            if (updateInfo.IsUpdateAvailable && MainWindow?.Content != null)
            {
                var dialog = new UpdateDialog(updateService, updateInfo);
                // A WinUI 3 ContentDialog needs a XamlRoot before it can show, which is why
                // Content must be non-null above.
                dialog.XamlRoot = MainWindow.Content.XamlRoot;
                await dialog.ShowAsync();
                dialog.Dispose();
            }
        }
        catch (Exception)
        {
        }
    }
}
