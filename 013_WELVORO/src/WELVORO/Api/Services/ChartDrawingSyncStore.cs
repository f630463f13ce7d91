/*
 * Loads chart drawing records from a JSON file into a dictionary keyed by Id, treating a missing
 * or unreadable file as holding no records.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
namespace WELVORO.Api.Services
{
    public sealed partial class ChartDrawingSyncStore
    {
        public const string FolderName = "chart-drawings";
        public const string FileName = "drawings.json";
        public const int MaxDrawings = 20000;
        /// <summary>
        /// 64 * 1024 = 65,536 bytes.
        /// </summary>
        public const int MaxDrawingBytes = 64 * 1024;
        public const int TombstoneDays = 90;

        private readonly ILogger<ChartDrawingSyncStore> _log;
        private readonly TimeProvider _time;
        private readonly Dictionary<string, ChartDrawingRecord> _drawings;
        private readonly string _lockName;

        private Dictionary<string, ChartDrawingRecord> Read()
        {
            // Ordinal comparison makes Ids case-sensitive, so "a" and "A" are separate keys.
            var result = new Dictionary<string, ChartDrawingRecord>(StringComparer.Ordinal);
            if (!File.Exists(FilePath)) return result;
            try
            {
                // The whole text is parsed before the loop runs, so a parse or I/O failure leaves
                // result empty. A null list counts as empty, records with a null or empty Id are
                // skipped, and a repeated Id keeps the last record.
                foreach (var record in JsonSerializer.Deserialize(File.ReadAllText(FilePath), WelvoroJsonSerializerContext.Default.ListChartDrawingRecord) ?? [])
                    if (!string.IsNullOrEmpty(record.Id))
                        result[record.Id] = record;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { _log.LogError(ex, Localization.Messages.LS(), FilePath); }
            return result;
        }
    }
}
