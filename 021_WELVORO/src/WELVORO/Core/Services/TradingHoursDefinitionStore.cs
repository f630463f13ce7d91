/*
 * Stores trading hours definitions as one JSON file per id in a TradingHours subfolder of the
 * given data folder, on top of the built-in CME definitions. List reads every file, adds each
 * built-in whose id no file already supplies, and sorts the result by id. Load falls back to the
 * built-in only when no file exists for the id. Save, Load and Delete all find their file through
 * GetPath, which returns null for ids that cannot map to a file directly inside the folder.
 * Nothing is cached, so every call reads or writes disk.
 */
using System.Text.Json;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;

namespace WELVORO.Core.Services;

public sealed class TradingHoursDefinitionStore
{
    private const string FileExtension = ".json";
    private readonly string _directory;
    private readonly JsonSerializerOptions _jsonOptions;

    public TradingHoursDefinitionStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        _directory = Path.Combine(dataFolder, "TradingHours");
        // Uses the same serializer settings as InstrumentOverrideStore, so both stores read and
        // write JSON alike.
        _jsonOptions = InstrumentOverrideStore.CreateOptions();
    }

    public string Directory => _directory;

    public IReadOnlyList<TradingHoursDefinition> List()
    {
        var definitions = new List<TradingHoursDefinition>();
        if (System.IO.Directory.Exists(_directory))
        {
            foreach (var file in System.IO.Directory.EnumerateFiles(_directory, "*.json"))
            {
                try
                {
                    var definition = JsonSerializer.Deserialize<TradingHoursDefinition>(
                        File.ReadAllText(file),
                        _jsonOptions);
                    // A file that deserializes to null or has a blank Id is dropped without a
                    // message; a file that throws is logged and skipped, so one bad file does not
                    // stop the rest loading.
                    if (definition is not null && !string.IsNullOrWhiteSpace(definition.Id))
                    {
                        definitions.Add(definition);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Failed to load WELVORO trading hours {file}: {ex.Message}");
                }
            }
        }

        return MergeBuiltIns(definitions);
    }

    public TradingHoursDefinition? Load(string id)
    {
        var path = GetPath(id);
        if (path is null || !File.Exists(path))
        {
            // An id that GetPath rejects, or one with no file yet, resolves to the built-in of
            // that id, if there is one.
            return CmeTradingHoursDefinitions.TryGet(id, out var builtIn) ? builtIn : null;
        }

        try
        {
            // Once a file exists, a parse failure returns null and the built-in is not tried.
            return JsonSerializer.Deserialize<TradingHoursDefinition>(File.ReadAllText(path), _jsonOptions);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to load WELVORO trading hours {id}: {ex.Message}");
            return null;
        }
    }

    public void Save(TradingHoursDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var path = GetPath(definition.Id)
            ?? throw new ArgumentException($"Invalid WELVORO trading hours id '{definition.Id}'.", nameof(definition));
        // Creates the folder on the first save; an existing file for the id is overwritten.
        System.IO.Directory.CreateDirectory(_directory);
        var json = JsonSerializer.Serialize(definition, _jsonOptions);
        File.WriteAllText(path, json);
    }

    public bool Delete(string id)
    {
        var path = GetPath(id);
        if (path is null || !File.Exists(path))
        {
            // Built-ins have no file here, so deleting one returns false and it still appears in
            // List and Load.
            return false;
        }

        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to delete WELVORO trading hours {id}: {ex.Message}");
            return false;
        }
    }

    private static IReadOnlyList<TradingHoursDefinition> MergeBuiltIns(
        List<TradingHoursDefinition> definitions)
    {
        // Loaded files take precedence: a built-in is added only if no loaded id matches it
        // ignoring case, e.g. a saved "abc" hides a built-in "ABC".
        foreach (var definition in CmeTradingHoursDefinitions.All)
        {
            if (!definitions.Any(item => string.Equals(
                    item.Id,
                    definition.Id,
                    StringComparison.OrdinalIgnoreCase)))
            {
                definitions.Add(definition);
            }
        }

        // Sorting ignores case and makes the order independent of the order files were enumerated.
        return definitions.OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private string? GetPath(string id)
    {
        var safeId = InstrumentOverrideStore.SafeFileName(id);
        if (string.IsNullOrEmpty(safeId))
        {
            return null;
        }

        // Both paths are made absolute so they compare in the same form; the file must sit
        // directly in the folder, compared ignoring case and trailing separators, or the id yields
        // null.
        var root = Path.GetFullPath(_directory);
        var path = Path.GetFullPath(Path.Combine(root, safeId + FileExtension));
        var parent = Path.GetDirectoryName(path);
        if (parent is null
            || !string.Equals(
                Path.TrimEndingDirectorySeparator(parent),
                Path.TrimEndingDirectorySeparator(root),
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return path;
    }
}
