/*
 * Runs a position exit as a series of caller-supplied async steps held in an ExitPlan. RunAsync
 * may cancel protection first, then sends the close. FinishCloseAsync settles the close and picks
 * which plan delegate produces the result from the OwnedExitClose outcome. BuildCloseEvent turns a
 * close result into a rejected or cancelled execution event for a position, and DistributeVolume
 * splits a volume across capped slots.
 */
using WELVORO.Core.LiveBroker;
using WELVORO.InteractiveBrokers;

namespace Trading;

internal static class ExitCloseHelpers
{
    public const string CloseRejectedCode = "IB_CLOSE_REJECTED";

    public static LiveBrokerExitNotSentException WrapNotSent(Exception exception, bool flag) => LiveBrokerExitNotSentException.Because(exception, flag);

    public static ProtoOAExecutionEvent BuildCloseEvent(ProtoOAExecutionEvent? closeResult, ProtoOAPosition position, bool cancelled = false)
    {
        // Later edits go to the Clone() result rather than to closeResult itself; a null
        // closeResult starts from an empty event.
        var executionEvent = closeResult?.Clone() ?? new ProtoOAExecutionEvent();
        executionEvent.ExecutionType = cancelled ? ProtoOAExecutionType.OrderCancelled : ProtoOAExecutionType.OrderRejected;
        // An error code already carried by the close result is kept; the resource message only
        // fills a blank or whitespace code.
        if (string.IsNullOrWhiteSpace(executionEvent.ErrorCode))
            executionEvent.ErrorCode = Resources.Messages.CH();

        // The deal is dropped and the position is replaced by the given one, so the event
        // describes the position rather than any fill.
        executionEvent.Deal = null;
        executionEvent.Position = position;
        return executionEvent;
    }

    /// <summary>
    /// With CloseFirst the close goes out before any protection is touched; otherwise the
    /// protection is cancelled first.
    /// </summary>
    public static async Task<T> RunAsync<T>(ExitPlan<T> plan, CancellationToken token)
    {
        if (!plan.CloseFirst)
            await plan.CancelProtectionAsync(token).ConfigureAwait(false);
        return await SendAndFinishCloseAsync(plan, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Spreads amount over the slots in order, each up to its capacity; what does not fit is left
    /// out. Capacities [5, 3] with 6 give [5, 1].
    /// </summary>
    public static long[] DistributeVolume(long[] capacities, long amount)
    {
        var allocation = new long[capacities.Length];
        // A negative amount becomes zero and gives all zeros; negative capacities also count as
        // zero. Capacities [2, -1, 4] with 5 give [2, 0, 3].
        var left = Math.Max(0L, amount);
        for (var index = 0; index < capacities.Length && left > 0; index++)
        {
            allocation[index] = Math.Min(left, Math.Max(0L, capacities[index]));
            left -= allocation[index];
        }

        return allocation;
    }

    public static async Task<T> SendAndFinishCloseAsync<T>(ExitPlan<T> plan, CancellationToken token)
    {
        await plan.SendCloseAsync(token).ConfigureAwait(false);
        // Settling starts only after SendCloseAsync has completed.
        return await FinishCloseAsync(plan, token).ConfigureAwait(false);
    }

    public static async Task<T> FinishCloseAsync<T>(ExitPlan<T> plan, CancellationToken token)
    {
        var close = await plan.SettleCloseAsync(token).ConfigureAwait(false);
        // The three listed outcomes return straight from their delegate, and every other
        // OwnedExitClose value falls through below.
        switch (close)
        {
            case OwnedExitClose.NotNeeded:
                return await plan.CompleteAsync(token).ConfigureAwait(false);
            case OwnedExitClose.Working:
                return await plan.AnswerWorkingAsync(token).ConfigureAwait(false);
            case OwnedExitClose.EndedWithoutFill:
                return await plan.FinishWithoutFillAsync(token).ConfigureAwait(false);
        }

        // With CloseFirst false this is the second call to CancelProtectionAsync, since RunAsync
        // already made one. Protection is cancelled before the remainder is protected again.
        await plan.CancelProtectionAsync(token).ConfigureAwait(false);
        await plan.ProtectRemainderAsync(token).ConfigureAwait(false);
        return await plan.CompleteAsync(token).ConfigureAwait(false);
    }
}

internal sealed class ExitPlan<T>
{
    /// <summary>
    /// Plans that leave this unset send the close before touching protection.
    /// </summary>
    public bool CloseFirst { get; init; } = true;
    public required Func<CancellationToken, Task> CancelProtectionAsync { get; init; }
    public required Func<CancellationToken, Task> SendCloseAsync { get; init; }
    public required Func<CancellationToken, Task<OwnedExitClose>> SettleCloseAsync { get; init; }
    public required Func<CancellationToken, Task<T>> AnswerWorkingAsync { get; init; }
    public required Func<CancellationToken, Task<T>> FinishWithoutFillAsync { get; init; }
    public required Func<CancellationToken, Task> ProtectRemainderAsync { get; init; }
    public required Func<CancellationToken, Task<T>> CompleteAsync { get; init; }
}
