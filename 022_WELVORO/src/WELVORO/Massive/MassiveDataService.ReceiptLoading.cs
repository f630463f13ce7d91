/*
 * Builds a receipt for one gzip-compressed CSV day file of a dataset by reading it once: the file
 * passes through an archive reader, a chunked decompressing stream and a strict UTF-8 line reader.
 * Each row is checked against the day's coverage window and its dataset's column rules while
 * record counts, per-symbol counts and the earliest and latest timestamps accumulate. The
 * receipt's Sha256 is read from the archive reader only after the decompressing stream is
 * completed.
 */
using System.Text;
using Messages = Resources.Messages;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private static async ValueTask<MassiveMarketArchiveReceipt> LoadReceiptAsync(
        string rutaGZ,
        string objeto,
        string dataset,
        DateTime diaUtc,
        CancellationToken c)
    {
        var recibo = new MassiveMarketArchiveReceipt
        {
            Dataset = dataset,
            DayUtc = diaUtc,
            ObjectKey = objeto,
            SourcePath = rutaGZ,
            StoredBytes = new FileInfo(rutaGZ).Length
        };

        // Item1 acts as the inclusive start and Item2 as the exclusive end, as the timestamp check
        // in the row loop shows.
        var cobertura = GetDayRange(diaUtc, dataset);
        recibo.DateBasis = IsSessionDataset(dataset) ? Messages.bL() : Messages.Dz();
        recibo.CoverageStartUtc = cobertura.Item1;
        recibo.CoverageEndUtc = cobertura.Item2;

        await using var fuenteGZip = OpenReadStream(rutaGZ);
        using var hashing = new Archive.ArchiveReader(fuenteGZip, recibo.StoredBytes, 0, null);
        using var gzip = new Archive.ChunkedStream(hashing);
        // The encoding throws on invalid UTF-8 instead of substituting characters, the buffer is 1
        // MiB, and leaveOpen lets the gzip stream's own using dispose it.
        using var lector = new StreamReader(gzip, new UTF8Encoding(false, true), true, 1 << 20, true);

        // An empty file yields a null header line and is rejected here.
        var cabecera = await lector.ReadLineAsync(c).ConfigureAwait(false)
            ?? throw new InvalidDataException(Messages.nk());

        var columnas = SplitCsvFields(cabecera);
        var índices = BuildHeaderIndex(columnas);
        var columnaSímbolo = GetRequiredColumnIndex(índices, Messages.Bw(), cabecera);

        var esTick = dataset == Messages.bk() || dataset == Messages.bI();
        var columnaTimestamp = GetRequiredColumnIndex(índices, esTick ? Messages.bx() : Messages.ms(), cabecera);

        var conSecuencia = dataset == Messages.Du() || dataset == Messages.mi();
        // The sequence column is optional; -1 turns off its per-row check.
        var columnaSecuencia = conSecuencia ? índices.GetValueOrDefault(Messages.Ci(), -1) : -1;

        // Required columns are checked against the header before any row, so a missing column
        // fails even for a file without data rows.
        if (dataset == Messages.bI())
        {
            foreach (var columna in new[] { Messages.dp(), Messages.dq(), Messages.dQ(), Messages.dR() })
                GetRequiredColumnIndex(índices, columna, cabecera);
        }

        if (dataset == Messages.bk())
        {
            foreach (var columna in new[] { Messages.CB(), Messages.CC(), Messages.Cc() })
                GetRequiredColumnIndex(índices, columna, cabecera);
        }

        // Only a decrease per symbol is rejected: A at 10, B at 5, then A at 10 passes, but a
        // later A at 9 throws.
        var últimoPorSímbolo = new Dictionary<string, long>(StringComparer.Ordinal);

        string? línea;
        while ((línea = await lector.ReadLineAsync(c).ConfigureAwait(false)) is not null)
        {
            c.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(línea)) continue;
            // The limit applies after ReadLineAsync has already returned the whole line.
            if (línea.Length > 1_048_576) throw new InvalidDataException(Messages.nL());

            var campos = SplitCsvFields(línea);
            ValidateFieldCount(campos, columnas.Count, línea);

            var símbolo = campos[columnaSímbolo].Trim();
            if (símbolo.Length == 0) throw new InvalidDataException(Messages.nl());

            var timestamp = ParsePositiveInt64Field(campos, columnaTimestamp, columnas[columnaTimestamp]);
            // Rows outside [start, end) of the coverage window, in Unix nanoseconds, reject the
            // whole file.
            if (timestamp < MassiveQuoteArchive.ToUnixNanoseconds(cobertura.Item1)
                || timestamp >= MassiveQuoteArchive.ToUnixNanoseconds(cobertura.Item2))
                throw new InvalidDataException(Messages.nM());

            if (últimoPorSímbolo.TryGetValue(símbolo, out var anterior) && timestamp < anterior)
                throw new InvalidDataException(Messages.nM());
            últimoPorSímbolo[símbolo] = timestamp;

            if (columnaSecuencia >= 0)
                ParseNonNegativeInt64Field(campos, columnaSecuencia);

            var columnasPrecio = dataset == Messages.bI()
                ? new[] { Messages.dp(), Messages.dq(), Messages.dQ(), Messages.dR() }
                : dataset == Messages.bk()
                    ? new[] { Messages.CB(), Messages.CC() }
                    : Array.Empty<string>();

            foreach (var columna in columnasPrecio)
            {
                var valor = campos[índices[columna]].Trim();
                // Blank price fields are skipped only for this dataset; for the other, a blank
                // reaches ParseDecimalField.
                if (dataset == Messages.bI() && valor.Length == 0) continue;
                if (ParseDecimalField(campos, índices[columna], columna) < decimal.Zero)
                    throw new InvalidDataException(Messages.nm());
            }

            recibo.Records++;
            // GetValueOrDefault gives 0 for a symbol seen for the first time.
            recibo.Symbols[símbolo] = recibo.Symbols.GetValueOrDefault(símbolo) + 1L;
            recibo.FirstNs = recibo.FirstNs.HasValue ? Math.Min(recibo.FirstNs.Value, timestamp) : timestamp;
            recibo.LastNs = recibo.LastNs.HasValue ? Math.Max(recibo.LastNs.Value, timestamp) : timestamp;
        }

        // Completion must run before the hash is copied below.
        await gzip.CompleteAsync(c).ConfigureAwait(false);

        recibo.Sha256 = hashing.Sha256;
        recibo.GzipValidationPolicy = Messages.bl();
        recibo.VerifiedAtUtc = DateTime.UtcNow;

        return recibo;
    }
}
