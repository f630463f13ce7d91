/*
 * Wraps a native operation ledger behind a SafeHandle and turns native error codes into exceptions
 * through NativeEngine.ThrowOnError. Create checks the engine's capabilities, asks the native
 * library for a ledger handle and wraps it. Revision and RetainedOperationCount each read their
 * value from the native side on every access, after EnsureOpen has checked the handle. Static
 * helpers check identifier strings and SHA-256 digests before they are passed to native code.
 * LedgerInterop declares the native entry points, and Dispose releases the native ledger through
 * the handle.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WELVORO.Engine.Native;

public sealed partial class NativeAuthoritativeOperationLedger : IDisposable
{
    /// <summary>
    /// Every LibraryImport in LedgerInterop resolves its entry point from this library name.
    /// </summary>
    private const string LibraryName = "WELVORO.NativeEngine";

    /// <summary>
    /// Owns the native ledger and is passed straight into each interop call. It is readonly, so one
    /// instance wraps one native ledger for its whole life.
    /// </summary>
    private readonly LedgerHandle _handle;

    private NativeAuthoritativeOperationLedger(LedgerHandle handle)
    {
        _handle = handle;
    }

    public static unsafe NativeAuthoritativeOperationLedger Create()
    {
        // Both capability checks run before the native create call is made.
        NativeEngine.EnsureCapabilityLevel(1);
        NativeEngine.RequireCapability(
            NativeEngineCapabilities.AuthoritativeOperationLedger,
            nameof(NativeAuthoritativeOperationLedger)
        );

        // Starts at zero so that, if create leaves it unwritten, the wrapping handle reports
        // IsInvalid and later EnsureOpen calls throw.
        nint owner = 0;
        NativeEngine.ThrowOnError(
            LedgerInterop.WelvoroNativeAuthoritativeOperationLedgerCreate(&owner)
        );
        // The handle is wrapped only after ThrowOnError has returned for the create status.
        return new NativeAuthoritativeOperationLedger(
            new LedgerHandle(owner)
        );
    }

    public unsafe long Revision
    {
        get
        {
            EnsureOpen();
            // The native getter writes into this stack local through its address. The value is
            // returned only if the status passed ThrowOnError.
            long value;
            NativeEngine.ThrowOnError(
                LedgerInterop.WelvoroNativeAuthoritativeOperationGetRevision(
                    _handle,
                    &value
                )
            );
            return value;
        }
    }

    public unsafe int RetainedOperationCount
    {
        get
        {
            EnsureOpen();
            int value;
            NativeEngine.ThrowOnError(
                LedgerInterop.WelvoroNativeAuthoritativeOperationGetRetainedOperationCount(
                    _handle,
                    &value
                )
            );
            return value;
        }
    }

    public void Dispose() => _handle.Dispose();

    /// <summary>
    /// IsClosed covers a disposed ledger, and IsInvalid covers a zero native pointer. Either one
    /// makes the getters throw ObjectDisposedException.
    /// </summary>
    private void EnsureOpen()
    {
        if (_handle.IsClosed || _handle.IsInvalid)
            throw new ObjectDisposedException(nameof(NativeAuthoritativeOperationLedger));
    }

    /// <summary>
    /// Accepts 1 to 256 characters, each from '!' to '~', so it rejects spaces, control characters
    /// and non-ASCII. Because every character is then ASCII, the byte count equals the character
    /// count. For example, "op-7" gives 4 bytes, while "op 7" is rejected for its space.
    /// </summary>
    private static byte[] EncodeAscii(string value)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException("Value must not be empty.", nameof(value));
        if (value.Length > 256)
            throw new ArgumentException("Value is too large for the ledger edge.", nameof(value));
        if (value.Any(character => character < '!' || character > '~'))
            throw new ArgumentException(
                "Value must be printable ASCII without whitespace.",
                nameof(value)
            );
        return Encoding.ASCII.GetBytes(value);
    }

    private static void RequireDigest(ReadOnlySpan<byte> value, string parameterName)
    {
        // 32 bytes is the SHA-256 output size.
        if (value.Length != 32)
            throw new ArgumentException("SHA-256 digest must be exactly 32 bytes.", parameterName);
    }

    /// <summary>
    /// The pre length is checked first, then equality, then the post length. A 32-byte pre with a
    /// 31-byte post passes the equality test, since SequenceEqual is false for different lengths,
    /// and then fails on the post length.
    /// </summary>
    private static void RequireMatchingDigests(
        ReadOnlySpan<byte> pre,
        ReadOnlySpan<byte> post,
        string preParameterName,
        string postParameterName
    )
    {
        RequireDigest(pre, preParameterName);
        if (pre.SequenceEqual(post))
            throw new ArgumentException(
                "Pre and post digests must describe different states.",
                postParameterName
            );
        RequireDigest(post, postParameterName);
    }

    private sealed class LedgerHandle : SafeHandle
    {
        /// <summary>
        /// ownsHandle is true, so disposal or finalization calls ReleaseHandle once for a valid
        /// handle. Zero is used as the invalid value.
        /// </summary>
        public LedgerHandle(nint handle)
            : base(nint.Zero, ownsHandle: true)
        {
            SetHandle(handle);
        }

        /// <summary>
        /// When the handle is zero, SafeHandle skips ReleaseHandle, so destroy is never called with
        /// zero.
        /// </summary>
        public override bool IsInvalid => handle == nint.Zero;

        protected override bool ReleaseHandle()
        {
            // Destroy returns no status, so the release always reports success.
            LedgerInterop.WelvoroNativeAuthoritativeOperationLedgerDestroy(handle);
            return true;
        }
    }

    private static partial class LedgerInterop
    {
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_ledger_create")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationLedgerCreate(
            nint* handle
        );

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_ledger_destroy")]
        internal static partial void WelvoroNativeAuthoritativeOperationLedgerDestroy(nint handle);

        /// <summary>
        /// The identifier is passed as a pointer plus an explicit length, not as a terminated
        /// string. The digest pointers carry no length, which matches the 32-byte size
        /// RequireDigest enforces. ASCII bytes from EncodeAscii are valid UTF-8.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_prepare")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationPrepare(
            LedgerHandle handle,
            byte* operationIdentifierUtf8,
            int operationIdentifierUtf8Length,
            long expectedRevision,
            byte* preDigestSha256,
            byte* postDigestSha256,
            int* disposition,
            long* revision
        );

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_begin_apply")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationBeginApply(
            LedgerHandle handle,
            byte* operationIdentifierUtf8,
            int operationIdentifierUtf8Length,
            byte* postDigestSha256,
            int* outcome
        );

        /// <summary>
        /// Same shape as begin apply, but the post digest is passed as the expected one.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_recover_apply")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationRecoverApply(
            LedgerHandle handle,
            byte* operationIdentifierUtf8,
            int operationIdentifierUtf8Length,
            byte* expectedPostDigestSha256,
            int* outcome
        );

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_complete_apply")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationCompleteApply(
            LedgerHandle handle,
            byte* operationIdentifierUtf8,
            int operationIdentifierUtf8Length,
            byte* expectedPostDigestSha256,
            long* revision
        );

        /// <summary>
        /// Takes the same identifier, expected revision and digest pair as prepare, and reports the
        /// revision after replay.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_restore_applied")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationRestoreApplied(
            LedgerHandle handle,
            byte* operationIdentifierUtf8,
            int operationIdentifierUtf8Length,
            long expectedRevision,
            byte* preDigestSha256,
            byte* postDigestSha256,
            long* revisionAfterReplay
        );

        /// <summary>
        /// Takes only a revision and one checkpoint digest, with no operation identifier.
        /// </summary>
        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_restore_checkpoint")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationRestoreCheckpoint(
            LedgerHandle handle,
            long revision,
            byte* checkpointDigestSha256
        );

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_get_revision")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationGetRevision(
            LedgerHandle handle,
            long* revision
        );

        [LibraryImport(LibraryName, EntryPoint = "welvoro_native_authoritative_operation_get_retained_operation_count")]
        internal static unsafe partial NativeEngineError WelvoroNativeAuthoritativeOperationGetRetainedOperationCount(
            LedgerHandle handle,
            int* operationCount
        );
    }
}
