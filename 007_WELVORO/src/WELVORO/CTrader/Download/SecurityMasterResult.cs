/*
 * Carries one result: a success flag, a symbol count, three path strings and optional error text.
 */
namespace WELVORO.CTrader.Download
{
    public sealed class SecurityMasterResult
    {
        /// <summary>
        /// Starts true, so a new instance reports success until set false.
        /// </summary>
        public bool Success { get; set; } = true;
        public int SymbolCount { get; set; }
        public string SymbolsPath { get; set; } = string.Empty;
        public string SwapsPath { get; set; } = string.Empty;
        public string SchedulePath { get; set; } = string.Empty;
        public string? Error { get; set; }
    }
}
