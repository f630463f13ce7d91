/*
 * Builds, for each symbol, the runs of consecutive archived days on which it had no selected
 * records, using daily receipt files and the cohort's trading windows. Receipts are read in
 * ordinal file-name order, and each becomes a day with a completeness mark, a UTC range and
 * per-symbol record counts. Each symbol then walks those days, collecting zero-record dates and
 * handing them to EmitZeroTradeRun whenever an incomplete day, a calendar gap, a traded day or the
 * end of the list breaks the sequence.
 */
using System.Globalization;
using System.Text.Json;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
   private static async Task<IReadOnlyList<MassiveZeroTradeRun>> LoadZeroTradeRunsAsync(int minimumRunDays,string archiveRoot,CancellationToken cancellationToken)
   {
      // A run must span at least one day, so zero or negative values are rejected before any file
      // is read.
      if(minimumRunDays<1)
         throw new ArgumentOutOfRangeException(Resources.Messages.KU());
      var cohort=JsonSerializer.Deserialize<MassiveArchiveCohort>(await File.ReadAllBytesAsync(Path.Combine(archiveRoot,Resources.Messages.Ki()),cancellationToken).ConfigureAwait(false),jsonOptions)??throw new InvalidDataException(Resources.Messages.Ku());
      var index=await LoadCohortAsync(archiveRoot,cancellationToken).ConfigureAwait(false);
      var days=new List<(DateOnly Date,bool Complete,DateTime FromUtc,DateTime ToUtc,IReadOnlyDictionary<string,long> SymbolRecords)>();
      string receiptDirectory=Path.Combine(archiveRoot,Resources.Messages.bk());
      if(Directory.Exists(receiptDirectory))
      {
         foreach(string receiptPath in Directory.EnumerateFiles(receiptDirectory,Resources.Messages.KV()).Order(StringComparer.Ordinal))
         {
            cancellationToken.ThrowIfCancellationRequested();
            // Files whose names do not parse as a date are skipped instead of failing the load.
            if(!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(receiptPath),Resources.Messages.W(),CultureInfo.InvariantCulture,DateTimeStyles.None,out var date))
               continue;
            var receipt=JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(await File.ReadAllBytesAsync(receiptPath,cancellationToken).ConfigureAwait(false),jsonOptions)??throw new InvalidDataException(Resources.Messages.Kv());
            // A day counts as complete if its source key has this prefix or it selected any
            // record.
            bool complete=receipt.Source.ObjectKey.StartsWith(Resources.Messages.KW(),StringComparison.Ordinal)||receipt.SelectedRecords>0L;
            var (fromUtc,toUtc)=GetDayRange(date.ToDateTime(TimeOnly.MinValue,DateTimeKind.Utc),Resources.Messages.bk());
            days.Add((date,complete,fromUtc,toUtc,receipt.SelectedSymbolRecords));
         }
      }
      var runs=new List<MassiveZeroTradeRun>();
      foreach(var group in cohort.Windows.GroupBy(window=>window.Symbol,StringComparer.Ordinal).OrderBy(symbolGroup=>symbolGroup.Key,StringComparer.Ordinal))
      {
         string symbol=group.Key;
         var dates=new List<(DateOnly Date,bool Flagged)>();
         DateOnly? lastDate=null;
         foreach(var day in days)
         {
            if(!day.Complete)
            {
               EmitZeroTradeRun(false,minimumRunDays,runs,symbol,dates);
               continue;
            }
            // Days that no window of this symbol overlaps are ignored and do not count as gaps.
            if(!group.Any(window=>window.FromUtc<day.ToUtc&&window.ToUtc>day.FromUtc))
               continue;
            // lastDate only tracks days that passed the window check, so days 3 and 5 with day 4
            // skipped still break the run.
            if(lastDate.HasValue&&day.Date!=lastDate.GetValueOrDefault().AddDays(1))
               EmitZeroTradeRun(true,minimumRunDays,runs,symbol,dates);
            lastDate=day.Date;
            // A symbol missing from the counts is treated as zero. The flag is false when no index
            // was loaded.
            if(day.SymbolRecords.GetValueOrDefault(symbol)==0L)
               dates.Add((day.Date,index?.FindInterval(symbol,Resources.Messages.bk(),day.FromUtc,day.ToUtc)!=null));
            else
               EmitZeroTradeRun(false,minimumRunDays,runs,symbol,dates);
         }
         EmitZeroTradeRun(true,minimumRunDays,runs,symbol,dates);
      }
      return runs;
   }
}
