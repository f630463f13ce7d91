namespace WELVORO.Api.Services;

/// <summary>Paths, media types and log templates of the worker calls that move files to a worker or read its state.</summary>
internal static class MalApiPaths
{
    public const string OctetStream = "application/octet-stream";

    /// <summary>The worker's plug-in upload (it runs this same API), followed by the escaped source path.</summary>
    public const string WorkerPluginsLoadPrefix = "/api/plugins/load?sourcePath=";

    /// <summary>The worker's historical-data-sync import, beside its other internal/v1 routes.</summary>
    public const string WorkerHistoricalDataSyncImport = "internal/v1/historical-data-sync/import";

    /// <summary>The worker's heartbeat snapshot (<see cref="WELVORO.Api.Models.WorkerTelemetryResponse"/>), beside its other internal/v1 routes.</summary>
    public const string WorkerTelemetry = "internal/v1/worker/telemetry";

    public const string LogHistoricalDataSyncImportFailed = "Historical data sync import on worker {WorkerName} failed";

    public const string LogPluginLoadRemoteFailed = "Loading plugin {FileName} on worker {WorkerName} failed";
}
