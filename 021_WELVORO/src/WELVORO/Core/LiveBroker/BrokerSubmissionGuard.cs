/*
 * Wraps a broker submission so that a failure raised before the order is handed off gets tagged as
 * not sent, and optionally as an exit not sent, and is then rethrown unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace WELVORO.Core.LiveBroker;

public static class BrokerSubmissionGuard
{
    public static async Task<T> RunAsync<T>(
        Func<Action, Task<T>> submit,
        bool markExitOrder = false)
    {
        bool submitted = false;
        ArgumentNullException.ThrowIfNull(submit);
        try
        {
            // The submitter calls this callback once the order is handed off. Any exception after
            // that point, and any cancellation, passes through untagged.
            T result = await submit(() => submitted = true)
                .ConfigureAwait(false);
            return result;
        }
        catch (Exception ex) when (!submitted &&
            ex is not OperationCanceledException)
        {
            MarkNotSent(ex, markExitOrder);
            throw;
        }
    }

    private static void MarkNotSent(
        Exception exception,
        bool includeExitProof)
    {
        LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
        if (includeExitProof)
            LiveBrokerExceptionData.MarkExitNotSent(exception);
    }
}
