/*
 * Reads position quantities from JSON account arrays into the shared positionQuantities map,
 * builds the HttpClient used for REST calls, and stops the execution-stream and PnL background
 * loops. CreateHttpClient attaches the shared cookieContainer to its handler, so cookies stored
 * there are the ones BuildCookieHeader later finds. Each stop method holds the lock that guards
 * its own cancellation source and task while clearing them.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : WELVORO.Core.LiveBroker.ILiveBrokerAccountPositions, WELVORO.Core.LiveBroker.ILiveBrokerAccountValuesSource, WELVORO.Core.LiveBroker.ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, WELVORO.Core.LiveBroker.ILiveBrokerPositionProtectionCapabilities, WELVORO.Core.LiveBroker.ILiveBrokerPositionUnrealizedPnlSource, WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource, WELVORO.Core.LiveBroker.ILiveBrokerNativeProtectionExecutionSource, WELVORO.Core.LiveBroker.ILiveBrokerExecutionFeeSource, WELVORO.Core.LiveBroker.ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, WELVORO.Core.LiveBroker.ILiveBrokerOwnedExitOrderProbe, WELVORO.Core.LiveBroker.ILiveBrokerProtectionResizePolicy, WELVORO.Core.LiveBroker.ILiveBrokerCapabilityGate
{
    private void ApplyPositionArray(JsonElement accounts)
    {
        // Anything other than a JSON array, including null or an object, is ignored without error.
        if (accounts.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var account in accounts.EnumerateArray())
        {
            // Each element is treated as one account entry and checked against every name group in
            // PositionFieldNames.
            ApplyPositionQuantity(account, PositionFieldNames);
        }
    }

    private void ApplyPositionQuantity(JsonElement account, params string[][] quantityNames)
    {
        // The id may appear under any of three candidate field names; entries with no id, or an id
        // of zero or below, are skipped entirely.
        var positionId = ReadOptionalLong(account, new[] { Resources.Messages.DG(), Resources.Messages.Dg(), Resources.Messages.DH() });
        if (!positionId.HasValue || positionId.GetValueOrDefault() <= 0L)
        {
            return;
        }

        foreach (var names in quantityNames)
        {
            // A new clamp for each name group keeps the value captured for one group from carrying
            // into the next.
            var clamp = new MinimumQuantityClamp();
            var quantity = ReadRequiredDecimal(account, names);
            // Missing and zero quantities are skipped, so a zero never reaches the map.
            if (!quantity.HasValue || quantity.Value == decimal.Zero)
            {
                continue;
            }

            // The absolute value is taken first, so quantities of -2.5 and 2.5 give the same
            // stored figure.
            clamp.MinimumQuantity = GetDecimalPlaces(Math.Abs(quantity.Value));
            // A new position id stores the figure directly; an existing id goes through
            // clamp.ClampToMinimum instead.
            positionQuantities.AddOrUpdate(positionId.Value, clamp.MinimumQuantity, clamp.ClampToMinimum);
        }
    }

    private string BuildCookieHeader()
    {
        // Cookies are looked up by URI, so without a base address there is nothing to match.
        if (httpClient.BaseAddress == null)
        {
            return null;
        }

        foreach (Cookie cookie in cookieContainer.GetCookies(httpClient.BaseAddress))
        {
            // The first cookie whose name matches case-insensitively and has a non-blank value
            // wins; later matches are ignored.
            if (string.Equals(cookie.Name, Resources.Messages.Dh(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(cookie.Value))
            {
                return cookie.Name + Resources.Messages.DI() + cookie.Value;
            }
        }

        return null;
    }

    private HttpClient CreateHttpClient(HttpMessageHandler suppliedHandler = null)
    {
        var baseUri = ParseBaseUrl(configuration.BaseUrl);
        // Insecure TLS is refused unless the base URL is a loopback address, and this check runs
        // before any handler is built.
        if (configuration.AllowInsecureTls && !IsLoopbackUri(baseUri))
        {
            throw new InvalidOperationException(Resources.Messages.Di());
        }

        // Redirects are turned off and the shared cookie container is attached, so cookies persist
        // across requests sent through this handler.
        var handler = new SocketsHttpHandler
        {
            CookieContainer = cookieContainer,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = false
        };
        if (configuration.AllowInsecureTls)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
        }

        // A supplied handler replaces the built one entirely, so the cookie, decompression,
        // redirect and TLS settings above do not apply to it.
        var client = new HttpClient(suppliedHandler ?? handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(30L)
        };
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Resources.Messages.DJ()));
        client.DefaultRequestHeaders.TryAddWithoutValidation(Resources.Messages.Dj(), Resources.Messages.DK());
        if (!string.IsNullOrWhiteSpace(configuration.AccessToken))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(Resources.Messages.Dk(), configuration.AccessToken);
        }

        if (!string.IsNullOrWhiteSpace(configuration.CsrfToken))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(Resources.Messages.DL(), configuration.CsrfToken);
        }

        if (!string.IsNullOrWhiteSpace(configuration.SessionCookie))
        {
            // The session cookie is stored against the base address in the shared container; a
            // supplied handler sees it only if it uses that same container.
            cookieContainer.SetCookies(client.BaseAddress, configuration.SessionCookie);
        }

        return client;
    }

    private void StopStream()
    {
        protectionLock.Wait();
        try
        {
            // Cancel is signalled before Dispose; the task is cleared but not awaited, so it may
            // still be finishing when this returns. Clearing both fields leaves them null for a
            // later start.
            ExecutionStreamCancellation?.Cancel();
            ExecutionStreamCancellation?.Dispose();
            ExecutionStreamCancellation = null;
            ExecutionStreamTask = null;
        }
        finally
        {
            protectionLock.Release();
        }
    }

    private void StopPolling()
    {
        // This takes marketDataLock, not the protectionLock that StopStream uses, so it only waits
        // for code holding marketDataLock.
        marketDataLock.Wait();
        try
        {
            PnlStreamCancellation?.Cancel();
            PnlStreamCancellation?.Dispose();
            PnlStreamCancellation = null;
            PnlStreamTask = null;
        }
        finally
        {
            marketDataLock.Release();
        }
    }
}
