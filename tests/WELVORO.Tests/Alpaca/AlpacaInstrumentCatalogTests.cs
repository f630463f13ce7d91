using WELVORO.Alpaca;
using Xunit;

namespace WELVORO.Tests.Alpaca;

/// <summary>
/// The instrument catalog the data service keeps in the data folder, read the way the screener and
/// live trading read it: a missing file is an empty catalog, and a file that breaks the catalog's
/// rules is refused rather than read in part.
/// </summary>
public sealed class AlpacaInstrumentCatalogTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("alpaca-catalog-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static string Entry(string id, string symbol, string extra = "") =>
        $$"""{"AssetId":"{{id}}","AssetClass":"us_equity","Symbol":"{{symbol}}","Name":"{{symbol}} Inc","Exchange":"NASDAQ","Status":"active","Tradable":true,"Marginable":true,"Shortable":true,"EasyToBorrow":true,"Fractionable":false{{extra}}}""";

    [Fact]
    public void Saved_catalog_is_read_back_and_a_broken_one_is_refused()
    {
        Assert.Empty(AlpacaInstrumentCatalog.Read(folder));
        var path = AlpacaInstrumentCatalog.PathFor(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        File.WriteAllText(path, $"[{Entry("id-1", "AAPL")},{Entry("id-2", "MSFT")}]");
        Assert.Equal(["AAPL", "MSFT"], AlpacaInstrumentCatalog.Read(folder).Select(l => l.Symbol));

        // Symbols unique ignoring case, each property once, and an array at the top.
        foreach (var broken in new[]
        {
            $"[{Entry("id-1", "AAPL")},{Entry("id-2", "aapl")}]",
            $"[{Entry("id-1", "AAPL", ",\"Symbol\":\"MSFT\"")}]",
            $"{{\"items\":[{Entry("id-1", "AAPL")}]}}",
        })
        {
            File.WriteAllText(path, broken);
            Assert.Throws<InvalidDataException>(() => AlpacaInstrumentCatalog.Read(folder));
        }
    }
}
