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
        // Ordinal ScopeId ordering keeps the output and the fingerprint stable between calls.
        foreach (BrokerPositionAccountDto item in accounts.OrderBy((BrokerPositionAccountDto dto) => dto.ScopeId, StringComparer.Ordinal))
        {
            // A hash of the serialised account detects changes. An unchanged account reuses its
            // cached DTO and keeps its revision.
            string value = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(item, WelvoroJsonSerializerContext.Default.BrokerPositionAccountDto)));
            if (!_accountCache.TryGetValue(item.ScopeId, out (string, BrokerPositionAccountDto) value2) || value2.Item1 != value)
            {
                // The first change for a scope gets revision 1. Accounts absent from a call keep
                // their counters, so a returning account continues from its last revision.
                long value3 = _accountRevisions.GetValueOrDefault<string, long>(item.ScopeId) + 1L;
                BrokerPositionAccountDto brokerPositionAccountDto = WithRevision(item, value3);
                _accountCache[item.ScopeId] = (value, brokerPositionAccountDto);
                _accountRevisions[item.ScopeId] = value3;
                list.Add(brokerPositionAccountDto);
            }
            else
            {
                list.Add(value2.Item2);
            }
        }

        // The fleet revision advances only when this text differs from the previous call. The
        // first call moves it from 0 to 1.
        string text = string.Join('\n', list.Select((BrokerPositionAccountDto value7) => value7.ScopeId + "=" + string.Join(',', value7.Positions)));
        if (_lastFingerprint != text)
        {
            _revision++;
            _lastFingerprint = text;
        }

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
