using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LumaCast;

public sealed class MainWindow : Window
{
    // MessageBeep is what SystemSounds plays through; calling it here keeps the app's sources
    // building for the tests, which do not reference System.Windows.Extensions.
    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);
    const uint SoundAsterisk = 0x40, SoundHand = 0x10;

    readonly bool exitWhenShown;
    readonly StudioSettings settings;
    readonly Compositor compositor = new();
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    // Cancelled when the window closes, so a probe or an update download stops with it.
    readonly CancellationTokenSource closing = new();
    readonly TextBlock statusText = new() { TextWrapping = TextWrapping.Wrap }, healthText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 0, 8) };
    readonly ListBox sceneList = new(), layerList = new();
    readonly TextBox layerText = new() { Margin = new(0, 0, 0, 8) };
    readonly ComboBox picker = new() { Margin = new(0, 0, 0, 8) };
    readonly CheckBox fill, shown;
    readonly Button remove, liveButton, recordButton, bufferButton, breakButton;
    readonly Image preview = new() { Stretch = Stretch.Uniform };
    readonly ProgressBar desktopLevel, micLevel;
    bool bandwidthTest;
    Task<OutputProfile> probe;
    // The outputs that are on: the key while live, the file while recording, the buffer while
    // clips are kept. Each output starts the one Broadcast or changes the one that runs.
    string? liveKey, recordingPath;
    ReplayBuffer? buffer;
    bool onBreak;
    Broadcast? broadcast;
    CancellationTokenSource? stop;
    Task? run;
    // Set while the picker is refilled, so its selection changes then are not taken as choices.
    bool filling;
    // The last probe or engine message, shown again once a capture warning clears.
    string status = "";
    string? warning;

    Scene Active => settings.Scenes[settings.ActiveScene];
    Layer? Selected => layerList.SelectedIndex > 0 ? Active.Layers[layerList.SelectedIndex - 1] : null;
    // The capture entry sets the scene's capture; a Capture layer keeps its target in Path.
    string Target => Selected?.Path ?? Active.Capture;

    public MainWindow(bool exitWhenShown)
    {
        this.exitWhenShown = exitWhenShown;
        settings = Store.Load();
        if (Store.LoadWarning is { } loadWarning) Toast.Show(loadWarning, NoticeKind.Info);
        Compositor.CaptureCursor = settings.CaptureCursor;
        Title = "LumaCast"; Width = 1180; Height = Math.Min(760, SystemParameters.WorkArea.Height); MinWidth = 900; MinHeight = 520;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/LumaCast.ico"));
        var back = new SolidColorBrush(Color.FromRgb(20, 28, 41));
        var bar = new SolidColorBrush(Color.FromRgb(14, 21, 32));
        var hint = new SolidColorBrush(Color.FromRgb(163, 180, 198));
        var accent = new SolidColorBrush(Color.FromRgb(169, 229, 200));
        Background = back; Foreground = Brushes.White; FontFamily = new("Segoe UI");
        // The grid carries the background too, because SavePreview renders the content alone.
        var root = new Grid { Background = back };
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) root.RowDefinitions.Add(new() { Height = height });
        Content = root;

        void Place(Grid grid, UIElement element, int row, int column = 0) { Grid.SetRow(element, row); Grid.SetColumn(element, column); grid.Children.Add(element); }
        TextBlock Head(string title) => new() { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 6) };
        Button Command(string title, Action click, Panel panel)
        {
            var button = new Button { Content = title, Padding = new(12, 4, 12, 4), Margin = new(0, 0, 8, 8) };
            button.Click += (_, _) => click();
            panel.Children.Add(button);
            return button;
        }
        // The theme gives check boxes black text, which the dark background would hide.
        CheckBox Check(string title, bool value, Action<bool> changed)
        {
            var box = new CheckBox { Content = title, IsChecked = value, Foreground = Brushes.White, Margin = new(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
            // Click fires only for the user, so filling the editor does not save anything.
            box.Click += (_, _) => changed(box.IsChecked == true);
            return box;
        }

        var top = new Border { Background = bar, Padding = new(16, 10, 16, 2) };
        root.Children.Add(top);
        var topPanel = new DockPanel();
        top.Child = topPanel;
        healthText.Foreground = hint;
        DockPanel.SetDock(healthText, Dock.Right);
        topPanel.Children.Add(healthText);
        var tools = new WrapPanel();
        topPanel.Children.Add(tools);
        tools.Children.Add(new TextBlock { Text = "LumaCast", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 16, 8), VerticalAlignment = VerticalAlignment.Center });
        Command("Settings", OpenSettings, tools);
        Command("Import OBS scenes", ImportObs, tools);
        Command("Check for updates", () => CheckUpdates(true), tools);
        Command("Help", OpenHelp, tools);

        var body = new Grid { Margin = new(16) };
        Place(root, body, 1);
        body.ColumnDefinitions.Add(new() { Width = new GridLength(320) });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var left = new Grid { Margin = new(0, 0, 16, 0) };
        Place(body, left, 0);
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, new GridLength(1.5, GridUnitType.Star), GridLength.Auto })
            left.RowDefinitions.Add(new() { Height = height });
        Place(left, Head("Scenes"), 0);
        Place(left, sceneList, 1);
        var sceneTools = new WrapPanel { Margin = new(0, 8, 0, 8) };
        Place(left, sceneTools, 2);
        Command("Add scene", AddScene, sceneTools);
        Command("Delete scene", DeleteScene, sceneTools);
        Place(left, Head("Capture and layers"), 3);
        Place(left, layerList, 4);
        var editor = new StackPanel { Margin = new(0, 8, 0, 0) };
        Place(left, editor, 5);
        editor.Children.Add(picker);
        picker.DropDownOpened += (_, _) => FillPicker(true);
        picker.SelectionChanged += (_, _) => { if (!filling && picker.SelectedItem is ComboBoxItem { Tag: string target }) SetTarget(target); };
        fill = Check("Fill the frame", false, on => { Active.CaptureFill = on; Changed(); });
        editor.Children.Add(fill);
        editor.Children.Add(layerText);
        layerText.LostFocus += (_, _) => { if (Selected is { Kind: "Text" } layer) { layer.Text = layerText.Text; Changed(); } };
        shown = Check("Visible", true, on => { Selected!.Visible = on; Changed(); });
        editor.Children.Add(shown);
        remove = Command("Remove layer", RemoveLayer, editor);
        remove.HorizontalAlignment = HorizontalAlignment.Left;

        var right = new Grid();
        Place(body, right, 0, 1);
        foreach (var height in new[] { new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto }) right.RowDefinitions.Add(new() { Height = height });
        Place(right, new Border { Background = Brushes.Black, Child = preview }, 0);
        var outputs = new WrapPanel { Margin = new(0, 12, 0, 4) };
        Place(right, outputs, 1);
        liveButton = Command("Go live", ToggleLive, outputs);
        liveButton.Background = accent; liveButton.Foreground = Brushes.Black;
        recordButton = Command("Record", ToggleRecording, outputs);
        bufferButton = Command("Clip buffer on", ToggleBuffer, outputs);
        var seconds = new ComboBox { ItemsSource = new[] { 30, 60 }, SelectedItem = settings.ClipSeconds, ItemStringFormat = "{0} s", Margin = new(0, 0, 8, 8) };
        seconds.SelectionChanged += (_, _) => { settings.ClipSeconds = (int)seconds.SelectedItem; Store.Save(settings); };
        outputs.Children.Add(seconds);
        Command("Save clip", SaveClip, outputs);
        breakButton = Command("Quick break", ToggleBreak, outputs);

        var audio = new Grid();
        Place(right, audio, 2);
        foreach (var width in new[] { new GridLength(130), new GridLength(180), new GridLength(1, GridUnitType.Star) }) audio.ColumnDefinitions.Add(new() { Width = width });
        ProgressBar Channel(int row, CheckBox box, float volume, Action<float> moved)
        {
            audio.RowDefinitions.Add(new());
            // Snapping to twentieths makes a drag a few saves instead of one for each pixel.
            var slider = new Slider { Maximum = 1, Value = volume, TickFrequency = 0.05, IsSnapToTickEnabled = true, Margin = new(0, 0, 12, 8), VerticalAlignment = VerticalAlignment.Center };
            slider.ValueChanged += (_, e) => { moved((float)e.NewValue); Audio(); };
            var level = new ProgressBar { Maximum = 1, Height = 8, Foreground = accent, Margin = new(0, 0, 0, 8) };
            Place(audio, box, row); Place(audio, slider, row, 1); Place(audio, level, row, 2);
            return level;
        }
        desktopLevel = Channel(0, Check("Desktop audio", settings.DesktopAudio, on => { settings.DesktopAudio = on; Audio(); }), settings.DesktopVolume, value => settings.DesktopVolume = value);
        micLevel = Channel(1, Check("Microphone", settings.Microphone, on => { settings.Microphone = on; Audio(); }), settings.MicVolume, value => settings.MicVolume = value);

        var foot = new Border { Background = bar, Padding = new(16, 6, 16, 6), Child = statusText };
        Place(root, foot, 2);

        // The self-test finds these by name.
        NameScope.SetNameScope(this, new NameScope());
        RegisterName("StatusText", statusText);
        RegisterName("HealthText", healthText);
        RegisterName("LayerList", layerList);
        RegisterName("LayerText", layerText);

        sceneList.ItemsSource = settings.Scenes;
        // Selected before the handler is attached, so opening the editor saves nothing.
        sceneList.SelectedIndex = settings.ActiveScene;
        sceneList.SelectionChanged += (_, _) => ChooseScene();
        layerList.SelectionChanged += (_, _) => ShowEditor();
        ShowLayers();
        timer.Tick += (_, _) => ShowPreview();
        timer.Start();
        probe = ProbeEncoder();
        SourceInitialized += (_, _) =>
        {
            if (exitWhenShown) return;
            // Shortcuts need the window handle, which exists from here on.
            Hotkeys.Listen(this, OnHotkey);
            RegisterShortcuts();
            CheckUpdates(false);
        };
    }

    async Task<OutputProfile> ProbeEncoder()
    {
        var rig = await Task.Run(Rig.Detect);
        healthText.Text = rig.Gpu + " / " + rig.Threads + " CPU threads";
        var profile = await Task.Run(() => Encoders.Probe(rig, settings.EncoderMode, closing.Token, settings.Quality, settings.BitrateKbps));
        // A probe again after Settings leaves a running output's status alone.
        if (broadcast is null) Status("Ready / " + profile.Label);
        return profile;
    }

    void Status(string text)
    {
        status = text;
        if (warning is null) statusText.Text = text;
    }

    void ShowPreview()
    {
        using (var frame = broadcast is { } engine ? engine.ReadPreview() : compositor.Render(Active, 640, 360))
            if (frame is not null)
                preview.Source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, Compositor.Pixels(frame), frame.Width * 4);
        // A lost audio device is told the same way as a lost capture target.
        var now = broadcast is null ? compositor.Warning : broadcast.CaptureWarning ?? (broadcast.Mixer?.Warning is { Length: > 0 } audio ? audio : null);
        if (now != warning) statusText.Text = (warning = now) ?? status;
        desktopLevel.Value = broadcast?.Mixer?.DesktopPeak ?? 0;
        micLevel.Value = broadcast?.Mixer?.MicPeak ?? 0;
        // A recovered output builds a new mixer, so the break's mute is set again on each tick.
        if (broadcast?.Mixer is { } mixer) mixer.Muted = onBreak;
    }

    void ChooseScene()
    {
        // ShowScenes clears the selection for a moment; that pass changes nothing.
        if (sceneList.SelectedIndex < 0) return;
        settings.ActiveScene = sceneList.SelectedIndex;
        Store.Save(settings);
        if (broadcast is not null && !onBreak) broadcast.Scene = Active.Snapshot();
        ShowLayers();
    }

    // Shows the list again after scenes were added or removed; selecting the active scene saves
    // the profile and puts the scene on air.
    void ShowScenes()
    {
        sceneList.SelectedIndex = -1;
        sceneList.Items.Refresh();
        sceneList.SelectedIndex = settings.ActiveScene;
    }

    void AddScene()
    {
        settings.Scenes.Add(new Scene());
        settings.ActiveScene = settings.Scenes.Count - 1;
        ShowScenes();
    }

    void DeleteScene()
    {
        if (settings.Scenes.Count < 2) return;
        settings.Scenes.RemoveAt(settings.ActiveScene);
        settings.ActiveScene = Math.Min(settings.ActiveScene, settings.Scenes.Count - 1);
        ShowScenes();
    }

    // Entry 0 is the scene's capture, then one entry for each layer in order.
    void ShowLayers()
    {
        layerList.Items.Clear();
        for (var index = 0; index <= Active.Layers.Count; index++) layerList.Items.Add(new ListBoxItem { Content = Describe(index) });
        layerList.SelectedIndex = 0;
    }

    string Describe(int index)
    {
        if (index == 0) return "Capture: " + Active.Capture;
        var layer = Active.Layers[index - 1];
        var what = layer.Kind switch { "Text" => layer.Text, "Image" => Path.GetFileName(layer.Path), "Color" => layer.Color, _ => layer.Path };
        return layer.Kind + ": " + what + (layer.Visible ? "" : " (hidden)");
    }

    void ShowEditor()
    {
        var layer = Selected;
        picker.Visibility = Show(layerList.SelectedIndex == 0 || layer?.Kind == "Capture");
        fill.Visibility = Show(layerList.SelectedIndex == 0);
        layerText.Visibility = Show(layer?.Kind == "Text");
        shown.Visibility = remove.Visibility = Show(layer is not null);
        fill.IsChecked = Active.CaptureFill;
        layerText.Text = layer?.Text ?? "";
        shown.IsChecked = layer?.Visible;
        FillPicker(false);
    }

    static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    // Windows are listed only when the picker opens, because listing them calls into user32.
    void FillPicker(bool listWindows)
    {
        filling = true;
        picker.Items.Clear();
        picker.Items.Add(new ComboBoxItem { Content = "None", Tag = "None" });
        if (listWindows)
            try
            {
                var windows = Desktop.Windows();
                foreach (var window in windows) picker.Items.Add(new ComboBoxItem { Content = window.Process + " / " + window.Title, Tag = Desktop.Target(window, windows) });
            }
            catch (Exception error) { Store.Log("List windows: " + error.Message); }
        // A target whose window is closed stays listed under its saved text.
        var current = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == Target);
        if (current is null) picker.Items.Add(current = new ComboBoxItem { Content = Target, Tag = Target });
        picker.SelectedItem = current;
        filling = false;
    }

    void SetTarget(string target)
    {
        if (Selected is { } layer) layer.Path = target;
        else Active.Capture = target;
        Changed();
    }

    void RemoveLayer()
    {
        Active.Layers.RemoveAt(layerList.SelectedIndex - 1);
        ShowLayers();
        Changed();
    }

    // Every edit is saved at once, named in the list and, while an output runs, put on air.
    void Changed()
    {
        Store.Save(settings);
        if (broadcast is not null && !onBreak) broadcast.Scene = Active.Snapshot();
        if (layerList.SelectedItem is ListBoxItem item) item.Content = Describe(layerList.SelectedIndex);
    }

    void Audio()
    {
        Store.Save(settings);
        broadcast?.Mixer?.Apply(settings.DesktopAudio, settings.Microphone, settings.DesktopVolume, settings.MicVolume);
    }

    // Output buttons and shortcuts wait for the encoder probe, then change what is on and apply it
    // without another wait, so two presses cannot interleave.
    async void Toggle(Action change)
    {
        try
        {
            var profile = await probe;
            change();
            Apply(profile);
        }
        catch (Exception error) { Failed(error); }
    }

    void ToggleLive() => Toggle(() =>
    {
        if (liveKey is null)
        {
            var key = Store.LoadKey();
            if (key.Length == 0) { Toast.Show("Add your Twitch stream key in Settings to go live.", NoticeKind.Info); return; }
            // SetLive refuses a malformed key by throwing, so live is marked on only after it.
            broadcast?.SetLive(key, bandwidthTest);
            liveKey = key;
            if (settings.BufferWhileLive && buffer is null) { buffer = new ReplayBuffer(settings.ClipSeconds); broadcast?.SetReplay(buffer); }
        }
        else { liveKey = null; broadcast?.SetLive(null, false); }
    });

    void ToggleRecording() => Toggle(() =>
    {
        if (recordingPath is null)
        {
            Directory.CreateDirectory(settings.OutputFolder);
            recordingPath = Path.Combine(settings.OutputFolder, "Recording-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".mkv");
        }
        else recordingPath = null;
        broadcast?.SetRecording(recordingPath);
    });

    void ToggleBuffer() => Toggle(() =>
    {
        if (buffer is null) { buffer = new ReplayBuffer(settings.ClipSeconds); broadcast?.SetReplay(buffer); }
        else
        {
            var old = buffer;
            buffer = null;
            broadcast?.SetReplay(null);
            old.Dispose();
        }
    });

    async void SaveClip()
    {
        if (buffer is null) { Toast.Show("Turn the clip buffer on to save clips.", NoticeKind.Info); return; }
        try
        {
            var file = await buffer.SaveAsync(settings.OutputFolder);
            Toast.Show("Clip saved: " + Path.GetFileName(file), NoticeKind.Success);
            if (settings.EventSounds) MessageBeep(SoundAsterisk);
        }
        catch (Exception error) { Failed(error); }
    }

    void ToggleBreak()
    {
        onBreak = !onBreak;
        if (broadcast is not null)
        {
            broadcast.Scene = OnAir();
            if (broadcast.Mixer is { } mixer) mixer.Muted = onBreak;
        }
        Buttons();
    }

    // A break shows the scene named "Be right back", else the third starter scene.
    Scene OnAir() => (onBreak ? settings.Scenes.Find(scene => scene.Name == "Be right back") ?? (settings.Scenes.Count > 2 ? settings.Scenes[2] : Active) : Active).Snapshot();

    // One Broadcast serves every output: it starts with the first one turned on, and is cancelled
    // when the last one goes off. A running one was told about the change by the caller.
    void Apply(OutputProfile profile)
    {
        var any = liveKey is not null || recordingPath is not null || buffer is not null;
        if (broadcast is null && any)
        {
            var engine = broadcast = new Broadcast { Scene = OnAir(), PreviewEnabled = true };
            stop = new CancellationTokenSource();
            // Engine events come from its own threads; a stopped engine's messages are dropped.
            engine.Status += message => Dispatcher.InvokeAsync(() => { if (engine == broadcast) Status(message); });
            if (buffer is not null) engine.SetReplay(buffer);
            run = Watch(engine, profile, stop.Token);
        }
        else if (broadcast is not null && !any)
        {
            stop!.Cancel();
            broadcast = null;
            Status("Ready / " + profile.Label);
        }
        Buttons();
    }

    // Awaits a run; a run that fails or ends by itself takes its outputs with it.
    async Task Watch(Broadcast engine, OutputProfile profile, CancellationToken token)
    {
        try { await engine.RunAsync(settings, profile, liveKey, bandwidthTest, recordingPath, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { Failed(error); }
        if (engine != broadcast) return;
        broadcast = null;
        liveKey = recordingPath = null;
        buffer?.Dispose();
        buffer = null;
        Status("Ready / " + profile.Label);
        Buttons();
    }

    void Buttons()
    {
        liveButton.Content = liveKey is null ? "Go live" : "End stream";
        recordButton.Content = recordingPath is null ? "Record" : "Stop recording";
        bufferButton.Content = buffer is null ? "Clip buffer on" : "Clip buffer off";
        breakButton.Content = onBreak ? "Back" : "Quick break";
    }

    void Failed(Exception error)
    {
        // Engine errors can quote the stream address, which holds the key.
        var key = Store.LoadKey();
        Store.Log(Broadcast.Redact(error.ToString(), key));
        Toast.Show(Broadcast.Redact(error.Message, key), NoticeKind.Failure);
        if (settings.EventSounds) MessageBeep(SoundHand);
    }

    void OpenSettings()
    {
        var window = new SettingsWindow(settings, bandwidthTest) { Owner = this };
        if (window.ShowDialog() != true) return;
        Store.Save(settings);
        // Resolution, bitrate and encoder come from the probe, so the next output uses the new ones.
        probe = ProbeEncoder();
        bandwidthTest = window.BandwidthTest;
        Compositor.CaptureCursor = settings.CaptureCursor;
        if (!exitWhenShown) RegisterShortcuts();
    }

    void RegisterShortcuts()
    {
        foreach (var id in Enumerable.Range(1, 3).Concat(Enumerable.Range(11, 9))) Hotkeys.Unregister(this, id);
        // Windows refuses a chord another program holds; the toast names them so they can be
        // changed in Settings.
        var refused = new List<string>();
        string[] chords = [settings.HotkeySaveClip, settings.HotkeyBuffer, settings.HotkeyBreak];
        for (var id = 1; id <= 3; id++)
            if (Hotkeys.TryParse(chords[id - 1], out var modifiers, out var key) && !Hotkeys.Register(this, id, modifiers, key)) refused.Add(chords[id - 1]);
        if (Hotkeys.TryParseModifiers(settings.HotkeyScenes, out var sceneModifiers))
            for (var n = 1; n <= 9; n++)
                if (!Hotkeys.Register(this, 10 + n, sceneModifiers, (uint)('0' + n))) refused.Add(settings.HotkeyScenes + "+" + n);
        if (refused.Count > 0) Toast.Show("Another program uses " + string.Join(", ", refused) + ". Choose other shortcuts in Settings.", NoticeKind.Info);
    }

    void OnHotkey(int id)
    {
        if (id == 1) SaveClip();
        else if (id == 2) ToggleBuffer();
        else if (id == 3) ToggleBreak();
        // Scene n is id 10 + n.
        else if (id > 10 && id - 11 < settings.Scenes.Count) sceneList.SelectedIndex = id - 11;
    }

    async void CheckUpdates(bool asked)
    {
        try
        {
            var release = await Updates.CheckAsync(closing.Token);
            if (release is null) { if (asked) Toast.Show("LumaCast is up to date.", NoticeKind.Info); return; }
            if (MessageBox.Show(this, "LumaCast " + release.Version + " is available. Install it now?", "LumaCast", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var staged = await Updates.DownloadAsync(release, closing.Token);
            await Updates.InstallAsync(release, staged);
            // The installer waits for this process; closing first stops every output cleanly.
            Close();
        }
        // The check at start stays quiet: it only leaves a line in the log.
        catch (Exception error) when (!asked) { Store.Log("Update check: " + error.Message); }
        catch (Exception error) { Failed(error); }
    }

    void OpenHelp()
    {
        // The profile folder holds studio.log, which the error toasts point to.
        try { Process.Start(new ProcessStartInfo(Store.Root) { UseShellExecute = true }); }
        catch (Exception error) { Store.Log("Open profile folder: " + error.Message); }
    }

    void ImportObs()
    {
        var dialog = new OpenFileDialog { Title = "Import OBS scenes", Filter = "OBS scene collection|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        var window = new ObsImportWindow(dialog.FileName) { Owner = this };
        if (window.ShowDialog() != true) return;
        try
        {
            ObsImport.CopyImages(window.Result!);
            settings.Scenes.AddRange(window.Result!.Scenes);
            ShowScenes();
        }
        catch (Exception error) { Failed(error); }
    }

    public async Task SavePreview(string path)
    {
        // Waiting below render priority lets layout and rendering finish first.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        var content = (FrameworkElement)Content;
        var image = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        image.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (run is null || run.IsCompleted) return;
        // The window stays until the encoder has finished its files, so a recording ends whole;
        // Watch then clears the outputs.
        e.Cancel = true;
        IsEnabled = false;
        var running = run;
        run = null;
        stop!.Cancel();
        await Task.WhenAny(running, Task.Delay(TimeSpan.FromSeconds(10)));
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        timer.Stop();
        closing.Cancel();
        buffer?.Dispose();
        compositor.Dispose();
        base.OnClosed(e);
    }
}
