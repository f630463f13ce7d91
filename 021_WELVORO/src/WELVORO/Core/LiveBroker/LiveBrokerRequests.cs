/*
 * Supports shutdown reductions of a position opened by an accepted X3 order. Exceptions are tagged
 * through their Data dictionary so callers can tell three cases apart: a refused submission, a
 * submission that was never sent, and an exit that was never sent. LiveBrokerExitNotSentException
 * also records whether protection was cancelled. The reduction request resolves its entries and
 * validates every field before anything is submitted.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;

namespace WELVORO.Core.LiveBroker;

/// <summary>
/// Raised when X3 was unable to put an accepted shutdown exit back into the transports.
/// </summary>
public sealed class LiveBrokerExitNotSentException(
    string message,
    bool protectionCancelled) : InvalidOperationException(message)
{
    /// <summary>
    /// Because puts this text into the cancelled-protection message, and FromText searches for it
    /// to recover ProtectionCancelled from the message text alone.
    /// </summary>
    private const string UnknownMessage = "has not been put back";
    public bool ProtectionCancelled => protectionCancelled;

    public static LiveBrokerExitNotSentException Because(
        Exception cause,
        bool protectionCancelled)
    {
        // Only the cancelled branch includes UnknownMessage, so passing a Because message through
        // FromText restores the same flag.
        var message = protectionCancelled
            ? $"The accepted exit request failed: {cause.Message}. Protection was cancelled and the exit {UnknownMessage}. TWS state may be unknown; check positions and manage protection manually if a position remains."
            : "The accepted exit request failed: " + cause.Message + "."
        ;
        return new LiveBrokerExitNotSentException(message, protectionCancelled);
    }

    public static LiveBrokerExitNotSentException FromRelay(string message, bool protectionCancelled)
        => new(message, protectionCancelled);

    /// <summary>
    /// The ordinal Contains is case-sensitive, so a message with changed casing gives
    /// ProtectionCancelled false.
    /// </summary>
    public static LiveBrokerExitNotSentException FromText(string message) =>
        new(message, message.Contains(UnknownMessage, StringComparison.Ordinal));
}

/// <summary>
/// An explicit entry identity: an order, or part of an order, that the shutdown is allowed to reduce.
/// </summary>
public readonly record struct LiveBrokerOwnedEntry(long OrderId, long FilledVolume)
{
    public LiveBrokerOwnedEntryDto ToDto() => new() { OrderId = OrderId, FilledVolume = FilledVolume };
}

public static class LiveBrokerExceptionData
{
    public const string SubmissionRejected = "welvoro.submissionRejected";
    public const string SubmissionNotSent = "welvoro.submissionNotSent";
    public const string ExitNotSent = "welvoro.exitNotSent";

    public static TException MarkSubmissionRejected<TException>(TException failure)
        where TException : Exception
    {
        failure.Data[SubmissionRejected] = true;
        return failure;
    }

    public static bool IsSubmissionRejected(Exception failure) => failure.Data.Contains(SubmissionRejected);

    /// <summary>
    /// Most 4xx codes count as refusals. For example, 400 and 404 are true, while 401 and 429 are
    /// false here and match IsNotSentStatus instead; 408 and 418 match neither check.
    /// </summary>
    public static bool IsRefusalStatus(int httpStatus) =>
        httpStatus is >= 400 and < 500 and not (401 or 408 or 418 or 429);

    public static bool IsNotSentStatus(int httpStatus) => httpStatus is 401 or 429;

    public static TException MarkSubmissionNotSent<TException>(TException failure)
        where TException : Exception
    {
        // Cancellations are left unmarked, so IsSubmissionNotSent stays false for them.
        if (failure is not OperationCanceledException)
        {
            failure.Data[SubmissionNotSent] = true;
        }

        return failure;
    }

    public static bool IsSubmissionNotSent(Exception failure) => failure.Data.Contains(SubmissionNotSent);

    public static bool MarkExitNotSent(Exception failure)
    {
        if (failure is not OperationCanceledException)
        {
            failure.Data[ExitNotSent] = true;
        }

        // The constant false lets this run inside a catch-when filter: it tags the exception while
        // the filter still declines to catch it.
        return false;
    }

    /// <summary>
    /// The dedicated exception type counts as not sent even without the Data flag.
    /// </summary>
    public static bool IsExitNotSent(Exception failure) => failure is LiveBrokerExitNotSentException || failure.Data.Contains(ExitNotSent);
}

/// <summary>
/// Shutdown reduction for the position the accepted X3 open itself created.
/// </summary>
public sealed class LiveBrokerOwnedPositionReductionRequest
{
    public long SymbolId { get; init; }
    public int ClosingSide { get; init; }
    public long Volume { get; init; }
    /// <summary>Compatibility path; used only when <see cref="Entries"/> is absent.</summary>
    public List<long>? EntryOrderIds { get; init; }
    /// <summary>Final reduction forecast of the accepted opening holder.</summary>
    public long? HolderVolumeBeforeExit { get; init; }
    /// <summary>Open entries exactly created by this accepted order.</summary>
    public List<LiveBrokerOwnedEntryDto>? Entries { get; init; }
    /// <summary>Opposite-side holder remaining after leg-specific closes.</summary>
    public long OppositeHeldVolume { get; init; }

    public string? Label { get; init; }
    public string? Comment { get; init; }
    public bool? EnableExtendedHours { get; init; }

    /// <summary>
    /// A non-empty Entries list takes precedence and EntryOrderIds is ignored. Otherwise, ids [7,
    /// 9] become (7, 0) and (9, 0); if both are null, the result is empty.
    /// </summary>
    public IReadOnlyList<LiveBrokerOwnedEntry> ResolveEntries()
        => Entries is { Count: > 0 }
            ? Entries
                .Select(entry => new LiveBrokerOwnedEntry(entry.OrderId, entry.FilledVolume))
                .ToArray()
            : (EntryOrderIds ?? [])
                .Select(id => new LiveBrokerOwnedEntry(id, 0))
                .ToArray();
    public void Validate()
    {
        var hasOwnership = Entries is { Count: > 0 };
        var ids = hasOwnership
            ? Entries!.Select(item => item.OrderId).ToArray()
            : EntryOrderIds?.ToArray() ?? [];
        // Ids come from the same source ResolveEntries uses. A negative FilledVolume is still
        // checked whenever Entries is non-null, even when it is empty. Duplicates fail the count:
        // [5, 5] gives 1 distinct against 2. A null HolderVolumeBeforeExit passes.
        var unsafeOwnership =
            SymbolId <= 0
            || ClosingSide is < 1 or > 2
            || Volume <= 0
            || (Entries is not null && Entries.Any(item => item.FilledVolume < 0))
            || ids.Length == 0
            || ids.Distinct().Count() != ids.Length
            || ids.Any(id => id <= 0)
            || ids.Length > 500
            || HolderVolumeBeforeExit is < 0
            || OppositeHeldVolume < 0
        ;

        if (unsafeOwnership)
        {
            // A single generic message covers every failed check, so it does not say which field
            // was wrong.
            throw new ArgumentException("Invalid live-broker reduction request was rejected before submission.");
        }
    }
}
