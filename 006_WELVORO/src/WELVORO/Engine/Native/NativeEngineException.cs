using System;

namespace WELVORO.Engine.Native;

/// <summary>
/// The constructor leaves ErrorCode null unless an object initializer sets it.
/// </summary>
public sealed class NativeEngineException : Exception
{
    /// <summary>
    /// The machine-readable <c>WELVORO.Engine.Native.NativeEngineException.ErrorCode</c> value.
    /// </summary>
    public string ErrorCode { get; init; }

    /// <summary>
    /// Creates a <c>WELVORO.Engine.Native.NativeEngineException</c>.
    /// </summary>
    public NativeEngineException(string message) : base(message)
    {
    }
}
