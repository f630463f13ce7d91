/*
 * Lists the three units a swap calculation can use: pips, percentage, points.
 */
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Engine.Portfolio;

public enum SwapCalculationType
{
    Pips,
    Percentage,
    Points
}
