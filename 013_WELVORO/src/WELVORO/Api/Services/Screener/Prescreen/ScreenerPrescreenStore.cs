/*
 * Keeps prescreen definitions as indented JSON files named by id in one directory, with enums
 * written as strings. Every public call takes the same lock, so reads and writes through one
 * instance never interleave. Update calls Get and Save while already holding that lock, which
 * works because C# locks are reentrant. Every id passes through PathFor before any file is
 * touched, so a bad id throws before the disk is reached.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Screener.Prescreen;

/// <summary>Saved prescreen definitions, one JSON file per id in one directory.</summary>
public sealed class ScreenerPrescreenStore
{
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    private readonly string _directory;
    private readonly object _sync = new();

    public ScreenerPrescreenStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    public IReadOnlyList<ScreenerPrescreenDefinition> List()
    {
        lock (_sync)
        {
            // No directory means nothing was ever saved, so the result is an empty list rather
            // than an exception.
            if (!Directory.Exists(_directory)) return [];
            // OfType drops files whose JSON is the literal null, and the result is sorted by name
            // ignoring case. A file that fails to parse throws out of the whole listing.
            return Directory.EnumerateFiles(_directory, "*.json")
                .Select(static path => JsonSerializer.Deserialize<ScreenerPrescreenDefinition>(File.ReadAllText(path), JsonOptions))
                .OfType<ScreenerPrescreenDefinition>()
                .OrderBy(static definition => definition.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public ScreenerPrescreenDefinition? Get(string id)
    {
        lock (_sync)
        {
            var path = PathFor(id);
            return File.Exists(path) ? JsonSerializer.Deserialize<ScreenerPrescreenDefinition>(File.ReadAllText(path), JsonOptions) : null;
        }
    }

    /// <summary>Writes the definition under its id, replacing a stored one.</summary>
    public void Save(ScreenerPrescreenDefinition definition)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(PathFor(definition.Id), JsonSerializer.Serialize(definition, JsonOptions));
        }
    }

    /// <summary>Applies the change to the stored definition; an unknown id is left alone.</summary>
    public void Update(string id, Func<ScreenerPrescreenDefinition, ScreenerPrescreenDefinition> change)
    {
        lock (_sync)
        {
            var current = Get(id);
            // The with expression puts the stored id back, so a change that alters Id still writes
            // to the same file. An unknown id skips the change delegate entirely.
            if (current is not null) Save(change(current) with { Id = id });
        }
    }

    public bool Delete(string id)
    {
        lock (_sync)
        {
            var path = PathFor(id);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }

    /// <summary>Ids become file names, so only letters, digits, '-' and '_' are accepted.</summary>
    private string PathFor(string id)
    {
        // For example, "core_1-a" passes, while "", "a.b" or "../x" throws. A path built from an
        // accepted id therefore always names a file directly inside _directory.
        if (string.IsNullOrEmpty(id) || !id.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("Prescreen id must use only letters, digits, '-' and '_'.", nameof(id));
        return Path.Combine(_directory, id + ".json");
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
