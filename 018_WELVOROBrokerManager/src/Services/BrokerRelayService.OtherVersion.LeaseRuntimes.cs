/*
 * Supports the relay's per-lease work: it validates connect requests, resolves lease runtimes
 * owned by a client connection, gates execution per shared key, and builds masked or redacted text
 * for monitor events. GetLeaseRuntime and TryGetOwnedLeaseRuntime apply the same checks, in the
 * same order, to the runtime stored under a lease id in vb and the lease stored under that
 * runtime's SharedKey in va. The first throws on a failed check and the second returns false.
 * Connect summaries, sanitized text and payload descriptions keep secrets out of logs by masking,
 * flagging presence, or redacting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Google.Protobuf;
using Microsoft.Extensions.Options;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// One normalized provider id requires a Simulation section whose Normalize() result is
    /// non-null. Every other provider is rejected if it carries a Simulation section at all.
    /// </summary>
    private static void ValidateStandaloneConnectRequest(LiveBrokerConnectRequest request)
    {
        var provider = TradingVenueIds.Normalize(request.ProviderId);
        if (string.Equals(provider, hd.jz.BI(), StringComparison.Ordinal))
        {
            if (request.Simulation?.Normalize() is not null)
                return;
            throw new InvalidDataException(hd.jz.Bi());
        }
        if (request.Simulation is not null)
            throw new InvalidDataException($"{hd.jz.Bk()}{provider}{hd.jz.BL()}");
    }

    /// <summary>
    /// Returns one SemaphoreSlim of capacity 1 per shared key, so callers that wait on it run work
    /// for the same key one at a time. The static lambda captures nothing.
    /// </summary>
    private SemaphoreSlim GetExecutionGate(string sharedKey)
    {
        return vg.GetOrAdd(sharedKey, static _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Order of checks: a blank id is rejected, then TrackOwnedLeaseRuntime requires the runtime to
    /// belong to this session's connection. Only after that are the runtime and its lease resolved.
    /// A lease whose yk flag is non-zero is refused.
    /// </summary>
    private (hx Runtime, hu Lease) GetLeaseRuntime(
        BrokerRelayClientSession session,
        string leaseId)
    {
        if (string.IsNullOrWhiteSpace(leaseId))
            throw new InvalidOperationException(hd.jz.Bl());
        this.TrackOwnedLeaseRuntime(leaseId, session);
        if (!this.vb.TryGetValue(leaseId, out var runtime))
            throw new InvalidOperationException($"{hd.jz.BM()}{leaseId}{hd.jz.aE()}");
        if (!this.va.TryGetValue(runtime.SharedKey, out var lease))
            throw new InvalidOperationException($"{hd.jz.Bb()}{runtime.SharedKey}{hd.jz.Bm()}");
        // Volatile.Read makes sure the flag value written by another thread is seen, not a stale
        // cached one.
        if (Volatile.Read(in lease.yk) != 0)
            throw new InvalidOperationException($"{hd.jz.Bb()}{runtime.SharedKey}{hd.jz.BN()}");
        return (runtime, lease);
    }

    /// <summary>
    /// Non-throwing form of GetLeaseRuntime. It returns false, with lease set to null, for a blank
    /// id, an unknown id, a runtime owned by another connection, a missing lease, or a lease whose
    /// yk flag is non-zero.
    /// </summary>
    private bool TryGetOwnedLeaseRuntime(
        BrokerRelayClientSession session,
        string leaseId,
        out hu lease)
    {
        lease = null!;
        if (string.IsNullOrWhiteSpace(leaseId))
            return false;
        if (!this.vb.TryGetValue(leaseId, out var runtime))
            return false;
        if (!string.Equals(runtime.Session.ConnectionId, session.ConnectionId, StringComparison.Ordinal))
            return false;
        if (!this.va.TryGetValue(runtime.SharedKey, out var current))
            return false;
        if (Volatile.Read(in current.yk) != 0)
            return false;
        lease = current;
        return true;
    }

    /// <summary>
    /// Throws when the lease id is unknown or when its runtime was registered under a different
    /// ConnectionId. Connection ids are compared ordinally, so case differences count as a
    /// mismatch.
    /// </summary>
    private void TrackOwnedLeaseRuntime(string leaseId, BrokerRelayClientSession session)
    {
        if (!this.vb.TryGetValue(leaseId, out var existing))
            throw new InvalidOperationException($"{hd.jz.BM()}{leaseId}{hd.jz.aE()}");
        if (!string.Equals(existing.Session.ConnectionId, session.ConnectionId, StringComparison.Ordinal))
            throw new InvalidOperationException($"{hd.jz.Bn()}{leaseId}{hd.jz.BO()}{session.ConnectionId}{hd.jz.aE()}");
    }

    /// <summary>
    /// Both a missing payload and one that deserializes to null throw, each with a message naming
    /// the method.
    /// </summary>
    private static TPayload RequirePayload<TPayload>(JsonNode? payload, string method)
    {
        if (payload is null)
            throw new InvalidOperationException($"{hd.jz.Z()}{method}{hd.jz.Bo()}");
        var result = WELVORO.Core.LiveBroker.LiveBrokerJson.Deserialize<TPayload>(payload);
        if (result is null)
            throw new InvalidOperationException($"{hd.jz.Z()}{method}{hd.jz.BP()}");
        return result;
    }

    /// <summary>
    /// Casting alone would accept any int, so IsDefined rejects values with no named member. For
    /// example, 99 on an enum without 99 throws, naming fieldName.
    /// </summary>
    private static TEnum RequireDefinedEnum<TEnum>(int value, string fieldName)
        where TEnum : struct, Enum
    {
        var result = (TEnum)Enum.ToObject(typeof(TEnum), value);
        if (!Enum.IsDefined(typeof(TEnum), result))
            throw new InvalidOperationException($"{hd.jz.Bp()}{value}{hd.jz.BQ()}{fieldName}{hd.jz.aE()}");
        return result;
    }

    private static string ToBase64<TMessage>(TMessage message) where TMessage : class, IMessage<TMessage>
    {
        return Convert.ToBase64String(message.ToByteArray());
    }

    /// <summary>
    /// When ux is null, monitoring is off and the call finishes at once without building a message.
    /// Otherwise every event carries the metrics snapshot taken at publish time.
    /// </summary>
    private Task PublishMonitorEventAsync(
        string eventType,
        string severity = "info",
        string? message = null,
        string? connectionId = null,
        string? leaseId = null,
        string? sharedKey = null,
        string? requestId = null,
        string? operation = null,
        bool? success = null,
        string? error = null,
        string? upstreamEventName = null,
        int? targetLeaseCount = null,
        string? payloadJson = null)
    {
        if (this.ux is null)
            return Task.CompletedTask;
        return this.ux.PublishAsync(new RelayMonitorEventMessage
        {
            EventType = eventType,
            Severity = severity,
            Message = message,
            ConnectionId = connectionId,
            LeaseId = leaseId,
            SharedKey = sharedKey,
            RequestId = requestId,
            Operation = operation,
            Success = success,
            Error = error,
            UpstreamEventName = upstreamEventName,
            TargetLeaseCount = targetLeaseCount,
            PayloadJson = payloadJson,
            Metrics = this.GetMonitorMetricsSnapshot()
        });
    }

    /// <summary>
    /// Produces a log-safe JSON summary. ClientId and ApiKey keep only their last four characters,
    /// and every secret, token or URL field is reduced to a true/false for whether it is present.
    /// </summary>
    internal static string BuildConnectRequestSummary(LiveBrokerConnectRequest request)
    {
        var summary = new JsonObject()
        {
            [hd.jz.Bq()] = (JsonNode)request.AccountId,
            [hd.jz.BR()] = (JsonNode)request.CredentialCacheAccountId,
            [hd.jz.Br()] = (JsonNode)request.AccountCode,
            [hd.jz.BS()] = (JsonNode)request.ProfileId,
            [hd.jz.Bs()] = (JsonNode)request.IsDemo,
            [hd.jz.BT()] = (JsonNode)request.MarketDataOnly,
            [hd.jz.Bt()] = (JsonNode)MaskValue(request.ClientId, 4),
            [hd.jz.BU()] = (JsonNode)MaskValue(request.ApiKey, 4),
            [hd.jz.Bu()] = (JsonNode)!string.IsNullOrWhiteSpace(request.ClientSecret),
            [hd.jz.BV()] = (JsonNode)!string.IsNullOrWhiteSpace(request.ApiSecret),
            [hd.jz.Bv()] = (JsonNode)!string.IsNullOrWhiteSpace(request.AccessToken),
            [hd.jz.BW()] = (JsonNode)!string.IsNullOrWhiteSpace(request.RefreshToken),
            [hd.jz.Bw()] = (JsonNode)!string.IsNullOrWhiteSpace(request.SessionCookie),
            [hd.jz.BX()] = (JsonNode)!string.IsNullOrWhiteSpace(request.CsrfToken),
            [hd.jz.Bx()] = (JsonNode)!string.IsNullOrWhiteSpace(request.BaseUrl),
            [hd.jz.BY()] = (JsonNode)!string.IsNullOrWhiteSpace(request.MarketDataBaseUrl),
            [hd.jz.By()] = (JsonNode)!string.IsNullOrWhiteSpace(request.MarketDataWebSocketUrl),
            [hd.jz.BZ()] = (JsonNode)request.MarketDataFeed,
            [hd.jz.Bz()] = (JsonNode)request.EnableExtendedHours
        };
        var provider = request.ProviderId?.Trim();
        // The login block is added for either of two provider ids, matched after trimming and
        // ignoring case, or whenever any username, password or system name is present. A password
        // is checked with IsNullOrEmpty, so a whitespace-only password still counts as present.
        if (string.Equals(provider, hd.jz.Bg(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(provider, hd.jz.Bh(), StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrWhiteSpace(request.Username) ||
            !string.IsNullOrEmpty(request.Password) ||
            !string.IsNullOrWhiteSpace(request.SystemName))
        {
            summary[hd.jz.bA()] = (JsonNode)MaskValue(request.Username, 4);
            summary[hd.jz.ba()] = (JsonNode)!string.IsNullOrEmpty(request.Password);
            summary[hd.jz.bB()] = (JsonNode)request.SystemName;
        }
        return summary.ToJsonString(options: null);
    }

    /// <summary>
    /// An explicit AccountCode wins and is trimmed and upper-cased, so " ab12 " becomes "AB12". A
    /// non-Alpaca provider falls back to the numeric AccountId. Alpaca derives the identifier from
    /// the API key and a base URL.
    /// </summary>
    private static string ResolveAccountIdentifier(LiveBrokerConnectRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.AccountCode))
        {
            return request.AccountCode.Trim().ToUpperInvariant();
        }
        if (!TradingVenueIds.IsAlpaca(TradingVenueIds.Normalize(request.ProviderId)))
        {
            return request.AccountId.ToString(CultureInfo.InvariantCulture);
        }
        // With no BaseUrl given, IsDemo picks between two built-in defaults.
        var baseUrl = !string.IsNullOrWhiteSpace(request.BaseUrl)
            ? request.BaseUrl
            : request.IsDemo ? hd.jz.bC() : hd.jz.bb();
        return LiveVenueCredentialIdentity.ResolveAlpacaAccountIdentifier(request.ApiKey, baseUrl);
    }

    /// <summary>
    /// Valid JSON is redacted property by property and then re-serialized. Text that fails to
    /// parse, or that parses to a JSON null, is instead passed through wf.Replace.
    /// </summary>
    internal static string SanitizeText(string text)
    {
        try
        {
            var node = JsonNode.Parse(text);
            if (node is not null)
            {
                RedactSensitiveProperties(node);
                return node.ToJsonString(options: null);
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
        }
        return wf.Replace(text, hd.jz.bc());
    }

    /// <summary>
    /// Walks objects and arrays recursively. Properties whose key is in we have their whole value
    /// replaced, including nested objects, so the walk does not descend into them.
    /// </summary>
    private static void RedactSensitiveProperties(JsonNode node)
    {
        if (node is JsonObject jsonObject)
        {
            // Keys are copied to a list first, because assigning jsonObject[key] while enumerating
            // the object itself would invalidate the enumeration.
            var keys = jsonObject.Select(static (item) => item.Key).ToList();
            foreach (var key in keys)
            {
                if (we.Contains(key))
                {
                    jsonObject[key] = hd.jz.bD();
                    continue;
                }
                JsonNode? child = jsonObject[key];
                if (child is null)
                {
                    continue;
                }
                RedactSensitiveProperties(child);
            }
            return;
        }
        if (node is not JsonArray jsonArray)
        {
            return;
        }
        foreach (JsonNode? item in jsonArray)
        {
            if (item is not null)
            {
                RedactSensitiveProperties(item);
            }
        }
    }

    /// <summary>
    /// Shows only the last visibleChars characters, so "ABCDEFGH" becomes "****EFGH". A value no
    /// longer than visibleChars becomes all stars, so "abc" becomes "***". Null or whitespace
    /// becomes empty.
    /// </summary>
    private static string MaskValue(string value, int visibleChars = 4)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        if (value.Length <= visibleChars)
        {
            return new string('*', value.Length);
        }
        return new string('*', value.Length - visibleChars) + value.Substring(value.Length - visibleChars);
    }

    /// <summary>
    /// Returns null unless the payload is present and the operation is non-blank and listed in
    /// allowedOps. This keeps payloads of operations that are not listed out of monitor events.
    /// </summary>
    private static string? DescribeAllowedPayload(HashSet<string> allowedOps, string operation, JsonNode? payload)
    {
        if (payload is null || string.IsNullOrWhiteSpace(operation) || !allowedOps.Contains(operation))
        {
            return null;
        }
        return DescribePayload(payload);
    }

    private static string? DescribePayload(JsonNode? payload)
    {
        if (payload is null)
        {
            return null;
        }
        return Truncate(payload.ToJsonString(options: null), 2000);
    }

    /// <summary>
    /// A 2500-character text keeps its first 2000 characters, followed by a fixed suffix. Text at
    /// or under the limit is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength = 2000)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }
        return text.Substring(0, maxLength) + hd.jz.bd();
    }
}
