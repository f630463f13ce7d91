/*
 * Builds a fleet-wide positions snapshot from per-account data and keeps state between calls so
 * unchanged accounts are reused. Accounts are walked in ordinal ScopeId order, so the output and
 * the fingerprint do not depend on input order. Each account is hashed; a changed or unseen
 * account gets its per-account revision bumped and is re-cached, while an unchanged one is
 * returned from the cache as is. The fleet revision advances only when the combined fingerprint
 * changes.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;

namespace App.Conversion;

internal sealed partial class FleetSnapshotBuilder
{
    private string _lastFingerprint;
    private long _revision;

    public LiveFleetPositionsResponse BuildSnapshot(IEnumerable<BrokerPositionAccountDto> accounts, DateTime retrievedAtUtc)
    {
        List<BrokerPositionAccountDto> list = new List<BrokerPositionAccountDto>();
        // Ordinal ordering keeps the account list and fingerprint identical for the same set of
        // accounts given in any order.
        foreach (BrokerPositionAccountDto item in accounts.OrderBy((BrokerPositionAccountDto dto) => dto.ScopeId, StringComparer.Ordinal))
        {
            // The hash covers the incoming item's JSON before any revision is stamped, so equal
            // input always yields an equal hash.
            string accountHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(item, WelvoroJsonSerializerContext.Default.BrokerPositionAccountDto)));
            if (!_accountCache.TryGetValue(item.ScopeId, out (string, BrokerPositionAccountDto) cached) || cached.Item1 != accountHash)
            {
                // An unseen ScopeId starts from 0, so its first revision is 1; an account already
                // at revision 2 that changes becomes 3.
                long revision = _accountRevisions.GetValueOrDefault<string, long>(item.ScopeId) + 1L;
                BrokerPositionAccountDto brokerPositionAccountDto = WithRevision(item, revision);
                _accountCache[item.ScopeId] = (accountHash, brokerPositionAccountDto);
                _accountRevisions[item.ScopeId] = revision;
                list.Add(brokerPositionAccountDto);
            }
            else
            {
                // Reusing the cached object keeps the revision it was given when it last changed.
                list.Add(cached.Item2);
            }
        }

        // The fleet revision advances only when this fingerprint differs from the previous call. The
        // first call moves it from 0 to 1.
        string fingerprint = string.Join('\n', list.Select((BrokerPositionAccountDto account) => account.ScopeId + "=" + string.Join(',', account.Positions)));
        if (_lastFingerprint != fingerprint)
        {
            _revision++;
            _lastFingerprint = fingerprint;
        }

        // Positions are flattened in the same ScopeId order as the accounts.
        List<LiveFleetPositionDto> positions = list.SelectMany((BrokerPositionAccountDto account) => account.Positions).ToList();
        return new LiveFleetPositionsResponse
        {
            StreamId = _streamId,
            Revision = _revision,
            Accounts = list,
            Positions = positions,
            Count = positions.Count,
            RetrievedAtUtc = retrievedAtUtc
        };
    }
}
