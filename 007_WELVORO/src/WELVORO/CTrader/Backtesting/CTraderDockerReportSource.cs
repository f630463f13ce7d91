/*
 * Enumerates report sources; the only member is an embedded HTML report.
 */
using System.Security.Cryptography;

namespace WELVORO.CTrader.Backtesting;

public enum CTraderDockerReportSource
{
    EmbeddedHtml
}
