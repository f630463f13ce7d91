/*
 * Chart drawings are kept in an in-memory dictionary keyed by id and saved as one JSON file, and
 * that file is read once at construction. PutAsync and DeleteAsync each take a lock on the
 * dictionary, compare timestamps so an older change never replaces a newer one, and then rewrite
 * the whole file before releasing the lock. A delete leaves a tombstone record, and Write drops
 * tombstones once they are more than TombstoneDays old. The file is replaced through a temporary
 * file and a move, so the old contents stay until the new ones are complete.
 */
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.Configuration;

namespace WELVORO.Api.Services
{
    public sealed partial class ChartDrawingSyncStore
    {
        private readonly string _folderPath;

        public ChartDrawingSyncStore(WelvoroConfiguration configuration, ILogger<ChartDrawingSyncStore> log, TimeProvider? time = null)
        {
            _log = log;
            _time = time ?? TimeProvider.System;
            _folderPath = configuration.ResolvePath(FolderName);
            _lockName = FilePath;
            // Every later change locks this same dictionary instance, so it must be assigned once
            // here and never swapped for another.
            _drawings = Read();
        }

        private string FilePath => Path.Combine(_folderPath, FileName);

        /// <summary>Saves the drawing unless the stored one is newer or the same.</summary>
        public Task<(ChartDrawingRecord Record, bool Changed)> PutAsync(string id, ChartDrawingPutRequest request, CancellationToken cancellationToken)
        {
            ValidateId(id);
            if (request.Drawing.ValueKind != JsonValueKind.Object)
                throw new ChartDrawingValidationException("Field 'drawing' must be a JSON object.");
            if (request.Drawing.GetRawText().Length > MaxDrawingBytes)
                throw new ChartDrawingValidationException($"A drawing holds at most {MaxDrawingBytes} bytes.");
            cancellationToken.ThrowIfCancellationRequested();
            lock (_drawings)
            {
                // A request without a timestamp takes the current time, so it wins over any stored
                // record whose time is not in the future.
                var at = request.UpdatedAtUtc ?? _time.GetUtcNow();
                if (_drawings.TryGetValue(id, out var existing))
                {
                    // A stored record at 10:00 refuses a put dated 09:59. A put with the same
                    // drawing text and scope as a live record also returns unchanged, so its
                    // UpdatedAtUtc is not moved forward. A put at the same or a later time revives
                    // a tombstone.
                    if (at < existing.UpdatedAtUtc
                        || (!existing.Deleted && existing.Scope == request.Scope && existing.Drawing?.GetRawText() == request.Drawing.GetRawText()))
                        return Task.FromResult((existing, false));
                }
                else if (_drawings.Count(d => !d.Value.Deleted) >= MaxDrawings)
                {
                    // The limit counts only live drawings and is checked only for a new id, so an
                    // existing id, tombstone included, can always be rewritten.
                    throw new ChartDrawingValidationException($"At most {MaxDrawings} drawings are kept.");
                }
                // Clone detaches the element from the request's JsonDocument, so the stored
                // drawing stays readable after the request is disposed.
                var record = new ChartDrawingRecord { Id = id, Scope = request.Scope, Drawing = request.Drawing.Clone(), UpdatedAtUtc = at };
                _drawings[id] = record;
                // Writing inside the lock keeps file writes in the same order as the in-memory
                // changes.
                Write();
                return Task.FromResult((record, true));
            }
        }

        /// <summary>
        /// Marks the drawing deleted. No drawing, or one in another scope, gives a null record; a
        /// drawing already deleted or changed after the given time is returned unchanged.
        /// </summary>
        public Task<(ChartDrawingRecord? Record, bool Deleted)> DeleteAsync(string id, DateTimeOffset? timestamp, string? scope, CancellationToken cancellationToken)
        {
            ValidateId(id);
            cancellationToken.ThrowIfCancellationRequested();
            lock (_drawings)
            {
                // A scope that does not match is answered like a missing id, while a null scope
                // matches any record.
                if (!_drawings.TryGetValue(id, out var existing) || (scope is not null && scope != existing.Scope))
                    return Task.FromResult<(ChartDrawingRecord?, bool)>((null, false));
                var at = timestamp ?? _time.GetUtcNow();
                // A second delete, or one dated before the last update, returns the stored record
                // with Deleted false and writes nothing.
                if (existing.Deleted || at < existing.UpdatedAtUtc)
                    return Task.FromResult<(ChartDrawingRecord?, bool)>((existing, false));
                // The tombstone keeps its id and scope and its time, so a later put dated earlier
                // than the delete is still refused.
                var tombstone = existing with { Drawing = null, Deleted = true, UpdatedAtUtc = at };
                _drawings[id] = tombstone;
                Write();
                return Task.FromResult<(ChartDrawingRecord?, bool)>((tombstone, true));
            }
        }

        private static void ValidateId(string id)
        {
            // For example, "a/b" is rejected for its slash, and an id of 129 characters is
            // rejected for its length.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 128
                || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
                throw new ChartDrawingValidationException("Drawing id must be 1-128 letters, digits, '-', '_' or '.'.");
        }

        /// <summary>Writes every drawing, dropping tombstones older than <see cref="TombstoneDays"/>.</summary>
        private void Write()
        {
            var cutoff = _time.GetUtcNow().AddDays(-TombstoneDays);
            // ToList copies the matches first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var old in _drawings.Values.Where(d => d.Deleted && d.UpdatedAtUtc < cutoff).ToList())
                _drawings.Remove(old.Id);
            Directory.CreateDirectory(_folderPath);
            var temporary = FilePath + ".tmp";
            // The list is serialized through the source-generated context, so ChartDrawingRecord
            // must stay registered there.
            File.WriteAllText(temporary, JsonSerializer.Serialize(_drawings.Values.ToList(), WelvoroJsonSerializerContext.Default.ListChartDrawingRecord));
            // The move with overwrite replaces the target in one step, so a failed write leaves
            // only the temporary file damaged.
            File.Move(temporary, FilePath, overwrite: true);
        }
    }
}
