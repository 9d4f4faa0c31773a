/*
 * Keeps the app's files in one folder under Root: the settings as JSON, the Twitch key encrypted
 * for the current Windows user, and a log that rolls over by size. Load checks and normalises the
 * saved settings and falls back to new defaults when the file is missing or unreadable. Save
 * writes to a temporary file and then moves it over studio.json.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LumaCast;

public static class Store
{
    /// <summary>
    /// Besides formatting JSON, this instance is the lock object that serialises Log calls.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LumaCast");
    public static string? LoadWarning { get; private set; }

    public static StudioSettings Load()
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "studio.json");
        // A missing file means a first run, so defaults are returned without a LoadWarning.
        if (!File.Exists(path)) return new();
        try
        {
            var loaded = JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(path)) ?? throw new InvalidDataException();
            if (loaded.Scenes is not { Count: > 0 } || loaded.Scenes.Count > 100) throw new InvalidDataException();
            foreach (var scene in loaded.Scenes)
            {
                if (scene is null || scene.Layers is null || scene.Layers.Count > 100 || scene.Capture is null || scene.Name is null) throw new InvalidDataException();
                // Any NaN or infinite field makes the sum non-finite, so one check covers all six
                // values; for example Opacity = NaN rejects the layer.
                foreach (var item in scene.Layers)
                    if (item is null || item.Text is null || item.Path is null || !float.IsFinite(item.X + item.Y + item.Width + item.Height + item.FontSize + item.Opacity) || Math.Abs(item.X) > 16384 || Math.Abs(item.Y) > 16384
                        || item.Width is <= 0 or > 16384 || item.Height is <= 0 or > 16384 || item.FontSize is <= 0 or > 240 || item.Opacity is < 0 or > 1) throw new InvalidDataException();
            }
            if (string.IsNullOrWhiteSpace(loaded.OutputFolder) || !Path.IsPathFullyQualified(loaded.OutputFolder)) throw new InvalidDataException();
            if (!float.IsFinite(loaded.DesktopVolume + loaded.MicVolume)) throw new InvalidDataException();
            loaded.DesktopVolume = Math.Clamp(loaded.DesktopVolume, 0, 1);
            loaded.MicVolume = Math.Clamp(loaded.MicVolume, 0, 1);
            // With 3 scenes, a stored 5 becomes 2 and -1 becomes 0.
            loaded.ActiveScene = Math.Clamp(loaded.ActiveScene, 0, loaded.Scenes.Count - 1);
            // Any value other than 60, including 0, becomes 30.
            loaded.ClipSeconds = loaded.ClipSeconds == 60 ? 60 : 30;
            // The old "Low impact" mode is mapped to Auto at 360p, which the next line still
            // checks against Encoders.Qualities.
            if (loaded.EncoderMode == "Low impact") { loaded.EncoderMode = "Auto"; loaded.Quality = "360p"; }
            if (Array.IndexOf(Encoders.Qualities, loaded.Quality) < 0) loaded.Quality = "Auto";
            // 0 or below stays 0, the default; 300 becomes 500 and 9000 becomes 8000.
            loaded.BitrateKbps = loaded.BitrateKbps <= 0 ? 0 : Math.Clamp(loaded.BitrateKbps, 500, 8000);
            return loaded;
        }
        catch
        {
            // Any failure, whether reading, parsing or validation, preserves the file under a
            // timestamped name before the defaults replace it in memory.
            File.Copy(path, path + ".invalid-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            LoadWarning = "Saved scenes could not be read. The original was preserved and starter scenes were loaded.";
            return new();
        }
    }
    public static void Save(StudioSettings settings)
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "studio.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings, Json));
        // If the write fails, the previous studio.json is left as it was.
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// The key is trimmed and then encrypted with DPAPI for the current user, so another Windows
    /// account can't decrypt it.
    /// </summary>
    public static void SaveKey(string key) { Directory.CreateDirectory(Root); File.WriteAllBytes(Path.Combine(Root, "twitch.key"), ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser)); }
    public static string LoadKey()
    {
        // A missing file, another user's file or corrupt data all yield an empty string.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "twitch.key")), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Root);
            var path = Path.Combine(Root, "studio.log");
            lock (Json)
            {
                // Past 1,000,000 bytes the log becomes studio.log.1, replacing the older one, so
                // at most two logs exist.
                if (File.Exists(path) && new FileInfo(path).Length > 1_000_000) File.Move(path, path + ".1", true);
                // The "O" format writes a round-trip ISO 8601 timestamp with its offset.
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
