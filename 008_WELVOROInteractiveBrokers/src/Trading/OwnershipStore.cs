/*
 * Stores order ownership records as one JSON file per client order id. The files sit in a folder
 * keyed by a hash of the broker endpoint, the account and the demo flag. Loading and saving both
 * run the same validation, so a malformed record or one from another account scope is rejected
 * either way. Saves go through a durable atomic write.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Core.IO;

namespace Trading;

internal sealed class OwnershipStore
{
    private readonly string folder;

    public string Scope { get; }

    public OwnershipStore(string dataFolder, string baseUrl, string accountCode, bool isDemo)
    {
        UTF8Encoding encoding = new(encoderShouldEmitUTF8Identifier: false);
        Scope = Convert.ToHexStringLower(SHA256.HashData(encoding.GetBytes(
            $"{baseUrl.TrimEnd('/')}\u001f{accountCode.ToUpperInvariant()}\u001f{isDemo}")));
        folder = Path.Combine(dataFolder, "state", "orders", Scope);
    }

    public async Task<IReadOnlyList<OrderOwnership>> LoadAllAsync(
        CancellationToken ct)
    {
        // A missing folder means nothing has been saved for this scope yet.
        if (!Directory.Exists(folder)) return Array.Empty<OrderOwnership>();
        List<OrderOwnership> ownerships = new();
        foreach (string path in Directory.EnumerateFiles(folder, "*.json"))
        {
            string json = await File.ReadAllTextAsync(path, ct);
            OrderOwnership ownership = JsonSerializer.Deserialize(
                json, OrderOwnershipJsonContext.Default.InteractiveBrokersOrderOwnership)
                ?? throw new InvalidDataException("Interactive Brokers order ownership was null.");
            Validate(ownership);
            // SaveAsync names each file after its client order id, so a renamed or copied file
            // fails the whole load instead of being skipped.
            if (Path.GetFileNameWithoutExtension(path) != ownership.ClientOrderId)
                throw new InvalidDataException("Interactive Brokers order ownership file name did not match its client order id.");
            ownerships.Add(ownership);
        }
        return ownerships;
    }

    public Task SaveAsync(OrderOwnership ownership, CancellationToken ct)
    {
        Validate(ownership);
        Directory.CreateDirectory(folder);
        string path = Path.GetFullPath(Path.Combine(folder, ownership.ClientOrderId + ".json"));
        if (OperatingSystem.IsWindows())
        {
            // The extended-length prefix lets long paths through on Windows, and UNC paths take
            // the \\?\UNC\ form.
            if (!path.StartsWith(@"\\?\", StringComparison.Ordinal))
                path = path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;
        }
        return DurableAtomicFile.WriteAllTextAsync(path, JsonSerializer.Serialize(
            ownership, OrderOwnershipJsonContext.Default.InteractiveBrokersOrderOwnership), ct);
    }

    private void Validate(OrderOwnership ownership)
    {
        // Version 2 records must be opening orders, with an anchor reference shaped like a client
        // order id and a registration reference equal to the client order id. Version 1 records
        // carry neither reference.
        if (ownership.Version is not (1 or 2) ||
            ownership.Version == 2 &&
                (ownership.IsClosingOrder ||
                 ownership.CoverageAnchorReference is not { Length: 20 } ||
                 !ownership.CoverageAnchorReference.StartsWith("CE", StringComparison.Ordinal) ||
                 !ownership.CoverageAnchorReference.Skip(4).All(char.IsAsciiHexDigit) ||
                 ownership.CoverageRegistrationReference != ownership.ClientOrderId) ||
            ownership.Version == 1 &&
                (ownership.CoverageAnchorReference is not null ||
                 ownership.CoverageRegistrationReference is not null) ||
            ownership.AccountScope != Scope ||
            ownership.ClientOrderId.Length != 20 ||
            !ownership.ClientOrderId.StartsWith("CE", StringComparison.Ordinal) ||
            !ownership.ClientOrderId.Skip(4).All(char.IsAsciiHexDigit) ||
            ownership.SymbolId <= 0 ||
            ownership.Volume <= 0 ||
            ownership.NativeOrderId is <= 0 ||
            ownership.Side is not (1 or 2) ||
            ownership.VolumeDigits is < 0 or > 9)
            throw new InvalidDataException("Interactive Brokers order ownership was invalid.");
    }
}
