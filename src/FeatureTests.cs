/*
 * Runs end-to-end checks against the studio's real import, rendering, encoding, replay, hotkey,
 * settings and update code. Each outcome goes to the caller's check callback as a pass flag and a
 * label. Import builds an OBS collection fixture, then imports, copies, saves and renders it.
 * Clips and TogetherLive drive the broadcast engine, poll its state with deadlines and inspect the
 * resulting files with ffmpeg and ffprobe. Import and Fixes both write settings under Store.Root.
 * Import resets them to defaults afterwards, and Fixes puts back the earlier studio.json only if
 * one existed.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MediaColor = System.Windows.Media.Color;

namespace LumaCast;

public static class FeatureTests
{
    public static void Import(string folder, Action<bool, string> check)
    {
        var image = Path.Combine(folder, "import-image.png");
        // A 100×50 solid red image. At scale 3 in the fixture it becomes 300×150 OBS pixels, which
        // the checks below expect to land at X 100, width 200.
        using (var bitmap = new Bitmap(100, 50))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Red);
            bitmap.Save(image);
        }

        var collection = Path.Combine(folder, "obs-fixture.json");
        // The fixture mixes reference styles. "Photo renamed" finds its source through
        // source_uuid, and the other items go by name. Label's color 16711680 (0xFF0000) is
        // expected back as #0000FF, so the low byte is read as red. The image path is
        // JSON-serialized and replaces the quoted placeholder, so backslashes stay escaped and the
        // result is still valid JSON.
        File.WriteAllText(collection, """
{
  "resolution":{"x":1920,"y":1080},
  "scene_order":[{"name":"Gameplay"}],
  "sources":[
    {"name":"Photo","uuid":"photo","id":"image_source","settings":{"file":"__IMAGE__"}},
    {"name":"Label","id":"text_gdiplus","settings":{"text":"Hello","color":16711680,"font":{"face":"Segoe UI","size":36,"flags":1}}},
    {"name":"Screen","id":"monitor_capture","settings":{"monitor":0}},
    {"name":"Alert","id":"browser_source","settings":{"url":"https://example.invalid/private-token-not-for-import"}},
    {"name":"Green","id":"color_source_v3","settings":{"width":300,"height":90,"color":4278255360}},
    {"name":"Nested","id":"scene","settings":{"items":[{"name":"Green","pos":{"x":30,"y":60},"scale":{"x":1,"y":1},"align":5}]}},
    {"name":"Gameplay","id":"scene","settings":{"items":[
      {"name":"Photo renamed","source_uuid":"photo","pos":{"x":150,"y":75},"scale":{"x":3,"y":3},"align":5,"visible":true},
      {"name":"Label","pos":{"x":300,"y":150},"scale":{"x":1,"y":1},"align":5,"visible":false},
      {"name":"Screen","pos":{"x":0,"y":0},"scale":{"x":1,"y":1},"align":5},
      {"name":"Alert"},
      {"name":"Nested","pos":{"x":60,"y":30},"scale":{"x":2,"y":2},"align":5},
      {"name":"Photo renamed","source_uuid":"photo","crop_left":20}
    ]}}
  ]
}
""".Replace("\"__IMAGE__\"", JsonSerializer.Serialize(image)));
        // Snapshot of the fixture's bytes, compared after CopyImages to prove the import never
        // writes to the collection.
        var before = File.ReadAllBytes(collection);

        var result = ObsImport.Read(collection, 1920, 1080);
        var gameplay = result.Scenes[0];
        // Two scenes come back because Nested is a scene as well. Gameplay comes first, following
        // scene_order, and its name gets the "OBS / " prefix.
        check(result.Scenes.Count == 2 && gameplay.Name == "OBS / Gameplay", "OBS scene order imported");
        // Six Gameplay items yield four layers. Alert is unsupported, the cropped second photo is
        // dropped, and Nested becomes one flattened layer. The remaining items keep their listed
        // order.
        check(gameplay.Layers.Count == 4 && gameplay.Layers[0].Kind == "Image",
            "OBS UUID source resolution and stacking order");
        // Worked example with a two-thirds scale: pos x 150 becomes 100, y 75 becomes 50, and
        // width 100×3=300 becomes 200.
        check(gameplay.Layers[0].X == 100 && gameplay.Layers[0].Y == 50 && gameplay.Layers[0].Width == 200,
            "OBS transforms scaled to LumaCast canvas");
        check(gameplay.Layers[1].Color == "#0000FF" && !gameplay.Layers[1].Visible,
            "OBS text color and visibility imported");
        // Monitor capture is kept as a layer, but hidden and with Path "None", so it shows nothing
        // until the user picks a source again.
        check(gameplay.Layers[2].Kind == "Capture" && !gameplay.Layers[2].Visible && gameplay.Layers[2].Path == "None",
            "Imported capture requires explicit relinking");
        // Flattening composes the transforms. Green sits at (30,60) inside Nested, and Nested is
        // at (60,30) with scale 2. That gives 60+2×30=120 and 30+2×60=150, which become 80 and 100
        // after the two-thirds scale.
        check(gameplay.Layers[3].X == 80 && gameplay.Layers[3].Y == 100,
            "Nested OBS scene flattened with transform");
        // Warnings name the unsupported source by its id and mention crop. The browser URL must
        // not appear in any of them.
        check(result.Warnings.Any(w => w.Contains("browser_source")) && result.Warnings.Any(w => w.Contains("crop")),
            "Unsupported OBS sources and cropped content reported");
        check(!string.Join("", result.Warnings).Contains("private-token"),
            "Import report excludes browser URLs");

        // Copies referenced images into the studio folder and rewrites each layer's Path, so the
        // checks read the path from the layer again.
        ObsImport.CopyImages(result);
        check(File.Exists(gameplay.Layers[0].Path) && gameplay.Layers[0].Path.StartsWith(Store.Root),
            "OBS image asset copied into studio");
        check(File.ReadAllBytes(collection).SequenceEqual(before), "OBS collection remains unchanged");

        var settings = new StudioSettings();
        settings.Scenes.AddRange(result.Scenes);
        Store.Save(settings);
        // New StudioSettings already holds starter scenes. Five after saving means the three
        // defaults plus the two imported scenes.
        check(Store.Load().Scenes.Count == 5, "Imported scenes persist alongside existing scenes");
        // Puts the saved settings back to defaults so later tests start from a known state.
        Store.Save(new StudioSettings());

        using var compositor = new Compositor();
        using var frame = compositor.Render(gameplay, 1280, 720);
        // Pixel (110,55) lies inside the photo's 100..300 × 50..150 area on the 1280×720 frame, so
        // it must be red.
        check(frame.GetPixel(110, 55).R > 200, "Imported image is rendered at expected position");
    }

    public static async Task Clips(string folder, OutputProfile profile, Action<bool, string> check)
    {
        var settings = new StudioSettings();
        var engine = new Broadcast { Scene = settings.Scenes[0].Snapshot() };
        var replay = new ReplayBuffer(30);
        // Kept before disposal, so the end of the test can confirm the buffer directory is gone.
        var bufferPath = replay.DirectoryPath;
        engine.SetReplay(replay);
        // Bounds the whole engine run. If the steps below stall, the run is still cancelled.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var run = engine.RunAsync(settings, profile, null, false,
            Path.Combine(folder, "unused.mkv"), stop.Token);

        try
        {
            var early = false;
            // Saving before any segment exists must throw InvalidOperationException, not return an
            // empty or broken file.
            try { await replay.SaveAsync(folder); } catch (InvalidOperationException) { early = true; }
            check(early, "Clip save before warmup has a clear error");

            var clock = Stopwatch.StartNew();
            // Polls every 250 ms for at most 12 seconds until six seconds of segments exist. Prune
            // runs on each pass as it would during normal use.
            while (replay.AvailableSeconds < 6 && clock.Elapsed.TotalSeconds < 12)
            {
                await Task.Delay(250);
                replay.Prune();
            }
            // If the engine already failed, awaiting it rethrows the real exception, not a
            // misleading timeout check.
            if (run.IsFaulted) await run;
            check(replay.AvailableSeconds >= 6, "Rolling replay segments become available");

            var clip = await replay.SaveAsync(folder);
            check(File.Exists(clip) && Path.GetExtension(clip) == ".mp4", "Replay exports shareable MP4");
            check(!run.IsCompleted, "Saving a clip does not interrupt buffering");

            // Decodes the clip to a null output. Stderr must be empty apart from lines about
            // non-monotonic DTS.
            using (var process = Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg,
                "-v", "error", "-i", clip, "-fps_mode", "passthrough", "-f", "null", "-")))
            {
                // Both pipes are read while the process runs. A child blocked on a full pipe would
                // never exit.
                var error = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                check(process.ExitCode == 0 && (await error).Split('\n')
                    .All(line => line.Trim().Length == 0 || line.Contains("non monotonically increasing dts")),
                    "Saved replay clip decodes cleanly");
                await stdout;
            }

            using (var process = Process.Start(Encoders.ProcessInfo(Encoders.Ffprobe,
                "-v", "error", "-show_streams", "-show_format", "-of", "json", clip)))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                await error;
                using var data = JsonDocument.Parse(await stdout);
                var streams = data.RootElement.GetProperty("streams").EnumerateArray().ToArray();
                check(streams.Any(s => s.GetProperty("codec_name").GetString() == "h264")
                    && streams.Any(s => s.GetProperty("codec_name").GetString() == "aac"),
                    "Replay clip preserves H.264 video and AAC audio");
                // ffprobe reports duration as a string. The invariant culture keeps the decimal
                // point parsing the same in any locale.
                var seconds = double.Parse(data.RootElement.GetProperty("format")
                    .GetProperty("duration").GetString()!, CultureInfo.InvariantCulture);
                // About six seconds were buffered, so the accepted range is five up to, but not
                // including, twelve.
                check(seconds is >= 5 and < 12, "Replay clip duration matches completed segments");
            }

            // A second save must return a new path while the first clip still exists.
            check(await replay.SaveAsync(folder) != clip && File.Exists(clip),
                "Repeated clip saves never overwrite earlier clips");
        }
        finally
        {
            stop.Cancel();
            // The replay is always disposed and detached, even when awaiting the cancelled run
            // throws.
            try { await run; } finally { replay.Dispose(); engine.SetReplay(null); }
        }
        check(!Directory.Exists(bufferPath), "Stopping replay removes only its temporary buffer");

        using var bounded = new ReplayBuffer(30);
        // Forty listed segments of two seconds each (0–2 through 78–80) and forty-one part files.
        // part-000040 is on disk but not yet in the list, like a segment still being written.
        var oldLines = Enumerable.Range(0, 40)
            .Select(i => $"part-{i:000000}.mkv,{i * 2},{i * 2 + 2}").ToArray();
        File.WriteAllLines(Path.Combine(bounded.DirectoryPath, "segments.csv"), oldLines);
        foreach (var i in Enumerable.Range(0, 41))
            File.WriteAllBytes(Path.Combine(bounded.DirectoryPath, $"part-{i:000000}.mkv"), new byte[1]);
        bounded.Prune();
        // Pruning down to a bounded window must leave at most 19 part files while keeping the
        // unlisted newest one.
        check(Directory.GetFiles(bounded.DirectoryPath, "part-*.mkv").Length <= 19,
            "Replay disk retention is bounded");
        check(File.Exists(Path.Combine(bounded.DirectoryPath, "part-000040.mkv")),
            "Replay pruning preserves the current incomplete segment");
    }

    public static void Fixes(string folder, Action<bool, string> check)
    {
        // The three low modifier bits must all be set for Ctrl, Shift and Alt together.
        check(Hotkeys.TryParse("Ctrl+Shift+Alt+S", out var mods, out var key)
            && key == 'S' && (mods & 7) == 7,
            "Shortcut text parses");
        // A digit key comes back as its character code, so '0' maps to 48.
        check(Hotkeys.TryParse("Ctrl+Shift+Alt+0", out _, out key) && key == (uint)'0', "Shortcut digit parses");
        check(!Hotkeys.TryParse("", out _, out _), "Empty shortcut means off");
        check(Hotkeys.TryParseModifiers("Ctrl+Shift+Alt", out mods) && (mods & 7) == 7,
            "Scene shortcut modifiers parse");
        // Windows reports AltGr as Ctrl+Alt, so defaults must not form a combination that types a
        // character.
        check(!Hotkeys.TypesCharacter("Ctrl+Shift+Alt+0"), "Default shortcuts never collide with AltGr");
        var modern = new StudioSettings();
        check(modern.HotkeyBreak.Contains("Shift") && modern.HotkeySaveClip.Contains("Shift") && modern.HotkeyBuffer.Contains("Shift"),
            "Default shortcuts include Shift");
        check(modern.Scenes[1].Capture == "None", "Starter Gameplay scene doesn't capture the whole display");
        check(modern.Scenes.SelectMany(s => s.Layers).All(l => !l.Text.Contains("BRIRORIA")),
            "Starter scenes have no personal leftovers");

        // Tuples of handle, X, process, class and title. Match keys read
        // "App:process|class|title", with an optional "#n" to pick among same-titled windows.
        var targets = new List<(nint Handle, int X, string Process, string Class, string Title)>
        {
            (11, 500, "Muh", "Ragnarok", "MuhRO"),
            (12, 900, "Muh", "Ragnarok", "MuhRO"),
            (13, 300, "brave", "Chrome", "(58) Stream - Brave")
        };
        // Only the unread count in Brave's title differs, and the window still resolves to handle
        // 13.
        check(Desktop.Match("App:brave|Chrome|(12) Stream - Brave", targets) == 13,
            "A changed window title keeps its capture");
        check(Desktop.Match("App:Muh|Ragnarok|MuhRO", targets) == 11, "First of two same-titled windows");
        check(Desktop.Match("App:Muh|Ragnarok|MuhRO#2", targets) == 12, "Second of two same-titled windows");
        check(Desktop.Match("App:notepad|Notepad|x", targets) == nint.Zero, "A closed program matches nothing");
        check(Desktop.IsWindowTarget("Window:Old save") && Desktop.IsWindowTarget("App:a|b|c")
            && !Desktop.IsWindowTarget("Monitor:0"), "Old and new window saves are recognized");

        // The GPU name separates dedicated from shared graphics. Each profile check only changes
        // the mode, encoder, quality and requested bitrate.
        var dedicated = new Rig("NVIDIA GeForce RTX 3070 Ti", "cpu", 16, 1UL);
        var shared = new Rig("AMD Radeon(TM) Graphics", "cpu", 8, 1UL);
        check(Encoders.ChooseProfile(dedicated, "Auto", "h264_nvenc", "Auto", 0).Height == 720
            && !Encoders.ChooseProfile(dedicated, "Auto", "h264_nvenc", "Auto", 0).Balanced,
            "Auto stays as it was on dedicated graphics");
        check(Encoders.ChooseProfile(shared, "Auto", "h264_amf", "Auto", 0).Height == 540,
            "Auto stays low on shared graphics");
        var highDetail = Encoders.ChooseProfile(dedicated, "Auto", "h264_nvenc", "1080p", 0);
        // An explicit 1080p choice on dedicated graphics yields 1920×1080 at 30 fps and 6000, with
        // the balanced preset.
        check(highDetail.Width == 1920 && highDetail.Height == 1080 && highDetail.Fps == 30
            && highDetail.Bitrate == 6000 && highDetail.Balanced, "1080p can be chosen");
        check(Encoders.VideoArgs(highDetail).Contains("p4"), "Chosen quality uses the slower encoder preset");
        check(!Encoders.ChooseProfile(shared, "Auto", "h264_amf", "1080p", 0).Balanced,
            "Shared graphics keeps the fast preset");
        // A requested 99999 is capped to 8000 for 720p.
        check(Encoders.ChooseProfile(dedicated, "Auto", "h264_nvenc", "720p", 99999).Bitrate == 8000,
            "Bitrate is capped");

        var audioOff = new StudioSettings { DesktopAudio = false, Microphone = false };
        // A synthetic mixer produces signal without devices. Each Read(960) updates DesktopPeak
        // for the block just pulled.
        using (var quiet = new AudioMixer(audioOff, synthetic: true))
        {
            quiet.Read(960);
            check(quiet.DesktopPeak == 0f, "A channel that is off stays silent");
            // Apply turns desktop audio on at runtime, so the next read must show a nonzero peak.
            quiet.Apply(true, false, 0.8f, 0.8f);
            quiet.Read(960);
            check(quiet.DesktopPeak > 0, "A channel can be switched on during output");
            // Muted silences output but leaves DesktopEnabled true, so ending the break restores
            // sound without touching settings.
            quiet.Muted = true;
            quiet.Read(960);
            check(quiet.DesktopPeak == 0f && quiet.DesktopEnabled, "Quick break mutes without changing the setting");
            quiet.Muted = false;
            quiet.Read(960);
            check(quiet.DesktopPeak > 0, "Audio returns after the break");
        }

        var path = Path.Combine(Store.Root, "studio.json");
        var original = File.Exists(path) ? File.ReadAllText(path) : null;
        // A legacy file with only EncoderMode, OutputFolder and one scene. Loading it must turn
        // "Low impact" into Auto at 360p and fill in missing hotkeys.
        File.WriteAllText(path, "{\"EncoderMode\":\"Low impact\",\"OutputFolder\":\"C:\\\\Videos\",\"Scenes\":[{\"Name\":\"A\",\"Capture\":\"Window:Game\",\"Layers\":[]}]}");
        var migrated = Store.Load();
        check(migrated.EncoderMode == "Auto" && migrated.Quality == "360p", "Old Low impact setting becomes 360p");
        check(migrated.Scenes[0].Capture == "Window:Game" && migrated.HotkeySaveClip.Length > 0,
            "Older settings files load with new defaults");
        // Restores the earlier studio.json only when one existed before the test.
        if (original is not null) File.WriteAllText(path, original);

        // The manifest is keyed by app name, and the sha256 is 64 hex characters. Validate runs
        // only when parsing returned an entry.
        var release = Updates.ParseManifest(Encoding.UTF8.GetBytes(
            "{\"lumacast\":{\"filename\":\"priralor-lumacast-9.9.9.zip\",\"version\":\"9.9.9\",\"bytes\":5,\"sha256\":\"" + new string('a', 64) + "\"}}"));
        var valid = release is not null;
        if (valid) Updates.Validate(release!);
        check(valid, "Site manifest entry passes update validation");
        check(Updates.ParseManifest(Encoding.UTF8.GetBytes("{\"bongo\":{}}")) is null,
            "A manifest without this app means no update");

        // Two unrelated key pairs. ToXmlString(false) exports only the public part, which is all
        // VerifyManifest receives.
        using var sender = RSA.Create(2048);
        using var stranger = RSA.Create(2048);
        var listText = Encoding.UTF8.GetBytes("{}");
        var sig = sender.SignData(listText, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // A correct signature returns quietly. A wrong key or changed bytes must throw
        // InvalidDataException.
        Updates.VerifyManifest(listText, sig, sender.ToXmlString(false));
        var imposter = false;
        try { Updates.VerifyManifest(listText, sig, stranger.ToXmlString(false)); }
        catch (InvalidDataException) { imposter = true; }
        check(imposter, "An update list signed by another key is refused");
        var liar = false;
        // "{ }" differs from the signed "{}" by one space, enough to fail verification.
        try { Updates.VerifyManifest(Encoding.UTF8.GetBytes("{ }"), sig, sender.ToXmlString(false)); }
        catch (InvalidDataException) { liar = true; }
        check(liar, "A changed update list is refused");

        using (var buffer = new ReplayBuffer(30))
        {
            // Each generation returns a list path and a numbered segment pattern, starting at 001.
            var (firstList, firstPattern) = buffer.NextGeneration("720p");
            check(firstPattern.Contains("part-001-"), "Clip buffer generations are numbered");
            File.WriteAllLines(firstList, new[] { "part-001-000000.mkv,10,12", "part-001-000001.mkv,12,14" });
            var (secondList, _) = buffer.NextGeneration("720p");
            File.WriteAllLines(secondList, new[] { "part-002-000000.mkv,0,2" });
            // The first list covers 10–14 (four seconds) and the second covers 0–2 (two seconds).
            // Same-size generations are summed to six seconds.
            check(Math.Abs(buffer.AvailableSeconds - 6) < .01, "An encoder restart continues the clip buffer");
            buffer.NextGeneration("1080p");
            // A different picture size deletes earlier lists and resets available time to zero.
            check(!File.Exists(firstList) && buffer.AvailableSeconds == 0, "A changed picture size starts a new clip buffer");
        }
    }

    public static async Task TogetherLive(string folder, OutputProfile profile,
        Action<bool, string> check)
    {
        // Binding to port 0 gets a free port. The listener is stopped at once so ffmpeg can take
        // the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var target = $"rtmp://127.0.0.1:{port}/live/together";
        var settings = new StudioSettings { DesktopAudio = true };
        var engine = new Broadcast { Scene = settings.Scenes[0].Snapshot() };
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(90));

        // Stands in for Twitch: accepts the RTMP connection and copies it to a file.
        Process? Sink(string name)
        {
            // With -listen 1, ffmpeg acts as the RTMP server and copies the stream into an FLV
            // file without re-encoding. Both pipes are drained in the background so the process
            // never blocks on them.
            var p = Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg, "-hide_banner",
                "-loglevel", "error", "-listen", "1", "-i", target,
                "-c", "copy", "-y", Path.Combine(folder, name + ".flv")))!;
            _ = p.StandardError.ReadToEndAsync();
            _ = p.StandardOutput.ReadToEndAsync();
            return p;
        }

        var sink = Sink("together-first");
        Process? second = null;
        var recording = Path.Combine(folder, "together.mkv");
        using var buffer = new ReplayBuffer(30);
        // Gives the listener time to open before the engine connects.
        await Task.Delay(400);
        var run = engine.RunLoopbackAsync(settings, profile, target, stop.Token);
        try
        {
            var clock = Stopwatch.StartNew();
            while (!engine.IsLiveConnected && clock.Elapsed.TotalSeconds < 15) await Task.Delay(100);
            check(engine.IsLiveConnected, "Live output connects");
            // Records the encoder's process id. The checks after starting outputs and after the
            // drop compare against it to prove the same process kept running.
            var encoder = engine.ProcessId.GetValueOrDefault();

            // Recording and replay are attached only after the live output connects, to show they
            // join a running encoder.
            engine.SetRecording(recording);
            engine.SetReplay(buffer);
            clock.Restart();
            while (buffer.AvailableSeconds < 4 && clock.Elapsed.TotalSeconds < 15) await Task.Delay(200);
            check(buffer.AvailableSeconds >= 4, "Clip buffer starts during a live stream");
            check(new FileInfo(recording).Length > 1000, "Recording starts during a live stream");
            check(engine.ProcessId == encoder, "Starting outputs doesn't restart the encoder");

            var early = await buffer.SaveAsync(folder);
            check(File.Exists(early), "A clip saves during a live stream");

            // Twitch goes away without warning. Local outputs must not notice.
            sink.Kill(entireProcessTree: true);
            // Waits for the listener to die so the connection is really gone before waiting for
            // the reconnect state.
            await sink.WaitForExitAsync();
            clock.Restart();
            while (!engine.IsRecovering && clock.Elapsed.TotalSeconds < 25) await Task.Delay(100);
            check(engine.IsRecovering, "A Twitch drop enters the reconnect state");

            var before = buffer.AvailableSeconds;
            var size = new FileInfo(recording).Length;
            await Task.Delay(5000);
            // The buffer must grow over five seconds unless it was already near its 30-second
            // window (29 or more).
            check(buffer.AvailableSeconds > before || before >= 29,
                "The clip buffer keeps running during a Twitch drop");
            check(new FileInfo(recording).Length > size, "The recording keeps growing during a Twitch drop");
            check(engine.ProcessId == encoder, "A Twitch drop doesn't restart the encoder");
            check(File.Exists(await buffer.SaveAsync(folder)), "A clip saves during a Twitch drop");

            // And comes back.
            second = Sink("together-second");
            // Polls up to 40 seconds for the engine to reconnect to the second listener.
            clock.Restart();
            while (!engine.IsLiveConnected && clock.Elapsed.TotalSeconds < 40) await Task.Delay(200);
            check(engine.IsLiveConnected && !engine.IsRecovering, "Twitch reconnects with the local outputs running");

            await Task.Delay(1500);
            // Ends only the live output. The encoder, recording and replay must keep running.
            engine.SetLive(null, false);
            await Task.Delay(1500);
            check(!engine.HasLive && engine.ProcessId == encoder && !run.IsCompleted,
                "Ending the stream leaves recording and clips running");
            // Detaches the local outputs before cancellation, so the recording file is closed by
            // the engine.
            engine.SetRecording(null);
            engine.SetReplay(null);
        }
        finally
        {
            stop.Cancel();
            // Cancellation is the expected end of the run, so OperationCanceledException is
            // swallowed. Any listener still alive is then killed.
            try { await run; } catch (OperationCanceledException) { }
            foreach (var p in new[] { sink, second })
                if (p is not null && !p.HasExited) p.Kill(entireProcessTree: true);
        }
        // After the run finishes, ProcessId must be cleared, showing the encoder process was
        // reaped.
        check(engine.ProcessId is null, "Everything stops and the encoder is reaped");

        // Decodes the whole-session recording. It must play without error and be larger than
        // 100,000 bytes.
        using var playback = Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg,
            "-v", "error", "-i", recording, "-f", "null", "-"))!;
        var error = playback.StandardError.ReadToEndAsync();
        var stdout = playback.StandardOutput.ReadToEndAsync();
        await playback.WaitForExitAsync();
        check(playback.ExitCode == 0 && new FileInfo(recording).Length > 100_000,
            "The recording from the whole session plays");
        await error;
        await stdout;
    }
}
