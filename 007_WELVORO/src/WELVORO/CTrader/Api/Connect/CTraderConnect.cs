/*
 * Defines connect-mode constants, a shared authority reference and a coded IOException. Callers
 * detect connect mode from the client secret, then obtain the authority via RequireAuthority,
 * which throws a BUNDLE_INVALID exception when none is set.
 */
using System;
using System.IO;
using System.Threading;

namespace WELVORO.CTrader.Api.Connect;

/// <summary>Connect-mode settings and the shared execution authority.</summary>
public static class CTraderConnect
{
	internal const string PromptPlaceholder = "synovik-connect-prompt";
	public const string SecretPlaceholder = "synovik-connect", ConnectPath = "/api/ctrader/connect", TokenPath = "/api/ctrader/token";
	public const int ProtocolVersion = 1, ColdAcquisitionAttempts = 3;
	public static readonly TimeSpan ColdAttemptTimeout = TimeSpan.FromSeconds(30);
	public static readonly TimeSpan AdmissionWindow = TimeSpan.FromMinutes(1), AdmissionClockAllowance = TimeSpan.FromSeconds(1);
	/// <summary>
	/// Worst case: each attempt's timeout plus an admission window and clock allowance between
	/// attempts, so 3×30s + 2×61s = 212s.
	/// </summary>
	public static readonly TimeSpan ColdAcquisitionTimeout = (ColdAcquisitionAttempts * ColdAttemptTimeout) + ((ColdAcquisitionAttempts - 1) * (AdmissionWindow + AdmissionClockAllowance));
	static ICTraderConnectAuthority authority;
	/// <summary>
	/// Volatile access lets a value set on one thread be seen by others without a lock.
	/// </summary>
	public static ICTraderConnectAuthority Authority { get => Volatile.Read(ref authority); set => Volatile.Write(ref authority, value); }
	/// <summary>
	/// A null secret trims to null and compares false; surrounding whitespace is ignored but case
	/// is not.
	/// </summary>
	public static bool UsesConnectService(string? clientSecret) => string.Equals(clientSecret?.Trim(), SecretPlaceholder, StringComparison.Ordinal);
	internal static ICTraderConnectAuthority RequireAuthority() => Authority ?? throw new CTraderConnectException("BUNDLE_INVALID", $"{PromptPlaceholder}: cTrader Connect authority unavailable.");
}
public sealed record CTraderConnectCredential(string InstallationId, string Credential);
/// <summary>Connect failure carrying a stable code.</summary>
public sealed class CTraderConnectException : IOException
{
	private readonly string code;

	public CTraderConnectException(string code, string message) : base(message)
	{
		this.code = code;
	}

	public CTraderConnectException(string code, string message, Exception innerException) : base(message, innerException)
	{
		this.code = code;
	}

	public string Code => code;
}
