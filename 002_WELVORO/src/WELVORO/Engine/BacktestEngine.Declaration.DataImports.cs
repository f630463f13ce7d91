using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.Futures;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Portfolio;
using WELVORO.Data.Consolidation;
using WELVORO.Data;
using WELVORO.Data.Loading;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
}
