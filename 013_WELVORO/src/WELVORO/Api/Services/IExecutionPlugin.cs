using WELVORO.Engine;

namespace WELVORO.PluginSdk;

/// <summary>A plug-in object that carries an algorithm for the engine to run.</summary>
public interface IExecutionPlugin
{
    IAlgorithm? AlgorithmPlugin { get; }
}
