/*
 * Builds, reads and checks caller-owned job submissions stored as a JSON envelope of a fixed
 * quotaPartition marker, a caller_id object and a request object. MergeDocuments writes that
 * envelope, AcquireGuardedFileAsync reads a staged submission.json under a cross-process lock, and
 * EnsureStableFileMatchesAsync checks an existing file against an incoming envelope, the request
 * first and then the caller. ExtractEnvelope also accepts a bare object with no marker, using the
 * whole object as both caller and request.
 */
using System.Text;
using System.Text.Json;
using WELVORO.Api.Services;
using WELVORO.Api.Services.PlatformSaaS;
using WELVORO.Core.Concurrency;

namespace App.Conversion;

internal static partial class SubmissionMerger
{
    /// <summary>
    /// File name that AcquireGuardedFileAsync joins to the staging directory.
    /// </summary>
    public const string SubmissionFileName = "submission.json";
    private const string StagingDirectoryName = ".staging";
    private const string ControlledIdentityMarkerName = ".caller-owned-identity";

    internal static async Task<string> AcquireGuardedFileAsync(
        string stagingDirectory,
        CancellationToken cancelToken)
    {
        // A missing staging directory returns null before any lock is taken.
        if (!Directory.Exists(stagingDirectory))
        {
            return null;
        }

        // The existence check and read happen only while this named lock is held in the staging
        // directory, so they are serialized with other holders of the same lock.
        CrossProcessFileLock guardedCreateLock = await CrossProcessFileLock
            .AcquireAsync(
                stagingDirectory,
                CallerOwnedJobSubmissionGuard.GuardedCreateLockName,
                cancelToken)
            .ConfigureAwait(false);

        try
        {
            string stablePath = Path.Combine(
                stagingDirectory,
                SubmissionFileName);

            if (!File.Exists(stablePath))
            {
                return null;
            }

            return await File.ReadAllTextAsync(
                    stablePath,
                    cancelToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Released on every path, including the null return and a failed or cancelled read.
            guardedCreateLock?.Dispose();
        }
    }

    internal static async Task EnsureStableFileMatchesAsync(
        string filePath,
        string jobRequestId,
        string incomingJson,
        CancellationToken cancelToken)
    {
        string existing;

        try
        {
            existing = await File.ReadAllTextAsync(
                    filePath,
                    cancelToken)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (
            error is IOException
                || error is UnauthorizedAccessException)
        {
            // File-system and permission errors become InvalidDataException with the job id,
            // keeping the original as inner exception.
            throw new InvalidDataException(
                $"Existing caller-owned Alpha job '{jobRequestId}' has unreadable submission.json.",
                error);
        }

        try
        {
            using JsonDocument incomingDocument = JsonDocument.Parse(
                incomingJson);
            (JsonElement callerId, JsonElement request) =
                ExtractEnvelope(incomingDocument.RootElement);

            // The stored text, after NormalizeForComparison, must match the incoming request's raw
            // JSON. For an incoming bare object, request is the whole incoming document.
            if (!SubmissionEnvelopeMatches(
                    NormalizeForComparison(existing),
                    request.GetRawText()))
            {
                throw new CallerOwnedJobRequestConflictException(jobRequestId);
            }

            // The caller is checked only after the request matches. An InvalidDataException from
            // ExtractEnvelope is not a JsonException, so it passes the catch below unchanged.
            ThrowOnConflict(jobRequestId, existing, callerId.GetRawText());
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                $"Existing caller-owned Alpha job '{jobRequestId}' has corrupt submission.json.",
                error);
        }
    }

    internal static string MergeDocuments(string request, string caller)
    {
        using JsonDocument requestDocument = JsonDocument.Parse(request);
        using JsonDocument callerDocument = JsonDocument.Parse(caller);
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(stream);
        // With object inputs, this order yields exactly the three-property shape that
        // ExtractEnvelope accepts as canonical.
        writer.WriteStartObject();
        writer.WriteString(
            "quotaPartition",
            LiveJobSubmissionEnvelope.PrivateQuotaSubject);
        writer.WritePropertyName("caller_id");
        callerDocument.RootElement.WriteTo(writer);
        writer.WritePropertyName("request");
        requestDocument.RootElement.WriteTo(writer);
        writer.WriteEndObject();
        // Disposing flushes the writer's buffered bytes into the stream; otherwise ToArray could
        // return an incomplete document.
        writer.Dispose();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    internal static void ThrowOnConflict(
        string jobRequestId,
        string existingSubmission,
        string incomingCaller)
    {
        try
        {
            using JsonDocument existingDocument = JsonDocument.Parse(
                existingSubmission);
            using JsonDocument incomingCallerDocument = JsonDocument.Parse(
                incomingCaller);
            (JsonElement callerId, JsonElement request) = ExtractEnvelope(
                existingDocument.RootElement);

            // A conflict needs the incoming caller to deep-equal neither stored part. For a stored
            // bare object both parts are the whole document, so stored {"a":1} with incoming
            // {"a":1} passes, while incoming {"a":2} throws.
            if (!JsonElement.DeepEquals(callerId, incomingCallerDocument.RootElement)
                && !JsonElement.DeepEquals(request, incomingCallerDocument.RootElement))
            {
                throw new CallerOwnedJobRequestConflictException(jobRequestId);
            }
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                $"Existing caller-owned Alpha job '{jobRequestId}' has corrupt submission.json.",
                error);
        }
    }

    private static (JsonElement CallerId, JsonElement Request) ExtractEnvelope(
        JsonElement document)
    {
        if (document.ValueKind is not JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "Caller-owned Alpha submission must be a JSON object.");
        }

        if (!document.TryGetProperty("quotaPartition", out JsonElement marker))
        {
            // Without the marker the object is treated as a bare submission.
            return (document, document);
        }

        // A marked envelope must be exact: the marker equals PrivateQuotaSubject, there are
        // exactly three properties, so an extra or repeated key fails, and caller_id and request
        // are objects.
        if (marker.ValueKind != JsonValueKind.String
            || marker.GetString() != LiveJobSubmissionEnvelope.PrivateQuotaSubject
            || document.EnumerateObject().Count() != 3
            || !document.TryGetProperty("caller_id", out JsonElement callerId)
            || callerId.ValueKind != JsonValueKind.Object
            || !document.TryGetProperty("request", out JsonElement request)
            || request.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                "Caller-owned Alpha submission must be a canonical durable envelope.");
        }

        return (callerId, request);
    }
}
