namespace LumaCast;

/// <summary>
/// Frame pacing rules for the editor and the encoder.
/// </summary>
internal static class FrameSchedule
{
    /// Whether a tick asks for an editor frame: always before the first one,
    /// after that while the frames sent stay within one and a half frame
    /// times of the clock.
    public static bool Compose(long sent, double elapsedMs, int fps)
        => sent == 0 || elapsedMs - sent * 1000.0 / fps < 1500.0 / fps;

    /// Whether the encoder is repeating more than a fifth of the frames.
    public static bool Pressure(long repeated, long total)
        => total > 0 && repeated / (double)total > 0.2;
}
