using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

/// <summary>
/// Keeps the sanitized original request of each accepted provider download job, one JSON file a
/// job under the data folder's download-requests/{provider} folder.
/// </summary>
public sealed partial class DownloadOriginalRequestStore
{
    private static readonly string[] Providers = ["ctrader", "massive"];

    public DownloadOriginalRequestStore(IOptions<WelvoroConfiguration> options) => _options = options;

    /// <summary>The providers whose download jobs are captured, by their path segment.</summary>
    public static bool IsProvider(string segment) => Providers.Contains(segment, StringComparer.Ordinal);

    public async Task SaveAsync(string provider, string jobId, JsonObject sanitizedRequest, CancellationToken cancellationToken)
    {
        var path = GetPath(provider, jobId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var response = new DownloadOriginalRequestResponse
        {
            Provider = provider,
            JobId = jobId,
            CapturedAtUtc = DateTime.UtcNow,
            Request = sanitizedRequest
        };
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(response), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The captured request, or null when none was kept for the job.</summary>
    public async Task<DownloadOriginalRequestResponse?> ReadAsync(string provider, string jobId, CancellationToken cancellationToken)
    {
        var path = GetPath(provider, jobId);
        if (!File.Exists(path))
            return null;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<DownloadOriginalRequestResponse>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Unknown providers and ids that are no plain file name are refused with an ArgumentException.</summary>
    private string GetPath(string provider, string jobId)
    {
        if (!IsProvider(provider))
            throw new ArgumentException($"Unknown download provider '{provider}'.", nameof(provider));
        if (string.IsNullOrWhiteSpace(jobId) || jobId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || jobId is "." or "..")
            throw new ArgumentException($"Invalid download job id '{jobId}'.", nameof(jobId));
        var dataFolder = _options.Value.DataFolder ?? AppContext.BaseDirectory;
        return Path.Combine(dataFolder, "download-requests", provider, jobId + ".json");
    }
}
