/*
 * Disposing a file session passes its output path to DeleteFileIfExists.
 */
using System;

namespace WELVORO.Massive;

public sealed partial class MassiveDataWriter
{
    internal sealed partial class MassiveFileSession : IDisposable
    {
        /// <summary>
        /// No disposed flag is kept, so each call repeats the helper call.
        /// </summary>
        public void Dispose()
        {
            MassiveDataWriter.DeleteFileIfExists(this.outputPath);
        }
    }
}
