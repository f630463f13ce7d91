namespace WELVORO.Licensing.Client;

/// <summary>The product a native licence check names (it appears in the refusal and the log).</summary>
public static class NativeProductCodes
{
    public const string WelvoroOperator = "welvoro-operator";
}

/// <summary>The licence features that native work checks for, as the licence's entitled features name them.</summary>
public static class NativeFeatureCodes
{
    public const string Optimization = LicensingClaimKeys.OptimizationAccess;
}
