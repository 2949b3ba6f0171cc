using System.Windows;
using System.Windows.Controls;

namespace DalraVan;

/// <summary>
/// The first window at start-up; it shows what the launcher is doing until the login window
/// takes over. Built in code in LauncherStartupUpdateDialog's style.
/// </summary>
internal sealed class StartupSplashWindow : Window
{
    private readonly bool _turkish;
    private readonly TextBlock _statusText;

    public StartupSplashWindow(LauncherLanguage language)
    {
        _turkish = language == LauncherLanguage.Turkish;
        LauncherStartupUpdateDialog.CreateWindow(UiText.Get("WindowTitle", language), 420, this);

        var root = LauncherStartupUpdateDialog.CreateRootPanel(this, out var border);
        LauncherStartupUpdateDialog.AddHeader(root, UiText.Get("BrandRole", language));
        LauncherStartupUpdateDialog.AddTitle(root, UiText.Get("WindowTitle", language));
        LauncherStartupUpdateDialog.AddBody(root, string.Empty);
        _statusText = (TextBlock)root.Children[^1];
        root.Children.Add(new ProgressBar { Height = 6, IsIndeterminate = true, Margin = new Thickness(0, 16, 0, 0) });

        border.Child = root;
        Content = border;
    }

    public void SetStarting() => SetStatus(_turkish ? "Başlatıcı açılıyor..." : "Starting the launcher...");

    public void SetConnectingServer() => SetStatus(_turkish ? "Sunucu bağlantısı kuruluyor..." : "Connecting to server...");

    public void SetStatus(string text) => _statusText.Text = text;

    /// <summary>Closes the splash once the next window is on screen.</summary>
    public void CloseForHandoff() => Close();
}
