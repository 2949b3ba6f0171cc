/*
 * Builds and shows the launcher's modal update dialogs in code: a yes/no update prompt, a
 * mandatory update window that runs caller-supplied download work while showing progress, and a
 * retry-or-exit error box. Every dialog is assembled the same way from the shared helpers: a
 * borderless transparent window, a rounded border holding a vertical panel, header and body text
 * blocks, then a right-aligned row of buttons. Button handlers write captured local flags that the
 * method reads after the blocking ShowDialog returns. A LauncherLanguage of Turkish selects
 * Turkish text; any other value selects English.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;

namespace DalraVan;

internal static class LauncherStartupUpdateDialog
{
    /// <summary>
    /// Returns true only if the user clicked Update; closing the window any other way leaves the
    /// result false.
    /// </summary>
    public static bool ShowPrompt(
        LauncherLanguage language,
        string currentVersion,
        string newVersion,
        long packageBytes,
        bool mandatory,
        bool allowSkip = true)
    {
        var tr = language == LauncherLanguage.Turkish;
        // Converts bytes to mebibytes for display, e.g. 15,728,640 bytes becomes 15.0 MB.
        var downloadMb = packageBytes / 1_048_576.0;

        var window = CreateWindow(
            tr ? "RENSAVIA Başlatıcı Güncellemesi" : "DalraVan Update",
            470);

        var root = CreateRootPanel(window, out var border);
        AddHeader(root, tr ? "BAŞLATICI GÜNCELLEMESİ" : "LAUNCHER UPDATE");
        AddTitle(root, tr
            ? $"Sürüm {newVersion} hazır (kurulu: {currentVersion})."
            : $"Version {newVersion} is available (installed: {currentVersion}).");
        AddBody(root, tr
            ? $"İndirme boyutu: {downloadMb:F1} MB. Dosyalar imzalı manifest ile doğrulanır, SHA-256 kontrolü yapılır ve güncelleme sonrası başlatıcı yeniden açılır."
            : $"Download size: {downloadMb:F1} MB. Files are verified against the signed manifest with SHA-256, and the launcher restarts after the update.");

        // The mandatory note appears when the update is mandatory or skipping is disallowed, but
        // the Later button depends on allowSkip alone.
        if (mandatory || !allowSkip)
        {
            AddMandatoryNote(root, tr);
        }

        var buttons = CreateButtonsPanel();
        var accepted = false;

        var update = CreatePrimaryButton(tr ? "GÜNCELLE" : "UPDATE", 120);
        update.Click += (_, _) =>
        {
            accepted = true;
            window.DialogResult = true;
            window.Close();
        };
        buttons.Children.Add(update);

        if (allowSkip)
        {
            var later = CreateSecondaryButton(tr ? "DAHA SONRA" : "LATER", 120);
            later.Margin = new Thickness(8, 0, 0, 0);
            later.Click += (_, _) =>
            {
                accepted = false;
                window.DialogResult = false;
                window.Close();
            };
            buttons.Children.Add(later);
        }
        else
        {
            // Without a Later button, any close attempt that did not come from the Update button
            // is cancelled, so the window can only end by accepting.
            window.Closing += (_, e) =>
            {
                if (!accepted)
                {
                    e.Cancel = true;
                }
            };
        }

        root.Children.Add(buttons);
        border.Child = root;
        window.Content = border;

        // Blocks until the window closes; accepted has been set by then if Update was clicked.
        window.ShowDialog();
        return accepted;
    }

    /// <summary>
    /// Shows progress while a launcher self-update runs. Caller provides the async work.
    /// </summary>
    public static async Task<LauncherStartupUpdateOutcome> ShowUpdateWithProgressAsync(
        LauncherLanguage language,
        string currentVersion,
        string availableVersion,
        long packageBytes,
        Func<IProgress<LauncherDownloadProgress>, Action<string>?, Task<LauncherStartupUpdateOutcome>> runUpdateAsync)
    {
        // Only one Update button is offered, and the window cannot close while the work runs; the
        // caller's runUpdateAsync receives a progress sink and a status callback and produces the
        // outcome.
        var tr = language == LauncherLanguage.Turkish;

        var window = CreateWindow(
            tr ? "RENSAVIA Başlatıcı Güncellemesi" : "DalraVan Update",
            500);

        var root = CreateRootPanel(window, out var border);
        AddHeader(root, tr ? "BAŞLATICI GÜNCELLEMESİ" : "LAUNCHER UPDATE");
        AddTitle(root, tr
            ? $"Sürüm {availableVersion} hazır (kurulu: {currentVersion})."
            : $"Version {availableVersion} is available (installed: {currentVersion}).");
        AddBody(root, tr
            ? "Dosyalar imzalı manifest ile doğrulanır, SHA-256 kontrolü yapılır ve güncelleme sonrası başlatıcı yeniden açılır."
            : "Files are verified against the signed manifest with SHA-256, and the launcher restarts after the update.");
        AddMandatoryNote(root, tr);

        var statusText = new TextBlock
        {
            Text = tr ? "Güncellemeyi başlatmak için devam edin." : "Click update to continue.",
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xEB, 0xF1)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0, 0)
        };
        root.Children.Add(statusText);

        // Stays collapsed until Update is clicked or the first progress report arrives.
        var progressPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) };
        var progressBar = new ProgressBar
        {
            Height = 12,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            IsIndeterminate = packageBytes <= 0
        };
        progressPanel.Children.Add(progressBar);

        var progressDetail = new TextBlock
        {
            Text = "",
            Foreground = new SolidColorBrush(Color.FromRgb(0x96, 0xA0, 0xB2)),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };
        progressPanel.Children.Add(progressDetail);
        root.Children.Add(progressPanel);

        var buttons = CreateButtonsPanel();
        var accepted = false;
        var canClose = true;
        var completed = false;
        // The default outcome is returned if the user closes the window before starting the
        // update.
        var outcome = new LauncherStartupUpdateOutcome(false, false, "LauncherUpdateMandatoryRefused", null);

        var install = CreatePrimaryButton(tr ? "GÜNCELLE" : "UPDATE", 120);
        buttons.Children.Add(install);

        root.Children.Add(buttons);
        border.Child = root;
        window.Content = border;

        // Closing is allowed before Update is clicked and after the work finishes, and cancelled
        // in between.
        window.Closing += (_, e) =>
        {
            if (!canClose && !completed)
            {
                e.Cancel = true;
            }
        };

        // Continuations run asynchronously so that setting the result inside the click handler
        // does not run awaiting code inline.
        var tcs = new TaskCompletionSource<LauncherStartupUpdateOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

        // runUpdateAsync may call this from any thread, so off-thread calls are marshalled to the
        // window's dispatcher before the text block is touched.
        Action<string> updateStatus = text =>
        {
            if (window.Dispatcher.CheckAccess())
            {
                statusText.Text = text;
            }
            else
            {
                window.Dispatcher.Invoke(() => statusText.Text = text);
            }
        };

        // Declared before assignment so the lambda can call itself through the dispatcher when
        // invoked off the UI thread.
        Action<LauncherDownloadProgress> updateProgress = null!;
        updateProgress = p =>
        {
            if (!window.Dispatcher.CheckAccess())
            {
                window.Dispatcher.Invoke(() => updateProgress(p));
                return;
            }

            progressPanel.Visibility = Visibility.Visible;
            // Falls back to the advertised packageBytes when a report carries no total, and shows
            // only the downloaded amount if neither is known.
            var total = p.TotalBytes > 0 ? p.TotalBytes : packageBytes;
            if (total <= 0)
            {
                progressBar.IsIndeterminate = true;
                progressDetail.Text = tr
                    ? $"{FormatMb(p.DownloadedBytes)} indirildi"
                    : $"{FormatMb(p.DownloadedBytes)} downloaded";
            }
            else
            {
                progressBar.IsIndeterminate = false;
                // Clamped to 0–100; e.g. 5,242,880 of 20,971,520 bytes gives 25, shown as "25% -
                // 5.0 MB / 20.0 MB".
                var percent = Math.Max(0, Math.Min(100, p.DownloadedBytes * 100.0 / total));
                progressBar.Value = percent;
                progressDetail.Text = tr
                    ? $"%{percent:0} - {FormatMb(p.DownloadedBytes)} / {FormatMb(total)}"
                    : $"{percent:0}% - {FormatMb(p.DownloadedBytes)} / {FormatMb(total)}";
            }

            // Any Stage other than "Verifying" is shown as downloading.
            statusText.Text = p.Stage == "Verifying"
                ? (tr ? "Dosyalar doğrulanıyor..." : "Verifying files...")
                : (tr ? "Güncelleme indiriliyor..." : "Downloading update...");
        };

        install.Click += async (_, _) =>
        {
            // Ignores further clicks once the update has started.
            if (accepted)
            {
                return;
            }

            accepted = true;
            // Blocks closing from here until the finally block resets it.
            canClose = false;
            install.IsEnabled = false;
            progressPanel.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = packageBytes <= 0;

            updateStatus(tr ? "Güncelleme indiriliyor..." : "Downloading update...");
            progressDetail.Text = packageBytes > 0
                ? (tr
                    ? $"%0 - 0 MB / {FormatMb(packageBytes)}"
                    : $"0% - 0 MB / {FormatMb(packageBytes)}")
                : (tr ? "İndirme boyutu hesaplanıyor..." : "Calculating download size...");

            try
            {
                // Created on the UI thread inside the click handler, so Progress posts reports
                // back through that thread's synchronization context.
                var progress = new Progress<LauncherDownloadProgress>(updateProgress);
                outcome = await runUpdateAsync(progress, updateStatus).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A thrown exception becomes a failed outcome carrying the exception message as
                // its detail.
                outcome = new LauncherStartupUpdateOutcome(
                    false,
                    false,
                    "LauncherUpdateCheckFailed",
                    ex.Message);
            }
            finally
            {
                // Both flags are set before Close so the Closing handler lets the window go.
                completed = true;
                canClose = true;
                if (window.Dispatcher.CheckAccess())
                {
                    // A restarting outcome only closes the window; the result is read from outcome
                    // after ShowDialog instead of from tcs.
                    if (outcome.Restarting)
                    {
                        window.Close();
                    }
                    else
                    {
                        tcs.TrySetResult(outcome);
                        window.Close();
                    }
                }
                else
                {
                    window.Dispatcher.Invoke(() =>
                    {
                        if (outcome.Restarting)
                        {
                            window.Close();
                        }
                        else
                        {
                            tcs.TrySetResult(outcome);
                            window.Close();
                        }
                    });
                }
            }
        };

        // Blocks until the window is closed by the finally block or, before the update starts, by
        // the user.
        window.ShowDialog();

        // Not completed means the window was closed before the work finished, which only the
        // pre-click state permits.
        if (!completed)
        {
            return new LauncherStartupUpdateOutcome(false, false, "LauncherUpdateMandatoryRefused", null);
        }

        if (outcome.Restarting)
        {
            return outcome;
        }

        // For non-restarting outcomes the result was set just before the window closed, so this
        // completes immediately.
        return await tcs.Task.ConfigureAwait(true);
    }

    public static bool ShowRetryExit(
        LauncherLanguage language,
        string message,
        string messageKey,
        string? errorDetail)
    {
        var tr = language == LauncherLanguage.Turkish;
        var title = tr ? "RENSAVIA Başlatıcı Güncelleme Kontrolü" : "DalraVan Update Check";
        // A null message becomes empty text.
        var detail = (message ?? string.Empty).Trim();
        // The error detail is added under a blank line only when it is non-blank and, once
        // trimmed, differs ordinally from messageKey, so a detail that merely repeats the key is
        // not shown.
        if (!string.IsNullOrWhiteSpace(errorDetail) &&
            !string.Equals(errorDetail.Trim(), messageKey, StringComparison.Ordinal))
        {
            detail = $"{detail}{Environment.NewLine}{Environment.NewLine}{errorDetail.Trim()}";
        }

        var window = CreateWindow(title, 500);
        var root = CreateRootPanel(window, out var border);
        AddHeader(root, tr ? "GÜNCELLEME KONTROLÜ BAŞARISIZ" : "UPDATE CHECK FAILED");
        AddBody(root, detail, Color.FromRgb(0xE8, 0xEB, 0xF1), 14);

        var buttons = CreateButtonsPanel();
        var retry = false;

        var retryButton = CreatePrimaryButton(tr ? "YENİDEN DENE" : "RETRY", 130);
        retryButton.Click += (_, _) =>
        {
            retry = true;
            window.DialogResult = true;
            window.Close();
        };
        buttons.Children.Add(retryButton);

        var exitButton = CreateSecondaryButton(tr ? "ÇIKIŞ" : "EXIT", 120);
        exitButton.Margin = new Thickness(8, 0, 0, 0);
        exitButton.Click += (_, _) =>
        {
            retry = false;
            window.DialogResult = false;
            window.Close();
        };
        buttons.Children.Add(exitButton);

        root.Children.Add(buttons);
        border.Child = root;
        window.Content = border;

        window.ShowDialog();
        // True only for Retry; Exit or any other close returns false.
        return retry;
    }

    /// <summary>
    /// Applies the shared style to the given window, or to a new one when none is passed, and
    /// returns it.
    /// </summary>
    internal static Window CreateWindow(string title, double width, Window? window = null)
    {
        // A window passed in, such as a derived launcher window, gets the same style.
        window ??= new Window();
        window.Title = title;
        window.Width = width;
        // Width is fixed by the caller while height follows the content.
        window.SizeToContent = SizeToContent.Height;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowStyle = WindowStyle.None;
        window.Background = Brushes.Transparent;
        // Together with the transparent background and no window chrome, this lets the rounded
        // corners of the content border show through; it has to be set before the window is shown.
        window.AllowsTransparency = true;
        window.ShowInTaskbar = false;
        return window;
    }

    /// <summary>
    /// Returns an empty panel and, through border, the rounded frame; callers add their content to
    /// the panel, then set it as border.Child and the border as window.Content.
    /// </summary>
    internal static StackPanel CreateRootPanel(Window window, out Border border)
    {
        border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0E, 0x14)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x29, 0x30, 0x3C)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24)
        };
        return new StackPanel();
    }

    internal static void AddHeader(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(0xD9, 0x4D, 0x3F)),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        });
    }

    internal static void AddTitle(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF4, 0xF8)),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// Callers may override the default muted grey and 13-point size, as the retry dialog does.
    /// </summary>
    internal static void AddBody(StackPanel panel, string text, Color? color = null, double fontSize = 13)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(color ?? Color.FromRgb(0x96, 0xA0, 0xB2)),
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Margin = new Thickness(0, 10, 0, 0)
        });
    }

    private static void AddMandatoryNote(StackPanel panel, bool tr)
    {
        panel.Children.Add(new TextBlock
        {
            Text = tr
                ? "Bu güncelleme zorunludur. Tamamlanmadan giriş ekranına geçilemez."
                : "This update is mandatory. The login screen cannot be reached until it completes.",
            Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0x7A, 0x6D)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        });
    }

    /// <summary>
    /// Buttons added here line up from the right, so callers add the primary button first and give
    /// later ones a left margin.
    /// </summary>
    internal static StackPanel CreateButtonsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
    }

    /// <summary>
    /// Uses the same red as the header text.
    /// </summary>
    private static Button CreatePrimaryButton(string content, double width)
    {
        return new Button
        {
            Content = content,
            Width = width,
            Height = 38,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(0xD9, 0x4D, 0x3F)),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand
        };
    }

    internal static Button CreateSecondaryButton(string content, double width)
    {
        return new Button
        {
            Content = content,
            Width = width,
            Height = 38,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xEB, 0xF1)),
            Background = new SolidColorBrush(Color.FromRgb(0x25, 0x2C, 0x38)),
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// Formats bytes as mebibytes with one decimal in the current culture, e.g. 1,572,864 bytes
    /// gives "1.5 MB".
    /// </summary>
    private static string FormatMb(long bytes) => $"{bytes / 1_048_576.0:F1} MB";
}
