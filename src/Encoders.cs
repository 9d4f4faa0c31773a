using System.Diagnostics;
using System.IO;

namespace LumaCast;

/// <summary>
/// Finds FFmpeg, picks the video encoder and the output profile, and gives the encoder's
/// arguments for a profile.
/// </summary>
public static class Encoders
{
    public static readonly string[] Qualities = ["Auto", "360p", "540p", "720p", "1080p"];

    // A copy shipped beside the app wins over whatever version happens to be on PATH.
    public static string Ffmpeg => Beside("ffmpeg");
    public static string Ffprobe => Beside("ffprobe");

    static string Beside(string name)
    {
        var local = Path.Combine(AppContext.BaseDirectory, name + ".exe");
        return File.Exists(local) ? local : name;
    }

    public static ProcessStartInfo ProcessInfo(string file, params string[] arguments)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // An argument list is quoted by .NET, so paths and addresses never pass through a shell.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }

    public static OutputProfile ChooseProfile(Rig rig, string mode, string encoder, string quality, int bitrateKbps)
    {
        if (mode == "CPU compatibility") encoder = "libx264";
        // Only a quality the user picked spends more encoder time; Auto and Low impact stay light.
        var chosen = Array.IndexOf(Qualities, quality) > 0 && mode != "Low impact";
        if (mode == "Low impact") quality = "360p";
        else if (!chosen) quality = rig.SharedGraphics ? "540p" : "720p";
        var (width, height, bitrate) = quality switch
        {
            "360p" => (640, 360, 1200),
            "540p" => (960, 540, 2200),
            "1080p" => (1920, 1080, 6000),
            _ => (1280, 720, 3500)
        };
        if (bitrateKbps != 0) bitrate = Math.Clamp(bitrateKbps, 500, 8000);
        // Shared graphics run the game on the same chip, so they never get the slower preset.
        return new OutputProfile(width, height, 30, bitrate, encoder) { Balanced = chosen && !rig.SharedGraphics };
    }

    public static async Task<OutputProfile> Probe(Rig rig, string mode, CancellationToken token, string quality = "Auto", int bitrateKbps = 0)
    {
        var encoder = "libx264";
        var hardware = rig.Gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "h264_nvenc"
            : rig.Gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) || rig.Gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? "h264_amf"
            : rig.Gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "h264_qsv" : null;
        if (mode != "CPU compatibility" && hardware is not null)
        {
            // A driver or FFmpeg build without the encoder only shows up when it really encodes.
            using var test = Process.Start(ProcessInfo(Ffmpeg, "-hide_banner", "-loglevel", "error", "-f", "lavfi",
                "-i", "color=black:s=640x360:r=30", "-frames:v", "10", "-pix_fmt", "nv12", "-c:v", hardware, "-f", "null", "-"))!;
            using var job = new ChildJob(test);
            var errors = test.StandardError.ReadToEndAsync(token);
            var output = test.StandardOutput.ReadToEndAsync(token);
            await test.WaitForExitAsync(token);
            await Task.WhenAll(errors, output);
            if (test.ExitCode == 0) encoder = hardware;
        }
        return ChooseProfile(rig, mode, encoder, quality, bitrateKbps);
    }

    public static string[] VideoArgs(OutputProfile profile)
    {
        var fast = !profile.Balanced;
        string[] preset = profile.Encoder switch
        {
            "h264_nvenc" => ["-preset", fast ? "p2" : "p4", "-rc", "cbr"],
            "h264_amf" => ["-quality", fast ? "speed" : "balanced", "-rc", "cbr"],
            "h264_qsv" => ["-preset", fast ? "veryfast" : "medium"],
            _ => ["-preset", fast ? "veryfast" : "faster"]
        };
        var rate = profile.Bitrate + "k";
        // Hardware encoders all take NV12; a keyframe every two seconds is what Twitch asks for
        // and what the clip buffer cuts its parts on.
        return ["-c:v", profile.Encoder, .. preset, "-pix_fmt", profile.Encoder == "libx264" ? "yuv420p" : "nv12",
            "-b:v", rate, "-maxrate", rate, "-bufsize", profile.Bitrate * 2 + "k", "-g", (profile.Fps * 2).ToString()];
    }
}
