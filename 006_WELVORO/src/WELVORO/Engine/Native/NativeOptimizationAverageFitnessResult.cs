/*
 * Immutable value holding a fitness, a best index and a HasFitness flag.
 */
namespace WELVORO.Engine.Native;

public readonly record struct NativeOptimizationAverageFitnessResult(
    double Fitness,
    int BestIndex,
    bool HasFitness);
