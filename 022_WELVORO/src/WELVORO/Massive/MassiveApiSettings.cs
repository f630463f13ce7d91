namespace WELVORO.Massive;

/// <summary>REST paths of the Massive API.</summary>
internal static class MassiveApiSettings
{
    /// <summary>The trades endpoint; the escaped ticker follows.</summary>
    internal static string V3TradesPrefix => Resources.Messages.kB();
}
