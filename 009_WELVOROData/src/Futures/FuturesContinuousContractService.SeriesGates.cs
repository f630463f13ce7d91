/*
 * Shared helpers for the continuous-contract service: fixed UTC date bounds, camel-case JSON
 * options that write enums as strings, a case-insensitive table of semaphores per key, and checks
 * that trim and vet root tickers and market codes. GateLease releases a file lock and a semaphore
 * together. ContractEntry pairs a symbol with its parts, expiry, properties and which resolutions
 * have data.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Data.Futures;

public sealed partial class FuturesContinuousContractService
{
    private static readonly DateTime EarliestBarDate = new(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime LatestBarDate = new(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Keys compare ignoring case, so "ES" and "es" map to one semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> GateByKey =
        new(StringComparer.OrdinalIgnoreCase);

    internal static IReadOnlyList<Bar>? GetBarsIfPresent(
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> barsByTicker,
        string ticker)
    {
        // A ticker whose list is empty gives null, the same as a missing ticker.
        if (barsByTicker.TryGetValue(ticker, out var bars) && bars.Count > 0)
        {
            return bars;
        }

        return null;
    }

    private static string ValidateTicker(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var normalized = root.Trim();
        // The trimmed root must hold 1 to 16 ASCII letters or digits, so " ES " becomes "ES" while
        // "ES-1" throws.
        if (normalized.Length > 16 || !normalized.All(char.IsAsciiLetterOrDigit))
        {
            throw new ArgumentException($"Root '{root}' contains unsupported characters.", nameof(root));
        }

        return normalized;
    }

    private static string NormalizeKey(string market)
    {
        // " CME " becomes "cme"; hyphens and underscores are allowed, and an input that is blank
        // after trimming throws.
        var normalized = market.Trim().ToLowerInvariant();
        if (normalized.Length == 0 || normalized.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
        {
            throw new ArgumentException($"Market code '{market}' contains unsupported characters.", nameof(market));
        }

        return normalized;
    }

    private static WELVORO.Core.Models.Market ParseMarket(string market)
    {
        // IsDefined rejects numeric strings such as "99", which TryParse accepts even when no
        // member has that value.
        if (Enum.TryParse<WELVORO.Core.Models.Market>(market.Trim(), true, out var parsed) &&
            Enum.IsDefined(parsed))
        {
            return parsed;
        }

        throw new ArgumentException($"Market '{market}' is not a supported LEAN market.", nameof(market));
    }

    private sealed class GateLease : IDisposable
    {
        private readonly SemaphoreSlim gate;
        private readonly IDisposable fileLock;
        private int disposed;

        public GateLease(SemaphoreSlim gate, IDisposable fileLock)
        {
            this.gate = gate;
            this.fileLock = fileLock;
        }

        public void Dispose()
        {
            // Only the first Dispose call goes on, so the semaphore is released once.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            // The finally releases the semaphore even when disposing the file lock throws.
            try
            {
                fileLock.Dispose();
            }
            finally
            {
                gate.Release();
            }
        }
    }

    private sealed record ContractEntry(
        Symbol Symbol,
        FuturesSymbolParts Parts,
        DateOnly? ExpirationDate,
        SymbolProperties Properties,
        bool HasMinute,
        bool HasDaily);
}
