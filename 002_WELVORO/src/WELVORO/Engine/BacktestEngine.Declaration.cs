using System.Buffers;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
}
