using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Core.IO;

namespace WELVORO.Api.Services.Instruments;

/// <summary>
/// Group store backing the combined-instrument-id surface: one JSON file per group under
/// the configured groups directory, keyed by the group id.
/// </summary>
/// <remarks>
/// <see cref="List"/> returns every <c>*.json</c> file in the configured directory, skipping
/// only empty-Id files and files that fail to deserialize. <see cref="Edit"/> returns null when
/// no group exists under the id and merges remove-then-add against the existing membership.
///
/// <see cref="Save(InstrumentGroupDto, bool)"/> writes the group file via the platform's durable
/// atomic-file utility (<see cref="WELVORO.Core.IO.DurableAtomicFile"/>).
/// </remarks>
public sealed partial class InstrumentGroupStore
{
    /// <summary>The on-disk extension the store reads and writes.</summary>
    private const string JsonFileExtension = ".json";

    private readonly string _groupsDirectory;
    private readonly ILogger<InstrumentGroupStore> _logger;
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    /// <summary>
    /// Returns every group, ordered by name (case-insensitive). Missing directory yields an
    /// empty result.
    /// </summary>
    /// <remarks>
    /// Files with empty Ids and files that fail to deserialize are skipped; the latter with a
    /// warning so corruption surfaces instead of silently vanishing.
    /// </remarks>
    public IReadOnlyList<InstrumentGroupDto> List()
    {
        if (!Directory.Exists(_groupsDirectory))
            return Array.Empty<InstrumentGroupDto>();

        var items = new List<InstrumentGroupDto>();
        foreach (var file in Directory.EnumerateFiles(_groupsDirectory, "*" + JsonFileExtension))
        {
            try
            {
                var json = File.ReadAllText(file);
                var item = JsonSerializer.Deserialize<InstrumentGroupDto>(json, _jsonSerializerOptions);
                if (item is not null && !string.IsNullOrWhiteSpace(item.Id))
                    items.Add(item);
            }
            catch (Exception ex)
            {
                // One unreadable file is logged and skipped without aborting the rest of the
                // listing.
                _logger?.LogWarning(ex, "[InstrumentGroupStore] Failed to read {File}", file);
            }
        }

        // OrderBy is stable, so groups with equal names keep the directory enumeration order.
        return items.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Writes a group's file. Returns false when the group cannot be persisted.</summary>
    /// <remarks>
    /// <paramref name="createOnly"/> refuses to overwrite an existing file (returns false on
    /// an Id collision); otherwise the file is overwritten unconditionally. The write is
    /// serialized under the store's lock and handed to the platform's durable atomic-file
    /// utility (<see cref="WELVORO.Core.IO.DurableAtomicFile"/>).
    /// </remarks>
    public bool Save(InstrumentGroupDto group, bool createOnly)
    {
        ArgumentNullException.ThrowIfNull(group);
        var file = GetGroupFile(group.Id)
            ?? throw new ArgumentException($"Invalid group id: {group.Id}", nameof(group));

        lock (_saveLock)
        {
            // The existence check and the write share one critical section, so two creates of the
            // same id cannot both succeed.
            if (createOnly && File.Exists(file))
                return false;

            Directory.CreateDirectory(_groupsDirectory);
            var json = JsonSerializer.Serialize(group, _jsonSerializerOptions);
            // Blocking write under the lock keeps concurrent read-modify-write callers
            // serialized in one critical section.
            DurableAtomicFile.WriteAllTextAsync(file, json).GetAwaiter().GetResult();
            _logger?.LogInformation("[InstrumentGroupStore] Saved group {GroupId}", group.Id);
        }

        return true;
    }

    /// <summary>
    /// Find + build + save under the store's save lock. The whole read-modify-write happens
    /// inside the lock, so there is no get→check→save window.
    /// </summary>
    /// <param name="createOnly">Throws <see cref="InstrumentGroupExistsException"/> when a group
    /// with this Id already exists, and saves without overwriting.</param>
    /// <param name="dryRun">Build the group without saving it.</param>
    /// <param name="buildGroup">Receives the existing group for the Id (null when absent) and
    /// returns the group to save.</param>
    /// <returns>The built group. A group without members is not saved.</returns>
    internal InstrumentGroupDto SaveBuiltGroup(
        string id,
        bool createOnly,
        bool dryRun,
        Func<InstrumentGroupDto?, InstrumentGroupDto> buildGroup)
    {
        // Save takes this same lock again. C# locks are re-entrant on the owning thread, so the
        // nested call does not deadlock.
        lock (_saveLock)
        {
            var current = Get(id);

            if (createOnly && current is not null)
                throw new InstrumentGroupExistsException(id, current.Name);

            var built = buildGroup(current);

            // Save returns false only when createOnly finds the file already on disk. A built
            // group with zero members is returned to the caller but never written.
            if (!dryRun && built.Members.Count > 0 && !Save(built, createOnly))
                throw new InstrumentGroupExistsException(id, id);

            return built;
        }
    }

    /// <summary>
    /// Edit-in-place for the <c>group.edit</c> command. All reads, the decision to mutate and
    /// the write happen inside one lock, so two concurrent edits of the same id can't
    /// interleave.
    /// </summary>
    /// <remarks>
    /// Returns null when no group exists under the supplied id. Members are removed first,
    /// then added members are appended unless their <c>(market, symbol)</c> key is already
    /// present. When nothing changes, the current group is returned and nothing is written.
    /// </remarks>
    public InstrumentGroupDto? Edit(string id, InstrumentGroupEdit edit)
    {
        lock (_saveLock)
        {
            var current = Get(id);
            if (current is null)
                return null;

            // Null remove or add lists are treated as empty.
            var remove = (edit.RemoveMembers ?? new List<InstrumentRefDto>())
                .Select(MemberKey)
                .ToHashSet();

            // Removal runs before additions, so a member listed in both RemoveMembers and
            // AddMembers stays in the group but moves to the end. For example, [A, B, C] with
            // remove B and add B gives [A, C, B].
            var members = current.Members.Where(m => !remove.Contains(MemberKey(m))).ToList();

            var existing = members.Select(MemberKey).ToHashSet();
            foreach (var add in edit.AddMembers ?? new List<InstrumentRefDto>())
            {
                // HashSet.Add returns false for a key already seen. This also drops repeats within
                // AddMembers itself.
                if (!existing.Add(MemberKey(add)))
                    continue;
                members.Add(new InstrumentRefDto
                {
                    Market = add.Market.Trim(),
                    Symbol = add.Symbol.Trim()
                });
            }

            var name = edit.Name?.Trim() ?? current.Name;
            // A null description keeps the current one, while a blank one clears it to null. A
            // non-null name is only trimmed, so "  x " becomes "x".
            var description = edit.Description is null
                ? current.Description
                : string.IsNullOrWhiteSpace(edit.Description) ? null : edit.Description.Trim();

            // Nothing to change → no-op: return the current view, skip the write.
            if (name == current.Name
                && description == current.Description
                && members.SequenceEqual(current.Members))
            {
                return current;
            }

            // UpdatedAtUtc is refreshed only when something actually changed.
            var mutatedView = new InstrumentGroupDto
            {
                Id = current.Id,
                Name = name,
                Description = description,
                Members = members,
                UpdatedAtUtc = DateTime.UtcNow
            };

            Save(mutatedView);
            return mutatedView;
        }
    }
}
