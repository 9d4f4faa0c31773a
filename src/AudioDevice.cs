namespace LumaCast;

using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// A sound source the user can choose. Wasapi capture devices and loopbacks are identified by
/// their stable endpoint id, so the choice survives device plug-in order changes.
/// </summary>
public sealed record AudioDevice(string Id, string Name)
{
    /// <summary>
    /// The drop-downs show the friendly name. The "Windows default" entry has an empty id, which
    /// Open treats as the default endpoint.
    /// </summary>
    public override string ToString() => Name;
}
