/*
 * Declares download granularities (tick, minute, daily) and internal outcome codes for merging
 * fetched minute data: written, already up to date, no archive, or a gap.
 */
using WELVORO.CTrader.Api;
using WELVORO.CTrader.Api.Connect;
using WELVORO.CTrader.Models;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using System.Buffers;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace WELVORO.CTrader.Services;

public enum DownloadResolution
{
    Tick,
    Minute,
    Daily,
}

internal enum FetchedMinuteMerge
{
    Written,
    UpToDate,
    NoArchive,
    Gap,
}
