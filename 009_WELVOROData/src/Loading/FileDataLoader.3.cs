using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace WELVORO.Data.Loading;

public sealed partial class FileDataLoader : IDataLoader, ITickReplayDataLoader, IDataLoaderCacheIdentity, IDataLoaderTimestampRange
{
}
