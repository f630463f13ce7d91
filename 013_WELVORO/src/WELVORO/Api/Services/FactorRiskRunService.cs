/*
 * Hashes a JSON element with SHA-256 after removing layout whitespace outside string literals, so
 * renderings that differ only in spacing or line breaks give the same digest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WELVORO.Api.Services;

public sealed partial class FactorRiskRunService
{
    private FactorRiskSnapshotStore _snapshotStore;
    private FactorRiskBenchmarkService? _benchmarkService;
    private const int MaxSerializedBytes = 32 * 1024 * 1024;
    private readonly string _dataRoot;

    private static string Sha256(JsonElement element)
    {
        var len = 0;
        var inString = false;
        var escape = false;
        var bytes = Encoding.UTF8.GetBytes(element.GetRawText());
        for (var i = 0; i < bytes.Length; i++)
        {
            var value = bytes[i];
            if (inString)
            {
                // Compaction reuses the same buffer: len never passes i, so writes never overwrite
                // bytes not yet read.
                bytes[len++] = value;
                // The byte after a backslash is copied unchecked, so an escaped quote does not
                // close the string.
                if (escape)
                    escape = false;
                else if (value == '\\')
                    escape = true;
                else if (value == '"')
                    inString = false;
                continue;
            }
            // For example, { "a" : 1 } compacts to {"a":1}, while spaces inside "a b" are kept.
            if (value is (byte)' ' or (byte)'\n' or (byte)'\r' or (byte)'\t')
                continue;
            bytes[len++] = value;
            if (value == '"')
                inString = true;
        }
        // Only the first len bytes are hashed, and the digest prints as 64 lowercase hex
        // characters.
        return Convert.ToHexStringLower(SHA256.HashData(bytes.AsSpan(0, len)));
    }
}
