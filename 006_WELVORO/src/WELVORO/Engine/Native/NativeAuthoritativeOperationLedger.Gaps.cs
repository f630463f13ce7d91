namespace WELVORO.Engine.Native;

/// <summary>
/// The ledger's prepare, begin-apply and complete-apply calls, over the entry points that
/// LedgerInterop declares.
/// </summary>
public sealed partial class NativeAuthoritativeOperationLedger
{
    /// <summary>Prepares an operation at the expected revision; the result carries the revision after it.</summary>
    public unsafe NativeAuthoritativeOperationPreparation Prepare(
        string operationId,
        long expectedRevision,
        byte[] preStateSha256,
        byte[] postStateSha256)
    {
        EnsureOpen();
        var identifier = EncodeAscii(operationId);
        RequireMatchingDigests(preStateSha256, postStateSha256, nameof(preStateSha256), nameof(postStateSha256));
        int disposition;
        long revision;
        fixed (byte* id = identifier)
        fixed (byte* pre = preStateSha256)
        fixed (byte* post = postStateSha256)
        {
            NativeEngine.ThrowOnError(LedgerInterop.WelvoroNativeAuthoritativeOperationPrepare(
                _handle, id, identifier.Length, expectedRevision, pre, post, &disposition, &revision));
        }

        return new NativeAuthoritativeOperationPreparation(
            (NativeAuthoritativeOperationState)disposition,
            expectedRevision,
            revision,
            preStateSha256.ToArray(),
            postStateSha256.ToArray());
    }

    /// <summary>Starts applying a prepared operation, or reports that it is already applied.</summary>
    public unsafe NativeAuthoritativeApplyDisposition BeginApply(string operationId, byte[] digestSha256)
    {
        EnsureOpen();
        var identifier = EncodeAscii(operationId);
        RequireDigest(digestSha256, nameof(digestSha256));
        int outcome;
        fixed (byte* id = identifier)
        fixed (byte* digest = digestSha256)
        {
            NativeEngine.ThrowOnError(LedgerInterop.WelvoroNativeAuthoritativeOperationBeginApply(
                _handle, id, identifier.Length, digest, &outcome));
        }

        return (NativeAuthoritativeApplyDisposition)outcome;
    }

    /// <summary>Completes an operation's apply at its expected post-state and returns the ledger revision.</summary>
    public unsafe long CompleteApply(string operationId, byte[] expectedPostStateSha256)
    {
        EnsureOpen();
        var identifier = EncodeAscii(operationId);
        RequireDigest(expectedPostStateSha256, nameof(expectedPostStateSha256));
        long revision;
        fixed (byte* id = identifier)
        fixed (byte* digest = expectedPostStateSha256)
        {
            NativeEngine.ThrowOnError(LedgerInterop.WelvoroNativeAuthoritativeOperationCompleteApply(
                _handle, id, identifier.Length, digest, &revision));
        }

        return revision;
    }
}
