using System.Text.Json;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Instruments;

/// <summary>The store's folder, lock and file lookups.</summary>
public sealed partial class InstrumentGroupStore
{
    private readonly object _saveLock = new();

    public InstrumentGroupStore(string groupsDirectory, ILogger<InstrumentGroupStore> logger)
    {
        _groupsDirectory = groupsDirectory;
        _logger = logger;
        _jsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
    }

    /// <summary>The group stored under the id, or null when there is none or the id is not a plain file name.</summary>
    public InstrumentGroupDto? Get(string id)
    {
        var file = GetGroupFile(id);
        if (file is null || !File.Exists(file))
            return null;
        return JsonSerializer.Deserialize<InstrumentGroupDto>(File.ReadAllText(file), _jsonSerializerOptions);
    }

    /// <summary>Overwrites the group's file.</summary>
    public bool Save(InstrumentGroupDto group) => Save(group, createOnly: false);

    /// <summary>Removes the group's file; false when no group is stored under the id.</summary>
    public bool Delete(string id)
    {
        var file = GetGroupFile(id);
        lock (_saveLock)
        {
            if (file is null || !File.Exists(file))
                return false;
            File.Delete(file);
        }

        _logger?.LogInformation("[InstrumentGroupStore] Deleted group {GroupId}", id);
        return true;
    }

    private string? GetGroupFile(string? id) =>
        string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id is "." or ".."
            ? null
            : Path.Combine(_groupsDirectory, id + JsonFileExtension);

    /// <summary>Members match by market and symbol, ignoring case and surrounding blanks.</summary>
    internal static string MemberKey(InstrumentRefDto member) =>
        member.Market.Trim().ToUpperInvariant() + ":" + member.Symbol.Trim().ToUpperInvariant();
}

/// <summary>A create found a group already stored under the id.</summary>
public sealed class InstrumentGroupExistsException(string id, string name)
    : InvalidOperationException($"An instrument group with id '{id}' already exists ('{name}').");

/// <summary>An import into an existing group found the group gone when it came to save it.</summary>
public sealed class InstrumentGroupDeletedDuringImportException(string id)
    : InvalidOperationException($"The instrument group '{id}' was deleted while the import ran.");
