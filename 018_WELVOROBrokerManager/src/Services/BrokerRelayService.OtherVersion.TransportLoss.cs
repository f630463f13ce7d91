/*
 * Tracks an upstream's transport going down and coming back. A reported loss gets a UTC timestamp,
 * then under UpstreamStateSync marks the upstream disconnected, emits a disconnected
 * transport-state event only on the connected-to-disconnected edge, and starts one background
 * reconnect task guarded by an interlocked flag. The health check later emits a connected event
 * and bumps UpstreamGeneration when the transport's generation changed. Helpers cover spot-hold
 * release, reverse semaphore release, capped doubling backoff, change-only error logging and
 * classifying start failures as transient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

using WELVORO.Core.LiveBroker;
using WELVORO.CTrader.Api;

using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
	/// <summary>
	/// Releases spot holds for the given symbols and publishes their buffered spot events once no hold remains.
	/// </summary>
	private void a(hu upstream, IReadOnlyCollection<long> symbolIds)
	{
		lock (upstream.SpotHoldSync)
		{
			foreach (var symbolId in symbolIds)
			{
				if (!upstream.SpotHolds.TryGetValue(symbolId, out var hold))
				{
					continue;
				}

				// Holds are counted: with two overlapping holds on one symbol, the first release
				// leaves Count at 1 and buffering goes on; only the release reaching zero removes
				// the entry and flushes.
				hold.Count--;
				if (hold.Count > 0)
				{
					continue;
				}

				upstream.SpotHolds.Remove(symbolId);

				// Buffered spots go to A in stored order while SpotHoldSync is still held, so a
				// new hold cannot interleave with the flush.
				foreach (var spot in hold.Buffered)
				{
					this.A(upstream, new hw { Spot = spot });
				}
			}
		}
	}

	private static void A(List<SemaphoreSlim> semaphores)
	{
		// Releases in reverse order, then clears the list so a repeat call releases nothing.
		for (var index = semaphores.Count - 1; index >= 0; index--)
		{
			semaphores[index].Release();
		}

		semaphores.Clear();
	}

	private static DateTime a(DateTime value)
	{
		// Unspecified kinds are taken as already UTC and only relabelled, not shifted.
		return value.Kind switch
		{
			DateTimeKind.Utc => value,
			DateTimeKind.Local => value.ToUniversalTime(),
			_ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
		};
	}

	/// <summary>
	/// Converts protocol-level transport loss into the live client's existing close/reconnect reason contract.
	/// </summary>
	private void A(hu upstream, LiveBrokerTransportLost transportLost)
	{
		this.uz.LogWarning("Upstream transport lost for {BrokerKey}: {Reason}", upstream.Key, transportLost.Reason);
		this.A(upstream, transportLost.Reason, a(transportLost.OccurredAtUtc));
	}

	/// <summary>
	/// Transitions an upstream once and publishes a broker transport-state event when the previous state was connected.
	/// </summary>
	private void A(hu upstream, string reason, DateTime? occurredAtUtc = null)
	{
		// While C, yk or c is nonzero, neither an event is emitted nor the reconnect task started.
		if (Volatile.Read(ref upstream.C) == 0 && Volatile.Read(ref upstream.yk) == 0 && Volatile.Read(ref upstream.c) == 0)
		{
			lock (upstream.UpstreamStateSync)
			{
				// Emitting only when UpstreamConnected was true means repeated loss reports
				// publish one disconnected event per outage.
				if (upstream.UpstreamConnected)
				{
					upstream.UpstreamConnected = false;
					this.A(upstream, new hw
					{
						TransportState = new LiveBrokerTransportStateEvent
						{
							Connected = false,
							UpstreamGeneration = upstream.UpstreamGeneration,
							Reason = reason,
							OccurredAtUtc = occurredAtUtc ?? DateTime.UtcNow
						}
					});
				}
			}

			// Called even when already disconnected; b ignores duplicate starts itself.
			this.b(upstream);
		}
	}

	/// <summary>
	/// Starts the upstream reconnect watcher task at most once.
	/// </summary>
	private void b(hu upstream)
	{
		// The compare-exchange moves D from 0 to 1, so only the first caller goes on; later
		// callers see 1 and return.
		if (Volatile.Read(ref upstream.C) != 0
			|| Volatile.Read(ref upstream.yk) != 0
			|| Volatile.Read(ref upstream.c) != 0
			|| Interlocked.CompareExchange(ref upstream.D, 1, 0) != 0)
		{
			return;
		}

		var client = upstream.BrokerClient;
		if (client is not IRelayUpstreamTransportHealthSource healthSource)
		{
			return;
		}

		CancellationToken token;
		try
		{
			token = upstream.LifetimeCts.Token;
		}
		catch (ObjectDisposedException)
		{
			// The lifetime source is already disposed, so D goes back to 0 and a later call may
			// try again.
			Interlocked.Exchange(ref upstream.D, 0);
			return;
		}

		// Passing CancellationToken.None lets the task always start; the lifetime token is handed
		// to the task body instead.
		upstream.UpstreamReconnectTask = Task.Run(() => this.A(upstream, healthSource, token), CancellationToken.None);
	}

	/// <summary>
	/// Applies capped exponential reconnect backoff.
	/// </summary>
	private TimeSpan A(TimeSpan previousDelay)
	{
		// Doubles and clamps: with a 30 s maximum, 8 s becomes 16 s, then 32 s clamps to 30 s and
		// stays there.
		return TimeSpan.FromMilliseconds(Math.Min(previousDelay.TotalMilliseconds * 2d, this.UpstreamReconnectMaxDelay.TotalMilliseconds));
	}

	/// <summary>
	/// Logs an upstream start failure as an error only when its message differs from the previous one.
	/// </summary>
	private void A(hu upstream, Exception exception, int attempt, TimeSpan retryDelay)
	{
		bool messageChanged;
		lock (upstream.UpstreamStateSync)
		{
			// A message that differs from the stored one by ordinal comparison counts as changed
			// and is logged as an error; a repeat is logged at debug level.
			messageChanged = !string.Equals(upstream.LastPermanentReconnectFailureMessage, exception.Message, StringComparison.Ordinal);
			upstream.LastPermanentReconnectFailureMessage = exception.Message;
		}

		if (messageChanged)
		{
			this.uz.LogError(exception, "Failed to start upstream {BrokerKey}; retrying in {RetryDelaySeconds} seconds", upstream.Key, retryDelay.TotalSeconds);
		}
		else
		{
			this.uz.LogDebug("Upstream reconnect attempt {Attempt} for {BrokerKey} failed: {Error}", attempt, upstream.Key, exception.Message);
		}
	}

	/// <summary>
	/// Reports whether an upstream start failure is transient and worth retrying.
	/// </summary>
	internal static bool a(Exception exception)
	{
		if (exception is AggregateException aggregate)
		{
			// An aggregate is transient only if it has inner exceptions and every one is
			// transient; an empty aggregate is not.
			return aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(a);
		}

		for (var current = exception; current is not null; current = current.InnerException)
		{
			// The InnerException chain is walked outward-in and the first matching exception
			// decides.
			if (current is CTraderApiException apiException)
			{
				// A cTrader API error is retried only with a positive RetryAfterSeconds, and this
				// ends the walk even if a transient I/O error lies deeper.
				return apiException.RetryAfterSeconds > 0;
			}

			// OperationCanceledException also covers TaskCanceledException, so cancelled or
			// timed-out tasks count as transient.
			if (current is IOException
				or SocketException
				or TimeoutException
				or OperationCanceledException
				or WebSocketException
				or HttpRequestException)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Checks the upstream transport health and publishes a connected state event when the upstream is back.
	/// </summary>
	private bool A(hu upstream, IRelayUpstreamTransportHealthSource healthSource, bool force = false)
	{
		lock (upstream.UpstreamStateSync)
		{
			// Health is read under the lock that guards UpstreamConnected, so check and state
			// change cannot interleave with the disconnect path.
			var health = healthSource.GetTransportHealth();
			if (!health.IsConnected)
			{
				return false;
			}

			var generationChanged = health.Generation != upstream.ObservedUpstreamTransportGeneration;
			// Same generation and already connected returns true with no event; with force set and
			// not connected, returns false without publishing.
			if (!generationChanged && (upstream.UpstreamConnected || force))
			{
				return upstream.UpstreamConnected;
			}

			if (generationChanged)
			{
				// A new transport generation bumps UpstreamGeneration even if UpstreamConnected
				// was still true, and the event reason then says reconnected.
				upstream.UpstreamGeneration++;
				upstream.ObservedUpstreamTransportGeneration = health.Generation;
			}

			upstream.UpstreamConnected = true;
			this.A(upstream, new hw
			{
				TransportState = new LiveBrokerTransportStateEvent
				{
					Connected = true,
					UpstreamGeneration = upstream.UpstreamGeneration,
					Reason = generationChanged ? "upstream transport reconnected" : "upstream transport connected",
					OccurredAtUtc = DateTime.UtcNow
				}
			});
			return true;
		}
	}

	/// <summary>
	/// Publishes a broker-transport reconnect event when the client is already connected to upstream.
	/// </summary>
	private void C(hu upstream)
	{
		lock (upstream.UpstreamStateSync)
		{
			// Only a connected upstream gets the event, and its generation is left unchanged.
			if (!upstream.UpstreamConnected)
			{
				return;
			}

			this.A(upstream, new hw
			{
				TransportState = new LiveBrokerTransportStateEvent
				{
					Connected = true,
					UpstreamGeneration = upstream.UpstreamGeneration,
					Reason = "upstream transport reconnected",
					OccurredAtUtc = DateTime.UtcNow
				}
			});
		}
	}

	private static bool c(hu upstream)
	{
		// True only when D is set and the client's health reports disconnected; without a health
		// source it is false.
		if (Volatile.Read(ref upstream.D) != 0)
		{
			if (upstream.BrokerClient is IRelayUpstreamTransportHealthSource healthSource)
			{
				return !healthSource.GetTransportHealth().IsConnected;
			}
		}

		return false;
	}

	private bool D(hu upstream)
	{
		// True when C, yk and c are all zero and va maps the key to this very instance, not
		// another one stored under the same key.
		if (Volatile.Read(ref upstream.C) == 0
			&& Volatile.Read(ref upstream.yk) == 0
			&& Volatile.Read(ref upstream.c) == 0
			&& this.va.TryGetValue(upstream.Key, out var current))
		{
			return ReferenceEquals(current, upstream);
		}

		return false;
	}

	private void d(hu upstream)
	{
		// Clears xv with a volatile write before calling E.
		Volatile.Write(ref upstream.xv, 0);
		E(upstream);
	}
}
