namespace WELVORO.Api.Services;

/// <summary>
/// A gate that one kind of execution passes through (the optimization service's runs, the remote
/// tracker's plug-in preparation). Its holders declare it; no file calls a member of it yet.
/// </summary>
internal sealed class ExecutionGate
{
}
