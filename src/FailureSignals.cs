using System.Text.RegularExpressions;

namespace LumaCast;

/// <summary>
/// Remembers what one FFmpeg process said on stderr and turns a failure into the kind that
/// RecoveryPolicy acts on.
/// </summary>
internal sealed class FailureSignals
{
    static readonly Regex EncoderError = new(@"encod|h264_|libx264", RegexOptions.IgnoreCase);
    static readonly Regex Failed = new(@"error|fail|cannot|not supported|invalid", RegexOptions.IgnoreCase);
    // Windows FFmpeg builds print socket errors as their Winsock number, e.g. -10054 for a reset.
    static readonly Regex NetworkError = new(@"broken pipe|end of file|connection|timed out|i/o error|input/output error|network|resolve|handshake|server error|error number -1\d{4}", RegexOptions.IgnoreCase);
    volatile bool encoder, network;

    public void Observe(string line)
    {
        if (EncoderError.IsMatch(line) && Failed.IsMatch(line)) encoder = true;
        if (NetworkError.IsMatch(line)) network = true;
    }

    public OutputFailureKind Classify(Exception error, bool live, bool encoding, int exitCode)
    {
        // An encoder that says it failed needs another encoder, whatever the transport did after.
        if (encoder) return OutputFailureKind.Encoder;
        if (error is OutputFailure { Kind: OutputFailureKind.Stalled })
            return live ? OutputFailureKind.Network : OutputFailureKind.Pressure;
        if (error is OutputFailure failure) return failure.Kind;
        // A clean exit after streaming is the server closing the connection.
        if (network || live && encoding && exitCode == 0) return OutputFailureKind.Network;
        return OutputFailureKind.Encoder;
    }
}
