namespace WELVORO.Api.Services;

public partial class OptimizationResultSerializer
{
    private sealed partial class ArtifactSession
    {
        private readonly object syncRoot = new();
        /// <summary>Hash of each artifact written in this session, by artifact key.</summary>
        private readonly Dictionary<string, string> PersistedArtifactHashes = new(StringComparer.Ordinal);
        /// <summary>Compression of each artifact written in this session, by artifact key.</summary>
        private readonly Dictionary<string, string> ArtifactCompressions = new(StringComparer.Ordinal);

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (isDisposed) return;
                isDisposed = true;
                connection?.Dispose();
                connection = null;
            }
        }
    }
}
