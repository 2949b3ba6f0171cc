/*
 * Builds a progress window for a game's first install or update from LauncherStartupUpdateDialog's
 * helpers. It holds a header, a title, a status line, a progress bar, a detail line and a hidden
 * close button. The caller drives it through SetStatus, Report, SetError and SetSuccess. These
 * rewrite the status and detail lines and switch the bar between indeterminate and percentage
 * modes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalraVan;

/// <summary>
/// Shows a game's first install or update with its progress. Built in code in
/// LauncherStartupUpdateDialog's style.
/// </summary>
internal sealed class GameInstallWindow : Window
{
    private readonly LauncherLanguage _language;
    private readonly TextBlock _statusText;
    private readonly ProgressBar _progressBar = new() { Height = 12, Minimum = 0, Maximum = 100, IsIndeterminate = true, Margin = new Thickness(0, 14, 0, 0) };
    private readonly TextBlock _detailText;
    private readonly StackPanel _buttons = LauncherStartupUpdateDialog.CreateButtonsPanel();

    public GameInstallWindow(LauncherLanguage language, bool isFirstInstall, string gameDisplayName)
    {
        _language = language;
        LauncherStartupUpdateDialog.CreateWindow(UiText.Get("WindowTitle", language), 500, this);

        var root = LauncherStartupUpdateDialog.CreateRootPanel(this, out var border);
        LauncherStartupUpdateDialog.AddHeader(root, UiText.Get(isFirstInstall ? "FirstInstallLabel" : "UpdatingLabel", language));
        LauncherStartupUpdateDialog.AddTitle(root, UiText.Format(
            isFirstInstall ? "GameFirstInstallNotFoundHeading" : "GameUpdatingHeading", language, gameDisplayName));
        LauncherStartupUpdateDialog.AddBody(root, UiText.Get("DownloadingAndVerifying", language), Color.FromRgb(0xE8, 0xEB, 0xF1));
        // AddBody appends its TextBlock as the last child, so the last child is kept as the status
        // line later calls rewrite; the detail line is taken the same way below.
        _statusText = (TextBlock)root.Children[^1];
        root.Children.Add(_progressBar);
        LauncherStartupUpdateDialog.AddBody(root, string.Empty, fontSize: 12);
        _detailText = (TextBlock)root.Children[^1];

        // The row starts hidden; only SetError makes it visible, so the close button shows only
        // after an error.
        _buttons.Visibility = Visibility.Collapsed;
        var close = LauncherStartupUpdateDialog.CreateSecondaryButton(language == LauncherLanguage.Turkish ? "KAPAT" : "CLOSE", 120);
        close.Click += (_, _) => Close();
        _buttons.Children.Add(close);
        root.Children.Add(_buttons);

        border.Child = root;
        Content = border;
    }

    public void SetStatus(string text) => _statusText.Text = text;

    public void Report(UpdateProgressReport report, string message)
    {
        _statusText.Text = message;
        // A total of zero or less keeps the bar indeterminate. Otherwise 52 428 800 of 104 857 600
        // bytes gives 50, and Clamp caps a count that overshoots the total at 100.
        _progressBar.IsIndeterminate = report.TotalBytes <= 0;
        _progressBar.Value = report.TotalBytes > 0
            ? Math.Clamp(report.DownloadedBytes * 100.0 / report.TotalBytes, 0, 100)
            : 0;
        // Bytes are divided by 1 048 576 before formatting, so 52 428 800 downloaded bytes are
        // passed as 50.0.
        _detailText.Text = UiText.Format("DownloadedBytes", _language, report.DownloadedBytes / 1_048_576.0) + "  " +
            UiText.Format("FileProgress", _language, report.CompletedFiles, report.TotalFiles);
    }

    /// <summary>The window stays open with the error until the player closes it.</summary>
    public void SetError(string message, string? detail)
    {
        _statusText.Text = message;
        _statusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0x7A, 0x6D));
        _detailText.Text = detail ?? string.Empty;
        _progressBar.IsIndeterminate = false;
        _buttons.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Unlike SetError this leaves the close button hidden.
    /// </summary>
    public void SetSuccess(string message)
    {
        _statusText.Text = message;
        _progressBar.IsIndeterminate = false;
        _progressBar.Value = 100;
    }
}
