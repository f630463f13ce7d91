/*
 * Drives the running API over HTTP: a theory posts malformed download bodies and expects a 400
 * with an exact error text, and a fact seeds a local instrument catalog file and then reads the
 * job status and security-master status routes. Each test starts its own host through
 * ApiHost.StartAsync and disposes it on exit, so cases share no jobs or data folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ApiData;

public sealed class AlpacaDataTests
{
    // The download route refuses a request before any job starts; a request that passes goes on to
    // the credential profile, which stops at the hidden Localization.Messages table.
    [Theory]
    [InlineData("""{"symbols":[],"resolution":"Daily","fromDate":"2025-01-01","toDate":"2025-02-01"}""", "Symbols must not be empty.")]
    [InlineData("""{"symbols":["AAPL","MSFT"],"resolution":"Weekly","fromDate":"2025-01-01","toDate":"2025-02-01"}""", "Invalid resolution 'Weekly'.")]
    [InlineData("""{"symbols":["AAPL"],"resolution":"Daily","maxDegreeOfParallelism":5,"fromDate":"2025-01-01","toDate":"2025-02-01"}""", "MaxDegreeOfParallelism must be between 1 and 4 (Alpaca rate limit).")]
    [InlineData("""{"symbols":["AAPL"],"resolution":"Daily","fromDate":"2025-02-01","toDate":"2025-01-01"}""", "FromDate and ToDate are required, and ToDate must be on or after FromDate.")]
    public async Task Download_refuses_a_request_it_cannot_run(string body, string error)
    {
        await using var api = await ApiHost.StartAsync();

        using var response = await api.Http.PostAsync("/api/alpaca/download", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The error text is compared character for character, so rewording a validation message on
        // the server breaks the matching InlineData row.
        Assert.Equal(error, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    // An unknown job id is not found, and the security master status counts the local catalog.
    [Fact]
    public async Task Status_routes_read_the_jobs_and_the_local_catalog()
    {
        await using var api = await ApiHost.StartAsync();
        Directory.CreateDirectory(Path.Combine(api.DataFolder, "instruments"));
        // The host is already running when this file is written, and the count of 2 shows the
        // route reads the catalog after startup; two entries give two symbols.
        await File.WriteAllTextAsync(Path.Combine(api.DataFolder, "instruments", "alpaca.json"), """[{"symbol":"AAPL"},{"symbol":"MSFT"}]""");

        // No job with this id was ever started, so the status route answers 404.
        using var missing = await api.Http.GetAsync("/api/alpaca/download/alpaca-none");
        var status = await api.Http.GetFromJsonAsync<JsonElement>("/api/alpaca/security-master");

        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.True(status.GetProperty("accepted").GetBoolean());
        Assert.Equal(2, status.GetProperty("counts").GetProperty("symbols").GetInt32());
    }
}
