namespace WELVORO.Api.Models;

/// <summary>A folder of an older Data Library layout, with the size of its direct contents.</summary>
public sealed record DataLibraryLegacyFolderDto
{
    public string AssetClass { get; init; } = "";
    public string Market { get; init; } = "";
    public string Folder { get; init; } = "";
    public string Path { get; init; } = "";
    public int Entries { get; init; }
    public long Bytes { get; init; }
    public bool HasSubfolders { get; init; }
}
