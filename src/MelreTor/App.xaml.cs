using System.Windows;

namespace MelreTor;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Show splash screen
        var splash = new SplashWindow();
        splash.Show();

        // The three-second minimum starts before the fade-in, so the half-second fade counts
        // toward it rather than adding to it.
        var splashMinimumTimeTask = Task.Delay(3000);

        // Fade in splash screen
        await splash.FadeInAsync(0.5);

        // Open main window after splash screen fade in is complete
        var mainWindow = new MainWindow();
        // Assigned explicitly because the splash window was shown first and may otherwise have
        // become the application's main window.
        MainWindow = mainWindow;

        // Wait splash minimum time and initializing main window
        var mainWindowInitTask = mainWindow.InitializeForStartupAsync();
        await Task.WhenAll(splashMinimumTimeTask, mainWindowInitTask);

        // Show new main window
        mainWindow.Show();

        // Fade out splash screen
        await splash.FadeOutAsync(0.5);
        splash.Close();
    }
}
