/*
 * Checks where the broker data service keeps its local history archives and the identity it uses
 * to key history coverage. Each run uses a fresh temporary folder, so no archive exists and no
 * coverage can be verified.
 */
using WELVORO.Core.Models;
using WELVORO.InteractiveBrokers;
using Xunit;

namespace WELVORO.Tests.InteractiveBrokers;

public class HistoryCoverageTests
{
    /// <summary>
    /// A demo configuration on a loopback base address; only the account code and the archive
    /// folder vary between services.
    /// </summary>
    private static InteractiveBrokersDataService Service(string account, string folder) => new(
        new InteractiveBrokersConfiguration { BaseUrl = "https://127.0.0.1:5000/v1/api/", AccountCode = account, IsDemo = true }, folder);

    [Fact]
    public void History_without_an_archive_is_unverified_and_its_coverage_identity_hashes_the_account()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ib-history-" + Guid.NewGuid().ToString("N"));
        using var service = Service("DU1234567", folder);
        var from = new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc);

        Assert.False(service.HasVerifiedHistoryCoverage("EURUSD", Timeframe.Daily, from, from.AddDays(5)));
        // Daily history maps to forex, iv1 and D1 subfolders under the archive folder, with a
        // lowercased symbol file name.
        Assert.Equal(Path.Combine(folder, "forex", "iv1", "D1", "eurusd.csv"), service.GetHistoryArchivePath("EURUSD", Timeframe.Daily));

        var identity = service.GetHistoryCoverageIdentity("EURUSD", Timeframe.Minute);
        // The data basis joins the base address without its trailing slash, the data kind, the bar
        // basis and the demo flag, separated by pipes.
        Assert.Equal(("EURUSD", "Minute_1", "https://127.0.0.1:5000/v1/api|historical|trade_or_quote|True"),
            (identity.Instrument, identity.Resolution, identity.DataBasis));
        // The account part is derived from the account code without containing it, and two account
        // codes give different values.
        Assert.DoesNotContain("DU1234567", identity.Account);
        using var other = Service("DU7654321", folder);
        Assert.NotEqual(identity.Account, other.GetHistoryCoverageIdentity("EURUSD", Timeframe.Minute).Account);
        // Hourly bars have no archive path, so asking for one throws.
        Assert.Throws<NotSupportedException>(() => service.GetHistoryArchivePath("EURUSD", Timeframe.Hour));
    }
}
