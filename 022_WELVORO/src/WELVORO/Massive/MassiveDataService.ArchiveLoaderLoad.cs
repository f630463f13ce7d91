/*
 * Loads a cached archive by key and returns it as is unless it is already complete; a complete
 * archive must pass a coverage check of its retained proof, and one that fails is disposed and
 * replaced by an archive fetched under a key built from its source receipt hash.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private sealed partial class SourceArchiveLoader
        {
            public async Task<global::Archive.ArchiveLoader> LoadArchiveAsync(string key)
            {
                global::Archive.ArchiveLoader archive = await FetchArchiveAsync(key).ConfigureAwait(false);
                if (!archive.IsAlreadyComplete)
                {
                    return archive;
                }

                ArchiveManifest proof = archive.RetainedNewestFirstProof;
                try
                {
                    if (await ValidateCoverageAsync(proof, Sources, Manifest, SourceKey, Cancellation).ConfigureAwait(false))
                    {
                        return archive;
                    }

                    // Coverage failed, so the receipt hash becomes the Version used below to build
                    // the replacement key.
                    Version = archive.RetainedSourceReceipt.Sha256;
                }
                catch
                {
                    // Disposing before rethrowing keeps a failed archive from leaking.
                    await archive.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                await archive.DisposeAsync().ConfigureAwait(false);

                // When set, null is returned instead of fetching a replacement.
                if (HasCompleted)
                {
                    return null;
                }

                global::Archive.ArchiveLoader latest = await FetchArchiveAsync(BuildCacheKey(Version)).ConfigureAwait(false);
                ArchiveManifest latestProof = latest.RetainedNewestFirstProof;
                // A missing proof leaves nothing to validate, so the archive is returned
                // unchecked.
                if (latestProof == null)
                {
                    return latest;
                }

                try
                {
                    if (!await ValidateCoverageAsync(latestProof, Sources, Manifest, SourceKey, Cancellation).ConfigureAwait(false))
                    {
                        throw new InvalidDataException(Resources.Messages.ArchiveProofInvalid());
                    }

                    return latest;
                }
                catch
                {
                    // This also disposes the archive when the invalid-proof exception above is
                    // thrown.
                    await latest.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
        }
    }
}
