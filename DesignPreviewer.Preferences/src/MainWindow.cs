/*
 * The Preferences window, built in code as NoticeWindow is. It shows the licence status, takes a
 * serial and activates it online, and checks for an update and installs it in the app. The two
 * switches App passes on either focus the serial box or start the check and the install at once.
 * Network steps are awaited on the window's thread, so their answers are shown in the line of text
 * under each part, and the window closes once an installer has started.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Preferences;

/// <summary>The preferences: licence status, serial entry and updates.</summary>
internal sealed class MainWindow : Window
{
    private readonly TextBlock _licence = Line();
    private readonly TextBox _serial = new() { MinWidth = 280, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button _activate = MakeButton("Activate");
    private readonly TextBlock _activation = Line();
    private readonly Button _check = MakeButton("Check for updates");
    private readonly Button _install = MakeButton("Update now");
    private readonly ProgressBar _progress = new() { Height = 6, Maximum = 1, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _updateStatus = Line();

    /// <summary>
    /// Set by the last check; null until a newer build has been found.
    /// </summary>
    private AvailableUpdate? _available;

    /// <summary>
    /// The build this copy is, read from the assembly as UpdateCheckRunner reads it.
    /// </summary>
    private static Version CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public MainWindow(bool updateNow, bool enterSerial)
    {
        Title = "Design Previewer Preferences";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        _install.IsEnabled = false;
        Content = Build();
        ShowLicence();

        _activate.Click += async (_, _) => await ActivateAsync();
        _check.Click += async (_, _) => await CheckAsync();
        _install.Click += async (_, _) => await InstallAsync();

        Loaded += async (_, _) =>
        {
            if (enterSerial) _serial.Focus();
            if (updateNow && await CheckAsync()) await InstallAsync();
        };
    }

    private UIElement Build()
    {
        var layout = new StackPanel { Margin = new Thickness(20) };
        layout.Children.Add(Heading("Licence"));
        layout.Children.Add(_licence);
        layout.Children.Add(Row(_serial, _activate));
        layout.Children.Add(_activation);
        layout.Children.Add(Heading("Updates"));
        layout.Children.Add(Row(_check, _install));
        layout.Children.Add(_progress);
        layout.Children.Add(_updateStatus);
        return layout;
    }

    /// <summary>
    /// The trial's time left, the licence holder with serial and expiry, or that either has ended.
    /// </summary>
    private void ShowLicence()
    {
        var status = new LicenseService().GetStatus();
        _licence.Text = status.State switch
        {
            LicenseState.Activated => $"Licensed to {status.CustomerName}, serial {status.Serial}" +
                                      (status.ExpiresUtc is { } ends ? $", until {ends.LocalDateTime:d}." : "."),
            LicenseState.SubscriptionEnded => $"Your yearly licence (serial {status.Serial}) ended on {status.ExpiresUtc?.LocalDateTime:d}.",
            LicenseState.TrialActive => $"Free trial: {LicenseReminder.TimeLeftText(status)} left.",
            _ => "Your free trial has ended.",
        };
    }

    /// <summary>
    /// Activates the serial online and stores the token that comes back; a token the licence
    /// service refuses is reported as a bad token.
    /// </summary>
    private async Task ActivateAsync()
    {
        _activate.IsEnabled = false;
        _activation.Text = "Activating…";
        var result = await new ActivationClient().ActivateAsync(_serial.Text.Trim(), CancellationToken.None);
        if (result.IsSuccess && !new LicenseService().StoreActivatedToken(result.Token!, DateTimeOffset.UtcNow))
            result = new ActivationResult { Outcome = ActivationOutcome.BadToken };
        _activation.Text = result.DisplayMessage;
        _activate.IsEnabled = true;
        ShowLicence();
    }

    /// <summary>
    /// True when a newer build was found, which also enables Update now.
    /// </summary>
    private async Task<bool> CheckAsync()
    {
        _check.IsEnabled = false;
        _updateStatus.Text = "Checking for updates…";
        var result = await UpdateChecker.CheckAsync(CurrentVersion);
        _available = result.Update;
        _install.IsEnabled = _available is not null;
        _updateStatus.Text = result.Outcome switch
        {
            UpdateCheckOutcome.UpToDate => $"Design Previewer {CurrentVersion.ToString(3)} is up to date.",
            UpdateCheckOutcome.Failed => $"Could not check for updates: {result.FailureReason}",
            _ => $"Design Previewer {_available!.Version} is available. You have {CurrentVersion.ToString(3)}.",
        };
        _check.IsEnabled = true;
        return _available is not null;
    }

    /// <summary>
    /// Installs the update found by the last check, or opens its download page when it cannot be
    /// installed in the app.
    /// </summary>
    private async Task InstallAsync()
    {
        if (_available is not { } update) return;
        if (!update.CanInstallInApp)
        {
            OpenInBrowser(update.DownloadUrl);
            return;
        }

        _install.IsEnabled = _check.IsEnabled = false;
        _progress.Value = 0;
        _progress.Visibility = Visibility.Visible;
        _updateStatus.Text = $"Downloading Design Previewer {update.Version}…";
        // Progress is created on this thread, so its reports arrive here too.
        var result = await UpdateInstaller.DownloadAndRunAsync(update, new Progress<double>(done => _progress.Value = done));
        if (result.Outcome == UpdateInstallOutcome.Started)
        {
            // The installer replaces this program's files, so the window makes way for it.
            Close();
            return;
        }

        _progress.Visibility = Visibility.Collapsed;
        _updateStatus.Text = result.Outcome == UpdateInstallOutcome.Cancelled
            ? "The update was cancelled."
            : $"The update could not be installed: {result.Reason}";
        _install.IsEnabled = _check.IsEnabled = true;
    }

    private static void OpenInBrowser(string url)
    {
        // A failure is swallowed, as in NoticeWindow.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) };

    private static TextBlock Line() =>
        new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 0) };

    private static Button MakeButton(string label) =>
        new() { Content = label, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }
}
