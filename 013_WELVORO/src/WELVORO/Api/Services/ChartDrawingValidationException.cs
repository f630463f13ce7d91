namespace WELVORO.Api.Services
{
    /// <summary>A drawing id or body that the chart-drawing store refuses.</summary>
    public sealed class ChartDrawingValidationException(string message) : Exception(message);
}
