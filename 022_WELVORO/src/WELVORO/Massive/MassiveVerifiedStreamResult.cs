/*
 * Pairs a value derived from a stream with its byte count and SHA-256 text.
 */
namespace WELVORO.Massive;

public sealed record MassiveVerifiedStreamResult<T>(
    T Value,
    long Bytes,
    string Sha256);
