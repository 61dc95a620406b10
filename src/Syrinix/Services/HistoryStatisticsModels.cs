/*
 * Two immutable records, each pairing a label or stream count with a tokens-per-second rate.
 */
namespace Syrinix.Services;

public sealed record SpeedPoint(string Task, int TokensPerSecond);

public sealed record StreamSpeed(int Streams, int TokensPerSecond);
