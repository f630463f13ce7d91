namespace WELVORO.Massive;

/// <summary>The volume that holds a path, and the bytes free on it when it was looked up.</summary>
public sealed record StorageVolume(string RootPath, long AvailableBytes)
{
    /// <summary>Resolves the volume of a path through the drive it is mounted on.</summary>
    internal static StorageVolume ForPath(string path)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
        return new StorageVolume(drive.RootDirectory.FullName, drive.AvailableFreeSpace);
    }
}
