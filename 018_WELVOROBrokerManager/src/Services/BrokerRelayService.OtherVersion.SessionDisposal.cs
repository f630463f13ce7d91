/*
 * Tears a relay session down once: it cancels the session's tokens, waits for any in-flight
 * reconcile run, detaches the session's handlers from the broker client and the optional
 * interfaces the client implements, then waits for the reconnect task. After that it completes the
 * upstream event channel, awaits its pump task, and disposes the client and both token sources.
 * Failures from awaited tasks and from detaching handlers are logged and do not stop the teardown.
 * A pump failure is logged as an error.
 */
using System;
using System.Collections.Concurrent;
using WELVORO.BrokerManager.Configuration;
using WELVORO.Core.Enums;
using WELVORO.Core.LiveBroker;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WELVORO.Core.Models;
using WELVORO.CTrader;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
	private async Task DisposeSessionAsync(hu session)
	{
		// Atomically swaps the field from 0 to 1, and only the caller that saw 0 continues, so
		// repeated or concurrent calls return at once and teardown runs at most once per session.
		if (Interlocked.CompareExchange(ref session.C, 1, 0) != 0)
		{
			return;
		}

		// Cancelling both sources before any await signals work that observes these tokens to
		// stop, so the awaits below can finish.
		session.LifetimeCts.Cancel();
		session.MutationAuthorityCts.Cancel();

		Task reconcileTask;
		lock (session.SyncRoot)
		{
			reconcileTask = session.InFlightReconcileRunnerTask;
		}

		if (reconcileTask != null)
		{
			try
			{
				// Any exception from the reconcile run, cancellation included, is logged and
				// swallowed so teardown goes on.
				await reconcileTask;
			}
			catch (Exception exceptionIgnored)
			{
				uz.LogDebug(exceptionIgnored, hd.jz.fB(), session.Key);
			}
		}

		try
		{
			if (session.SpotHandler != null)
			{
				session.BrokerClient.SpotEventReceived -= session.SpotHandler;
			}
			if (session.ExecutionHandler != null)
			{
				session.BrokerClient.ExecutionEventReceived -= session.ExecutionHandler;
			}
			if (session.OrderErrorHandler != null)
			{
				session.BrokerClient.OrderErrorEventReceived -= session.OrderErrorHandler;
			}

			// Optional event sources are found by type test; a client that lacks an interface has
			// nothing to detach for it.
			ILiveBrokerMinuteBarStream liveBrokerMinuteBarStream = session.BrokerClient as ILiveBrokerMinuteBarStream;
			if (liveBrokerMinuteBarStream != null)
			{
				if (session.MinuteBarHandler != null)
				{
					liveBrokerMinuteBarStream.MinuteBarReceived -= session.MinuteBarHandler;
				}
			}

			ILiveBrokerMarketDataContinuitySource liveBrokerMarketDataContinuitySource = session.BrokerClient as ILiveBrokerMarketDataContinuitySource;
			if (liveBrokerMarketDataContinuitySource != null)
			{
				if (session.MarketDataFaultHandler != null)
				{
					liveBrokerMarketDataContinuitySource.MarketDataStreamFaulted -= session.MarketDataFaultHandler;
				}
			}

			h(session);

			IRelayUpstreamTransportHealthSource relayUpstreamTransportHealthSource = session.BrokerClient as IRelayUpstreamTransportHealthSource;
			if (relayUpstreamTransportHealthSource != null)
			{
				if (session.TransportLostHandler != null)
				{
					relayUpstreamTransportHealthSource.TransportLost -= session.TransportLostHandler;
				}
				if (session.SpotSubscriptionRestoredHandler != null)
				{
					relayUpstreamTransportHealthSource.SpotSubscriptionRestored -= session.SpotSubscriptionRestoredHandler;
				}
			}

			ILiveBrokerAccountPositions liveBrokerAccountPositions = session.BrokerClient as ILiveBrokerAccountPositions;
			if (liveBrokerAccountPositions != null)
			{
				if (session.AccountPositionChangedHandler != null)
				{
					liveBrokerAccountPositions.AccountPositionChanged -= session.AccountPositionChangedHandler;
				}
			}
		}
		catch (Exception exceptionIgnored2)
		{
			uz.LogDebug(exceptionIgnored2, hd.jz.fb(), session.Key);
		}

		Task reconnectTask = session.UpstreamReconnectTask;
		if (reconnectTask != null)
		{
			try
			{
				await reconnectTask;
			}
			catch (Exception exceptionIgnored3)
			{
				uz.LogDebug(exceptionIgnored3, hd.jz.fC(), session.Key);
			}
		}

		// TryComplete returns false instead of throwing if the writer is already completed;
		// completing it before awaiting the pump lets a reader of the channel reach its end.
		session.UpstreamEvents.Writer.TryComplete();

		if (session.UpstreamEventPumpTask != null)
		{
			try
			{
				await session.UpstreamEventPumpTask;
			}
			catch (Exception exceptionIgnored4)
			{
				uz.LogError(exceptionIgnored4, hd.jz.fc(), session.Key);
			}
		}

		try
		{
			// The finally block disposes both token sources even if the client's Dispose throws,
			// but that exception still propagates and skips the final log line.
			session.BrokerClient.Dispose();
		}
		finally
		{
			session.MutationAuthorityCts.Dispose();
			session.LifetimeCts.Dispose();
		}

		uz.LogInformation(hd.jz.fD(), session.Key);
	}
}
