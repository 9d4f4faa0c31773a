using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace LumaCast;

/// <summary>
/// Shortcut text such as "Ctrl+Shift+Alt+S" and the global hotkeys registered from it, which
/// fire while a game has focus.
/// </summary>
public static class Hotkeys
{
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint key, uint scanCode, byte[] keyState, [Out] char[] buffer, int size, uint flags, nint layout);

    public static string Format(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // Both digit rows are stored as the plain digit, so a chord reads the same whichever row
        // was pressed.
        parts.Add(key switch
        {
            >= Key.D0 and <= Key.D9 => $"{key - Key.D0}",
            >= Key.NumPad0 and <= Key.NumPad9 => $"{key - Key.NumPad0}",
            _ => key.ToString()
        });
        return string.Join("+", parts);
    }

    public static bool TryParse(string text, out uint modifiers, out uint key) =>
        Parse(text, out modifiers, out key) && key != 0;

    public static bool TryParseModifiers(string text, out uint modifiers) =>
        Parse(text, out modifiers, out var key) && key == 0 && modifiers != 0;

    public static bool TypesCharacter(string text)
    {
        // Windows only turns Ctrl+Alt into AltGr, so any chord without both never types through
        // it.
        if (!TryParse(text, out var modifiers, out var key) || (modifiers & 3) != 3) return false;
        var state = new byte[256];
        state[0x11] = state[0x12] = 0x80;
        if ((modifiers & 4) != 0) state[0x10] = 0x80;
        var layout = GetKeyboardLayout(0);
        var buffer = new char[8];
        // Flag 4 keeps the keyboard state untouched, so a dead key here can't change what the
        // user types next. A dead key (a negative count) also counts as typing.
        var count = ToUnicodeEx(key, MapVirtualKeyEx(key, 0, layout), state, buffer, buffer.Length, 4, layout);
        return count != 0 && !char.IsControl(buffer[0]);
    }

    public static void Listen(Window window, Action<int> pressed) =>
        HwndSource.FromHwnd(new WindowInteropHelper(window).Handle).AddHook((nint hwnd, int message, nint wParam, nint lParam, ref bool handled) =>
        {
            // WM_HOTKEY carries the id given to RegisterHotKey.
            if (message == 0x0312) { pressed((int)wParam); handled = true; }
            return 0;
        });

    // MOD_NOREPEAT stops a held chord from firing again and again.
    public static bool Register(Window window, int id, uint modifiers, uint key) =>
        RegisterHotKey(new WindowInteropHelper(window).Handle, id, modifiers | 0x4000, key);

    public static void Unregister(Window window, int id) =>
        UnregisterHotKey(new WindowInteropHelper(window).Handle, id);

    // Reads the modifiers and at most one key; key stays 0 for a text of modifiers alone.
    private static bool Parse(string text, out uint modifiers, out uint key)
    {
        modifiers = 0; key = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (var part in text.Split('+'))
        {
            uint flag = part switch { "Alt" => 1, "Ctrl" => 2, "Shift" => 4, "Win" => 8, _ => 0 };
            if (flag != 0) { modifiers |= flag; continue; }
            if (key != 0 || (key = VirtualKey(part)) == 0) return false;
        }
        return true;
    }

    private static uint VirtualKey(string name)
    {
        // Letters and digits are their own virtual-key codes. Digits must be caught here, because
        // Enum.TryParse would read "0" as the number 0, not as a key name.
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
        if (name.Length > 1 && name[0] == 'F' && int.TryParse(name[1..], out var number) && number is >= 1 and <= 24) return (uint)(0x70 + number - 1);
        return Enum.TryParse<Key>(name, out var key) ? (uint)KeyInterop.VirtualKeyFromKey(key) : 0;
    }
}
