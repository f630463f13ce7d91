// Purpose: Represent deterministic authoritative-operation ledger contracts through the native ABI.
// Owns: ABI-facing ledger operation state and apply disposition enums.

namespace WELVORO.Engine.Native;

/// <summary>
/// Starts at 1, so a zeroed state is neither Prepared nor Applied.
/// </summary>
public enum NativeAuthoritativeOperationState
{
    Prepared = 1,
    Applied = 2
}

public enum NativeAuthoritativeApplyDisposition
{
    ApplyRequired = 1,
    AlreadyApplied = 2,
    /// <summary>The apply was required and has begun: the name the coordinator reads.</summary>
    Started = ApplyRequired
}
