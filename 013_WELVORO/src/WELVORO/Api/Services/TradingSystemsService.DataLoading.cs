/*
 * Holds default bar counts for a loading window and a lookback range.
 */
namespace WELVORO.Api.Services;
public sealed partial class TradingSystemsService
{
    private const int DefaultWindowBars = 6000;
    private const int DefaultLookbackBars = 20000;

}
