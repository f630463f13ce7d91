/*
 * Finds the shared broker state and account metadata for an account scope, checks manual position
 * action requests, chooses which session id an action is attributed to, works out the signed
 * volume of a position to close, and turns a native market order command into a call to a submit
 * delegate. LocateSharedAccount searches live sessions first and then falls back to shared broker
 * states whose stored metadata already carries the scope. ComputeNetQuantity reads either the
 * session's virtual allocation or the broker's own position. Errors raised before a submission are
 * passed through MarkSubmissionNotSent.
 */
using WELVORO.Engine.Portfolio;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Execution;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Optimization;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
	/// <summary>
	/// Returns the shared broker state, the session bound to it and its metadata, or three nulls
	/// when the scope is blank or nothing matches.
	/// </summary>
	private (PositionKey Shared, LiveSessionEntry Binding, PositionAccountMetadata Metadata) LocateSharedAccount(string scopeId, bool createIfMissing = false)
	{
		if (string.IsNullOrWhiteSpace(scopeId))
		{
			return (null, null, null);
		}
		// First pass: the first session whose computed scope id matches and whose shared broker is
		// active wins, and it is returned even if metadata stays null.
		foreach (LiveSessionEntry current in EnumerateSessions())
		{
			(string, bool, string, string, long, string)? tuple = GetAccountIdentity(current);
			if (!tuple.HasValue)
			{
				continue;
			}
			var value = tuple.GetValueOrDefault();
			if (!string.Equals(BuildAccountScopeId(current, value.Item1), scopeId, StringComparison.Ordinal))
			{
				continue;
			}
			if (!UsesSharedBroker(current))
			{
				continue;
			}
			string sharedBrokerKey = current.SharedBrokerKey;
			if (sharedBrokerKey == null)
			{
				continue;
			}
			if (!sharedBrokerStates.TryGetValue(sharedBrokerKey, out var sharedState))
			{
				continue;
			}
			// Skips states that are market-data-only or stopping, and sessions that are remote or
			// already cancelled.
			if (sharedState.isMarketDataOnly || sharedState.isStopping || current.IsRemote || current.Cts.IsCancellationRequested)
			{
				continue;
			}
			object stateLock = sharedState.stateLock;
			PositionAccountMetadata metadata;
			// The metadata reference is read under the state's own lock because other code may
			// replace it.
			lock (stateLock)
			{
				metadata = sharedState.PositionAccountMetadata;
			}
			// New metadata is built only on request, only for a provider that supports it, only
			// when the provider id matches the identity's third item, and only when the session
			// uses the very same broker client instance; it is returned to the caller but not
			// stored on the shared state here.
			if (metadata == null && createIfMissing && SupportsAccountMetadata(sharedState.ProviderId) && sharedState.ProviderId == value.Item3 && sharedState.BrokerClient == current.BrokerClient)
			{
				LiveVenueConnectionOptions liveVenueConnectionOptions = GetVenueOptions(current);
				metadata = new PositionAccountMetadata(scopeId, value.Item1, true, value.Item3, value.Item4, liveVenueConnectionOptions.ProfileId, liveVenueConnectionOptions, liveVenueConnectionOptions.CredentialCacheAccountId);
			}
			return (sharedState, current, metadata);
		}
		// Fallback pass for scopes with no matching session: only live states whose stored
		// metadata has the exact scope id match, and Binding is null.
		foreach (PositionKey sharedState in sharedBrokerStates.Values)
		{
			if (sharedState.isMarketDataOnly)
			{
				continue;
			}
			if (sharedState.isStopping)
			{
				continue;
			}
			if (sharedState.PollCts.IsCancellationRequested)
			{
				continue;
			}
			PositionAccountMetadata metadata;
			object stateLock = sharedState.stateLock;
			lock (stateLock)
			{
				metadata = sharedState.PositionAccountMetadata;
			}
			if (metadata != null && string.Equals(metadata.ScopeId, scopeId, StringComparison.Ordinal))
			{
				return (sharedState, null, metadata);
			}
		}
		return (null, null, null);
	}

	/// <summary>
	/// Accepts a request only if the position id and volume are positive, the symbol is not blank,
	/// and the side equals one of two fixed strings by exact, case-sensitive comparison; any other
	/// request throws a 400 error.
	/// </summary>
	private static void ValidateActionRequest(LiveBrokerAccountActionRequest request)
	{
		long? positionId = request.PositionId;
		// GetValueOrDefault turns a missing id or volume into 0, so a null value fails the check.
		bool incomplete = positionId.GetValueOrDefault() <= 0
			|| request.VolumeUnits.GetValueOrDefault() <= 0
			|| string.IsNullOrWhiteSpace(request.Symbol);
		if (!incomplete && (request.Side == Localization.Messages.kd() || request.Side == Localization.Messages.kE()))
		{
			return;
		}
		throw new LiveFleetRequestException(400, Localization.Messages.amk(), Localization.Messages.dwJ());
	}

	/// <summary>
	/// In the mode matched by the first comparison, an explicit account id wins; otherwise a symbol
	/// traded by exactly one session yields that session's id, and one traded by several yields a
	/// fixed marker string instead of picking a session.
	/// </summary>
	private string ResolveAccountId(PositionKey shared, string symbol, string mode, string accountId)
	{
		if (string.Equals(mode, Localization.Messages.dLA(), StringComparison.OrdinalIgnoreCase))
		{
			if (!string.IsNullOrWhiteSpace(accountId))
			{
				return accountId;
			}
			List<LiveSessionEntry> list = GetSessionsForSymbol(shared, symbol).ToList();
			if (list.Count > 0)
			{
				if (list.Count == 1)
				{
					return list[0].Id;
				}
				return Localization.Messages.dwj();
			}
		}
		// Reached outside that mode or when no session trades the symbol; account-scoped providers
		// get null, while others apply the same one-session and many-session rule.
		if (IsAccountScopedProvider(shared.ProviderId))
		{
			return null;
		}
		List<LiveSessionEntry> sessions = GetSessionsForSymbol(shared, symbol).ToList();
		if (sessions.Count <= 0)
		{
			return null;
		}
		if (sessions.Count == 1)
		{
			return sessions[0].Id;
		}
		return Localization.Messages.dwj();
	}

	/// <summary>
	/// Returns the position id and a signed transport volume, positive for the buy side and
	/// negative for the sell side.
	/// </summary>
	private (long Native, long Transport) ComputeNetQuantity(LiveSessionEntry session, Order order, long positionId)
	{
		if (UsesVirtualAllocation(session))
		{
			decimal lots;
			// For an order the session tracks as virtual, the broker-backed allocation is
			// preferred; without one, the engine's position is converted to lots and keeps its
			// sign, and zero lots in either case throws.
			if (session.VirtualOrderIds.ContainsKey(order.Id))
			{
				VirtualAllocation? brokerBackedVirtualAllocation;
				object allocationGate = session.VirtualAllocationGate;
				lock (allocationGate)
				{
					brokerBackedVirtualAllocation = session.BrokerBackedVirtualAllocation;
				}
				if (brokerBackedVirtualAllocation.HasValue)
				{
					VirtualAllocation value = brokerBackedVirtualAllocation.GetValueOrDefault();
					lots = value.SignedQuantityLots;
					if (lots == 0m)
					{
						throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new InvalidOperationException(Localization.Messages.dwm()));
					}
				}
				else
				{
					lots = 0m;
					object engineGate = session.EngineGate;
					lock (engineGate)
					{
						if (session.Engine != null)
						{
							Position position = session.Engine.Positions.GetPosition(GetEngineSymbol(session));
							if (position.Quantity != 0m)
							{
								decimal absoluteLots = GetQuantityContract(session).ConvertNativeToLots(Math.Abs(position.Quantity));
								lots = ((!(position.Quantity < 0m)) ? absoluteLots : (-absoluteLots));
							}
						}
					}
					if (lots == 0m)
					{
						throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new InvalidOperationException(Localization.Messages.dwM()));
					}
				}
			}
			else
			{
				// Orders not tracked as virtual must still have an allocation; the given id passes
				// through unchanged on this path.
				VirtualAllocation allocation = RequireVirtualAllocation(session, Localization.Messages.dwN());
				lots = allocation.SignedQuantityLots;
			}
			LiveBrokerQuantityContract contract = GetQuantityContract(session);
			// Conversion runs on the absolute lot count and the sign is put back afterwards; for
			// example, −2 lots becomes the transport volume of 2 lots, negated, and the checked
			// negation throws on overflow.
			long transportVolume = contract.ConvertNativeToTransport(contract.ConvertLotsToNative(Math.Abs(lots)), session.Symbol.ToString());
			return (positionId, lots < 0m ? checked(0L - transportVolume) : transportVolume);
		}
		// Without virtual allocation the broker position is looked up and must exist with positive
		// volume; its side string, compared without case, gives the sign.
		long? resolvedPositionId = ResolvePositionId(session, order.Symbol, order.TargetPositionId);
		LivePositionDto brokerPosition = null;
		if (!resolvedPositionId.HasValue)
		{
			throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new InvalidOperationException(Localization.Messages.dwn()));
		}
		TryGetBrokerPosition(session, resolvedPositionId.Value, out brokerPosition);
		if (brokerPosition == null || brokerPosition.VolumeUnits <= 0)
		{
			throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new InvalidOperationException(Localization.Messages.dwn()));
		}
		long signedVolume;
		if (string.Equals(brokerPosition.Side, Localization.Messages.kd(), StringComparison.OrdinalIgnoreCase))
		{
			signedVolume = brokerPosition.VolumeUnits;
		}
		else if (string.Equals(brokerPosition.Side, Localization.Messages.kE(), StringComparison.OrdinalIgnoreCase))
		{
			signedVolume = checked(0L - brokerPosition.VolumeUnits);
		}
		else
		{
			throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new InvalidOperationException(Localization.Messages.dwO()));
		}
		return (resolvedPositionId.Value, signedVolume);
	}

	/// <summary>
	/// Only OpenApi market orders with positive volume and no time in force, limit, stop, entry
	/// protection or extended hours are accepted; the side is mapped to a trade side and the
	/// delegate's task is returned without awaiting, so rejections throw at once rather than as a
	/// faulted task.
	/// </summary>
	internal static Task<ProtoOAExecutionEvent> SubmitNativeOrder(NativeLiveOrderCommand command, Func<ProtoOATradeSide, long, CancellationToken, Task<ProtoOAExecutionEvent>> submit, CancellationToken cancellationToken)
	{
		if (command.Route != NativeLiveOrderRoute.OpenApi || command.Kind != NativeLiveOrderKind.Market || command.VolumeUnits <= 0)
		{
			throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<NotSupportedException>(new NotSupportedException(Localization.Messages.dwo()));
		}
		double? limitPrice = command.LimitPrice;
		double? stopPrice = command.StopPrice;
		if (command.TimeInForce != null || limitPrice.HasValue || stopPrice.HasValue || command.HasEntryProtection || command.ExtendedHours)
		{
			throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new InvalidOperationException(Localization.Messages.dwP()));
		}
		NativeLiveOrderSide side = command.Side;
		ProtoOATradeSide item;
		if (side == NativeLiveOrderSide.Buy)
		{
			item = ProtoOATradeSide.Buy;
		}
		else if (side == NativeLiveOrderSide.Sell)
		{
			item = ProtoOATradeSide.Sell;
		}
		else
		{
			throw WELVORO.Core.LiveBroker.LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new InvalidOperationException(Localization.Messages.dwP()));
		}
		return submit(item, command.VolumeUnits, cancellationToken);
	}
}
