/*
 * Stores per-instrument symbol-property overrides and user-defined custom instruments as one
 * indented JSON file each under Databases/SymbolProperties, with "overrides" and "custom" folders,
 * and keeps a per-instrument JSON Lines change log in a "history" folder. Each write path first
 * maps market and symbol to a file name through SafeFileName and a containment check. It then
 * reads any prior state, writes or removes the file, and appends a history entry naming the
 * serialized fields that differ. Loading reads a whole folder and skips files it cannot parse or
 * that lack a market or symbol, while history is returned newest first up to a limit. Two static
 * locks are shared by every instance: one serializes custom-instrument creation, the other guards
 * reads and appends of history files.
 */
using System.Collections.Generic;
using WELVORO.Core.Models;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Core.Services;

public sealed class InstrumentOverrideStore
{
    private const string JsonExtension = ".json";
    /// <summary>
    /// Static, so appends and reads of the same history file are serialized across all store
    /// instances in the process, not just within one.
    /// </summary>
    private static readonly object HistoryLock = new();
    private static readonly object WriteLock = new();
    private readonly string OverridesDirectoryPath;
    private readonly string CustomDirectoryPath;
    private readonly string HistoryDirectoryPath;
    private readonly JsonSerializerOptions WriteOptions;
    /// <summary>
    /// Same settings as WriteOptions but unindented, so each serialized history entry fits on a
    /// single line of the .jsonl file.
    /// </summary>
    private readonly JsonSerializerOptions HistoryJsonOptions;

    public InstrumentOverrideStore(string dataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);

