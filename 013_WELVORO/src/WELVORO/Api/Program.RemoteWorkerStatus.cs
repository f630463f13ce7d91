/*
 * Builds a status record for one configured remote worker, probing it live only when the worker is
 * enabled. A disabled worker gets a record built from configuration alone. An enabled worker is
 * pinged, and telemetry is fetched only after a healthy ping, with both calls sharing one
 * five-second timeout. Results map to Online or Offline, to Timeout on cancellation, and to
 * Offline carrying the exception message on any other failure. Configured platform and
 * architecture fill in wherever telemetry is absent.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using WELVORO.Api.Services;
using WELVORO.Api.Services.Resources;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace WELVORO.Api;

public partial class Program
{
    private static async Task<RemoteWorkerInfo?> GetRemoteWorkerStatusAsync(
        RemoteWorkerClientFactory remoteWorkerClient,
        RemoteWorkerConfiguration worker)
    {
        // Disabled workers are never contacted, so LastHealthCheck stays null and Status is
        // Unknown, letting callers tell "not checked" apart from "checked and offline".
        if (!worker.Enabled)
        {
            return new RemoteWorkerInfo
            {
                Name = worker.Name,
                Url = worker.Url,
                Description = worker.Description,
                Enabled = false,
                MaximumBacktestArtifactBytes = worker.MaximumBacktestArtifactBytes,
                Status = WorkerStatus.Unknown,
                LastHealthCheck = null,
                Error = null,
                Platform = worker.Platform,
                Architecture = worker.Architecture,
                LifecycleMode = worker.LifecycleMode,
                SshHost = worker.SshHost,
                SshUser = worker.SshUser
            };
        }

        try
        {
            // One token covers both the ping and the telemetry call, so they share the five
            // seconds: a ping taking 4 seconds leaves about 1 second for telemetry. A cancellation
            // raised when the token expires lands in the Timeout branch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The client is disposed at the end of the try block, on success and on exceptions
            // alike.
            using var client = remoteWorkerClient.CreateClient(worker.Name, true);
            var (isHealthy, error) = await client.PingAsync(cts.Token);
            WorkerTelemetryResponse? telemetry = null;

            // Skipping telemetry after a failed ping leaves every telemetry-derived field null in
            // the result, not just stale.
            if (isHealthy)
            {
                telemetry = await client.GetWorkerTelemetryAsync(cts.Token);
            }

            // Error is copied from the ping even when it reports healthy, so an online worker may
            // still carry a message. Platform and Architecture prefer telemetry values and fall
            // back to configuration when telemetry is missing or null.
            return new RemoteWorkerInfo
            {
                Name = worker.Name,
                Url = worker.Url,
                Description = worker.Description,
                Enabled = worker.Enabled,
                MaximumBacktestArtifactBytes = worker.MaximumBacktestArtifactBytes,
                Status = isHealthy ? WorkerStatus.Online : WorkerStatus.Offline,
                LastHealthCheck = DateTime.UtcNow,
                Error = error,
                Platform = telemetry?.Platform ?? worker.Platform,
                Architecture = telemetry?.Architecture ?? worker.Architecture,
                LifecycleMode = worker.LifecycleMode,
                SshHost = worker.SshHost,
                SshUser = worker.SshUser,
                NativeStatus = telemetry?.NativeStatus,
                NativeDetail = telemetry?.NativeDetail,
                UptimeSeconds = telemetry?.UptimeSeconds,
                WorkingSetBytes = telemetry?.WorkingSetBytes,
                PrivateMemoryBytes = telemetry?.PrivateMemoryBytes,
                ActiveJobs = telemetry?.ActiveJobCount,
                CompletedJobs = telemetry?.CompletedJobCount,
                Cores = telemetry?.ProcessorCount,
                BuildVersion = telemetry?.BuildVersion,
                CpuPercent = telemetry?.CpuPercent
            };
        }
        catch (OperationCanceledException)
        {
            // Timeout or cancellation
            return new RemoteWorkerInfo
            {
                Name = worker.Name,
                Url = worker.Url,
                Description = worker.Description,
                Enabled = worker.Enabled,
                MaximumBacktestArtifactBytes = worker.MaximumBacktestArtifactBytes,
                Status = WorkerStatus.Timeout,
                LastHealthCheck = DateTime.UtcNow,
                Error = "Health check timeout",
                Platform = worker.Platform,
                Architecture = worker.Architecture,
                LifecycleMode = worker.LifecycleMode,
                SshHost = worker.SshHost,
                SshUser = worker.SshUser
            };
        }
        catch (Exception ex)
        {
            // This branch catches any other failure, including one from creating the client, and
            // reports it as Offline with no telemetry fields set. It must stay after the
            // OperationCanceledException catch, or timeouts would land here instead.
            return new RemoteWorkerInfo
            {
                Name = worker.Name,
                Url = worker.Url,
                Description = worker.Description,
                Enabled = worker.Enabled,
                MaximumBacktestArtifactBytes = worker.MaximumBacktestArtifactBytes,
                Status = WorkerStatus.Offline,
                LastHealthCheck = DateTime.UtcNow,
                Error = ex.Message,
                Platform = worker.Platform,
                Architecture = worker.Architecture,
                LifecycleMode = worker.LifecycleMode,
                SshHost = worker.SshHost,
                SshUser = worker.SshUser
            };
        }
    }
}
