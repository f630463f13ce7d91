/*
 * Writes credential text to an owner-only file at path, flushes it through to disk, then moves it
 * over name; on any failure the file at path is deleted and the exception rethrown. The lease
 * holds a client and a purpose and runs its release callback once when disposed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Security;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private enum SpotSubscribeMode
    {
        Normal = 0,
        Replay = 1,
        Probe = 2,
        Confirm = 3,
        Unsubscribe = 4
    }

    private static async Task SeedCredentialsFileAsync(string name, string path, string text)
    {
        try
        {
            await using (FileStream stream = SensitivePathPermissions.CreateOwnerOnlyWriteFile(path, FileMode.CreateNew, FileOptions.WriteThrough | FileOptions.Asynchronous, 4096))
            {
                await using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                {
                    await writer.WriteAsync(text);
                    await writer.FlushAsync();
                    // The writer flush only reaches the stream; flushToDisk also asks the OS to
                    // persist its buffers before the move.
                    stream.Flush(flushToDisk: true);
                }
            }
            SensitivePathPermissions.RestrictFileIfExists(path);
            // With overwrite set, any existing file at name is replaced.
            File.Move(path, name, overwrite: true);
            SensitivePathPermissions.RestrictFileIfExists(name);
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}

public sealed class CTraderConnectionLease : IDisposable
{
    private Action release;
    private readonly CTraderClient client;
    private readonly CTraderConnectionPurpose purpose;

    public CTraderClient Client => client;
    public CTraderConnectionPurpose Purpose => purpose;

    internal CTraderConnectionLease(CTraderClient client, CTraderConnectionPurpose purpose, Action release)
    {
        this.client = client;
        this.purpose = purpose;
        this.release = release;
    }

    public void Dispose()
    {
        // Swapping in null atomically means only the first Dispose, even across threads, gets the
        // callback; later calls find null and do nothing.
        Interlocked.Exchange(ref this.release, null)?.Invoke();
    }
}
