/*
 * Checks one backtest instrument's effective market-depth settings and content fingerprint before
 * the instrument is used. Any mismatch throws InvalidDataException naming the object and the
 * instrument. Fingerprint rows are matched to the instrument id with ordinal, case-sensitive
 * comparison.
 */
using WELVORO.Api.Models;

namespace Analytics.Series;

internal static class BacktestInstrumentResolver
{
    public static void ResolveFingerprint(
        string objectName,
        BacktestInstrumentRequest instrument,
        BacktestEffectiveInstrumentSettings settings,
        IReadOnlyList<BacktestMarketDepthFingerprint>? fingerprints)
    {
        // The effective settings must echo the request exactly, so any drift in the replay flag or
        // the level count is rejected.
        if (settings.ReplayMarketDepth != instrument.ReplayMarketDepth
            || settings.MarketDepthLevels != instrument.MarketDepthLevels)
            throw new InvalidDataException(objectName + " effective market-depth settings differ from instrument " + instrument.Id + ".");
        var matchedCount = fingerprints is null
            ? 0
            : fingerprints.Count(row => string.Equals(row.InstrumentId, instrument.Id, StringComparison.Ordinal));
        // A true replay flag needs exactly one matching row, so both a missing row and a duplicate
        // fail. Any other flag value needs zero matching rows.
        if (instrument.ReplayMarketDepth == true ? matchedCount != 1 : matchedCount != 0)
            throw new InvalidDataException(objectName + " must contain the exact content fingerprint for instrument " + instrument.Id + ".");
        // With replay off, no fingerprint exists to validate.
        if (matchedCount != 1) return;
        var fingerprint = fingerprints!.Single(
            row => string.Equals(row.InstrumentId, instrument.Id, StringComparison.Ordinal));
        // Only the label and hash are passed on for provenance checks.
        BacktestContentProvenance.ValidateFingerprint(new BacktestContentFingerprint
        {
            SourceLabel = fingerprint.SourceLabel,
            Sha256 = fingerprint.Sha256
        });
    }
}
