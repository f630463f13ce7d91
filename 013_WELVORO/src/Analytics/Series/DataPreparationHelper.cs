/*
 * Ends a data loader's preparation lifetime through the backtest engine and, if that fails, throws
 * one AggregateException holding the earlier primary fault together with the teardown fault.
 */
using WELVORO.Engine;
using WELVORO.Data.Loading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Analytics.Series;


internal static partial class DataPreparationHelper
{
    private async static Task EndDataPreparationLifetimeAsync(
        IDataLoader dataLoader, Exception? primaryException, string failureMessage)
    {
        var endTask = BacktestEngine.EndDataPreparationLifetimeAsync(dataLoader);
        try
        {
            await endTask.ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            var list = new List<Exception>();
            // Compared by reference rather than Equals; both CollectFaults calls share this set.
            HashSet<Exception> seen = new(ReferenceEqualityComparer.Instance);
            if (primaryException != null)
            {
                CollectFaults(primaryException, list, seen);
            }
            // The task's AggregateException is preferred because await rethrows only its first
            // inner exception.
            CollectFaults(endTask.Exception ?? ex, list, seen);
            // failureMessage applies only when teardown failed on top of an earlier error.
            throw new AggregateException(primaryException == null ? Localization.Messages.EGf() : failureMessage, list);
        }
    }
}
