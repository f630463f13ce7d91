/*
 * Holds constant image references for the console container repository: a mutable latest tag and a
 * digest-pinned reference.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace WELVORO.CTrader.Backtesting;

public static class CTraderDockerImageReference
{
    public const string Repository = "ghcr.io/spotware/ctrader-console";

    public const string LatestReference = Repository + ":latest";
    /// <summary>
    /// The digest form fixes the exact image content even if the tag moves.
    /// </summary>
    public const string CurrentOfficialDigest =
        "sha256:127c7b6cadfd3ac6e3cb9f09b0856c6e67dd21699db1106770d44fd76af43c51";
    public const string CurrentOfficialReference = Repository + "@" + CurrentOfficialDigest;
}
