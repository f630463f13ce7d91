/*
 * Reads a gzip-compressed UTF-8 CSV of trades and groups the rows whose symbol is in the requested
 * set into per-symbol tick lists. The header line becomes a column layout that indexes every later
 * row. Each kept row is split, its field count is checked, its timestamp is parsed against
 * wantedLastModified, and it is built into a tick; only ticks that pass the validity filter are
 * appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using WELVORO.Massive.Models;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private static async Task<Dictionary<string, List<MassiveTradeTick>>> GetTradeTicksBySymbolAsync(
            string path,
            IReadOnlySet<string> symbols,
            DateTime wantedLastModified,
            CancellationToken cancel)
        {
            // Keys compare ordinally, so symbols match case-sensitively.
            var result = new Dictionary<string, List<MassiveTradeTick>>(StringComparer.Ordinal);

            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using var gzip = new GZipStream(fs, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);

            var line = await reader.ReadLineAsync(cancel).ConfigureAwait(false);
            // An empty file or a blank header yields an empty dictionary rather than an error.
            if (string.IsNullOrWhiteSpace(line))
                return result;

            var header = BuildColumnLayout(line);

            if (header.Symbol < 0)
                throw new InvalidDataException("CSV header does not contain Symbol column.");

            while ((line = await reader.ReadLineAsync(cancel).ConfigureAwait(false)) != null)
            {
                cancel.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // When the symbol is the first column, rows for other symbols are dropped using
                // only the text before the first comma, which skips the full CSV split. A row with
                // no comma, or with a leading comma, falls through to the full path.
                if (header.Symbol == 0)
                {
                    var comma = line.IndexOf(',');
                    if (comma > 0)
                    {
                        var firstField = line.Substring(0, comma).Trim().Trim('"');
                        if (!symbols.Contains(firstField))
                            continue;
                    }
                }

                var cols = SplitCsvFields(line);
                ValidateFieldCount(cols, header.ExpectedColumnCount, line);

                // Rows too short to reach the Symbol position are skipped.
                if (header.Symbol >= cols.Count)
                    continue;

                var symbol = cols[header.Symbol].Trim();
                if (!symbols.Contains(symbol))
                    continue;

                var ts = ParseDateField(cols, header.Sip, Resources.Messages.bx(), wantedLastModified, Resources.Messages.bk());

                var tick = ParseTradeTick(cols, header, symbol, ts);

                if (!IsValidTrade(tick))
                    continue;

                // A symbol's list is created with its first valid tick, so symbols with no valid
                // ticks never get a key.
                if (!result.TryGetValue(symbol, out var list))
                    result[symbol] = list = new List<MassiveTradeTick>();

                list.Add(tick);
            }

            return result;
        }
    }
}
