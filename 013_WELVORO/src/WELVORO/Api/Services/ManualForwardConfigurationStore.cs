/*
 * Stores each manual-forward configuration as one JSON file named after it, in a folder resolved
 * from the Welvoro configuration. A configuration is found by scanning that folder for a file name
 * that matches without regard to case. Every public operation except NormalizeAndValidate runs
 * under one semaphore, so on one instance a list, load, save, rename, delete, duplicate or import
 * never overlaps another. Saves and imports normalize the document first, then check for clashes
 * and delete or rewrite files under the gate. Every write goes through WriteAsync, which stamps
 * the save time.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services;

/// <summary>
/// Keeps named manual-forward configurations as one JSON file each in the data folder. Names
/// match case-insensitively; each configuration keeps a stable id across renames.
/// </summary>
public sealed class ManualForwardConfigurationStore
{
    public const string FolderName = "manual-forward-configurations";
    private const int SchemaVersion = 1;
    private readonly string _folderPath;
    /// <summary>
    /// A count of one makes this an async mutex. Each operation holds it across its folder scan,
    /// reads and writes, so a name lookup and the write that depends on it see the same folder.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ManualForwardConfigurationStore(WelvoroConfiguration configuration)
    {
        // Resolved once. The folder need not exist yet: EnumerateFiles treats a missing folder as
        // empty, and WriteAsync creates it.
        _folderPath = configuration.ResolvePath(FolderName);
    }

    public async Task<IReadOnlyList<ManualForwardConfigurationSummary>> ListAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var summaries = new List<ManualForwardConfigurationSummary>();
            foreach (string path in EnumerateFiles())
            {
                // A file whose JSON deserializes to null is left out of the list instead of
                // failing it.
                ManualForwardConfigurationDocument? document = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
                if (document is null)
                    continue;
                // CreatedUtc carries SavedAtUtc, which WriteAsync restamps on every save, rename
                // and duplicate, so it holds the time of the last write.
                summaries.Add(new ManualForwardConfigurationSummary
                {
                    ConfigurationId = document.ConfigurationId,
                    Name = document.Name,
                    DateFromUtc = document.Workspace.Session.ForwardWindowStartUtc,
                    DateToUtc = document.Workspace.Session.ForwardWindowEndUtc,
                    CreatedUtc = document.SavedAtUtc,
                });
            }
            // Sorted by name ignoring case, the same comparison used to look names up; directory
            // enumeration order is not relied on.
            return summaries.OrderBy(summary => summary.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ManualForwardConfigurationDocument?> LoadAsync(string name, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The name is trimmed and checked before the lookup. So " Plan " finds Plan.json, and
            // an invalid name throws ArgumentException instead of returning null.
            string? path = FindPath(ValidateName(name));
            return path is null ? null : await ReadAsync(path, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Saves under <paramref name="name"/>. A name held by another configuration is a clash unless
    /// <paramref name="overwrite"/> is set; a <paramref name="configurationId"/> that differs from the
    /// id stored under the name is always a clash, and one stored under another name moves to this name.
    /// </summary>
    public async Task<ManualForwardConfigurationDocument> SaveAsync(
        string name,
        ManualForwardConfigurationDocument document,
        CancellationToken cancellationToken,
        bool overwrite = false,
        Guid? configurationId = null)
    {
        // Validation and id assignment happen before waiting on the gate, so a bad name or a
        // document without a session fails without blocking other callers. After this line,
        // document.Name is the trimmed target name and document.ConfigurationId is set.
        document = NormalizeAndValidate(document, name, configurationId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? existingPath = FindPath(document.Name);
            ManualForwardConfigurationDocument? existing = existingPath is null ? null : await ReadAsync(existingPath, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                // With an id given, the file under the name must hold that same configuration. For
                // example, saving id A under a name whose file holds id B throws even when
                // overwrite is true.
                if (configurationId.HasValue && existing.ConfigurationId != configurationId)
                    throw new InvalidOperationException("The manual-forward configuration name '" + document.Name + "' belongs to another configuration.");
                // Without an id, only the overwrite flag permits replacing whatever holds the
                // name.
                if (!overwrite && !configurationId.HasValue)
                    throw new InvalidOperationException("A manual-forward configuration named '" + document.Name + "' already exists.");
                // The stored id wins, so an overwrite keeps the replaced configuration's id rather
                // than the one NormalizeAndValidate generated.
                document = document with { ConfigurationId = existing.ConfigurationId };
                // The old file is deleted before the write because the new file name may differ
                // only in case. Overwriting Alpha.json by saving as "alpha" leaves just
                // alpha.json.
                File.Delete(existingPath!);
            }
            else if (configurationId.HasValue)
            {
                // The configuration with that id, stored under another name, is saved under the new one.
                foreach (string path in EnumerateFiles())
                {
                    // Every file holding the id is removed, not just the first. When no file holds
                    // it, the save simply creates a new file under the new name.
                    if ((await ReadAsync(path, cancellationToken).ConfigureAwait(false))?.ConfigurationId == configurationId)
                        File.Delete(path);
                }
            }
            // WriteAsync returns the document with fresh save timestamps, and that copy is what
            // the caller receives.
            return await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ManualForwardConfigurationDocument?> RenameAsync(string name, string newName, CancellationToken cancellationToken)
    {
        // Both names are validated before the gate is taken, so a bad new name throws
        // ArgumentException even when the source does not exist.
        name = ValidateName(name);
        newName = ValidateName(newName);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? path = FindPath(name);
            ManualForwardConfigurationDocument? document = path is null ? null : await ReadAsync(path, cancellationToken).ConfigureAwait(false);
            // A missing source yields null rather than an exception.
            if (document is null)
                return null;
            string? targetPath = FindPath(newName);
            // Finding the same file is allowed, which lets a rename change only the case. Renaming
            // "plan" to "Plan" finds plan.json for both names, deletes it and writes Plan.json.
            if (targetPath is not null && targetPath != path)
                throw new InvalidOperationException("A manual-forward configuration named '" + newName + "' already exists.");
            File.Delete(path!);
            // Only the name changes; keeping the id is what lets a configuration keep its identity
            // across renames.
            return await WriteAsync(document with { Name = newName }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> DeleteAsync(string name, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? path = FindPath(ValidateName(name));
            // False means no file matched the trimmed name, compared ignoring case.
            if (path is null)
                return false;
            File.Delete(path);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Copies a configuration under the first free name "name (n)", with a new id.</summary>
    public async Task<ManualForwardConfigurationDocument?> DuplicateAsync(string name, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string? path = FindPath(ValidateName(name));
            ManualForwardConfigurationDocument? document = path is null ? null : await ReadAsync(path, cancellationToken).ConfigureAwait(false);
            if (document is null)
                return null;
            // The copy gets a new id so it can't share the source's id. Duplicating "Plan" when
            // "Plan (2)" exists writes "Plan (3)"; duplicating "Plan (2)" writes "Plan (2) (2)".
            return await WriteAsync(document with { Name = FreeName(document.Name), ConfigurationId = Guid.NewGuid() }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stores an exported document; a taken name or id gets a free one instead.</summary>
    public async Task<ManualForwardConfigurationDocument> ImportAsync(ManualForwardConfigurationDocument document, CancellationToken cancellationToken)
    {
        document = NormalizeAndValidate(document, null, null);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Ids of every stored file are gathered. A file whose JSON reads as null adds a null
            // entry, which can't match because the normalized document always has an id.
            var ids = new HashSet<Guid?>();
            foreach (string path in EnumerateFiles())
                ids.Add((await ReadAsync(path, cancellationToken).ConfigureAwait(false))?.ConfigurationId);
            // Only a clash replaces the imported id, so importing into a folder that doesn't hold
            // it keeps the exported id.
            if (ids.Contains(document.ConfigurationId))
                document = document with { ConfigurationId = Guid.NewGuid() };
            if (FindPath(document.Name) is not null)
                document = document with { Name = FreeName(document.Name) };
            return await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Trims the name (taking <paramref name="name"/> when given), checks it can name a file and
    /// that the document holds a session, and gives the document an id when it has none.
    /// </summary>
    public static ManualForwardConfigurationDocument NormalizeAndValidate(ManualForwardConfigurationDocument document, string? name, Guid? configurationId)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Workspace?.Session is null)
            throw new ArgumentException("The manual-forward configuration has no session.");
        // An explicit id beats the document's own, which beats a fresh one. A SchemaVersion of
        // zero is read as unset and becomes the current version, 1.
        return document with
        {
            Name = ValidateName(name ?? document.Name),
            SchemaVersion = document.SchemaVersion == 0 ? SchemaVersion : document.SchemaVersion,
            ConfigurationId = configurationId ?? document.ConfigurationId ?? Guid.NewGuid(),
        };
    }

    /// <summary>
    /// Trims, then rejects empty, "." and "..", any character the platform forbids in a file name,
    /// and the backslash on every platform, because the name becomes the file name directly. For
    /// example "  Plan A  " returns "Plan A", while "a/b" throws.
    /// </summary>
    private static string ValidateName(string? name)
    {
        string trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0 || trimmed is "." or ".." || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || trimmed.Contains('\\'))
            throw new ArgumentException("'" + name + "' is not a valid manual-forward configuration name.");
        return trimmed;
    }

    /// <summary>
    /// Tries " (2)", " (3)" and so on against existing file names ignoring case, and returns the
    /// first one unused. The caller must hold the gate so the answer still holds when it writes.
    /// </summary>
    private string FreeName(string name)
    {
        for (int index = 2; ; index++)
        {
            string candidate = name + " (" + index + ")";
            if (FindPath(candidate) is null)
                return candidate;
        }
    }

    private IEnumerable<string> EnumerateFiles() =>
        Directory.Exists(_folderPath) ? Directory.EnumerateFiles(_folderPath, "*.json") : [];

    /// <summary>
    /// Each lookup scans the folder again. Comparing file names without extension, ignoring case,
    /// makes "plan" and "Plan" the same configuration.
    /// </summary>
    private string? FindPath(string name) =>
        EnumerateFiles().FirstOrDefault(path => string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns whatever the serializer returns, which can be null; callers treat null as no
    /// configuration.
    /// </summary>
    private static async Task<ManualForwardConfigurationDocument?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = File.OpenRead(path);
        return await WelvoroJsonSerializer.DeserializeAsync<ManualForwardConfigurationDocument>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private async Task<ManualForwardConfigurationDocument> WriteAsync(ManualForwardConfigurationDocument document, CancellationToken cancellationToken)
    {
        // Both timestamps get the same instant, and the returned copy carries them back to the
        // caller.
        DateTime now = DateTime.UtcNow;
        document = document with { SavedAtUtc = now, ProfileUpdatedAtUtc = now };
        Directory.CreateDirectory(_folderPath);
        // The file is named straight from document.Name, so the name must already have passed
        // ValidateName.
        string path = Path.Combine(_folderPath, document.Name + ".json");
        // WriteAllTextAsync replaces a file of the same name, which is how an unchanged name is
        // overwritten in place.
        await File.WriteAllTextAsync(path, WelvoroJsonSerializer.Serialize(document), cancellationToken).ConfigureAwait(false);
        return document;
    }
}
