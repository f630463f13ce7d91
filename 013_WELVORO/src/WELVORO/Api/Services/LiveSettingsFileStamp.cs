namespace WELVORO.Api.Services;

/// <summary>
/// Size and last write of one file of the saved live settings folder; the store re-reads its
/// records when any stamp differs from the ones it cached.
/// </summary>
internal sealed record LiveSettingsFileStamp(string Path, long Length, long LastWriteTicks);
