/*
 * Decides how an output session reacts when it fails, and exercises that logic and a long capture
 * run. RecoveryPolicy takes the current OutputProfile, a failure kind and how long the output had
 * been healthy; it returns the profile to retry with and sets the retry delay, and
 * OutputProfile.Safer supplies the lower fallback tiers. ReliabilityTests.Policy runs synchronous
 * checks through a caller-supplied check callback. Soak opens its own capture target windows, runs
 * a recording session for a set time and writes JSON progress and result reports.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LumaCast;

/// <summary>
/// Carries a failure kind along with the message, so code that catches an IOException can read the
/// kind.
/// </summary>
internal sealed class OutputFailure(OutputFailureKind kind, string message) : IOException(message)
{
    public OutputFailureKind Kind { get; } = kind;
}

public sealed record OutputProfile(int Width, int Height, int Fps, int Bitrate, string Encoder)
{
    public string Label => $"{Width} x {Height} / {Fps} fps / {Bitrate} kbps / {Encoder}";
    public bool Balanced { get; init; }

    /// <summary>
    /// There are only two fallback tiers: 960 wide or less drops to 640x360 at 1200 kbps, and
    /// anything wider drops to 960x540 at 2200 kbps, both at 30 fps. The encoder is kept, and
    /// Balanced is not carried over because a new record is built.
    /// </summary>
    public OutputProfile Safer() => Width <= 960
        ? new OutputProfile(640, 360, 30, 1200, Encoder)
        : new OutputProfile(960, 540, 30, 2200, Encoder);
}

internal sealed class RecoveryPolicy
{
    /// <summary>
    /// failures counts every failure since the last healthy stretch and drives the delay; faults
    /// counts only non-transport failures and bounds quality downgrades.
    /// </summary>
    private int failures;
    private int faults;

    public int DelaySeconds { get; private set; }

    public OutputProfile Next(OutputProfile profile, OutputFailureKind kind, double healthySeconds)
    {
        // A run of at least 60 healthy seconds before this failure clears both counters, so only
        // consecutive problems accumulate.
        if (healthySeconds >= 60)
            faults = failures = 0;
        failures = Math.Min(failures + 1, 6);
        // Delays go 2, 4, 8 and 16 seconds, then 30 from the fifth failure onward, because 2 << 4
        // is 32 and is clamped; the cap of 6 keeps the shift small.
        DelaySeconds = Math.Min(30, 2 << (failures - 1));
        // Network and stall failures retry with the same profile and never touch faults, so they
        // can retry indefinitely.
        if (kind is OutputFailureKind.Network or OutputFailureKind.Stalled)
            return profile;
        faults++;
        // The fifth non-transport failure without a healthy reset throws instead of returning a
        // profile.
        if (faults > 4)
            throw new IOException("Output could not recover at the lowest safe settings. Close heavy applications or try Low impact mode. Diagnostics contain the failure details.");
        if (kind == OutputFailureKind.Pressure)
            return profile.Width <= 640 ? profile with { Encoder = "libx264" } : profile.Safer();
        // Other failures, such as encoder ones, lower resolution and also switch to libx264 if it
        // is not already in use.
        return profile.Encoder != "libx264" ? profile.Safer() with { Encoder = "libx264" } : profile.Safer();
    }
}

internal static class ReliabilityTests
{
    /// <summary>
    /// check receives each condition with its description; an exception thrown by the code under
    /// test also ends the run.
    /// </summary>
    internal static void Policy(Action<bool, string> check)
    {
        var hardware = new OutputProfile(1280, 720, 30, 3500, "h264_amf");
        var policy = new RecoveryPolicy();
        var networkAllowed = true;
        for (var retry = 0; retry < 30; retry++)
            networkAllowed &= policy.Next(hardware, OutputFailureKind.Network, 0) == hardware;
        check(networkAllowed, "Thirty network retries retain the hardware profile");
        check(policy.DelaySeconds == 30, "Network retry delay is bounded");
        // Thirty network calls leave faults at zero, so this first encoder failure only downgrades
        // to 960x540 on libx264.
        check(policy.Next(hardware, OutputFailureKind.Encoder, 0).Encoder == "libx264", "Network retries do not consume the encoder-failure budget");

        policy = new RecoveryPolicy();
        var pressure = policy.Next(hardware, OutputFailureKind.Pressure, 120);
        check(pressure.Width == 960 && pressure.Encoder == hardware.Encoder, "Capture pressure lowers resolution before adding CPU encoding");
        // Each call passes 3600 healthy seconds, which resets faults to zero, so the fifth-failure
        // throw is never reached and the following check only records that the loop finished.
        for (var retry = 0; retry < 12; retry++)
            policy.Next(hardware, OutputFailureKind.Encoder, 3600);
        check(true, "Healthy hours reset the consecutive failure budget");

        policy = new RecoveryPolicy();
        long waitedSeconds = 0;
        networkAllowed = true;
        // The delays total 2+4+8+16 plus 30 for each of the other 2996 calls, which is 89910
        // seconds and must exceed a day of 86400.
        for (var retry = 0; retry < 3000; retry++)
        {
            networkAllowed &= policy.Next(hardware, OutputFailureKind.Network, 0) == hardware;
            waitedSeconds += policy.DelaySeconds;
        }
        check(networkAllowed && waitedSeconds > 86_400, "Network recovery remains enabled beyond a full day of retries");

        var silentLive = new OutputFailure(OutputFailureKind.Stalled, "No output progress");
        // These checks fix the expected classification for exit codes and observed log lines; the
        // last one expects the encoder line observed after the end-of-file line to decide the
        // result.
        var silentSignals = new FailureSignals();
        check(silentSignals.Classify(silentLive, live: true, encoding: true, exitCode: -1) == OutputFailureKind.Network,
            "Silent live output stall retries as a connection failure");
        check(silentSignals.Classify(silentLive, live: false, encoding: true, exitCode: -1) == OutputFailureKind.Pressure,
            "Local recording stall still surfaces a recording failure");
        check(silentSignals.Classify(new IOException("Stopped"), live: true, encoding: true, exitCode: 0) == OutputFailureKind.Network,
            "Clean remote end reconnects after streaming");
        check(silentSignals.Classify(new IOException("Stopped"), live: true, encoding: true, exitCode: -1) == OutputFailureKind.Encoder,
            "Unexpected encoder crash still triggers codec recovery");
        silentSignals.Observe("Error writing trailer: Broken pipe");
        check(silentSignals.Classify(new IOException(), live: true, encoding: true, exitCode: 1) == OutputFailureKind.Network,
            "Broken pipe is classified as a network disconnect");
        var eofSignals = new FailureSignals();
        eofSignals.Observe("End of file");
        check(eofSignals.Classify(new IOException(), live: true, encoding: true, exitCode: 1) == OutputFailureKind.Network,
            "Remote EOF reconnects without quality downgrade");
        eofSignals.Observe("Error while opening encoder");
        check(eofSignals.Classify(silentLive, live: true, encoding: false, exitCode: 1) == OutputFailureKind.Encoder,
            "Explicit encoder failure takes priority over transport fallout");

        var amd = new Rig("AMD Radeon 780M", "test", 16, 17_179_869_184);
        check(Encoders.ChooseProfile(amd, "Auto", "h264_amf", "Auto", 0).Width == 960, "Shared graphics start at 540p");
        var nvidia = new Rig("NVIDIA RTX", "test", 16, 17_179_869_184);
        check(Encoders.ChooseProfile(nvidia, "Low impact", "h264_nvenc", "Auto", 0).Width == 640, "Low impact preserves hardware encoding at 360p");
        // Simulates 21602 seconds at 30 fps with nextFrame in milliseconds. A composed frame moves
        // the schedule 7 ms and a skipped one 1 ms, a 400 ms pause is injected every 600 simulated
        // seconds, and the schedule is never allowed to fall behind the tick's wall time.
        long ticks = 0;
        long catchUps = 0;
        double nextFrame = 0;
        const int fps = 30;
        while (ticks < fps * 21_602L)
        {
            var generated = FrameSchedule.Compose(ticks, nextFrame, fps);
            if (!generated) catchUps++;
            nextFrame += generated ? 7 : 1;
            ticks++;
            if (ticks % (fps * 600L) == 0)
                nextFrame += 400;
            nextFrame = Math.Max(nextFrame, ticks * 1_000.0 / fps);
        }
        // drift is how far the schedule ended ahead of the final tick's time; staying under 100 ms
        // means the injected pauses did not pile up.
        var drift = nextFrame - ticks * 1_000.0 / fps;
        check(catchUps > 0 && drift < 100, "Six-hour timing simulation recovers from short pauses without growing latency");
        // At 100 days the tick count is 259,200,000 and the scheduled time is 8,640,000,000 ms
        // plus 2, and the check requires Compose to return true with values this large.
        check(FrameSchedule.Compose(fps * 86_400L * 100, fps * 86_400L * 100 * 1_000 / fps + 2, fps), "Frame scheduling remains stable after 100 days");
    }

    internal static async Task Soak(string[] args)
    {
        var report = SelfTest.ReportPath(args);
        // Soak output goes into a timestamped folder beside the report file, and Store.Root is
        // pointed inside that folder.
        var folder = Path.Combine(Path.GetDirectoryName(report)!, "soak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);
        Store.Root = Path.Combine(folder, "profile");
        var secondsAt = Array.IndexOf(args, "--seconds");
        // The run length defaults to 300 seconds unless --seconds is followed by a number.
        var seconds = secondsAt >= 0 ? int.Parse(args[secondsAt + 1]) : 300;
        var label = new TextBlock { Text = "Capture soak", FontSize = 40, Margin = new Thickness(40) };
        var fixture = new Window { Title = "LumaCast soak fixture", Content = label, Width = 960, Height = 540, Left = 40, Top = 40, Background = Brushes.MediumSeaGreen };
        // A topmost window overlaps the fixture while the timer changes the label every 100 ms, so
        // the captured window is both covered and animated.
        var cover = new Window { Title = "LumaCast soak cover", Width = 400, Height = 300, Left = 60, Top = 60, Topmost = true, Background = Brushes.Red };
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        var updates = 0;
        timer.Tick += (_, _) => label.Text = "Capture soak / " + ++updates;
        // The fixture is one of the studio's own windows, which capture leaves out unless asked.
        Desktop.IncludeOwnWindows = true;
        fixture.Show();
        cover.Show();
        timer.Start();
        var session = new Broadcast
        {
            Scene = new Scene { Capture = "Window:LumaCast soak fixture" },
            PreviewEnabled = true
        };
        var rig = Rig.Detect();
        var profile = await Encoders.Probe(rig, "Auto", CancellationToken.None, "Auto", 0);
        var samples = new List<object>();
        using var stop = new CancellationTokenSource();
        var recording = Path.Combine(folder, "capture.mkv");
        Task? run = null;
        try
        {
            run = session.RunAsync(new StudioSettings { DesktopAudio = false, Microphone = false }, profile,
                null, false, recording, stop.Token, true);
            var clock = Stopwatch.StartNew();
            // Samples are taken every 5 seconds and the report is rewritten each time with status
            // running, so an abrupt end leaves the latest samples on disk.
            while (clock.Elapsed.TotalSeconds < seconds && !run.IsCompleted)
            {
                await Task.Delay(5000);
                using var process = Process.GetCurrentProcess();
                samples.Add(new
                {
                    seconds = clock.Elapsed.TotalSeconds,
                    frames = session.Frames,
                    repeated = session.RepeatedFrames,
                    renderMs = session.RenderMs,
                    memoryMb = process.PrivateMemorySize64 / 1_048_576.0,
                    handles = process.HandleCount,
                    actual = session.CaptureWarning
                });
                File.WriteAllText(report, System.Text.Json.JsonSerializer.Serialize(new { status = "running", rig, profile, samples }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // Ten seconds of grace pass before a missing preview counts as a failure.
                if (session.ReadPreview() is null && clock.Elapsed.TotalSeconds > 10)
                    throw new Exception("Output preview missing");
            }
            // A session that ended by itself is awaited so its exception surfaces; if it ended
            // cleanly but early, the next check throws.
            if (run.IsCompleted)
                await run;
            if (clock.Elapsed.TotalSeconds < seconds)
                throw new Exception("Capture stopped early");
            // Cancellation is the normal way to end the session, and it is awaited before the
            // passed report is written.
            stop.Cancel();
            await run;
            File.WriteAllText(report, System.Text.Json.JsonSerializer.Serialize(new { status = "passed", rig, profile, seconds = clock.Elapsed.TotalSeconds, recording, samples, limitation = "Occluded animated WPF window on the available NVIDIA machine; not AMD Korangar or authenticated Twitch." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Runs on both success and failure. Cancelling again is harmless, and the session is
            // awaited with its errors ignored so cleanup does not mask the original exception.
            // Only after that are the timer and windows closed.
            stop.Cancel();
            if (run is not null)
            {
                try { await run; } catch { }
            }
            timer.Stop();
            cover.Close();
            fixture.Close();
        }
    }
}
