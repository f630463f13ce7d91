/*
 * Writes bytes, or text encoded as UTF-8, through a uniquely named temporary file in the target's
 * directory, which is flushed to disk, restricted to its owner and then moved over the target. A
 * missing parent directory is created owner-only first. On any failure the temporary file is
 * deleted and the original exception rethrown.
 */
using System;
using System.IO;
using System.Text;

namespace WELVORO.Core.Security;

public static class OwnerOnlyAtomicFile
{
  public static void WriteAllText(string path, string content)
  {
    // No byte-order mark is emitted, and null content throws before anything touches disk.
    byte[] raw = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content ?? throw new ArgumentNullException(nameof(content)));
    WriteAllBytes(path, raw);
  }

  public static void WriteAllBytes(string path, ReadOnlySpan<byte> content)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path, "path");
    string fullPath = Path.GetFullPath(path);
    string directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("Path '" + fullPath + "' has no parent directory.");
    if (!Directory.Exists(directory))
    {
      SensitivePathPermissions.CreateDirectoryOwnerOnly(directory);
    }
    // Keeping the temporary file beside the target keeps the move on one volume; the GUID
    // separates concurrent writers, e.g. ".settings.json.<32 hex digits>.tmp".
    string tempPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
    try
    {
      // CreateNew throws if that name already exists instead of writing into another file.
      FileStream stream = SensitivePathPermissions.CreateOwnerOnlyWriteFile(tempPath, FileMode.CreateNew, FileOptions.WriteThrough, 4096);
      try
      {
        stream.Write(content);
        stream.Flush(flushToDisk: true);
      }
      finally
      {
        if (stream != null)
        {
          stream.Dispose();
        }
      }
      SensitivePathPermissions.RestrictFileIfExists(tempPath);
      File.Move(tempPath, fullPath, overwrite: true);
      SensitivePathPermissions.RestrictFileIfExists(fullPath);
    }
    catch
    {
      // Only an IOException during cleanup is swallowed, so the rethrow below reports the original
      // failure.
      try
      {
        if (File.Exists(tempPath))
        {
          File.Delete(tempPath);
        }
      }
      catch (IOException)
      {
      }
      throw;
    }
  }
}
