/*
 * Fetches partitioned profit-and-loss data for several accounts in one POST request, parses each
 * account's equity samples and publishes a result per account into the shared dictionary on the
 * given AccountInfo. If the whole request fails, every account gets the same exception. A parse
 * failure affects only its own account. Results are built locally first and then copied into the
 * output under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    private async Task FetchAccountFieldsAsync(AccountInfo output, string[] accountIds, bool force)
    {
        // Keys ignore case, so account ids that differ only in case share one entry, and the last
        // one written wins.
        var results = new Dictionary<string, AccountEquityResult>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var timeout = new CancellationTokenSource(PacingWindow);
            // The cutoff is taken before sending, so samples stamped after the request started are
            // filtered out below.
            var cutoff = DateTime.UtcNow;
            using var document = await SendOptionsRequestAsync(
                HttpMethod.Post,
                "portal.proxy/v2/iserver/account/pnl/partitioned",
                new Dictionary<string, object>
                {
                    ["acctIds"] = accountIds,
                    ["name"] = "WsdmWeb"
                },
                timeout.Token,
                !force,
                false,
                null);

            foreach (var accountId in accountIds)
            {
                try
                {
                    var samples = ParseEquityPoints(document.RootElement, accountId)
                        .Where(sample => sample.TimeUtc <= cutoff)
                        .ToList();
                    results[accountId] = new AccountEquityResult(samples, null);
                }
                catch (InvalidDataException ex)
                {
                    results[accountId] = new AccountEquityResult(null, ex);
                }
            }
        }
        catch (Exception ex)
        {
            // The message uses the format 0.#, so a PacingWindow of 2.5 seconds reads "Request
            // timed out after 2.5 seconds." and one of 10 seconds reads "10 seconds."
            Exception failure = ex is OperationCanceledException
                ? new InteractiveBrokersApiException($"Request timed out after {PacingWindow.TotalSeconds:0.#} seconds.", null, ex)
                : ex;

            foreach (var accountId in accountIds)
            {
                results[accountId] = new AccountEquityResult(null, failure);
            }
        }

        lock (output.Results)
        {
            // Clearing first drops accounts not in accountIds, and a reader that also locks
            // output.Results sees either the old set or the new set, never a mix.
            output.Results.Clear();
            foreach (var (accountId, result) in results)
            {
                output.Results[accountId] = result;
            }
        }
    }
}