        var root = Path.Combine(dataFolder, "Databases", "SymbolProperties");
        OverridesDirectoryPath = Path.Combine(root, "overrides");
        CustomDirectoryPath = Path.Combine(root, "custom");
        HistoryDirectoryPath = Path.Combine(root, "history");
        WriteOptions = CreateOptions();
        HistoryJsonOptions = CreateOptions();
        HistoryJsonOptions.WriteIndented = false;
    }

    public string HistoryDirectory => HistoryDirectoryPath;

    public string OverridesDirectory => OverridesDirectoryPath;

    public string CustomDirectory => CustomDirectoryPath;

    /// <summary>
    /// Reads property names case-insensitively and writes them camelCase; SecurityType is written
    /// as a camelCase string, but integer enum values are still accepted when reading older or
    /// hand-edited files.
    /// </summary>
    internal static JsonSerializerOptions CreateOptions() =>
        new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Converters =
            {
                new JsonStringEnumConverter<SecurityType>(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
            },
        };

    public IReadOnlyList<SymbolPropertiesOverride> LoadOverrides() => LoadDirectory(OverridesDirectoryPath);

    public IReadOnlyList<SymbolPropertiesOverride> LoadCustomInstruments() => LoadDirectory(CustomDirectoryPath);

    /// <summary>
    /// Returns false instead of replacing anything when a custom instrument with the same file name
    /// already exists; it throws when the value is not marked custom or when market and symbol map
    /// to no usable file name.
    /// </summary>
    public bool TryCreateCustom(SymbolPropertiesOverride value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!value.IsCustom)
        {
            throw new ArgumentException("Custom instrument must have IsCustom set to true.", nameof(value));
        }

        var filePath = PathFor(CustomDirectoryPath, value.Market, value.Symbol)
                       ?? throw new ArgumentException("Market/symbol cannot be represented by a safe filename.", nameof(value));

        lock (WriteLock)
        {
            Directory.CreateDirectory(CustomDirectoryPath);
            var fileName = Path.GetFileName(filePath);
            // Compares names case-insensitively, so "x_abc.json" blocks "X_ABC.json" even on a
            // case-sensitive file system.
            if (Directory.EnumerateFiles(CustomDirectoryPath, "*" + JsonExtension).Any(existing => string.Equals(Path.GetFileName(existing), fileName, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var directory = Path.GetDirectoryName(filePath)!;
            // The leading dot and ".creating" suffix keep the half-written file from matching the
            // "*.json" pattern that LoadDirectory enumerates.
            var temporaryFilePath = Path.Combine(directory, $".{Guid.NewGuid():N}.json.creating");
            string json = JsonSerializer.Serialize(value, WriteOptions);
            try
            {
                File.WriteAllText(temporaryFilePath, json);
                // With overwrite disabled, the move fails if the target appeared after the
                // existence check; that case alone becomes a false result below, while other IO
                // errors propagate.
                File.Move(temporaryFilePath, filePath, overwrite: false);
            }
            catch (IOException) when (File.Exists(filePath))
            {
                return false;
            }
            finally
            {
                // After a successful move the temporary path no longer exists, and File.Delete on
                // a missing file does nothing, so this only cleans up after a failed write or
                // move.
                File.Delete(temporaryFilePath);
            }
            // History is appended only once the file is actually in place.
            AppendHistory(value.Market, value.Symbol, "save", custom: true, before: null, after: value);
            return true;
        }
    }

    /// <summary>
    /// Overwrites unconditionally, choosing the folder from IsCustom; the previous content is read
    /// first so the history entry can record what was replaced.
    /// </summary>
    public void Save(SymbolPropertiesOverride value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var directory = value.IsCustom ? CustomDirectoryPath : OverridesDirectoryPath;
        var filePath = PathFor(directory, value.Market, value.Symbol);
        if (filePath is null)
        {
            throw new ArgumentException(
                $"Market '{value.Market}' and symbol '{value.Symbol}' cannot be represented by a safe filename.",
                nameof(value));
        }

        var targetFilePath = filePath;
        // A missing or unparsable existing file yields null here, so the entry then reads as a
        // fresh save with every field changed.
        var before = ReadOverrideCore(targetFilePath);
        Directory.CreateDirectory(directory);
        string json = JsonSerializer.Serialize(value, WriteOptions);
        File.WriteAllText(targetFilePath, json);
        AppendHistory(value.Market, value.Symbol, "save", value.IsCustom, before, value);
    }

    /// <summary>
    /// Returns false when the name cannot be mapped, the file is absent, or reading or deleting
    /// fails; failures are logged to standard error rather than thrown.
    /// </summary>
    public bool Delete(string market, string symbol, bool custom)
    {
        var directory = custom ? CustomDirectoryPath : OverridesDirectoryPath;
        var filePath = PathFor(directory, market, symbol);
        if (filePath is null || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            var before = ReadOverrideCore(filePath);
            File.Delete(filePath);
            // Deleting a custom instrument is logged as "remove", while deleting an override is
            // logged as "reset".
            AppendHistory(market, symbol, custom ? "remove" : "reset", custom, before, null);
            return true;
        }
        catch (Exception caught)
        {
            Console.Error.WriteLine("[overrides] Could not delete " + filePath + ": " + caught.Message);
            return false;
        }
    }

    /// <summary>
    /// Entries come back newest first, because lines are appended in order and read here from the
    /// end.
    /// </summary>
    public IReadOnlyList<InstrumentOverrideHistoryEntry> LoadHistory(string market, string symbol, int limit = 200)
    {
        var historyFilePath = HistoryPathFor(market, symbol);
        if (historyFilePath is null || !File.Exists(historyFilePath)) return [];

        var entries = new List<InstrumentOverrideHistoryEntry>();
        string[] lines;
        lock (HistoryLock)
        {
            lines = File.ReadAllLines(historyFilePath);
        }

        // A limit of zero or less is treated as 1, so at most one entry is returned in that case.
        for (int index = lines.Length - 1; index >= 0 && entries.Count < Math.Max(1, limit); --index)
        {
            if (string.IsNullOrWhiteSpace(lines[index])) continue;
            try
            {
                var entry = JsonSerializer.Deserialize<InstrumentOverrideHistoryEntry>(lines[index], HistoryJsonOptions);
                if (entry is not null) entries.Add(entry);
            }
            catch (JsonException) { /* ignore corrupt entries */ }
        }
        return entries;
    }

    /// <summary>
    /// Serializes both sides with the history options, takes the union of their property names, and
    /// reports each name whose raw JSON text differs, in ordinal sorted order. A missing side or
    /// missing property counts as the text "null", so with before null every property of after is
    /// reported unless its own value is null.
    /// </summary>
    private string[] ChangedFieldsCore(SymbolPropertiesOverride? before, SymbolPropertiesOverride? after)
    {
        JsonElement? beforeElement = before is null ? null : JsonSerializer.SerializeToElement(before, HistoryJsonOptions);
        JsonElement? afterElement = after is null ? null : JsonSerializer.SerializeToElement(after, HistoryJsonOptions);
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var element in new[] { beforeElement, afterElement })
        {
            if (element is { ValueKind: JsonValueKind.Object } objectElement)
            {
                foreach (var property in objectElement.EnumerateObject()) names.Add(property.Name);
            }
        }
        // These two properties are excluded, so a save that only touches them records no changed
        // fields.
        names.Remove("uuid");
        names.Remove("lastUpdated");

        var changedFields = new List<string>();
        foreach (var name in names)
        {
            // Raw-text comparison is reliable here because both sides were produced by the same
            // serializer options.
            var beforeValue = beforeElement?.TryGetProperty(name, out var beforePropertyValue) == true ? beforePropertyValue.GetRawText() : "null";
            var afterValue = afterElement?.TryGetProperty(name, out var afterPropertyValue) == true ? afterPropertyValue.GetRawText() : "null";
            if (!string.Equals(beforeValue, afterValue, StringComparison.Ordinal)) changedFields.Add(name);
        }
        return changedFields.ToArray();
    }

    private SymbolPropertiesOverride? ReadOverrideCore(string filePath)
    {
        if (!File.Exists(filePath)) return null;
        try { return JsonSerializer.Deserialize<SymbolPropertiesOverride>(File.ReadAllText(filePath), WriteOptions); }
        catch (Exception caught) when (caught is IOException or JsonException) { return null; }
    }

    /// <summary>
    /// Mirrors PathFor but targets the history folder with a .jsonl extension, returning null when
    /// the name is empty or would resolve outside that folder.
    /// </summary>
    private string? HistoryPathFor(string market, string symbol)
    {
        var filePath = SafeFileName(market + "_" + symbol);
        if (string.IsNullOrEmpty(filePath)) return null;
        var historyRoot = Path.GetFullPath(HistoryDirectoryPath);
        var fullPath = Path.GetFullPath(Path.Combine(historyRoot, filePath + ".jsonl"));
        return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(fullPath) ?? string.Empty), Path.TrimEndingDirectorySeparator(historyRoot), StringComparison.OrdinalIgnoreCase)
            ? fullPath
            : null;
    }

    /// <summary>
    /// A missing folder yields an empty list; each unreadable file is logged and skipped, so one
    /// bad file does not stop the rest from loading.
    /// </summary>
    private IReadOnlyList<SymbolPropertiesOverride> LoadDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return [];
        var loaded = new List<SymbolPropertiesOverride>();
        foreach (var filePath in Directory.EnumerateFiles(directory, "*" + JsonExtension))
        {
            try
            {
                var value = JsonSerializer.Deserialize<SymbolPropertiesOverride>(File.ReadAllText(filePath), WriteOptions);
                if (value is not null && !string.IsNullOrWhiteSpace(value.Market) && !string.IsNullOrWhiteSpace(value.Symbol))
                {
                    loaded.Add(value);
                }
            }
            catch (Exception caught)
            {
                Console.Error.WriteLine("[overrides] Skipping unreadable " + filePath + ": " + caught.Message);
            }
        }
        return loaded;
    }

    /// <summary>
    /// Joins market and symbol with "_" and sanitizes the result, so market "NYSE" and symbol "A/B"
    /// map to "NYSE_A_B.json". Null is returned when the name is empty or the resolved parent is
    /// not the folder itself.
    /// </summary>
    private static string? PathFor(string directory, string market, string symbol)
    {
        var filePath = SafeFileName(market + "_" + symbol);
        if (string.IsNullOrEmpty(filePath)) return null;
        var root = Path.GetFullPath(directory);
        var fullPath = Path.GetFullPath(Path.Combine(root, filePath + JsonExtension));
        var parentDirectory = Path.GetDirectoryName(fullPath);
        if (parentDirectory is null) return null;
        return string.Equals(Path.TrimEndingDirectorySeparator(parentDirectory), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase)
            ? fullPath
            : null;
    }

    /// <summary>
    /// Replaces characters invalid in file names, plus both slash kinds, with underscores, then
    /// strips leading and trailing dots and spaces and truncates to 160 characters. For example "
    /// .eu/x. " trims to ".eu/x.", becomes ".eu_x.", and ends as "eu_x".
    /// </summary>
    internal static string SafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        char[] invalid = Path.GetInvalidFileNameChars();
        // Sized to the untrimmed input, which is never shorter than the trimmed text written into
        // it.
        var builder = new char[name.Length];
        int count = 0;
        string text = name.Trim();
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (Array.IndexOf(invalid, ch) >= 0 || ch == '/' || ch == '\\')
            {
                builder[count++] = '_';
            }
            else
            {
                builder[count++] = ch;
            }
        }

        string result = new string(builder, 0, count).Trim('.', ' ');
        if (result.Length > 160)
        {
            result = result.Substring(0, 160);
        }

        if (result == "." || result == "..")
        {
            return string.Empty;
        }

        return result;
    }

    /// <summary>
    /// Writes nothing when no history path can be derived; otherwise it adds one line per change,
    /// holding the lock only for the append itself.
    /// </summary>
    private void AppendHistory(string market, string symbol, string action, bool custom, SymbolPropertiesOverride? before, SymbolPropertiesOverride? after)
    {
        var path = HistoryPathFor(market, symbol);
        if (path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Timestamps are recorded in UTC.
        var entry = new InstrumentOverrideHistoryEntry { TimestampUtc = DateTime.UtcNow, Market = market, Symbol = symbol, Action = action, IsCustom = custom, ChangedFields = ChangedFieldsCore(before, after), Before = before, After = after };
        var line = JsonSerializer.Serialize(entry, HistoryJsonOptions) + Environment.NewLine;
        lock (HistoryLock)
        {
            File.AppendAllText(path, line);
        }
    }
}
