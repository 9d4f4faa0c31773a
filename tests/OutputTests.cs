/*
 * Drives Broadcast end to end with a synthetic scene and the software profile from
 * Checks.Software, then inspects the written files with ffprobe through the Run helper. The first
 * test records for six seconds and checks codecs, duration, how closely audio and video end
 * together and keyframe spacing; it then kills the process whose id the engine reports and
 * requires an IOException, a cleared ProcessId and a working later run. Another test saves a
 * replay clip and checks its timestamps for gaps. The last pins Twitch target formatting and key
 * redaction.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace LumaCast.Tests;

public class OutputTests
{
    [Fact]
    public async Task RecordingKeepsSoundWithPictureAndSurvivesAnEncoderCrash()
    {
        var folder = Checks.Folder();
        var profile = await Checks.Software();
        var settings = new StudioSettings();
        var engine = new Broadcast { Scene = settings.Scenes[0].Snapshot() };
        var file = Path.Combine(folder, "take.mkv");
        var clock = Stopwatch.StartNew();
        // Stays at MaxValue if OutputStarted never fires, which fails the assertion below.
        var started = TimeSpan.MaxValue;
        engine.OutputStarted += () => started = clock.Elapsed;
        // Cancelling after 6 s ends the recording, which is why the duration must fall between 5
        // and 7 s.
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
            await engine.RunAsync(settings, profile, null, false, file, stop.Token, synthetic: true);
        // The self-test checks for output progress 4.5 s after the start.
        Assert.True(started < TimeSpan.FromSeconds(4.5), $"Output started after {started}");

        // Asks ffprobe for each packet's stream, timestamps and flags, each stream's codec and the
        // container duration, as JSON.
        using var probe = JsonDocument.Parse(await Run(Encoders.Ffprobe, "-v", "error", "-show_entries",
            "packet=stream_index,pts_time,duration_time,flags:stream=codec_name:format=duration", "-of", "json", file));
        var root = probe.RootElement;
        Assert.Equal(["h264", "aac"], root.GetProperty("streams").EnumerateArray().Select(s => s.GetProperty("codec_name").GetString()));
        Assert.InRange(SelfTest.Number(root.GetProperty("format"), "duration"), 5, 7);
        var packets = root.GetProperty("packets").EnumerateArray().ToArray();
        // A stream ends at the largest pts_time plus duration_time among its packets.
        double End(int stream) => packets.Where(p => p.GetProperty("stream_index").GetInt32() == stream)
            .Max(p => SelfTest.Number(p, "pts_time") + SelfTest.Number(p, "duration_time"));
        // For example, video ending at 6.02 s and audio at 5.90 s differ by 0.12 s, which passes.
        Assert.InRange(End(0) - End(1), -0.25, 0.25);
        // A K in the packet flags marks a keyframe.
        var keyframes = packets.Where(p => p.GetProperty("stream_index").GetInt32() == 0 && p.GetProperty("flags").GetString()!.Contains('K'))
            .Select(p => SelfTest.Number(p, "pts_time")).ToArray();
        // At least three keyframes, each within 2.01 s of the one before.
        Assert.True(keyframes.Length >= 3 && keyframes.Zip(keyframes.Skip(1), (a, b) => b - a).All(gap => gap <= 2.01));

        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            var run = engine.RunAsync(settings, profile, null, false, Path.Combine(folder, "killed.mkv"), stop.Token, synthetic: true);
            while (engine.Frames < 30 && !run.IsCompleted) await Task.Delay(100);
            Process.GetProcessById(engine.ProcessId!.Value).Kill();
            await Assert.ThrowsAnyAsync<IOException>(() => run);
            // After the failure the engine reports no process id.
            Assert.Null(engine.ProcessId);
        }
        // The same engine records again, showing that the killed run left it usable.
        var again = Path.Combine(folder, "again.mkv");
        using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            await engine.RunAsync(settings, profile, null, false, again, stop.Token, synthetic: true);
        Assert.True(engine.Frames > 10 && new FileInfo(again).Length > 10_000);
    }

    [Fact]
    public async Task ClipBuffer()
    {
        var folder = Checks.Folder();
        await FeatureTests.Clips(folder, await Checks.Software(), Checks.Assert);
    }

    [Fact]
    public async Task SavedClipRunsOnWithoutGapsAtPartJoins()
    {
        var folder = Checks.Folder();
        var settings = new StudioSettings();
        var engine = new Broadcast { Scene = settings.Scenes[0].Snapshot() };
        using var replay = new ReplayBuffer(30);
        engine.SetReplay(replay);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // A null file path means nothing is recorded; the frames only feed the replay buffer.
        var run = engine.RunAsync(settings, await Checks.Software(), null, false, null, stop.Token, synthetic: true);
        while (replay.AvailableSeconds < 10 && !run.IsCompleted) await Task.Delay(250);
        var clip = await replay.SaveAsync(folder);
        // Cancelling and awaiting the run lets it finish before the clip is probed.
        stop.Cancel();
        await run;

        using var probe = JsonDocument.Parse(await Run(Encoders.Ffprobe, "-v", "error", "-show_entries", "packet=stream_index,pts_time", "-of", "json", clip));
        var packets = probe.RootElement.GetProperty("packets").EnumerateArray().ToArray();
        double[] Times(int stream) => [.. packets.Where(p => p.GetProperty("stream_index").GetInt32() == stream).Select(p => SelfTest.Number(p, "pts_time")).Order()];
        // Step is the largest gap between neighbouring sorted timestamps.
        double Step(double[] times) => times.Zip(times.Skip(1), (a, b) => b - a).Max();
        var video = Times(0);
        // At 30 fps frames are 33.3 ms apart, so a single missing frame (a 66.7 ms gap) exceeds
        // the 40 ms limit.
        Assert.InRange(Step(video), 0, 0.040);
        Assert.InRange(Step(Times(1)), 0, 0.025);
        // The video span must match its frame count at 30 fps: 301 frames should span 300 / 30 =
        // 10.0 s, within 0.1 s.
        Assert.InRange(video[^1] - video[0] - (video.Length - 1) / 30.0, -0.1, 0.1);
    }

    [Fact]
    public async Task LiveWithLocalOutputsRidesOutADrop()
    {
        var folder = Checks.Folder();
        await FeatureTests.TogetherLive(folder, await Checks.Software(), Checks.Assert);
    }

    [Fact]
    public void RecoveryProfileAndPacingRules()
    {
        Checks.Folder();
        ReliabilityTests.Policy(Checks.Assert);
    }

    [Fact]
    public void StreamKeyRules()
    {
        Checks.Folder();
        // With the bandwidth test on, the target carries the bandwidthtest=true query.
        Assert.Equal("rtmps://live.twitch.tv/app/live_1_Ab?bandwidthtest=true", Broadcast.TwitchTarget("live_1_Ab", true));
        Assert.EndsWith("/live_1_Ab", Broadcast.TwitchTarget("live_1_Ab", false));
        // A key containing a slash is refused.
        Assert.Throws<ArgumentException>(() => Broadcast.TwitchTarget("invalid/key", false));
        Assert.DoesNotContain("live_1_Ab", Broadcast.Redact("rtmps://live.twitch.tv/app/live_1_Ab: I/O error", "live_1_Ab"));
        // An empty key leaves the text unchanged.
        Assert.Equal("no key", Broadcast.Redact("no key", ""));
    }

    /// <summary>
    /// Both pipes are read while the process runs, so a full stderr pipe cannot stall it; only
    /// stdout is returned.
    /// </summary>
    static async Task<string> Run(string file, params string[] arguments)
    {
        using var process = Process.Start(Encoders.ProcessInfo(file, arguments))!;
        var output = process.StandardOutput.ReadToEndAsync();
        await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return await output;
    }
}
