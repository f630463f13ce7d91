/*
 * Saves an archive manifest under a cross-process lock and reads files back. SaveAsync marks the
 * manifest complete, validates it and serializes it to UTF-8 JSON once. That payload is written
 * first to a per-generation file, then through WriteManifestAsync, but only when the manifest has
 * selection windows.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using App.Text;
using WELVORO.Core.Concurrency;
using WELVORO.Core.Diagnostics;
namespace WELVORO.Data.Loading
{
public static partial class CompactTradeArchive
{public static async Task SaveAsync(Manifest manifest, string directory, CancellationToken cancellationToken = default) {
// Complete is set before validation and serialization, so the saved payload always records true.
manifest.Complete=true; ValidateManifest(manifest);
byte[] manifestPayload = JsonSerializer.SerializeToUtf8Bytes(manifest,JsonOptions); string generationDirectory = Path.Combine(directory, manifest.Generation + StringTable.GetCachedString635());
using CrossProcessFileLock? formatLock = await AcquireLockAsync(directory, cancellationToken).ConfigureAwait(false);
// The lock stays held until SaveAsync returns, so both writes happen under it.
await WriteBytesAsync(generationDirectory, manifestPayload, cancellationToken).ConfigureAwait(false); if(GetSelectionWindowsOrDefault(manifest).Count==0)return;
await WriteManifestAsync(directory, manifest, manifestPayload, cancellationToken).ConfigureAwait(false);}
/// <summary>
/// An existing file is never overwritten: matching content is accepted as already written,
/// differing content throws InvalidDataException.
/// </summary>
private static async Task WriteBytesAsync(string path,byte[] bytes,CancellationToken token){if(File.Exists(path)){if(Hash(await ReadAllBytesAsync(path,token).ConfigureAwait(false))!=Hash(bytes))throw new InvalidDataException(StringTable.LoadText995());return;}
await WriteFileAtomicallyAsync(path,bytes,token).ConfigureAwait(false);}
/// <summary>
/// DecodeAsync only forwards to ReadBlockAsync.
/// </summary>
public static async Task<ExactColumnBlock.Decoded> DecodeAsync(string directory,Block block,CancellationToken cancellationToken=default)
=>await ReadBlockAsync(directory,block,cancellationToken).ConfigureAwait(false);private static async Task<byte[]> ReadAllBytesAsync(string path,CancellationToken token){await using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete,4096,true);using MemoryStream output=new();await stream.CopyToAsync(output,token).ConfigureAwait(false);return output.ToArray();}
}}
