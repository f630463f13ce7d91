public partial class Program
{
    // Routes beside the ones the API's callers name: /api/algorithms/{jobId}/output, /api/plugins/...,
    // /api/native/execution-boundary/status and start.
    static partial void MapAlgorithmHandlers(WebApplication app)
    {
        app.MapGet("/api/algorithms", ListAlgorithmsAsync);
        app.MapGet("/api/algorithms/{algorithmId}/source", GetAlgorithmSourceAsync);
        app.MapPost("/api/algorithms/{name}/instruments/preview", PreviewInstrumentsAsync);
        app.MapGet("/api/plugins", ListPluginsAsync);
        app.MapPost("/api/native/execution-boundary/stop", StopBoundaryAsync);
    }
}
