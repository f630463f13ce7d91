namespace WELVORO.Engine.Native;

/// <summary>
/// Provides the state and revision information about the authoritative operation.
/// </summary>
/// <param name="State">The state of the operation.</param>
/// <param name="PreRevision">The sequential revision value before the operation.</param>
/// <param name="PostRevision">The sequential revision value after the operation.</param>
/// <param name="PreStateSha256">The SHA-256 value of the state before the operation.</param>
/// <param name="PostStateSha256">The SHA-256 value of the state after the operation.</param>
public readonly record struct NativeAuthoritativeOperationPreparation(
    NativeAuthoritativeOperationState State,
    long PreRevision,
    long PostRevision,
    byte[] PreStateSha256,
    byte[] PostStateSha256
);
