using System;
using System.IO;

namespace WELVORO.Core.Security;

/// <summary>
/// Creates and restricts files and folders that hold secrets so that only their owner can read
/// or write them (mode 0600 for files and 0700 for folders where the platform has Unix modes).
/// </summary>
public static class SensitivePathPermissions
{
    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    public static void CreateDirectoryOwnerOnly(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return;
        }
        Directory.CreateDirectory(path, OwnerDirectory);
        File.SetUnixFileMode(path, OwnerDirectory);
    }

    public static FileStream CreateOwnerOnlyWriteFile(string path, FileMode mode, FileOptions options, int bufferSize)
    {
        var streamOptions = new FileStreamOptions
        {
            Mode = mode,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = options,
            BufferSize = bufferSize,
        };
        if (!OperatingSystem.IsWindows()) streamOptions.UnixCreateMode = OwnerFile;
        var stream = new FileStream(path, streamOptions);
        RestrictFileIfExists(path);
        return stream;
    }

    public static void RestrictFileIfExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || OperatingSystem.IsWindows() || !File.Exists(path)) return;
        File.SetUnixFileMode(path, OwnerFile);
    }
}
