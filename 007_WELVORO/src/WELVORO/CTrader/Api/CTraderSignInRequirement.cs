namespace WELVORO.CTrader.Api
{
    /// <summary>
    /// Per-account marker that the OAuth token for this cTrader account is
    /// expired and can only be replaced by a fresh interactive sign-in. Once
    /// this exists for an account every further connect attempt short-circuits
    /// — no token call, no socket — so a batch spin-up stops re-running the
    /// whole chain with the same dead token (which is what spams cTrader with
    /// rate-limit errors and never gets anyone signed back in). Cleared on a
    /// successful interactive sign-in.
    /// </summary>
    public sealed record CTraderSignInRequirement
    {
        /// <summary>The credential bundle the requirement applies to — the deliberate key.</summary>
        public required string CredentialsFileName { get; init; }
        /// <summary>First cTrader account id seen on the bundle's token list (informational; not part of the key).</summary>
        public required long CredentialCacheAccountId { get; init; }
        /// <summary>
        /// Profile (user) id that owns the account this requirement belongs to.
        /// Distinguishes sister profiles that share an application/bundle — e.g.
        /// a 2FA Admin profile and a token-only Admin1 profile over the same
        /// client app — so a requirement recorded against one no longer suppresses
        /// connects on the other. <c>null</c> for requirements recorded before
        /// this was captured (no visible credentials account), which fall back to
        /// bundle-only or OAuth-identity matching.
        /// </summary>
        public string? CredentialProfileId { get; init; }
        /// <summary>The cTraderId account the sign-in is needed for (informational).</summary>
        public required long AccountId { get; init; }
        /// <summary>Demo or live (informational; used by the UI copy).</summary>
        public required bool IsDemo { get; init; }
        /// <summary>
        /// Mark sets this from DateTime.UtcNow. Neither Read nor FindBlocking looks at it, so it
        /// plays no part in whether a connect is blocked; it only records when the rejection was
        /// seen.
        /// </summary>
        public required DateTime DetectedAtUtc { get; init; }
        /// <summary>Short human-readable reason (e.g. "invalid_grant").</summary>
        public required string Reason { get; init; }
        /// <summary>
        /// Fingerprint of the refresh token that was rejected. Bounds the
        /// requirement's lifetime: the moment a different refresh token is
        /// stored for the bundle (an interactive sign-in, or a profile whose
        /// refresh token is fresh) the token-refresh path ignores the stale
        /// requirement even if the 30-minute snapshot cache hasn't expired yet.
        /// </summary>
        public required string RefreshTokenFingerprint { get; init; }
    }
}
