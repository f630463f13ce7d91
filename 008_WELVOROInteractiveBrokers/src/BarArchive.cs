using WELVORO.Data.Loading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// The bar span and the exclusive cutoff of one history download; bars opened at or after the
/// cutoff are still forming and stay out of the archive.
/// </summary>
internal sealed class BarArchive
{
    public long OffsetMs { get; set; }

    public long CutoffMs { get; set; }

    public bool IsOpenedBeforeCutoff(CryptoArchiveBar bar) => bar.OpenTimeMs < CutoffMs;
}
