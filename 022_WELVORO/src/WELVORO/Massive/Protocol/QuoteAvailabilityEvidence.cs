namespace WELVORO.Massive.Protocol.Massive;

/// <summary>
/// The two values a cohort window's QuoteAvailability may hold. "Available" is the window's
/// default; an unavailable window also carries its UnavailableReason.
/// </summary>
internal static class QuoteAvailabilityEvidence
{
    internal const string Yes = "Available";
    internal const string No = "Unavailable";
}
