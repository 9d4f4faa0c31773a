using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace LumaCast;

/// <summary>
/// One output session. The scene is composed on a frame clock and encoded once, into MPEG-TS on
/// the encoder's stdout. Each output that is on (live, recording, clip buffer) is a stream-copy
/// FFmpeg of its own fed from that stream, so one can come and go while the others keep running.
/// </summary>
public sealed class Broadcast
{
    const int Live = 0, Recording = 1, Buffer = 2;
    static readonly string[] Names = ["live output", "recording", "clip buffer"];
    // An encoder or output that shows no progress for this long has stalled.
    const long StallMilliseconds = 10_000;
    // A process gets this long to finish its file after its input ends before it is killed.
    const int ReapSeconds = 5;

    readonly object gate = new();
    readonly Output?[] outputs = new Output?[3];
    readonly List<Output> retired = [];
    readonly Stopwatch healthy = new();
    Channel<Failure> failures = Channel.CreateUnbounded<Failure>();
    volatile Scene scene = new();
    Bitmap? preview;
    string? key, liveTarget, recordingPath;
    int recordingPart, pending;
    // Frames the encoder has taken from the running clock.
    long written;
    ReplayBuffer? replay;
    // True while an encoder runs that outputs can be fed from.
    bool running;

    public Scene Scene { get => scene; set => scene = value; }
    public bool PreviewEnabled { get; set; }
    public long Frames { get; private set; }
    public long RepeatedFrames { get; private set; }
    public double RenderMs { get; private set; }
    public string? CaptureWarning { get; private set; }
    public AudioMixer? Mixer { get; private set; }
    public OutputProfile? Profile { get; private set; }
    public int? ProcessId { get; private set; }
    public bool IsRecovering { get; private set; }
    public bool IsLiveConnected { get; private set; }
    public bool HasLive => liveTarget is not null;

    public event Action<string>? Status;
    public event Action? OutputStarted;

    public Bitmap? ReadPreview()
    {
        lock (gate) return PreviewEnabled && preview is not null ? new Bitmap(preview) : null;
    }

    public static string TwitchTarget(string key, bool bandwidthTest)
    {
        key = key.Trim();
        // The key becomes part of the address, so anything but a plain token could point it elsewhere.
        if (!Regex.IsMatch(key, "^[A-Za-z0-9_-]+$"))
            throw new ArgumentException("That stream key does not look right. Copy it again from your Twitch dashboard.");
        return "rtmps://live.twitch.tv/app/" + key + (bandwidthTest ? "?bandwidthtest=true" : "");
    }

    public static string Redact(string text, string key)
        => string.IsNullOrWhiteSpace(key) ? text : text.Replace(key.Trim(), "[stream key]");

    public Task RunAsync(StudioSettings settings, OutputProfile profile, string? streamKey, bool bandwidthTest, string? recording, CancellationToken token, bool synthetic = false)
    {
        SetLive(streamKey, bandwidthTest);
        SetRecording(recording);
        return Run(settings, profile, token, synthetic);
    }

    public Task RunLoopbackAsync(StudioSettings settings, OutputProfile profile, string target, CancellationToken token)
    {
        Change(Live, () => (key, liveTarget) = (null, target));
        return Run(settings, profile, token, false);
    }

    public void SetLive(string? streamKey, bool bandwidthTest)
    {
        var target = streamKey is null ? null : TwitchTarget(streamKey, bandwidthTest);
        Change(Live, () => (key, liveTarget) = (streamKey, target));
    }

    public void SetRecording(string? path) => Change(Recording, () => (recordingPath, recordingPart) = (path, 0));

    public void SetReplay(ReplayBuffer? buffer) => Change(Buffer, () => replay = buffer);

    void Change(int kind, Action set)
    {
        lock (gate)
        {
            set();
            if (!running) return;
            // While the encoder runs, recovery can only be waiting on the live output, which is
            // replaced here.
            if (kind == Live) IsRecovering = false;
            Switch(kind);
        }
    }

