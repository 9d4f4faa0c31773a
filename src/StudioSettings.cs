using System.IO;

namespace LumaCast;

/// <summary>
/// The user's studio as saved in studio.json. A member missing from an older file keeps its
/// default here.
/// </summary>
public sealed class StudioSettings
{
    public List<Scene> Scenes { get; set; } = StarterScenes();
    public int ActiveScene { get; set; }
    public bool DesktopAudio { get; set; } = true;
    public bool Microphone { get; set; }
    public float DesktopVolume { get; set; } = 0.8f;
    public float MicVolume { get; set; } = 0.8f;
    // An empty id is the Windows default endpoint.
    public string OutputDevice { get; set; } = "";
    public string MicDevice { get; set; } = "";
    // Always a full path, because Store.Load sets aside a file with a relative one; DoNotVerify
    // gives the path even before the Videos folder exists.
    public string OutputFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "LumaCast");
    public int ClipSeconds { get; set; } = 30;
    public string EncoderMode { get; set; } = "Auto";
    public string Quality { get; set; } = "Auto";
    // Zero means the default bitrate of the resolution.
    public int BitrateKbps { get; set; }
    public bool CaptureCursor { get; set; } = true;
    public bool BufferWhileLive { get; set; }
    public bool EventSounds { get; set; }
    // Shift is part of every default, so Ctrl+Alt never acts as AltGr.
    public string HotkeySaveClip { get; set; } = "Ctrl+Shift+Alt+S";
    public string HotkeyBuffer { get; set; } = "Ctrl+Shift+Alt+R";
    public string HotkeyBreak { get; set; } = "Ctrl+Shift+Alt+B";
    public string HotkeyScenes { get; set; } = "Ctrl+Shift+Alt";

    static List<Scene> StarterScenes() =>
    [
        new Scene
        {
            Name = "Starting soon",
            Layers =
            [
                new Layer { Text = "STARTING SOON", X = 140, Y = 250, Width = 1000, Height = 120, FontSize = 72 },
                new Layer { Text = "Grab a drink, we start in a moment.", X = 140, Y = 390, Width = 1000, Height = 60, FontSize = 28, Color = "#A9E5C8" }
            ]
        },
        new Scene
        {
            Name = "Gameplay",
            Capture = "None",
            CaptureFill = true
        },
        new Scene
        {
            Name = "Be right back",
            Layers = [new Layer { Text = "BE RIGHT BACK", X = 140, Y = 300, Width = 1000, Height = 120, FontSize = 72 }]
        }
    ];
}
