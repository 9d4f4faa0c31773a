using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LumaCast;

/// <summary>
/// A short notice at the bottom right of the screen that takes no focus and closes itself.
/// </summary>
public static class Toast
{
    // Only touched on the UI thread; a new toast goes above the open ones instead of over them.
    private static readonly List<Window> open = [];

    // Engine threads and the dispatcher's error handler call this, so the window is always built
    // on the UI thread; without an application there is nowhere to show it.
    public static void Show(string message, NoticeKind kind) => Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        var color = kind switch
        {
            NoticeKind.Success => Color.FromRgb(169, 229, 200),
            NoticeKind.Failure => Color.FromRgb(236, 171, 174),
            NoticeKind.Quiet => Color.FromRgb(163, 180, 198),
            _ => Colors.White
        };
        var border = new Border
        {
            Width = 360, Padding = new(16, 12, 16, 12), BorderThickness = new(1), BorderBrush = new SolidColorBrush(color),
            Child = new TextBlock { Text = message, Foreground = new SolidColorBrush(color), FontFamily = new("Segoe UI"), FontSize = 13, TextWrapping = TextWrapping.Wrap }
        };
        // Measured before showing, so the window opens at its final place instead of jumping there.
        border.Measure(new Size(border.Width, double.PositiveInfinity));
        var area = SystemParameters.WorkArea;
        var toast = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true, ShowActivated = false, Focusable = false,
            Background = new SolidColorBrush(Color.FromRgb(20, 28, 41)), Content = border,
            Width = border.Width, Height = border.DesiredSize.Height, Left = area.Right - border.Width - 16
        };
        toast.Top = (open.Count == 0 ? area.Bottom - 16 : open.Min(window => window.Top) - 8) - toast.Height;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == NoticeKind.Failure ? 10 : 4) };
        timer.Tick += (_, _) => { timer.Stop(); toast.Close(); };
        toast.Closed += (_, _) => open.Remove(toast);
        open.Add(toast);
        toast.Show();
        timer.Start();
    });
}
