/*
 * Builds the whole settings dialog in code: a scrolling column of labelled controls filled from a
 * StudioSettings instance, above a fixed button bar. The values stay in the controls until Save is
 * clicked. Save then checks the inputs in order, stops at the first problem and shows its message
 * in the bar. Only when every check passes does it store the Twitch key, copy the control values
 * into the same settings object and set BandwidthTest. Cancel and closing leave the settings
 * object untouched.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace LumaCast;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Holds the checkbox state only after a successful Save; until then it stays false, whatever
    /// value the constructor received.
    /// </summary>
    public bool BandwidthTest { get; private set; }

    public SettingsWindow(StudioSettings settings, bool bandwidthTest)
    {
        Title = "LumaCast settings"; Width = 600;
        // The height is capped at the screen's work area so the window fits on short screens, and
        // the scroll viewer handles the overflow.
        Height = Math.Min(760, SystemParameters.WorkArea.Height); MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The native handle exists only from SourceInitialized on, so the display affinity can't
        // be applied any earlier.
        SourceInitialized += (_, _) => Desktop.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, 0x00000011);
        Background = new SolidColorBrush(Color.FromRgb(20, 28, 41)); Foreground = Brushes.White; FontFamily = new("Segoe UI");
        // Row 0 takes all spare height for the scrolling form, and row 1 sizes to the button bar
        // so Save and Cancel stay visible while scrolling.
        var grid = new Grid(); grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) }); grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); Content = grid;
        var stack = new StackPanel { Margin = new(24, 18, 24, 8) };
        grid.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // These helpers append to the stack, so the order of the calls below is the order on
        // screen.
        void Head(string title) => stack.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new(0, 16, 0, 2) });
        void Label(string title) => stack.Children.Add(new TextBlock { Text = title, Margin = new(0, 10, 0, 4), FontSize = 12 });
        void Hint(string title) => stack.Children.Add(new TextBlock { Text = title, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(163, 180, 198)), TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0) });

        Head("Twitch");
        // LoadKey returns an empty string when no key can be read, so the box simply starts empty.
        Label("Primary stream key"); var key = new PasswordBox { Password = Store.LoadKey() }; stack.Children.Add(key);
        var open = new Button { Content = "Open Twitch stream settings", Margin = new(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // A failure to open the browser is only logged; the dialog shows nothing.
        open.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("https://dashboard.twitch.tv/settings/stream") { UseShellExecute = true }); } catch (Exception exception) { Store.Log($"Open browser: {exception.Message}"); } };
        stack.Children.Add(open);
        var test = new CheckBox { Content = "Bandwidth test: connect without going public", IsChecked = bandwidthTest, Margin = new(0, 10, 0, 0) }; stack.Children.Add(test);
        Hint("Your key is encrypted for your Windows account. The test setting resets when LumaCast closes.");

        Head("Quality");
        Label("Resolution, always 30 fps"); var quality = new ComboBox { ItemsSource = Encoders.Qualities, SelectedItem = settings.Quality }; stack.Children.Add(quality);
        Hint("Auto starts low on shared graphics and at 720p on a dedicated GPU. Clips and recordings use the same picture as the stream. Lower it if the game slows down.");
        // A value of 0 or below means the resolution's default and shows as an empty box; for
        // example 4500 shows as "4500".
        Label("Bitrate in kbps, empty for the default of that resolution"); var bitrate = new TextBox { Text = settings.BitrateKbps <= 0 ? "" : $"{settings.BitrateKbps}" }; stack.Children.Add(bitrate);
        Hint("Twitch recommends at most 6000. Your upload needs to carry it.");
        // Any stored mode other than exactly "CPU compatibility" is shown as Auto, and Save writes
        // it back that way.
        Label("Encoder"); var encoder = new ComboBox { ItemsSource = new[] { "Auto", "CPU compatibility" }, SelectedItem = settings.EncoderMode == "CPU compatibility" ? "CPU compatibility" : "Auto" }; stack.Children.Add(encoder);
        Hint("Auto tests your GPU encoder and falls back to the CPU. CPU compatibility never uses the GPU encoder.");

        Head("Audio");
        Label("Desktop audio device"); var desktop = new ComboBox(); stack.Children.Add(desktop);
        Label("Microphone"); var mic = new ComboBox(); stack.Children.Add(mic);
        try
        {
            desktop.ItemsSource = AudioMixer.Devices(NAudio.CoreAudioApi.DataFlow.Render);
            mic.ItemsSource = AudioMixer.Devices(NAudio.CoreAudioApi.DataFlow.Capture);
            // If the saved device Id is not in the list, the first device is selected instead.
            desktop.SelectedItem = desktop.Items.Cast<AudioDevice>().FirstOrDefault(device => device.Id == settings.OutputDevice) ?? desktop.Items[0];
            mic.SelectedItem = mic.Items.Cast<AudioDevice>().FirstOrDefault(device => device.Id == settings.MicDevice) ?? mic.Items[0];
        }
        catch
        {
            // A bound ItemsSource must be cleared before Items can be edited directly. The
            // placeholders carry an empty Id, so Save stores "" for the device.
            desktop.ItemsSource = null; mic.ItemsSource = null;
            desktop.Items.Add(new AudioDevice("", "No audio device")); mic.Items.Add(new AudioDevice("", "No microphone"));
            desktop.SelectedIndex = 0; mic.SelectedIndex = 0;
        }

        Head("Capture and clips");
        var cursor = new CheckBox { Content = "Show the mouse pointer in captures", IsChecked = settings.CaptureCursor }; stack.Children.Add(cursor);
        var bufferLive = new CheckBox { Content = "Keep a clip buffer running while live", IsChecked = settings.BufferWhileLive }; stack.Children.Add(bufferLive);
        var sounds = new CheckBox { Content = "Play a short sound for clips and problems", IsChecked = settings.EventSounds }; stack.Children.Add(sounds);
        Hint("The sound is part of your desktop audio, so viewers can hear it when Desktop audio is on.");
        Label("Recording folder"); var folder = new TextBox { Text = settings.OutputFolder }; stack.Children.Add(folder);
        var chooseFolder = new Button { Content = "Choose folder", Margin = new(0, 7, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // The text changes only when the dialog returns true; cancelling keeps the previous
        // folder.
        chooseFolder.Click += (_, _) => { var dialog = new OpenFolderDialog { Title = "Recording folder" }; if (dialog.ShowDialog(this) == true) folder.Text = dialog.FolderName; };
        stack.Children.Add(chooseFolder);

        Head("Shortcuts");
        Hint("Click a box and press the keys. Backspace clears it. They work while your game has focus. Avoid plain Ctrl+Alt: on many keyboards that is AltGr.");
        // Hotkey is a local function declared further down; each call appends its own label and
        // box to the stack at this point.
        var saveClip = Hotkey("Save clip", settings.HotkeySaveClip);
        var buffer = Hotkey("Clip buffer on or off", settings.HotkeyBuffer);
        var breakKey = Hotkey("Quick break and back", settings.HotkeyBreak);
        Label("Scenes 1 to 9: these keys plus the number");
        var scenes = new ComboBox { ItemsSource = new[] { "Ctrl+Shift+Alt", "Ctrl+Shift", "Shift+Alt", "Off" }, SelectedItem = string.IsNullOrEmpty(settings.HotkeyScenes) ? "Off" : settings.HotkeyScenes };
        // A saved value that isn't one of the four options leaves SelectedItem null, so the first
        // option is used.
        if (scenes.SelectedItem is null) scenes.SelectedIndex = 0;
        stack.Children.Add(scenes);

        var buttons = new Border { Background = new SolidColorBrush(Color.FromRgb(14, 21, 32)), Padding = new(24, 10, 24, 10) };
        Grid.SetRow(buttons, 1); grid.Children.Add(buttons);
        var panel = new DockPanel(); buttons.Child = panel;
        var save = new Button { Content = "Save", Background = new SolidColorBrush(Color.FromRgb(169, 229, 200)), Foreground = Brushes.Black, MinWidth = 90, IsDefault = true };
        // Docked items are placed in the order they are added, so Save sits at the far right and
        // Cancel just left of it. The error text, added last, fills the remaining space.
        DockPanel.SetDock(save, Dock.Right);
        var cancel = new Button { Content = "Cancel", MinWidth = 80, Margin = new(8, 0, 8, 0), IsCancel = true };
        DockPanel.SetDock(cancel, Dock.Right);
        var error = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(236, 171, 174)), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(save); panel.Children.Add(cancel); panel.Children.Add(error);
        save.Click += (_, _) =>
        {
            try
            {
                // TwitchTarget runs before anything is written, so if it throws, nothing is saved
                // and its message appears in the error text.
                if (!string.IsNullOrWhiteSpace(key.Password)) Broadcast.TwitchTarget(key.Password, test.IsChecked == true);
                var parsedBitrate = 0;
                // Empty text keeps parsedBitrate at 0, meaning the default. "6000" passes, while
                // "abc" or "450" throw.
                if (!string.IsNullOrWhiteSpace(bitrate.Text) && (!int.TryParse(bitrate.Text.Trim(), out parsedBitrate) || parsedBitrate is < 500 or > 8000)) throw new ArgumentException("Bitrate needs a number from 500 to 8000, or leave it empty.");
                // "C:\Clips" passes; a relative "Clips" or an empty box is rejected.
                if (!Path.IsPathFullyQualified(folder.Text)) throw new ArgumentException("Choose a full path for the recording folder.");
                foreach (var box in new[] { saveClip, buffer, breakKey }) if (Hotkeys.TypesCharacter(box.Text)) throw new ArgumentException($"{box.Text} types a character with AltGr on this keyboard. Add Shift or pick another key.");
                // This can still throw, for example on a folder that can't be created. It runs
                // before the key is stored, so a failure here also saves nothing.
                Directory.CreateDirectory(folder.Text);
                // The key is written even when blank, which replaces any stored key.
                Store.SaveKey(key.Password);
                // The settings object is changed in place, and this window never calls Store.Save.
                settings.OutputDevice = (desktop.SelectedItem as AudioDevice)?.Id ?? "";
                settings.MicDevice = (mic.SelectedItem as AudioDevice)?.Id ?? "";
                settings.EncoderMode = encoder.SelectedItem as string ?? "Auto";
                settings.Quality = quality.SelectedItem as string ?? "Auto";
                settings.BitrateKbps = parsedBitrate;
                settings.OutputFolder = folder.Text;
                settings.CaptureCursor = cursor.IsChecked == true;
                settings.BufferWhileLive = bufferLive.IsChecked == true;
                settings.EventSounds = sounds.IsChecked == true;
                settings.HotkeySaveClip = saveClip.Text;
                settings.HotkeyBuffer = buffer.Text;
                settings.HotkeyBreak = breakKey.Text;
                var selectedScenes = scenes.SelectedItem as string ?? "";
                // "Off" is stored as an empty string, the same value the constructor maps back to
                // "Off".
                settings.HotkeyScenes = selectedScenes == "Off" ? "" : selectedScenes;
                BandwidthTest = test.IsChecked == true;
                // Setting DialogResult closes the dialog with a true result; on any exception the
                // window stays open with the message shown.
                DialogResult = true;
            }
            catch (Exception exception) { error.Text = exception.Message; }
        };

        // Creates a read-only box that records key combinations instead of text and adds it to the
        // stack below its label.
        TextBox Hotkey(string title, string value)
        {
            Label(title);
            var box = new TextBox { Text = value, IsReadOnly = true, IsReadOnlyCaretVisible = false };
            box.PreviewKeyDown += (_, e) =>
            {
                // Marking every key handled keeps typed characters out of the box; Tab below is
                // the only exception.
                e.Handled = true;
                // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
                var key = e.Key is Key.System ? e.SystemKey : e.Key;
                if (key is Key.Back or Key.Delete) { box.Text = ""; return; }
                // A lone modifier press changes nothing, so the box keeps its old text until a
                // non-modifier key arrives with it.
                if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin) return;
                // Leaving Tab unhandled keeps keyboard focus navigation working.
                if (key is Key.Tab) { e.Handled = false; return; }
                var modifiers = Keyboard.Modifiers;
                // A key with no modifier is ignored unless it is F1 to F24. For example, plain A
                // keeps the old text, plain F9 is accepted, and Ctrl+Shift+S is formatted by
                // Hotkeys.Format.
                box.Text = modifiers is ModifierKeys.None && key is not (>= Key.F1 and <= Key.F24) ? box.Text : Hotkeys.Format(modifiers, key);
            };
            stack.Children.Add(box);
            return box;
        }
    }
}
