namespace WalkForwardAudit;

/// <summary>File opening and owner-only access for the API's small state files.</summary>
internal static class FileStreams
{
    /// <summary>Makes sure the folder exists.</summary>
    public static void EnsureFolder(string folder) => Directory.CreateDirectory(folder);

    /// <summary>Leaves the file its owner's alone, as RestrictAccess does.</summary>
    public static void RestrictToOwner(string path) => RestrictAccess(path);

    public static FileStream OpenWrite(string path, FileMode mode, FileOptions options, int bufferSize)
        => new(path, mode, FileAccess.Write, FileShare.None, bufferSize, options);

    /// <summary>Leaves the file readable and writable by its owner only (on Windows the folder's access rules apply).</summary>
    public static void RestrictAccess(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