    async Task Run(StudioSettings settings, OutputProfile profile, CancellationToken token, bool synthetic)
    {
        Frames = RepeatedFrames = 0;
        var policy = new RecoveryPolicy();
        Func<Task>? stop = Start(settings, profile, synthetic);
        try
        {
            while (true)
            {
                var failure = await failures.Reader.ReadAsync(token);
                // A live output that was already replaced has nothing left to report.
                lock (gate)
                    if (failure.Live is not null && failure.Live != outputs[Live]) continue;
                var secret = key ?? "";
                Store.Log("Output failure: " + Redact(failure.Error.Message, secret));
                if (!HasLive) throw failure.Error;
                var kind = failure.Signals.Classify(failure.Error, true, failure.Progressed, failure.ExitCode);
                var next = policy.Next(Profile!, kind, healthy.Elapsed.TotalSeconds);
                IsRecovering = true;
                IsLiveConnected = false;
                Status?.Invoke($"{Redact(failure.Error.Message, secret)} Trying again in {policy.DelaySeconds} s.");
                // A dropped connection only needs the live output again; the encoder, the recording
                // and the clip buffer keep running through it.
                if (failure.Live is not null && next == Profile)
                {
                    lock (gate) Retire(Live, kill: true);
                    _ = Reconnect(policy.DelaySeconds, token);
                    continue;
                }
                await stop();
                stop = null;
                await Task.Delay(policy.DelaySeconds * 1000, token);
                // The restarted recording goes to a file of its own, so the one before stays whole.
                if (recordingPath is not null) recordingPart++;
                stop = Start(settings, next, synthetic);
                IsRecovering = false;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            if (stop is not null) await stop();
            IsRecovering = IsLiveConnected = false;
        }
    }

    async Task Reconnect(int seconds, CancellationToken token)
    {
        try { await Task.Delay(seconds * 1000, token); }
        catch (OperationCanceledException) { return; }
        lock (gate)
        {
            // A whole restart that began meanwhile brings its own live output.
            if (!running) return;
            IsRecovering = false;
            if (outputs[Live] is null && liveTarget is not null)
            {
                pending = 1;
                Switch(Live);
            }
        }
    }

    /// <summary>Starts the encoder and the outputs that are on; returns what stops them again.</summary>
    Func<Task> Start(StudioSettings settings, OutputProfile profile, bool synthetic)
    {
        Profile = profile;
        var failed = failures = Channel.CreateUnbounded<Failure>();
        var signals = new FailureSignals();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Video comes on stdin and sound over a local socket, each written on its own thread:
        // FFmpeg opens its inputs one after the other, so neither may wait for the other.
        var process = Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg, [
            "-hide_banner", "-loglevel", "warning", "-nostats",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{profile.Width}x{profile.Height}", "-r", $"{profile.Fps}", "-i", "pipe:0",
            // Raw sound needs no probing, and probing it would hold up the picture for a second.
            "-probesize", "32", "-analyzeduration", "0", "-f", "f32le", "-ar", "48000", "-ac", "2", "-i", $"tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}",
            "-map", "0:v", "-map", "1:a", .. Encoders.VideoArgs(profile),
            // Codec headers at every keyframe let an output that starts mid-stream decode at once.
            // Without B-frames no sound is written after the keyframe it goes with, so each clip
            // buffer part starts at its keyframe.
            "-bf", "0", "-bsf:v", "dump_extra", "-c:a", "aac", "-b:a", "160k",
            // Each packet leaves at once: a quiet, still scene fills the write buffer so slowly
            // that the outputs would look stalled.
            "-flush_packets", "1", "-f", "mpegts", "pipe:1"]))!;
        var job = new ChildJob(process);
        var mixer = Mixer = new AudioMixer(settings, synthetic);
        var video = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true, SingleWriter = true });
        var audio = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true, SingleWriter = true });
        var stop = new CancellationTokenSource();
        var progressAt = Environment.TickCount64;
        void Fail(Exception error, int exitCode = -1) => failed.Writer.TryWrite(new(error, signals, null, exitCode, true));

        written = 0;
        var frames = Task.Factory.StartNew(() => Compose(mixer, video.Writer, audio.Writer, profile, error => Fail(error), stop.Token), TaskCreationOptions.LongRunning);
        var picture = Task.Run(async () =>
        {
            var stdin = process.StandardInput.BaseStream;
            try
            {
                await foreach (var frame in video.Reader.ReadAllAsync())
                {
                    await stdin.WriteAsync(frame);
                    Interlocked.Increment(ref written);
                }
                stdin.Close();
            }
            // The encoder is gone; its exit says why.
            catch (IOException) { }
        });
        var sound = Task.Run(async () =>
        {
            try
            {
                using var socket = await listener.AcceptSocketAsync();
                await using var stream = new NetworkStream(socket);
                await foreach (var block in audio.Reader.ReadAllAsync()) await stream.WriteAsync(block);
            }
            // The encoder went away or never connected; its exit says why.
            catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
        });
        var errors = Pump(process.StandardError, signals);
        var distribute = Task.Run(async () =>
        {
            var stdout = process.StandardOutput.BaseStream;
            var buffer = new byte[1 << 16];
            long position = 0;
            int read;
            while ((read = await stdout.ReadAsync(buffer)) > 0)
            {
                progressAt = Environment.TickCount64;
                var chunk = buffer[..read];
                lock (gate)
                    foreach (var output in outputs)
                    {
                        if (output is null) continue;
                        if (output.Joined) output.Queue.Writer.TryWrite(chunk);
                        else if (KeyframeStart(chunk, position) is var at and >= 0)
                        {
                            output.Joined = true;
                            output.Queue.Writer.TryWrite(chunk[at..]);
                        }
                    }
                position += read;
            }
            // The stream has ended, so each output finishes its file.
            lock (gate)
            {
                running = false;
                for (var kind = Live; kind <= Buffer; kind++) Retire(kind, kill: false);
            }
            await process.WaitForExitAsync();
            await errors;
            if (!stop.IsCancellationRequested) Fail(new IOException($"The encoder stopped (exit code {process.ExitCode})."), process.ExitCode);
        });
        var watch = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(1000, stop.Token);
                    var now = Environment.TickCount64;
                    if (now - progressAt > StallMilliseconds) Fail(new OutputFailure(OutputFailureKind.Stalled, "The encoder stopped making progress."));
                    lock (gate)
                        foreach (var output in outputs)
                            if (output is not null && now - output.ProgressAt > StallMilliseconds)
                                failed.Writer.TryWrite(new(new OutputFailure(OutputFailureKind.Stalled, $"The {Names[output.Kind]} stopped making progress."),
                                    output.Signals, output.Kind == Live ? output : null, -1, output.Frame > 0));
                }
            }
            catch (OperationCanceledException) { }
        });

        ProcessId = process.Id;
        pending = 1;
        healthy.Restart();
        lock (gate)
        {
            running = true;
            for (var kind = Live; kind <= Buffer; kind++) Switch(kind);
        }
        Status?.Invoke("Starting output / " + profile.Label);

        return async () =>
        {
            // The frame clock stops and the frames and sound it queued are written before the
            // encoder's inputs close, so the encoder finishes the stream and each output its file.
            stop.Cancel();
            await Reap(process);
            listener.Stop();
            await Task.WhenAll(frames, picture, sound, distribute, watch);
            Output[] closing;
            lock (gate)
            {
                running = false;
                for (var kind = Live; kind <= Buffer; kind++) Retire(kind, kill: false);
                closing = [.. retired];
                retired.Clear();
            }
            await Task.WhenAll(closing.Select(async output => { await Reap(output.Process); await output.Done; }));
            ProcessId = null;
            Mixer = null;
            mixer.Dispose();
            job.Dispose();
            process.Dispose();
            stop.Dispose();
        };
    }

    /// <summary>
    /// The frame clock. Each tick queues one frame and one frame time of sound, so sound and
    /// picture stay together; it composes a new frame only while the encoder has taken the frames
    /// before it in time, and repeats the last one otherwise.
    /// </summary>
    void Compose(AudioMixer mixer, ChannelWriter<byte[]> video, ChannelWriter<byte[]> audio, OutputProfile profile, Action<Exception> fail, CancellationToken stop)
    {
        using var compositor = new Compositor();
        var clock = Stopwatch.StartNew();
        var window = profile.Fps * 10;
        long tick = 0, repeated = 0;
        byte[]? pixels = null;
        try
        {
            while (!stop.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, tick * 1000.0 / profile.Fps - clock.Elapsed.TotalMilliseconds))))
            {
                if (FrameSchedule.Compose(Interlocked.Read(ref written), clock.Elapsed.TotalMilliseconds, profile.Fps))
                    pixels = Render(compositor, profile);
                else
                {
                    repeated++;
                    RepeatedFrames++;
                }
                video.TryWrite(pixels!);
                audio.TryWrite(mixer.Read((int)((tick + 1) * 48000 / profile.Fps - tick * 48000 / profile.Fps)).ToArray());
                Frames++;
                if (++tick % window != 0) continue;
                if (FrameSchedule.Pressure(repeated, window))
                    fail(new OutputFailure(OutputFailureKind.Pressure, "This computer could not keep up with the picture. Close heavy applications or choose a lower quality."));
                repeated = 0;
            }
        }
        catch (Exception error) { fail(error); }
        finally
        {
            video.TryComplete();
            audio.TryComplete();
        }
    }

    byte[] Render(Compositor compositor, OutputProfile profile)
    {
        var watch = Stopwatch.StartNew();
        var frame = compositor.Render(scene, profile.Width, profile.Height);
        var pixels = Compositor.Pixels(frame);
        RenderMs = watch.Elapsed.TotalMilliseconds;
        CaptureWarning = compositor.Warning;
        var keep = PreviewEnabled;
        Bitmap? old;
        lock (gate) (old, preview) = (preview, keep ? frame : null);
        old?.Dispose();
        if (!keep) frame.Dispose();
        return pixels;
    }

    /// <summary>Stops the output of this kind and starts it again when it is on. Holds the gate.</summary>
    void Switch(int kind)
    {
        Retire(kind, kill: false);
        if (!running) return;
        string[]? target = null;
        if (kind == Live && liveTarget is not null)
            target = ["-f", "flv", "-flvflags", "no_duration_filesize", liveTarget];
        else if (kind == Recording && recordingPath is not null)
            // Each finished cluster goes to disk at once, so a crash loses seconds, not the write buffer.
            target = ["-f", "matroska", "-flush_packets", "1", "-y", recordingPart == 0 ? recordingPath : Path.Combine(Path.GetDirectoryName(recordingPath)!,
                $"{Path.GetFileNameWithoutExtension(recordingPath)}-{recordingPart + 1}{Path.GetExtension(recordingPath)}")];
        else if (kind == Buffer && replay is not null)
        {
            var (list, pattern) = replay.NextGeneration(Profile!.Label);
            target = ["-f", "segment", "-segment_time", "2", "-segment_format", "matroska", "-reset_timestamps", "1",
                "-segment_list", list, "-segment_list_type", "csv", pattern];
        }
        if (target is not null) outputs[kind] = StartOutput(kind, target, kind == Buffer ? replay : null);
    }

    /// <summary>Ends the output of this kind on purpose, so its exit is no failure. Holds the gate.</summary>
    void Retire(int kind, bool kill)
    {
        retired.RemoveAll(output => output.Done.IsCompleted);
        if (outputs[kind] is not { } output) return;
        outputs[kind] = null;
        output.Ended = true;
        output.Queue.Writer.TryComplete();
        if (kill) output.Process.Kill();
        retired.Add(output);
        if (kind == Live) IsLiveConnected = false;
    }

    Output StartOutput(int kind, string[] target, ReplayBuffer? buffer)
    {
        var process = Process.Start(Encoders.ProcessInfo(Encoders.Ffmpeg, [
            "-hide_banner", "-loglevel", "warning", "-nostats", "-progress", "pipe:1",
            // The stream's codecs show in its first second; FFmpeg's default 5 s probe would hold
            // every output back that long.
            "-analyzeduration", "1000000", "-f", "mpegts", "-i", "pipe:0", "-map", "0", "-c", "copy", .. target]))!;
        var output = new Output(process, kind);
        var job = new ChildJob(process);
        var failed = failures;
        var feed = Task.Run(async () =>
        {
            try
            {
                await foreach (var chunk in output.Queue.Reader.ReadAllAsync()) await process.StandardInput.BaseStream.WriteAsync(chunk);
                process.StandardInput.Close();
            }
            // The output is gone; its exit says why.
            catch (IOException) { }
        });
        var progress = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (!line.StartsWith("frame=") || !long.TryParse(line.AsSpan(6), out var frame) || frame <= output.Frame) continue;
                var first = output.Frame == 0;
                output.Frame = frame;
                output.ProgressAt = Environment.TickCount64;
                // Nothing else prunes the buffer while the editor runs. A buffer that was just
                // turned off may already be deleted.
                try { buffer?.Prune(); } catch (IOException) { }
                if (!first) continue;
                if (kind == Live)
                {
                    IsLiveConnected = true;
                    Status?.Invoke("Live / " + Profile?.Label);
                }
                if (Interlocked.Exchange(ref pending, 0) == 1)
                {
                    healthy.Restart();
                    OutputStarted?.Invoke();
                }
            }
        });
        var errors = Pump(process.StandardError, output.Signals);
        output.Done = Task.Run(async () =>
        {
            await process.WaitForExitAsync();
            output.Queue.Writer.TryComplete();
            await Task.WhenAll(feed, progress, errors);
            if (!output.Ended)
                failed.Writer.TryWrite(new(new IOException($"The {Names[kind]} stopped (exit code {process.ExitCode})."),
                    output.Signals, kind == Live ? output : null, process.ExitCode, output.Frame > 0));
            job.Dispose();
        });
        return output;
    }

    Task Pump(StreamReader reader, FailureSignals signals)
    {
        // The key at the start is the one that this process can print.
        var secret = key ?? "";
        return Task.Run(async () =>
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                signals.Observe(line);
                Store.Log("FFmpeg: " + Redact(line, secret));
            }
        });
    }

    /// <summary>
    /// Where in this part of the MPEG-TS stream the tables written just before a video keyframe
    /// begin, or -1. An output that joins there decodes from its first packet instead of
    /// complaining about every frame before the next keyframe.
    /// </summary>
    static int KeyframeStart(byte[] chunk, long position)
    {
        var tables = -1;
        for (var at = (int)((188 - position % 188) % 188); at + 6 <= chunk.Length; at += 188)
        {
            var pid = (chunk[at + 1] & 0x1F) << 8 | chunk[at + 2];
            if (pid == 0) tables = at;
            // FFmpeg gives the first stream, the video, PID 0x100 and flags random access points
            // in the adaptation field.
            else if (pid == 0x100 && tables >= 0 && (chunk[at + 3] & 0x20) != 0 && chunk[at + 4] > 0 && (chunk[at + 5] & 0x40) != 0) return tables;
        }
        return -1;
    }

    static async Task Reap(Process process)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ReapSeconds));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
    }

    sealed record Failure(Exception Error, FailureSignals Signals, Output? Live, int ExitCode, bool Progressed);

    /// <summary>One stream-copy FFmpeg and the queue of encoded stream that feeds it.</summary>
    sealed class Output(Process process, int kind)
    {
        public readonly Process Process = process;
        public readonly int Kind = kind;
        public readonly Channel<byte[]> Queue = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
        public readonly FailureSignals Signals = new();
        public volatile bool Ended;
        public bool Joined;
        public long Frame, ProgressAt = Environment.TickCount64;
        public Task Done = Task.CompletedTask;
    }
}
