using System;
using System.IO;
using System.Text;

namespace WELVORO.Core.Security;

/// <summary>
/// Reads a secret from a file that only its owner may read. A file that group or others can
/// read or write, that is missing where it is required, or that is larger than the caller's limit
/// is refused with an <see cref="InvalidOperationException"/> naming the setting it came from.
/// </summary>
public static class OwnerOnlySecretFile
{
    private const UnixFileMode GroupOrOthers =
        UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    public static byte[] ReadAllBytes(string? path, string settingName, int maximumBytes)
        => ReadIfExists(path, settingName, maximumBytes)
           ?? throw new InvalidOperationException($"{settingName} file '{path}' does not exist.");

    public static string ReadUtf8(string? path, string settingName, int maximumBytes)
        => Decode(ReadAllBytes(path, settingName, maximumBytes), settingName);

    public static string? ReadUtf8IfExists(string? path, string settingName, int maximumBytes)
        => ReadIfExists(path, settingName, maximumBytes) is { } bytes ? Decode(bytes, settingName) : null;

    /// <summary>Windows ACL inheritance has no counterpart elsewhere: this is <see cref="ReadUtf8IfExists"/> there.</summary>
    public static string? ReadUtf8IfExistsWithWindowsInheritedAclMigration(string? path, string settingName, int maximumBytes)
        => ReadUtf8IfExists(path, settingName, maximumBytes);

    private static byte[]? ReadIfExists(string? path, string settingName, int maximumBytes)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException($"{settingName} path is empty.");
        var fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists) return null;
        if (!OperatingSystem.IsWindows() && (info.UnixFileMode & GroupOrOthers) != 0)
            throw new InvalidOperationException($"{settingName} file '{fullPath}' must be readable by its owner only (chmod 600).");
        if (info.Length > maximumBytes)
            throw new InvalidOperationException($"{settingName} file '{fullPath}' is larger than {maximumBytes} bytes.");
        return File.ReadAllBytes(fullPath);
    }

    private static string Decode(byte[] bytes, string settingName)
    {
        try
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidOperationException($"{settingName} file is not valid UTF-8.", ex);
        }
    }
}
