using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVORO.Api.Services.DevicePush;

public sealed partial class DevicePushStore
{
    private static readonly JsonSerializerOptions JsonWriteOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly object _sync = new();

    /// <summary>Push tokens compare ordinally after trimming; a blank token matches nothing.</summary>
    private static bool TokenEquals(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
        && string.Equals(left.Trim(), right.Trim(), StringComparison.Ordinal);

    /// <summary>The stored registrations, copied under the lock.</summary>
    public IReadOnlyList<DevicePushRegistration> List()
    {
        lock (_sync)
            return _byDeviceId.Values.ToList();
    }

    /// <summary>Whether a Live Activity is registered under this id.</summary>
    public bool HasLiveActivity(string activityId)
    {
        lock (_sync)
            return _liveActivities.ContainsKey(activityId);
    }

    /// <summary>
    /// Rewrites the registrations file (through a temporary file, then a move); a failure is
    /// logged and the in-memory registry stays as it is. Called under _sync.
    /// </summary>
    private void PersistBestEffort() =>
        WriteBestEffort(_persistencePath, _byDeviceId.Values.ToList(), "registrations");

    private void PersistLiveActivitiesBestEffort() =>
        WriteBestEffort(_liveActivityPersistencePath, _liveActivities.Values.ToList(), "live activities");

    private void WriteBestEffort<T>(string? path, List<T> rows, string what)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(rows, JsonWriteOptions));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Device push {What} could not be written to {Path}.", what, path);
        }
    }
}
