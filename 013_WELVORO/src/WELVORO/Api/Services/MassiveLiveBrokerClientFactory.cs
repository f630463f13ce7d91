/*
 * Builds Massive live broker clients from optional per-connection options layered over a base
 * configuration. Connections not on the WebSocket transport, or without WebSocket entitlement, get
 * an independent client. Otherwise the resolved API key is hashed and paired with the realtime
 * stocks stream URI to find or create a shared feed loop in a locked dictionary. Each client
 * created this way takes a lease on that entry and receives a callback that releases it.
 */
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

using System.Security.Cryptography;
using System.Text;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Massive;
using WalkForwardAudit;

/// <summary>
/// Builds Massive live broker clients. WebSocket clients share one stream per API key and stream URI.
/// </summary>
public sealed partial class MassiveLiveBrokerClientFactory(
	ILoggerFactory loggerFactory,
	MassiveApiConfiguration configuration,
	string dataDirectory,
	System.Net.Http.HttpMessageHandler? httpMessageHandler = null) : ILiveBrokerClientFactory
{
	public ILiveBrokerClient Create(LiveVenueConnectionOptions? options)
	{
		// A null argument becomes default options, and normalization runs before the provider
		// check, so the provider is compared in normalized form, ignoring case.
		var resolved = (options ?? new LiveVenueConnectionOptions()).Normalize();
		if (!string.Equals(resolved.ProviderId, ProviderIds.Massive, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException($"Provider '{resolved.ProviderId}' is not supported by Massive live execution.");
		}

		// Only BaseUrl, WebSocketUrl and ApiKey can be overridden per connection, and everything
		// else is copied from the injected configuration. The saved REST key file is carried over
		// only when no explicit key was supplied.
		var merged = new MassiveApiConfiguration
		{
			BaseUrl = resolved.BaseUrl ?? configuration.BaseUrl,
			WebSocketUrl = resolved.WebSocketUrl ?? configuration.WebSocketUrl,
			DelayedWebSocketUrl = configuration.DelayedWebSocketUrl,
			FlatFilesBaseUrl = configuration.FlatFilesBaseUrl,
			ApiKey = resolved.ApiKey ?? configuration.ApiKey,
			ApiKeyFilePath = configuration.ApiKeyFilePath,
			SavedRestApiKeyFilePath = resolved.ApiKey is null ? configuration.SavedRestApiKeyFilePath : null,
			LegacyFlatFilesBundlePath = configuration.LegacyFlatFilesBundlePath,
			FlatFilesAccessKeyId = configuration.FlatFilesAccessKeyId,
			FlatFilesSecretAccessKey = configuration.FlatFilesSecretAccessKey,
			FlatFilesAccessKeyIdFilePath = configuration.FlatFilesAccessKeyIdFilePath,
			FlatFilesSecretAccessKeyFilePath = configuration.FlatFilesSecretAccessKeyFilePath,
			FlatFilesBucketName = configuration.FlatFilesBucketName,
			FlatFilesRegion = configuration.FlatFilesRegion,
			DefaultAssetFamily = configuration.DefaultAssetFamily,
			DefaultAdjustmentMode = configuration.DefaultAdjustmentMode,
			HasWebSocketEntitlement = configuration.HasWebSocketEntitlement,
			UseDelayedWebSocket = configuration.UseDelayedWebSocket,
			DelayedDataLagMinutes = configuration.DelayedDataLagMinutes,
			LiveTransport = configuration.LiveTransport,
			LiveAggregatePollingIntervalSeconds = configuration.LiveAggregatePollingIntervalSeconds,
			HasFlatFilesEntitlement = configuration.HasFlatFilesEntitlement,
			EnableFlatFiles = configuration.EnableFlatFiles,
			PreferFlatFiles = configuration.PreferFlatFiles,
			RestRequestsPerMinute = configuration.RestRequestsPerMinute,
			MaxRetryAttempts = configuration.MaxRetryAttempts,
		};

		// Either condition leads to the unshared path, which does no lookup, takes no lease and
		// passes no release callback.
		if (MassiveLiveTransportIds.Normalize(merged.LiveTransport) != MassiveLiveTransportIds.WebSocket
			|| !merged.HasWebSocketEntitlement)
		{
			return new MassiveLiveBrokerClient(merged, dataDirectory, loggerFactory, httpMessageHandler);
		}

		var resolvedApiKey = MassiveApiKeyResolver.Resolve(merged);
		merged.ApiKey = resolvedApiKey;
		// The dictionary key holds the uppercase hex SHA-256 of the key's UTF-8 bytes rather than
		// the key itself.
		var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(resolvedApiKey)));
		merged.SavedRestApiKeyFilePath = null;
		var streamUri = MassiveWebSocketClient.ResolveStreamUri(merged, MassiveWebSocketFeed.StocksRealtime);
		var key = (KeyHash: fingerprint, StreamUri: streamUri);
		var streamSource = new StreamSource(new(merged.BaseUrl.Trim().TrimEnd('/')), merged.GetWebSocketDelayMinutes(null));
		CachedClientEntry shared;
		var sharedLock = _sharedStreamsLock;
		lock (sharedLock)
		{
			// A later request for the same key and stream must carry an equal source, or it throws
			// before any lease is taken.
			if (!_sharedStreams.TryGetValue(key, out shared))
			{
				shared = new CachedClientEntry(
					new WebSocketFeedLoop(merged, dataDirectory, loggerFactory, httpMessageHandler, null, null),
					streamSource);
				_sharedStreams.Add(key, shared);
			}
			else if (shared.Source != streamSource)
			{
				throw new InvalidOperationException("The shared Massive key exceeded its per-key 429 quarantine budget or was mapped to a different venue host.");
			}
			// The count rises under the lock, once for each client handed out.
			shared.Leases++;
		}

		MassiveLiveBrokerClient? createdClient = null;
		try
		{
			createdClient = new MassiveLiveBrokerClient(
				merged,
				dataDirectory,
				loggerFactory,
				httpMessageHandler,
				shared.Stream,
				() => Release(key, shared),
				null);
		}
		catch
		{
			// If construction throws, the lease taken above is returned before rethrowing, so a
			// failed creation does not leave the count raised.
			Release(key, shared);
			throw;
		}

		return createdClient;
	}
}
