/*
 * Serializes upstream work per symbol and applies a per-session setting for resizing protection
 * after outside trades. Symbol locks are taken in ascending id order and returned as one
 * disposable. The resize setting is written to the session's connect request under its sync root,
 * then pushed to the broker client when it exposes that capability, all under a per-session gate.
 * A reapply path repeats this on whichever session is registered for the same key.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
	private static async Task<IDisposable> AcquireSymbolUpstreamLocksAsync(IEnumerable<long> symbolIds, hu session, CancellationToken cancellationToken)
	{
		// Non-positive ids are dropped and duplicates removed, e.g. {7, 3, 7, 0} becomes [3, 7];
		// the fixed ascending order keeps callers with overlapping symbol sets from deadlocking
		// each other.
		long[] array = symbolIds.Where(input => input > 0).Distinct().Order().ToArray();
		List<SemaphoreSlim> locks = new List<SemaphoreSlim>(array.Length);
		try
		{
			for (int num = 0; num < array.Length; num++)
			{
				long key = array[num];
				// One semaphore per symbol is created on first use and kept in the session's
				// dictionary.
				SemaphoreSlim semaphoreSlim = session.SymbolUpstreamLocks.GetOrAdd(key, (long _) => new SemaphoreSlim(1, 1));
				await semaphoreSlim.WaitAsync(cancellationToken);
				locks.Add(semaphoreSlim);
			}
		}
		catch
		{
			// On cancellation or failure, the locks taken so far go to A before the exception
			// propagates.
			A(locks);
			throw;
		}
		return new hs(locks);
	}

	private static async Task ApplyResizeProtectionPolicyAsync(hu session, bool resizeAfterOutsideTrade, CancellationToken cancellationToken)
	{
		// The gate keeps concurrent calls from interleaving, so the stored value and the broker
		// setting change in the same order.
		await session.ResizePolicyGate.WaitAsync(cancellationToken);
		try
		{
			lock (session.SyncRoot)
			{
				session.ConnectRequest.ResizeProtectionAfterOutsideTrade = resizeAfterOutsideTrade;
			}
			if (LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionResizePolicy>(session.BrokerClient, out ILiveBrokerProtectionResizePolicy policy))
			{
				await policy.SetResizeProtectionAfterOutsideTradeAsync(resizeAfterOutsideTrade, cancellationToken);
			}
		}
		finally
		{
			session.ResizePolicyGate.Release();
		}
	}

	private async Task ApplyResizeProtectionToLatestSessionAsync(hu session, bool resizeAfterOutsideTrade, CancellationToken cancellationToken)
	{
		hu current = session;
		int attempts = 0;
		while (true)
		{
			await ApplyResizeProtectionPolicyAsync(current, resizeAfterOutsideTrade, cancellationToken);
			// A session whose c reads zero ends the walk; otherwise a newer session under the same
			// key in va also gets the setting.
			if (Volatile.Read(in current.c) == 0)
			{
				return;
			}
			if (!va.TryGetValue(current.Key, out var latest))
			{
				return;
			}
			if (ReferenceEquals(latest, current))
			{
				return;
			}
			current = latest;
			attempts++;
			// The setting is applied at most four times: the given session and three replacements.
			if (attempts >= 4)
			{
				return;
			}
		}
	}

	private async Task ReapplyResizeProtectionAsync(hu session, LiveBrokerConnectRequest request, CancellationToken cancellationToken)
	{
		// Market-data-only requests and requests without a value leave the policy untouched.
		if (request.MarketDataOnly)
		{
			return;
		}
		if (!request.ResizeProtectionAfterOutsideTrade.HasValue)
		{
			return;
		}
		await ApplyResizeProtectionToLatestSessionAsync(session, request.ResizeProtectionAfterOutsideTrade.Value, cancellationToken);
	}

	private static async Task ApplyConnectResizeProtectionAsync(hu session, LiveBrokerConnectRequest request, CancellationToken cancellationToken)
	{
		if (request.MarketDataOnly)
		{
			return;
		}
		if (!request.ResizeProtectionAfterOutsideTrade.HasValue)
		{
			return;
		}
		// Unlike the reapply path, only the given session is updated, with no lookup of
		// replacements.
		await ApplyResizeProtectionPolicyAsync(session, request.ResizeProtectionAfterOutsideTrade.Value, cancellationToken);
	}
}
