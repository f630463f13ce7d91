/*
 * Runs a cTrader reconcile request through the transport and rejects the response when it names a
 * trader account other than the authenticated session's.
 */
using WELVORO.CTrader;
using CTraderTransport = WELVORO.CTrader.Api.CTraderClient;

namespace Backtesting;

internal sealed partial class AccountReconciler
{
    private sealed class ReconcileWorkflow
    {
        public CTraderTransport Transport = null!;
        public CancellationToken CancellationToken;
        public CTraderSessionDetails? Session;

        public async Task<ProtoOAReconcileRes> ReconcileAsync()
        {
            ProtoOAReconcileRes response = await Transport.ReconcileAsync(CancellationToken).ConfigureAwait(false);

            // The account check is skipped when Session is null; Transport starts as null! and
            // must be assigned before ReconcileAsync is called.
            if (Session != null && response.CtidTraderAccountId != Session.AccountId)
                throw new InvalidOperationException("cTrader connected using a trader account that does not match the authenticated MT4 session.");

            return response;
        }
    }
}
