/*
 * Declares four kinds of output failure: encoder, network, pressure, stalled.
 */
namespace LumaCast;

internal enum OutputFailureKind { Encoder, Network, Pressure, Stalled }
