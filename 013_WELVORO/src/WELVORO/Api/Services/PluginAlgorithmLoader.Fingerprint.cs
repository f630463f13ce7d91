using System.Security.Cryptography;
using System.Text;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

public sealed partial class PluginAlgorithmLoader
{
    /// <summary>
    /// Hashes the plugin's source files. Destination paths and file hashes are length-prefixed;
    /// destination paths are normalized and files are ordered independently of
    /// filesystem enumeration order.
    /// </summary>
    internal static string ComputeSourcesHash(
        IEnumerable<LoadedPluginSourceFile> sourceFiles)
    {
        using var payloadStream = new MemoryStream();
        using (var payload = new BinaryWriter(payloadStream, Encoding.UTF8, leaveOpen: true))
        {
            // Sorting makes the hash independent of file enumeration order. Lowercasing and '/'
            // make "Lib\Foo.dll" and "lib/foo.dll" hash the same. BinaryWriter writes each string
            // with a length prefix, so paths "ab"+"c" and "a"+"bc" give different payloads.
            foreach (var sourceFile in sourceFiles.OrderBy(
                         file => file.RelativeDestinationPath, StringComparer.OrdinalIgnoreCase))
            {
                payload.Write(sourceFile.RelativeDestinationPath.Replace('\\', '/').ToLowerInvariant());
                payload.Write(ComputeFileSha256(sourceFile.SourcePath));
            }
        }

        return Convert.ToHexString(SHA256.HashData(payloadStream.ToArray())).ToLowerInvariant();
    }
}
