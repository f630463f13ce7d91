using System.Globalization;

namespace WELVORO.Api.Services;

public sealed partial class FactorRiskEdgarHoldingsProvider
{
    /// <summary>The provider asks the filings service at the address its client is given.</summary>
    public FactorRiskEdgarHoldingsProvider(HttpClient httpClient) => this.httpClient = httpClient;

    public void Dispose() => httpClient.Dispose();

    /// <summary>A filing index date, "yyyy-MM-dd"; any other text is invalid data.</summary>
    private static DateOnly ParseFilingDate(string? value)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : throw new InvalidDataException("Filing index date '" + value + "' is not a yyyy-MM-dd date.");
}
