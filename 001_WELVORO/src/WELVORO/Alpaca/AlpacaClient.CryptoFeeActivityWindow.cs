/*
 * Fails when fetching the last seven days of crypto fee activities returns exactly 2000 entries.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    private async Task EnsureCryptoFeeActivityWindowAsync(CancellationToken cancellationToken)
    {
        DateTime now = utcClock();
        now = now.ToUniversalTime();
        DateTime end = now.AddSeconds(1D);

        // The window runs from end minus seven days to end, in Unix milliseconds; at 12:00:00 UTC
        // it covers 12:00:01 seven days earlier up to 12:00:01 today.
        var activities = await GetCryptoFeeActivitiesAsync(new DateTimeOffset(end.AddDays(-7D)).ToUnixTimeMilliseconds(), new DateTimeOffset(end).ToUnixTimeMilliseconds(), 2000, cancellationToken).ConfigureAwait(false);

        if (activities.Count != 2000)
            return;
        throw new AlpacaApiException(Resources.Messages.Le(), default(HttpStatusCode?), null);
    }
}
