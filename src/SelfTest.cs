/*
 * Runs an end-to-end self-test of the studio and writes a JSON report of what passed. Run creates
 * a timestamped run folder beside the report path and points Store.Root at a fresh profile inside
 * it, so this must happen before any Store call. It then works through settings storage, key
 * protection, compositing, window capture, the main window, recording, encoder crash recovery, an
 * RTMP loopback and audio mixing, in that order. Every check goes through one callback that throws
 * on the first failure and otherwise rewrites a progress file, so an aborted run still lists the
 * checks that passed. Probe, CheckTimeline and NetworkTest run ffprobe and ffmpeg processes to
 * inspect the recordings and act as local RTMP destinations.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Interop;

namespace LumaCast;

public static class SelfTest
{
    /// <summary>
    /// Win32 SetWindowPos, called only by SendToBack to change a window's z-order.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private static void SendToBack(System.Windows.Window window)
    {
        // These SWP flags keep the window's current size and position and stop it from being
        // activated, so the call changes only z-order.
        const uint NoSize = 0x0001, NoMove = 0x0002, NoActivate = 0x0010;
        // An insert-after handle of 1 is HWND_BOTTOM, which places the window below all others.
        // The interop handle exists only once the window has been shown, so callers invoke this
        // after Show.
        SetWindowPos(new WindowInteropHelper(window).Handle, (IntPtr)1, 0, 0, 0, 0,
            NoSize | NoMove | NoActivate);
    }

    /// <summary>
    /// Takes the argument that follows "--report" and resolves it against the current directory. If
    /// the flag is missing or is the last argument, the report defaults to self-test.json in the
    /// application base directory.
    /// </summary>
    public static string ReportPath(string[] args)
    {
        var index = Array.IndexOf(args, "--report");
        return index >= 0 && index + 1 < args.Length
            ? Path.GetFullPath(args[index + 1])
            : Path.Combine(AppContext.BaseDirectory, "self-test.json");
    }

    public static async Task Run(string[] args)
    {
        var report = ReportPath(args);
        // The run folder is a sibling of the report, named from the report's file stem plus a
        // local timestamp down to milliseconds, for example "self-test-<yyyyMMdd-HHmmss-fff>"
        // beside self-test.json.
        var runDirectory = Path.Combine(Path.GetDirectoryName(report)!, Path.GetFileNameWithoutExtension(report) + "-" +
            DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(runDirectory);
        // Store.Root is redirected before the first Store call, so every save and load below uses
        // a new empty profile. The "N" format gives 32 hex digits with no dashes.
        Store.Root = Path.Combine(runDirectory, "test-profile-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Store.Root);
        var checks = new List<string>();
        // A failed check throws at once and aborts the rest of the run. A passed check is
        // appended, and the whole progress file is rewritten with one check name per line.
        void Check(bool flag, string name)
        {
            if (!flag) throw new Exception("FAIL: " + name);
            checks.Add(name);
            File.WriteAllText(report + ".progress.txt", string.Join(Environment.NewLine, checks));
        }

        var settings = new StudioSettings { DesktopAudio = true, Microphone = false };

        UpdateTests.Run(runDirectory, Check);
        FeatureTests.Import(runDirectory, Check);
        Store.Save(settings);
        // Store.Load must return the three scenes that are saved here. Scenes[0] and Scenes[2] are
        // used later.
        Check(Store.Load().Scenes.Count == 3, "Settings atomic save and reload");
        Store.SaveKey("live_self_test_only_1234");
        Check(Store.LoadKey() == "live_self_test_only_1234", "Windows DPAPI key round trip");
        // Reads the raw bytes of the stored key file and requires that the key text does not
        // appear, so the value must have been transformed before it was written.
        Check(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Store.Root, "twitch.key"))).Contains("live_self_test"),
            "No plaintext saved key");
        // The key must be removed even when it is embedded inside an RTMPS URL within a longer
        // message.
        Check(!Broadcast.Redact("error rtmps://live.twitch.tv/app/live_self_test_only_1234", "live_self_test_only_1234")
            .Contains("live_self_test"), "Stream key redaction");
        Check(Broadcast.TwitchTarget("live_self_test_only_1234", true).EndsWith("?bandwidthtest=true"),
            "Twitch bandwidth mode URL");
        // Only an ArgumentException counts as a rejection. Any other exception type escapes and
        // ends the run.
        var invalidKeyRejected = false;
        try { Broadcast.TwitchTarget("invalid/key", false); }
        catch (ArgumentException) { invalidKeyRejected = true; }
        Check(invalidKeyRejected, "Invalid stream key rejected");

        var scene = settings.Scenes[0];
        // Snapshot must copy layers deeply enough that moving the copy's first layer by 10 leaves
        // the original layer's X unchanged.
        var snapshot = scene.Snapshot();
        snapshot.Layers[0].X += 10;
        Check(scene.Layers[0].X != snapshot.Layers[0].X, "Scene snapshots isolate editor mutations");
        using (var compositor = new Compositor())
        {
            using var frame = compositor.Render(scene, 1280, 720);
            frame.Save(Path.Combine(runDirectory, "starting-soon.png"));
            // 1280 × 720 × 4 = 3,686,400 bytes: four bytes per pixel with no row padding.
            Check(Compositor.Pixels(frame).Length == 1280 * 720 * 4, "BGRA frame layout");
            using (var beRightBack = compositor.Render(settings.Scenes[2], 1280, 720))
                beRightBack.Save(Path.Combine(runDirectory, "be-right-back.png"));
            // Naming a window that cannot be found must produce a Warning rather than an
            // exception. Capture is then reset to "None" so that later uses of this scene are not
            // affected.
            scene.Capture = "Window:This window intentionally does not exist";
            using (compositor.Render(scene, 640, 360)) Check(compositor.Warning != null, "Unavailable capture target reports warning");
            scene.Capture = "None";
        }
        ReliabilityTests.Policy(Check);

        var rig = await Task.Run(Rig.Detect);
        // The "Auto" profile drives the recording and network tests. The software profile must
        // resolve to libx264 and is used for the crash, recovery and clip tests.
        var profile = await Encoders.Probe(rig, "Auto", CancellationToken.None);
        var software = await Encoders.Probe(rig, "CPU compatibility", CancellationToken.None);
        Check(software.Encoder == "libx264", "CPU compatibility probe");

        // A real top-level window must be captured even while another window
        // covers it, without involving any monitor pixels.
        var fixture = new System.Windows.Window
        {
            Title = "LumaCast capture fixture",
            Width = 640,
            Height = 360,
            WindowStyle = System.Windows.WindowStyle.None,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowActivated = false,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(40, 170, 110)),
            Content = new System.Windows.Controls.TextBlock
            {
                Text = "LumaCast capture validation",
                FontSize = 28,
                Margin = new System.Windows.Thickness(30),
                Foreground = System.Windows.Media.Brushes.White
            },
            Left = 300,
            Top = 200,
        };
        // Lets capture match windows owned by this process, which the fixture below is.
        Desktop.IncludeOwnWindows = true;
        // With --skip-capture the fixture is built but never shown, and every capture check is
        // skipped.
        if (!args.Contains("--skip-capture"))
        {
            fixture.Show();
            // Putting the fixture at the bottom of the z-order means the capture cannot depend on
            // it being visible on top.
            SendToBack(fixture);
            await Task.Delay(400);
            try
            {
                using var compositor = new Compositor();
                var captureScene = new Scene { Capture = "Window:LumaCast capture fixture" };
                // Twenty warm-up renders 50 ms apart, about one second in total, give the capture
                // time to deliver frames before one is sampled.
                for (var i = 0; i < 20; i++)
                {
                    using (compositor.Render(captureScene, 640, 360)) await Task.Delay(50);
                }
                using var frame = compositor.Render(captureScene, 640, 360);
                frame.Save(Path.Combine(runDirectory, "window-capture.png"));
                // Point (320,240) lies in the fixture's plain background, well below the text. The
                // fixture colour (40,170,110) passes all three thresholds: G 170 > 130, R 40 < 80
                // and B 110 < 150.
                var pixel = frame.GetPixel(320, 240);
                Check(pixel.G > 130 && pixel.R < 80 && pixel.B < 150
                    && compositor.Warning == null, "Isolated window capture produces target pixels");

                // The cover has the same position and size as the fixture, so on screen it hides
                // the fixture completely.
                var cover = new System.Windows.Window
                {
                    Title = "LumaCast occluder",
                    Width = 640,
                    Height = 360,
                    WindowStyle = System.Windows.WindowStyle.None,
                    ShowActivated = false,
                    Left = 300,
                    Top = 200,
                    Background = System.Windows.Media.Brushes.Red,
                };
                cover.Show();
                // The cover is sent to the bottom first and then the fixture, which leaves the
                // fixture below the cover in the z-order.
                SendToBack(cover);
                SendToBack(fixture);
                await Task.Delay(400);
                try
                {
                    for (var i = 0; i < 10; i++)
                    {
                        using (compositor.Render(captureScene, 640, 360)) await Task.Delay(50);
                    }
                    using var occluded = compositor.Render(captureScene, 640, 360);
                    var coveredPixel = occluded.GetPixel(320, 240);
                    // A pixel from the red cover would have R near 255. R < 80 therefore shows the
                    // captured pixels came from the fixture itself.
                    Check(coveredPixel.G > 130 && coveredPixel.R < 80,
                        "Covering another window does not leak into capture");
                    occluded.Save(Path.Combine(runDirectory, "occluded-window-capture.png"));

                    // Resizing changes the captured source size. The next 20 renders give the
                    // capture time to adapt before the frame is checked.
                    fixture.Width = 800;
                    fixture.Height = 450;
                    for (var i = 0; i < 20; i++)
                    {
                        using (compositor.Render(captureScene, 640, 360)) await Task.Delay(50);
                    }
                    using var resized = compositor.Render(captureScene, 640, 360);
                    var resizedPixel = resized.GetPixel(320, 240);
                    Check(resizedPixel.G > 130 && resizedPixel.R < 80
                        && compositor.Warning == null, "Window capture recovers after target resize");

                    fixture.WindowState = System.Windows.WindowState.Minimized;
                    await Task.Delay(100);
                    using var minimized = compositor.Render(captureScene, 640, 360);
                    // A minimized target must raise a Warning. R < 80 rules out pixels from the
                    // red cover, which still sits at the fixture's place on screen.
                    Check(compositor.Warning != null && minimized.GetPixel(320, 240).R < 80,
                        "Minimized target never falls back to the desktop");
                }
                finally { cover.Close(); }
            }
            finally { fixture.Close(); }
        }
        // Left = -6000 places the studio window off screen, and ShowActivated = false keeps it
        // from taking focus during the run.
        var app = new MainWindow(exitWhenShown: true)
        {
            ShowActivated = false,
            ShowInTaskbar = false,
            Left = -6000
        };
        app.Show();
        await Task.Delay(700);
        // Requires the running window's icon to be at least 16 pixels wide.
        Check(app.Icon is not null && app.Icon.Width >= 16, "Running window has the LumaCast icon");
        using (var shellIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!))
            Check(shellIcon is not null, "Published executable contains a Windows shell icon");
        ((System.Windows.Controls.TextBlock)app.FindName("StatusText")).Text = "Ready / " + profile.Label;
        ((System.Windows.Controls.TextBlock)app.FindName("HealthText")).Text = rig.Gpu + " / " + rig.Threads + " CPU threads";
        ((System.Windows.Controls.ListBox)app.FindName("LayerList")).SelectedIndex = 2;
        // LostFocus is raised by hand because no real focus change happens here. The layer edit is
        // committed from that event.
        var layerText = (System.Windows.Controls.TextBox)app.FindName("LayerText");
        layerText.Text = "SETTLE IN. STAY A WHILE.";
        layerText.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.UIElement.LostFocusEvent));
        // Reads the profile back from disk, so the edit must be both applied to the scene and
        // saved.
        Check(Store.Load().Scenes[0].Layers[1].Text == "SETTLE IN. STAY A WHILE.", "Editor layer edit persists");
        await app.SavePreview(Path.Combine(runDirectory, "studio.png"));
        app.Close();
        await Task.Delay(100);
        // Always passes. It records that the studio was shown, previewed and closed without
        // throwing.
        Check(true, "Native studio rendered and closed");

        var events = new List<string>();
        // The broadcast renders a snapshot, not the live scene. Replacing Scene part-way through
        // the run tests switching scenes while recording.
        var broadcast = new Broadcast { Scene = settings.Scenes[0].Snapshot() };
        // Status may be raised off the calling thread, so additions to events are locked.
        broadcast.Status += message => { lock (events) events.Add(message); };
        var connected = false;
        broadcast.OutputStarted += () => connected = true;
        var recording = Path.Combine(runDirectory, "pipeline-" + DateTime.Now.ToString("HHmmss") + ".mkv");
        object resources;
        // The 16 s timeout is only a backstop. Cancel is called after about 9 s.
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(16)))
        {
            var run = broadcast.RunAsync(settings, profile, null, false, recording, stop.Token);
            await Task.Delay(4500);
            Check(connected, "Encoder reports actual output progress");
            broadcast.Scene = settings.Scenes[2].Snapshot();
            using var host = Process.GetCurrentProcess();
            // ProcessId must be set while the encoder runs. A null value throws here and ends the
            // run.
            using var encoder = Process.GetProcessById(broadcast.ProcessId!.Value);
            var hostCpu = host.TotalProcessorTime;
            var encoderCpu = encoder.TotalProcessorTime;
            var resourceTimer = Stopwatch.StartNew();
            await Task.Delay(4500);
            host.Refresh();
            encoder.Refresh();
            // CPU percent is the CPU time used divided by wall time, divided by the core count,
            // times 100. For example, 3.6 s of CPU over 4.5 s on 8 cores gives 10%. Memory is
            // converted to MiB by dividing by 1,048,576.
            resources = new
            {
                HostMb = host.WorkingSet64 / 1048576.0,
                EncoderMb = encoder.WorkingSet64 / 1048576.0,
                HostAverageCpu = (host.TotalProcessorTime - hostCpu).TotalSeconds / resourceTimer.Elapsed.TotalSeconds / Environment.ProcessorCount * 100,
                EncoderAverageCpu = (encoder.TotalProcessorTime - encoderCpu).TotalSeconds / resourceTimer.Elapsed.TotalSeconds / Environment.ProcessorCount * 100,
                broadcast.RenderMs,
                Note = "Synthetic scene at 720p30 on the available NVIDIA desktop. Not an AMD gameplay benchmark."
            };
            // Cancelling and then awaiting run lets the broadcast stop the encoder and finish the
            // file before it is inspected.
            stop.Cancel();
            await run;
        }
        Check(broadcast.ProcessId == null, "Encoder process reaped after stop");
        Check(new FileInfo(recording).Length > 10_000, "Recording has media payload");
        var probe = await Probe(recording);
        using (var document = JsonDocument.Parse(probe))
        {
            var streams = document.RootElement.GetProperty("streams").EnumerateArray().ToArray();
            Check(streams.Any(x => x.GetProperty("codec_name").GetString() == "h264"), "Recording H.264 video");
            Check(streams.Any(x => x.GetProperty("codec_name").GetString() == "aac"), "Recording AAC audio");
            var duration = double.Parse(document.RootElement.GetProperty("format").GetProperty("duration").GetString()!,
                System.Globalization.CultureInfo.InvariantCulture);
            // About 9 s passes between start and stop (4.5 s + 4.5 s), so a duration from 7 to 13
            // s shows the file was finalized with its full length.
            Check(duration is >= 7 and <= 13, "Recording duration and graceful finalization");
        }
        File.WriteAllText(Path.Combine(runDirectory, "media-probe.json"), probe);
        // Decodes the whole file to ffmpeg's null muxer. With "-v error", stderr stays empty
        // unless a decode error occurs.
        using (var decode = Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg, "-hide_banner", "-v", "error", "-i", recording, "-f", "null", "-"))!)
        {
            // Both pipes are read at the same time before waiting for exit, so the process cannot
            // block on a full pipe buffer.
            var error = decode.StandardError.ReadToEndAsync();
            var ignored = decode.StandardOutput.ReadToEndAsync();
            await decode.WaitForExitAsync();
            Check(decode.ExitCode == 0 && string.IsNullOrWhiteSpace(await error), "Full recording decodes without media errors");
            await ignored;
        }
        await CheckTimeline(recording, Check);
        // Kills the software encoder after 2.2 s. The broadcast must report this as an IOException
        // and clear ProcessId, and any other exception fails the run.
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            var run = broadcast.RunAsync(settings, software, null, false, Path.Combine(runDirectory, "encoder-killed.mkv"), stop.Token);
            await Task.Delay(2200);
            Check(broadcast.ProcessId != null, "Second encoder started");
            Process.GetProcessById(broadcast.ProcessId!.Value).Kill();
            var surfaced = false;
            try { await run; } catch (IOException) { surfaced = true; }
            Check(surfaced, "Encoder crash surfaced without editor crash");
            Check(broadcast.ProcessId == null, "Crashed encoder cleaned up");
        }
        // This run has no explicit stop and simply ends when the 3 s timeout cancels it. It must
        // still render more than 10 frames after the earlier crash.
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
        {
            await broadcast.RunAsync(settings, software, null, false,
                Path.Combine(runDirectory, "recovery.mkv"), stop.Token);
            Check(broadcast.Frames > 10, "Fresh recording succeeds after encoder crash");
        }
        await NetworkTest(settings, profile, runDirectory, Check);
        await FeatureTests.Clips(runDirectory, software, Check);
        FeatureTests.Fixes(runDirectory, Check);
        await FeatureTests.TogetherLive(runDirectory, software, Check);
        // Creating and probing a WASAPI loopback client is safe without playing
        // any sound.
        using (var mixer = new AudioMixer(settings, false))
        {
            await Task.Delay(200);
            // A request for 960 frames must return exactly 7,680 bytes, which is 8 bytes per
            // stereo frame.
            Check(mixer.Read(960).Length == 960 * 8, "WASAPI mixer returns bounded stereo audio block");
            events.Add(string.IsNullOrEmpty(mixer.Warning) ? "Default desktop WASAPI device opened" : mixer.Warning!);
        }
        // Corrupts the saved profile. Load must then fall back to three scenes, set LoadWarning,
        // and keep exactly one renamed copy whose name contains ".invalid-".
        File.WriteAllText(Path.Combine(Store.Root, "studio.json"), "{invalid");
        Check(Store.Load().Scenes.Count == 3 && Store.LoadWarning != null, "Corrupt profile recovery");
        Check(Directory.GetFiles(Store.Root, "*.invalid-*").Length == 1, "Corrupt profile preserved");
        var output = new
        {
            Generated = DateTimeOffset.Now,
            Rig = rig,
            SelectedProfile = profile,
            Checks = checks,
            Recording = recording,
            Events = events,
            Resources = resources,
            Skipped = new[] { "No Twitch connection was opened", "AMD target machine not available", "Webcam and browser sources not implemented" }
        };
        // The report is written only when every check passed, because a failed check throws before
        // this line.
        File.WriteAllText(report, JsonSerializer.Serialize(output, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Runs ffprobe with JSON output for streams and format. Both pipes are drained at the same
    /// time, and a non-zero exit throws with ffprobe's error text.
    /// </summary>
    private static async Task<string> Probe(string path)
    {
        using var process = Process.Start(Encoders.ProcessInfo(Encoders.Ffprobe, "-v", "error", "-show_streams",
            "-show_format", "-of", "json", path))!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new Exception(await error);
        return await output;
    }

    private static async Task NetworkTest(StudioSettings settings, OutputProfile profile, string folder, Action<bool, string> check)
    {
        // Binding port 0 makes the system choose a free loopback port. The listener is stopped at
        // once so that an ffmpeg sink can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var target = $"rtmp://127.0.0.1:{port}/live/local-check";
        var sinks = new List<(Process Process, ChildJob Job, Task<string> Error, Task<string> Output)>();
        // Starts ffmpeg as a one-shot RTMP server that copies the incoming stream into an .flv
        // file. Its job object and pipe readers are kept so the finally block can clean up.
        Process Sink(string name)
        {
            var process = Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg, "-hide_banner", "-loglevel", "error",
                "-listen", "1", "-i", target, "-c", "copy", "-y", Path.Combine(folder, name + ".flv")))!;
            sinks.Add((process, new ChildJob(process), process.StandardError.ReadToEndAsync(), process.StandardOutput.ReadToEndAsync()));
            return process;
        }
        var connections = 0;

        var broadcaster = new Broadcast { Scene = settings.Scenes[0].Snapshot() };
        // Counts each successful connection, including reconnects. Interlocked and Volatile are
        // used because the event may fire on another thread.
        broadcaster.OutputStarted += () => Interlocked.Increment(ref connections);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(100));
        Task? run = null;
        try
        {
            var first = Sink("network-first");
            // Gives the listener time to bind before the encoder connects.
            await Task.Delay(400);
            run = broadcaster.RunLoopbackAsync(settings, profile, target, stop.Token);
            var wait = Stopwatch.StartNew();
            while (Volatile.Read(ref connections) < 1 && wait.Elapsed.TotalSeconds < 12) await Task.Delay(100);
            check(connections == 1, "RTMP loopback receives encoded stream");

            // Mutes desktop audio in both the settings and the live mixer before the crash, so
            // that the recovery check can confirm the mute carried over.
            settings.DesktopAudio = false;
            if (broadcaster.Mixer is { } liveMixer)
                liveMixer.DesktopEnabled = false;
            // Killing the encoder ends the first sink's stream. The sink is awaited before a new
            // one listens on the same port.
            Process.GetProcessById(broadcaster.ProcessId!.Value).Kill();
            await first.WaitForExitAsync(stop.Token);
            Sink("network-recovered");
            wait.Restart();
            while (Volatile.Read(ref connections) < 2 && wait.Elapsed.TotalSeconds < 15) await Task.Delay(100);
            check(connections >= 2, "RTMP stream reconnects after encoder crash");
            check(broadcaster.Profile?.Encoder == "libx264", "Recovery switches to CPU encoding");

            // A transient destination outage must keep retrying without
            // lowering the output profile.
            var beforeDisconnect = broadcaster.Profile;
            // sinks[^1] is the most recently started sink, which is the one currently receiving
            // the stream.
            var current = sinks[^1].Process;
            current.Kill(entireProcessTree: true);
            await current.WaitForExitAsync();
            // During a 12 s outage the run must keep going, and Profile must still be the same
            // reference, meaning the output was not downgraded.
            await Task.Delay(12000);
            check(!run.IsCompleted && broadcaster.Profile == beforeDisconnect, "Destination outage keeps retrying without lowering quality");
            Sink("network-drop-recovered");
            wait.Restart();
            while (Volatile.Read(ref connections) < 3 && wait.Elapsed.TotalSeconds < 40) await Task.Delay(100);
            check(connections >= 3 && broadcaster.Profile == beforeDisconnect, "Network disconnect reconnects without changing output profile");
            var recoveredMixer = broadcaster.Mixer;
            check(recoveredMixer != null && !recoveredMixer.DesktopEnabled, "Audio mute survives stream recovery");
            settings.DesktopAudio = true;
            if (broadcaster.Mixer is { } restoredMixer)
                restoredMixer.DesktopEnabled = true;
            await Task.Delay(200);
            check(broadcaster.Mixer is { DesktopPeak: > 0 }, "Audio can be unmuted after recovery");
            await Task.Delay(2500);
            // Disconnect again: the engine must re-enter the reconnect state.
            current = sinks[^1].Process;
            current.Kill(entireProcessTree: true);
            await current.WaitForExitAsync();
            wait.Restart();
            while (!broadcaster.IsRecovering && wait.Elapsed.TotalSeconds < 10) await Task.Delay(50);
            check(broadcaster.IsRecovering, "Disconnected stream enters the reconnect state");
            // The timer is restarted just before cancelling, so it measures how long the cancel
            // takes, which must be under 2 s.
            wait.Restart();
            stop.Cancel();
            // Only cancellation is expected here. Any other failure propagates to the finally
            // block and then to the caller.
            try { await run; } catch (OperationCanceledException) { }
            check(wait.Elapsed.TotalSeconds < 2 && !broadcaster.IsRecovering, "Stop immediately cancels the reconnect countdown");
            check(broadcaster.ProcessId == null, "Network output stops and reaps encoder");
            check(new FileInfo(Path.Combine(folder, "network-drop-recovered.flv")).Length > 10_000,
                "Recovered RTMP sink has video and audio payload");
        }
        finally
        {
            // Cleanup always runs: audio is restored, the broadcast is cancelled and awaited with
            // errors ignored, and each sink is killed if still alive, awaited, drained, and has
            // its job and process disposed.
            settings.DesktopAudio = true;
            stop.Cancel();
            if (run is not null) { try { await run; } catch { } }
            foreach (var sink in sinks)
            {
                if (!sink.Process.HasExited) sink.Process.Kill(entireProcessTree: true);
                await sink.Process.WaitForExitAsync();
                await Task.WhenAll(sink.Error, sink.Output);
                sink.Job.Dispose();
                sink.Process.Dispose();
            }
        }
    }

    /// <summary>
    /// Lists every packet's stream, timestamps, duration and flags as JSON. A failed ffprobe throws
    /// IOException with its error text.
    /// </summary>
    private static async Task CheckTimeline(string path, Action<bool, string> check)
    {
        using var process = Process.Start(Encoders.ProcessInfo(Encoders.Ffprobe, "-v", "error",
            "-show_packets", "-show_entries", "packet=stream_index,pts_time,dts_time,duration_time,flags",
            "-of", "json", path))!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new IOException(await error);
        using var document = JsonDocument.Parse(await output);
        var packets = document.RootElement.GetProperty("packets").EnumerateArray().ToArray();
        // Stream index 0 is treated as video and index 1 as audio.
        var video = packets.Where(p => p.GetProperty("stream_index").GetInt32() == 0).ToArray();
        var audio = packets.Where(p => p.GetProperty("stream_index").GetInt32() == 1).ToArray();
        // A packet ends at pts plus duration. If video ends at 9.00 s and audio at 9.10 s, the gap
        // of 0.10 s passes the check.
        static double End(JsonElement p) => Number(p, "pts_time") + Number(p, "duration_time");
        check(Math.Abs(video.Max(End) - audio.Max(End)) < 0.25, "Audio and video end timestamps within 250 ms");

        // Decode timestamps may repeat but must never go backwards within either stream.
        var monotonic = true;
        foreach (var stream in new[] { video, audio })
            for (var index = 1; index < stream.Length; index++)
                if (Number(stream[index], "dts_time") < Number(stream[index - 1], "dts_time")) monotonic = false;
        check(monotonic, "Audio and video decode timestamps are monotonic");
        // ffprobe marks keyframe packets with 'K' in flags.
        var keyframes = video.Where(p => p.GetProperty("flags").GetString()!.Contains('K')).Select(p => Number(p, "pts_time")).ToArray();
        // Needs at least three keyframes, and every gap between neighbours must be 2.1 s or less.
        // For example, keyframes at 0, 2 and 4 s give gaps of 2 and 2, which pass.
        check(keyframes.Length >= 3 && keyframes.Zip(keyframes.Skip(1), (a, b) => b - a).All(gap => gap <= 2.1),
            "Keyframe spacing stays within two seconds");
    }

    /// <summary>
    /// ffprobe writes times as JSON strings, which are parsed with the invariant culture. A missing
    /// field counts as 0.
    /// </summary>
    internal static double Number(JsonElement packet, string name)
        => packet.TryGetProperty(name, out var value)
            ? double.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture) : 0;
}
