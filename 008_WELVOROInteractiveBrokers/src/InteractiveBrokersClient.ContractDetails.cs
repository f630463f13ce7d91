/*
 * Reads broker data for the client in three ways. It looks up one account position by id after
 * connecting, drains an HTTP response body into a UTF-8 string under a 16777216-byte cap, and
 * fetches an account's portfolio summary as JSON. The summary is checked against the requested
 * account id and cloned so it outlives its parsed document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using Google.Protobuf;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerAccountPositions,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerEquityHistorySource,
    ILiveBrokerCapabilityGate
{
    public async Task<LiveBrokerAccountPosition> ReadAccountPositionAsync(long positionId, CancellationToken cancellationToken = default)
    {
        // The time is taken before connecting, so the reported timestamp marks when the request
        // began rather than when positions arrived.
        var requestedAtUtc = DateTime.UtcNow;
        // The connection must be up before positions are requested.
        await ConnectAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<ProtoOAPosition> positions = await GetPositionsAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if two positions share the id; no match gives an empty position.
        ProtoOAPosition? position = positions.SingleOrDefault(candidate => candidate.PositionId == positionId);
        return position is null ? default : new LiveBrokerAccountPosition(positionId, GetSignedVolume(position), requestedAtUtc);
    }

    private static async Task<string> ReadContentStringAsync(HttpContent content, CancellationToken cancellationToken)
    {
        long? contentLength = content.Headers.ContentLength;
        // A missing Content-Length skips this early rejection; the loop below still enforces the
        // cap.
        if (contentLength.HasValue && contentLength.GetValueOrDefault() > 16777216)
            throw new InvalidDataException("An Interactive Brokers response exceeds the 16777216 byte safety limit.");

        await using Stream stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(), cancellationToken)) > 0)
        {
            // The check runs before writing, so the buffer never passes the cap: with 16777000
            // bytes held and 300 read, 16777300 exceeds 16777216 and it throws.
            if (buffer.Length + read > 16777216)
                throw new InvalidDataException("An Interactive Brokers response exceeds the 16777216 byte safety limit.");
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer can return an array longer than the data, so only the first Length bytes are
        // decoded; the int cast fits because Length never exceeds the cap.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private async Task<JsonElement> GetContractDetailsAsync(long accountId, CancellationToken cancellationToken)
    {
        using JsonDocument document = await SendDocumentRequestAsync(HttpMethod.Get, $"/portfolio/{accountId}/summary", null, cancellationToken).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        // Either key casing is accepted, and a response without an account id passes unchecked.
        long? responseAccountId = ReadOptionalLong(root, new[] { "accountId", "AccountId" });
        if (responseAccountId.HasValue && responseAccountId != accountId)
            throw new InteractiveBrokersApiException($"Interactive Brokers account summary response does not belong to the expected account {accountId}.", null, null);
        // The clone is required because the using declaration disposes the document when the
        // method returns.
        return root.Clone();
    }
}
