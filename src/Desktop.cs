using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace LumaCast;

/// <summary>
/// The windows that can be captured and the saved targets that find them again. A target keeps
/// process, class and title because window handles change each time a program starts.
/// </summary>
public static class Desktop
{
    private const int GwlExStyle = -20, WsExToolWindow = 0x80, DwmwaExtendedFrameBounds = 9, DwmwaCloaked = 14;

    public static bool IncludeOwnWindows { get; set; }

    public static List<(nint Handle, int X, string Process, string Class, string Title)> Windows()
    {
        var windows = new List<(nint Handle, int X, string Process, string Class, string Title)>();
        // One snapshot of all processes is cheaper than a lookup for each window.
        var names = new Dictionary<int, string>();
        foreach (var process in Process.GetProcesses())
            using (process) names[process.Id] = process.ProcessName;
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd) || (GetWindowLong(hwnd, GwlExStyle) & WsExToolWindow) != 0) return true;
            // Cloaked windows (other virtual desktops, suspended store apps) count as visible but
            // are not on screen.
            if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            var title = new StringBuilder(GetWindowTextLength(hwnd) + 1);
            GetWindowText(hwnd, title, title.Capacity);
            if (title.Length == 0) return true;
            GetWindowThreadProcessId(hwnd, out var processId);
            if (processId == Environment.ProcessId && !IncludeOwnWindows) return true;
            // A program started after the snapshot is listed next time.
            if (!names.TryGetValue((int)processId, out var name)) return true;
            var type = new StringBuilder(256);
            GetClassName(hwnd, type, type.Capacity);
            GetWindowRect(hwnd, out var bounds);
            windows.Add((hwnd, bounds.Left, name, type.ToString(), title.ToString()));
            return true;
        }, 0);
        return windows;
    }

    public static string Target((nint Handle, int X, string Process, string Class, string Title) window,
        List<(nint Handle, int X, string Process, string Class, string Title)> windows)
    {
        var target = $"App:{window.Process}|{window.Class}|{window.Title}";
        var twins = windows.Where(w => w.Process == window.Process && w.Class == window.Class && w.Title == window.Title)
            .OrderBy(w => w.X).ToList();
        return twins.Count > 1 ? target + "#" + (twins.FindIndex(w => w.Handle == window.Handle) + 1) : target;
    }

    public static nint Match(string target, List<(nint Handle, int X, string Process, string Class, string Title)> windows)
    {
        if (target.StartsWith("Window:", StringComparison.Ordinal))
            return windows.FirstOrDefault(w => w.Title == target[7..]).Handle;
        var parts = target.StartsWith("App:", StringComparison.Ordinal) ? target[4..].Split('|', 3) : [];
        if (parts.Length < 3) return 0;
        // Same process and class keep a capture when a program changes its title (a browser tab,
        // a game's map name).
        var same = windows.Where(w => w.Process == parts[0] && w.Class == parts[1]).OrderBy(w => w.X).ToList();
        var title = parts[2];
        var number = 1;
        var mark = title.LastIndexOf('#');
        // A title that itself ends in "#2" is taken whole while a window still has it.
        if (mark >= 0 && int.TryParse(title[(mark + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            && !same.Any(w => w.Title == title))
        {
            title = title[..mark];
            number = n;
        }
        var titled = same.Where(w => w.Title == title).ToList();
        var choices = titled.Count > 0 ? titled : same;
        return number >= 1 && number <= choices.Count ? choices[number - 1].Handle : 0;
    }

    public static bool IsWindowTarget(string target) =>
        target.StartsWith("Window:", StringComparison.Ordinal) || target.StartsWith("App:", StringComparison.Ordinal);

    public static Rectangle ClientCrop(nint hwnd, int width, int height)
    {
        var frame = new Rectangle(0, 0, width, height);
        // Windows.Graphics.Capture delivers the DWM frame bounds, which leave out the invisible
        // resize borders that GetWindowRect would include.
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out Rect bounds, Marshal.SizeOf<Rect>()) != 0
            || !GetClientRect(hwnd, out var client)) return frame;
        var origin = new Point();
        ClientToScreen(hwnd, ref origin);
        return Rectangle.Intersect(new Rectangle(origin.X - bounds.Left, origin.Y - bounds.Top, client.Right, client.Bottom), frame);
    }

    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    private delegate bool EnumWindowsProc(nint hwnd, nint parameter);

    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int count);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect bounds);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out Rect bounds);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref Point point);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Rect value, int size);
}
