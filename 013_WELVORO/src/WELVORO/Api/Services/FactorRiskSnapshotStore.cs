using System.Text.Json;
using WELVORO.Core.Configuration;
using WELVORO.Core.Risk;

namespace WELVORO.Api.Services;

/// <summary>
/// The stored factor-risk snapshots: each run's result stands in
/// <c>&lt;data folder&gt;/factor-risk-snapshots/</c> as <c>&lt;id&gt;.json</c>, or as
/// <c>&lt;id&gt;/snapshot.json</c> inside the run's own working directory.
/// </summary>
public sealed class FactorRiskSnapshotStore(WelvoroConfiguration configuration)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly string _root = Path.Combine(configuration.DataFolder ?? string.Empty, "factor-risk-snapshots");

    public async Task<FactorRiskStoredSnapshot> LoadAsync(string runDirectory, CancellationToken ct)
    {
        // A snapshot is named by one plain file or folder name: no path leaves the store.
        if (string.IsNullOrWhiteSpace(runDirectory) || runDirectory is "." or ".." ||
            runDirectory.IndexOfAny(['/', '\\']) >= 0 || runDirectory.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("runDirectory must name one stored factor-risk run.");
        var path = Path.Combine(_root, runDirectory);
        path = Directory.Exists(path) ? Path.Combine(path, "snapshot.json")
            : File.Exists(path) ? path : path + ".json";
        if (!File.Exists(path))
            throw new FactorRiskException(FactorRiskErrorCodes.FactorDataNotFound, $"Factor-risk run '{runDirectory}' was not found.");
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<FactorRiskStoredSnapshot>(stream, Options, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Factor-risk run '{runDirectory}' holds no snapshot.");
    }
}
