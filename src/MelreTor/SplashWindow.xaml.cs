using System.Windows;
using System.Windows.Media.Animation;

namespace MelreTor;

/// <summary>
/// Borderless start-up window whose opacity fades in before the main window loads and fades out
/// once it is shown.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    public Task FadeInAsync(double seconds)
    {
        return AnimateOpacityAsync(1, seconds);
    }

    public Task FadeOutAsync(double seconds)
    {
        return AnimateOpacityAsync(0, seconds);
    }

    private Task AnimateOpacityAsync(double to, double seconds)
    {
        var completion = new TaskCompletionSource();
        var animation = new DoubleAnimation(to, TimeSpan.FromSeconds(seconds));
        animation.Completed += (_, _) => completion.TrySetResult();
        BeginAnimation(OpacityProperty, animation);
        return completion.Task;
    }
}
