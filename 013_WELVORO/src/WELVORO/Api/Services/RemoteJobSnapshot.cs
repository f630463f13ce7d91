using WELVORO.Api.Models;

namespace WELVORO.Api.Services;

/// <summary>
/// The last status and progress of a tracked job that were written to its envelope, and when.
/// </summary>
internal sealed record RemoteJobSnapshot(RemoteJobStatus Status, double ProgressPercent, DateTime PersistedAt);
