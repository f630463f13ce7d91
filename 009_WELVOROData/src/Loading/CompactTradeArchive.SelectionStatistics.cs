using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public readonly partial record struct SelectionStatistics(
        long Records,
        long AdministrativeZeroSizeRecords,
        long? FirstNs,
        long? LastNs
    );
}
