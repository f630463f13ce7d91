/*
 * Keeps one JSON ownership record per client order id under a folder named for a hashed account
 * and quote-currency scope. CreateOwnership builds a new record for that scope, SaveAsync
 * validates it and writes it to its own file, and LoadAllAsync reads every file back and checks
 * it. Both save and load run the same validation, and a single bad file makes the whole load fail
 * instead of being skipped.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Binance;
using WELVORO.Core.IO;

namespace App.Serialization;

/// <summary>
/// Version must be 1 and AccountScope must equal the owning store's scope, or Validate rejects the
/// record.
/// </summary>
internal sealed record OrderOwnership(
    int Version,
    string AccountScope,
    string ClientOrderId,
    string Symbol,
    long SymbolId,
    string Label,
    string Comment,
    bool Unresolved,
    long? NativeOrderId);

internal sealed class OrderOwnershipStore
{
    private readonly string ownershipDirectory;
    private readonly string accountScope;

    public OrderOwnershipStore(string dataFolder, string accountIdentifier, string quoteCurrency)
    {
        // The scope is lowercase hex of SHA-256 over the identifier, "|" and the trimmed,
        // uppercased quote currency, so " usdt " and "USDT" map to the same 64-character folder
        // name.
        this.accountScope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            accountIdentifier + "|" + quoteCurrency.Trim().ToUpperInvariant()))).ToLowerInvariant();
        this.ownershipDirectory = Path.Combine(dataFolder, "Binance", "Ownership", this.accountScope);
    }

    public OrderOwnership CreateOwnership(string clientOrderId, BinanceSymbol symbol, string label, string comment)
    {
        // A new record is always unresolved and has no native order id.
        return new OrderOwnership(
            Version: 1,
            AccountScope: this.accountScope,
            ClientOrderId: clientOrderId,
            Symbol: symbol.Symbol,
            SymbolId: symbol.SymbolId,
            Label: label,
            Comment: comment,
            Unresolved: true,
            NativeOrderId: null);
    }

    public async Task<IReadOnlyList<OrderOwnership>> LoadAllAsync(CancellationToken cancellationToken)
    {
        // A missing folder means nothing was saved for this scope, so the result is empty rather
        // than an error.
        if (!Directory.Exists(this.ownershipDirectory))
            return Array.Empty<OrderOwnership>();

        var records = new List<OrderOwnership>();
        foreach (var path in Directory.EnumerateFiles(this.ownershipDirectory, "*.json"))
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            OrderOwnership record;
            try
            {
                // The JSON literal null deserializes to null and is rejected, and parse errors are
                // rewrapped, so callers only ever see InvalidDataException.
                record = JsonSerializer.Deserialize<OrderOwnership>(json, BinanceOrderJsonContext.Default.BinanceOrderOwnership)
                    ?? throw new InvalidDataException("Ownership record is null.");
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Ownership record is invalid.", ex);
            }

            this.Validate(record);
            // The file name must equal the record's own client order id, so a renamed or copied
            // file fails the load.
            if (Path.GetFileNameWithoutExtension(path) != record.ClientOrderId)
                throw new InvalidDataException("Ownership record does not match its client order id.");

            records.Add(record);
        }

        return records;
    }

    public Task SaveAsync(OrderOwnership record, CancellationToken cancellationToken)
    {
        this.Validate(record);
        Directory.CreateDirectory(this.ownershipDirectory);

        var fileName = Path.GetFullPath(Path.Combine(this.ownershipDirectory, record.ClientOrderId + ".json"));
        // On Windows the path gets the extended-length prefix: a local path becomes \\?\C:\...,
        // and a UNC path \\server\share becomes \\?\UNC\server\share.
        if (OperatingSystem.IsWindows() && !fileName.StartsWith(@"\\?\", StringComparison.Ordinal))
            fileName = fileName.StartsWith(@"\\", StringComparison.Ordinal)
                ? @"\\?\UNC\" + fileName.Substring(2)
                : @"\\?\" + fileName;

        var content = JsonSerializer.Serialize(record, BinanceOrderJsonContext.Default.BinanceOrderOwnership);
        // The file is named from the validated id, so saving the same id again replaces that
        // order's record.
        return DurableAtomicFile.WriteAllTextAsync(fileName, content, cancellationToken);
    }

    private void Validate(OrderOwnership record)
    {
        // A client order id must be "welvoro-" followed by 28 hex digits, 36 characters in all, so it
        // cannot hold path separators when used as a file name. A null NativeOrderId passes,
        // because the lifted comparison with null is false.
        if (record.Version != 1 ||
            record.AccountScope != this.accountScope ||
            string.IsNullOrWhiteSpace(record.Symbol) ||
            record.SymbolId <= 0 ||
            string.IsNullOrEmpty(record.ClientOrderId) ||
            record.ClientOrderId.Length != 36 ||
            !record.ClientOrderId.StartsWith("welvoro-", StringComparison.Ordinal) ||
            !record.ClientOrderId.Skip(8).All(char.IsAsciiHexDigit) ||
            record.NativeOrderId <= 0)
        {
            throw new InvalidDataException("Invalid Binance local order ownership record.");
        }
    }
}
