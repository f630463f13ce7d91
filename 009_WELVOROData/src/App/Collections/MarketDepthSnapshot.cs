/*
 * Record pairing a list of depth block infos with a separate ValidLength value carried alongside
 * it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#nullable enable

namespace App.Collections
{
    internal sealed record MarketDepthSnapshot(
        System.Collections.Generic.List<WELVORO.Data.MarketDepth.MarketDepthBlockInfo> Blocks,
        long ValidLength);
}
