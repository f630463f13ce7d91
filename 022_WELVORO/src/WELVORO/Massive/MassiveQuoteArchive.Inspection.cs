/*
 * Verifies and inspects quote archives described by a manifest. A stored manifest is deserialized,
 * reloaded through LoadManifestAsync, and each of its block files is checked on disk by existence
 * and byte length. Digests check the stored bytes against the manifest's SHA-256 before hashing
 * them with its generation. Selection checks look through day blocks for ticks inside a time
 * window.
 */
using System. Collections. Generic;
using System. IO;
using System. Linq;
using System. Text. Json;
using System. Threading;
using System. Threading. Tasks;
using WELVORO. Massive.Models;
namespace WELVORO. Massive;
public static partial class MassiveQuoteArchive
{
  internal static async Task<string> ComputeArchiveDigestAsync(string directory, ArchiveManifest manifest, CancellationToken cancellationToken)
  {
    byte[] bytes = await ReadAllBytesAsync(Path.Combine(directory, Resources.Messages.KP()), cancellationToken).ConfigureAwait(false);
    // A content mismatch throws before any hashing, so a digest is only produced for bytes that
    // match the manifest.
    if (ComputeSha256Hex(bytes) != manifest.ContentSha256)
      throw new InvalidDataException(Resources.Messages.QW());
    return await HashBytesAsync(directory, manifest.Generation, bytes, cancellationToken).ConfigureAwait(false);
  }

  public static async Task<Summary> InspectAsync(string path, CancellationToken cancellationToken)
  {
    byte[] bytes = await ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    ArchiveManifest stored = JsonSerializer.Deserialize<ArchiveManifest>(bytes, JsonOptions) ?? throw new InvalidDataException(Resources.Messages.Qw());
    // The deserialized copy only supplies the symbol and start time, and the reloaded manifest is
    // what gets checked.
    ArchiveManifest manifest = await LoadManifestAsync(path, stored.Symbol, stored.StartUtc, true, cancellationToken).ConfigureAwait(false);
    string directoryName = Path.GetDirectoryName(Path.GetFullPath(path));
    foreach (ArchiveBlock block in manifest.Blocks)
    {
      if (!File.Exists(Path.Combine(directoryName, block.Path)))
        throw new InvalidDataException(Resources.Messages.QX());
      // Blocks resolve against the manifest's own directory, and a size differing from block.Bytes
      // counts as corrupt even when the file exists.
      if (new FileInfo(Path.Combine(directoryName, block.Path)).Length != block.Bytes)
        throw new InvalidDataException(Resources.Messages.QX());
    }
    return BuildSummary(manifest);
  }

  private static async Task<bool> CheckSelectionAsync(string directory, string symbol, SourceReceipt receipt, List<DayEntry> days, SelectionWindow window, CancellationToken cancellationToken)
  {
    SipTimeFilter filter = new SipTimeFilter();
    filter.MinNanoseconds = ToUnixNanoseconds(window.StartUtc);
    filter.MaxNanoseconds = ToUnixNanoseconds(window.EndUtc);
    foreach (DayEntry day in days)
    {
      foreach (ArchiveBlock block in day.Blocks)
      {
        // Only blocks that came from this receipt's source object, matched by both hash and key,
        // can satisfy the selection.
        if (block.SourceSha256 != receipt.Sha256)
          continue;
        if (block.SourceObjectKey != receipt.ObjectKey)
          continue;
        if (block.Records == 0)
          continue;
        // With a window of 100 to 200, a block spanning 150 to 250 overlaps but is not contained,
        // so its ticks are read.
        if (block.LastNs < filter.MinNanoseconds || block.FirstNs >= filter.MaxNanoseconds)
          continue;
        // A block lying wholly inside the window proves a match without reading its ticks.
        if (block.FirstNs >= filter.MinNanoseconds && block.LastNs < filter.MaxNanoseconds)
          return true;
        List<MassiveQuoteTick> ticks = await ReadTicksAsync(BuildArchivePath(Path.Combine(directory, Resources.Messages.dk()), symbol, day.Day), block, symbol, cancellationToken).ConfigureAwait(false);
        if (ticks.Any(filter.InSipRange))
          return true;
      }
    }
    return false;
  }

  internal static async Task<string> ComputeManifestKeyAsync(string path, ArchiveManifest manifest, CancellationToken cancellationToken)
  {
    // Complete is set before serializing, so the hash covers the finished form, and the caller's
    // manifest is changed.
    manifest.Complete = true;
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
    string result = await HashBytesAsync(path, manifest.Generation, bytes, cancellationToken).ConfigureAwait(false);
    // These fields are assigned after serialization, so the hashed bytes still carry their earlier
    // values.
    manifest.ContentSha256 = ComputeSha256Hex(bytes);
    manifest.ManifestBytes = bytes.Length;
    return result;
  }
}
