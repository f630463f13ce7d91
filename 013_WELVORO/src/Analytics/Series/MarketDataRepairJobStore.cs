/*
 * Stores market data repair jobs in a SQLite table and hands them out to runners under
 * time-limited leases. ClaimNextJob picks one due job and leases it inside a single transaction,
 * so the lease is committed together with the read that chose the job. UpdateJobStatus records the
 * outcome only for the runner that holds the job while it is still running, and it clears the
 * lease. GetRecentJobs reads back the latest rows. Times are stored as DateTime tick counts, so
 * every caller must pass values from the same clock.
 */
using Microsoft.Data.Sqlite;
using WELVORO.Api.Services;
using WELVORO.Data;
using WELVORO.Simulation;
using Microsoft.Extensions.Logging;
namespace Analytics.Series;

internal sealed partial class MarketDataRepairJobStore
{
    private readonly string _connectionString;
    
    /// <summary>
    /// Returns null when no job qualifies. Otherwise the returned copy shows the Running status and
    /// the incremented attempt count without re-reading the row.
    /// </summary>
    public MarketDataRepairJob? ClaimNextJob(string runnerId, DateTime now, TimeSpan leaseDuration, Func<string, bool>? startupActive)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // A job is a candidate when it is pending, running or failed, its next attempt time has
        // arrived, and it has no lease or its lease has expired. This lets a running job whose
        // runner stopped renewing be claimed again. Rows come back earliest due first, then by
        // higher priority, then oldest created.
        using var select = CreateCommand(
            connection,
            transaction,
            @"SELECT * FROM market_data_repair_jobs
WHERE status IN (@pending, @running, @failed)
  AND next_attempt_utc <= @now
  AND (lease_expires_utc IS NULL OR lease_expires_utc <= @now)
ORDER BY next_attempt_utc, priority DESC, created_utc",
            ("@pending", (int)MarketDataRepairStatus.Pending),
            ("@failed", (int)MarketDataRepairStatus.Failed),
            ("@succeeded", (int)MarketDataRepairStatus.Succeeded),
            ("@abandoned", (int)MarketDataRepairStatus.Abandoned),
            ("@running", (int)MarketDataRepairStatus.Running),
            ("@now", now.Ticks));

        MarketDataRepairJob? job = null;
        using (var reader = select.ExecuteReader())
        {
            while (reader.Read())
            {
                var candidate = Map(reader);
				// Jobs for accounts that startupActive reports as active are passed over if they
				// have never been attempted or became due less than 45 seconds ago. For example, a
				// job due at 10:00:00 is skipped at 10:00:30, but at 10:00:50 it is taken if it
				// already has one attempt.
				if (startupActive?.Invoke(candidate.Request.AccountKey) == true &&
					(candidate.Attempts == 0 || now - candidate.NextAttemptUtc < TimeSpan.FromSeconds(45)))
				{
					continue;
				}
				
                job = candidate;
                break;
            }
        }

        if (job is null)
            return null;

        // Marks the chosen row Running under this runner, with a lease ending at now plus
        // leaseDuration, and counts the attempt in the same transaction as the select.
        using var update = CreateCommand(
            connection,
            transaction,
            @"UPDATE market_data_repair_jobs
SET status = @running,
    runner_id = @runner_id,
    lease_expires_utc = @lease,
    attempts = attempts + 1,
    updated_utc = @now
WHERE job_id = @job_id",
            ("@running", (int)MarketDataRepairStatus.Running),
            ("@runner_id", runnerId),
            ("@lease", (now + leaseDuration).Ticks),
            ("@now", now.Ticks),
            ("@job_id", job.Id));

        _ = update.ExecuteNonQuery();
        transaction.Commit();

        return job with
        {
            Status = MarketDataRepairStatus.Running,
            Attempts = job.Attempts + 1,
            UpdatedUtc = now
        };
    }

    /// <summary>
    /// The row changes only while it is still Running and owned by runnerId. If the lease expired
    /// and another runner claimed the job, no row matches and the call has no effect. nextAttempt
    /// sets when the job is next due. Clearing the lease lets ClaimNextJob pick the job up again
    /// once that time arrives, provided the new status is pending, running or failed.
    /// </summary>
    public void UpdateJobStatus(MarketDataRepairJob job, string runnerId, MarketDataRepairStatus status, DateTime now, DateTime nextAttempt, string? reason)
    {
        using var connection = OpenConnection();

        using var command = CreateCommand(
            connection,
            transaction: null,
            @"UPDATE market_data_repair_jobs
SET revision = @revision,
    status = @status,
    next_attempt_utc = @next_attempt,
    updated_utc = @now,
    last_error = @reason,
    lease_expires_utc = NULL
WHERE job_id = @job_id
  AND runner_id = @runner_id
  AND status = @running",
            ("@revision", job.Revision),
            ("@status", (int)status),
            ("@pending", (int)MarketDataRepairStatus.Pending),
            ("@next_attempt", nextAttempt.Ticks),
            ("@now", now.Ticks),
            ("@reason", (object?)reason ?? DBNull.Value),
            ("@job_id", job.Id),
            ("@runner_id", runnerId),
            ("@running", (int)MarketDataRepairStatus.Running));

        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns at most five jobs of any status, most recently updated first, and an empty list for
    /// an empty table.
    /// </summary>
    public IReadOnlyList<MarketDataRepairJob> GetRecentJobs()
    {
        using var connection = OpenConnection();

        using var command = CreateCommand(
            connection,
            transaction: null,
            @"SELECT * FROM market_data_repair_jobs
ORDER BY updated_utc DESC
LIMIT @limit",
            ("@limit", 5));

        using var reader = command.ExecuteReader();
        var jobs = new List<MarketDataRepairJob>();

        while (reader.Read())
            jobs.Add(Map(reader));

        return jobs;
    }
}
