/*
 * Pairs a flat file's object key with its size.
 */
namespace WELVORO.Massive;

public sealed record MassiveFlatFileObject(
    string Key,
    long Size);
