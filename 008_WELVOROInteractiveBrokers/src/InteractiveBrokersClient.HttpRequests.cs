/*
 * Posts a request to the web gateway and, when the configuration asks for confirmation handling,
 * works through the gateway's reply-and-confirm exchange before handing back the final JSON. The
 * plain path sends once with the runner's callback attached. The guarded path holds a conversation
 * lock, tags the request scope and checks server-time freshness. It then loops, confirming each
 * reply whose id and message ids pass the matcher, until a response without a reply id arrives.
 * Rejected replies, repeated ids, too many rounds or stale timing end the loop with an exception,
 * and the pending document is disposed on each failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
    {
        /// <summary>
        /// On success the caller receives the final response document and is responsible for
        /// disposing it.
        /// </summary>
        private async Task<JsonDocument> SendRequestAsync(string endpoint, object body, CancellationToken cancellationToken, Action callback)
        {
            var runner = new ActionRunner();
            runner.Callback = callback;
            // The callback is armed only for demo accounts that are not crypto-only and have the
            // disclosure setting on.
            runner.IsCallbackArmed = configuration.ConfirmPaperStopOrderDisclosure && configuration.IsDemo && !configuration.CryptoOnly;
            runner.IsEnabled = configuration.ConfirmOrdersWithoutMarketData;
            // With both flags off there is nothing to confirm, so the lock, scope change and reply
            // loop are all skipped.
            if (!runner.IsEnabled && !runner.IsCallbackArmed)
            {
                return await SendOptionsRequestAsync(HttpMethod.Post, endpoint, body, cancellationToken, false, false, runner.RunCallback).ConfigureAwait(false);
            }

            // The using declaration holds the lock until the method exits, after the finally block
            // has restored the scope, so the whole exchange runs under one lock.
            using var conversationLock = await AcquireWebGatewayConversationLockTransferAsync(cancellationToken).ConfigureAwait(false);
            var previousConversationKey = CurrentRequestScope.Value;
            CurrentRequestScope.Value = WebGatewayConversationKey;
            try
            {
                var matcher = new AccountKeyMatcher();
                matcher.CallbackRunner = runner;
                using var document = JsonSerializer.SerializeToDocument<object>(body);
                // The primary key flag comes from running IsSuccessResponse over the outgoing
                // body; MatchesAccountKey later reads these flags.
                matcher.IsPrimaryKeyArmed = IsSuccessResponse(document.RootElement);
                matcher.IsTertiaryKeyArmed = false;
                var (lastExecutionTime, duplicateObserved) = await ReadServerTimeAsync(matcher.CallbackRunner.IsCallbackArmed && !matcher.CallbackRunner.IsEnabled, cancellationToken).ConfigureAwait(false);
                matcher.IsSecondaryKeyArmed = duplicateObserved;
                // If the last execution time read is more than 30 seconds old, nothing is sent and
                // the outcome is reported as indeterminate.
                if (DateTime.UtcNow - lastExecutionTime > TimeSpan.FromSeconds(30))
                {
                    throw new LiveBrokerMutationIndeterminateException(Resources.Messages.oq());
                }

                // On this path the callback runs once, just before the order post, which is why
                // the sends below pass no callback.
                matcher.CallbackRunner.Callback?.Invoke();
                JsonDocument? cachedDocument = await SendOptionsRequestAsync(HttpMethod.Post, endpoint, body, cancellationToken, false, true, null).ConfigureAwait(false);
                var keys = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    while (true)
                    {
                        var receivedAt = DateTime.UtcNow;
                        var (replyId, messageIds, message) = ParseErrorDetails(cachedDocument.RootElement);
                        if (replyId == null)
                        {
                            // Nulling the local hands ownership of the document to the caller.
                            var result = cachedDocument;
                            cachedDocument = null;
                            return result;
                        }

                        if (matcher.CallbackRunner.IsEnabled && messageIds.Contains(Resources.Messages.MK(), StringComparer.Ordinal))
                        {
                            matcher.IsTertiaryKeyArmed = true;
                        }

                        // The count check caps the exchange: after eight reply ids have been
                        // confirmed, a ninth reply fails here and is reported as a rejection
                        // rather than as indeterminate.
                        var canConfirm = HasOnlyAllowedCharacters(replyId)
                            && messageIds.Length != 0
                            && messageIds.All(matcher.MatchesAccountKey)
                            && keys.Count < 8;
                        if (!canConfirm)
                        {
                            string reason;
                            // The reason text depends on whether the callback is armed and a
                            // duplicate was observed, and then on IsEnabled.
                            if (matcher.CallbackRunner.IsCallbackArmed & matcher.IsSecondaryKeyArmed)
                            {
                                reason = matcher.CallbackRunner.IsEnabled ? Resources.Messages.oR() : Resources.Messages.oS();
                            }
                            else
                            {
                                reason = matcher.CallbackRunner.IsEnabled ? Resources.Messages.@or() : Resources.Messages.oS();
                            }

                            var exception = new InteractiveBrokersApiException(
                                Resources.Messages.os() + string.Join(Resources.Messages.fN(), messageIds) + Resources.Messages.Eq() + reason + Resources.Messages.fn() + message,
                                default(HttpStatusCode?),
                                null);
                            LiveBrokerExceptionData.MarkSubmissionRejected(exception);
                            throw exception;
                        }

                        // A reply id that was already confirmed leaves the result of the mutation
                        // unknown, so it is reported as indeterminate.
                        if (!keys.Add(replyId))
                        {
                            throw new LiveBrokerMutationIndeterminateException(Resources.Messages.oT());
                        }

                        // The first test bounds the whole exchange from the server-time reading.
                        // For example, with a reading at T, a reply handled at T+31s throws even
                        // if every earlier round was quick. The second test covers the time since
                        // this reply was picked up.
                        if (DateTime.UtcNow - lastExecutionTime > TimeSpan.FromSeconds(30) || DateTime.UtcNow - receivedAt > TimeSpan.FromSeconds(30))
                        {
                            throw new LiveBrokerMutationIndeterminateException(Resources.Messages.ot());
                        }

                        // Disposing and nulling before the next send keeps the catch block from
                        // disposing this document a second time if that send throws.
                        cachedDocument.Dispose();
                        cachedDocument = null;
                        // The confirmation's response becomes the next document the loop examines.
                        cachedDocument = await SendOptionsRequestAsync(
                            HttpMethod.Post,
                            Resources.Messages.oU() + Uri.EscapeDataString(replyId),
                            new Dictionary<string, object> { [Resources.Messages.ou()] = true },
                            cancellationToken,
                            false,
                            true,
                            null).ConfigureAwait(false);
                    }
                }
                catch
                {
                    cachedDocument?.Dispose();
                    throw;
                }
            }
            finally
            {
                // This restores the caller's scope value on both success and failure.
                CurrentRequestScope.Value = previousConversationKey;
            }
        }
    }
}
