/*
 * Checks that an Interactive Brokers history archive on disk still matches the market-data route
 * it was built from before it is used. A source manifest next to the archive records the route
 * binding and the archive's SHA-256. If that manifest is missing or does not match, a publish
 * manifest describing a retained rewrite can vouch for the archive instead, but only after a long
 * list of field checks. Any verification failure becomes an InvalidDataException that asks for a
 * fresh download, and HasVerifiedHistoryArchiveSource turns those failures into false.
 */
using WELVORO.Core.Concurrency;
using WELVORO.Data.Loading;
using WELVORO.Core.Models;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersDataService : IDisposable
{
    private const string SourceManifestSuffix = ".ib-source.json";
    private const string PublishManifestSuffix = ".ib-publish.json";
    /// <summary>
    /// Test hook. NotifyHistoryPublication calls it with a stage name before it checks for
    /// cancellation.
    /// </summary>
    private Action<string>? historyPublicationCheckpoint;

    internal Action<string>? HistoryPublicationCheckpoint
    {
        get => historyPublicationCheckpoint;
        set => historyPublicationCheckpoint = value;
    }

    /// <summary>
    /// These locks are static, so every instance of the service shares the same keyed lock sets.
    /// </summary>
    private static readonly KeyedAsyncLock archiveLocks = new();
    private static readonly KeyedAsyncLock historyLocks = new();
    private readonly InteractiveBrokersConfiguration configuration;
    private readonly string dataFolder;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<InteractiveBrokersDataService> logger;
    private IInteractiveBrokersClient? client;
    private bool _ownsClient;
    private static readonly HashSet<string> knownCurrencies;

    /// <summary>
    /// A route is accepted only if its execution type is "STK", its data security type is not blank
    /// and its price magnifier is positive. Any other route throws instead of returning a partial
    /// binding.
    /// </summary>
    private ContractRouteKey GetRouteBinding(string symbolText)
    {
        if (TryGetRoute(symbolText, out var route)
            && route.ExecutionSecurityType == "STK"
            && !string.IsNullOrWhiteSpace(route.DataSecurityType)
            && route.PriceMagnifier > 0m)
            return ToBinding(route);
        throw new InvalidDataException("failed to resolve IB history data route");
    }

    private static ContractRouteKey ToBinding(
        InteractiveBrokersMarketDataRoute route)
    {
        // Data security type and currency are upper-cased so that bindings compare equal
        // regardless of case. Conids, source and magnifier are kept exactly as they are.
        return new(
            route.ExecutionConid,
            route.DataConid,
            route.DataSecurityType.ToUpperInvariant(),
            route.Currency.ToUpperInvariant(),
            route.Source,
            route.PriceMagnifier);
    }

    private static string ComputeFileSha256(string path)
    {
        // Hashes the file as a stream instead of loading it into memory. The result is 64
        // uppercase hex characters.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(stream));
    }

    private void VerifySourceManifest(string symbolText, string archivePath)
    {
        // Only crypto symbols are checked, and only when the service is not in crypto-only mode.
        // If the archive is missing, the method returns without doing anything.
        if (configuration.CryptoOnly
            || ParseSymbol(symbolText).AssetClass != AssetClass.Crypto
            || !File.Exists(archivePath)) return;
        // The route is resolved outside the try block, so a route failure escapes as its own
        // InvalidDataException and is not rewrapped.
        var expected = GetRouteBinding(symbolText);
        try
        {
            ArchiveBinding? target = null;
            var targetPath = archivePath + SourceManifestSuffix;
            if (File.Exists(targetPath))
                try
                {
                    target = JsonSerializer.Deserialize<ArchiveBinding>(
                        File.ReadAllText(targetPath));
                }
                catch (JsonException) { }
            var archiveSha = ComputeFileSha256(archivePath);
            if (target is null || target.Version != 1
                || target.Source != expected
                || target.ArchiveSha256 != archiveSha)
            {
                // In the fallback path, the retained binding must match both the current route and
                // the archive's current hash. ReadPublishManifest throws on its own if the
                // manifest is malformed.
                var retained = ReadPublishManifest(symbolText, archivePath);
                if (retained is null
                    || retained.Binding.Source != expected
                    || retained.Binding.ArchiveSha256 != archiveSha)
                    throw CreateInvalidDataException(
                        archivePath,
                        "IB history coverage is stale or unsupported");
            }
            // This check runs on every path that reaches it, including when the source manifest
            // matched.
            AmmbEmbeddedDataBasis.Require(archivePath,
                "IB history coverage is stale or unsupported");
        }
        catch (Exception ex) when (ex is JsonException
            or UnauthorizedAccessException)
        {
            // Unreadable files land here, for example when access is denied. IOException is not
            // caught and passes through unchanged.
            throw CreateInvalidDataException(archivePath,
                "IB history source manifest is unreadable", ex);
        }
    }

    /// <summary>
    /// Only IO, data, access and JSON failures become false; any other exception still propagates.
    /// </summary>
    public bool HasVerifiedHistoryArchiveSource(
        string symbolText,
        Timeframe resolution)
    {
        try
        {
            var archivePath = GetHistoryArchivePath(symbolText, resolution);
            if (!File.Exists(archivePath)) return false;
            VerifySourceManifest(symbolText, archivePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException
            or InvalidDataException or UnauthorizedAccessException
            or JsonException)
        { return false; }
    }

    private bool HasHistoryArchive(
        string symbolText, Timeframe resolution)
    {
        if (!File.Exists(GetHistoryArchivePath(symbolText, resolution)))
            return false;
        return HasVerifiedHistoryArchiveSource(
            symbolText, resolution);
    }

    /// <summary>
    /// Returns null when no publish manifest exists. It throws if the manifest exists but cannot be
    /// read or any field fails the checks below.
    /// </summary>
    private ArchiveRewritePlan? ReadPublishManifest(
        string symbolText,
        string archivePath)
    {
        var manifestPath = archivePath + PublishManifestSuffix;
        if (!File.Exists(manifestPath)) return null;
        ArchiveRewritePlan? publication;
        try
        {
            publication = JsonSerializer.Deserialize<ArchiveRewritePlan>(
                File.ReadAllText(manifestPath));
        }
        catch (Exception ex) when (ex is JsonException or UnauthorizedAccessException)
        {
            throw CreateInvalidDataException(archivePath, "retained IB history basis",
                ex);
        }
        // For an archive named "x.dat", the staged name must be "x.dat.committed." followed by a
        // GUID in the 32-digit "N" format.
        var stagedPrefix = Path.GetFileName(archivePath) + ".committed.";
        // The route file name must be 64 hex digits plus ".json", the same shape
        // BuildArchiveCachePath produces. The route must also map through ToBinding to exactly the
        // recorded source, and all timestamps must be UTC with FromUtc not after ToUtc.
        if (publication is null
            || publication.Version != 1
            || publication.Binding is not { } binding
            || binding.Version != 1
            || binding.Source is null
            || !IsSha256Hex(binding.ArchiveSha256)
            || publication.PreviousArchiveSha256 is { } previousSha
                && !IsSha256Hex(previousSha)
            || publication.StagedFileName is not { } fileName
            || !fileName.StartsWith(stagedPrefix, StringComparison.Ordinal)
            || !Guid.TryParseExact(
                fileName[stagedPrefix.Length..], "N", out _)
            || publication.RouteFileName is not { } routeFile
            || !routeFile.EndsWith(".json", StringComparison.Ordinal)
            || !IsSha256Hex(routeFile[..^5])
            || publication.Route is not { } route
            || route.ExecutionSecurityType != "STK"
            || string.IsNullOrWhiteSpace(route.DataSecurityType)
            || string.IsNullOrWhiteSpace(route.Currency)
            || string.IsNullOrWhiteSpace(route.ExecutionSymbol)
            || route.PriceMagnifier <= 0m
            || NormalizeInstrument(route.ExecutionSymbol)
                != NormalizeInstrument(symbolText)
            || ToBinding(route) != binding.Source
            || publication.CoverageIdentity is null
            || publication.CoverageIdentity.Instrument
                != NormalizeInstrument(symbolText)
            || publication.FromUtc.Kind != DateTimeKind.Utc
            || publication.ToUtc.Kind != DateTimeKind.Utc
            || publication.FromUtc > publication.ToUtc
            || publication.ObservationCount <= 0
            || publication.RecheckAfterUtc.Kind != DateTimeKind.Utc
            || publication.RetainedCoverage is null)
            throw CreateInvalidDataException(archivePath,
                "retained IB history basis is incomplete");
        return publication;
    }

    /// <summary>
    /// A null value gives false. Hex digits of either case are accepted.
    /// </summary>
    private static bool IsSha256Hex(string? value) =>
        value?.Length == 64 && value.All(char.IsAsciiHexDigit);

    private void NotifyHistoryPublication(
        string stage, CancellationToken token)
    {
        var checkpoint = HistoryPublicationCheckpoint;
        if (checkpoint is not null) checkpoint(stage);
        // Cancellation is checked after the checkpoint, so a hook still sees the stage even when
        // the operation is then cancelled.
        token.ThrowIfCancellationRequested();
    }

    private static InvalidDataException CreateInvalidDataException(
        string path, string reason, Exception? inner = null)
    {
        // Every verification failure carries the archive path, the reason and the same advice to
        // download again.
        return new InvalidDataException(
            $"IB history archive '{path}' failed verification: {reason}."
            + " Download the history again.", inner);
    }

    private static string NormalizeInstrument(string symbolText)
    {
        // A trailing USDT becomes USD, so "btcusdt" ends up as "BTCUSD" and shares its identity
        // with the USD pair.
        var instrument = NormalizeSymbol(symbolText).ToUpperInvariant();
        return instrument.EndsWith("USDT", StringComparison.Ordinal)
            ? instrument[..^4] + "USD"
            : instrument;
    }

    private string BuildArchiveCachePath(string symbolText)
    {
        // Joins endpoint identity, account code, demo flag ("True" or "False") and normalized
        // instrument with '|'. The SHA-256 of that key becomes a 64-hex-digit file name, so each
        // account and endpoint keeps its own route evidence.
        var key = configuration.HistoryEndpointIdentity + "|"
            + configuration.AccountCode + "|"
            + configuration.IsDemo.ToString() + "|"
            + NormalizeInstrument(symbolText);
        return Path.Combine(dataFolder, "ib-history-route-evidence",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(key))) + ".json");
    }
}
