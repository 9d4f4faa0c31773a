/*
 * Mixes desktop loopback audio and microphone audio into one stream of interleaved stereo float
 * samples at 48 kHz. Apply records the enable flags and volumes and opens a WASAPI capture the
 * first time a channel is turned on. Each capture feeds a buffer on its own thread, and NAudio
 * providers convert that buffer to 48 kHz stereo. Read pulls a block from each source, applies
 * mute, enable and volume, records peaks and returns raw float bytes. The volatile flags can be
 * set from other threads while Read runs, and in synthetic mode no device opens and a tone
 * replaces desktop audio.
 */
namespace LumaCast;

using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// One audio output. Mixes desktop loopback and microphone into interleaved
/// stereo float frames.
/// </summary>
public sealed class AudioMixer : IDisposable
{
    /// <summary>
    /// Null until Open succeeds. A null source simply contributes silence in Read.
    /// </summary>
    private ISampleProvider? desktop, mic;
    private readonly List<WasapiCapture> captures = [];
    private readonly List<MMDevice> devices = [];
    private float[] desktopSamples = [];
    private float[] micSamples = [];
    /// <summary>
    /// Reused between calls, so the array Read returns is overwritten by the next Read.
    /// </summary>
    private byte[] outputBytes = [];
    private readonly bool testTone;
    /// <summary>
    /// Count of frames rendered so far, used only for the phase of the synthetic tone.
    /// </summary>
    private long sample;
    private readonly object openLock = new();
    public volatile bool MicEnabled;
    public volatile bool Muted;
    public volatile float DesktopVolume = 0.8f, MicVolume = 0.8f;
    public volatile bool DesktopEnabled = true;
    public float DesktopPeak { get; private set; }
    public float MicPeak { get; private set; }
    private readonly StudioSettings? source;
    public string Warning { get; private set; } = "";

