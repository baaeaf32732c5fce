/*
 * Shows a borderless, always-on-top card in the bottom-right of the work area on its own WPF
 * Application, and blocks the caller until the card closes. The two public entry points pick the
 * card's content through factory methods: one for an available update, and one that switches on
 * the licence notice to choose the pill, text and buttons. The constructor builds the visual tree
 * in code and starts a dispatcher timer that closes the card after the stay time; the timer pauses
 * while the mouse is over the card. Every button runs its action and then closes the card. An
 * action either starts this program again with a switch or opens a web page, and any failure is
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DesignPreviewer.Licensing;

namespace DesignPreviewer.Preferences;

/// A small card, bottom right, that closes on its own.
internal sealed class NoticeWindow : Window
{
    /// <summary>
    /// Gap between the card and the work-area edges; Build also reuses it as the layout's top
    /// padding.
    /// </summary>
    private const double EdgeMargin = 16;
    /// <summary>
    /// Auto-close delay. Because Stop followed by Start restarts the interval, the full delay
    /// counts again each time the mouse leaves.
    /// </summary>
    private static readonly TimeSpan Stay = TimeSpan.FromSeconds(45);

    private const string Site = "https://vendor.example";
    private const string RenewUrl = Site + "/dashboard?utm_source=app&utm_medium=reminder&utm_campaign=yearly-ended";

    /// <summary>
    /// The campaign value goes into the query ahead of the fragment, so BuyUrl("trial-ended") ends
    /// in campaign=trial-ended#pricing.
    /// </summary>
    private static string BuyUrl(string campaign) => Site + $"/?utm_source=app&utm_medium=reminder&utm_campaign={campaign}#pricing";

    /// <summary>
    /// Arguments follow the record's order of text, fill, ink and edge; the hex strings are parsed
    /// only when Build turns them into brushes.
    /// </summary>
    private static readonly Pill UpdatePill = new("Update available", "#E9FBF1", "#0C6544", "#CDF3E0");
    private static readonly Pill TrialPill = new("Free trial", "#FDF3E1", "#8A5A17", "#F3DDB3");

    /// <summary>
    /// A method rather than a field because both ended cards share these colours and differ only in
    /// the label.
    /// </summary>
    private static Pill EndedPill(string text) => new(text, "#FEF3F2", "#B42318", "#FECDCA");

    /// <summary>
    /// Parsed once, on first use of the class, and shared by every button. It draws a rounded
    /// border bound to the button's Background, BorderBrush and Padding, so the values MakeButton
    /// sets show through; it has no hover or pressed triggers.
    /// </summary>
    private static readonly ControlTemplate ButtonShape = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
        "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='10'>" +
        "<ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>");

    /// <summary>
    /// Created in the constructor and stopped in OnClosed.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// Shows the card and waits until it closes.
    public static void ShowAndWait(AvailableUpdate update, Version current) =>
        Run(ForUpdate(update, current));

    /// <summary>
    /// Blocks the same way as the update overload; the notice value selects the card.
    /// </summary>
    public static void ShowAndWait(LicenseNotice notice, LicenseStatus status) =>
        Run(ForLicence(notice, status));

    /// <summary>
    /// Creates a new Application with the card as its main window, so Application.Run returns only once the
    /// card closes. WPF allows only one Application per AppDomain, so this can run once per
    /// process, on an STA thread.
    /// </summary>
    private static void Run(NoticeWindow window)
    {
        new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(window);
    }

    private static NoticeWindow ForUpdate(AvailableUpdate update, Version current) =>
        new("Design Previewer update", UpdatePill,
            $"Design Previewer {update.Version} is available",
            $"You have {current.ToString(3)}. Updating takes about a minute.",
            [new CardButton("Update now", Primary: true, Click: () => OpenThisProgram(App.UpdateNowArg)),
             new CardButton("Later", Primary: false, Click: static () => { })]);

    /// <summary>
    /// Trial ending and trial last day share one card and differ only in the campaign tag. Licence
    /// ended offers Renew and no serial entry, and every other value falls through to the
    /// trial-ended card.
    /// </summary>
    private static NoticeWindow ForLicence(LicenseNotice notice, LicenseStatus status)
    {
        CardButton Buy(string campaign) => new("Buy now", Primary: true, Click: () => OpenInBrowser(BuyUrl(campaign)));
        CardButton EnterSerial() => new("Enter serial", Primary: false, Click: () => OpenThisProgram(App.EnterSerialArg));
        CardButton Later() => new("Later", Primary: false, Click: static () => { });

        return notice switch
        {
            LicenseNotice.TrialEnding or LicenseNotice.TrialLastDay => new(
                "Design Previewer licence", TrialPill,
                $"Your free trial ends in {LicenseReminder.TimeLeftText(status)}",
                "After that, Design Previewer stops making new thumbnails and previews. Buy a licence to keep them.",
                [Buy(notice == LicenseNotice.TrialLastDay ? "trial-last-day" : "trial-ending"), EnterSerial(), Later()]),

            LicenseNotice.LicenseEnded => new(
                "Design Previewer licence", EndedPill("Licence ended"),
                "Your yearly licence has ended",
                "New thumbnails and previews are paused. Renew it and they come back on by themselves, on the same serial.",
                [new CardButton("Renew", Primary: true, Click: () => OpenInBrowser(RenewUrl)), Later()]),

            _ => new(
                "Design Previewer licence", EndedPill("Trial ended"),
                "Your free trial has ended",
                "Design Previewer is no longer making new thumbnails and previews. Buy a licence to turn them back on.",
                [Buy("trial-ended"), EnterSerial(), Later()]),
        };
    }

    private NoticeWindow(string windowTitle, Pill pill, string heading, string body, IReadOnlyList<CardButton> buttons)
    {
        _timer = new DispatcherTimer { Interval = Stay };

        Title = windowTitle;
        // Three buttons need more room, so the card widens from 380 to 404 and Build makes the
        // buttons compact using the same count.
        Width = buttons.Count > 2 ? 404 : 380;
        // The height follows the wrapped text, so it is known only after layout.
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // The card appears without taking focus from the window the user is in.
        ShowActivated = false;
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Content = Build(pill, heading, body, buttons);

        // Placement waits for Loaded because ActualWidth and ActualHeight are zero before the
        // first layout pass.
        Loaded += (_, _) => PlaceInCorner();
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) => _timer.Start();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // The timer is the only thing that closes the card unprompted; buttons and Escape close it
        // directly.
        _timer.Tick += (_, _) => Close();
        _timer.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopped so that no tick fires against a window that has already closed.
        _timer.Stop();
        base.OnClosed(e);
    }

    private void PlaceInCorner()
    {
        var work = SystemParameters.WorkArea;
        // With a work area ending at x 1920 and a width of 380, Left = 1920 − 380 − 16 = 1524; Top
        // is found the same way from the height.
        Left = work.Right - ActualWidth - EdgeMargin;
        Top = work.Bottom - ActualHeight - EdgeMargin;
    }

    private UIElement Build(Pill pill, string heading, string body, IReadOnlyList<CardButton> buttons)
    {
        var title = new TextBlock
        {
            Text = heading,
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
            FontSize = 15.5,
            FontWeight = FontWeights.Bold,
            Foreground = SolidBrush("#0D1712"),
            Margin = new Thickness(0, 9, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        var text = new TextBlock
        {
            Text = body,
            FontSize = 13,
            Foreground = SolidBrush("#5F6662"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0),
        };
        foreach (var spec in buttons)
        {
            var button = MakeButton(spec.Label, spec.Primary, compact: buttons.Count > 2);
            // The action runs before Close. The foreach variable is captured fresh on each pass,
            // so each button calls its own spec.
            button.Click += (_, _) => { spec.Click(); Close(); };
            row.Children.Add(button);
        }

        var pillBorder = new Border
        {
            Background = SolidBrush(pill.Fill),
            BorderBrush = SolidBrush(pill.Edge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = pill.Text,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = SolidBrush(pill.Ink),
            },
        };

        var column = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        column.Children.Add(pillBorder);
        column.Children.Add(title);
        column.Children.Add(text);
        column.Children.Add(row);

        var layout = new DockPanel { Margin = new Thickness(18, EdgeMargin, 18, 18) };
        // A null result leaves the icon out, and the else branch drops the column's left indent.
        if (AppIcon() is { } icon)
        {
            DockPanel.SetDock(icon, Dock.Left);
            layout.Children.Add(icon);
        }
        else
            column.Margin = new Thickness(0);     // No icon: the text keeps its place.
        layout.Children.Add(column);

        return new Border
        {
            BorderBrush = SolidBrush("#D4D4D4"),
            BorderThickness = new Thickness(1),
            Child = layout,
        };
    }

    /// Null when the icon cannot be had; the card shows without it.
    private static UIElement? AppIcon()
    {
        try
        {
            // Loading from the pack URI throws if the resource is absent, which the catch turns
            // into null.
            var source = new BitmapImage(new Uri("pack://application:,,,/DesignPreviewer-128.png"));
            return new Image { Source = source, Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Top };
        }
        catch
        {
            return null;
        }
    }

    private static Brush Gradient(string top, string bottom)
    {
        // An angle of 90 runs the gradient from top to bottom. Freezing makes the brush read-only
        // and lets it be shared without change tracking.
        var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), 90);
        brush.Freeze();
        return brush;
    }

    private static Button MakeButton(string label, bool primary, bool compact)
    {
        // Primary buttons use the gradient and others plain white. Both brushes are made once per
        // button and swapped by the mouse handlers below.
        var rest = primary ? Gradient("#189863", "#0C6544") : Brushes.White;
        var hover = primary ? Gradient("#1BAA6F", "#0E724D") : SolidBrush("#F6F6F6");
        var button = new Button
        {
            Content = label,
            Template = ButtonShape,
            MinWidth = compact ? 76 : 98,
            Padding = new Thickness(compact ? 13 : 15, 7, compact ? 13 : 15, 8),
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = primary ? Brushes.White : SolidBrush("#0D1712"),
            Background = rest,
            BorderBrush = SolidBrush(primary ? "#0C6544" : "#E5E5E5"),
            Cursor = Cursors.Hand,
            IsDefault = primary,
            FocusVisualStyle = null,
        };
        // The template has no trigger of its own, the button's background swaps here instead.
        button.MouseEnter += (_, _) => button.Background = hover;
        // Puts back the resting brush when the pointer leaves.
        button.MouseLeave += (_, _) => button.Background = rest;
        return button;
    }

    /// Runs this same program again with one of its own switches.
    private static void OpenThisProgram(string arg)
    {
        try
        {
            // ProcessPath can be null, and then the click does nothing. With UseShellExecute false
            // the executable itself is started with the switch.
            if (Environment.ProcessPath is not { } me) return;
            Process.Start(new ProcessStartInfo(me, arg) { UseShellExecute = false });
        }
        catch { }
    }

    private static void OpenInBrowser(string url)
    {
        // UseShellExecute true passes the URL to the shell, which opens it in the default browser.
        // A failure is swallowed, and the card still closes.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    private static SolidColorBrush SolidBrush(string hex)
    {
        // An unparsable hex string throws here, while the card is being built.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Ink is the label colour, and Edge the border colour.
    /// </summary>
    private sealed record Pill(string Text, string Fill, string Ink, string Edge);

    /// <summary>
    /// Click runs before the card closes; a no-op is enough for a button that only dismisses.
    /// </summary>
    private sealed record CardButton(string Label, bool Primary, Action Click);
}
