/*
 * Lists saved screener configurations and installs default ones as JSON files in a single
 * directory. List reads every matching file, skipping and logging any that fail, and returns
 * summaries sorted by name. InstallMissing resolves and serializes all configs up front. Then,
 * under a lock, it publishes each one through a temp-file move that never replaces an existing
 * file, and rolls back its own writes if anything fails. MakeSafeFileName reduces a config name to
 * a filename stem.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Screener;

/// <summary>
/// Stores screener configurations as JSON files in one directory.
/// </summary>
public sealed partial class ScreenerConfigStore
{
    private const string ConfigFileExtension = ".json";

    private readonly string _directoryPath;
    private readonly ILogger<ScreenerConfigStore>? _logger;
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions;
    private readonly System.Text.Json.JsonSerializerOptions _loadJsonOptions;

    public IReadOnlyList<ScreenerConfigSummary> List()
    {
        // A missing directory means nothing has been saved yet, so an empty list is returned
        // instead of an exception.
        if (!Directory.Exists(_directoryPath))
        {
            return Array.Empty<ScreenerConfigSummary>();
        }

        var summaries = new List<ScreenerConfigSummary>();
        foreach (string file in Directory.EnumerateFiles(_directoryPath, $"*{ConfigFileExtension}"))
        {
            try
            {
                ScreenerConfig? config = WelvoroJsonSerializer.Deserialize<ScreenerConfig>(
                    File.ReadAllText(file),
                    _loadJsonOptions);
                if (config is null)
                {
                    continue;
                }

                // The saved time comes from the file's last write time, not from the JSON; absent
                // row or column lists count as zero.
                summaries.Add(new ScreenerConfigSummary
                {
                    Name = config.Name,
                    Description = config.Description,
                    SavedAtUtc = File.GetLastWriteTimeUtc(file),
                    RowCount = config.Rows?.Count ?? 0,
                    ColumnCount = config.Columns?.Count ?? 0,
                });
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Skipping unreadable screener configuration file {Path}.", file);
            }
        }

        return [.. summaries.OrderBy(summary => summary.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Writes defaults only where the name is free, otherwise keeping the
    /// user's copy. Concurrent and reentrant first-run calls cannot tear a
    /// default and overwrite just-saved user work.
    /// </summary>
    public void InstallMissing(IReadOnlyList<ScreenerConfig> configs)
    {
        // All paths and JSON are computed before the lock and before any disk write, so an invalid
        // or null entry throws with nothing installed. Names are trimmed, and the trimmed name is
        // what gets serialized.
        ArgumentNullException.ThrowIfNull(configs);
        (string Path, string Json)[] resolved = configs.Select(config =>
        {
            ArgumentNullException.ThrowIfNull(config);
            string name = config.Name?.Trim() ?? "";
            return (
                Path: ResolvePath(name) ?? throw new ArgumentException("Configuration name '" + name + "' is invalid because it does not identify one filename within the configured screener directory."),
                Json: WelvoroJsonSerializer.Serialize(config with { Name = name }, _jsonOptions));
        }).ToArray();

        lock (syncLock)
        {
            Directory.CreateDirectory(_directoryPath);
            var installed = new List<(string Path, string Json)>();
            try
            {
                foreach ((string path, string json) in resolved)
                {
                    // When two configs resolve to the same path, only the first is installed;
                    // later ones are skipped, just like existing user files.
                    if (File.Exists(path))
                    {
                        continue;
                    }

                    // No-clobber publish. File.Move without overwrite fails at
                    // the specific target path when another process has won
                    // the name, unlike File.Exists followed by a write.
                    string tempPath = Path.Combine(
                        _directoryPath,
                        Guid.NewGuid().ToString("N") + ".tmp");
                    try
                    {
                        File.WriteAllText(tempPath, json);
                        File.Move(tempPath, path);
                        installed.Add((path, json));
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                        // A concurrent publisher won this exact filename; keep it.
                    }
                    finally
                    {
                        // This also runs on success. After a completed move the temp path no
                        // longer exists, and File.Delete of a missing file does not throw.
                        File.Delete(tempPath);
                    }
                }
            }
            catch
            {
                // Rolls back only the files this call published, and only while their content
                // still equals what it wrote, so a user save made in between survives. The
                // original exception is then rethrown.
                foreach ((string path, string json) in installed)
                {
                    if (File.Exists(path) && File.ReadAllText(path) == json)
                    {
                        File.Delete(path);
                    }
                }
                throw;
            }
        }
    }

    internal static string MakeSafeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        string trimmed = name.Trim();
        char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
        // Each input char produces exactly one output char, so the trimmed length is enough.
        var builder = new char[trimmed.Length];
        int length = 0;
        foreach (char character in trimmed)
        {
            if (character is '/' or '\\' || Array.IndexOf(invalidChars, character) >= 0)
            {
                builder[length++] = '_';
                continue;
            }

            builder[length++] = character;
        }
        // Example: "  my/config. " trims to "my/config.", becomes "my_config.", then loses the
        // trailing dot to give "my_config".
        string fileName = new string(builder, 0, length).Trim('.', ' ', '_');
        if (fileName.Length > 120)
        {
            fileName = fileName.Substring(0, 120);
        }

        // Reserved names are matched exactly and case-sensitively after truncation, and they yield
        // an empty name just as blank input does.
        bool isReserved = fileName == Resources.ProviderCatalog.Bc()
            || fileName == Resources.ProviderCatalog.cx();
        if (isReserved)
        {
            return string.Empty;
        }

        return fileName;
    }
}
