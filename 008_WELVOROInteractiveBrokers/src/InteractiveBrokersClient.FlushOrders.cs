/*
 * Works through the pending close-order follow-ups in the order link store, optionally only those
 * for one contract id, while holding the shared request gate. For each follow-up that is neither
 * pending nor already being handled, it fetches the broker order. A close order that is still
 * accepted is skipped for a later pass. The exception is when its entries net to no open volume:
 * then it is cancelled, and dropped if nothing executed. Once a close order has executed more than
 * the shares held outside before the close, the touched protection is renotified with that
 * reduction and the follow-up is removed.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers
{
	public sealed partial class InteractiveBrokersClient
		: ILiveBrokerAccountPositions,
			ILiveBrokerAccountValuesSource,
			ILiveBrokerEquityHistorySource,
			IInteractiveBrokersClient,
			IInteractiveBrokersProtectedOrders,
			ILiveBrokerPositionProtectionCapabilities,
			ILiveBrokerPositionUnrealizedPnlSource,
			ILiveBrokerProtectionOrderSource,
			ILiveBrokerNativeProtectionExecutionSource,
			ILiveBrokerExecutionFeeSource,
			ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
			ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
			ILiveBrokerOwnedExitOrderProbe,
			ILiveBrokerProtectionResizePolicy,
			ILiveBrokerCapabilityGate,
			IDisposable
	{
		private async Task FlushOrdersAsync(CancellationToken cancellationToken, long? conid)
		{
			// Cheap exit before waiting on the gate; the list is read again under the gate so
			// changes made while waiting are seen.
			if (orderLinkStore.GetFollowUpsByConid((long?)null).Length == 0)
			{
				return;
			}

			await RequestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				// A null conid takes every follow-up, otherwise only those for that contract.
				var closeOrders = orderLinkStore.GetFollowUpsByConid((long?)null)
					.Where(closeOrder => conid is null || closeOrder.Conid == conid.Value)
					.ToArray();

				foreach (var closeOrder in closeOrders)
				{
					if (pendingCloses.ContainsKey(closeOrder.CloseOrderId))
					{
						continue;
					}

					// The id serves as an in-progress marker. Another pass already holding it
					// makes this one skip. The finally below clears it, so skipped or failed items
					// are retried later.
					if (!activeSubscriptions.TryAdd(closeOrder.CloseOrderId, 0))
					{
						continue;
					}

					try
					{
						try
						{
							var order = await GetOrderAsync(closeOrder.CloseOrderId, cancellationToken).ConfigureAwait(false);
							if (order == null)
							{
								continue;
							}

							if (order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted)
							{
								var closeOrderExecuted = false;
								// The entry check runs only when no outside shares existed before
								// the close and there are entries to cancel and measure.
								if (closeOrder.OutsideSharesBeforeClose <= 0 && closeOrder.Entries.Length != 0)
								{
									long[] entryOrderIds = closeOrder.Entries.Select(entry => entry.OrderId).ToArray();
									await CancelOrdersAsync(closeOrder.Conid, entryOrderIds, cancellationToken).ConfigureAwait(false);

									var filledByEntry = CalculatePositionFees(closeOrder.Conid, entryOrderIds);
									long filledVolume = filledByEntry.Values.Sum();
									if (filledVolume > closeOrder.PreProtFilled)
									{
										var currentEntries = closeOrder.Entries.Select(entry => new LiveBrokerOwnedEntry(entry.OrderId, entry.FilledVolume)).ToArray();
										var protectiveOrders = CollectProtectiveOrders(closeOrder.Conid, entryOrderIds);
										var closeFills = orderLinkStore.GetAllocatedVolumes(entryOrderIds, closeOrder.CloseOrderId);
										long openVolume = OrderFillCalculator.CapVolumeToOpen(
											OrderFillCalculator.SumNetFilledVolume(currentEntries, filledByEntry, closeFills, protectiveOrders),
											filledVolume,
											closeOrder.HolderVolumeBeforeExit,
											closeOrder.PreProtFilled);

										if (openVolume <= 0)
										{
											// Cancellation uses CancellationToken.None so it is
											// not abandoned midway. The order is then read again,
											// because it may have filled before the cancel took
											// effect.
											await CancelPendingOrderAsync(closeOrder.CloseOrderId, CancellationToken.None).ConfigureAwait(false);
											order = await GetOrderAsync(closeOrder.CloseOrderId, cancellationToken).ConfigureAwait(false) ?? order;
											if (Math.Max(GetExecutedVolume(closeOrder.CloseOrderId), order.ExecutedVolume) > 0)
											{
												closeOrderExecuted = true;
											}
											else
											{
												// Nothing executed and nothing is open, so there is
												// nothing left to reduce.
												orderLinkStore.RemoveFollowUp(closeOrder.CloseOrderId);
											}
										}
									}
								}

								if (!closeOrderExecuted)
								{
									continue;
								}
							}

							long executedVolume = Math.Max(GetExecutedVolume(closeOrder.CloseOrderId), order.ExecutedVolume);
							// If the reported executed volume is zero but the order is filled, the
							// trade data volume is used instead.
							if (executedVolume <= 0
								&& order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled
								&& order.TradeData?.Volume > 0)
							{
								executedVolume = order.TradeData.Volume;
							}

							// Only volume beyond the outside shares reduces owned entries, e.g.
							// executed 10 with 4 outside gives 6, while executed 3 with 4 outside
							// gives 0 and drops the follow-up.
							long reductionVolume = Math.Max(0L, executedVolume - closeOrder.OutsideSharesBeforeClose);
							if (reductionVolume <= 0 || closeOrder.Entries.Length == 0)
							{
								orderLinkStore.RemoveFollowUp(closeOrder.CloseOrderId);
								continue;
							}

							var contract = await GetContractAsync(closeOrder.Conid, cancellationToken).ConfigureAwait(false);
							var closingSide = OppositeTradeSide((ProtoOATradeSide)closeOrder.ClosingSide);
							var ownedEntries = closeOrder.Entries.Select(entry => new LiveBrokerOwnedEntry(entry.OrderId, entry.FilledVolume)).ToArray();
							await RenotifyTouchedProtectionAsync(
								ownedEntries,
								contract,
								cancellationToken,
								closeOrder.CloseOrderId,
								closeOrder.HolderVolumeBeforeExit,
								closeOrder.PreProtFilled,
								reductionVolume,
								closingSide).ConfigureAwait(false);
							// The follow-up is removed only after renotifying succeeds; other
							// exceptions are logged and leave it for retry, while cancellation
							// propagates.
							orderLinkStore.RemoveFollowUp(closeOrder.CloseOrderId);
						}
						catch (Exception ex) when (ex is not OperationCanceledException)
						{
							logger?.LogWarning(ex, Resources.Messages.OV(), closeOrder.CloseOrderId);
						}
					}
					finally
					{
						activeSubscriptions.TryRemove(closeOrder.CloseOrderId, out _);
					}
				}
			}
			finally
			{
				RequestGate.Release();
			}
		}
	}
}