    /// <summary>Lists capture and loopback sources for the settings drop-downs.</summary>
    public static List<AudioDevice> Devices(DataFlow flow)
    {
        // The empty id stands for the Windows default, which Open resolves when the id is empty.
        var list = new List<AudioDevice> { new("", "Windows default") };
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            list.Add(new AudioDevice(device.ID, device.FriendlyName));
            device.Dispose();
        }
        return list;
    }

    public AudioMixer(StudioSettings settings, bool synthetic = false)
    {
        testTone = synthetic;
        source = settings;
        Apply(settings.DesktopAudio, settings.Microphone, settings.DesktopVolume, settings.MicVolume);
    }

    /// <summary>
    /// Sources start on demand. Opening the microphone at startup shows its
    /// indicator in Windows even when Microphone is off. Capture opens when a
    /// channel turns on.
    /// </summary>
    public void Apply(bool desktopOn, bool micOn, float desktopVolume, float micVolume)
    {
        DesktopEnabled = desktopOn;
        MicEnabled = micOn;
        DesktopVolume = desktopVolume;
        MicVolume = micVolume;
        // In synthetic mode only the flags and volumes change.
        if (testTone || source == null) return;
        lock (openLock)
        {
            // A source opens once and stays open. Turning a channel off later only zeroes its
            // share in Read.
            if (desktopOn && desktop == null) desktop = Open(source.OutputDevice, DataFlow.Render, loopback: true);
            if (micOn && mic == null) mic = Open(source.MicDevice, DataFlow.Capture, loopback: false);
        }
    }

    private ISampleProvider? Open(string id, DataFlow flow, bool loopback)
    {
        WasapiCapture? capture = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = string.IsNullOrEmpty(id) ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia)
                : enumerator.GetDevice(id);
            // Kept so Dispose can release the device.
            devices.Add(device);
            capture = loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
            // 250 ms of buffering. Overflow is dropped, and ReadFully pads with silence, so Read
            // always gets the full count.
            var buffer = new BufferedWaveProvider(capture.WaveFormat)
            {
                BufferDuration = TimeSpan.FromMilliseconds(250),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };
            capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            capture.RecordingStopped += (_, e) =>
            {
                // Only an error stop sets the warning. A normal stop leaves Warning unchanged.
                if (e.Exception != null) Warning = (loopback ? "Desktop" : "Microphone") + " audio stopped. Reconnect the device and restart output.";
            };
            ISampleProvider provider = buffer.ToSampleProvider();
            // For example, a 44.1 kHz mono microphone becomes stereo here and is then resampled to
            // 48000 Hz.
            if (provider.WaveFormat.Channels == 1) provider = new MonoToStereoSampleProvider(provider);
            if (provider.WaveFormat.Channels > 2)
                provider = new MultiplexingSampleProvider([provider], 2); // keeps the first two channels
            if (provider.WaveFormat.SampleRate != 48000)
                provider = new WdlResamplingSampleProvider(provider, 48000);
            capture.StartRecording();
            captures.Add(capture);
            return provider;
        }
        catch (Exception ex)
        {
            // On failure the partly opened capture is disposed and the channel stays null, so it
            // can be retried by a later Apply.
            capture?.Dispose();
            Warning = (loopback ? "Desktop" : "Microphone") + " audio unavailable: " + ex.Message;
            return null;
        }
    }

    /// <summary>Renders <paramref name="frames"/> stereo float samples.</summary>
    public byte[] Read(int frames)
    {
        // Stereo doubles the count. For example, 480 frames needs 960 floats and 3840 bytes.
        int needed = frames * 2;
        // Buffers are reallocated only when the frame count changes.
        if (desktopSamples.Length != needed)
        {
            desktopSamples = new float[needed];
            micSamples = new float[needed];
            outputBytes = new byte[needed * sizeof(float)];
        }
        var d = desktopSamples;
        var m = micSamples;
        var bytes = outputBytes;
        Array.Clear(d);
        Array.Clear(m);
        // Each field is read once so the same source is used through the whole call.
        var desktopSource = desktop;
        var micSource = mic;
        desktopSource?.Read(d, 0, needed);
        micSource?.Read(m, 0, needed);
        // Peaks cover only this block and are measured after mute and volume.
        DesktopPeak = 0f;
        MicPeak = 0f;
        for (int i = 0; i < needed; i++)
        {
            // Using sample + i / 2 gives both channels of a frame the same tone value. The tone
            // overwrites any desktop data.
            if (testTone) d[i] = (float)(Math.Sin(2764.601535159018 * (sample + i / 2) / 48000.0) * 0.12);
            float value = ((DesktopEnabled && !Muted) ? d[i] * DesktopVolume : 0f)
                        + (MicEnabled && !Muted ? m[i] * MicVolume : 0f);
            DesktopPeak = Math.Max(DesktopPeak, Math.Abs((DesktopEnabled && !Muted) ? d[i] * DesktopVolume : 0f));
            MicPeak = Math.Max(MicPeak, Math.Abs((MicEnabled && !Muted) ? m[i] * MicVolume : 0f));
            // Clamping limits summed channels. For example, desktop 0.9 × 0.8 plus microphone 0.5
            // × 0.8 gives 1.12, which is written as 0.98.
            BitConverter.TryWriteBytes(bytes.AsSpan(i * sizeof(float), sizeof(float)), Math.Clamp(value, -0.98f, 0.98f));
        }
        // Advances by frames, not by floats.
        sample += frames;
        return bytes;
    }

    public void Dispose()
    {
        // Clears the sources under the same lock that Apply uses to open them.
        lock (openLock)
        {
            desktop = null;
            mic = null;
        }
        foreach (var capture in captures)
        {
            // Stop errors are ignored so that every capture and device is still disposed.
            try { capture.StopRecording(); } catch { }
            capture.Dispose();
        }
        foreach (var device in devices) device.Dispose();
    }
}
